/*
 * Turns a zone authority service's state into transport-facing status and snapshots, and defines
 * the outbound message record and validated transport budgets. TryGetCurrent checks the service
 * phase, then the zone's record and block flag, then its state, and only then builds a source.
 * That source combines the service generation with the state's revision, baseline and full
 * documents, and digest. Options check every limit once at construction and are read-only
 * afterwards.
 */
using System;
using System.Collections.Concurrent;

namespace Ralderix.Core {
  public sealed class ZoneAuthorityTransportSource : IAuthorityTransportSource {
    readonly ZoneAuthorityService _service;
    public ZoneAuthorityTransportSource(ZoneAuthorityService service) {
      _service = service ?? throw new ArgumentNullException(nameof(service));
    }
    /// <summary>
    /// Check order decides the status: a blocked record reports Blocked even without state, and a
    /// record whose state is missing reports NotReady rather than Uninitialized.
    /// </summary>
    public AuthorityTransportZoneStatus TryGetCurrent(ZoneKey zone, out AuthorityTransportSource source, out string blockedReason) {
      // Outputs are set up front so every non-Ready return leaves source null.
      source = null; blockedReason = "";
      if (_service.Phase != AuthorityServicePhase.Ready) return AuthorityTransportZoneStatus.NotReady;
      if (!_service.TryGetRecord(zone, out AuthorityZoneRecord rec)) return AuthorityTransportZoneStatus.Uninitialized;
      if (rec.IsBlocked) { blockedReason = rec.BlockedReason; return AuthorityTransportZoneStatus.Blocked; }
      if (!_service.TryGetState(zone, out AuthorityZoneState state)) return AuthorityTransportZoneStatus.NotReady;
      source = new AuthorityTransportSource(zone, _service.Generation, state.Revision, state.BaselineDocument, state.FullDocument, state.SnapshotDigest);
      return AuthorityTransportZoneStatus.Ready;
    }
  }

  public readonly struct AuthorityOutbound {
    /// <summary>
    /// Internal, so only this assembly can create outbound entries or read their encoded payload.
    /// </summary>
    internal AuthorityOutbound(long peerId, AuthorityMessage message, byte[] encodedPayload) {
      PeerId = peerId; Message = message; EncodedPayload = encodedPayload;
    }
    public long PeerId { get; }
    public AuthorityMessage Message { get; }
    internal byte[] EncodedPayload { get; }
  }

  public sealed class AuthorityTransportOptions {
    const int MaxPageWireBytes = 49182;
    public AuthorityTransportOptions(int perPeerTickBytes = 128 * 1024, int processTickBytes = 1024 * 1024, int maxTransferBytes = 8 * 1024 * 1024, int directDeltaBytes = 32 * 1024, long transferTimeoutMilliseconds = 15000, long restartBackoffMilliseconds = 250) {
      // Per-peer budget must hold at least one page of MaxPageWireBytes, and the process budget
      // must cover a peer's; defaults pass (131072 ≥ 49182, 1048576 ≥ 131072). Any failed limit
      // reports perPeerTickBytes as the parameter name.
      if (perPeerTickBytes < MaxPageWireBytes || processTickBytes < perPeerTickBytes || maxTransferBytes < 48 * 1024 || maxTransferBytes > 8 * 1024 * 1024 || directDeltaBytes < 1 || directDeltaBytes > 512 * 1024 || transferTimeoutMilliseconds < 1 || restartBackoffMilliseconds < 0) throw new ArgumentOutOfRangeException(nameof(perPeerTickBytes));
      PerPeerTickBytes = perPeerTickBytes; ProcessTickBytes = processTickBytes; MaxTransferBytes = maxTransferBytes; DirectDeltaBytes = directDeltaBytes; TransferTimeoutMilliseconds = transferTimeoutMilliseconds; RestartBackoffMilliseconds = restartBackoffMilliseconds;
    }
    public int PerPeerTickBytes { get; }
    public int ProcessTickBytes { get; }
    public int MaxTransferBytes { get; }
    public int DirectDeltaBytes { get; }
    public long TransferTimeoutMilliseconds { get; }
    public long RestartBackoffMilliseconds { get; }
  }
}
