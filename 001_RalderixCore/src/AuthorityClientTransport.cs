/*
 * Runs the client end of the zone authority protocol. It keeps one AuthorityClientZone per
 * subscribed zone, queues outgoing messages for the caller to drain and send, and consumes
 * messages from a single server peer through Receive. A snapshot arrives as a Begin message
 * followed by pages, which are reassembled, decompressed, checked against the announced digest,
 * offered to the optional application and then acknowledged. Deltas patch the held snapshot only
 * when generation, base revision and digests line up. Any failure sends the zone back to
 * Initializing and queues one snapshot request, and Tick does the same for a stalled transfer.
 */
using System;
using System.Collections.Generic;

namespace Ralderix.Core
{
    public sealed class AuthorityClientTransport
    {
        /// <summary>
        /// Caps outstanding submissions; a slot is freed only when the matching result arrives or
        /// ClearConnectionState runs.
        /// </summary>
        private const int MaxPendingRequests = 32;
        /// <summary>
        /// Receive ignores every message whose sender differs from this id; the constructor rejects
        /// zero.
        /// </summary>
        private readonly long _serverPeerId;
        private readonly AuthorityTransportOptions _options;
        private readonly IAuthorityClientApplication _application;
        /// <summary>
        /// One entry per zone; re-subscribing replaces the entry, so messages carrying an older
        /// subscription id no longer match.
        /// </summary>
        private readonly Dictionary<ZoneKey, AuthorityClientZone> _zones = new Dictionary<ZoneKey, AuthorityClientZone>();
        private readonly Queue<AuthorityMessage> _outbound = new Queue<AuthorityMessage>();
        private readonly Queue<OperationResultMessage> _completedResults = new Queue<OperationResultMessage>();
        /// <summary>
        /// Request ids submitted but not yet answered; a result is accepted only once, when its id
        /// is removed from here.
        /// </summary>
        private readonly HashSet<ulong> _pendingRequests = new HashSet<ulong>();
        /// <summary>
        /// Both counters start at 1 and are never reset, not even by ClearConnectionState.
        /// </summary>
        private ulong _nextSubscriptionId = 1;
        private ulong _nextRequestId = 1;

        public AuthorityClientTransport(
            long serverPeerId,
            AuthorityTransportOptions options = null,
            IAuthorityClientApplication application = null)
        {
            if (serverPeerId == 0)
                throw new ArgumentOutOfRangeException(nameof(serverPeerId));
            _serverPeerId = serverPeerId;
            _options = options ?? new AuthorityTransportOptions(131072, 1048576, 8388608, 32768, 15000L, 250L);
            _application = application;
        }

        public ulong Submit(TerrainOperationIntent intent)
        {
            if (!intent.IsValid)
                throw new ArgumentException("operation intent is invalid", nameof(intent));
            // Both checks run before an id is taken, so a rejected call consumes no request id.
            if (_pendingRequests.Count >= MaxPendingRequests)
                throw new InvalidOperationException("too many operation requests are pending");
            var requestId = _nextRequestId++;
            var message = new SubmitOperationMessage(requestId, intent);
            _pendingRequests.Add(requestId);
            _outbound.Enqueue(message);
            return requestId;
        }

        /// <summary>Request authority for a zone. A new transport subscription is created.</summary>
        public AuthorityClientZone Subscribe(ZoneKey zone)
        {
            // Re-subscribing an existing zone queues an unsubscribe for the old id ahead of the
            // new subscribe, and the old zone object stops matching incoming messages.
            if (_zones.TryGetValue(zone, out var existing))
                _outbound.Enqueue(new ZoneSubscriptionMessage(
                    AuthorityMessageKind.UnsubscribeZone, existing.SubscriptionId, zone));
            var zoneState = new AuthorityClientZone(zone, NextSubscriptionId());
            _zones[zone] = zoneState;
            _outbound.Enqueue(new ZoneSubscriptionMessage(
                AuthorityMessageKind.SubscribeZone, zoneState.SubscriptionId, zone));
            return zoneState;
        }

        public void Unsubscribe(ZoneKey zone)
        {
            if (!_zones.TryGetValue(zone, out var existing))
                return;
            Unsubscribe(zone, existing.SubscriptionId);
        }

        public bool Unsubscribe(ZoneKey zone, ulong subscriptionId)
        {
            // A stale id from an earlier subscription of the same zone is refused and no message
            // is queued, so an old handle cannot remove a newer subscription.
            if (!_zones.TryGetValue(zone, out var existing) ||
                existing.SubscriptionId != subscriptionId)
                return false;
            _zones.Remove(zone);
            _outbound.Enqueue(new ZoneSubscriptionMessage(
                AuthorityMessageKind.UnsubscribeZone, existing.SubscriptionId, zone));
            return true;
        }

