/*
 * Serves zone state to connected peers. Each peer holds one subscription per zone and an ordered
 * outbound queue in which control items such as statuses and operation results go ahead of zone
 * data. A subscription moves from status reports to a compressed, paged snapshot transfer and
 * becomes Ready once the client acknowledges it. From then on it follows the source through
 * deltas, or falls back to a fresh snapshot after a backoff when a delta cannot be sent. Receive
 * handles client messages, Tick paces pages round-robin under byte budgets, the Notify methods
 * react to source changes, and DrainOutbound releases encoded bytes.
 */
using System;
using System.Collections.Generic;

namespace Ralderix.Core
{
    public sealed class AuthorityServerTransport
    {
        /// <summary>
        /// Application marks zone data (snapshot begin, pages, deltas), which
        /// RemoveQueuedApplication purges per zone; other items are control messages queued ahead
        /// of it. EncodedPayload is encoded once at enqueue time so DrainOutbound can measure it.
        /// </summary>
        private sealed class OutboundItem
        {
            internal AuthorityMessage Message;
            internal ZoneKey Zone;
            internal byte[] EncodedPayload;
            internal bool Application;
        }

        /// <summary>
        /// Holds the whole compressed snapshot until the client acknowledges it; NextPage counts
        /// pages queued, not pages confirmed.
        /// </summary>
        private sealed class Transfer
        {
            internal AuthorityTransportSource Source;
            internal ulong Id;
            internal byte[] Compressed;
            internal int RawBytes;
            internal int PageCount;
            internal int NextPage;
            internal long LastProgress;
        }

        /// <summary>
        /// Ready means the client acknowledged a snapshot; the Cursor fields then describe the
        /// state the client will hold once all queued deltas arrive. RestartNotBefore delays the
        /// next snapshot attempt, and ReportedStatus with ReportedReason keep the same status from
        /// being sent twice.
        /// </summary>
        private sealed class Subscription
        {
            internal ulong Id;
            internal ZoneKey Zone;
            internal bool Ready;
            internal ulong CursorRevision;
            internal AuthorityGeneration CursorGeneration;
            internal VoxelSnapshotDigest CursorDigest;
            internal Transfer Transfer;
            internal long RestartNotBefore;
            internal AuthorityMessageKind? ReportedStatus;
            internal string ReportedReason;
        }

        /// <summary>
        /// LastRequestId and LastResult let a repeated request be answered from cache.
        /// QueuedResults counts operation results still in Outbound. SubscriptionHighWater keeps
        /// the highest subscription id seen per zone and survives an unsubscribe, so an older
        /// subscribe arriving late is ignored.
        /// </summary>
        private sealed class Peer
        {
            internal long Id;
            internal ulong LastRequestId;
            internal OperationResultMessage LastResult;
            internal int QueuedResults;
            internal readonly Dictionary<ZoneKey, Subscription> Subscriptions = new Dictionary<ZoneKey, Subscription>();
            internal readonly LinkedList<OutboundItem> Outbound = new LinkedList<OutboundItem>();
            internal readonly Dictionary<ZoneKey, ulong> SubscriptionHighWater =
                new Dictionary<ZoneKey, ulong>();
        }

        private const int MaxQueuedOperationResults = 32;
        /// <summary>
        /// A request id may jump at most this far past the last handled one.
        /// </summary>
        private const ulong MaxRequestIdAdvance = 1024;
        /// <summary>
        /// Snapshot page size; 120000 compressed bytes make 3 pages of 49152, 49152 and 21696
        /// bytes.
        /// </summary>
        private const int SnapshotPageBytes = 49152;
        private const int MaxPayloadBytes = 1048576;
        /// <summary>
        /// Upper bound on a delta's field patch before any message is built; DirectDeltaBytes
        /// bounds its encoded size afterwards.
        /// </summary>
        private const int MaxDeltaPayloadBytes = 524288;

        private readonly IAuthorityTransportSource _source;
        /// <summary>
        /// Not readonly: SetOperationHandler can replace it at any time, and while it is null every
        /// request is refused.
        /// </summary>
        private IAuthorityOperationHandler _operations;
        private readonly AuthorityTransportOptions _options;
        private readonly Dictionary<long, Peer> _peers = new Dictionary<long, Peer>();
        /// <summary>
        /// Scratch collections are reused across calls and cleared in finally blocks, so they hold
        /// no references between calls.
        /// </summary>
        private readonly List<Peer> _peerScratch = new List<Peer>();
        private readonly List<Subscription> _subscriptionScratch = new List<Subscription>();
        private readonly HashSet<ZoneKey> _pendingZoneScratch = new HashSet<ZoneKey>();
        private readonly List<ZoneKey> _pendingZoneOrderScratch = new List<ZoneKey>();
        /// <summary>
        /// Position in the peer snapshot where the next Tick starts, rotating which peer gets the
        /// budget first.
        /// </summary>
        private int _peerCursor;
        private ulong _nextTransferId = 1;
        /// <summary>
        /// Sum of the compressed lengths of all live transfers, added when a transfer starts and
        /// subtracted when it is cancelled or acknowledged.
        /// </summary>
        public int TransferBytes { get; private set; }

