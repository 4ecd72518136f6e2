/*
 * Holds the validated, immutable settings for authority-side terrain operations, and the record of
 * one consequence such an operation produced. The config constructor checks every numeric range
 * once, so readers of its getters never need to check again. A consequence can only be built
 * inside this assembly. It carries the kind, zone, world position, voxel count and capture grid,
 * plus a source prefab hash that is zero when none is given.
 */
using System;

namespace Ralderix.Core
{
    public sealed class AuthorityServerOperationConfig
    {
        public AuthorityServerOperationConfig(
            int zoneWidth = 64, float voxelScale = 1f, float tearRuggedness = 0.35f,
            bool enforceMinimumThickness = true, bool islandCleanup = true,
            bool allowPickaxeVoxelization = false, bool pickaxeYieldsStone = true,
            bool allowHoeVoxelization = false, int maxAffectedZones = 64)
        {
            // Accepted ranges are zoneWidth at least 1, voxelScale finite and above zero,
            // tearRuggedness finite within [0, 0.8], and maxAffectedZones from 1 to 64. Any other
            // value throws ArgumentOutOfRangeException carrying the zoneWidth parameter name,
            // whichever argument failed; the boolean switches are not checked.
            if (zoneWidth < 1 || !HeadlessZoneInput.IsFinite(voxelScale) || voxelScale <= 0f ||
                !HeadlessZoneInput.IsFinite(tearRuggedness) || tearRuggedness < 0f || tearRuggedness > .8f ||
                maxAffectedZones < 1 || maxAffectedZones > 64)
                throw new ArgumentOutOfRangeException(nameof(zoneWidth));
            ZoneWidth = zoneWidth;
            VoxelScale = voxelScale;
            TearRuggedness = tearRuggedness;
            EnforceMinimumThickness = enforceMinimumThickness;
            IslandCleanup = islandCleanup;
            AllowPickaxeVoxelization = allowPickaxeVoxelization;
            PickaxeYieldsStone = pickaxeYieldsStone;
            AllowHoeVoxelization = allowHoeVoxelization;
            MaxAffectedZones = maxAffectedZones;
        }
        public int ZoneWidth { get; }
        public float VoxelScale { get; }
        public float TearRuggedness { get; }
        public bool EnforceMinimumThickness { get; }
        public bool IslandCleanup { get; }
        public bool AllowPickaxeVoxelization { get; }
        public bool PickaxeYieldsStone { get; }
        public bool AllowHoeVoxelization { get; }
        public int MaxAffectedZones { get; }
    }

    public sealed class AuthorityConsequence
    {
        /// <summary>
        /// Only code in this assembly can create a consequence; a call that omits sourcePrefabHash
        /// leaves it at 0.
        /// </summary>
        internal AuthorityConsequence(AuthorityConsequenceKind kind, ZoneKey zone, Float3 worldPosition,
            int voxelCount, CaptureGrid capture, int sourcePrefabHash = 0)
        {
            Kind = kind; Zone = zone; WorldPosition = worldPosition; VoxelCount = voxelCount;
            Capture = capture; SourcePrefabHash = sourcePrefabHash;
        }
        public AuthorityConsequenceKind Kind { get; }
        public ZoneKey Zone { get; }
        public Float3 WorldPosition { get; }
        public int VoxelCount { get; }
        public CaptureGrid Capture { get; }
        public int SourcePrefabHash { get; }
    }
}
