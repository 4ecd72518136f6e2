/*
 * Checks the wire, snapshot, save and torn-chunk encodings the same way. A clean value must read
 * back equal, and for the wire codec it must re-encode to the same bytes; every damaged copy must
 * be refused. Damage comes from three helpers that clone and edit a copy, drop the last byte, or
 * append a zero byte. Fixtures use the deterministic Bytes pattern, and CarvedState supplies a
 * real committed zone for the snapshot and save checks.
 */
using System;
using System.Collections.Generic;
using Ralderix.Core;
using Xunit;

namespace Ralderix.Tests.Core
{
    /// <summary>Wire, snapshot, save and torn-chunk encodings: round trips and refusal of damage.</summary>
    public sealed class CodecTests
    {
        /// <summary>
        /// CarvedState uses this zone too, which puts its columns at x -160..-97 and z 160..223.
        /// </summary>
        private static readonly ZoneKey Zone = new ZoneKey(-2, 3);
        private static readonly AuthorityGeneration Generation = new AuthorityGeneration(Bytes(16, 5));
        private static readonly VoxelSnapshotDigest DigestA = new VoxelSnapshotDigest(Bytes(32, 1));
        private static readonly VoxelSnapshotDigest DigestB = new VoxelSnapshotDigest(Bytes(32, 2));

        /// <summary>
        /// Fills byte i with seed * 31 + i * 7, keeping the low 8 bits, e.g. seed 5 gives 155, 162,
        /// 169 and so on. Different seeds give distinct digests and generations.
        /// </summary>
        private static byte[] Bytes(int count, int seed)
        {
            var bytes = new byte[count];
            for (int i = 0; i < count; i++) bytes[i] = (byte)(seed * 31 + i * 7);
            return bytes;
        }

        /// <summary>
        /// Clones first, so every damage starts from the clean bytes and the original stays usable
        /// for later checks.
        /// </summary>
        private static byte[] Damage(byte[] bytes, Func<byte[], byte[]> how) => how((byte[])bytes.Clone());
        /// <summary>
        /// Drops only the last byte. An empty array would throw here.
        /// </summary>
        private static byte[] Truncated(byte[] bytes) => bytes.AsSpan(0, bytes.Length - 1).ToArray();
        /// <summary>
        /// Appends a single zero byte to a copy.
        /// </summary>
        private static byte[] Trailing(byte[] bytes) { var longer = new byte[bytes.Length + 1]; bytes.CopyTo(longer, 0); return longer; }

        /// <summary>
        /// One of each message kind, including a non-ASCII reason, negative zone and carrier
        /// values, and a Partial result that mixes a committed and a blocked zone.
        /// </summary>
        public static IEnumerable<object[]> Messages()
        {
            yield return new object[] { new ZoneSubscriptionMessage(AuthorityMessageKind.SubscribeZone, 9, Zone) };
            yield return new object[] { new ZoneStatusMessage(AuthorityMessageKind.ZoneBlocked, 9, Zone, "réason") };
            yield return new object[] { new ZoneSnapshotBeginMessage(9, 4, Zone, Generation, 12, DigestA, 200000, 60000, 2) };
            yield return new object[] { new ZoneSnapshotPageMessage(9, 4, 1, Bytes(300, 3)) };
            yield return new object[] { new ZoneSnapshotAckMessage(9, 4, Zone) };
            yield return new object[] { new ZoneDeltaMessage(9, Zone, Generation, 12, 13, DigestA, DigestB, Bytes(40, 4)) };
            yield return new object[] { new SubmitOperationMessage(5, new TerrainOperationIntent(AuthorityOperationKind.Raise,
                new Float3(1.5f, -2f, 3f), new Float3(0f, 1f, 0f), 2.5f, 0.25f, 3f, -0.5f, 2f, true, true, 77)) };
            yield return new object[] { new OperationResultMessage(5, OperationOverallStatus.Partial, new[]
            {
                new ZoneOperationResult(new ZoneKey(-1, 0), ZoneOperationStatus.Committed, 8, 3, new AuthorityCarrierId(-4, 6)),
                new ZoneOperationResult(new ZoneKey(0, 0), ZoneOperationStatus.Blocked, 0, 0, default),
            }) };
        }

