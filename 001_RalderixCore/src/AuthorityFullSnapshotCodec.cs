using System;
using System.IO;
using System.Text;

namespace Ralderix.Core
{
    /// <summary>
    /// A checked logical archive for one generated baseline and its complete voxel field.
    /// It allows authority tooling to restore evidence without replaying history.
    /// </summary>
    public static class AuthorityFullSnapshotCodec
    {
        /// <summary>
        /// TryRead rejects every version byte other than this one.
        /// </summary>
        public const byte Version = 1;
        private static readonly byte[] Magic =
        {
            (byte)'V', (byte)'T', (byte)'F', (byte)'S'
        };

        public static bool TryWrite(
            AuthorityBaselineDocument baseline,
            VoxelSnapshotDocument field,
            out byte[] payload)
        {
            payload = null;
            // The floors must agree; TryRead enforces the same rule.
            if (baseline == null ||
                field == null ||
                !baseline.Floor.Equals(field.Floor))
            {
                return false;
            }

            // This is encoded outside the try, so failures from WriteCanonical are not turned into
            // false.
            byte[] fieldBytes = field.WriteCanonical();
            try
            {
                using (MemoryStream stream = new MemoryStream())
                using (BinaryWriter writer = new BinaryWriter(
                    stream,
                    Encoding.UTF8,
                    true))
                {
                    writer.Write(Magic);
                    writer.Write(Version);
                    writer.Write(baseline.Width);
                    writer.Write(baseline.Scale);
                    writer.Write(baseline.CenterX);
                    writer.Write(baseline.CenterY);
                    writer.Write(baseline.CenterZ);
                    WriteFloor(writer, baseline.Floor);
                    writer.Write(baseline.Heights.Count);
                    for (int h = 0; h < baseline.Heights.Count; h++)
                    {
                        writer.Write(baseline.Heights[h]);
                    }

                    writer.Write(fieldBytes.Length);
                    writer.Write(fieldBytes);
                    writer.Flush();
                    // The cap of 33554432 bytes (32 MiB) is checked after writing and matches the
                    // limit that TryRead accepts.
                    if (stream.Length > 33554432)
                    {
                        return false;
                    }

                    payload = stream.ToArray();
                    return true;
                }
            }
            catch (Exception exception) when (
                exception is IOException ||
                exception is ArgumentException)
            {
                return false;
            }
        }

        public static bool TryRead(
            byte[] payload,
            VoxelSnapshotDigest expectedDigest,
            out AuthorityFullSnapshot snapshot)
        {
            snapshot = null;
            // The 54-byte minimum is the header with zero heights, plus the field length and one
            // field byte: 4 magic, 1 version, 4 width, 16 for scale and centre, 20 floor, 4 height
            // count, 4 field length and 1 field byte.
            if (payload == null ||
                payload.Length < 54 ||
                payload.Length > 33554432 ||
                expectedDigest == null)
            {
                return false;
            }

            // Truncation raises EndOfStreamException, which is an IOException, so a short payload
            // returns false rather than throwing.
            try
            {
                using (MemoryStream stream = new MemoryStream(payload, false))
                using (BinaryReader reader = new BinaryReader(
                    stream,
                    Encoding.UTF8,
                    true))
                {
                    for (int m = 0; m < Magic.Length; m++)
                    {
                        if (reader.ReadByte() != Magic[m])
                        {
                            return false;
                        }
                    }

                    if (reader.ReadByte() != Version)
                    {
                        return false;
                    }

                    int width = reader.ReadInt32();
                    float scale = reader.ReadSingle();
                    float centerX = reader.ReadSingle();
                    float centerY = reader.ReadSingle();
                    float centerZ = reader.ReadSingle();
                    SolidFloorRule floor = ReadFloor(reader);
                    int heightCount = reader.ReadInt32();
                    // A width of int.MaxValue is rejected first so that width + 1 cannot overflow.
                    // The count is checked against the remaining bytes before the array is
                    // allocated, so a forged count cannot force a large allocation.
                    if (width < 1 ||
                        width == int.MaxValue ||
                        (long)(width + 1) * (width + 1) > 4225 ||
                        heightCount != (width + 1) * (width + 1) ||
                        (long)heightCount * 4 > Remaining(reader))
                    {
                        return false;
                    }

                    float[] heights = new float[heightCount];
                    for (int h = 0; h < heightCount; h++)
                    {
                        heights[h] = reader.ReadSingle();
                    }

                    AuthorityBaselineDocument baseline;
                    // TryCreate repeats the bounds checks and also rejects a non-finite scale,
                    // centre or height.
                    if (!AuthorityBaselineDocument.TryCreate(
                        width,
                        scale,
                        centerX,
                        centerY,
                        centerZ,
                        floor,
                        heights,
                        out baseline))
                    {
                        return false;
                    }

                    int fieldLength = reader.ReadInt32();
                    if (fieldLength < 1 ||
                        fieldLength > Remaining(reader) ||
                        fieldLength > 33554432)
                    {
                        return false;
                    }

                    byte[] fieldBytes = reader.ReadBytes(fieldLength);
                    VoxelSnapshotDocument field;
                    // Any trailing bytes after the field make the payload invalid.
                    if (fieldBytes.Length != fieldLength ||
                        stream.Position != stream.Length ||
                        !VoxelSnapshotDocument.TryRead(fieldBytes, out field) ||
                        !field.Floor.Equals(floor))
                    {
                        return false;
                    }

                    AuthorityFullSnapshot result = new AuthorityFullSnapshot(
                        baseline,
                        field);
                    // The digest is compared only after full parsing. A well-formed payload with a
                    // different digest still returns false.
                    if (!result.Digest.Equals(expectedDigest))
                    {
                        return false;
                    }

                    snapshot = result;
                    return true;
                }
            }
            catch (Exception exception) when (
                exception is IOException ||
                exception is ArgumentException ||
                exception is OverflowException)
            {
                return false;
            }
        }

        private static void WriteFloor(BinaryWriter writer, SolidFloorRule floor)
        {
            writer.Write(floor.Y);
            writer.Write(floor.X0);
            writer.Write(floor.X1);
            writer.Write(floor.Z0);
            writer.Write(floor.Z1);
        }

        private static SolidFloorRule ReadFloor(BinaryReader reader)
        {
            // These reads must follow the order WriteFloor uses: Y, X0, X1, Z0, Z1.
            return new SolidFloorRule(
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32());
        }

        /// <summary>
        /// This gives the bytes left from the current position and is used to bound reads before
        /// allocating.
        /// </summary>
        private static long Remaining(BinaryReader reader)
        {
            return reader.BaseStream.Length - reader.BaseStream.Position;
        }
    }
}
