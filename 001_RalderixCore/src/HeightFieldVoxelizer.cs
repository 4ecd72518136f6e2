using System;
using System.Collections.Generic;

namespace Ralderix.Core {

/// <summary>
/// Converts a <see cref="HeightGrid"/> into a sparse <see cref="VoxelField"/> by
/// writing one vertical density column per (x, z) surface column.
///
/// A column spans [Min − VerticalPad, Max + VerticalPad] of the grid.
/// Columns over higher ground may contain no air voxel; lower columns may
/// contain no solid. Both are written densely rather than omitted.
/// </summary>
public static class HeightFieldVoxelizer
{
    public const int VerticalPad = 2;

    /// <summary>
    /// With Min 10.3 and Max 14.2 the padded range is 8 to 17.
    /// </summary>
    public static int FloorY(HeightGrid grid) { return (int)Math.Floor(grid.Min) - VerticalPad; }
    public static int CeilY(HeightGrid grid) { return (int)Math.Ceiling(grid.Max) + VerticalPad; }

    public static sbyte ColumnDensity(float heightVoxels, int y)
    {
        // Density comes from the signed vertical distance y − height; with height 5.5, y 5 gives
        // −0.5 and y 6 gives 0.5.
        return Density.FromSdf(y - heightVoxels);
    }

    public static void Voxelize(VoxelField field, HeightGrid grid, int originX, int originZ)
    {
        // Covers 0..Width inclusive, the Width + 1 columns per side that the grid stores.
        VoxelizeColumns(field, grid, originX, originZ, 0, grid.Width, 0, grid.Width,
                        FloorY(grid), CeilY(grid));
    }

    /// <summary>
    /// Writes (overwrites) density columns for local grid columns
    /// [gx0..gx1] × [gz0..gz1] over world Y range [yLo, yHi].
    /// </summary>
    public static void VoxelizeColumns(VoxelField field, HeightGrid grid,
        int originX, int originZ, int gx0, int gx1, int gz0, int gz1, int yLo, int yHi)
    {
        // Bounds are inclusive; columns outside the grid read the clamped edge height.
        for (int gz = gz0; gz <= gz1; gz++)
        for (int gx = gx0; gx <= gx1; gx++) {
            float h = grid[gx, gz];
            for (int y = yLo; y <= yHi; y++)
                field.Set(new Int3(originX + gx, y, originZ + gz), ColumnDensity(h, y));
        }
    }

    /// <summary>
    /// Rewrites one column over [yLo, yHi] to a single top: the column's existing
    /// top, raised to <paramref name="minTop"/> when it lies below it. A column
    /// without a top is left unchanged unless a finite minimum is given.
    /// </summary>
    public	static VoxelBounds CollapseColumnToTop(VoxelField field, int x, int z, int yLo, int yHi,
        float minTop = float.NegativeInfinity)
    {
        var changed = new VoxelBounds();
        // An empty Y range writes nothing and returns empty bounds.
        if (yLo > yHi) return changed;
        if (!SurfaceEnvelope.TryGetTop(field, x, z, yLo, yHi, out float top)) {
            // With no top and no minimum there is no height to write, so the column stays as it
            // is.
            if (float.IsNegativeInfinity(minTop)) return changed;
            top = minTop;
        }
        // minTop can only raise the top, never lower it.
        if (top < minTop) top = minTop;
        for (int y = yLo; y <= yHi; y++) {
            var voxel = new Int3(x, y, z);
            SetColumnDensity(field, voxel, top, ref changed);
        }
        return changed;
    }

    /// <summary>
    /// Lowers a column to the requested top: scans upward from the top and
    /// rewrites solid voxels until the first air voxel is reached. Solid voxels
    /// that remain are recorded in the protection set.
    /// </summary>
    public	static VoxelBounds LowerColumnUntilAir(VoxelField field, int x, int z,
        float top, int yHi, ColumnRewriteProtection protection = null)
    {
        var changed = new VoxelBounds();
        // Starts at floor(top) so the voxel the surface passes through is rewritten; top 7.4
        // starts at y 7.
        for (int y = (int)Math.Floor(top); y <= yHi; y++) {
            var voxel = new Int3(x, y, z);
            // The first air voxel ends the scan; solids above it are recorded, not rewritten.
            if (!Density.IsInside(field.Get(voxel))) {
                ProtectSolidRange(field, x, z, y + 1, yHi, protection);
                break;
            }
            SetColumnDensity(field, voxel, top, ref changed);
            // Voxels that remain solid after the rewrite are recorded too.
            if (Density.IsInside(field.Get(voxel))) protection?.Add(voxel);
        }
        return changed;
    }

    /// <summary>
    /// Raises a column to the requested top: scans downward from the top and
    /// rewrites air voxels until the first solid voxel is reached. Solid voxels
    /// below are recorded in the protection set.
    /// </summary>
    public static VoxelBounds RaiseColumnUntilSolid(VoxelField field, int x, int z,
        float top, int yLo, ColumnRewriteProtection protection = null)
    {
        var changed = new VoxelBounds();
        // Starts at ceil(top); top 7.4 starts at y 8.
        for (int y = (int)Math.Ceiling(top); y >= yLo; y--) {
            var voxel = new Int3(x, y, z);
            // The first solid voxel ends the scan; it and every solid below it down to yLo are
            // recorded.
            if (Density.IsInside(field.Get(voxel))) {
                ProtectSolidRange(field, x, z, yLo, y, protection);
                break;
            }
            SetColumnDensity(field, voxel, top, ref changed);
            if (Density.IsInside(field.Get(voxel))) protection?.Add(voxel);
        }
        return changed;
    }

    private static void ProtectSolidRange(VoxelField field, int x, int z, int yLo, int yHi,
        ColumnRewriteProtection protection)
    {
        if (protection == null) return;
        for (int y = yLo; y <= yHi; y++) {
            var voxel = new Int3(x, y, z);
            if (Density.IsInside(field.Get(voxel))) protection.Add(voxel);
        }
    }

    private static void SetColumnDensity(VoxelField field, Int3 voxel, float top, ref VoxelBounds changed)
    {
        sbyte density = ColumnDensity(top, voxel.Y);
        // Voxels already holding the target density are skipped, so the returned bounds cover only
        // real writes.
        if (field.Get(voxel) == density) return;
        field.Set(voxel, density);
        changed.Include(voxel);
    }

    /// <summary>
    /// Writes density columns only into voxels whose brick is not yet stored
    /// in the field.
    /// </summary>
    public static void BackfillUnstoredColumns(VoxelField field, HeightGrid grid,
        int originX, int originZ, int gx0, int gx1, int gz0, int gz1, int yLo, int yHi)
    {
        // Stored bricks are captured before any write, so bricks created by this call's own writes
        // are still filled.
        var stored = new HashSet<Int3>();
        foreach (var kv in field.Bricks) stored.Add(kv.Key);
        for (int gz = gz0; gz <= gz1; gz++)
        for (int gx = gx0; gx <= gx1; gx++) {
            float h = grid[gx, gz];
            for (int y = yLo; y <= yHi; y++) {
                var wp = new Int3(originX + gx, y, originZ + gz);
                if (!stored.Contains(VoxelField.BrickCoord(wp)))
                    field.Set(wp, ColumnDensity(h, y));
            }
        }
    }
}
}
