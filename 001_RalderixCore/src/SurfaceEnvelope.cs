using System;

namespace Ralderix.Core
{
    /// <summary>
    /// Sample-based upper-surface lookup for a signed-distance voxel field.
    /// </summary>
    public static class SurfaceEnvelope
    {
        /// <summary>
        /// Exact topmost air/solid crossing in a closed vertical interval. A sample
        /// exactly at the ceiling is underground; a sample exactly at the lower
        /// boundary is foundation material, not a surface. Extrapolation above the
        /// open air boundary is invalid because it would manufacture a surface from
        /// a column that contains no crossing.
        /// </summary>
        public static bool TryGetTop(
            IVoxelSource field, int x, int z, int yLo, int yHi, out float top)
        {
            // Reading one sample above yHi lets a crossing between yHi and yHi + 1 be found. That
            // sample only ever acts as the air side.
            float above = Density.ToSdf(field.Get(new Int3(x, yHi + 1, z)));
            for (int y = yHi; y >= yLo; y--)
            {
                float current = Density.ToSdf(field.Get(new Int3(x, y, z)));
                if (current < 0.0f && above >= 0.0f)
                {
                    // The fraction is in (0, 1] because current < 0 <= above. For example, current
                    // = -0.5 and above = 0.5 give top = y + 0.5.
                    top = y + current / (current - above);
                    return true;
                }
                above = current;
            }
            top = 0.0f;
            return false;
        }

        /// <summary>
        /// Nearest sampled air/solid crossing to a height reference. Multiple
        /// reachable strata are an ordinary case, so unlike <see cref="TryGetTop"/>
        /// the topmost crossing is not semantically privileged.
        /// </summary>
        public static bool TryGetNearestTop(
            IVoxelSource field, int x, int z, int yLo, int yHi,
            float referenceY, out float top)
        {
            top = 0.0f;
            bool found = false;
            float bestDistance = float.PositiveInfinity;
            // The scan runs upward and compares strictly, so on a tie the lower crossing is kept.
            for (int y = yLo; y <= yHi; y++)
            {
                float current = Density.ToSdf(field.Get(new Int3(x, y, z)));
                if (current >= 0.0f)
                {
                    continue;
                }
                float above = Density.ToSdf(field.Get(new Int3(x, y + 1, z)));
                if (above < 0.0f)
                {
                    continue;
                }
                float crossing = y + current / (current - above);
                float distance = Math.Abs(crossing - referenceY);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    top = crossing;
                    found = true;
                }
            }
            return found;
        }

        public static bool IsInsideAtHeight(
            IVoxelSource field, int x, int z, float y)
        {
            // Floor keeps negative heights right: y = -0.25 reads samples -1 and 0 with fraction
            // 0.75.
            int lo = (int)Math.Floor(y);
            float below = Density.ToSdf(field.Get(new Int3(x, lo, z)));
            float above = Density.ToSdf(field.Get(new Int3(x, lo + 1, z)));
            float fraction = y - lo;
            // Linear interpolation between the two samples. With below = -1, above = 1 and
            // fraction 0.25 the value is -0.5, which is inside.
            return below + (above - below) * fraction < 0.0f;
        }
    }
}