        public bool HasQueuedOutbound(long peerId)
        {
            return _peers.TryGetValue(peerId, out Peer peer) && peer.Outbound.Count != 0;
        }

        public void SetOperationHandler(IAuthorityOperationHandler operations)
        {
            _operations = operations;
        }

        public AuthorityServerTransport(
            IAuthorityTransportSource source,
            IAuthorityOperationHandler operations = null,
            AuthorityTransportOptions options = null)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            _operations = operations;
            // These products equal the client transport's default values.
            _options = options ?? new AuthorityTransportOptions(
                128 * 1024,
                1024 * 1024,
                8 * 1024 * 1024,
                32 * 1024,
                15000L,
                250L);
        }

        public bool AddPeer(long peerId)
        {
            // Zero is never accepted as a peer id; a duplicate returns false and leaves the
            // existing peer untouched.
            if (peerId == 0 || _peers.ContainsKey(peerId)) return false;
            _peers.Add(peerId, new Peer { Id = peerId });
            return true;
        }

        public bool RemovePeer(long peerId)
        {
            if (!_peers.TryGetValue(peerId, out Peer peer)) return false;
            // Transfers are cancelled first so their bytes leave TransferBytes; queued messages
            // are discarded along with the peer.
            foreach (Subscription subscription in peer.Subscriptions.Values) CancelTransfer(subscription);
            _peers.Remove(peerId);
            return true;
        }

        public bool Receive(long peerId, AuthorityMessage message, long nowMilliseconds)
        {
            if (!_peers.TryGetValue(peerId, out Peer peer) || message == null) return false;
            // Subscription messages are routed by Kind; one with any other kind, like an unknown
            // message type, returns false.
            switch (message)
            {
                case ZoneSubscriptionMessage subscribe when subscribe.Kind == AuthorityMessageKind.SubscribeZone:
                    Subscribe(peer, subscribe, nowMilliseconds);
                    return true;
                case ZoneSubscriptionMessage unsubscribe when unsubscribe.Kind == AuthorityMessageKind.UnsubscribeZone:
                    Unsubscribe(peer, unsubscribe);
                    return true;
                case ZoneSubscriptionMessage request when request.Kind == AuthorityMessageKind.RequestSnapshot:
                    RequestSnapshot(peer, request, nowMilliseconds);
                    return true;
                case ZoneSnapshotAckMessage acknowledgement:
                    Acknowledge(peer, acknowledgement, nowMilliseconds);
                    return true;
                case SubmitOperationMessage submitted:
                    HandleOperation(peer, peerId, submitted);
                    return true;
                default:
                    return false;
            }
        }

