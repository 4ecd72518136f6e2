using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Ralderix.Core
{
    /// <summary>
    /// Exact public heightfield and terrain height values accepted by one authority service.
    /// </summary>
    public sealed class AuthorityBaselineDocument
    {
        private readonly float[] _heights;
        private readonly ReadOnlyCollection<float> _heightView;

        /// <summary>
        /// A null baseline passes a default floor, so the next constructor throws
        /// ArgumentNullException instead of failing on baseline.Floor.
        /// </summary>
        public AuthorityBaselineDocument(HeadlessBaselineResult baseline)
            : this(baseline, baseline == null ? default(SolidFloorRule) : baseline.Floor)
        {
        }

        public AuthorityBaselineDocument(
            HeadlessBaselineResult baseline,
            SolidFloorRule floor)
        {
            if (baseline == null)
            {
                throw new ArgumentNullException("baseline");
            }

            Width = baseline.Input.Width;
            Scale = baseline.Input.Scale;
            CenterX = baseline.Input.CenterX;
            CenterY = baseline.Input.CenterY;
            CenterZ = baseline.Input.CenterZ;
            Floor = floor;
            // The digest is taken from the baseline as given; it is not recomputed from the copied
            // heights.
            Digest = baseline.EffectiveDigest;
            // The heights are copied so later changes to the baseline's list do not reach this
            // document.
            _heights = new float[baseline.EffectiveHeights.Count];
            for (int h = 0; h < _heights.Length; h++)
            {
                _heights[h] = baseline.EffectiveHeights[h];
            }

            _heightView = Array.AsReadOnly(_heights);
        }

        private AuthorityBaselineDocument(
            int width,
            float scale,
            float centerX,
            float centerY,
            float centerZ,
            SolidFloorRule floor,
            float[] heights,
            VoxelSnapshotDigest digest)
        {
            Width = width;
            Scale = scale;
            CenterX = centerX;
            CenterY = centerY;
            CenterZ = centerZ;
            Floor = floor;
            Digest = digest;
            _heights = heights;
            _heightView = Array.AsReadOnly(_heights);
        }

        public int Width { get; }

        public float Scale { get; }

        public float CenterX { get; }

        public float CenterY { get; }

        public float CenterZ { get; }

        public SolidFloorRule Floor { get; }

        public VoxelSnapshotDigest Digest { get; }

        public IReadOnlyList<float> Heights { get { return _heightView; } }

        internal static bool TryCreate(
            int width,
            float scale,
            float centerX,
            float centerY,
            float centerZ,
            SolidFloorRule floor,
            float[] heights,
            out AuthorityBaselineDocument document)
        {
            document = null;
            // This is computed in long. The cap of 4225 is 65 by 65 heights, so width can be at
            // most 64.
            long expectedLength = (long)(width + 1) * (width + 1);
            if (width < 1 ||
                expectedLength > 4225L ||
                !HeadlessZoneInput.IsFinite(scale) ||
                scale <= 0f ||
                !HeadlessZoneInput.IsFinite(centerX) ||
                !HeadlessZoneInput.IsFinite(centerY) ||
                !HeadlessZoneInput.IsFinite(centerZ) ||
                heights == null ||
                heights.Length != expectedLength)
            {
                return false;
            }

            for (int h = 0; h < heights.Length; h++)
            {
                if (!HeadlessZoneInput.IsFinite(heights[h]))
                {
                    return false;
                }
            }

            document = new AuthorityBaselineDocument(
                width,
                scale,
                centerX,
                centerY,
                centerZ,
                floor,
                (float[])heights.Clone(),
                ComputeEffectiveDigest(heights));
            return true;
        }

        internal AuthorityBaselineDocument WithFloor(SolidFloorRule floor)
        {
            // The heights array is shared, which holds only because no member writes to it. The
            // digest is kept because it covers the heights alone.
            return Floor.Equals(floor)
                ? this
                : new AuthorityBaselineDocument(
                    Width,
                    Scale,
                    CenterX,
                    CenterY,
                    CenterZ,
                    floor,
                    _heights,
                    Digest);
        }

        /// <summary>
        /// The digest covers only the height count and values, not width, scale, centre or floor.
        /// Changing the tag, the order or the encoding changes every stored digest.
        /// </summary>
        internal static VoxelSnapshotDigest ComputeEffectiveDigest(float[] heights)
        {
            using (SHA256 sha = SHA256.Create())
            using (CryptoStream stream = new CryptoStream(
                Stream.Null,
                sha,
                CryptoStreamMode.Write))
            using (BinaryWriter writer = new BinaryWriter(
                stream,
                Encoding.UTF8,
                true))
            {
                writer.Write(new char[] { 'e', 'f', 'f' });
                writer.Write(heights.Length);
                for (int h = 0; h < heights.Length; h++)
                {
                    writer.Write(heights[h]);
                }

                // Both flushes must run before sha.Hash is read, because the hash is set only once
                // the final block has been processed.
                writer.Flush();
                stream.FlushFinalBlock();
                return new VoxelSnapshotDigest(sha.Hash);
            }
        }
    }
}
