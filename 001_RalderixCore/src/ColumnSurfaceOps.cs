using System;

namespace Ralderix.Core
{
    /// <summary>
    /// Column-mode (surface-only) Level, Raise and Smooth, used when tool voxelization is off.
    /// Each column inside the disc (or square) moves its top surface, found between yLo and yHi,
    /// to a target height the way a heightmap edit would: lowering rewrites solid voxels upward
    /// from the target until the first air, raising rewrites air voxels downward from the target
    /// until the first solid. That first air (or solid) voxel also takes the target's density,
    /// keeping its kind, when it is the target's other neighbour, so the surface reaches the
    /// target. Overhangs and caves beyond those runs are never rewritten; their solid voxels are
    /// recorded in the protection set. Units and clip follow
    /// <see cref="SdfOps"/>. Each op returns the span it changed.
    /// </summary>
    public static class ColumnSurfaceOps
    {
        /// <summary>
        /// Moves every column top in the footprint to planeY, limited by the height clamp.
        /// </summary>
        public static VoxelBounds ApplyLevel(VoxelField field, Float3 centerVoxels,
            float radiusVoxels, float planeY, bool square, ColumnRect clip, int yLo, int yHi,
            ColumnRewriteProtection protection, ColumnHeightClamp bound)
        {
            VoxelBounds affected = default;
            ForEachColumn(centerVoxels, radiusVoxels, square, clip, (x, z, horizontal) =>
            {
                if (!SurfaceEnvelope.TryGetTop(field, x, z, yLo, yHi, out float top)) return;
                float target = bound != null ? bound.Clamp(x, z, planeY) : planeY;
                affected.Union(MoveTop(field, x, z, top, target, yLo, yHi, protection));
            });
            return affected;
        }

        /// <summary>
        /// Raises (positive delta) or lowers (negative delta) column tops toward the profiled
        /// height centre.Y + delta * profile, as in <see cref="SdfOps.ApplyRaise"/>: a raise never
        /// lowers a column and a lowering never raises one. The result is limited by the clamp.
        /// </summary>
        public static VoxelBounds ApplyRaise(VoxelField field, Float3 centerVoxels,
            float radiusVoxels, float deltaVoxels, bool square, float power, ColumnRect clip,
            int yLo, int yHi, ColumnRewriteProtection protection, ColumnHeightClamp bound)
        {
            VoxelBounds affected = default;
            bool lowering = deltaVoxels < 0f;
            ForEachColumn(centerVoxels, radiusVoxels, square, clip, (x, z, horizontal) =>
            {
                if (!SurfaceEnvelope.TryGetTop(field, x, z, yLo, yHi, out float top)) return;
                float profile = !square && power > 0f
                    ? (float)Math.Pow(Math.Max(0f, 1f - horizontal / radiusVoxels), power)
                    : 1f;
                float target = centerVoxels.Y + deltaVoxels * profile;
                if (bound != null) target = bound.Clamp(x, z, target);
                if (lowering ? target >= top : target <= top) return;
                affected.Union(MoveTop(field, x, z, top, target, yLo, yHi, protection));
            });
            return affected;
        }

        /// <summary>
        /// Blends each column top toward planeY with the weight 1 - t^power, where t is the
        /// horizontal distance over the radius (always a euclidean disc).
        /// </summary>
        public static VoxelBounds ApplySmooth(VoxelField field, Float3 centerVoxels,
            float radiusVoxels, float planeY, float power, ColumnRect clip, int yLo, int yHi,
            ColumnRewriteProtection protection)
        {
            VoxelBounds affected = default;
            ForEachColumn(centerVoxels, radiusVoxels, false, clip, (x, z, horizontal) =>
            {
                float t = horizontal / radiusVoxels;
                float weight = 1f - (float)Math.Pow(t, power);
                if (weight <= 0f) return;
                if (!SurfaceEnvelope.TryGetTop(field, x, z, yLo, yHi, out float top)) return;
                float target = top + (planeY - top) * weight;
                affected.Union(MoveTop(field, x, z, top, target, yLo, yHi, protection));
            });
            return affected;
        }

        /// <summary>
        /// Visits the columns within the radius of the centre (chebyshev when square), clipped.
        /// The callback gets the euclidean distance.
        /// </summary>
        private static void ForEachColumn(Float3 centerVoxels, float radiusVoxels, bool square,
            ColumnRect clip, Action<int, int, float> visit)
        {
            int minX = (int)Math.Floor(centerVoxels.X - radiusVoxels);
            int maxX = (int)Math.Ceiling(centerVoxels.X + radiusVoxels);
            int minZ = (int)Math.Floor(centerVoxels.Z - radiusVoxels);
            int maxZ = (int)Math.Ceiling(centerVoxels.Z + radiusVoxels);
            for (int z = minZ; z <= maxZ; z++)
                for (int x = minX; x <= maxX; x++)
                {
                    if (!clip.Contains(x, z)) continue;
                    float rx = x - centerVoxels.X, rz = z - centerVoxels.Z;
                    float euclidean = (float)Math.Sqrt(rx * rx + rz * rz);
                    float horizontal = square ? Math.Max(Math.Abs(rx), Math.Abs(rz)) : euclidean;
                    if (horizontal > radiusVoxels) continue;
                    visit(x, z, euclidean);
                }
        }

        private static VoxelBounds MoveTop(VoxelField field, int x, int z, float top, float target,
            int yLo, int yHi, ColumnRewriteProtection protection)
        {
            if (target == top) return default;
            bool lowering = target < top;
            VoxelBounds moved = lowering
                ? HeightFieldVoxelizer.LowerColumnUntilAir(field, x, z, target, yHi, protection)
                : HeightFieldVoxelizer.RaiseColumnUntilSolid(field, x, z, target, yLo, protection);
            // The crossing lies between the voxels just below and just above the target. When the
            // run stopped at one of them (the first air above a lowering, the first solid below a
            // raise), that one still holds the old top's density and gets the target's.
            int below = (int)Math.Floor(target);
            var beyond = new Int3(x, lowering ? below + 1 : below, z);
            var near = new Int3(x, lowering ? below : below + 1, z);
            sbyte current = field.Get(beyond);
            sbyte density = HeightFieldVoxelizer.ColumnDensity(target, beyond.Y);
            bool inside = Density.IsInside(current);
            if (current == density || Density.IsInside(density) != inside
                || Density.IsInside(field.Get(near)) == inside)
                return moved;
            field.Set(beyond, density);
            moved.Include(beyond);
            return moved;
        }
    }
}
