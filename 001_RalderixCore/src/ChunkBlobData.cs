namespace Ralderix.Core
{
    /// <summary>A validated torn-chunk payload from <see cref="ChunkBlob.TryRead"/>.</summary>
    public sealed class ChunkBlobData
    {
        private readonly sbyte[] _densities;

        internal ChunkBlobData(Int3 dims, Float3 localOrigin, float voxelSize, int solidCount,
            sbyte[] densities)
        {
            Dims = dims;
            LocalOrigin = localOrigin;
            VoxelSize = voxelSize;
            SolidCount = solidCount;
            _densities = densities;
        }

        /// <summary>Cell count per axis.</summary>
        public Int3 Dims { get; }

        /// <summary>Chunk-local position of cell (0, 0, 0).</summary>
        public Float3 LocalOrigin { get; }

        public float VoxelSize { get; }

        /// <summary>Number of inside (solid) cells.</summary>
        public int SolidCount { get; }

        /// <summary>A new array of the densities as SDF values, x fastest, for SurfaceNets.</summary>
        public float[] ToSdfSamples()
        {
            var samples = new float[_densities.Length];
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = Density.ToSdf(_densities[i]);
            }
            return samples;
        }
    }
}
