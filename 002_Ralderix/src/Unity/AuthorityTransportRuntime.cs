/*
 * Connects the authority transports to the game's routed RPC layer. BindInstance records the
 * current ZRoutedRpc instance and starts a session for it. AddPeer and RemovePeer maintain a map
 * of connected peers and register the dispatch handler on each one; on a client they also create
 * or drop the client transport tied to the server peer. Tick runs once per frame. On the server it
 * advances baselines and pending zones, pumps the direct channel or the server, then drains each
 * peer's outbound queue within a socket byte budget. On a client it ticks the client transport and
 * sends its messages. Receive decodes packages for either side, and AbandonInstance clears all
 * shared static state.
 */
using System;
using System.Collections.Generic;
using Ralderix.Core;

namespace Ralderix.Unity;

internal static class AuthorityTransportRuntime
{
    /// <summary>
    /// The same name is used to register, invoke and unregister the handler on every peer.
    /// </summary>
    internal const string RpcName = "com.example.ralderix.authority.v3.dispatch";
    /// <summary>
    /// Per-peer socket send-queue ceiling in bytes; a peer at or above it gets nothing drained that
    /// frame.
    /// </summary>
    private const int SocketQueueLimitBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Upper bound on bytes drained to one peer in a single frame.
    /// </summary>
    private const int MaxSocketDrainBytesPerFrame = 1024 * 1024;
    /// <summary>
    /// Keyed by UID; Receive also checks that the sending object is the one stored here.
    /// </summary>
    private static readonly Dictionary<long, ZNetPeer> s_connectedPeers = new();
    /// <summary>
    /// Reused buffer holding a copy of the peer map, so the loops below do not enumerate the
    /// dictionary itself; it is cleared after each use.
    /// </summary>
    private static readonly List<KeyValuePair<long, ZNetPeer>> s_connectedPeerScratch = new();
    /// <summary>
    /// The RPC instance the session was started for; Tick and Receive do nothing once it differs
    /// from ZRoutedRpc.instance.
    /// </summary>
    private static ZRoutedRpc s_registeredRpc;
    private static AuthorityServerTransport s_server;
    private static AuthorityClientTransport s_client;
    private static AuthorityDirectChannel s_direct;
    private static long s_clientPeerId;
    private static bool s_active;

    internal static void BindInstance()
    {
        var rpc = ZRoutedRpc.instance;
        if (rpc == null) return;
        // The same instance that is already active needs no rebinding.
        if (ReferenceEquals(s_registeredRpc, rpc) && s_active) return;

        s_active = true;
        s_connectedPeers.Clear();
        s_connectedPeerScratch.Clear();
        s_server = null;
        s_client = null;
        s_clientPeerId = 0;
        s_direct = null;
        // Same instance but inactive (after AbandonInstance or a failed start): only the session
        // is rebuilt, because the instance is already recorded.
        if (ReferenceEquals(s_registeredRpc, rpc))
        {
            try { AuthoritySessionRuntime.Begin(); }
            catch (Exception ex) { s_active = false; Plugin.Log.LogError($"authority session reconstruction failed: {ex}"); }
            return;
        }

        try
        {
            // Recorded before Begin, so if Begin throws, the next call with this instance takes
            // the rebuild path above.
            s_registeredRpc = rpc;
            AuthoritySessionRuntime.Begin();
        }
        catch (Exception ex)
        {
            s_active = false;
            Plugin.Log.LogError($"authority session start failed: {ex}");
        }
    }

    internal static void ConfigureServer(AuthorityServerTransport server)
    {
        s_server = server ?? throw new ArgumentNullException(nameof(server));
        // Peers that connected before a server transport existed are handed to it here.
        foreach (var peer in s_connectedPeers.Keys) s_server.AddPeer(peer);
    }

    internal static void ConfigureClient(AuthorityClientTransport client, long serverPeerId)
    {
        s_client = client ?? throw new ArgumentNullException(nameof(client));
        s_clientPeerId = serverPeerId;
    }

    internal static void ConfigureDirect(AuthorityDirectChannel direct)
        => s_direct = direct ?? throw new ArgumentNullException(nameof(direct));

    internal static AuthorityClientTransport Client => s_client;
    internal static AuthorityServerTransport Server => s_server;

