/*
 * Builds baseline voxel data through a registry of pluggable stages and stores edited bricks in a
 * versioned little-endian blob. VoxelBaselineRegistry runs one generator and then its contributors
 * in a fixed order, and it fingerprints that lineup with SHA-256 once registration freezes.
 * VoxelBaselinePipeline exposes one process-wide registry. VoxelBlob.Write sorts brick
 * coordinates, removes duplicates and run-length encodes each brick, optionally reusing
 * per-coordinate encodings from VoxelBlobEncodingCache; TryRead parses v2 or v3 blobs strictly
 * into VoxelBlobData, which can write them back into a field. VoxelBoundaryApron keeps the bricks
 * near the edge of a square column region for lookups, and VoxelBounds collects the box of changed
 * voxels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Ralderix.Core {
    /// <summary>
    /// Generator and contributor callbacks that must be registered before the
    /// first baseline build or customization fingerprint. The registry freezes
    /// on the first read.
    /// </summary>
    public sealed class VoxelBaselineRegistry {
        /// <summary>
        /// State fixed at the first read: the generator, the sorted contributor array and the
        /// identity hash, which is null for an uncustomized pipeline.
        /// </summary>
        private sealed class Snapshot {
            internal Snapshot(
                IVoxelBaselineGenerator generator,
                IVoxelBaselineContributor[] contributors,
                byte[] identity) {
                Generator = generator;
                Contributors = contributors;
                Identity = identity;
            }

            internal IVoxelBaselineGenerator Generator { get; }
            internal IVoxelBaselineContributor[] Contributors { get; }
            internal byte[] Identity { get; }
        }

        /// <summary>
        /// Sorts by Order first and then by ordinal Id, so contributors with equal Order still run
        /// in a repeatable sequence. Ids are unique, so no two contributors compare equal.
        /// </summary>
        private static int CompareContributors(
            IVoxelBaselineContributor left,
            IVoxelBaselineContributor right)
        {
            int order = left.Order.CompareTo(right.Order);
            return order != 0
                ? order
                : string.CompareOrdinal(left.Id, right.Id);
        }

        /// <summary>
        /// Ids and revisions are fed into the identity hash, so each must have 1 to 128 characters
        /// and must not be all whitespace.
        /// </summary>
        private static void ValidateIdentity(
            string id,
            string revision)
        {
            if (string.IsNullOrWhiteSpace(id)
                || id.Length > 128)
                throw new ArgumentException(
                    "extension id must contain 1-128 non-whitespace characters");
            if (string.IsNullOrWhiteSpace(revision)
                || revision.Length > 128)
                throw new ArgumentException(
                    "extension revision must contain 1-128 non-whitespace characters");
        }

        /// <summary>
        /// Hashes a fixed prefix, the generator's id and revision, the contributor count, and then
        /// each contributor's Order, Id and Revision in sorted order. Registration order therefore
        /// does not change the result, but any change to a revision or an Order does.
        /// </summary>
        private static byte[] ComputeIdentity(
            IVoxelBaselineGenerator generator,
            IReadOnlyList<IVoxelBaselineContributor> contributors)
        {
            using SHA256 sha = SHA256.Create();
            // The CryptoStream feeds every written byte into the hash and sends its output to
            // Stream.Null, so no buffer holds the serialized lineup.
            using var csStream = new CryptoStream(
                Stream.Null,
                sha,
                CryptoStreamMode.Write);
            // BinaryWriter writes strings with a length prefix and ints as four little-endian
            // bytes, so two different lineups cannot produce the same byte stream by shifting the
            // boundaries between fields.
            using var w = new BinaryWriter(csStream, Encoding.UTF8, true);
            w.Write("voxel-baseline-pipeline");
            // This constant is part of the hashed prefix. Changing it changes every identity, even
            // when the generators and contributors are the same.
            w.Write(3);
            w.Write(generator.Id);
            w.Write(generator.Revision);
            w.Write(contributors.Count);
            foreach (IVoxelBaselineContributor contributor in contributors) {
                w.Write(contributor.Order);
                w.Write(contributor.Id);
                w.Write(contributor.Revision);
            }
            w.Flush();
            // FlushFinalBlock completes the hash transform. sha.Hash is only populated after this
            // call.
            csStream.FlushFinalBlock();
            return sha.Hash;
        }

        /// <summary>
        /// Default generator. It sets the floor and then voxelizes the height columns, passing 0
        /// and Width - 1 as both column ranges.
        /// </summary>
        private sealed class HeightFieldGenerator : IVoxelBaselineGenerator {
            public string Id => "ralderix.height-field";
            public string Revision => "1";

            public void Generate(
                VoxelBaselineContext context,
                VoxelBaselineBuilder builder)
            {
                builder.SetFloor(context.Floor);
                HeightFieldVoxelizer.VoxelizeColumns(
                    builder.Field,
                    context.Heights,
                    context.OriginX,
                    context.OriginZ,
                    0,
                    context.Width - 1,
                    0,
                    context.Width - 1,
                    context.Floor.Y,
                    context.InitialScanHi);
            }
        }

        /// <summary>
        /// Stays the height-field generator unless RegisterGenerator replaces it. Only a
        /// replacement marks the pipeline as customized.
        /// </summary>
        private IVoxelBaselineGenerator _generator = new HeightFieldGenerator();
        private readonly List<IVoxelBaselineContributor> _contributors = new();
        private readonly object _gate = new();
        /// <summary>
        /// Allows at most one replacement and tells Freeze whether an identity is needed.
        /// </summary>
        private bool _hasReplacement;
        /// <summary>
        /// Once set, this field is never changed again. Declaring it volatile lets Freeze return
        /// the published snapshot without taking the lock.
        /// </summary>
        private volatile Snapshot? _snapshot;

        /// <summary>
        /// Arguments are validated outside the lock. The mutation happens under _gate, so it cannot
        /// race with Freeze publishing a snapshot.
        /// </summary>
        public void RegisterGenerator(IVoxelBaselineGenerator? generator)
        {
            if (generator == null)
                throw new ArgumentNullException(nameof(generator));
            ValidateIdentity(generator.Id, generator.Revision);
            lock (_gate) {
                EnsureMutable();
                // A second registration throws, even one with the same generator, instead of
                // silently overriding the first.
                if (_hasReplacement)
                    throw new InvalidOperationException(
                        "a voxel baseline generator is already registered");
                _generator = generator;
                _hasReplacement = true;
            }
        }

        public void RegisterContributor(IVoxelBaselineContributor? contributor)
        {
            if (contributor == null)
                throw new ArgumentNullException(nameof(contributor));
            ValidateIdentity(contributor.Id, contributor.Revision);
            lock (_gate) {
                EnsureMutable();
                // Duplicate ids are rejected using an ordinal comparison, so ids that differ only
                // in case are treated as different contributors.
                foreach (IVoxelBaselineContributor existing in _contributors)
                    if (string.Equals(
                        existing.Id,
                        contributor.Id,
                        StringComparison.Ordinal))
                        throw new InvalidOperationException(
                            "voxel baseline contributor '" +
                            contributor.Id + "' is already registered");
                _contributors.Add(contributor);
            }
        }

        /// <summary>
        /// Freezes registration, then runs the generator, every contributor in sorted order,
        /// IncludeFieldBounds and tar normalization on one builder before completing it. Later
        /// stages see the changes made by earlier ones.
        /// </summary>
        public VoxelBaselineBuildResult Build(VoxelBaselineContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            // Every build uses the same frozen snapshot, so contributors registered after this
            // point are rejected and never applied partway.
            Snapshot snapshot = Freeze();
            var builder = new VoxelBaselineBuilder(context);
            snapshot.Generator.Generate(context, builder);
            foreach (IVoxelBaselineContributor contributor in snapshot.Contributors)
                contributor.Apply(context, builder);
            builder.IncludeFieldBounds();
            VoxelBaselineTarNormalizer.Normalize(context, builder);
            return builder.Complete();
        }

        public byte[]? GetIdentity()
        {
            byte[]? identity = Freeze().Identity;
            // Returns a copy so a caller cannot alter the cached hash that later fingerprints
            // depend on.
            return identity != null ? (byte[])identity.Clone() : null;
        }

        /// <summary>
        /// Reading this property freezes the registry, just like Build and GetIdentity.
        /// </summary>
        public bool IsCustomized => Freeze().Identity != null;

        /// <summary>
        /// Uses double-checked locking. The fast path reads the volatile field once; under the lock
        /// the field is checked again so only one snapshot is ever built.
        /// </summary>
        private Snapshot Freeze()
        {
            Snapshot? snapshot = _snapshot;
            if (snapshot != null)
                return snapshot;
            lock (_gate) {
                if (_snapshot != null)
                    return _snapshot;
                // Sorting here, rather than at registration, means both execution order and the
                // hash depend only on Order and Id.
                _contributors.Sort(CompareContributors);
                IVoxelBaselineContributor[] contributors = _contributors.ToArray();
                // With no replacement generator and no contributors, identity stays null. That
                // null is how callers detect the native height-field pipeline.
                byte[]? identity = _hasReplacement || contributors.Length > 0
                    ? ComputeIdentity(_generator, contributors)
                    : null;
                _snapshot = new Snapshot(_generator, contributors, identity);
                return _snapshot;
            }
        }

        /// <summary>
        /// Runs under _gate, so a registration cannot slip in after Freeze has started building the
        /// snapshot.
        /// </summary>
        private void EnsureMutable()
        {
            if (_snapshot != null)
                throw new InvalidOperationException(
                    "voxel baseline registration is frozen after its first " +
                    "build or fingerprint");
        }
    }

    /// <summary>Process-wide game extension point for baseline generation.</summary>
    public static class VoxelBaselinePipeline {
        /// <summary>
        /// A single instance for the whole process. Its first build or fingerprint freezes
        /// registration for every caller.
        /// </summary>
        private static readonly VoxelBaselineRegistry s_registry = new();

        public static void RegisterGenerator(IVoxelBaselineGenerator? generator)
        {
            s_registry.RegisterGenerator(generator);
        }

        public static void RegisterContributor(
            IVoxelBaselineContributor? contributor)
        {
            s_registry.RegisterContributor(contributor);
        }

        public static VoxelBaselineBuildResult Build(VoxelBaselineContext context)
        {
            return s_registry.Build(context);
        }

        public static bool IsCustomized => s_registry.IsCustomized;
        /// <summary>
        /// Hands internal callers the same instance as the public methods, not a separate registry.
        /// </summary>
        internal static VoxelBaselineRegistry Registry => s_registry;

        // Null means the native height field is generating. Any explicit
        // generator or registered contributor supplies a pipeline fingerprint.
        internal static byte[]? GetIdentity()
        {
            return s_registry.GetIdentity();
        }
    }

    /// <summary>
    /// Process-local v3 brick encodings keyed by brick coordinate. A stored
    /// record is reused as it is, so a coordinate must be invalidated when
    /// its brick changes.
    /// </summary>
    public sealed class VoxelBlobEncodingCache {
        /// <summary>
        /// Holds only the run-length bytes of each brick. Write adds the coordinates itself, so a
        /// stored record never includes its key.
        /// </summary>
        private readonly Dictionary<Int3, byte[]> _encoded = new();

        public void Invalidate(Int3 coord) => _encoded.Remove(coord);
        public void Clear() => _encoded.Clear();
        /// <summary>
        /// Returns the stored array itself. Write copies its bytes into the output stream and does
        /// not modify it.
        /// </summary>
        internal bool TryGet(Int3 coord, out byte[]? encoded)
        {
            return _encoded.TryGetValue(coord, out encoded);
        }

        internal void Store(Int3 coord, byte[] encoded)
        {
            _encoded[coord] = encoded;
        }
    }

    /// <summary>
    /// Versioned little-endian baseline artifact. v2 stores the floor and
    /// run-length brick records; v3 additionally stores a sequence.
    /// </summary>
    public static class VoxelBlob {
        public const int Version = 3;
        public const int PreviousVersion = 2;
        /// <summary>
        /// Write rejects more distinct bricks than this limit, and TryRead rejects a count above
        /// it.
        /// </summary>
        public const int MaxBrickCount = 4096;
        /// <summary>
        /// Limits coordinates to ±2^27 so every voxel coordinate (brick &lt;&lt; 4) + 0..15 fits in
        /// an int. For example, -(2^27) &lt;&lt; 4 is int.MinValue, and ((2^27 - 1) &lt;&lt; 4) +
        /// 15 is int.MaxValue.
        /// </summary>
        public const int MinBrickCoord = -(1 << 27);
        public const int MaxBrickCoord = (1 << 27) - 1;

        /// <summary>
        /// Returns the first little-endian int even if it is not a known version. A null payload or
        /// one shorter than 4 bytes returns -1.
        /// </summary>
        public static int PeekVersion(byte[] payload)
        {
            return payload != null && payload.Length >= sizeof(int)
                ? ReadInt32(payload, 0)
                : -1;
        }

        /// <summary>
        /// Sets the sequence in a valid v2 or v3 blob, producing v3 output. The input is left
        /// unchanged, and the result is parsed again before it is returned.
        /// </summary>
        public static bool TryRebaseSequence(
            byte[] raw,
            int sequence,
            out byte[]? rebased)
        {
            rebased = null;
            if (sequence < 0 || !TryRead(raw, out VoxelBlobData? source))
                return false;

            // In v3 the sequence is the seventh int, at byte 24 after the version and the five
            // floor ints, so it can be overwritten in a copy.
            if (PeekVersion(raw) == Version) {
                rebased = (byte[])raw.Clone();
                WriteInt32(
                    rebased,
                    sizeof(int) * 6,
                    sequence);
            } else {
                // A v2 blob has its brick count at byte 24. The first 24 bytes are copied, the
                // version is set to 3, the sequence goes in at 24, and the rest moves to 28. A
                // 100-byte v2 blob becomes 104 bytes.
                rebased = new byte[raw.Length + sizeof(int)];
                Buffer.BlockCopy(
                    raw,
                    0,
                    rebased,
                    0,
                    sizeof(int) * 6);
                WriteInt32(rebased, 0, Version);
                WriteInt32(
                    rebased,
                    sizeof(int) * 6,
                    sequence);
                Buffer.BlockCopy(
                    raw,
                    sizeof(int) * 6,
                    rebased,
                    sizeof(int) * 7,
                    raw.Length - sizeof(int) * 6);
            }

            // Parsing the result again checks that the byte layout is still valid and that the
            // sequence reads back as the requested value.
            if (!TryRead(rebased, out VoxelBlobData? verified) ||
                verified!.Sequence != sequence) {
                rebased = null;
                return false;
            }
            return true;
        }

        /// <param name="editedBricks">Engine-backed brick coordinates.</param>
        public static byte[] Write(
            VoxelField field,
            IEnumerable<Int3> editedBricks)
        {
            return Write(field, editedBricks, 0, cache: null);
        }

        /// <summary>
        /// Both shorter overloads write sequence 0.
        /// </summary>
        public static byte[] Write(
            VoxelField field,
            IEnumerable<Int3> editedBricks,
            VoxelBlobEncodingCache? cache)
        {
            return Write(field, editedBricks, 0, cache);
        }

        /// <param name="sequence">Voxel shift generation.</param>
        /// <param name="cache">Optional per-coordinate process-local v3 encodings.</param>
        public static byte[] Write(
            VoxelField field,
            IEnumerable<Int3> editedBricks,
            int sequence,
            VoxelBlobEncodingCache? cache = null)
        {
            // TryRead rejects a negative sequence, so one is never written.
            if (sequence < 0)
                throw new ArgumentOutOfRangeException(nameof(sequence));
            var coords = new List<Int3>(editedBricks is ICollection<Int3> collection
                ? collection.Count
                : 0);
            foreach (Int3 coord in editedBricks)
                coords.Add(coord);
            // Sorting by Z, then Y, then X puts duplicates next to each other and gives the
            // strictly increasing order that TryRead requires.
            coords.Sort(CompareZyx);
            // Reserves 32 header bytes (eight ints) plus an estimate of 128 bytes per brick,
            // capped at int.MaxValue. For 10 coordinates that is 1312 bytes.
            int capacity = (int)Math.Min(
                int.MaxValue,
                32L + (long)Math.Max(0, coords.Count) * 128L);
            using var stream = new MemoryStream(capacity);
            using var writer = new BinaryWriter(stream);
            writer.Write(Version);
            // Writes the floor as Y, X0, X1, Z0, Z1. TryRead reads the five ints back in this
            // order.
            SolidFloorRule floor = field.Floor;
            writer.Write(floor.Y);
            writer.Write(floor.X0);
            writer.Write(floor.X1);
            writer.Write(floor.Z0);
            writer.Write(floor.Z1);
            writer.Write(sequence);

            // Counts distinct coordinates by counting changes between neighbours in the sorted
            // list. For [a, a, b] the count is 2.
            int count = 0;
            for (int i = 0; i < coords.Count; i++)
                if (i == 0 || !coords[i].Equals(coords[i - 1]))
                    count++;
            // This throws after the header is already in the stream. The stream is discarded and
            // no partial blob is returned.
            if (count > MaxBrickCount)
                throw new ArgumentOutOfRangeException(nameof(editedBricks),
                    string.Format(
                        "edited brick count {0} exceeds the format limit {1}",
                        count, MaxBrickCount));
            writer.Write(count);
            // One buffer of 16×16×16 densities is reused for every brick. FillContent fills it
            // again before each encoding.
            var runContent = new sbyte[4096];
            for (int i = 0; i < coords.Count; i++) {
                if (i > 0 && coords[i].Equals(coords[i - 1]))
                    continue;
                Int3 coord = coords[i];
                // Coordinates are validated before their bytes are written, so an out-of-range
                // brick fails the whole write.
                if (!IsSafeBrickCoord(coord))
                    throw new ArgumentOutOfRangeException(
                        nameof(editedBricks),
                        string.Format(
                            "brick coordinate {0} cannot be represented as a full voxel brick",
                            coord));
                writer.Write(coord.X);
                writer.Write(coord.Y);
                writer.Write(coord.Z);
                // With no cache, each brick is encoded straight into the stream. With a cache, a
                // stored record is written as it is, without checking it against the field.
                if (cache == null)
                {
                    FillContent(field, coord, runContent);
                    WriteRuns(writer, runContent);
                }
                else
                {
                    // A missing or null record is encoded from the field and stored, so later
                    // writes of that coordinate reuse it until the coordinate is invalidated.
                    if (!cache.TryGet(coord, out byte[]? record) || record == null) {
                        FillContent(field, coord, runContent);
                        record = EncodeRuns(runContent);
                        cache.Store(coord, record);
                    }
                    writer.Write(record);
                }
            }
            writer.Flush();
            return stream.ToArray();
        }

        /// <summary>Reads either retained version.</summary>
        public static bool TryRead(byte[] payload, out VoxelBlobData? data)
        {
            data = null;
            if (payload == null)
                return false;
            int at = 0;
            // Stops at the first failed check and leaves data null. The || and && precedence means
            // any version other than 2 or 3 is rejected.
            if (!TryReadInt32(payload, ref at, out int version) ||
                version != PreviousVersion &&
                version != Version)
                return false;
            if (!TryReadInt32(payload, ref at, out int floorY) ||
                !TryReadInt32(payload, ref at, out int floorX0) ||
                !TryReadInt32(payload, ref at, out int floorX1) ||
                !TryReadInt32(payload, ref at, out int floorZ0) ||
                !TryReadInt32(payload, ref at, out int floorZ1)) {
                return false;
            }
            // v2 has no sequence field, so its documents report sequence 0.
            int sequence = 0;
            if (version == Version &&
                (!TryReadInt32(payload, ref at, out sequence) || sequence < 0))
                return false;
            // Each brick needs at least 12 coordinate bytes plus 32 run bytes for 16 full runs of
            // 256, which is 44 bytes or 11 ints. A count larger than the remaining bytes can hold
            // is rejected before the list is allocated.
            if (!TryReadInt32(payload, ref at, out int count) || count < 0 ||
                count > MaxBrickCount || count > (payload.Length - at) / sizeof(int) / 11)
                return false;
            var bricks = new List<VoxelSnapshotBrick>(count);
            for (int i = 0; i < count; i++) {
                if (!TryReadInt32(payload, ref at, out int cx) ||
                    !TryReadInt32(payload, ref at, out int cy) ||
                    !TryReadInt32(payload, ref at, out int cz))
                    return false;
                var coord = new Int3(cx, cy, cz);
                if (!IsSafeBrickCoord(coord))
                    return false;
                // Coordinates must strictly increase in Z, Y, X order. This rejects duplicates and
                // unsorted blobs, matching what Write produces.
                if (i > 0 && CompareZyx(coord, bricks[i - 1].Coordinate) <= 0)
                    return false;
                var content = new sbyte[4096];
                if (!TryReadRuns(payload, ref at, content))
                    return false;
                bricks.Add(new VoxelSnapshotBrick(coord, content, true));
            }
            // Trailing bytes after the last brick make the whole payload invalid.
            if (at != payload.Length)
                return false;
            data = new VoxelBlobData(
                new SolidFloorRule(floorY, floorX0, floorX1, floorZ0, floorZ1),
                sequence,
                bricks);
            return true;
        }

        /// <summary>
        /// Applies the same ±2^27 per-axis limit as the range constants, which keeps brick &lt;&lt;
        /// 4 from overflowing.
        /// </summary>
        internal static bool IsSafeBrickCoord(Int3 coord)
        {
            return coord.X >= MinBrickCoord && coord.X <= MaxBrickCoord &&
                coord.Y >= MinBrickCoord && coord.Y <= MaxBrickCoord &&
                coord.Z >= MinBrickCoord && coord.Z <= MaxBrickCoord;
        }

        /// <summary>
        /// Orders by Z first and X last. This is the order used by both Write and TryRead.
        /// </summary>
        internal static int CompareZyx(Int3 a, Int3 b)
        {
            int comparison = a.Z.CompareTo(b.Z);
            if (comparison != 0)
                return comparison;
            comparison = a.Y.CompareTo(b.Y);
            return comparison != 0 ? comparison : a.X.CompareTo(b.X);
        }

        /// <summary>
        /// Copies the stored brick if the field has one. Otherwise it fills all 4096 voxels from
        /// the field's background at the brick's world position.
        /// </summary>
        internal static void FillContent(
            VoxelField field,
            Int3 coord,
            sbyte[] content)
        {
            if (field.TryGetBrick(coord, out Brick? brick)) {
                brick!.CopyTo(content);
                return;
            }

            // Shifting left by 4 multiplies by 16 to get the brick's first voxel. IsSafeBrickCoord
            // keeps this within int range.
            int x0 = coord.X << 4;
            int y0 = coord.Y << 4;
            int z0 = coord.Z << 4;
            for (int z = 0; z < 16; z++)
                for (int y = 0; y < 16; y++)
                    for (int x = 0; x < 16; x++)
                        content[Brick.Index(x, y, z)] = field.Background(
                            new Int3(x0 + x, y0 + y, z0 + z));
        }

        /// <summary>
        /// Each run is two bytes: the run length minus one, then the density. A uniform brick takes
        /// 16 runs (32 bytes), and a brick with no repeats takes 4096 runs (8192 bytes).
        /// </summary>
        internal static void WriteRuns(
            BinaryWriter writer,
            sbyte[] content)
        {
            // Runs are split at 256 because count encodes as 0..255.
            int at = 0;
            while (at < content.Length)
            {
                sbyte value = content[at];
                int run = 1;
                while (run < 256 && at + run < content.Length &&
                       content[at + run] == value)
                    run++;
                writer.Write((byte)(run - 1));
                writer.Write(value);
                at += run;
            }
        }

        internal static byte[] EncodeRuns(sbyte[] content)
        {
            using var stream = new MemoryStream(128);
            using var writer = new BinaryWriter(stream);
            WriteRuns(writer, content);
            writer.Flush();
            return stream.ToArray();
        }

        /// <summary>
        /// Decodes runs until exactly content.Length densities are filled. cursor advances by ref
        /// so the caller can continue with the next brick.
        /// </summary>
        internal static bool TryReadRuns(
            byte[] payload,
            ref int cursor,
            sbyte[] content)
        {
            int at = 0;
            while (at < content.Length)
            {
                if (cursor + 2 > payload.Length)
                    return false;
                // Adding one maps stored bytes 0..255 to run lengths 1..256, so a run can never
                // have length zero.
                int run = payload[cursor] + 1;
                // Reinterprets the byte as the signed density that WriteRuns wrote, for example
                // 0x81 becomes -127.
                sbyte value = unchecked((sbyte)payload[cursor + 1]);
                cursor += 2;
                // A run that would go past the brick's end is rejected rather than cut short.
                if (at + run > content.Length)
                    return false;
                for (int i = 0; i < run; i++)
                    content[at + i] = value;
                at += run;
            }
            return true;
        }

        /// <summary>
        /// Assembles a little-endian int with no bounds check. Callers check the range first.
        /// </summary>
        private static int ReadInt32(byte[] payload, int offset)
        {
            return payload[offset] | (payload[offset + 1] << 8) |
                (payload[offset + 2] << 16) | (payload[offset + 3] << 24);
        }

        private static void WriteInt32(byte[] payload, int offset, int value)
        {
            payload[offset] = unchecked((byte)value);
            payload[offset + 1] = unchecked((byte)(value >> 8));
            payload[offset + 2] = unchecked((byte)(value >> 16));
            payload[offset + 3] = unchecked((byte)(value >> 24));
        }

        internal static bool TryReadInt32(
            byte[] payload,
            ref int cursor,
            out int value)
        {
            // Reading past the end returns false with value 0, and the cursor does not move.
            if (cursor + sizeof(int) > payload.Length)
            {
                value = 0;
                return false;
            }
            value = ReadInt32(payload, cursor);
            cursor += sizeof(int);
            return true;
        }
    }

    /// <summary>Parsed v2/v3 document.</summary>
    public sealed class VoxelBlobData : VoxelSnapshotDocument {
        /// <summary>
        /// Coordinates in document order, which is sorted Z, Y, X. They back BrickCoords and
        /// FindRemovedBricks.
        /// </summary>
        private readonly List<Int3> _coords;
        private readonly IReadOnlyList<Int3> _coordinateView;

        internal VoxelBlobData(
            SolidFloorRule floor,
            int sequence,
            List<VoxelSnapshotBrick> bricks)
            : base(floor, sequence, bricks)
        {
            _coords = new List<Int3>(bricks.Count);
            foreach (VoxelSnapshotBrick brick in bricks)
                _coords.Add(brick.Coordinate);
            _coordinateView = _coords.AsReadOnly();
        }

        public IReadOnlyList<Int3> BrickCoords => _coordinateView;

        /// <summary>
        /// Returns the installed brick coordinates that this document does
        /// not contain.
        /// </summary>
        public IReadOnlyList<Int3> FindRemovedBricks(
            IEnumerable<Int3> installed)
        {
            // A set makes each lookup constant time. Every installed coordinate missing from the
            // document is reported, including repeats in the input.
            var present = new HashSet<Int3>(_coords);
            var removed = new List<Int3>();
            foreach (Int3 coord in installed)
                if (!present.Contains(coord))
                    removed.Add(coord);
            return removed;
        }

        public VoxelBounds Apply(VoxelField field)
        {
            return Apply(field, ColumnRect.All);
        }

        /// <summary>Apply only bricks lying wholly inside the owned column
        /// rectangle. Voxels are compared one by one and the changed ones
        /// are included in the returned bounds.</summary>
        public VoxelBounds Apply(
            VoxelField field,
            ColumnRect ownedColumns)
        {
            // default has Any false, so nothing changed returns empty bounds.
            VoxelBounds changed = default;
            foreach (VoxelSnapshotBrick brick in Bricks) {
                Int3 coord = brick.Coordinate;
                int x0 = coord.X << 4;
                int y0 = coord.Y << 4;
                int z0 = coord.Z << 4;
                // A brick is skipped unless its full 16-column span fits inside the rectangle on
                // both X and Z. A brick at X=2 spans 32..47 and needs X0 ≤ 32 and X1 ≥ 47. Y is
                // not checked.
                if (x0 < ownedColumns.X0 ||
                    x0 + 15 > ownedColumns.X1 ||
                    z0 < ownedColumns.Z0 ||
                    z0 + 15 > ownedColumns.Z1)
                    continue;
                // The brick's density array is read in place and only read here.
                sbyte[] content = brick.UnsafeDensities;
                for (int z = 0; z < 16; z++)
                    for (int y = 0; y < 16; y++)
                        for (int x = 0; x < 16; x++)
                        {
                            Int3 voxel = new(x0 + x, y0 + y, z0 + z);
                            sbyte density = content[Brick.Index(x, y, z)];
                            // Voxels that already have the target density are neither set nor
                            // included in the bounds.
                            if (field.Get(voxel) == density)
                                continue;
                            field.Set(voxel, density);
                            changed.Include(voxel);
                        }
            }
            return changed;
        }
    }

    /// <summary>
    /// Immutable copy of the bricks along the edge of a square column
    /// region. Lookups inside the inner area, farther than the reach from
    /// the edge, intentionally miss.
    /// </summary>
    internal sealed class VoxelBoundaryApron {
        private readonly int _originX;
        private readonly int _originZ;
        private readonly int _width;
        private readonly int _reach;
        private readonly SolidFloorRule _floor;
        /// <summary>
        /// Keyed by brick coordinate and filled only in the constructor.
        /// </summary>
        private readonly Dictionary<Int3, Brick> _bricks = new();

        internal VoxelBoundaryApron(
            VoxelField field,
            int originX,
            int originZ,
            int width,
            int reach)
        {
            if (field == null)
                throw new ArgumentNullException(nameof(field));
            // reach must be at least 1, and width must be at least twice reach, so the two edge
            // bands on each axis do not overlap.
            if (reach < 1 || width < reach * 2)
                throw new ArgumentOutOfRangeException(nameof(reach));
            _originX = originX;
            _originZ = originZ;
            _width = width;
            _reach = reach;
            _floor = field.Floor;

            // >> 4 floors toward negative infinity, so voxel -1 maps to brick -1 rather than 0.
            int firstBrickX = originX >> 4;
            int endBrickX =
                (originX + width - 1) >> 4;
            int firstBrickZ = originZ >> 4;
            int endBrickZ =
                (originZ + width - 1) >> 4;
            // The bricks holding the edge bands: the near band ends at origin + reach - 1, the far
            // one starts at origin + width - reach, and either may span more than one brick.
            int nearEndX = (originX + reach - 1) >> 4;
            // For origin 0, width 64 and reach 8: nearEnd is 7 >> 4 = 0, farStart is 56 >> 4 = 3
            // and end is 63 >> 4 = 3, so bricks 0 and 3 are on the edge.
            int farStartX = (originX + width - reach) >> 4;
            int nearEndZ = (originZ + reach - 1) >> 4;
            int farStartZ = (originZ + width - reach) >> 4;
            // A brick is kept if its X falls in either X band or its Z falls in either Z band. Y
            // is not considered.
            foreach (KeyValuePair<Int3, Brick> entry in field.Bricks)
            {
                Int3 coord = entry.Key;
                bool onEdge =
                    (coord.X >= firstBrickX && coord.X <= nearEndX) ||
                    (coord.X >= farStartX && coord.X <= endBrickX) ||
                    (coord.Z >= firstBrickZ && coord.Z <= nearEndZ) ||
                    (coord.Z >= farStartZ && coord.Z <= endBrickZ);
                // Stores whatever ShareForCopyOnWrite returns for each edge brick.
                if (onEdge)
                    _bricks.Add(coord, entry.Value.ShareForCopyOnWrite());
            }
        }

        internal int StoredBrickCount => _bricks.Count;

        internal bool TryGet(Int3 voxel, out sbyte density)
        {
            // Works in coordinates relative to the region origin so the square and band tests are
            // simple ranges.
            int localX = voxel.X - _originX;
            int localZ = voxel.Z - _originZ;
            // Misses outside the square and inside the inner area. With width 64 and reach 8,
            // local (10, 10) misses and local (3, 30) is answered.
            if (localX < 0 || localX >= _width ||
                localZ < 0 || localZ >= _width ||
                (localX >= _reach && localX < _width - _reach &&
                 localZ >= _reach && localZ < _width - _reach)) {
                density = 0;
                return false;
            }
            // Voxel positions are turned into brick and local coordinates by VoxelField, matching
            // the keys stored by the constructor.
            if (_bricks.TryGetValue(VoxelField.BrickCoord(voxel), out Brick? brick)) {
                Int3 local = VoxelField.LocalCoord(voxel);
                density = brick!.Get(local.X, local.Y, local.Z);
                return true;
            }
            // An edge voxel with no stored brick is answered from the floor rule: -127 where it is
            // solid, 127 elsewhere.
            density = _floor.IsSolid(voxel.X, voxel.Y, voxel.Z)
                ? (sbyte)-127
                : (sbyte)127;
            return true;
        }

        /// <summary>
        /// Uses the same column test as TryGet, so a true result means TryGet answers every voxel
        /// in that column.
        /// </summary>
        internal bool CoversColumn(int x, int z)
        {
            int localX = x - _originX;
            int localZ = z - _originZ;
            return localX >= 0 && localX < _width &&
                localZ >= 0 && localZ < _width &&
                (localX < _reach || localX >= _width - _reach ||
                 localZ < _reach || localZ >= _width - _reach);
        }
    }

    /// <summary>Inclusive voxel bounding box for edit reports.</summary>
    public struct VoxelBounds {
        public Int3 Min;
        public Int3 Max;
        public bool Any;

        /// <summary>
        /// The first point initializes both corners. After that each axis widens on its own, so Min
        /// and Max always bound every included point.
        /// </summary>
        public void Include(Int3 v)
        {
            if (!Any) {
                Min = v;
                Max = v;
                Any = true;
                return;
            }
            Min = new Int3(
                Min.X < v.X ? Min.X : v.X,
                Min.Y < v.Y ? Min.Y : v.Y,
                Min.Z < v.Z ? Min.Z : v.Z);
            Max = new Int3(
                Max.X > v.X ? Max.X : v.X,
                Max.Y > v.Y ? Max.Y : v.Y,
                Max.Z > v.Z ? Max.Z : v.Z);
        }

        /// <summary>
        /// Including the other box's two corners is enough, because each axis's min and max are
        /// updated separately. An empty other box changes nothing.
        /// </summary>
        public void Union(in VoxelBounds other)
        {
            if (!other.Any)
                return;
            Include(other.Min);
            Include(other.Max);
        }
    }
}