        public void Tick(long nowMilliseconds, Func<long, bool> canQueue = null)
        {
            if (!HasTickWork(nowMilliseconds)) return;
            int tickBudget = _options.ProcessTickBytes;
            _peerScratch.Clear();
            foreach (Peer candidate in _peers.Values) _peerScratch.Add(candidate);
            try
            {
                // HasTickWork returned true, so at least one peer exists and the modulo never
                // divides by zero.
                int start = _peerCursor % _peerScratch.Count;
                for (int visited = 0; visited < _peerScratch.Count; visited++)
                {
                    int index = (start + visited) % _peerScratch.Count;
                    Peer peer = _peerScratch[index];
                    // A peer refused by canQueue gets neither restarts nor pages this tick.
                    if (canQueue != null && !canQueue(peer.Id)) continue;
                    // Each peer may use at most PerPeerTickBytes and never more than what remains
                    // of the shared tick budget.
                    int peerBudget = Math.Min(_options.PerPeerTickBytes, tickBudget);

                    // Iterate over a scratch copy of the subscriptions so that callbacks
                    // reached from here may change the live collections without
                    // invalidating an enumerator mid-Tick.
                    _subscriptionScratch.Clear();
                    foreach (Subscription candidate in peer.Subscriptions.Values) _subscriptionScratch.Add(candidate);

                    foreach (Subscription subscription in _subscriptionScratch)
                    {
                        Transfer transfer = subscription.Transfer;
                        if (transfer == null)
                        {
                            // A subscription without a transfer needs a restart only once its
                            // backoff has passed; Ready ones are left alone.
                            if (!subscription.Ready
                                && nowMilliseconds >= subscription.RestartNotBefore)
                            {
                                StartSnapshotOrReportStatus(peer, subscription, nowMilliseconds);
                                // Apply the restart backoff when the attempt left the
                                // subscription without a transfer.
                                if (IsCurrent(peer, subscription) && !subscription.Ready
                                    && subscription.Transfer == null)
                                    subscription.RestartNotBefore = Math.Max(
                                        subscription.RestartNotBefore,
                                        nowMilliseconds + _options.RestartBackoffMilliseconds);
                            }
                            continue;
                        }
                        // A stalled transfer is cancelled only when none of its zone data is still
                        // waiting in the queue; while pages sit undrained, the timeout does not
                        // fire.
                        if (nowMilliseconds - transfer.LastProgress
                                >= _options.TransferTimeoutMilliseconds
                            && !HasQueuedApplication(peer, subscription.Zone))
                        {
                            CancelTransfer(subscription);
                            RemoveQueuedApplication(peer, subscription.Zone);
                            subscription.RestartNotBefore =
                                nowMilliseconds + _options.RestartBackoffMilliseconds;
                            continue;
                        }
                        // Pages go out whole: a page whose length plus 30 exceeds either remaining
                        // budget waits for a later tick. A failed enqueue also stops the loop
                        // without advancing NextPage, so that page is retried.
                        while (transfer.NextPage < transfer.PageCount && peerBudget > 0 && tickBudget > 0)
                        {
                            int offset = transfer.NextPage * SnapshotPageBytes;
                            // The last page is shorter; with 120000 bytes, page 2 starts at offset
                            // 98304 and holds 21696 bytes.
                            int pageLength = Math.Min(
                                SnapshotPageBytes,
                                transfer.Compressed.Length - offset);
                            int encodedLength = pageLength + 30;
                            if (encodedLength > peerBudget || encodedLength > tickBudget) break;
                            // Each page is copied into its own array before being handed to the
                            // message.
                            var page = new byte[pageLength];
                            Buffer.BlockCopy(transfer.Compressed, offset, page, 0, pageLength);
                            if (!TryEnqueue(
                                    peer,
                                    subscription.Zone,
                                    new ZoneSnapshotPageMessage(
                                        subscription.Id,
                                        transfer.Id,
                                        transfer.NextPage,
                                        page,
                                        takeOwnership: true),
                                    application: true))
                            {
                                break;
                            }
                            transfer.NextPage++;
                            transfer.LastProgress = nowMilliseconds;
                            peerBudget -= encodedLength;
                            tickBudget -= encodedLength;
                        }
                        // Budget spent: the next Tick starts with the following peer, and the rest
                        // of this peer's subscriptions wait.
                        if (tickBudget <= 0)
                        {
                            _peerCursor = (index + 1) % _peerScratch.Count;
                            return;
                        }
                    }
                }
                // After a full pass the start moves on by one peer, so no peer stays first.
                _peerCursor = (start + 1) % _peerScratch.Count;
            }
            finally
            {
                _subscriptionScratch.Clear();
                _peerScratch.Clear();
            }
        }

        /// <summary>
        /// True when any subscription has a live transfer, or is not Ready and past its backoff;
        /// Tick returns at once otherwise.
        /// </summary>
        public bool HasTickWork(long nowMilliseconds)
        {
            foreach (Peer peer in _peers.Values)
            {
                foreach (Subscription subscription in peer.Subscriptions.Values)
                {
                    if (subscription.Transfer != null || (!subscription.Ready
                        && nowMilliseconds >= subscription.RestartNotBefore)) return true;
                }
            }
            return false;
        }

        // Resolves restart attempts waiting on an authority source that is not
        // ready yet. `resolve` returns true when it initialized the zone; false
        // defers the attempt with restart backoff, so no peer spins on the same
        // zone every tick. Zones are visited in sorted order, so which zone is
        // resolved first does not depend on peer registration order.
        public int ResolvePendingZones(long nowMilliseconds, Func<ZoneKey, bool> resolve)
        {
            if (resolve == null) throw new ArgumentNullException(nameof(resolve));
            _pendingZoneScratch.Clear();
            _pendingZoneOrderScratch.Clear();
            foreach (Peer peer in _peers.Values)
            {
                foreach (Subscription subscription in peer.Subscriptions.Values)
                {
                    // Each zone enters the list once, however many peers wait on it.
                    if (!subscription.Ready && subscription.Transfer == null
                        && nowMilliseconds >= subscription.RestartNotBefore
                        && _pendingZoneScratch.Add(subscription.Zone))
                        _pendingZoneOrderScratch.Add(subscription.Zone);
                }
            }
            _pendingZoneOrderScratch.Sort();
            int initialized = 0;
            try
            {
                foreach (ZoneKey zone in _pendingZoneOrderScratch)
                {
                    // Only zones whose source still reports NotReady are passed to resolve; other
                    // statuses are left to Tick, and an exception from resolve propagates after
                    // the scratch collections are cleared.
                    if (_source.TryGetCurrent(zone, out var _, out var _) == AuthorityTransportZoneStatus.NotReady)
                    {
                        if (resolve(zone))
                            initialized++;
                        else
                            DeferPendingZone(zone, nowMilliseconds);
                    }
                }
                return initialized;
            }
            finally
            {
                _pendingZoneOrderScratch.Clear();
                _pendingZoneScratch.Clear();
            }
        }