        /// <summary>
        /// Re-encoding the decoded message must give the same payload, so no field may be lost in
        /// decoding. Every strict prefix, the empty one included, must be refused, and so must one
        /// extra byte.
        /// </summary>
        [Theory]
        [MemberData(nameof(Messages))]
        public void ProtocolMessagesRoundTripAndRefuseTruncationOrTrailingBytes(AuthorityMessage message)
        {
            Assert.True(AuthorityProtocolCodec.TryWrite(message, out byte[] payload));

            Assert.True(AuthorityProtocolCodec.TryRead(payload, out AuthorityMessage decoded));
            Assert.IsType(message.GetType(), decoded);
            Assert.True(AuthorityProtocolCodec.TryWrite(decoded, out byte[] again));
            Assert.Equal(payload, again);
            for (int length = 0; length < payload.Length; length++)
                Assert.False(AuthorityProtocolCodec.TryRead(payload.AsSpan(0, length).ToArray(), out _));
            Assert.False(AuthorityProtocolCodec.TryRead(Trailing(payload), out _));
        }

        [Fact]
        public void ProtocolRefusesForgedFields()
        {
            AuthorityProtocolCodec.TryWrite(new SubmitOperationMessage(5, new TerrainOperationIntent(
                AuthorityOperationKind.Carve, new Float3(0f, 0f, 0f), new Float3(0f, 1f, 0f), 2f, 0f, 0f)), out byte[] submit);

            // Each edit changes one position of the valid submit and must be refused: flipping bit
            // 0 of byte 0, incrementing byte 4, setting byte 5 to 8 or byte 14 to 99, and writing
            // NaN at offset 39.
            Assert.False(AuthorityProtocolCodec.TryRead(Damage(submit, b => { b[0] ^= 1; return b; }), out _));
            Assert.False(AuthorityProtocolCodec.TryRead(Damage(submit, b => { b[4]++; return b; }), out _));
            Assert.False(AuthorityProtocolCodec.TryRead(Damage(submit, b => { b[5] = 8; return b; }), out _));
            Assert.False(AuthorityProtocolCodec.TryRead(Damage(submit, b => { b[14] = 99; return b; }), out _));
            Assert.False(AuthorityProtocolCodec.TryRead(Damage(submit, b =>
            {
                BitConverter.GetBytes(float.NaN).CopyTo(b, 39);
                return b;
            }), out _));
        }

        /// <summary>
        /// Creates and materialises Zone on a ready service, then commits a radius-3 carve inside
        /// the zone. The state returned is the object materialise produced before the commit.
        /// </summary>
        private static AuthorityZoneState CarvedState(out ZoneAuthorityService service)
        {
            service = new ZoneAuthorityService();
            service.SetReady();
            HeadlessBaselineResult baseline = TestTerrain.Baseline(Zone);
            Assert.True(service.TryCreateVirginRecord(Zone, new AuthorityCarrierId(1, 1), baseline, out _, out _));
            Assert.True(service.TryMaterialize(Zone, baseline, out AuthorityZoneState state, out _));
            // The centre is (-2 * 64, 10, 3 * 64) = (-128, 10, 192), and the rect limits the carve
            // to the columns from 32 before to 31 after that centre on each axis.
            var center = new Float3(Zone.X * 64, 10f, Zone.Z * 64);
            AuthorityCommitResult commit = service.Commit(Zone, working =>
                SdfOps.ApplySphere(working.Field, center, 3f, true, new ColumnRect(-160, -97, 160, 223)));
            Assert.True(commit.Committed);
            return state;
        }

