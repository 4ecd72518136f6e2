using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Ralderix.Core
{
    /// <summary>
    /// A zone's edit-free baseline: the input it came from, the effective heights (vanilla base
    /// heights with the terrain modifiers and legacy deltas applied, in world units), the solid
    /// floor and initial scan band the voxel pipeline builds over, and the two digests.
    /// </summary>
    public sealed class HeadlessBaselineResult
    {
        private readonly float[] _effectiveHeights;
        private readonly ReadOnlyCollection<float> _effectiveHeightView;

        internal HeadlessBaselineResult(
            HeadlessZoneInput input,
            float[] effectiveHeights,
            SolidFloorRule floor,
            int initialScanLo,
            int initialScanHi,
            VoxelSnapshotDigest inputFingerprint,
            VoxelSnapshotDigest effectiveDigest)
        {
            Input = input ?? throw new ArgumentNullException(nameof(input));
            _effectiveHeights = effectiveHeights ?? throw new ArgumentNullException(nameof(effectiveHeights));
            _effectiveHeightView = Array.AsReadOnly(_effectiveHeights);
            Floor = floor;
            InitialScanLo = initialScanLo;
            InitialScanHi = initialScanHi;
            InputFingerprint = inputFingerprint;
            EffectiveDigest = effectiveDigest;
        }

        public HeadlessZoneInput Input { get; }
        public SolidFloorRule Floor { get; }
        public int InitialScanLo { get; }
        public int InitialScanHi { get; }

        /// <summary>
        /// Covers the whole input and the voxel pipeline's identity, so equal fingerprints build
        /// equal fields.
        /// </summary>
        public VoxelSnapshotDigest InputFingerprint { get; }

        /// <summary>
        /// Covers the effective heights alone, as AuthorityBaselineDocument computes it.
        /// </summary>
        public VoxelSnapshotDigest EffectiveDigest { get; }

        /// <summary>
        /// (Width + 1)² corner heights in world units, row-major by z.
        /// </summary>
        public IReadOnlyList<float> EffectiveHeights => _effectiveHeightView;

        /// <summary>
        /// A fresh grid of the effective heights in voxel units.
        /// </summary>
        public HeightGrid EffectiveGrid()
        {
            float[] voxels = new float[_effectiveHeights.Length];
            for (int i = 0; i < voxels.Length; i++) voxels[i] = _effectiveHeights[i] / Input.Scale;
            return new HeightGrid(Input.Width, Input.Scale, voxels);
        }
    }
}
