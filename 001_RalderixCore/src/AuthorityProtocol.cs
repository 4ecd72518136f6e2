/*
 * Defines the messages of a binary zone-authority protocol and one codec that turns them into byte
 * arrays and back. Each message class validates its fields in its constructor, so an existing
 * instance already holds in-range values, and the codec relies on that.
 * AuthorityProtocolCodec.TryWrite emits a fixed header of magic bytes, the version byte and the
 * kind byte, followed by a body laid out for that kind. TryRead checks the header, dispatches on
 * the kind byte to a body reader, and rebuilds the message through the same constructors, so any
 * constructor rejection becomes a false result. A snapshot travels as one begin message that fixes
 * sizes and page count, then pages of at most 49152 bytes each. Byte arrays are cloned when they
 * cross public members, and internal paths hand them over without copying.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ralderix.Core
{
    /// <summary>
    /// Common base for all protocol messages. Kind is fixed at construction and becomes the kind
    /// byte written after the version, so each subclass passes or restricts the kinds its body
    /// layout serves.
    /// </summary>
    public abstract class AuthorityMessage
    {
        protected AuthorityMessage(AuthorityMessageKind kind)
        {
            Kind = kind;
        }
        public AuthorityMessageKind Kind { get; }
    }

    public sealed class ZoneSubscriptionMessage : AuthorityMessage
    {
        public ZoneSubscriptionMessage(AuthorityMessageKind kind,
            ulong subscriptionId, ZoneKey zone)
            : base(kind)
        {
            // The three subscription kinds share one body layout, a subscription id plus a zone,
            // so one class serves all three and any other kind is refused.
            if (kind != AuthorityMessageKind.SubscribeZone &&
                kind != AuthorityMessageKind.UnsubscribeZone &&
                kind != AuthorityMessageKind.RequestSnapshot)
            {
                throw new ArgumentOutOfRangeException(nameof(kind));
            }
            // Zero is refused as a subscription id here, as in every other message that carries
            // one, so a decoded zero id always makes TryRead fail.
            if (subscriptionId == 0U) throw new ArgumentOutOfRangeException(nameof(subscriptionId));
            SubscriptionId = subscriptionId;
            Zone = zone;
        }
        public ulong SubscriptionId { get; }
        public ZoneKey Zone { get; }
    }

    /// <summary>
    /// Reports why a subscription cannot be served. Only the three status kinds are allowed, each
    /// with an optional UTF-8 reason.
    /// </summary>
    public sealed class ZoneStatusMessage : AuthorityMessage
    {
        public ZoneStatusMessage(AuthorityMessageKind kind, ulong subscriptionId,
            ZoneKey zone, string reason = "")
            : base(kind)
        {
            if (kind != AuthorityMessageKind.AuthorityNotReady &&
                kind != AuthorityMessageKind.ZoneUninitialized &&
                kind != AuthorityMessageKind.ZoneBlocked)
            {
                throw new ArgumentOutOfRangeException(nameof(kind));
            }
            if (subscriptionId == 0U) throw new ArgumentOutOfRangeException(nameof(subscriptionId));
            // A null reason becomes empty so the codec can always encode it. The 256-byte cap
            // counts UTF-8 bytes, not characters, and matches the limit ReadBoundedString
            // enforces, so every accepted reason round-trips; 100 characters of three UTF-8 bytes
            // each make 300 bytes and are refused.
            reason = reason ?? "";
            if (Encoding.UTF8.GetByteCount(reason) > 256)
            {
                throw new ArgumentException("reason is too long", nameof(reason));
            }
            SubscriptionId = subscriptionId;
            Zone = zone;
            Reason = reason;
        }
        public ulong SubscriptionId { get; }
        public ZoneKey Zone { get; }
        public string Reason { get; }
    }

    /// <summary>
    /// Announces a paged snapshot transfer: the subscription and transfer ids, the zone,
    /// generation, revision and digest, and the raw size, compressed size and page count, all
    /// checked together.
    /// </summary>
    public sealed class ZoneSnapshotBeginMessage : AuthorityMessage
    {
        public ZoneSnapshotBeginMessage(ulong subscriptionId, ulong transferId,
            ZoneKey zone, AuthorityGeneration generation, ulong revision,
            VoxelSnapshotDigest digest, int rawBytes, int compressedBytes, int pageCount)
            : base(AuthorityMessageKind.SnapshotBegin)
        {
            // Transfer ids must be non-zero too. Either failure reports the subscriptionId
            // argument name.
            if (subscriptionId == 0U || transferId == 0U)
            {
                throw new ArgumentOutOfRangeException(nameof(subscriptionId));
            }
            if (generation == null || digest == null) throw new ArgumentNullException(nameof(generation));
            // Raw size is capped at 33554432 bytes and compressed size at 8388608 bytes. The page
            // bound of 1024 matches the page index bound in ZoneSnapshotPageMessage.
            if (rawBytes < 1 || rawBytes > 33554432 ||
                compressedBytes < 1 ||
                compressedBytes > 8388608 ||
                pageCount < 1 || pageCount > 1024)
            {
                throw new ArgumentOutOfRangeException(nameof(rawBytes));
            }
            // Page count must equal the compressed size divided by the 49152-byte page size,
            // rounded up. For 100000 compressed bytes, (100000 + 49151) / 49152 = 3 pages, and
            // exactly 49152 bytes gives 1. The largest allowed compressed size needs 171 pages,
            // well under the 1024 cap.
            int expectedPages = (compressedBytes +
                49152 - 1) /
                49152;
            if (pageCount != expectedPages)
            {
                throw new ArgumentException("page count cannot carry the compressed payload");
            }
            SubscriptionId = subscriptionId;
            TransferId = transferId;
            Zone = zone;
            Generation = generation;
            Revision = revision;
            Digest = digest;
            RawBytes = rawBytes;
            CompressedBytes = compressedBytes;
            PageCount = pageCount;
        }
        public ulong SubscriptionId { get; }
        public ulong TransferId { get; }
        public ZoneKey Zone { get; }
        public AuthorityGeneration Generation { get; }
        public ulong Revision { get; }
        public VoxelSnapshotDigest Digest { get; }
        public int RawBytes { get; }
        public int CompressedBytes { get; }
        public int PageCount { get; }
    }

    public sealed class ZoneSnapshotPageMessage : AuthorityMessage
    {
        /// <summary>
        /// Private copy of the page bytes. The public API only ever hands out a clone of it.
        /// </summary>
        private readonly byte[] _payload;

        public ZoneSnapshotPageMessage(ulong subscriptionId, ulong transferId,
            int pageIndex, byte[] payload)
            : this(subscriptionId, transferId, pageIndex, payload, false)
        {
        }

        /// <summary>
        /// With takeOwnership set, the given array is stored as it is. The codec uses this for
        /// arrays fresh from BinaryReader.ReadBytes, which nothing else references, so the copy is
        /// skipped. The public constructor always clones, so later writes to the caller's array
        /// cannot change the message.
        /// </summary>
        internal ZoneSnapshotPageMessage(ulong subscriptionId, ulong transferId,
            int pageIndex, byte[] payload, bool takeOwnership)
            : base(AuthorityMessageKind.SnapshotPage)
        {
            if (subscriptionId == 0U || transferId == 0U || pageIndex < 0 ||
                pageIndex >= 1024)
            {
                throw new ArgumentOutOfRangeException(nameof(subscriptionId));
            }
            // Each page carries 1 to 49152 bytes, the same page size ZoneSnapshotBeginMessage uses
            // to compute its page count.
            if (payload == null || payload.Length < 1 ||
                payload.Length > 49152)
            {
                throw new ArgumentException("snapshot page is outside bounds", nameof(payload));
            }
            SubscriptionId = subscriptionId;
            TransferId = transferId;
            PageIndex = pageIndex;
            _payload = takeOwnership ? payload : (byte[])payload.Clone();
        }

        public ulong SubscriptionId { get; }
        public ulong TransferId { get; }
        public int PageIndex { get; }
        /// <summary>
        /// Returns a fresh copy on every call so receivers cannot modify the stored payload.
        /// WriteBody reads the internal Payload instead to avoid that copy.
        /// </summary>
        public byte[] CopyPayload() => (byte[])_payload.Clone();
        internal byte[] Payload => _payload;
    }

    /// <summary>
    /// Acknowledges one snapshot transfer by subscription id, transfer id and zone. Both ids must
    /// be non-zero.
    /// </summary>
    public sealed class ZoneSnapshotAckMessage : AuthorityMessage
    {
        public ZoneSnapshotAckMessage(ulong subscriptionId, ulong transferId, ZoneKey zone)
            : base(AuthorityMessageKind.SnapshotAck)
        {
            if (subscriptionId == 0U || transferId == 0U)
            {
                throw new ArgumentOutOfRangeException(nameof(subscriptionId));
            }
            SubscriptionId = subscriptionId;
            TransferId = transferId;
            Zone = zone;
        }
        public ulong SubscriptionId { get; }
        public ulong TransferId { get; }
        public ZoneKey Zone { get; }
    }

    /// <summary>
    /// Carries a field patch that takes a zone from a base revision and digest to a later target
    /// revision and digest under one generation.
    /// </summary>
    public sealed class ZoneDeltaMessage : AuthorityMessage
    {
        private readonly byte[] _fieldPatch;

        public ZoneDeltaMessage(ulong subscriptionId, ZoneKey zone,
            AuthorityGeneration generation, ulong baseRevision, ulong targetRevision,
            VoxelSnapshotDigest baseDigest, VoxelSnapshotDigest targetDigest, byte[] fieldPatch)
            : this(subscriptionId, zone, generation, baseRevision, targetRevision,
                  baseDigest, targetDigest, fieldPatch, false)
        {
        }

        internal ZoneDeltaMessage(ulong subscriptionId, ZoneKey zone,
            AuthorityGeneration generation, ulong baseRevision, ulong targetRevision,
            VoxelSnapshotDigest baseDigest, VoxelSnapshotDigest targetDigest,
            byte[] fieldPatch, bool takeOwnership)
            : base(AuthorityMessageKind.ZoneDelta)
        {
            // A delta must move strictly forward, so a target revision equal to or below the base
            // is refused on construction and on decode alike.
            if (subscriptionId == 0U || targetRevision <= baseRevision)
            {
                throw new ArgumentOutOfRangeException(nameof(subscriptionId));
            }
            SubscriptionId = subscriptionId;
            Zone = zone;
            Generation = generation ?? throw new ArgumentNullException(nameof(generation));
            BaseRevision = baseRevision;
            TargetRevision = targetRevision;
            BaseDigest = baseDigest ?? throw new ArgumentNullException(nameof(baseDigest));
            TargetDigest = targetDigest ?? throw new ArgumentNullException(nameof(targetDigest));
            // The patch holds 1 to 524288 bytes. With the fixed delta header of 122 bytes, the
            // encoded message stays below the codec's 1048576-byte limit.
            if (fieldPatch == null || fieldPatch.Length < 1 ||
                fieldPatch.Length > 524288)
            {
                throw new ArgumentException("field patch is outside bounds", nameof(fieldPatch));
            }
            // Same ownership rule as the page message: the public path clones, and the codec's
            // internal path keeps the fresh array.
            _fieldPatch = takeOwnership ? fieldPatch : (byte[])fieldPatch.Clone();
        }

        public ulong SubscriptionId { get; }
        public ZoneKey Zone { get; }
        public AuthorityGeneration Generation { get; }
        public ulong BaseRevision { get; }
        public ulong TargetRevision { get; }
        public VoxelSnapshotDigest BaseDigest { get; }
        public VoxelSnapshotDigest TargetDigest { get; }
        public byte[] CopyFieldPatch() => (byte[])_fieldPatch.Clone();
        internal byte[] FieldPatch => _fieldPatch;
    }

    /// <summary>
    /// One terrain edit request. The constructor assigns every field and then throws if any bound
    /// in IsValid fails.
    /// </summary>
    public readonly struct TerrainOperationIntent
    {
        public TerrainOperationIntent(AuthorityOperationKind kind,
            Float3 position, Float3 normal, float radius, float levelOffset,
            float smoothPower, float raiseDelta = 0.0F, float raisePower = 0.0F,
            bool square = false,
            bool forcePickaxeColumnMode = false,
            int pickaxePrefabHash = 0)
        {
            Kind = kind;
            Position = position;
            Normal = normal;
            Radius = radius;
            LevelOffset = levelOffset;
            SmoothPower = smoothPower;
            RaiseDelta = raiseDelta;
            RaisePower = raisePower;
            Square = square;
            ForcePickaxeColumnMode = forcePickaxeColumnMode;
            PickaxePrefabHash = pickaxePrefabHash;
            // Validation must come last because IsValid reads the properties assigned just above.
            if (!IsValid) throw new ArgumentOutOfRangeException(nameof(kind));
        }

        public AuthorityOperationKind Kind { get; }
        public Float3 Position { get; }
        public Float3 Normal { get; }
        public float Radius { get; }
        public float LevelOffset { get; }
        public float SmoothPower { get; }
        public float RaiseDelta { get; }
        public float RaisePower { get; }
        public bool Square { get; }
        public bool ForcePickaxeColumnMode { get; }
        public int PickaxePrefabHash { get; }
        /// <summary>
        /// A pickaxe is expressed as a Raise with a negative RaiseDelta, not as a kind of its own.
        /// </summary>
        public bool IsPickaxe => Kind == AuthorityOperationKind.Raise && RaiseDelta < 0.0F;

        /// <summary>
        /// Each float must be finite and then within bounds. Position components must lie within
        /// ±1000000 and normal components within ±1.1, each checked on its own with no length
        /// check. Radius must be in (0, 128], level offset and raise delta within ±128, and smooth
        /// and raise power in [0, 16]. The kind must be a defined enum value, which matters when it
        /// comes from a decoded byte.
        /// </summary>
        public bool IsValid =>
            Enum.IsDefined(typeof(AuthorityOperationKind), Kind) && IsFinite(Position) &&
            IsFinite(Normal) && IsBoundedPosition(Position) &&
            IsBoundedNormal(Normal) &&
            HeadlessZoneInput.IsFinite(Radius) && Radius > 0.0F &&
            Radius <= 128.0F && HeadlessZoneInput.IsFinite(LevelOffset) &&
            Math.Abs(LevelOffset) <= 128.0F && HeadlessZoneInput.IsFinite(SmoothPower) &&
            SmoothPower >= 0.0F && SmoothPower <= 16.0F &&
            HeadlessZoneInput.IsFinite(RaiseDelta) &&
            Math.Abs(RaiseDelta) <= 128.0F && HeadlessZoneInput.IsFinite(RaisePower) &&
            RaisePower >= 0.0F && RaisePower <= 16.0F;

        private static bool IsFinite(Float3 value)
        {
            return HeadlessZoneInput.IsFinite(value.X) &&
                   HeadlessZoneInput.IsFinite(value.Y) &&
                   HeadlessZoneInput.IsFinite(value.Z);
        }

        private static bool IsBoundedPosition(Float3 value) =>
            Math.Abs(value.X) <= 1000000.0F &&
            Math.Abs(value.Y) <= 1000000.0F &&
            Math.Abs(value.Z) <= 1000000.0F;

        private static bool IsBoundedNormal(Float3 value) =>
            Math.Abs(value.X) <= 1.1F &&
            Math.Abs(value.Y) <= 1.1F &&
            Math.Abs(value.Z) <= 1.1F;
    }

    /// <summary>
    /// Carries one terrain edit under a non-zero request id.
    /// </summary>
    public sealed class SubmitOperationMessage : AuthorityMessage
    {
        public SubmitOperationMessage(ulong requestId, TerrainOperationIntent intent)
            : base(AuthorityMessageKind.SubmitOperation)
        {
            // The intent is checked again because a default TerrainOperationIntent skips its
            // constructor. Its zero radius then fails IsValid.
            if (requestId == 0U || !intent.IsValid)
            {
                throw new ArgumentOutOfRangeException(nameof(requestId));
            }
            RequestId = requestId;
            Intent = intent;
        }
        public ulong RequestId { get; }
        public TerrainOperationIntent Intent { get; }
    }

    public readonly struct ZoneOperationResult
    {
        public ZoneOperationResult(ZoneKey zone, ZoneOperationStatus status,
            ulong targetRevision, int operationSequence, AuthorityCarrierId consequence)
        {
            // Only defined statuses and non-negative sequences are accepted. IsValid repeats the
            // test because default(ZoneOperationResult) bypasses this constructor.
            if (!Enum.IsDefined(typeof(ZoneOperationStatus), status) || operationSequence < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(status));
            }
            Zone = zone;
            Status = status;
            TargetRevision = targetRevision;
            OperationSequence = operationSequence;
            Consequence = consequence;
        }
        public ZoneKey Zone { get; }
        public ZoneOperationStatus Status { get; }
        public ulong TargetRevision { get; }
        public int OperationSequence { get; }
        public AuthorityCarrierId Consequence { get; }
        internal bool IsValid =>
            Enum.IsDefined(typeof(ZoneOperationStatus), Status) && OperationSequence >= 0;
    }

    public sealed class OperationResultMessage : AuthorityMessage
    {
        private readonly List<ZoneOperationResult> _zones;
        private readonly System.Collections.ObjectModel.ReadOnlyCollection<ZoneOperationResult>
            _zoneView;

        public OperationResultMessage(ulong requestId, OperationOverallStatus status,
            IEnumerable<ZoneOperationResult> zones)
            : base(AuthorityMessageKind.OperationResult)
        {
            if (requestId == 0U ||
                !Enum.IsDefined(typeof(OperationOverallStatus), status))
            {
                throw new ArgumentOutOfRangeException(nameof(requestId));
            }
            // The zones are copied into a private list, so later changes to the caller's sequence
            // do not reach the message.
            _zones = zones == null
                ? throw new ArgumentNullException(nameof(zones))
                : new List<ZoneOperationResult>(zones);
            // At most 64 zone results are allowed, the same cap TryReadResult enforces before
            // reading any entry.
            if (_zones.Count > 64)
            {
                throw new ArgumentOutOfRangeException(nameof(zones));
            }
            // Each zone key must compare strictly greater than the one before it, which rules out
            // both duplicates and unsorted order. For keys A < B < C, the list A, C, B fails at
            // index 2.
            for (int index = 1; index < _zones.Count; index++)
            {
                ZoneKey previous = _zones[index - 1].Zone;
                if (previous.CompareTo(_zones[index].Zone) >= 0)
                {
                    throw new ArgumentException(
                        "zone results must be unique and canonically ordered", nameof(zones));
                }
            }
            // This catches default-valued entries that bypassed ZoneOperationResult's constructor
            // checks.
            for (int index = 0; index < _zones.Count; index++)
            {
                if (!_zones[index].IsValid)
                {
                    throw new ArgumentException("zone result is invalid", nameof(zones));
                }
            }
            RequestId = requestId;
            Status = status;
            // Zones exposes a read-only wrapper over the private list, so callers cannot add or
            // replace entries.
            _zoneView = _zones.AsReadOnly();
        }

        public ulong RequestId { get; }
        public OperationOverallStatus Status { get; }
        public IReadOnlyList<ZoneOperationResult> Zones => _zoneView;
    }

    /// <summary>
    /// Every message is laid out as four magic bytes, the Version byte, the Kind byte and then the
    /// body, using BinaryWriter's little-endian primitives. Both directions cap a whole message at
    /// 1048576 bytes.
    /// </summary>
    public static class AuthorityProtocolCodec
    {
        public const byte Version = 4;
        private static readonly byte[] Magic = { 0x56, 0x54, 0x41, 0x39 };
        /// <summary>
        /// The message is fully built in memory before the size check, so an oversize message is
        /// encoded and then refused, leaving payload null. The caught exception types turn an
        /// unsupported subclass, for which WriteBody throws ArgumentException, into a false result.
        /// </summary>
        public static bool TryWrite(AuthorityMessage message, out byte[] payload)
        {
            payload = null;
            if (message == null) return false;
            try
            {
                using (var stream = new MemoryStream())
                using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    writer.Write(Magic);
                    writer.Write(Version);
                    writer.Write((byte)message.Kind);
                    WriteBody(writer, message);
                    // Flush before reading the length, since the writer may still hold buffered
                    // bytes.
                    writer.Flush();
                    if (stream.Length > 1048576L)
                    {
                        return false;
                    }
                    payload = stream.ToArray();
                    return true;
                }
            }
            catch (Exception exception) when (exception is ArgumentException ||
                                              exception is InvalidOperationException ||
                                              exception is IOException)
            {
                return false;
            }
        }

        public static bool TryRead(byte[] payload, out AuthorityMessage message)
        {
            message = null;
            // The smallest well-formed input is the bare header: 4 magic bytes, the version and
            // the kind, 6 bytes in all. Anything over 1048576 bytes is refused before parsing,
            // matching TryWrite's limit.
            if (payload == null || payload.Length < Magic.Length + 2 ||
                payload.Length > 1048576)
            {
                return false;
            }
            try
            {
                using (var stream = new MemoryStream(payload, false))
                using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
                {
                    for (int index = 0; index < Magic.Length; index++)
                    {
                        if (reader.ReadByte() != Magic[index]) return false;
                    }
                    // Any other version byte is refused outright, and no other layout is accepted.
                    if (reader.ReadByte() != Version) return false;
                    AuthorityMessageKind kind =
                        (AuthorityMessageKind)reader.ReadByte();
                    // Three checks run in order: the kind byte must name a defined kind, the body
                    // must parse, and parsing must end exactly at the end of the buffer. Trailing
                    // bytes therefore make an otherwise valid message fail.
                    if (!Enum.IsDefined(typeof(AuthorityMessageKind), kind) ||
                        !TryReadBody(reader, kind, out message) ||
                        stream.Position != stream.Length)
                    {
                        message = null;
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception exception) when (exception is ArgumentException ||
                                              exception is EndOfStreamException ||
                                              exception is IOException ||
                                              exception is OverflowException)
            {
                // Message constructors signal bad decoded values with ArgumentException or its
                // subclasses, and a truncated body raises EndOfStreamException, so malformed input
                // yields false instead of an exception. The strict UTF-8 decoder in
                // ReadBoundedString throws DecoderFallbackException, which is also an
                // ArgumentException.
                message = null;
                return false;
            }
        }

        /// <summary>
        /// The write order for each type is the wire layout, and TryReadBody's readers must take
        /// the same fields in the same order. Changing one side without the other breaks decoding.
        /// An unknown subclass throws, which TryWrite reports as false.
        /// </summary>
        private static void WriteBody(BinaryWriter writer, AuthorityMessage message)
        {
            if (message is ZoneSubscriptionMessage subscription)
            {
                writer.Write(subscription.SubscriptionId);
                WriteZone(writer, subscription.Zone);
            }
            else if (message is ZoneStatusMessage status)
            {
                writer.Write(status.SubscriptionId);
                WriteZone(writer, status.Zone);
                WriteBoundedString(writer, status.Reason);
            }
            else if (message is ZoneSnapshotBeginMessage begin)
            {
                writer.Write(begin.SubscriptionId);
                writer.Write(begin.TransferId);
                WriteZone(writer, begin.Zone);
                WriteGeneration(writer, begin.Generation);
                writer.Write(begin.Revision);
                WriteDigest(writer, begin.Digest);
                writer.Write(begin.RawBytes);
                writer.Write(begin.CompressedBytes);
                writer.Write(begin.PageCount);
            }
            else if (message is ZoneSnapshotPageMessage page)
            {
                writer.Write(page.SubscriptionId);
                writer.Write(page.TransferId);
                writer.Write(page.PageIndex);
                // A length prefix precedes the bytes. TryReadPage checks it against the page bound
                // and against the bytes actually remaining.
                writer.Write(page.Payload.Length);
                writer.Write(page.Payload);
            }
            else if (message is ZoneSnapshotAckMessage ack)
            {
                writer.Write(ack.SubscriptionId);
                writer.Write(ack.TransferId);
                WriteZone(writer, ack.Zone);
            }
            else if (message is ZoneDeltaMessage delta)
            {
                writer.Write(delta.SubscriptionId);
                WriteZone(writer, delta.Zone);
                WriteGeneration(writer, delta.Generation);
                writer.Write(delta.BaseRevision);
                writer.Write(delta.TargetRevision);
                WriteDigest(writer, delta.BaseDigest);
                WriteDigest(writer, delta.TargetDigest);
                writer.Write(delta.FieldPatch.Length);
                writer.Write(delta.FieldPatch);
            }
            else if (message is SubmitOperationMessage submit)
            {
                writer.Write(submit.RequestId);
                writer.Write((byte)submit.Intent.Kind);
                WriteFloat3(writer, submit.Intent.Position);
                WriteFloat3(writer, submit.Intent.Normal);
                writer.Write(submit.Intent.Radius);
                writer.Write(submit.Intent.LevelOffset);
                writer.Write(submit.Intent.SmoothPower);
                writer.Write(submit.Intent.RaiseDelta);
                writer.Write(submit.Intent.RaisePower);
                // Each boolean takes one byte. ReadBoolean on the other side treats any non-zero
                // byte as true.
                writer.Write(submit.Intent.Square);
                writer.Write(submit.Intent.ForcePickaxeColumnMode);
                writer.Write(submit.Intent.PickaxePrefabHash);
            }
            else if (message is OperationResultMessage result)
            {
                writer.Write(result.RequestId);
                writer.Write((byte)result.Status);
                // The count goes out as a 32-bit int, then each entry as zone X and Z, status
                // byte, target revision, sequence, and the carrier's two fields.
                writer.Write(result.Zones.Count);
                foreach (ZoneOperationResult zone in result.Zones)
                {
                    WriteZone(writer, zone.Zone);
                    writer.Write((byte)zone.Status);
                    writer.Write(zone.TargetRevision);
                    writer.Write(zone.OperationSequence);
                    writer.Write(zone.Consequence.UserId);
                    writer.Write(zone.Consequence.Id);
                }
            }
            else throw new ArgumentException("unsupported authority message", nameof(message));
        }

        private static bool TryReadBody(BinaryReader reader,
            AuthorityMessageKind kind, out AuthorityMessage message)
        {
            message = null;
            // Kinds that share a body layout share a case. Subscription, status and ack bodies are
            // built inline, and the others go to dedicated readers.
            switch (kind)
            {
                case AuthorityMessageKind.SubscribeZone:
                case AuthorityMessageKind.UnsubscribeZone:
                case AuthorityMessageKind.RequestSnapshot:
                    // C# evaluates arguments left to right, so the id is read before the zone,
                    // matching WriteBody's order.
                    message = new ZoneSubscriptionMessage(kind,
                        reader.ReadUInt64(), ReadZone(reader));
                    return true;
                case AuthorityMessageKind.AuthorityNotReady:
                case AuthorityMessageKind.ZoneUninitialized:
                case AuthorityMessageKind.ZoneBlocked:
                    message = new ZoneStatusMessage(kind, reader.ReadUInt64(),
                        ReadZone(reader), ReadBoundedString(reader));
                    return true;
                case AuthorityMessageKind.SnapshotBegin:
                    return TryReadBegin(reader, out message);
                case AuthorityMessageKind.SnapshotPage:
                    return TryReadPage(reader, out message);
                case AuthorityMessageKind.SnapshotAck:
                    message = new ZoneSnapshotAckMessage(reader.ReadUInt64(),
                        reader.ReadUInt64(), ReadZone(reader));
                    return true;
                case AuthorityMessageKind.ZoneDelta:
                    return TryReadDelta(reader, out message);
                case AuthorityMessageKind.SubmitOperation:
                    return TryReadOperation(reader, out message);
                case AuthorityMessageKind.OperationResult:
                    return TryReadResult(reader, out message);
                // Any kind without a case returns false, which TryRead treats as a malformed
                // message.
                default:
                    return false;
            }
        }
        /// <summary>
        /// Reads the fields in WriteBody's order and leaves every range and page-count check to the
        /// ZoneSnapshotBeginMessage constructor. A rejection there throws, and TryRead turns it
        /// into false.
        /// </summary>
        private static bool TryReadBegin(BinaryReader reader, out AuthorityMessage message)
        {
            ulong subscription = reader.ReadUInt64();
            ulong transfer = reader.ReadUInt64();
            ZoneKey zone = ReadZone(reader);
            AuthorityGeneration generation = ReadGeneration(reader);
            ulong revision = reader.ReadUInt64();
            VoxelSnapshotDigest digest = ReadDigest(reader);
            int raw = reader.ReadInt32();
            int compressed = reader.ReadInt32();
            int pages = reader.ReadInt32();
            message = new ZoneSnapshotBeginMessage(subscription, transfer, zone,
                generation, revision, digest, raw, compressed, pages);
            return true;
        }
        private static bool TryReadPage(BinaryReader reader, out AuthorityMessage message)
        {
            ulong subscription = reader.ReadUInt64();
            ulong transfer = reader.ReadUInt64();
            int pageIndex = reader.ReadInt32();
            int length = reader.ReadInt32();
            // The length prefix is checked against the page bound and against the bytes left
            // before ReadBytes runs, so an oversized length fails without reading.
            if (length < 1 || length > 49152 ||
                length > Remaining(reader))
            {
                message = null;
                return false;
            }
            // ReadBytes returns a new array nothing else holds, so ownership passes to the message
            // without a copy.
            message = new ZoneSnapshotPageMessage(subscription, transfer, pageIndex,
                reader.ReadBytes(length), true);
            return true;
        }

        private static bool TryReadDelta(BinaryReader reader, out AuthorityMessage message)
        {
            ulong subscription = reader.ReadUInt64();
            ZoneKey zone = ReadZone(reader);
            AuthorityGeneration generation = ReadGeneration(reader);
            ulong baseRevision = reader.ReadUInt64();
            ulong targetRevision = reader.ReadUInt64();
            VoxelSnapshotDigest baseDigest = ReadDigest(reader);
            VoxelSnapshotDigest targetDigest = ReadDigest(reader);
            int fieldLength = reader.ReadInt32();
            // The patch length gets the same bound and remaining-bytes check before any bytes are
            // read, and the fresh array is handed over without copying.
            if (fieldLength < 1 || fieldLength >
                524288 ||
                fieldLength > Remaining(reader))
            {
                message = null;
                return false;
            }
            message = new ZoneDeltaMessage(subscription, zone, generation,
                baseRevision, targetRevision, baseDigest, targetDigest,
                reader.ReadBytes(fieldLength), true);
            return true;
        }

        private static bool TryReadOperation(BinaryReader reader, out AuthorityMessage message)
        {
            ulong requestId = reader.ReadUInt64();
            // The kind byte is cast without a check here. TerrainOperationIntent's constructor
            // rejects undefined kinds and out-of-range or non-finite floats, and TryRead catches
            // the exception.
            var kind = (AuthorityOperationKind)reader.ReadByte();
            Float3 position = ReadFloat3(reader);
            Float3 normal = ReadFloat3(reader);
            float radius = reader.ReadSingle();
            float levelOffset = reader.ReadSingle();
            float smooth = reader.ReadSingle();
            float raise = reader.ReadSingle();
            float raisePower = reader.ReadSingle();
            bool square = reader.ReadBoolean();
            bool forcePickaxe = reader.ReadBoolean();
            int pickaxePrefab = reader.ReadInt32();
            message = new SubmitOperationMessage(requestId,
                new TerrainOperationIntent(kind, position, normal, radius,
                    levelOffset, smooth, raise, raisePower, square,
                    forcePickaxe, pickaxePrefab));
            return true;
        }

        private static bool TryReadResult(BinaryReader reader, out AuthorityMessage message)
        {
            ulong requestId = reader.ReadUInt64();
            var status = (OperationOverallStatus)reader.ReadByte();
            int count = reader.ReadInt32();
            // TryReadResult reads 33 bytes per entry: zone 4 + 4, status 1, target 8, sequence 4,
            // and carrier 8 + 4. With 100 bytes left, a count of 4 needs 132 and is refused before
            // any list is allocated.
            if (count < 0 ||
                count > 64 ||
                (long)count * 33L > Remaining(reader))
            {
                message = null;
                return false;
            }
            var zones = new List<ZoneOperationResult>(count);
            for (int index = 0; index < count; index++)
            {
                ZoneKey zone = ReadZone(reader);
                var zoneStatus = (ZoneOperationStatus)reader.ReadByte();
                ulong target = reader.ReadUInt64();
                int sequence = reader.ReadInt32();
                var consequence = new AuthorityCarrierId(reader.ReadInt64(), reader.ReadUInt32());
                // ZoneOperationResult's constructor validates each entry, and
                // OperationResultMessage's constructor checks the count and ordering.
                zones.Add(new ZoneOperationResult(zone, zoneStatus, target, sequence, consequence));
            }
            message = new OperationResultMessage(requestId, status, zones);
            return true;
        }

        private static void WriteZone(BinaryWriter writer, ZoneKey zone)
        {
            writer.Write(zone.X);
            writer.Write(zone.Z);
        }
        /// <summary>
        /// X is read before Z because argument evaluation is left to right, matching WriteZone.
        /// </summary>
        private static ZoneKey ReadZone(BinaryReader reader) => new ZoneKey(reader.ReadInt32(), reader.ReadInt32());
        private static void WriteGeneration(BinaryWriter writer, AuthorityGeneration generation) => writer.Write(generation.ToArray());
        /// <summary>
        /// Generations are a fixed 16 bytes and digests a fixed 32 bytes, with no length prefix.
        /// ReadExactly fails on input that is too short.
        /// </summary>
        private static AuthorityGeneration ReadGeneration(BinaryReader reader) => new AuthorityGeneration(ReadExactly(reader, 16));
        private static void WriteDigest(BinaryWriter writer, VoxelSnapshotDigest digest) => writer.Write(digest.ToArray());
        private static VoxelSnapshotDigest ReadDigest(BinaryReader reader) => new VoxelSnapshotDigest(ReadExactly(reader, 32));
        private static void WriteFloat3(BinaryWriter writer, Float3 value)
        {
            writer.Write(value.X); writer.Write(value.Y); writer.Write(value.Z);
        }
        private static Float3 ReadFloat3(BinaryReader reader) => new Float3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        /// <summary>
        /// No length check is needed here: the only caller passes ZoneStatusMessage.Reason, which
        /// its constructor already caps at 256 UTF-8 bytes.
        /// </summary>
        private static void WriteBoundedString(BinaryWriter writer, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
        private static string ReadBoundedString(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length < 0 || length > 256 || length > Remaining(reader))
            {
                throw new ArgumentException("string is outside bounds");
            }
            // The decoder throws on invalid UTF-8 instead of substituting replacement characters,
            // so malformed text fails the whole read.
            return new UTF8Encoding(false, true).GetString(ReadExactly(reader, length));
        }
        /// <summary>
        /// Comparing against the remaining bytes first avoids allocating for a length the stream
        /// cannot supply. The second check guards against a short read.
        /// </summary>
        private static byte[] ReadExactly(BinaryReader reader, int length)
        {
            if (length < 0 || length > Remaining(reader)) throw new EndOfStreamException();
            byte[] result = reader.ReadBytes(length);
            if (result.Length != length) throw new EndOfStreamException();
            return result;
        }
        /// <summary>
        /// Relies on the MemoryStream that TryRead wraps, which supports Length and Position.
        /// </summary>
        private static long Remaining(BinaryReader reader) => reader.BaseStream.Length - reader.BaseStream.Position;
    }
}
