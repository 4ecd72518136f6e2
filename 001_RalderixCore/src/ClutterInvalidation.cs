using System;

namespace Ralderix.Core
{
    /// <summary>
    /// The world-space circle (x, z, radius) of clutter to reset after a voxel change: it covers
    /// the changed voxel columns plus the one-voxel band whose surface cells they touch.
    /// </summary>
    public readonly struct ClutterInvalidation
    {
        public readonly float CenterX;
        public readonly float CenterZ;
        public readonly float Radius;

        private ClutterInvalidation(float centerX, float centerZ, float radius)
        {
            CenterX = centerX;
            CenterZ = centerZ;
            Radius = radius;
        }

        /// <summary>False for an empty change or a scale that is not positive.</summary>
        public static bool TryCreate(in VoxelBounds changed, float scale, out ClutterInvalidation footprint)
        {
            footprint = default;
            if (!changed.Any || !(scale > 0f)) return false;
            // Voxel column x sits at world x * scale. Bounds 10..13 at scale 1 give centre 11.5
            // and a half extent of 1.5 + 1. Doubles keep wide bounds (a floor change) from
            // overflowing int.
            double halfX = ((double)changed.Max.X - changed.Min.X) * 0.5 + 1.0;
            double halfZ = ((double)changed.Max.Z - changed.Min.Z) * 0.5 + 1.0;
            footprint = new ClutterInvalidation(
                (float)(((double)changed.Min.X + changed.Max.X) * 0.5 * scale),
                (float)(((double)changed.Min.Z + changed.Max.Z) * 0.5 * scale),
                (float)(Math.Sqrt(halfX * halfX + halfZ * halfZ) * scale));
            return true;
        }
    }
}