        // Pushes every waiting subscriber of a still-unresolved zone past the
        // restart backoff. ResolvePendingZones calls it on a deferred attempt.
        private void DeferPendingZone(ZoneKey zone, long nowMilliseconds)
        {
            // With now at long.MaxValue minus 10 and a backoff of 100, deferUntil becomes
            // long.MaxValue.
            long backoff = _options.RestartBackoffMilliseconds;
            // Saturating, so nowMilliseconds + backoff cannot overflow.
            long deferUntil = nowMilliseconds > long.MaxValue - backoff
                ? long.MaxValue
                : nowMilliseconds + backoff;
            foreach (Peer peer in _peers.Values)
            {
                // The deadline only moves later, and only for subscriptions still waiting without
                // a transfer.
                if (peer.Subscriptions.TryGetValue(zone, out Subscription subscription)
                    && !subscription.Ready && subscription.Transfer == null
                    && subscription.RestartNotBefore < deferUntil)
                    subscription.RestartNotBefore = deferUntil;
            }
        }

        /// <summary>
        /// Removes items strictly in queue order until the next one would exceed maxBytes; nothing
        /// behind it is pulled forward. With maxBytes 1000 and items of 600 and 500 bytes, only the
        /// first is drained, and an item larger than maxBytes blocks the queue until a larger limit
        /// is passed.
        /// </summary>
        public IReadOnlyList<AuthorityOutbound> DrainOutbound(long peerId, int maxBytes)
        {
            var drained = new List<AuthorityOutbound>();
            if (!_peers.TryGetValue(peerId, out Peer peer) || maxBytes < 1) return drained;
            int used = 0;
            while (peer.Outbound.First != null)
            {
                OutboundItem item = peer.Outbound.First.Value;
                if (used + item.EncodedPayload.Length > maxBytes) break;
                peer.Outbound.RemoveFirst();
                used += item.EncodedPayload.Length;
                // Keeps QueuedResults in step with the results still queued, which frees room for
                // new ones.
                if (item.Message is OperationResultMessage) peer.QueuedResults--;
                drained.Add(new AuthorityOutbound(peerId, item.Message, item.EncodedPayload));
            }
            return drained;
        }

        public void NotifyTransition(ZoneKey zone, AuthorityZoneTransition transition, long nowMilliseconds)
        {
            if (transition == null) throw new ArgumentNullException(nameof(transition));
            // Iterates a copy of the peers, and IsPeerCurrent skips any peer removed while earlier
            // peers were handled.
            foreach (Peer peer in new List<Peer>(_peers.Values))
            {
                if (!IsPeerCurrent(peer) || !peer.Subscriptions.TryGetValue(zone, out Subscription subscription)
                    || !subscription.Ready) continue;
                // Only Ready subscriptions receive deltas; when a delta cannot be queued, the
                // subscription falls back to a fresh snapshot.
                if (!TryQueueTransition(peer, subscription, transition) && IsCurrent(peer, subscription))
                    CollapseToSnapshot(peer, subscription, nowMilliseconds);
            }
        }

        public void NotifyInitialized(ZoneKey zone, long nowMilliseconds)
        {
            foreach (Peer peer in new List<Peer>(_peers.Values))
            {
                if (!IsPeerCurrent(peer) || !peer.Subscriptions.TryGetValue(zone, out Subscription subscription)
                    || subscription.Ready || subscription.Transfer != null)
                    continue;

                // Clearing the backoff lets the snapshot start at once instead of waiting out an
                // earlier deferral.
                subscription.RestartNotBefore = nowMilliseconds;
                TryStartSnapshot(peer, subscription, nowMilliseconds);
            }
        }

        public void NotifySourceUnavailable(ZoneKey zone, long nowMilliseconds)
        {
            foreach (Peer peer in new List<Peer>(_peers.Values))
            {
                if (!IsPeerCurrent(peer) || !peer.Subscriptions.TryGetValue(zone, out Subscription subscription))
                    continue;
                // Every subscriber of the zone, Ready or not, loses its transfer and queued zone
                // data and then gets a status report, or a new snapshot if the source is ready
                // again.
                CancelTransfer(subscription);
                RemoveQueuedApplication(peer, zone);
                subscription.Ready = false;
                subscription.RestartNotBefore = nowMilliseconds;
                StartSnapshotOrReportStatus(peer, subscription, nowMilliseconds);
            }
        }

