using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Ralderix.Core
{
    /// <summary>
    /// Turns a zone's terrain input into its baseline: the effective heights, the floor and scan
    /// band the voxel pipeline builds over, and the input and height digests.
    /// </summary>
    public static class HeadlessBaselineBuilder
    {
        public static HeadlessBaselineResult Build(HeadlessZoneInput input)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            float[] heights = ComputeEffectiveHeights(input);
            float[] voxels = new float[heights.Length];
            for (int i = 0; i < voxels.Length; i++) voxels[i] = heights[i] / input.Scale;
            var grid = new HeightGrid(input.Width, input.Scale, voxels);

            // The floor sits LevelMaxDelta below the lowest vanilla base height, or at the lowest
            // effective height when that is lower, then VerticalPad further down, so no bounded
            // level can reach it. Base min 5 and effective min 3 with delta 8 give -3 - 2 = -5.
            float lowestBase = float.MaxValue;
            foreach (float height in input.VanillaBaseHeights) lowestBase = Math.Min(lowestBase, height / input.Scale);
            int floorY = (int)Math.Floor(Math.Min(lowestBase - input.LevelMaxDelta / input.Scale, grid.Min)) -
                HeightFieldVoxelizer.VerticalPad;
            // The owned columns start at the rounded centre minus half the width, as
            // VoxelBaselineContext requires.
            int originX = HeadlessGeometry.RoundToInt(input.CenterX / input.Scale) - input.Width / 2;
            int originZ = HeadlessGeometry.RoundToInt(input.CenterZ / input.Scale) - input.Width / 2;
            var floor = new SolidFloorRule(floorY, originX, originX + input.Width - 1,
                originZ, originZ + input.Width - 1);
            return new HeadlessBaselineResult(input, heights, floor, floorY, HeightFieldVoxelizer.CeilY(grid),
                ComputeInputFingerprint(input), AuthorityBaselineDocument.ComputeEffectiveDigest(heights));
        }

        /// <summary>
        /// Starts from the vanilla base heights, applies each modifier's level and then its smooth
        /// in the input's order, and adds the legacy level and smooth deltas last.
        /// </summary>
        private static float[] ComputeEffectiveHeights(HeadlessZoneInput input)
        {
            float[] heights = input.CopyVanillaBaseHeights();
            int stride = input.Width + 1;
            float half = input.Width * input.Scale * 0.5f;
            foreach (ModifierDescriptor modifier in input.Modifiers)
            {
                float levelY = modifier.Y + modifier.LevelOffset;
                for (int gz = 0; gz < stride; gz++)
                for (int gx = 0; gx < stride; gx++)
                {
                    // Corner (0, 0) lies at the centre minus half the zone side.
                    float dx = Math.Abs(input.CenterX - half + gx * input.Scale - modifier.X);
                    float dz = Math.Abs(input.CenterZ - half + gz * input.Scale - modifier.Z);
                    float distance = modifier.Square ? Math.Max(dx, dz) : (float)Math.Sqrt(dx * dx + dz * dz);
                    int index = gz * stride + gx;
                    if (modifier.Level && distance <= modifier.LevelRadius)
                        heights[index] = levelY;
                    // Smoothing pulls toward the level height, fully at the centre and not at all
                    // at the radius; a higher power keeps more of the pull further out.
                    if (modifier.Smooth && modifier.SmoothRadius > 0f && distance <= modifier.SmoothRadius)
                    {
                        float keep = (float)Math.Pow(distance / modifier.SmoothRadius, modifier.SmoothPower);
                        heights[index] = levelY + (heights[index] - levelY) * keep;
                    }
                }
            }
            if (input.Legacy != null)
            {
                for (int i = 0; i < heights.Length; i++)
                    heights[i] += input.Legacy.LevelDelta[i] + input.Legacy.SmoothDelta[i];
            }
            return heights;
        }

        /// <summary>
        /// Hashes every input value in its canonical order together with the voxel pipeline's
        /// identity, so a registered generator or contributor changes every fingerprint.
        /// </summary>
        private static VoxelSnapshotDigest ComputeInputFingerprint(HeadlessZoneInput input)
        {
            using (SHA256 sha = SHA256.Create())
            using (CryptoStream stream = new CryptoStream(Stream.Null, sha, CryptoStreamMode.Write))
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write("headless-baseline-input");
                writer.Write(1);
                writer.Write(input.CenterX);
                writer.Write(input.CenterY);
                writer.Write(input.CenterZ);
                writer.Write(input.Width);
                writer.Write(input.Scale);
                writer.Write((int)input.Corner0);
                writer.Write((int)input.Corner1);
                writer.Write((int)input.Corner2);
                writer.Write((int)input.Corner3);
                writer.Write(input.LevelMaxDelta);
                writer.Write(input.WorldSeed);
                writer.Write(input.VanillaBaseHeights.Count);
                foreach (float height in input.VanillaBaseHeights) writer.Write(height);
                writer.Write(input.Modifiers.Count);
                foreach (ModifierDescriptor m in input.Modifiers)
                {
                    writer.Write(m.X); writer.Write(m.Y); writer.Write(m.Z);
                    writer.Write(m.PlayerModification); writer.Write(m.SortOrder); writer.Write(m.CreationTime);
                    writer.Write(m.LevelOffset); writer.Write(m.Level); writer.Write(m.LevelRadius);
                    writer.Write(m.Smooth); writer.Write(m.SmoothRadius); writer.Write(m.SmoothPower);
                    writer.Write(m.Square); writer.Write(m.PaintCleared); writer.Write(m.PaintRadius);
                }
                writer.Write(input.Legacy != null);
                if (input.Legacy != null)
                {
                    for (int i = 0; i < input.Legacy.LevelDelta.Count; i++)
                    {
                        writer.Write(input.Legacy.LevelDelta[i]);
                        writer.Write(input.Legacy.SmoothDelta[i]);
                    }
                }
                writer.Write(input.Tar.Count);
                foreach (TarDescriptor t in input.Tar)
                {
                    writer.Write(t.CenterX); writer.Write(t.CenterZ);
                    writer.Write(t.X0); writer.Write(t.X1); writer.Write(t.Z0); writer.Write(t.Z1);
                    writer.Write(t.MinSurfaceY); writer.Write(t.Width); writer.Write(t.Scale); writer.Write(t.MaxDepth);
                }
                byte[] pipeline = VoxelBaselinePipeline.GetIdentity();
                writer.Write(pipeline != null);
                if (pipeline != null) writer.Write(pipeline);
                // The hash is set only once the final block has gone through.
                writer.Flush();
                stream.FlushFinalBlock();
                return new VoxelSnapshotDigest(sha.Hash);
            }
        }
    }
}
