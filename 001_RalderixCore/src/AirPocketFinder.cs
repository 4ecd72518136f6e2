using System;
using System.Collections.Generic;

namespace Ralderix.Core
{
    /// <summary>
    /// Finds the first open cylindrical air column near a collision position.
    /// Candidates are sorted by true distance so every peer chooses the same pocket.
    /// </summary>
    public static class AirPocketFinder
    {
        /// <summary>
        /// This keeps one sorted offset array per distinct radius for the life of the process,
        /// shared by all callers under the lock. The arrays are never written after they are
        /// cached.
        /// </summary>
        private static readonly Dictionary<int, Int3[]> s_offsetsByRadius =
            new Dictionary<int, Int3[]>();

        /// <summary>
        /// Tests cells around <paramref name="start"/> for a column of
        /// <paramref name="headroom"/> voxels that are not inside terrain, starting at the cell.
        /// The field supplies generated and edited terrain. Cells outside <paramref name="clip"/> are ignored.
        /// </summary>
        public static bool TryFind(
            VoxelField field,
            Int3 start,
            int maxRadius,
            int headroom,
            ColumnRect clip,
            out Int3 pocket)
        {
            // A radius of zero is rejected, so the start cell is tried only when maxRadius is at
            // least 1. Offset (0,0,0) sorts first, so the start is then tried before any other
            // cell.
            if (maxRadius < 1 || headroom < 1)
            {
                pocket = default;
                return false;
            }

            Int3[] offsets = OffsetsSortedByDistance(maxRadius);
            for (int n = 0; n < offsets.Length; n++)
            {
                Int3 candidate = new Int3(
                    start.X + offsets[n].X,
                    start.Y + offsets[n].Y,
                    start.Z + offsets[n].Z);
                // The clip tests X and Z only. A clipped candidate is skipped, not moved.
                if (!clip.Contains(candidate.X, candidate.Z))
                {
                    continue;
                }

                bool open = true;
                // The column rises from the candidate: a headroom of 2 tests Y and Y+1.
                for (int h = 0; h < headroom; h++)
                {
                    if (Density.IsInside(field.Get(new Int3(
                        candidate.X,
                        candidate.Y + h,
                        candidate.Z))))
                    {
                        open = false;
                        break;
                    }
                }

                if (open)
                {
                    pocket = candidate;
                    return true;
                }
            }

            pocket = default;
            return false;
        }

        private static Int3[] OffsetsSortedByDistance(int maxRadius)
        {
            lock (s_offsetsByRadius)
            {
                Int3[] cached;
                if (s_offsetsByRadius.TryGetValue(maxRadius, out cached))
                {
                    return cached;
                }

                int radiusSquared = maxRadius * maxRadius;
                List<Int3> offsets = new List<Int3>();
                for (int y = -maxRadius; y <= maxRadius; y++)
                {
                    for (int z = -maxRadius; z <= maxRadius; z++)
                    {
                        for (int x = -maxRadius; x <= maxRadius; x++)
                        {
                            // The offsets fill a ball, not a cube. A radius of 1 gives 7 offsets:
                            // the centre and its six faces.
                            if (x * x + z * z + y * y <= radiusSquared)
                            {
                                offsets.Add(new Int3(x, y, z));
                            }
                        }
                    }
                }

                // List.Sort is unstable, so the comparer must never return zero for two distinct
                // offsets.
                offsets.Sort(CompareByDistance);
                Int3[] immutable = offsets.ToArray();
                s_offsetsByRadius[maxRadius] = immutable;
                return immutable;
            }
        }

        private static int CompareByDistance(Int3 a, Int3 b)
        {
            int aSquared = a.X * a.X + a.Y * a.Y + a.Z * a.Z;
            int bSquared = b.X * b.X + b.Y * b.Y + b.Z * b.Z;
            if (aSquared != bSquared)
            {
                return aSquared.CompareTo(bSquared);
            }

            // At equal distance, ties prefer the smaller vertical change, then lower Y, then lower
            // X, then lower Z. This gives one total order for every peer.
            int aVertical = Math.Abs(a.Y);
            int bVertical = Math.Abs(b.Y);
            if (aVertical != bVertical)
            {
                return aVertical.CompareTo(bVertical);
            }

            if (a.Y != b.Y)
            {
                return a.Y.CompareTo(b.Y);
            }

            if (a.X != b.X)
            {
                return a.X.CompareTo(b.X);
            }

            return a.Z.CompareTo(b.Z);
        }
    }
}