        public bool TryGetZone(ZoneKey zone, out AuthorityClientZone state) => _zones.TryGetValue(zone, out state);

        public void ClearConnectionState()
        {
            // Drops all zones, unsent messages, pending requests and buffered results but keeps
            // the id counters, so a result for a request sent before the clear is later ignored.
            _zones.Clear();
            _outbound.Clear();
            _pendingRequests.Clear();
            _completedResults.Clear();
        }

        public IReadOnlyList<OperationResultMessage> DrainOperationResults()
        {
            var results = new List<OperationResultMessage>(_completedResults.Count);
            while (_completedResults.Count > 0)
                results.Add(_completedResults.Dequeue());
            return results;
        }

        /// <summary>The backend rejected a transferred snapshot and will request another.</summary>
        public bool RejectApplication(ZoneKey zone, ulong subscriptionId)
        {
            // Returns false when the zone or id does not match the current subscription; otherwise
            // the zone is reset and a snapshot request is queued unless one is already
            // outstanding.
            if (!TryMatch(zone, subscriptionId, out var state))
                return false;
            FailTransfer(state);
            return true;
        }

        public IReadOnlyList<AuthorityMessage> DrainOutbound()
        {
            var messages = new List<AuthorityMessage>(_outbound.Count);
            while (_outbound.Count > 0)
            {
                messages.Add(_outbound.Dequeue());
            }
            return messages;
        }

        public bool Receive(long senderPeerId, AuthorityMessage message, long nowMilliseconds)
        {
            // Returns false for another sender, for null or for an unhandled message type; handled
            // types return true even when the message is then ignored as stale.
            if (senderPeerId != _serverPeerId || message == null)
                return false;
            switch (message)
            {
                case ZoneStatusMessage status:
                    ReceiveStatus(status);
                    return true;
                case ZoneSnapshotBeginMessage begin:
                    ReceiveBegin(begin, nowMilliseconds);
                    return true;
                case ZoneSnapshotPageMessage page:
                    ReceivePage(page, nowMilliseconds);
                    return true;
                case ZoneDeltaMessage delta:
                    ReceiveDelta(delta);
                    return true;
                case OperationResultMessage result:
                    // A result is buffered only if its id was pending, so a duplicate, or a result
                    // for an unknown or cleared request, is dropped.
                    if (_pendingRequests.Remove(result.RequestId))
                        _completedResults.Enqueue(result);
                    return true;
            }
            return false;
        }

        public void Tick(long nowMilliseconds)
        {
            foreach (var state in _zones.Values)
            {
                // A transfer times out once no Begin or page has advanced LastProgress for at
                // least TransferTimeoutMilliseconds; with LastProgress 1000 and a timeout of
                // 10000, it fires at 11000.
                if (state.Transfer == null ||
                    nowMilliseconds - state.Transfer.LastProgress <
                        _options.TransferTimeoutMilliseconds)
                    continue;
                state.Transfer = null;
                state.Phase = AuthorityClientZonePhase.Initializing;
                // RequestSnapshot queues nothing while an earlier request is still marked; only a
                // newer Begin clears that mark.
                RequestSnapshot(state);
            }
        }

        private void ReceiveStatus(ZoneStatusMessage message)
        {
            // Statuses for stale subscriptions are ignored; a matching status cancels any transfer
            // in progress.
            if (!TryMatch(message.Zone, message.SubscriptionId, out var state))
                return;
            state.Transfer = null;
            // Only ZoneUninitialized sets the flag; ZoneBlocked records its reason, and every
            // other status kind makes the zone Provisional. BlockedReason keeps its last value
            // after the zone leaves Blocked.
            state.ServerConfirmedUninitialized = message.Kind == AuthorityMessageKind.ZoneUninitialized;
            if (message.Kind == AuthorityMessageKind.ZoneBlocked)
            {
                state.Phase = AuthorityClientZonePhase.Blocked;
                state.BlockedReason = message.Reason;
            }
            else
            {
                state.Phase = AuthorityClientZonePhase.Provisional;
            }
        }