        // Starts a snapshot when the source is ready; otherwise reports the
        // source status (uninitialized, blocked or not ready) once per
        // distinct status and reason, so a subscriber is never left waiting
        // on a reply that does not exist.
        private void StartSnapshotOrReportStatus(
            Peer peer,
            Subscription subscription,
            long now)
        {
            AuthorityTransportZoneStatus status = _source.TryGetCurrent(
                subscription.Zone,
                out var _,
                out var reason);
            // Rechecked after the source call, which runs code outside this class.
            if (!IsCurrent(peer, subscription) || subscription.Ready || subscription.Transfer != null)
                return;
            if (status == AuthorityTransportZoneStatus.Ready)
            {
                TryStartSnapshot(peer, subscription, now);
                return;
            }
            // Any status other than Ready, Uninitialized or Blocked is reported as
            // AuthorityNotReady.
            AuthorityMessageKind responseKind = status == AuthorityTransportZoneStatus.Uninitialized
                ? AuthorityMessageKind.ZoneUninitialized
                : status == AuthorityTransportZoneStatus.Blocked
                    ? AuthorityMessageKind.ZoneBlocked
                    : AuthorityMessageKind.AuthorityNotReady;
            if (subscription.ReportedStatus == responseKind
                && subscription.ReportedReason == reason)
                return;
            // If the status cannot be queued, nothing is recorded, so the next attempt tries
            // again.
            if (!TryEnqueue(
                    peer,
                    subscription.Zone,
                    new ZoneStatusMessage(
                        responseKind,
                        subscription.Id,
                        subscription.Zone,
                        reason),
                    application: false))
                return;
            subscription.ReportedStatus = responseKind;
            subscription.ReportedReason = reason;
        }

        private void Subscribe(Peer peer, ZoneSubscriptionMessage message, long now)
        {
            // Subscription ids must rise per zone: with a high-water of 5, ids 5 and 4 are ignored
            // while 6 replaces the current subscription.
            if (peer.SubscriptionHighWater.TryGetValue(message.Zone, out ulong subscriptionHighWater)
                && message.SubscriptionId <= subscriptionHighWater) return;
            peer.SubscriptionHighWater[message.Zone] = message.SubscriptionId;
            if (peer.Subscriptions.TryGetValue(message.Zone, out Subscription previous))
            {
                // The replaced subscription's transfer bytes are released and its queued zone data
                // purged; queued control messages stay.
                CancelTransfer(previous);
                RemoveQueuedApplication(peer, message.Zone);
            }
            // The new subscription starts not Ready with no backoff and is offered a snapshot or a
            // status right away.
            var subscription = new Subscription { Id = message.SubscriptionId, Zone = message.Zone };
            peer.Subscriptions[message.Zone] = subscription;
            StartSnapshotOrReportStatus(peer, subscription, now);
        }

        private void Unsubscribe(Peer peer, ZoneSubscriptionMessage message)
        {
            // Only the current id unsubscribes; the zone's high-water stays, so the same id cannot
            // subscribe again.
            if (!peer.Subscriptions.TryGetValue(message.Zone, out Subscription subscription)
                || subscription.Id != message.SubscriptionId) return;
            CancelTransfer(subscription);
            peer.Subscriptions.Remove(message.Zone);
            RemoveQueuedApplication(peer, message.Zone);
        }

        private void RequestSnapshot(Peer peer, ZoneSubscriptionMessage message, long now)
        {
            if (!peer.Subscriptions.TryGetValue(message.Zone, out Subscription subscription)
                || subscription.Id != message.SubscriptionId) return;
            // The client asked for a snapshot: any transfer and queued zone data are dropped,
            // Ready is cleared, and a snapshot follows after the backoff.
            CollapseToSnapshot(peer, subscription, now);
        }

        private void Acknowledge(Peer peer, ZoneSnapshotAckMessage message, long now)
        {
            if (!peer.Subscriptions.TryGetValue(message.Zone, out Subscription subscription)
                || subscription.Id != message.SubscriptionId || subscription.Transfer == null) return;
            Transfer transfer = subscription.Transfer;
            // An ack for an earlier transfer must not promote or cancel the
            // current one.
            if (message.TransferId < transfer.Id) return;
            if (transfer.Id != message.TransferId || transfer.NextPage != transfer.PageCount)
            {
                // An ack for an unsent transfer, or before all pages were queued,
                // invalidates the stream and restarts it after the backoff.
                CancelTransfer(subscription);
                RemoveQueuedApplication(peer, subscription.Zone);
                subscription.RestartNotBefore = now + _options.RestartBackoffMilliseconds;
                return;
            }
            // Promotion: the transfer's bytes are released and the cursor takes the acknowledged
            // source's generation, revision and digest.
            TransferBytes -= transfer.Compressed.Length;
            subscription.Transfer = null;
            subscription.Ready = true;
            subscription.CursorGeneration = transfer.Source.Generation;
            subscription.CursorRevision = transfer.Source.Revision;
            subscription.CursorDigest = transfer.Source.Digest;

            // The acknowledged source may already be stale. Re-read the current
            // source and follow the transition, snapshot-collapse, or status path
            // used for a missed notification.
            AuthorityGeneration cursorGeneration = subscription.CursorGeneration;
            ulong cursorRevision = subscription.CursorRevision;
            VoxelSnapshotDigest cursorDigest = subscription.CursorDigest;
            AuthorityTransportZoneStatus status = _source.TryGetCurrent(
                subscription.Zone,
                out AuthorityTransportSource current,
                out var reason);
            // The source call runs code outside this class, so the subscription and its fresh
            // cursor are checked again before acting on the status.
            if (!IsCurrent(peer, subscription) || !subscription.Ready || subscription.Transfer != null
                || !cursorGeneration.Equals(subscription.CursorGeneration)
                || cursorRevision != subscription.CursorRevision
                || !cursorDigest.Equals(subscription.CursorDigest))
                return;
            if (status != AuthorityTransportZoneStatus.Ready)
            {
                // Not Ready again; Tick later reports the status or restarts the snapshot.
                subscription.Ready = false;
                return;
            }
            if (!current.Generation.Equals(subscription.CursorGeneration))
            {
                CollapseToSnapshot(peer, subscription, now);
                return;
            }
            if (current.Revision == subscription.CursorRevision
                && current.Digest.Equals(subscription.CursorDigest)) return;
            // A delta from the acknowledged source to the current one is tried first; any failure
            // falls back to a new snapshot.
            if (!TryCreateTransition(transfer.Source, current, out AuthorityZoneTransition transition)
                || !TryQueueTransition(peer, subscription, transition))
            {
                if (IsCurrent(peer, subscription))
                    CollapseToSnapshot(peer, subscription, now);
            }
        }

