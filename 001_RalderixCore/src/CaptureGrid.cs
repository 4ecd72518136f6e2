using System;

namespace Ralderix.Core
{
    /// <summary>
    /// Dense density box that collects captured material, such as a torn fragment. Cells start as
    /// air, and the one-cell border is left as air so the captured surface closes.
    /// </summary>
    public sealed class CaptureGrid
    {
        private readonly sbyte[] _cells;

        private CaptureGrid(Int3 min, Int3 dims)
        {
            Min = min;
            Dims = dims;
            _cells = new sbyte[dims.X * dims.Y * dims.Z];
            Array.Fill(_cells, (sbyte)127);
        }

        /// <summary>Voxel coordinate of local cell (0, 0, 0).</summary>
        public Int3 Min { get; }

        /// <summary>Cell count per axis, border included.</summary>
        public Int3 Dims { get; }

        /// <summary>Number of cells that are inside (solid).</summary>
        public int SolidCount { get; private set; }

        /// <summary>
        /// An empty grid whose interior covers every cell a sphere edit scans: radius + 1 around the
        /// rounded centre, as in SdfOps.ApplySphere, plus the air border.
        /// </summary>
        public static CaptureGrid ForSphere(Float3 centerVoxels, float radiusVoxels)
        {
            int r = (int)Math.Ceiling(radiusVoxels + 1f);
            int cx = (int)Math.Round(centerVoxels.X), cy = (int)Math.Round(centerVoxels.Y),
                cz = (int)Math.Round(centerVoxels.Z);
            int size = 2 * r + 3;
            return new CaptureGrid(new Int3(cx - r - 1, cy - r - 1, cz - r - 1), new Int3(size, size, size));
        }

        /// <summary>Density of a local cell; x varies fastest in storage.</summary>
        public sbyte Get(int x, int y, int z)
        {
            return _cells[x + Dims.X * (y + Dims.Y * z)];
        }

        /// <summary>
        /// Unions a density into a local cell: the more solid value is kept.
        /// </summary>
        public void Accumulate(int x, int y, int z, sbyte density)
        {
            int index = x + Dims.X * (y + Dims.Y * z);
            sbyte current = _cells[index];
            if (density >= current) return;
            if (!Density.IsInside(current) && Density.IsInside(density)) SolidCount++;
            _cells[index] = density;
        }

        /// <summary>
        /// Unions another capture into this one, cell by cell at the same voxel coordinates.
        /// Cells outside this grid are dropped.
        /// </summary>
        public void Merge(CaptureGrid other)
        {
            for (int z = 0; z < other.Dims.Z; z++)
            for (int y = 0; y < other.Dims.Y; y++)
            for (int x = 0; x < other.Dims.X; x++)
            {
                int lx = other.Min.X + x - Min.X;
                int ly = other.Min.Y + y - Min.Y;
                int lz = other.Min.Z + z - Min.Z;
                if (lx < 0 || ly < 0 || lz < 0 || lx >= Dims.X || ly >= Dims.Y || lz >= Dims.Z)
                    continue;
                Accumulate(lx, ly, lz, other.Get(x, y, z));
            }
        }

        /// <summary>Mean voxel coordinate of the solid cells; zero when there are none.</summary>
        public Float3 SolidCentroid()
        {
            if (SolidCount == 0) return new Float3(0f, 0f, 0f);
            double sumX = 0d, sumY = 0d, sumZ = 0d;
            for (int z = 0; z < Dims.Z; z++)
            for (int y = 0; y < Dims.Y; y++)
            for (int x = 0; x < Dims.X; x++)
            {
                if (!Density.IsInside(Get(x, y, z))) continue;
                sumX += Min.X + x;
                sumY += Min.Y + y;
                sumZ += Min.Z + z;
            }
            return new Float3((float)(sumX / SolidCount), (float)(sumY / SolidCount), (float)(sumZ / SolidCount));
        }
    }
}
