/*
 * Builds and tears down the server-side authority session. Begin wires one ZoneAuthorityService
 * into a zone resolver, a baseline lifecycle, an operation engine and a server transport. It then
 * hands that server, a host-local client and a direct channel between them to
 * AuthorityTransportRuntime, and starts persistence. All state sits in static fields, so only one
 * session exists at a time, and Begin calls End first. The other members forward ZDO
 * notifications, per-frame ticks, save preparation, import priming and subscription checks to
 * those components. Each of them returns false, default or does nothing when no session is
 * running.
 */
using System;
using BepInEx.Logging;
using Ralderix.Core;

namespace Ralderix.Unity;

internal static class AuthoritySessionRuntime
{
    /// <summary>
    /// Null until Begin runs on a server and reset by End, which is why every caller below guards
    /// with ?. or a null check.
    /// </summary>
    private static UnityAuthorityBaselineLifecycle s_baselineLifecycle;
    private static UnityAuthorityZoneResolver s_resolver;
    private static AuthorityServerOperationEngine s_operations;
    internal static ZoneAuthorityService Service { get; private set; }

    internal static void Begin()
    {
        // End runs first, so a repeated Begin shuts the previous service down before building a
        // new one. On a client, or with no ZNet, the session simply stays ended.
        End();
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

        AuthorityHeadlessExtractor.ResetCaches();
        Service = new ZoneAuthorityService();
        // The server transport reads zone state through an adapter over Service, and the sink
        // created next sends zone transitions out through that same transport.
        var serverTransport = new AuthorityServerTransport(
            new ZoneAuthorityTransportSource(Service));
        var sink = new UnityAuthorityTransitionSink(serverTransport);
        s_resolver = new UnityAuthorityZoneResolver(Service, sink);
        var executor = new UnityAuthorityConsequenceExecutor(Service);
        s_baselineLifecycle = new UnityAuthorityBaselineLifecycle(Service, s_resolver, serverTransport);
        // Ruggedness from config is clamped to 0..0.8, so a configured 1.2 becomes 0.8.
        var operationConfig = new AuthorityServerOperationConfig(
            64,
            1f,
            UnityEngine.Mathf.Clamp(Plugin.TearRuggedness, 0f, 0.8f),
            true,
            Plugin.IslandCleanupEnabled,
            Plugin.AllowPickaxeVoxelization,
            Plugin.PickaxeYieldsStone,
            Plugin.AllowHoeVoxelization,
            64);
        s_operations = new AuthorityServerOperationEngine(
            Service,
            s_resolver,
            executor,
            sink,
            operationConfig);
        // Set only after the engine exists, because the transport routes submitted operations to
        // this handler.
        serverTransport.SetOperationHandler(s_operations);

        // The host is its own client: the client transport's server id and both ends of the direct
        // channel all use the host's own UID.
        long hostPeerId = ZNet.GetUID();
        var clientTransport = new AuthorityClientTransport(hostPeerId, application: new UnityAuthorityClientApplication());
        var direct = new AuthorityDirectChannel(hostPeerId, hostPeerId, serverTransport, clientTransport);
        // ConfigureServer also adds every peer already tracked by the transport runtime to this
        // new server.
        AuthorityTransportRuntime.ConfigureServer(serverTransport);
        AuthorityTransportRuntime.ConfigureClient(clientTransport, hostPeerId);
        AuthorityTransportRuntime.ConfigureDirect(direct);
        // Persistence starts last, once the service and all transports are configured.
        AuthorityPersistenceRuntime.Begin(Service);
    }

    internal static void End()
    {
        // These two run before the null check, so they are cleared even when no service exists.
        AuthorityPersistenceRuntime.End();
        VoxelZone.ClearAuthorityAprons();
        if (Service == null) return;
        Service.Shutdown();
        Service = null;
        s_baselineLifecycle = null;
        s_resolver = null;
        s_operations = null;
    }