        private void HandleOperation(Peer peer, long peerId, SubmitOperationMessage operation)
        {
            // A repeat of the last handled request gets its cached result again without calling
            // the handler.
            if (operation.RequestId == peer.LastRequestId && peer.LastResult != null)
            {
                TryEnqueueOperationResult(peer, peer.LastResult);
                return;
            }
            // Older ids are answered AlreadyProcessed without being handled or recorded.
            if (operation.RequestId < peer.LastRequestId)
            {
                TryEnqueueOperationResult(peer, new OperationResultMessage(
                    operation.RequestId,
                    OperationOverallStatus.AlreadyProcessed,
                    Array.Empty<ZoneOperationResult>()));
                return;
            }
            // The unsigned subtraction cannot wrap, because a smaller id already returned above.
            // With LastRequestId 10, id 1034 is handled but 1035 is refused and not recorded.
            if (operation.RequestId - peer.LastRequestId > MaxRequestIdAdvance)
            {
                TryEnqueueOperationResult(peer, new OperationResultMessage(
                    operation.RequestId,
                    OperationOverallStatus.Refused,
                    Array.Empty<ZoneOperationResult>()));
                return;
            }
            // A full result queue drops the request without a reply and records nothing, so a
            // later resend with the same id is handled anew.
            if (peer.QueuedResults >= MaxQueuedOperationResults) return;

            OperationResultMessage result;
            try
            {
                result = _operations?.Handle(peerId, operation) ?? new OperationResultMessage(
                    operation.RequestId,
                    OperationOverallStatus.Refused,
                    Array.Empty<ZoneOperationResult>());
                if (result.RequestId != operation.RequestId)
                {
                    // A result for a different request id must not be cached or
                    // sent under the request id that is actually being handled.
                    result = new OperationResultMessage(
                        operation.RequestId,
                        OperationOverallStatus.Refused,
                        Array.Empty<ZoneOperationResult>());
                }
            }
            catch
            {
                // A failing operation handler must not terminate the server tick
                // or leave its request without a response.
                result = new OperationResultMessage(
                    operation.RequestId,
                    OperationOverallStatus.Refused,
                    Array.Empty<ZoneOperationResult>());
            }

            // Recorded before queuing, so even if the result does not fit now, a resend of this id
            // returns it from cache.
            peer.LastRequestId = operation.RequestId;
            peer.LastResult = result;
            TryEnqueueOperationResult(peer, result);
        }

        private bool TryEnqueueOperationResult(Peer peer, OperationResultMessage result)
        {
            // Results carry the default zone; the cap keeps at most 32 operation results queued
            // per peer.
            return peer.QueuedResults < MaxQueuedOperationResults
                && TryEnqueue(peer, default, result, application: false);
        }