        private void ReceiveBegin(ZoneSnapshotBeginMessage message, long now)
        {
            if (!TryMatch(message.Zone, message.SubscriptionId, out var state))
                return;
            // A transfer id must exceed every id seen for this zone object, so a replayed or older
            // Begin is dropped while a newer one replaces a transfer in progress.
            if (message.TransferId <= state.TransferHighWater)
                return;
            state.TransferHighWater = message.TransferId;
            state.Phase = AuthorityClientZonePhase.Initializing;
            state.ServerConfirmedUninitialized = false;
            state.SnapshotRequested = false;
            // The buffer starts empty and grows page by page up to the announced compressed size.
            state.Transfer = new ClientTransfer
            {
                Begin = message,
                Compressed = new byte[0],
                LastProgress = now
            };
        }

        private void ReceivePage(ZoneSnapshotPageMessage message, long now)
        {
            // Pages are found by subscription and transfer id; subscription ids come from one
            // counter, so at most one zone can match.
            var state = FindTransfer(message.SubscriptionId, message.TransferId);
            if (state == null)
                return;
            var payload = message.Payload;
            // A page that is out of order, or that would overrun the announced compressed size,
            // aborts the transfer and requests a new snapshot.
            if (message.PageIndex != state.Transfer.NextPage ||
                state.Transfer.ReceivedBytes + payload.Length > state.Transfer.Begin.CompressedBytes)
            {
                FailTransfer(state);
                return;
            }
            EnsureCompressedCapacity(state.Transfer, state.Transfer.ReceivedBytes + payload.Length);
            Buffer.BlockCopy(
                payload,
                0,
                state.Transfer.Compressed,
                state.Transfer.ReceivedBytes,
                payload.Length);
            state.Transfer.ReceivedBytes += payload.Length;
            state.Transfer.NextPage++;
            state.Transfer.LastProgress = now;
            // Completion is tested only when a page arrives, so the final page triggers decoding
            // at once.
            if (state.Transfer.NextPage == state.Transfer.Begin.PageCount)
                CompleteTransfer(state);
        }

        /// <summary>
        /// Grows the buffer by doubling, at least to needed and never past the announced size: with
        /// 120000 announced bytes and 49152-byte pages the length goes 0, 49152, 98304, then 120000
        /// instead of 196608. A complete transfer therefore ends with a buffer exactly as long as
        /// its data.
        /// </summary>
        private static void EnsureCompressedCapacity(ClientTransfer transfer, int needed)
        {
            var buffer = transfer.Compressed;
            if (buffer.Length >= needed)
                return;
            var length = buffer.Length * 2;
            if (length < needed)
                length = needed;
            if (length > transfer.Begin.CompressedBytes)
                length = transfer.Begin.CompressedBytes;
            Array.Resize(ref buffer, length);
            transfer.Compressed = buffer;
        }

        private void CompleteTransfer(AuthorityClientZone state)
        {
            var transfer = state.Transfer;
            var begin = transfer.Begin;
            // A transfer whose final page leaves the byte count short of the announced size fails
            // here.
            if (transfer.NextPage != begin.PageCount ||
                transfer.ReceivedBytes != begin.CompressedBytes)
            {
                FailTransfer(state);
                return;
            }
            if (!BoundedGzip.TryDecompressExact(
                    transfer.Compressed,
                    begin.RawBytes,
                    out var raw))
            {
                FailTransfer(state);
                return;
            }
            // The raw length is checked again after decompression, and the decoded snapshot must
            // match the digest announced in Begin.
            if (raw.Length != begin.RawBytes ||
                !AuthorityFullSnapshotCodec.TryRead(raw, begin.Digest, out var snapshot))
            {
                FailTransfer(state);
                return;
            }
            // The application sees the snapshot before any zone state changes, so a rejection or
            // exception leaves the previous snapshot, generation and revision in place while the
            // zone returns to Initializing.
            if (!TryApply(
                    begin.Zone,
                    begin.SubscriptionId,
                    begin.Generation,
                    begin.Revision,
                    snapshot))
            {
                FailTransfer(state);
                return;
            }

            state.Snapshot = snapshot;
            state.Generation = begin.Generation;
            state.Revision = begin.Revision;
            state.Transfer = null;
            state.Phase = AuthorityClientZonePhase.Ready;
            state.ServerConfirmedUninitialized = false;
            // The acknowledgement is queued only after a successful apply; the server promotes the
            // subscription to Ready when it receives it.
            _outbound.Enqueue(
                new ZoneSnapshotAckMessage(
                    begin.SubscriptionId,
                    begin.TransferId,
                    begin.Zone));
        }

