using System;
using System.Buffers.Binary;
using System.IO;

namespace Ralderix.Core
{
    /// <summary>
    /// The torn-chunk payload, little-endian: the magic "VTCB", a version byte (1), the grid
    /// dims (3 × int32), the chunk-local origin of cell (0, 0, 0) (3 × float32), the voxel size
    /// (float32) and the packed RGBA colour (uint32) make the 37-byte header; then one density
    /// byte per cell, x fastest. TryRead steps over the colour and refuses anything damaged or
    /// inconsistent.
    /// </summary>
    public static class ChunkBlob
    {
        private const int HeaderSize = 37;
        // The largest cell count a blob may carry; TornChunk caps the raw payload at MaxCells + 37.
        private const int MaxCells = 524287;
        private const byte Version = 1;
        private static readonly byte[] Magic = { (byte)'V', (byte)'T', (byte)'C', (byte)'B' };

        public static byte[] Write(CaptureGrid grid, Float3 gridOrigin, float voxelSize, uint rgba)
        {
            if (grid == null) throw new ArgumentNullException(nameof(grid));
            Int3 d = grid.Dims;
            using (var destination = new MemoryStream(HeaderSize + d.X * d.Y * d.Z))
            {
                using (var writer = new BinaryWriter(destination, System.Text.Encoding.UTF8, true))
                {
                    writer.Write(Magic);
                    writer.Write(Version);
                    writer.Write(d.X);
                    writer.Write(d.Y);
                    writer.Write(d.Z);
                    writer.Write(gridOrigin.X);
                    writer.Write(gridOrigin.Y);
                    writer.Write(gridOrigin.Z);
                    writer.Write(voxelSize);
                    writer.Write(rgba);
                    for (int z = 0; z < d.Z; z++)
                        for (int y = 0; y < d.Y; y++)
                            for (int x = 0; x < d.X; x++)
                                writer.Write(grid.Get(x, y, z));
                    writer.Flush();
                }
                return destination.ToArray();
            }
        }

        /// <summary>
        /// Fails on a wrong magic or version, dims below 2 (surface nets needs a cell per axis)
        /// or above <see cref="MaxCells"/> in total, a length that does not match the dims, a
        /// non-finite origin, a voxel size that is not finite and positive, or a density of -128,
        /// which no quantized SDF produces.
        /// </summary>
        public static bool TryRead(byte[] raw, out ChunkBlobData data)
        {
            data = null;
            if (raw == null || raw.Length < HeaderSize) return false;
            ReadOnlySpan<byte> span = raw;
            if (!span.Slice(0, 4).SequenceEqual(Magic) || raw[4] != Version) return false;
            var dims = new Int3(
                BinaryPrimitives.ReadInt32LittleEndian(span.Slice(5)),
                BinaryPrimitives.ReadInt32LittleEndian(span.Slice(9)),
                BinaryPrimitives.ReadInt32LittleEndian(span.Slice(13)));
            if (dims.X < 2 || dims.Y < 2 || dims.Z < 2) return false;
            long cells = (long)dims.X * dims.Y * dims.Z;
            if (cells > MaxCells || raw.Length != HeaderSize + cells) return false;
            var origin = new Float3(
                BinaryPrimitives.ReadSingleLittleEndian(span.Slice(17)),
                BinaryPrimitives.ReadSingleLittleEndian(span.Slice(21)),
                BinaryPrimitives.ReadSingleLittleEndian(span.Slice(25)));
            float voxelSize = BinaryPrimitives.ReadSingleLittleEndian(span.Slice(29));
            if (!float.IsFinite(origin.X) || !float.IsFinite(origin.Y) || !float.IsFinite(origin.Z)
                || !float.IsFinite(voxelSize) || voxelSize <= 0f)
                return false;

            var densities = new sbyte[cells];
            int solid = 0;
            for (int i = 0; i < densities.Length; i++)
            {
                sbyte density = (sbyte)raw[HeaderSize + i];
                if (density == sbyte.MinValue) return false;
                if (Density.IsInside(density)) solid++;
                densities[i] = density;
            }
            data = new ChunkBlobData(dims, origin, voxelSize, solid, densities);
            return true;
        }
    }
}
