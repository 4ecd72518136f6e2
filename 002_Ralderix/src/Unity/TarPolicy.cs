/*
 * Keeps a static registry of tar liquid volumes and turns each relevant one into a TarFootprint,
 * which is an inclusive rectangle of voxel columns plus a floor height in voxel units. The two
 * CollectProtectedColumns overloads differ only in how they pick volumes: by distance from a world
 * position, or by overlap with a column window. Both clear and refill the caller's list, and they
 * drop destroyed volumes lazily.
 */
using UnityEngine;

using System.Collections.Generic;

namespace Ralderix.Unity;

internal static class TarPolicy
{
    /// <summary>
    /// World-unit padding added to each side of a volume's half width, so the protected square
    /// reaches past the liquid's edge.
    /// </summary>
    internal const float TerrainMargin = 4f;
    internal const float DepthMargin = 1f;

    private static readonly HashSet<LiquidVolume> s_volumes = new();

    internal static void Register(LiquidVolume volume)
    {
        if (volume && volume.m_liquidType == LiquidType.Tar)
            s_volumes.Add(volume);
    }

    internal static void Unregister(LiquidVolume volume)
    {
        s_volumes.Remove(volume);
    }

    internal readonly struct TarFootprint
    {
        internal readonly Core.ColumnRect Columns;
        internal readonly float MinSurfaceY;

        internal TarFootprint(Core.ColumnRect columns, float minSurfaceY)
        {
            Columns = columns;
            MinSurfaceY = minSurfaceY;
        }
    }

    /// <summary>
    /// Destroyed volumes are gathered here and removed only after the foreach ends, because
    /// removing from s_volumes while enumerating it would throw.
    /// </summary>
    private static readonly List<LiquidVolume> s_staleVolumes = new();

    internal static void CollectProtectedColumns(
        Vector3 pos,
        float influenceRadius,
        float voxelScale,
        List<TarFootprint> result)
    {
        result.Clear();
        if (voxelScale <= 0f)
            return;

        s_staleVolumes.Clear();
        foreach (LiquidVolume volume in s_volumes)
        {
            // Unity's overloaded equality makes destroyed volumes compare equal to null, so this
            // also catches stale entries.
            if (volume == null)
            {
                s_staleVolumes.Add(volume);
                continue;
            }

            float half = volume.m_width * volume.m_scale * 0.5f + TerrainMargin;
            Vector3 center = volume.transform.position;
            // dx and dz measure from pos to the nearest point of the padded square and are zero
            // inside it. For example, center.x 10, half 6 and pos.x 30 clamp to 16, which gives dx
            // 14.
            float dx = pos.x - Mathf.Clamp(pos.x, center.x - half, center.x + half);
            float dz = pos.z - Mathf.Clamp(pos.z, center.z - half, center.z + half);
            if (dx * dx + dz * dz > influenceRadius * influenceRadius)
                continue;

            result.Add(FootprintOf(volume, center, half, voxelScale));
        }
        RemoveStaleVolumes();
    }

    internal static void CollectProtectedColumns(
        Core.ColumnRect window,
        float voxelScale,
        List<TarFootprint> result)
    {
        result.Clear();
        if (voxelScale <= 0f)
            return;

        s_staleVolumes.Clear();
        foreach (LiquidVolume volume in s_volumes)
        {
            if (volume == null)
            {
                s_staleVolumes.Add(volume);
                continue;
            }

            float half = volume.m_width * volume.m_scale * 0.5f + TerrainMargin;
            Vector3 center = volume.transform.position;
            TarFootprint footprint = FootprintOf(volume, center, half, voxelScale);
            // This is an inclusive overlap test on both axes, so sharing a single column counts.
            if (footprint.Columns.X1 >= window.X0 && footprint.Columns.X0 <= window.X1 &&
                footprint.Columns.Z1 >= window.Z0 && footprint.Columns.Z0 <= window.Z1)
            {
                result.Add(footprint);
            }
        }
        RemoveStaleVolumes();
    }

    private static TarFootprint FootprintOf(
        LiquidVolume volume,
        Vector3 center,
        float half,
        float voxelScale)
    {
        // Ceil on the low edge and floor on the high edge keep only the columns inside the padded
        // square. For example, center 10, half 6 and voxelScale 4 give 4/4 and 16/4, which is
        // columns 1 to 4.
        var columns = new Core.ColumnRect(
            Mathf.CeilToInt((center.x - half) / voxelScale),
            Mathf.FloorToInt((center.x + half) / voxelScale),
            Mathf.CeilToInt((center.z - half) / voxelScale),
            Mathf.FloorToInt((center.z + half) / voxelScale));
        // For example, surface 20, maxDepth 5 and scale 2 give (20 - 5 + 1) / 2 = 8.
        return new TarFootprint(columns,
            (center.y - volume.m_maxDepth + DepthMargin) / voxelScale);
    }

    private static void RemoveStaleVolumes()
    {
        foreach (LiquidVolume stale in s_staleVolumes)
            s_volumes.Remove(stale);
    }

    internal static bool SimHasTarAt(LiquidSurface surface, Vector3 worldPos)
    {
        LiquidVolume volume = surface.m_liquid != null
            ? surface.m_liquid
            : surface.GetComponentInParent<LiquidVolume>();
        // When no volume can be found, the answer defaults to tar being present.
        if (volume == null)
            return true;

        Vector2 local = volume.WorldToLocal(worldPos);
        return volume.GetDepth(local.x, local.y) > 0.001f;
    }
}