    internal static void AddPeer(ZNetPeer peer)
    {
        // Peers with UID 0 and calls made while inactive are ignored.
        if (!s_active || peer == null || peer.m_uid == 0) return;
        s_connectedPeers[peer.m_uid] = peer;
        s_server?.AddPeer(peer.m_uid);
        // The handler captures this peer object; Receive drops the call if the map has since been
        // given a different object for the UID.
        peer.m_rpc?.Register<ZPackage>(RpcName, (_, package) => Receive(peer, package));
        // On a client, the first peer added while no client transport exists becomes the server
        // endpoint.
        if (ZNet.instance != null && !ZNet.instance.IsServer() && s_client == null)
            ConfigureClient(new AuthorityClientTransport(peer.m_uid, application: new UnityAuthorityClientApplication()), peer.m_uid);
    }

    internal static void RemovePeer(ZNetPeer peer)
    {
        if (peer == null || peer.m_uid == 0) return;
        s_connectedPeers.Remove(peer.m_uid);
        s_server?.RemovePeer(peer.m_uid);
        peer.m_rpc?.Unregister(RpcName);
        // When a client loses its server peer, the client transport is detached and cleared, so
        // the next AddPeer can create a fresh one.
        if (ZNet.instance != null && !ZNet.instance.IsServer() && s_clientPeerId == peer.m_uid)
        {
            VoxelZone.DetachAuthorityClient(s_client);
            AuthorityClientOperationRuntime.Reset(s_client);
            s_client?.ClearConnectionState();
            s_client = null;
            s_clientPeerId = 0;
        }
    }

    internal static void Tick()
    {
        if (!s_active || s_registeredRpc == null || !ReferenceEquals(s_registeredRpc, ZRoutedRpc.instance)) return;
        long now = NowMilliseconds();

        // Runs on both server and client, before either branch, with s_client possibly null.
        VoxelZone.PrepareAuthoritySubscriptions(s_client);

        if (ZNet.instance != null && ZNet.instance.IsServer() && s_server != null)
        {
            AuthoritySessionRuntime.TickBaselineChanges();
            // Pending zones are resolved only when the server reports tick work, with subscription
            // checks done by the session runtime.
            if (s_server.HasTickWork(now))
                s_server.ResolvePendingZones(now, AuthoritySessionRuntime.TryEnsureCurrentForSubscription);
            // With a direct channel (a host), the pump gets an unlimited budget; otherwise the
            // server ticks on its own. Both gate queueing through CanQueuePeer.
            if (s_direct != null)
                s_direct.Pump(now, int.MaxValue, CanQueuePeer);
            else
                s_server.Tick(now, CanQueuePeer);

            // Fanout may enqueue peer messages and synchronous local snapshots in the same tick.
            if (s_connectedPeers.Count > 0)
            {
                s_connectedPeerScratch.Clear();
                foreach (var item in s_connectedPeers) s_connectedPeerScratch.Add(item);
                try
                {
                    foreach (var item in s_connectedPeerScratch)
                    {
                        // Example: 1,048,576 bytes queued gives 2,097,152 − 1,048,576 − 256 =
                        // 1,048,320, under the 1 MiB cap. An empty queue gives 2,096,896, which is
                        // capped to 1,048,576.
                        int queued = item.Value.m_socket?.GetSendQueueSize() ?? 0;
                        if (queued >= SocketQueueLimitBytes) continue;
                        int sendBudget = Math.Min(
                            MaxSocketDrainBytesPerFrame,
                            Math.Max(0, SocketQueueLimitBytes - queued - 256));
                        foreach (var outbound in s_server.DrainOutbound(item.Key, sendBudget)) Send(item.Value, outbound.EncodedPayload);
                    }
                }
                finally { s_connectedPeerScratch.Clear(); }
            }
        }
        else if (s_client != null)
        {
            s_client.Tick(now);
            foreach (var message in s_client.DrainOutbound()) SendToServer(message);
        }

        // Runs after either branch, so updates reach the client side on a host as well as on a
        // pure client.
        VoxelZone.ApplyAuthorityUpdates(s_client);
        AuthorityClientOperationRuntime.Tick(s_client, now);
        RecordOperationProfile();
    }

    /// <summary>
    /// The profile is consumed, so each call records only the time accumulated since the previous
    /// consume.
    /// </summary>
    private static void RecordOperationProfile()
    {
        var profile = AuthoritySessionRuntime.ConsumeOperationProfile();
        HitchMonitor.AddTicks(HitchMonitor.Phase.AuthorityServer, profile.ServerTicks);
        HitchMonitor.AddTicks(HitchMonitor.Phase.AuthorityResolve, profile.ResolveTicks);
        HitchMonitor.AddTicks(HitchMonitor.Phase.AuthorityTransition, profile.TransitionTicks);
        HitchMonitor.AddTicks(HitchMonitor.Phase.AuthorityClone, profile.CloneTicks);
        HitchMonitor.AddTicks(HitchMonitor.Phase.AuthorityMutation, profile.MutationTicks);
        HitchMonitor.AddTicks(HitchMonitor.Phase.AuthoritySnapshot, profile.SnapshotTicks);
        HitchMonitor.AddTicks(HitchMonitor.Phase.AuthorityPersistence, profile.PersistenceTicks);
        HitchMonitor.AddTicks(HitchMonitor.Phase.AuthorityPublication, profile.PublicationTicks);
    }