    internal static void ObserveZdoChanged(ZDO zdo)
    {
        // Notifications are forwarded only while the service is Ready and this process is still
        // the server.
        if (Service is { Phase: AuthorityServicePhase.Ready }
            && ZNet.instance != null && ZNet.instance.IsServer())
            s_baselineLifecycle?.ObserveChanged(zdo);
    }

    internal static void ObserveZdoDestroyed(ZDOID id)
    {
        if (Service is { Phase: AuthorityServicePhase.Ready }
            && ZNet.instance != null && ZNet.instance.IsServer())
            s_baselineLifecycle?.ObserveDestroyed(id);
    }

    internal static bool TryGetAuthorityCarrierZone(ZDOID id, out ZoneKey zone)
    {
        zone = default;
        // The ZDOID is converted to a carrier id first; with no session the result is false and
        // zone stays default.
        return Service != null && Service.TryGetCarrierZone(AuthorityAdapters.ToCarrierId(id), out zone);
    }

    internal static void TickBaselineChanges() => s_baselineLifecycle?.Tick();
    internal static AuthorityOperationProfile ConsumeOperationProfile()
        => s_operations == null ? default : s_operations.ConsumeProfile();
    internal static void InitializeBaselineMetadata() => s_baselineLifecycle?.InitializeKnownInputs();

    internal static bool TryEnsureCurrentForSave(ZoneKey zone)
        => s_resolver != null && s_resolver.TryResolve(zone, out _, out _, out _);

    /// <summary>
    /// Re-enter an existing authority record immediately before deciding whether a peer may remain
    /// subscribed. Unloaded-zone commitments and imported-carrier repair are resolver responsibilities;
    /// a transport-local subscription guard must not disconnect a peer because Unity will materialize
    /// that authoritative zone on a later subscription cycle.
    /// </summary>
    internal static bool TryEnsureCurrentForSubscription(ZoneKey zone)
    {
        // A missing record or a blocked record refuses the subscription without calling the
        // resolver.
        if (Service is not { Phase: AuthorityServicePhase.Ready }
            || s_resolver == null
            || !Service.TryGetRecord(zone, out var record)
            || record.IsBlocked) return false;

        // Exceptions from resolution are logged and turned into false, so the transport's
        // pending-zone pass does not abort.
        try { return s_resolver.TryResolve(zone, out _, out _, out _); }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"authority subscription could not materialize zone {zone}: {ex}");
            return false;
        }
    }

    /// <summary>
    /// World import can start after the server transport has already observed a previous session
    /// commitment. Re-enter the current record once after the imported checkpoint becomes the active
    /// generation; a record that cannot be primed is marked for a fresh baseline.
    /// </summary>
    internal static bool TryPrimeImportedRecords(out string failure)
    {
        failure = null;
        if (Service == null || s_resolver == null)
        {
            failure = "authority session is unavailable";
            return false;
        }

        // A zone that fails priming does not stop the loop: it is marked for a fresh baseline and
        // logged. The method still returns true, with failure left null.
        foreach (var zone in Service.GetRecordKeys())
        {
            if (s_resolver.TryPrimeImportedRecord(zone, out var primeFailure)) continue;
            Service.MarkBaselineDirty(zone);
            Plugin.Log?.LogWarning(
                $"authority zone {zone} remains locally unavailable: {primeFailure}");
        }
        return true;
    }

    internal static bool TryPrepareBaselinesForSave(out string failure)
    {
        // Save normally runs on the same Unity frame as ordinary tools, so coalesce any pending
        // ZDO observation before deciding whether a baseline writer is needed.
        s_baselineLifecycle?.Tick();
        failure = null;
        if (Service == null || s_resolver == null)
        {
            failure = "authority session is unavailable";
            return false;
        }
        // The first zone whose carrier cannot be prepared ends the loop and reports that zone;
        // later zones are not attempted.
        foreach (var zone in Service.GetRecordKeys())
        {
            if (s_resolver.TryEnsureRecordCarrier(zone, out var carrierFailure)) continue;
            failure = $"zone {zone} carrier preparation failed: {carrierFailure}";
            return false;
        }
        return true;
    }
}
