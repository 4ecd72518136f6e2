/*
 * Computes, serializes, parses and applies a binary diff between two voxel snapshot documents
 * whose bricks are kept sorted by VoxelBlob.CompareZyx, alongside mutable holders for per-zone
 * authority state. TryCreate merge-walks the base and target brick lists into removed coordinates
 * and changed bricks, and TryWrite serializes them, choosing each brick's density encoding through
 * EncodeCanonical. TryRead parses that layout with bounds, ordering and canonical-form checks.
 * TryApply merges a patch into a base document and accepts the result only if its digest equals
 * the recorded target digest. AuthorityZoneRecord keeps a zone's overlay or blocked state together
 * with cached persistence bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Ralderix.Core
{
    public sealed class VoxelSnapshotPatch
    {
        /// <summary>
        /// Four-byte header that TryWrite emits first and ReadMagic requires before anything else
        /// is parsed.
        /// </summary>
        private static readonly byte[] Magic = { (byte)'V', (byte)'S', (byte)'P', (byte)'1' };
        public const byte Version = 2;
        /// <summary>
        /// Hard cap on a serialized patch, applied both when writing and when reading, whatever
        /// limit the caller passes.
        /// </summary>
        public const int MaxEncodedBytes = 8 * 1024 * 1024;
        /// <summary>
        /// One bit per voxel of a 4096-voxel brick, so 4096 / 8 = 512 bytes of change bitmap lead
        /// every sparse payload.
        /// </summary>
        private const int SparseBitmapBytes = 512;
        private readonly List<Int3> _removed;
        private readonly List<VoxelSnapshotBrick> _upserted;
        /// <summary>
        /// Read-only wrappers over the two lists, handed out by RemovedBricks and UpsertedBricks so
        /// callers cannot alter the lists TryApply walks.
        /// </summary>
        private readonly System.Collections.ObjectModel.ReadOnlyCollection<Int3> _removedView;
        private readonly System.Collections.ObjectModel.ReadOnlyCollection<VoxelSnapshotBrick> _upsertedView;
        /// <summary>
        /// The exact serialized bytes; EncodedLength reports their size and ToArray hands out a
        /// clone, so the stored array is never exposed.
        /// </summary>
        private readonly byte[] _encoded;
        private VoxelSnapshotPatch(VoxelSnapshotDigest baseDigest, VoxelSnapshotDigest targetDigest,
            SolidFloorRule targetFloor, int targetSequence, List<Int3> removed, List<VoxelSnapshotBrick> upserted,
            byte[] encoded)
        {
            BaseDigest = baseDigest;
            TargetDigest = targetDigest;
            TargetFloor = targetFloor;
            TargetSequence = targetSequence;
            _removed = removed;
            _upserted = upserted;
            _removedView = removed.AsReadOnly();
            _upsertedView = upserted.AsReadOnly();
            _encoded = encoded;
        }

        public VoxelSnapshotDigest BaseDigest { get; }
        public VoxelSnapshotDigest TargetDigest { get; }
        public SolidFloorRule TargetFloor { get; }
        public int TargetSequence { get; }
        public IReadOnlyList<Int3> RemovedBricks => _removedView;
        public IReadOnlyList<VoxelSnapshotBrick> UpsertedBricks => _upsertedView;
        public int EncodedLength => _encoded.Length;
        public byte[] ToArray() => (byte[])_encoded.Clone();

        /// <summary>
        /// Produces a patch that turns baseDocument into targetDocument, or returns false when
        /// either document is null or the encoding fails or exceeds MaxEncodedBytes.
        /// </summary>
        public static bool TryCreate(VoxelSnapshotDocument baseDocument, VoxelSnapshotDocument targetDocument,
            out VoxelSnapshotPatch patch)
        {
            patch = null;
            if (baseDocument == null || targetDocument == null) return false;
            var removed = new List<Int3>();
            var upserted = new List<VoxelSnapshotBrick>();
            int baseIndex = 0, targetIndex = 0;
            // Two-pointer merge that relies on both brick lists being sorted ascending by
            // CompareZyx; each pass advances at least one index.
            while (baseIndex < baseDocument.Bricks.Count || targetIndex < targetDocument.Bricks.Count)
            {
                // Base exhausted: every remaining target brick is new.
                if (baseIndex == baseDocument.Bricks.Count)
                {
                    upserted.Add(targetDocument.Bricks[targetIndex++]);
                    continue;
                }
                // Target exhausted: every remaining base brick was deleted, so only its coordinate
                // is recorded.
                if (targetIndex == targetDocument.Bricks.Count)
                {
                    removed.Add(baseDocument.Bricks[baseIndex++].Coordinate);
                    continue;
                }
                var left = baseDocument.Bricks[baseIndex];
                var right = targetDocument.Bricks[targetIndex];
                int comparison = VoxelBlob.CompareZyx(left.Coordinate, right.Coordinate);
                // The base coordinate sorts first, so it has no counterpart in the target and is
                // removed.
                if (comparison < 0)
                {
                    removed.Add(left.Coordinate);
                    baseIndex++;
                    continue;
                }
                // The target coordinate sorts first, so it is a new brick and is upserted whole.
                if (comparison > 0)
                {
                    upserted.Add(right);
                    targetIndex++;
                    continue;
                }
                // Same coordinate on both sides: the brick is emitted only if its densities
                // differ, and a shared instance skips the element comparison; identical bricks add
                // nothing to the patch.
                if (!ReferenceEquals(left, right) && !ContentsEqual(left.UnsafeDensities, right.UnsafeDensities))
                    upserted.Add(right);
                baseIndex++;
                targetIndex++;
            }
            var baseDigest = baseDocument.Digest;
            var targetDigest = targetDocument.Digest;
            // The base document is passed along so TryWrite can offer a sparse encoding against
            // the base brick at each upserted coordinate.
            if (!TryWrite(baseDigest, targetDigest, targetDocument.Floor, targetDocument.Sequence,
                    baseDocument, removed, upserted, out byte[] encoded)) return false;
            patch = new VoxelSnapshotPatch(baseDigest, targetDigest, targetDocument.Floor,
                targetDocument.Sequence, removed, upserted, encoded);
            return true;
        }

        /// <summary>
        /// Both public overloads fix the upsert limit at 4096, the same value as the hard cap
        /// checked below; this overload also has no base document, so any sparse-encoded brick
        /// makes it fail.
        /// </summary>
        public static bool TryRead(byte[] encoded, int maxEncodedBytes, out VoxelSnapshotPatch patch)
            => TryRead(encoded, maxEncodedBytes, 4096, null, out patch);

        public static bool TryRead(byte[] encoded, int maxEncodedBytes, VoxelSnapshotDocument baseDocument,
            out VoxelSnapshotPatch patch)
            => TryRead(encoded, maxEncodedBytes, 4096, baseDocument, out patch);

        /// <summary>
        /// Validates every field while parsing and returns false on the first violation, so a
        /// returned patch has sorted, disjoint removed and upserted lists and canonically encoded
        /// payloads.
        /// </summary>
        internal static bool TryRead(byte[] encoded, int maxEncodedBytes, int maxUpsertBricks,
            VoxelSnapshotDocument baseDocument, out VoxelSnapshotPatch patch)
        {
            patch = null;
            // The smallest valid patch is magic (4), version (1), two digests, five floor ints,
            // sequence, removed count and upserted count, with both lists empty.
            if (encoded == null || encoded.Length > maxEncodedBytes || encoded.Length > MaxEncodedBytes
                || encoded.Length < 4 + 1 + VoxelSnapshotDigest.Size + VoxelSnapshotDigest.Size + 4 * 5 + 4 + 4 + 4 || maxUpsertBricks < 0) return false;
            int cursor = 0;
            if (!ReadMagic(encoded, ref cursor) || encoded[cursor++] != Version
                || !TryReadBytes(encoded, ref cursor, VoxelSnapshotDigest.Size, out byte[] baseBytes)
                || !TryReadBytes(encoded, ref cursor, VoxelSnapshotDigest.Size, out byte[] targetBytes)
                || !VoxelBlob.TryReadInt32(encoded, ref cursor, out int floorY)
                || !VoxelBlob.TryReadInt32(encoded, ref cursor, out int floorX0)
                || !VoxelBlob.TryReadInt32(encoded, ref cursor, out int floorX1)
                || !VoxelBlob.TryReadInt32(encoded, ref cursor, out int floorZ0)
                || !VoxelBlob.TryReadInt32(encoded, ref cursor, out int floorZ1)
                || !VoxelBlob.TryReadInt32(encoded, ref cursor, out int targetSequence) || targetSequence < 0
                || !VoxelBlob.TryReadInt32(encoded, ref cursor, out int removedCount) || removedCount < 0
                || removedCount > 4096 || removedCount > (encoded.Length - cursor) / 12)
                return false;
            var baseDigest = new VoxelSnapshotDigest(baseBytes);
            // With a base document supplied, the patch must name exactly that document's digest as
            // its base.
            if (baseDocument != null && !baseDigest.Equals(baseDocument.Digest)) return false;
            var removed = new List<Int3>(removedCount);
            for (int i = 0; i < removedCount; i++)
            {
                // Removed coordinates must be strictly ascending, which also rules out duplicates.
                if (!TryReadCoordinate(encoded, ref cursor, out Int3 coordinate)
                    || (i > 0 && VoxelBlob.CompareZyx(removed[i - 1], coordinate) >= 0)) return false;
                removed.Add(coordinate);
            }
            // An upserted brick needs at least 12 coordinate bytes + 1 encoding byte + 4 length
            // bytes + 1 payload byte = 18 bytes, hence the remaining / 18 bound.
            if (!VoxelBlob.TryReadInt32(encoded, ref cursor, out int upsertedCount) || upsertedCount < 0
                || upsertedCount > 4096 || upsertedCount > maxUpsertBricks
                || upsertedCount > (encoded.Length - cursor) / 18)
                return false;
            var upserted = new List<VoxelSnapshotBrick>(upsertedCount);
            int removedIndex = 0;
            for (int i = 0; i < upsertedCount; i++)
            {
                if (!TryReadCoordinate(encoded, ref cursor, out Int3 coordinate)
                    || (i > 0 && VoxelBlob.CompareZyx(upserted[i - 1].Coordinate, coordinate) >= 0))
                    return false;
                // Advances a second pointer through the sorted removed list in step with the
                // sorted upserts, so a coordinate that is both removed and upserted is found
                // without a search.
                while (removedIndex < removed.Count && VoxelBlob.CompareZyx(removed[removedIndex], coordinate) < 0)
                    removedIndex++;
                if (removedIndex < removed.Count && removed[removedIndex].Equals(coordinate)) return false;
                // Guards the single encoding byte read on the next line.
                if (cursor >= encoded.Length) return false;
                byte encoding = encoded[cursor++];
                // The length is checked against the bytes left and against the per-encoding bounds
                // before the payload is copied; the base brick's densities, null when there is no
                // base document or no brick at that coordinate, feed sparse decoding and the
                // canonical check.
                if (!VoxelBlob.TryReadInt32(encoded, ref cursor, out int payloadLength)
                    || payloadLength < 1 || payloadLength > encoded.Length - cursor
                    || !IsPlausiblePayloadLength(encoding, payloadLength) || !TryReadBytes(encoded, ref cursor, payloadLength, out byte[] payload)
                    || !TryDecodeCanonical(encoding, payload, FindBrick(baseDocument, coordinate)?.UnsafeDensities, out sbyte[] densities))
                    return false;
                // takeOwnership hands the freshly decoded array to the brick.
                upserted.Add(new VoxelSnapshotBrick(coordinate, densities, takeOwnership: true));
            }
            // Trailing bytes after the last brick make the patch invalid.
            if (cursor != encoded.Length) return false;
            if (baseDocument != null)
            {
                // Against a known base, every removed coordinate must name a brick that exists in
                // it.
                foreach (var coordinate in removed)
                    if (FindBrick(baseDocument, coordinate) == null) return false;
            }
            var floor = new SolidFloorRule(floorY, floorX0, floorX1, floorZ0, floorZ1);
            // Keeps a private copy so later changes to the caller's array do not alter the stored
            // bytes.
            var copy = (byte[])encoded.Clone();
            patch = new VoxelSnapshotPatch(baseDigest, new VoxelSnapshotDigest(targetBytes), floor,
                targetSequence, removed, upserted, copy);
            return true;
        }

        /// <summary>
        /// Merges the patch into baseDocument in one ordered pass and yields the rebuilt document
        /// only if its digest equals TargetDigest. Example: base bricks A, B, C with removed {B}
        /// and upserted {A', D} give A', C, D.
        /// </summary>
        public bool TryApply(VoxelSnapshotDocument baseDocument, out VoxelSnapshotDocument targetDocument)
        {
            targetDocument = null;
            if (baseDocument == null || !BaseDigest.Equals(baseDocument.Digest)) return false;
            // The size is only a capacity hint; Math.Max keeps it from going negative.
            var bricks = new List<VoxelSnapshotBrick>(Math.Max(0,
                baseDocument.Bricks.Count - _removed.Count + _upserted.Count));
            int baseIndex = 0, removedIndex = 0, upsertedIndex = 0;
            while (baseIndex < baseDocument.Bricks.Count || upsertedIndex < _upserted.Count)
            {
                // Once the base is consumed, the remaining upserts sort after every base brick and
                // are appended in order.
                if (baseIndex >= baseDocument.Bricks.Count)
                {
                    while (upsertedIndex < _upserted.Count) bricks.Add(_upserted[upsertedIndex++]);
                    break;
                }
                var coordinate = baseDocument.Bricks[baseIndex].Coordinate;
                bool removes = false;
                if (removedIndex < _removed.Count)
                {
                    int removedComparison = VoxelBlob.CompareZyx(_removed[removedIndex], coordinate);
                    // A pending removal that sorts before the current base brick names a
                    // coordinate absent from the base, so the patch does not fit.
                    if (removedComparison < 0) return false;
                    removes = _removed[removedIndex].Equals(coordinate);
                }
                var upsertedBrick = upsertedIndex < _upserted.Count ? _upserted[upsertedIndex] : null;
                // An upsert sorting before the current base brick is a new brick; the base index
                // stays put so that brick is examined again next pass.
                if (upsertedBrick != null && VoxelBlob.CompareZyx(upsertedBrick.Coordinate, coordinate) < 0)
                {
                    bricks.Add(upsertedBrick);
                    upsertedIndex++;
                    continue;
                }
                // An upsert at the base brick's coordinate replaces it; otherwise the base brick
                // is kept unless it is being removed.
                if (upsertedBrick != null && upsertedBrick.Coordinate.Equals(coordinate))
                {
                    bricks.Add(upsertedBrick);
                    upsertedIndex++;
                }
                else if (!removes)
                {
                    bricks.Add(baseDocument.Bricks[baseIndex]);
                }
                if (removes) removedIndex++;
                baseIndex++;
            }
            // All removals must have been matched, the bricks must form a valid document, and its
            // digest must equal the target digest recorded in the patch.
            if (removedIndex != _removed.Count || !VoxelSnapshotDocument.TryCreate(TargetFloor, TargetSequence,
                    bricks, out var target) || !TargetDigest.Equals(target.Digest))
                return false;
            targetDocument = target;
            return true;
        }

        /// <summary>
        /// Field order here is the exact order TryRead parses; BinaryWriter writes each int as four
        /// little-endian bytes and each coordinate as X, Y, Z.
        /// </summary>
        private static bool TryWrite(VoxelSnapshotDigest baseDigest, VoxelSnapshotDigest targetDigest,
            SolidFloorRule targetFloor, int targetSequence, VoxelSnapshotDocument baseDocument,
            IReadOnlyList<Int3> removed, IReadOnlyList<VoxelSnapshotBrick> upserted, out byte[] encoded)
        {
            encoded = null;
            try
            {
                using (var stream = new MemoryStream())
                using (var writer = new BinaryWriter(stream))
                {
                    writer.Write(Magic);
                    writer.Write(Version);
                    writer.Write(baseDigest.ToArray());
                    writer.Write(targetDigest.ToArray());
                    writer.Write(targetFloor.Y);
                    writer.Write(targetFloor.X0);
                    writer.Write(targetFloor.X1);
                    writer.Write(targetFloor.Z0);
                    writer.Write(targetFloor.Z1);
                    writer.Write(targetSequence);
                    writer.Write(removed.Count);
                    foreach (var coordinate in removed) WriteCoordinate(writer, coordinate);
                    writer.Write(upserted.Count);
                    foreach (var brick in upserted)
                    {
                        WriteCoordinate(writer, brick.Coordinate);
                        // The matching base brick, if any, lets EncodeCanonical choose a sparse
                        // diff instead of a full encoding.
                        var basebrick = FindBrick(baseDocument, brick.Coordinate);
                        EncodeCanonical(basebrick?.UnsafeDensities,
                            brick.UnsafeDensities, out byte encoding, out byte[] payload);
                        writer.Write(encoding);
                        writer.Write(payload.Length);
                        writer.Write(payload);
                    }
                    writer.Flush();
                    // Patches over MaxEncodedBytes are refused here, so TryCreate fails instead of
                    // producing bytes TryRead would reject.
                    if (stream.Length > MaxEncodedBytes) return false;
                    encoded = stream.ToArray();
                    return true;
                }
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Picks one deterministic encoding per brick: 0x00 uniform value, else 0x01 run-length if
        /// it is at most 4096 bytes, else 0x02 raw 4096 bytes, with 0x01 and 0x02 replaced by 0x03
        /// sparse when that is strictly smaller. TryDecodeCanonical depends on this choice being
        /// the same for the same inputs.
        /// </summary>
        private static void EncodeCanonical(sbyte[] baseDensities, sbyte[] densities, out byte encoding, out byte[] payload)
        {
            bool uniform = true;
            // Uniform bricks always take the one-byte form and never consider sparse.
            for (int i = 1; i < densities.Length; i++) uniform &= densities[i] == densities[0];
            if (uniform)
            {
                encoding = 0x00;
                payload = new[] { unchecked((byte)densities[0]) };
                return;
            }
            byte[] rle = VoxelBlob.EncodeRuns(densities);
            if (rle.Length <= 4096)
            {
                encoding = 0x01;
                payload = rle;
                SelectSparseIfSmaller(baseDensities, densities, ref encoding, ref payload);
                return;
            }
            encoding = 0x02;
            payload = new byte[4096];
            // Buffer.BlockCopy copies raw bytes, and each sbyte is one byte, so the 4096 densities
            // map one-to-one into the payload.
            Buffer.BlockCopy(densities, 0, payload, 0, payload.Length);
            SelectSparseIfSmaller(baseDensities, densities, ref encoding, ref payload);
        }

        /// <summary>
        /// Decodes one brick payload and then re-encodes the result, accepting it only if that
        /// reproduces the same encoding byte and payload. Example: a uniform brick sent as raw 0x02
        /// decodes, but its canonical form is 0x00, so it is rejected.
        /// </summary>
        private static bool TryDecodeCanonical(byte encoding, byte[] payload, sbyte[] baseDensities, out sbyte[] densities)
        {
            densities = null;
            switch (encoding)
            {
                case 0x00:
                    if (payload.Length != 1) return false;
                    densities = new sbyte[4096];
                    for (int i = 0; i < densities.Length; i++) densities[i] = unchecked((sbyte)payload[0]);
                    break;
                case 0x01:
                    densities = new sbyte[4096];
                    int cursor = 0;
                    // The run data must fill the brick and use up the payload exactly.
                    if (!VoxelBlob.TryReadRuns(payload, ref cursor, densities) || cursor != payload.Length)
                    {
                        densities = null;
                        return false;
                    }
                    break;
                case 0x02:
                    if (payload.Length != 4096) return false;
                    densities = new sbyte[4096];
                    Buffer.BlockCopy(payload, 0, densities, 0, payload.Length);
                    break;
                case 0x03:
                    // Sparse payloads only carry changes, so without a base brick they cannot be
                    // decoded.
                    if (baseDensities == null) return false;
                    if (!TryApplySparse(baseDensities, payload, out densities)) return false;
                    break;
                default:
                    return false;
            }
            // The same base densities are used here as when decoding, so the sparse-versus-full
            // choice is reproduced exactly.
            EncodeCanonical(baseDensities, densities, out byte canonicalEncoding, out byte[] canonicalPayload);
            return encoding == canonicalEncoding && BytesEqual(payload, canonicalPayload);
        }

        /// <summary>
        /// Builds a change bitmap against the base brick followed by the new values of the changed
        /// voxels in index order, and swaps it in only when it is strictly shorter than the current
        /// payload.
        /// </summary>
        private static void SelectSparseIfSmaller(sbyte[] baseDensities, sbyte[] densities, ref byte encoding, ref byte[] payload)
        {
            if (baseDensities == null) return;
            var bitmap = new byte[SparseBitmapBytes];
            int changed = 0;
            for (int i = 0; i < 4096; i++)
            {
                if (baseDensities[i] == densities[i]) continue;
                // Voxel i maps to byte i >> 3, bit i & 7, lowest bit first; voxel 10 sets bit 2 of
                // byte 1.
                bitmap[i >> 3] |= unchecked((byte)(1 << (i & 7)));
                changed++;
            }
            // With no changes or no saving the existing encoding stays. Example: 10 changed voxels
            // cost 512 + 10 = 522 bytes, so sparse wins only over a payload of 523 bytes or more.
            if (changed == 0 || SparseBitmapBytes + changed >= payload.Length) return;
            var sparse = new byte[SparseBitmapBytes + changed];
            Buffer.BlockCopy(bitmap, 0, sparse, 0, bitmap.Length);
            int write = SparseBitmapBytes;
            for (int i = 0; i < 4096; i++)
                if ((bitmap[i >> 3] & unchecked((byte)(1 << (i & 7)))) != 0)
                    sparse[write++] = unchecked((byte)densities[i]);
            encoding = 0x03;
            payload = sparse;
        }

        /// <summary>
        /// Counts the set bits in the bitmap and requires exactly that many value bytes after it,
        /// then overwrites those voxels in a copy of the base densities.
        /// </summary>
        private static bool TryApplySparse(sbyte[] baseDensities, byte[] payload, out sbyte[] densities)
        {
            densities = null;
            if (baseDensities.Length != 4096 || payload.Length <= SparseBitmapBytes
                || payload.Length > SparseBitmapBytes + 4096) return false;
            int changed = 0;
            for (int i = 0; i < SparseBitmapBytes; i++)
                for (byte value = payload[i]; value != 0; value >>= 1) changed += value & 1;
            if (changed == 0 || payload.Length != SparseBitmapBytes + changed) return false;
            densities = (sbyte[])baseDensities.Clone();
            int read = SparseBitmapBytes;
            for (int i = 0; i < 4096; i++)
                if ((payload[i >> 3] & unchecked((byte)(1 << (i & 7)))) != 0)
                    densities[i] = unchecked((sbyte)payload[read++]);
            return read == payload.Length;
        }

        /// <summary>
        /// Cheap per-encoding length bounds checked before the payload is copied and decoded.
        /// </summary>
        private static bool IsPlausiblePayloadLength(byte encoding, int length)
        {
            switch (encoding)
            {
                case 0x00: return length == 1;
                case 0x01: return length <= 4096;
                case 0x02: return length == 4096;
                case 0x03: return length > SparseBitmapBytes
                    && length <= SparseBitmapBytes + 4096;
                default: return false;
            }
        }

        /// <summary>
        /// Binary search that relies on the document's bricks being sorted by CompareZyx; returns
        /// null for a null document or a missing coordinate.
        /// </summary>
        private static VoxelSnapshotBrick FindBrick(VoxelSnapshotDocument document, Int3 coordinate)
        {
            if (document == null) return null;
            int low = 0, high = document.Bricks.Count - 1;
            while (low <= high)
            {
                int middle = low + (high - low) / 2;
                var brick = document.Bricks[middle];
                int comparison = VoxelBlob.CompareZyx(brick.Coordinate, coordinate);
                if (comparison == 0) return brick;
                if (comparison < 0) low = middle + 1;
                else high = middle - 1;
            }
            return null;
        }

        private static bool TryReadCoordinate(byte[] encoded, ref int cursor, out Int3 coordinate)
        {
            coordinate = default(Int3);
            if (!VoxelBlob.TryReadInt32(encoded, ref cursor, out int x)
                || !VoxelBlob.TryReadInt32(encoded, ref cursor, out int y)
                || !VoxelBlob.TryReadInt32(encoded, ref cursor, out int z)) return false;
            coordinate = new Int3(x, y, z);
            // A coordinate that reads fully still fails unless VoxelBlob.IsSafeBrickCoord accepts
            // it.
            return VoxelBlob.IsSafeBrickCoord(coordinate);
        }

        private static void WriteCoordinate(BinaryWriter writer, Int3 coordinate)
        {
            writer.Write(coordinate.X);
            writer.Write(coordinate.Y);
            writer.Write(coordinate.Z);
        }

        /// <summary>
        /// Advances the cursor past the magic while checking it.
        /// </summary>
        private static bool ReadMagic(byte[] encoded, ref int cursor)
        {
            if (encoded.Length - cursor < Magic.Length) return false;
            for (int i = 0; i < Magic.Length; i++)
                if (encoded[cursor++] != Magic[i]) return false;
            return true;
        }

        private static bool TryReadBytes(byte[] encoded, ref int cursor, int count, out byte[] result)
        {
            result = null;
            // Rejects a negative count or one larger than the bytes left; on failure the cursor is
            // not moved.
            if (count < 0 || count > encoded.Length - cursor) return false;
            result = new byte[count];
            Buffer.BlockCopy(encoded, cursor, result, 0, count);
            cursor += count;
            return true;
        }

        private static bool ContentsEqual(sbyte[] left, sbyte[] right)
        {
            for (int i = 0; i < left.Length; i++) if (left[i] != right[i]) return false;
            return true;
        }

        private static bool BytesEqual(byte[] left, byte[] right)
        {
            if (left.Length != right.Length) return false;
            for (int i = 0; i < left.Length; i++) if (left[i] != right[i]) return false;
            return true;
        }
    }

    /// <summary>
    /// A zone's authority entry is either healthy, holding an overlay and its encoded bytes, or
    /// blocked, holding a reason and the raw bytes to persist unchanged.
    /// </summary>
    public sealed class AuthorityZoneRecord
    {
        /// <summary>
        /// Cached encoding of Overlay, returned by CopyPersistenceValue and replaced together with
        /// the overlay in InstallPrepared.
        /// </summary>
        private byte[] _cachedPersistenceValue;
        private byte[] _preservedMalformedValue;

        private AuthorityZoneRecord(ZoneKey key, AuthorityCarrierId carrier, SparseOverlayDocument overlay,
            string blockedReason, byte[] malformedValue)
        {
            Key = key;
            Carrier = carrier;
            Overlay = overlay;
            BlockedReason = blockedReason;
            _preservedMalformedValue = malformedValue == null ? null : (byte[])malformedValue.Clone();
            // A healthy record is encoded up front, so an overlay the codec cannot encode fails
            // construction instead of later persistence.
            if (overlay != null && !AuthorityPersistenceCodec.TryEncode(overlay, out _cachedPersistenceValue))
                throw new ArgumentException("overlay cannot be encoded", nameof(overlay));
        }

        public ZoneKey Key { get; }
        public AuthorityCarrierId Carrier { get; private set; }
        public SparseOverlayDocument Overlay { get; private set; }
        public string BlockedReason { get; private set; }
        public bool IsBlocked => BlockedReason != null;
        /// <summary>
        /// Reports 0 when there is no overlay, as for records built by CreateBlocked.
        /// </summary>
        public int OperationSequence => Overlay?.OperationSequence ?? 0;
        public VoxelSnapshotDigest BaselineFingerprint { get; private set; }
        public bool BaselineDirty { get; private set; }
        public ulong RuntimeRevision { get; private set; }
        public int ScanLo { get; private set; }
        public int ScanHi { get; private set; }
        public bool HasScanBounds { get; private set; }
        internal HeadlessBaselineResult RetainedBaseline { get; private set; }

        /// <summary>
        /// Returns a fresh copy on every call: the preserved bytes when blocked, otherwise the
        /// cached encoding, which is computed and cached on first use if absent; null when that
        /// encoding fails.
        /// </summary>
        public byte[] CopyPersistenceValue()
        {
            if (IsBlocked) return (byte[])_preservedMalformedValue.Clone();
            if (_cachedPersistenceValue == null && !AuthorityPersistenceCodec.TryEncode(Overlay, out _cachedPersistenceValue))
                return null;
            return (byte[])_cachedPersistenceValue.Clone();
        }

        public static AuthorityZoneRecord CreateHealthy(ZoneKey key, AuthorityCarrierId carrier,
            SparseOverlayDocument overlay)
        {
            if (carrier.IsNone) throw new ArgumentException("a healthy record requires a carrier", nameof(carrier));
            if (overlay == null) throw new ArgumentNullException(nameof(overlay));
            return new AuthorityZoneRecord(key, carrier, overlay, null, null);
        }

        public static AuthorityZoneRecord CreateBlocked(ZoneKey key, AuthorityCarrierId carrier, string reason,
            byte[] malformedValue)
        {
            if (carrier.IsNone) throw new ArgumentException("a blocked record requires a carrier", nameof(carrier));
            if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("a blocked record requires a reason", nameof(reason));
            if (malformedValue == null) throw new ArgumentException("a blocked record must preserve its malformed value", nameof(malformedValue));
            return new AuthorityZoneRecord(key, carrier, null, reason, malformedValue);
        }

        /// <summary>
        /// Replaces the overlay and its persistence bytes as one step and clears the dirty flag, so
        /// the cache always describes the installed overlay.
        /// </summary>
        internal void InstallPrepared(SparseOverlayDocument overlay, VoxelSnapshotDigest baselineFingerprint,
            byte[] persistenceValue, ulong runtimeRevision, HeadlessBaselineResult baseline, int scanLo, int scanHi)
        {
            Overlay = overlay;
            BaselineFingerprint = baselineFingerprint;
            BaselineDirty = false;
            _cachedPersistenceValue = persistenceValue;
            RuntimeRevision = runtimeRevision;
            RetainedBaseline = baseline;
            ScanLo = scanLo;
            ScanHi = scanHi;
            HasScanBounds = true;
        }

        internal void MarkBaselineDirty()
        {
            BaselineDirty = true;
        }

        internal void RebindCarrier(AuthorityCarrierId carrier)
        {
            if (carrier.IsNone) throw new ArgumentException("a record cannot bind to an empty carrier", nameof(carrier));
            Carrier = carrier;
        }

        internal void RetainMaterialized(AuthorityZoneState state)
        {
            RuntimeRevision = state.Revision;
            RetainedBaseline = state.Baseline;
            ScanLo = state.ScanLo;
            ScanHi = state.ScanHi;
            HasScanBounds = true;
        }

        internal void PrimeBaseline(HeadlessBaselineResult baseline)
        {
            BaselineFingerprint = baseline.InputFingerprint;
            RetainedBaseline = baseline;
            BaselineDirty = false;
        }

        /// <summary>
        /// Freezes the last cached encoding, or an empty array if none was cached, as the value to
        /// persist; the overlay is left in place but CopyPersistenceValue stops using it.
        /// </summary>
        internal void Block(string reason)
        {
            _preservedMalformedValue = _cachedPersistenceValue == null
                ? new byte[0]
                : (byte[])_cachedPersistenceValue.Clone();
            BlockedReason = reason;
            BaselineDirty = false;
        }
    }

    /// <summary>
    /// Immutable description of one revision step of a zone, carrying the digests at both ends and,
    /// where present, the field patch between them.
    /// </summary>
    public sealed class AuthorityZoneTransition
    {
        internal AuthorityZoneTransition(ulong baseRevision, ulong targetRevision,
            VoxelSnapshotDigest baseDigest, VoxelSnapshotDigest targetDigest,
            VoxelSnapshotPatch fieldPatch, bool requiresSnapshot)
        {
            BaseRevision = baseRevision;
            TargetRevision = targetRevision;
            BaseDigest = baseDigest;
            TargetDigest = targetDigest;
            FieldPatch = fieldPatch;
            RequiresSnapshot = requiresSnapshot;
        }

        public ulong BaseRevision { get; }
        public ulong TargetRevision { get; }
        public VoxelSnapshotDigest BaseDigest { get; }
        public VoxelSnapshotDigest TargetDigest { get; }
        public VoxelSnapshotPatch FieldPatch { get; }
        public bool RequiresSnapshot { get; }
    }

    /// <summary>
    /// Mutable holder for a zone's materialized data; Install swaps every value at once so the
    /// revision, field, documents and digest move together.
    /// </summary>
    public sealed class AuthorityZoneState
    {
        internal AuthorityZoneState(ZoneKey key, HeadlessBaselineResult baseline,
            AuthorityBaselineDocument baselineDocument, VoxelField field, VoxelSnapshotDocument fullDocument,
            VoxelSnapshotDigest snapshotDigest, int scanLo, int scanHi, ulong revision)
        {
            Key = key;
            Baseline = baseline;
            BaselineDocument = baselineDocument;
            Field = field;
            FullDocument = fullDocument;
            SnapshotDigest = snapshotDigest;
            ScanLo = scanLo;
            ScanHi = scanHi;
            Revision = revision;
        }

        public ZoneKey Key { get; }
        public ulong Revision { get; private set; }
        public HeadlessBaselineResult Baseline { get; private set; }
        public AuthorityBaselineDocument BaselineDocument { get; private set; }
        public VoxelSnapshotDocument FullDocument { get; private set; }
        public VoxelSnapshotDigest SnapshotDigest { get; private set; }
        /// <summary>
        /// The same field exposed read-only through IVoxelSource.
        /// </summary>
        public IVoxelSource Voxels => Field;
        public int ScanLo { get; private set; }
        public int ScanHi { get; private set; }
        public long LastAccess { get; internal set; }
        internal VoxelField Field { get; private set; }

        internal void Install(ulong revision, HeadlessBaselineResult baseline,
            AuthorityBaselineDocument baselineDocument, VoxelField field, VoxelSnapshotDocument fullDocument,
            VoxelSnapshotDigest snapshotDigest, int scanLo, int scanHi)
        {
            Revision = revision;
            Baseline = baseline;
            BaselineDocument = baselineDocument;
            Field = field;
            FullDocument = fullDocument;
            SnapshotDigest = snapshotDigest;
            ScanLo = scanLo;
            ScanHi = scanHi;
        }
    }

    public sealed class AuthorityWorkingCopy
    {
        internal AuthorityWorkingCopy(VoxelField field, int scanLo, int scanHi)
        {
            Field = field;
            ScanLo = scanLo;
            ScanHi = scanHi;
        }

        public VoxelField Field { get; }
        public int ScanLo { get; private set; }
        public int ScanHi { get; private set; }

        /// <summary>
        /// Equal bounds are allowed; only a reversed range throws, and neither bound changes then.
        /// </summary>
        public void SetScanBounds(int scanLo, int scanHi)
        {
            if (scanLo > scanHi) throw new ArgumentException("scan bounds must be ordered");
            ScanLo = scanLo;
            ScanHi = scanHi;
        }
    }

    /// <summary>
    /// Immutable outcome of a commit attempt, with its flags, failure, resulting revision and
    /// sequence, and transition.
    /// </summary>
    public sealed class AuthorityCommitResult
    {
        internal AuthorityCommitResult(bool committed, bool noOp, AuthorityFailure failure,
            ulong revision, int operationSequence, AuthorityZoneTransition transition)
        {
            Committed = committed;
            NoOp = noOp;
            Failure = failure;
            Revision = revision;
            OperationSequence = operationSequence;
            Transition = transition;
        }

        public bool Committed { get; }
        public bool NoOp { get; }
        public AuthorityFailure Failure { get; }
        public ulong Revision { get; }
        public int OperationSequence { get; }
        public AuthorityZoneTransition Transition { get; }
    }
}