    /// <summary>
    /// Refuses unknown peers and peers whose server queue is not empty. Otherwise it allows
    /// queueing while the socket holds at most 2,097,152 − 49,664 = 2,047,488 bytes.
    /// </summary>
    private static bool CanQueuePeer(long peerId)
    {
        if (!s_connectedPeers.TryGetValue(peerId, out var peer)) return false;
        if (s_server.HasQueuedOutbound(peerId)) return false;
        return (peer.m_socket?.GetSendQueueSize() ?? 0) <= SocketQueueLimitBytes - 49664;
    }

    internal static void AbandonInstance()
    {
        // These two resets run even when the runtime is already inactive.
        ItemTerrainMotion.Reset();
        TerrainSimulationReadiness.Reset();
        if (!s_active) return;
        VoxelZone.DetachAuthorityClient(s_client);
        AuthorityClientOperationRuntime.Reset(s_client);
        // s_registeredRpc is kept, so a later BindInstance with the same instance only rebuilds
        // the session.
        AuthoritySessionRuntime.End();
        s_connectedPeerScratch.Clear();
        foreach (var item in s_connectedPeers) s_connectedPeerScratch.Add(item);
        foreach (var item in s_connectedPeerScratch)
        {
            s_server?.RemovePeer(item.Key);
            item.Value?.m_rpc?.Unregister(RpcName);
        }
        s_connectedPeerScratch.Clear();
        s_connectedPeers.Clear();
        s_server = null;
        s_client = null;
        s_clientPeerId = 0;
        s_direct = null;
        s_active = false;
    }

    private static void Receive(ZNetPeer sender, ZPackage package)
    {
        if (!s_active || package == null || sender == null || !ReferenceEquals(s_registeredRpc, ZRoutedRpc.instance)) return;
        long peerId = sender.m_uid;
        // Drops packages from unknown UIDs and from peer objects that are not the one registered
        // for that UID.
        if (peerId == 0
            || !s_connectedPeers.TryGetValue(peerId, out var registered)
            || !ReferenceEquals(registered, sender)) return;
        // Timing starts here, and the finally block records it even on the early return after a
        // failed decode.
        long started = HitchMonitor.Now;
        try
        {
            byte[] encoded = package.GetArray();
            // Incoming bytes are counted before decoding, so undecodable packages still show in
            // traffic totals.
            NetTrafficMonitor.Add(NetTrafficMonitor.Metric.AuthorityIn, encoded.Length);
            if (!AuthorityProtocolCodec.TryRead(encoded, out var message)) return;
            long now = NowMilliseconds();
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // A submitted operation first coalesces pending ZDO observations, so the operation
                // sees current baselines.
                if (message is SubmitOperationMessage) AuthoritySessionRuntime.TickBaselineChanges();
                s_server?.Receive(peerId, message, now);
                RecordOperationProfile();
            }
            else s_client?.Receive(peerId, message, now);
        }
        finally { HitchMonitor.Add(HitchMonitor.Phase.Authority, started); }
    }

    private static void Send(ZNetPeer peer, byte[] payload)
    {
        if (peer?.m_rpc == null) return;
        NetTrafficMonitor.Add(NetTrafficMonitor.Metric.AuthorityOut, payload.Length);
        peer.m_rpc.Invoke(RpcName, new ZPackage(payload));
    }

    private static void SendToServer(AuthorityMessage message)
    {
        // The message is dropped without notice when the server peer is not connected or encoding
        // fails.
        if (!s_connectedPeers.TryGetValue(s_clientPeerId, out var peer)
            || !AuthorityProtocolCodec.TryWrite(message, out var payload)) return;
        Send(peer, payload);
    }
    /// <summary>
    /// Real time since startup in whole milliseconds; for example, 12.3456 s becomes 12345.
    /// </summary>
    internal static long NowMilliseconds() => (long)(UnityEngine.Time.realtimeSinceStartupAsDouble * 1000.0);
}