        private bool TryStartSnapshot(Peer peer, Subscription subscription, long now)
        {
            // Requires a current, not Ready subscription with no transfer and its backoff passed;
            // this is checked again after the source call.
            if (!CanStartSnapshot(peer, subscription, now)) return false;
            // Retry backoff keeps an exhausted transfer allowance from
            // rebuilding snapshots every tick.
            if (TransferBytes >= _options.MaxTransferBytes)
            {
                subscription.RestartNotBefore = now + _options.RestartBackoffMilliseconds;
                return false;
            }

            AuthorityTransportZoneStatus status = _source.TryGetCurrent(
                subscription.Zone,
                out AuthorityTransportSource source,
                out var _);
            if (!CanStartSnapshot(peer, subscription, now)) return false;
            // A failed encoding, a failed bounded compression, or a transfer that would push
            // TransferBytes past MaxTransferBytes all back off and retry later.
            if (status != AuthorityTransportZoneStatus.Ready
                || !AuthorityFullSnapshotCodec.TryWrite(
                    source.Baseline,
                    source.Field,
                    out byte[] raw)
                || !BoundedGzip.TryCompress(raw, _options.MaxTransferBytes, out byte[] compressed)
                || TransferBytes + compressed.Length > _options.MaxTransferBytes)
            {
                subscription.RestartNotBefore = now + _options.RestartBackoffMilliseconds;
                return false;
            }
            // Ceiling division: 120000 bytes give (120000 + 49151) / 49152 = 3 pages.
            int pageCount = (compressed.Length + SnapshotPageBytes - 1)
                / SnapshotPageBytes;
            // Transfer ids come from one counter for all peers, so each new Begin for a
            // subscription carries a larger id, as the client's high-water check requires.
            var transfer = new Transfer
            {
                Source = source,
                Id = NextTransferId(),
                Compressed = compressed,
                RawBytes = raw.Length,
                PageCount = pageCount,
                LastProgress = now
            };
            var begin = new ZoneSnapshotBeginMessage(
                subscription.Id,
                transfer.Id,
                subscription.Zone,
                source.Generation,
                source.Revision,
                source.Digest,
                raw.Length,
                compressed.Length,
                pageCount);
            // The Begin is queued before any state changes, so a failed enqueue holds no bytes and
            // only sets the backoff.
            if (!TryEnqueue(peer, subscription.Zone, begin, application: true))
            {
                subscription.RestartNotBefore = now + _options.RestartBackoffMilliseconds;
                return false;
            }
            subscription.Ready = false;
            subscription.Transfer = transfer;
            // Clearing the reported status means any later status is sent again, even if it
            // repeats the earlier one.
            subscription.ReportedStatus = null;
            subscription.ReportedReason = null;
            TransferBytes += compressed.Length;
            return true;
        }

        /// <summary>
        /// Identity check: a subscription replaced by a re-subscribe, or one belonging to a removed
        /// peer, is no longer current.
        /// </summary>
        private bool IsCurrent(Peer peer, Subscription subscription)
        {
            return IsPeerCurrent(peer)
                && peer.Subscriptions.TryGetValue(subscription.Zone, out Subscription current)
                && ReferenceEquals(subscription, current);
        }

        private bool IsPeerCurrent(Peer peer)
        {
            return _peers.TryGetValue(peer.Id, out Peer live) && ReferenceEquals(peer, live);
        }

        private bool CanStartSnapshot(Peer peer, Subscription subscription, long now)
        {
            return IsCurrent(peer, subscription)
                && !subscription.Ready
                && subscription.Transfer == null
                && now >= subscription.RestartNotBefore;
        }

        private bool TryQueueTransition(
            Peer peer,
            Subscription subscription,
            AuthorityZoneTransition transition)
        {
            // Checked again after the source call; the source must sit exactly at the transition's
            // target under the cursor's generation.
            if (!CanQueueTransition(peer, subscription, transition)) return false;
            // Reject an oversized patch before reading live source state or
            // constructing the wire message.
            if (transition.FieldPatch.EncodedLength > MaxDeltaPayloadBytes)
                return false;
            AuthorityTransportZoneStatus status = _source.TryGetCurrent(
                subscription.Zone,
                out AuthorityTransportSource source,
                out var _);
            if (!CanQueueTransition(peer, subscription, transition)
                || status != AuthorityTransportZoneStatus.Ready)
                return false;
            // A source that moved past the target or changed generation turns the delta down, and
            // the caller falls back to a snapshot.
            if (!source.Zone.Equals(subscription.Zone)
                || !source.Generation.Equals(subscription.CursorGeneration)
                || source.Revision != transition.TargetRevision
                || !source.Digest.Equals(transition.TargetDigest))
                return false;
            ZoneDeltaMessage message;
            try
            {
                message = new ZoneDeltaMessage(
                    subscription.Id,
                    subscription.Zone,
                    source.Generation,
                    transition.BaseRevision,
                    transition.TargetRevision,
                    transition.BaseDigest,
                    transition.TargetDigest,
                    transition.FieldPatch.ToArray(),
                    true);
            }
            catch (ArgumentException)
            {
                // A message that the constructor rejects counts as a failed delta.
                return false;
            }
            // The encoded delta must fit DirectDeltaBytes; a larger one fails and the caller
            // collapses to a snapshot.
            if (!TryEnqueue(
                    peer,
                    subscription.Zone,
                    message,
                    application: true,
                    maxEncodedBytes: _options.DirectDeltaBytes))
                return false;
            // Advancing the cursor chains deltas: the next transition must start from this target.
            subscription.CursorRevision = transition.TargetRevision;
            subscription.CursorDigest = transition.TargetDigest;
            return true;
        }

