using System;
using System.IO;
using System.IO.Compression;

namespace Ralderix.Core
{
    /// <summary>
    /// Gzip with size limits: compression refuses output over its limit, and decompression stops
    /// and refuses as soon as the output would pass its limit. Malformed input is a false return,
    /// never an exception.
    /// </summary>
    public static class BoundedGzip
    {
        private static readonly uint[] CrcTable = BuildCrcTable();

        public static bool TryCompress(byte[] raw, int maxCompressedBytes, out byte[] compressed)
        {
            return TryCompress(raw, 0, raw?.Length ?? 0, maxCompressedBytes, out compressed);
        }

        public static bool TryCompress(byte[] raw, int offset, int count, int maxCompressedBytes,
            out byte[] compressed)
        {
            compressed = null;
            if (raw == null) return false;
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionLevel.Optimal, true))
                {
                    gzip.Write(raw, offset, count);
                }
                if (output.Length > maxCompressedBytes) return false;
                compressed = output.ToArray();
                return true;
            }
        }

        /// <summary>
        /// Accepts what the gzip reader accepts (for example concatenated members) within the
        /// output limit.
        /// </summary>
        public static bool TryDecompress(byte[] compressed, int maxRawBytes, out byte[] raw)
        {
            return TryInflate(compressed, maxRawBytes, out raw);
        }

        /// <summary>
        /// Accepts only input that is exactly one gzip member: the trailer at its very end must
        /// hold the CRC-32 and length of the whole output, so truncated input, trailing bytes and
        /// further members are refused.
        /// </summary>
        public static bool TryDecompressExact(byte[] compressed, int maxRawBytes, out byte[] raw)
        {
            raw = null;
            // 10 header bytes and the 8-byte trailer are the least one member can have.
            if (compressed == null || compressed.Length < 18 ||
                compressed[0] != 0x1F || compressed[1] != 0x8B || compressed[2] != 8)
                return false;
            if (!TryInflate(compressed, maxRawBytes, out byte[] output)) return false;
            int end = compressed.Length;
            uint crc = BitConverter.ToUInt32(compressed, end - 8);
            uint size = BitConverter.ToUInt32(compressed, end - 4);
            if (!BitConverter.IsLittleEndian)
            {
                crc = System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(crc);
                size = System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(size);
            }
            if (size != unchecked((uint)output.Length) || crc != Crc32(output)) return false;
            raw = output;
            return true;
        }

        private static bool TryInflate(byte[] compressed, int maxRawBytes, out byte[] raw)
        {
            raw = null;
            if (compressed == null || maxRawBytes < 0) return false;
            try
            {
                using (var input = new MemoryStream(compressed, false))
                using (var gzip = new GZipStream(input, CompressionMode.Decompress))
                using (var output = new MemoryStream())
                {
                    var buffer = new byte[16384];
                    int read;
                    while ((read = gzip.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (output.Length + read > maxRawBytes) return false;
                        output.Write(buffer, 0, read);
                    }
                    raw = output.ToArray();
                    return true;
                }
            }
            catch (InvalidDataException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }

        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFFu;
            for (int i = 0; i < data.Length; i++)
                crc = CrcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return ~crc;
        }

        private static uint[] BuildCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }
    }
}