        [Fact]
        public void FullSnapshotRoundTripsAndRefusesDamage()
        {
            AuthorityZoneState state = CarvedState(out _);
            Assert.True(AuthorityFullSnapshotCodec.TryWrite(state.BaselineDocument, state.FullDocument, out byte[] raw));

            // Reading is checked against an expected digest. The state's own digest passes, while
            // DigestA fails on the same bytes. Truncation, a trailing byte, an incremented byte at
            // 200 or +Infinity at offset 49 each make the read fail.
            Assert.True(AuthorityFullSnapshotCodec.TryRead(raw, state.SnapshotDigest, out AuthorityFullSnapshot snapshot));
            Assert.Equal(state.FullDocument.Digest, snapshot.Field.Digest);
            Assert.Equal(state.BaselineDocument.Heights, snapshot.Baseline.Heights);
            Assert.False(AuthorityFullSnapshotCodec.TryRead(raw, DigestA, out _));
            Assert.False(AuthorityFullSnapshotCodec.TryRead(Truncated(raw), state.SnapshotDigest, out _));
            Assert.False(AuthorityFullSnapshotCodec.TryRead(Trailing(raw), state.SnapshotDigest, out _));
            Assert.False(AuthorityFullSnapshotCodec.TryRead(Damage(raw, b => { b[200]++; return b; }), state.SnapshotDigest, out _));
            Assert.False(AuthorityFullSnapshotCodec.TryRead(Damage(raw, b =>
            {
                BitConverter.GetBytes(float.PositiveInfinity).CopyTo(b, 49);
                return b;
            }), state.SnapshotDigest, out _));
        }

        [Fact]
        public void ZoneRecordRoundTripsAndAMalformedSaveBlocksItsZone()
        {
            CarvedState(out ZoneAuthorityService service);
            Assert.True(service.TryGetRecord(Zone, out AuthorityZoneRecord record));
            byte[] saved = record.CopyPersistenceValue();

            // Decoding the save gives the record's overlay digest and at least one brick, the ones
            // the carve changed.
            Assert.True(AuthorityPersistenceCodec.TryDecode(saved, out SparseOverlayDocument overlay));
            Assert.Equal(record.Overlay.Digest, overlay.Digest);
            Assert.True(overlay.Bricks.Count > 0);
            Assert.False(AuthorityPersistenceCodec.TryDecode(Truncated(saved), out _));
            // Flips bit 0x40 of the middle byte.
            Assert.False(AuthorityPersistenceCodec.TryDecode(Damage(saved, b => { b[b.Length / 2] ^= 0x40; return b; }), out _));

            // Import still accepts the truncated save. It keeps the zone as a blocked record, and
            // materialising it then fails with ZoneBlocked instead of using the baseline.
            var restarted = new ZoneAuthorityService();
            Assert.True(AuthorityPersistenceImporter.TryImport(restarted,
                new[] { new AuthorityPersistenceValue(Zone, record.Carrier, Truncated(saved)) }, out _));
            restarted.SetReady();
            Assert.True(restarted.TryGetRecord(Zone, out AuthorityZoneRecord blocked) && blocked.IsBlocked);
            Assert.False(restarted.TryMaterialize(Zone, TestTerrain.Baseline(Zone), out _, out AuthorityFailure failure));
            Assert.Equal(AuthorityFailure.ZoneBlocked, failure);
        }

        [Fact]
        public void OverlayDocumentRoundTripsAndRefusesDamage()
        {
            var bricks = new Dictionary<Int3, sbyte[]>();
            var a = new sbyte[4096];
            var b = new sbyte[4096];
            // Brick a cycles through i % 200 - 100, so it holds -100 at i = 0 and 99 at i = 199,
            // then repeats. Brick b is -127 everywhere.
            for (int i = 0; i < 4096; i++) { a[i] = (sbyte)(i % 200 - 100); b[i] = -127; }
            bricks[new Int3(1, 0, -1)] = a;
            bricks[new Int3(-3, 2, 0)] = b;
            var floor = new SolidFloorRule(-4, -32, 31, -32, 31);
            Assert.True(SparseOverlayDocument.TryCreate(floor, 6, bricks, out SparseOverlayDocument overlay));
            byte[] raw = overlay.WritePersistenceValue();

            Assert.True(SparseOverlayDocument.TryRead(raw, out SparseOverlayDocument read));
            Assert.Equal(overlay.Digest, read.Digest);
            // The decoded map must give brick a back entry for entry.
            Assert.Equal(a, read.CopyMap()[new Int3(1, 0, -1)]);
            Assert.False(SparseOverlayDocument.TryRead(Truncated(raw), out _));
            Assert.False(SparseOverlayDocument.TryRead(Trailing(raw), out _));
            // The first brick record starts at 32; a Z of 5 puts it after the second.
            Assert.False(SparseOverlayDocument.TryRead(Damage(raw, d => { BitConverter.GetBytes(5).CopyTo(d, 40); return d; }), out _));
        }