        private bool CanQueueTransition(
            Peer peer,
            Subscription subscription,
            AuthorityZoneTransition transition)
        {
            // No zone data may still be queued, so a delta never lands behind unsent pages or an
            // earlier delta; a transition that requires a snapshot is never queued.
            return IsCurrent(peer, subscription)
                && !transition.RequiresSnapshot
                && subscription.Ready
                && subscription.CursorRevision == transition.BaseRevision
                && subscription.CursorGeneration != null
                && subscription.CursorDigest.Equals(transition.BaseDigest)
                && !HasQueuedApplication(peer, subscription.Zone);
        }

        private static bool TryCreateTransition(
            AuthorityTransportSource source,
            AuthorityTransportSource target,
            out AuthorityZoneTransition transition)
        {
            transition = null;
            // Zone, generation and baseline geometry must match, and the target revision must be
            // strictly newer; otherwise no transition exists.
            if (source == null || target == null
                || !source.Zone.Equals(target.Zone)
                || !source.Generation.Equals(target.Generation)
                || target.Revision <= source.Revision
                || source.Baseline.Width != target.Baseline.Width
                || source.Baseline.Scale != target.Baseline.Scale
                || source.Baseline.CenterX != target.Baseline.CenterX
                || source.Baseline.CenterY != target.Baseline.CenterY
                || source.Baseline.CenterZ != target.Baseline.CenterZ
                || source.Baseline.Heights.Count != target.Baseline.Heights.Count)
                return false;
            // A changed baseline digest yields a transition with no patch that requires a
            // snapshot, which CanQueueTransition refuses.
            bool requiresSnapshot = !source.Baseline.Digest.Equals(target.Baseline.Digest);
            VoxelSnapshotPatch fieldPatch = null;
            if (!requiresSnapshot && !VoxelSnapshotPatch.TryCreate(
                    source.Field,
                    target.Field,
                    out fieldPatch))
                return false;
            transition = new AuthorityZoneTransition(
                source.Revision,
                target.Revision,
                source.Digest,
                target.Digest,
                fieldPatch,
                requiresSnapshot);
            return true;
        }

        private void CollapseToSnapshot(Peer peer, Subscription subscription, long now)
        {
            CancelTransfer(subscription);
            RemoveQueuedApplication(peer, subscription.Zone);
            subscription.Ready = false;
            // With a non-zero backoff the snapshot starts from Tick once the delay has passed;
            // with zero it starts at once.
            subscription.RestartNotBefore = now + _options.RestartBackoffMilliseconds;
            if (_options.RestartBackoffMilliseconds == 0)
                TryStartSnapshot(peer, subscription, now);
        }

        private void CancelTransfer(Subscription subscription)
        {
            // Releases the transfer's bytes only; queued pages stay unless the caller also calls
            // RemoveQueuedApplication.
            if (subscription.Transfer == null) return;
            TransferBytes -= subscription.Transfer.Compressed.Length;
            subscription.Transfer = null;
        }

        private bool TryEnqueue(
            Peer peer,
            ZoneKey zone,
            AuthorityMessage message,
            bool application,
            int maxEncodedBytes = MaxPayloadBytes)
        {
            // The message is encoded once here; a codec failure or an encoding above
            // maxEncodedBytes queues nothing.
            if (maxEncodedBytes < 1
                || !AuthorityProtocolCodec.TryWrite(message, out byte[] payload)
                || payload.Length > maxEncodedBytes) return false;
            var item = new OutboundItem
            {
                Message = message,
                Zone = zone,
                EncodedPayload = payload,
                Application = application
            };
            if (application)
            {
                peer.Outbound.AddLast(item);
                return true;
            }
            // Control items go after existing control items but before the first zone-data item:
            // [C1, A1, A2] plus C2 becomes [C1, C2, A1, A2].
            LinkedListNode<OutboundItem> node = peer.Outbound.First;
            while (node != null && !node.Value.Application) node = node.Next;
            if (node == null) peer.Outbound.AddLast(item);
            else peer.Outbound.AddBefore(node, item);
            // Only the control path counts operation results, because TryEnqueueOperationResult
            // queues them with application false.
            if (message is OperationResultMessage) peer.QueuedResults++;
            return true;
        }

        private static void RemoveQueuedApplication(Peer peer, ZoneKey zone)
        {
            LinkedListNode<OutboundItem> node = peer.Outbound.First;
            while (node != null)
            {
                // The next node is saved before removal, since Remove detaches the current one.
                LinkedListNode<OutboundItem> next = node.Next;
                if (node.Value.Application && node.Value.Zone.Equals(zone))
                    peer.Outbound.Remove(node);
                node = next;
            }
        }
        private static bool HasQueuedApplication(Peer peer, ZoneKey zone)
        {
            for (LinkedListNode<OutboundItem> node = peer.Outbound.First; node != null; node = node.Next)
            {
                if (node.Value.Application && node.Value.Zone.Equals(zone)) return true;
            }
            return false;
        }

        private ulong NextTransferId()
        {
            // Returns the value before incrementing, so the first transfer id is 1 and the
            // client's initial high-water of 0 accepts it.
            ulong value = _nextTransferId;
            _nextTransferId++;
            return value;
        }
    }
}
