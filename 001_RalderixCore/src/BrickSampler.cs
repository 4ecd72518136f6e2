namespace Ralderix.Core
{
    /// <summary>
    /// Samples one 16³ brick for <see cref="SurfaceNets"/> with a one-voxel apron: sample
    /// (sx, sy, sz) holds voxel brick * 16 - 1 + s as an SDF (<see cref="Density.ToSdf"/>).
    /// The brick's own voxels come from the field; the apron, which may cross a zone border,
    /// comes from the source.
    /// </summary>
    public static class BrickSampler
    {
        /// <summary>16 voxels plus one apron sample on each side.</summary>
        public static readonly Int3 Dims = new Int3(18, 18, 18);

        /// <summary>
        /// One more sample on the positive side of every axis, so a brick on a +X or +Z zone edge
        /// can fire quads for the cells up to index 17.
        /// </summary>
        public static readonly Int3 PositiveDims = new Int3(19, 19, 19);

        /// <summary>
        /// Inclusive quad range: the brick fires the edges that start on its own voxels (samples 1
        /// to 16), so neighbouring bricks never emit the same quad twice.
        /// </summary>
        public static readonly Int3 QuadMin = new Int3(1, 1, 1);
        public static readonly Int3 QuadMax = new Int3(16, 16, 16);

        /// <summary>Fills <see cref="Dims"/> samples, x fastest.</summary>
        public static void Fill(VoxelField field, IVoxelSource source, Int3 brick, float[] samples)
        {
            Fill(field, source, brick, samples, Dims);
        }

        /// <summary>Fills <see cref="PositiveDims"/> samples, x fastest.</summary>
        public static void FillPositive(VoxelField field, IVoxelSource source, Int3 brick, float[] samples)
        {
            Fill(field, source, brick, samples, PositiveDims);
        }

        private static void Fill(VoxelField field, IVoxelSource source, Int3 brick, float[] samples, Int3 dims)
        {
            int minX = (brick.X << 4) - 1;
            int minY = (brick.Y << 4) - 1;
            int minZ = (brick.Z << 4) - 1;
            Brick stored;
            bool hasStored = field.TryGetBrick(brick, out stored);
            int index = 0;
            for (int sz = 0; sz < dims.Z; sz++)
            {
                for (int sy = 0; sy < dims.Y; sy++)
                {
                    for (int sx = 0; sx < dims.X; sx++, index++)
                    {
                        var voxel = new Int3(minX + sx, minY + sy, minZ + sz);
                        sbyte density;
                        // Samples 1..16 on every axis are the brick's own voxels.
                        bool interior = sx >= 1 && sx <= 16 && sy >= 1 && sy <= 16 && sz >= 1 && sz <= 16;
                        if (!interior) density = source.Get(voxel);
                        else if (hasStored) density = stored.Get(sx - 1, sy - 1, sz - 1);
                        else density = field.Background(voxel);
                        samples[index] = Density.ToSdf(density);
                    }
                }
            }
        }
    }
}