        [Fact]
        public void ChunkBlobRoundTripsAndRefusesDamage()
        {
            // Two voxels are accumulated, at densities -127 and -60, and both count as solid, so
            // SolidCount must be 2.
            var grid = CaptureGrid.ForSphere(new Float3(0f, 0f, 0f), 1f);
            grid.Accumulate(2, 3, 4, -127);
            grid.Accumulate(3, 3, 4, -60);
            byte[] raw = ChunkBlob.Write(grid, new Float3(-1.5f, 2f, 0.25f), 0.5f, 0x11223344u);

            Assert.True(ChunkBlob.TryRead(raw, out ChunkBlobData data));
            Assert.Equal(grid.Dims, data.Dims);
            Assert.Equal(new Float3(-1.5f, 2f, 0.25f), data.LocalOrigin);
            Assert.Equal(0.5f, data.VoxelSize);
            Assert.Equal(2, data.SolidCount);
            // Samples are indexed x + Dims.X * (y + Dims.Y * z), with x fastest. Voxel (3, 3, 4)
            // reads back as -60 / 127, about -0.472.
            Assert.Equal(-60 / 127f, data.ToSdfSamples()[3 + grid.Dims.X * (3 + grid.Dims.Y * 4)]);
            Assert.False(ChunkBlob.TryRead(Truncated(raw), out _));
            Assert.False(ChunkBlob.TryRead(Trailing(raw), out _));
            // Each edit changes one position of a valid blob, writing 0, 1, NaN, 0f or 0x80 there,
            // and every one must be refused.
            Assert.False(ChunkBlob.TryRead(Damage(raw, d => { d[0] = 0; return d; }), out _));
            Assert.False(ChunkBlob.TryRead(Damage(raw, d => { d[5] = 1; d[6] = 0; return d; }), out _));
            Assert.False(ChunkBlob.TryRead(Damage(raw, d => { BitConverter.GetBytes(float.NaN).CopyTo(d, 21); return d; }), out _));
            Assert.False(ChunkBlob.TryRead(Damage(raw, d => { BitConverter.GetBytes(0f).CopyTo(d, 29); return d; }), out _));
            Assert.False(ChunkBlob.TryRead(Damage(raw, d => { d[40] = 0x80; return d; }), out _));
        }

        [Fact]
        public void BoundedGzipKeepsItsLimitsAndRefusesAnythingButOneWholeMember()
        {
            byte[] raw = Bytes(5000, 9);
            // A 5000-byte pattern must fit under a 1 MiB limit (1 << 20), but it cannot fit in 20
            // bytes.
            Assert.True(BoundedGzip.TryCompress(raw, 1 << 20, out byte[] packed));

            Assert.True(BoundedGzip.TryDecompressExact(packed, raw.Length, out byte[] unpacked));
            Assert.Equal(raw, unpacked);
            // The exact read must get exactly the original length, so asking for 4999 bytes fails.
            Assert.False(BoundedGzip.TryDecompressExact(packed, raw.Length - 1, out _));
            Assert.False(BoundedGzip.TryCompress(raw, 20, out _));
            Assert.False(BoundedGzip.TryDecompressExact(Truncated(packed), raw.Length, out _));
            // Dropping 9 bytes removes the 8-byte gzip trailer and one more byte of compressed
            // data.
            Assert.False(BoundedGzip.TryDecompressExact(packed.AsSpan(0, packed.Length - 9).ToArray(), raw.Length, out _));
            Assert.False(BoundedGzip.TryDecompressExact(Trailing(packed), raw.Length, out _));
            // Two whole members back to back: TryDecompressExact refuses them, while TryDecompress
            // accepts both and gives 10000 bytes.
            var twice = new byte[packed.Length * 2];
            packed.CopyTo(twice, 0);
            packed.CopyTo(twice, packed.Length);
            Assert.False(BoundedGzip.TryDecompressExact(twice, raw.Length * 2, out _));
            Assert.True(BoundedGzip.TryDecompress(twice, raw.Length * 2, out byte[] both));
            Assert.Equal(raw.Length * 2, both.Length);
        }
    }
}
