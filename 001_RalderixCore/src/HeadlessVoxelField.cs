/*
 * Turns a headless baseline into a voxel field by wrapping it in a VoxelBaselineContext and
 * passing that to VoxelBaselinePipeline.Build; Create keeps only the field from that build result.
 * Clone and CloneOverlay return copies for callers to edit. ColumnRewriteProtection collects solid
 * voxel coordinates in a hash set.
 */
using System;
using System.Collections.Generic;

namespace Ralderix.Core {

/// <summary>
/// Builds the base terrain voxel field from a headless baseline.
/// </summary>
public static class HeadlessVoxelField
{
    public static VoxelField Create(HeadlessBaselineResult baseline)
    {
        return CreateBuild(baseline).Field;
    }

    public static VoxelBaselineBuildResult CreateBuild(HeadlessBaselineResult baseline)
    {
        return VoxelBaselinePipeline.Build(VoxelBaselineContext.From(baseline));
    }

    public static VoxelField Clone(VoxelField source)
    {
        if (source == null) throw new ArgumentNullException("source");
        return source.DeepClone();
    }

    public static Dictionary<Int3, sbyte[]> CloneOverlay(IReadOnlyDictionary<Int3, sbyte[]> overlay)
    {
        var copy = new Dictionary<Int3, sbyte[]>(overlay.Count);
        // Each sbyte array is cloned as well as the dictionary, so writes into the copy's arrays
        // leave the source overlay's arrays unchanged.
        foreach (var entry in overlay) copy[entry.Key] = (sbyte[])entry.Value.Clone();
        return copy;
    }
}

/// <summary>
/// Set of solid voxels recorded while columns are rewritten.
/// </summary>
public sealed class ColumnRewriteProtection
{
    private readonly HashSet<Int3> _solids = new HashSet<Int3>();
    internal void Add(Int3 voxel) { _solids.Add(voxel); }
    internal bool Contains(Int3 voxel) { return _solids.Contains(voxel); }
}
}