        private void ReceiveDelta(ZoneDeltaMessage message)
        {
            if (!TryMatch(message.Zone, message.SubscriptionId, out var state))
                return;
            // A delta is accepted only in the Ready phase and only when its generation, base
            // revision and base digest equal what this zone holds; anything else resets the zone
            // and requests a full snapshot.
            if (state.Phase != AuthorityClientZonePhase.Ready ||
                state.Snapshot == null ||
                !state.Generation.Equals(message.Generation) ||
                state.Revision != message.BaseRevision ||
                !state.Snapshot.Digest.Equals(message.BaseDigest))
            {
                FailTransfer(state);
                return;
            }
            var patchBytes = message.FieldPatch;
            if (!VoxelSnapshotPatch.TryRead(
                    patchBytes,
                    patchBytes.Length,
                    state.Snapshot.Field,
                    out var patch) ||
                !patch.TryApply(state.Snapshot.Field, out var targetField))
            {
                FailTransfer(state);
                return;
            }
            var targetSnapshot = new AuthorityFullSnapshot(
                state.Snapshot.Baseline.WithFloor(targetField.Floor),
                targetField);
            // A digest mismatch re-requests a full snapshot instead of guessing.
            if (!targetSnapshot.Digest.Equals(message.TargetDigest) ||
                !TryApplyDelta(
                    message.Zone,
                    message.SubscriptionId,
                    message.Generation,
                    message.TargetRevision,
                    targetSnapshot,
                    patch))
            {
                FailTransfer(state);
                return;
            }
            // Generation stays the same; snapshot and revision advance only after the application
            // accepted the delta.
            state.Snapshot = targetSnapshot;
            state.Revision = message.TargetRevision;
        }

        /// <summary>
        /// Common reset path: drops any transfer, returns to Initializing, clears the uninitialized
        /// flag and queues at most one snapshot request. Snapshot, Generation and Revision keep
        /// their last accepted values.
        /// </summary>
        private void FailTransfer(AuthorityClientZone state)
        {
            state.Transfer = null;
            state.Phase = AuthorityClientZonePhase.Initializing;
            state.ServerConfirmedUninitialized = false;
            RequestSnapshot(state);
        }

        /// <summary>
        /// With no application configured every snapshot is accepted; an exception thrown by the
        /// application counts as a rejection.
        /// </summary>
        private bool TryApply(
            ZoneKey zone,
            ulong subscriptionId,
            AuthorityGeneration generation,
            ulong revision,
            AuthorityFullSnapshot snapshot)
        {
            if (_application == null)
                return true;
            try
            {
                return _application.TryApply(zone, subscriptionId, generation, revision, snapshot);
            }
            catch
            {
                return false;
            }
        }

        private bool TryApplyDelta(
            ZoneKey zone,
            ulong subscriptionId,
            AuthorityGeneration generation,
            ulong revision,
            AuthorityFullSnapshot snapshot,
            VoxelSnapshotPatch patch)
        {
            // An application without delta support gets the patched full snapshot through TryApply
            // instead.
            var application = _application as IAuthorityClientDeltaApplication;
            if (application == null)
                return TryApply(zone, subscriptionId, generation, revision, snapshot);
            try
            {
                return application.TryApplyDelta(
                    zone,
                    subscriptionId,
                    generation,
                    revision,
                    snapshot,
                    patch);
            }
            catch
            {
                return false;
            }
        }

        private void RequestSnapshot(AuthorityClientZone state)
        {
            if (state.SnapshotRequested)
                return;
            state.SnapshotRequested = true;
            _outbound.Enqueue(new ZoneSubscriptionMessage(
                AuthorityMessageKind.RequestSnapshot,
                state.SubscriptionId,
                state.Zone));
        }

        private bool TryMatch(ZoneKey zone, ulong subscriptionId, out AuthorityClientZone state)
        {
            // Both zone and subscription id must match, so messages for a replaced or removed
            // subscription are ignored.
            return _zones.TryGetValue(zone, out state) && state.SubscriptionId == subscriptionId;
        }

        private AuthorityClientZone FindTransfer(ulong subscriptionId, ulong transferId)
        {
            // Linear scan over the subscribed zones; a zone with no transfer, or with another
            // transfer id, never matches.
            foreach (var state in _zones.Values)
            {
                if (state.SubscriptionId == subscriptionId &&
                    state.Transfer != null &&
                    state.Transfer.Begin.TransferId == transferId)
                {
                    return state;
                }
            }
            return null;
        }

        private ulong NextSubscriptionId() => _nextSubscriptionId++;
    }
}
