using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Ralderix.Core;

namespace Ralderix.Patches
{
  // A server refuses every destruction request for a ZDO that carries zone
  // authority. The refusal is logged together with the calling stack so the
  // path that asked for the destruction can be traced.
  [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.DestroyZDO))]
  internal static class AuthorityCarrierDestroyRequestPatches
  {
    /// <summary>
    /// Returning false skips the vanilla DestroyZDO, so the carrier stays. A null ZDO or any
    /// non-carrier proceeds unchanged.
    /// </summary>
    [HarmonyPrefix]
    private static bool RefuseAuthorityCarrierDestruction(ZDO zdo)
    {
      if (
        zdo is null
        || !Ralderix.Unity.AuthoritySessionRuntime.TryGetAuthorityCarrierZone(
          zdo.m_uid,
          out ZoneKey zone))
      {
        return true;
      }

      Plugin.Log?.LogWarning(
        $"refused destruction of authority carrier {zdo.m_uid} for zone {zone}; "
          + "caller stack:"
          + DescribeCallerStack());
      return false;
    }

    private static string DescribeCallerStack()
    {
      var description = new StringBuilder();
      // Skip one frame, this method, and collect no file information to keep the capture cheap.
      var trace = new StackTrace(1, false);
      var frames = trace.GetFrames() ?? Array.Empty<StackFrame>();
      int emitted = 0;
      foreach (StackFrame frame in frames)
      {
        MethodBase method = frame.GetMethod();
        if (method is null)
        {
          continue;
        }

        Type type = method.DeclaringType;
        // Frames of this patch class are dropped, so the listing starts at the code that asked for
        // the destruction.
        if (type == typeof(AuthorityCarrierDestroyRequestPatches))
        {
          continue;
        }

        string typeName = type?.FullName ?? "<unknown type>";
        string assemblyName = type?.Assembly.GetName().Name
          ?? "<unknown assembly>";
        description.Append("\n  at ")
          .Append(typeName)
          .Append('.')
          .Append(method.Name)
          .Append(" [")
          .Append(assemblyName)
          .Append(']');
        emitted++;
        // At most 16 frames are listed. Further frames collapse into a single "..." line.
        if (emitted == 16)
        {
          description.Append("\n  ...");
          break;
        }
      }

      return description.ToString();
    }
  }

  // The logger also publishes the immediate routed sender of a destroy RPC,
  // so a refused carrier destroy message names the peer that routed it.
  [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RPC_DestroyZDO))]
  internal static class AuthorityCarrierDestroyRpcContextPatches
  {
    /// <summary>
    /// Both fields are per thread, set only inside RPC_DestroyZDO and cleared by the finalizer even
    /// when it throws, so a sender never leaks into a later, unrelated destroy.
    /// </summary>
    [ThreadStatic]
    private static bool s_active;

    [ThreadStatic]
    private static long s_sender;

    [HarmonyPrefix]
    private static void CaptureSender(long sender)
    {
      s_active = true;
      s_sender = sender;
    }

    [HarmonyFinalizer]
    private static Exception ClearSender(Exception __exception)
    {
      s_active = false;
      s_sender = 0;
      return __exception;
    }

    internal static string DescribeSender()
    {
      // A destroy that did not arrive through RPC_DestroyZDO has no routed sender to report.
      if (!s_active)
      {
        return "unknown destroy path";
      }

      if (s_sender == ZNet.GetUID())
      {
        return $"local server routed RPC {s_sender}";
      }

      var peer = ZNet.instance?.GetPeer(s_sender);
      if (peer is null)
      {
        return $"routed RPC sender {s_sender} (peer unavailable)";
      }

      string name = string.IsNullOrEmpty(peer.m_playerName)
        ? "<unknown>"
        : peer.m_playerName;
      string endPoint = peer.m_socket?.GetEndPointString() ?? "<unknown>";
      return $"routed RPC sender {s_sender} (player {name}, endpoint {endPoint})";
    }
  }

  // Removing a value from a ZDO does not advance its data revision by itself.
  // Advance it after every successful removal so peers receive the change.
  [HarmonyPatch]
  internal static class AuthorityZdoValueRemovalPatches
  {
    /// <summary>
    /// One postfix covers every typed removal keyed by an int hash.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
    {
      foreach (string name in new[]
      {
        nameof(ZDO.RemoveBool),
        nameof(ZDO.RemoveInt),
        nameof(ZDO.RemoveLong),
        nameof(ZDO.RemoveFloat),
        nameof(ZDO.RemoveVec3),
        nameof(ZDO.RemoveQuaternion),
        nameof(ZDO.RemoveString),
        nameof(ZDO.RemoveByteArray),
        nameof(ZDO.Remove),
      })
      {
        yield return AccessTools.Method(
          typeof(ZDO),
          name,
          new[] { typeof(int) });
      }
    }

    /// <summary>
    /// A false __result means no value was removed, so the revision stays and peers receive no
    /// empty update.
    /// </summary>
    [HarmonyPostfix]
    private static void ZdoValueRemoved(ZDO __instance, bool __result)
    {
      // Only once networking is running.
      if (
        __result
        && __instance.IsValid()
        && ZNet.instance != null
        && ZDOMan.instance is not null)
      {
        __instance.IncreaseDataRevision();
      }
    }
  }

  [HarmonyPatch]
  internal static class AuthorityTransportPatches
  {
    /// <summary>
    /// Set only while RepairScrubbedServerZdo advances a revision.
    /// </summary>
    [ThreadStatic]
    private static bool s_hygieneRevision;

    [HarmonyPatch(typeof(ZNet), "Awake")]
    [HarmonyPostfix]
    private static void BindRoutedInstance()
    {
      Ralderix.Unity.AuthorityTransportRuntime.BindInstance();
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown), new[] { typeof(bool) })]
    [HarmonyFinalizer]
    private static Exception AfterShutdown(Exception __exception)
    {
      // Transport cleanup happens whether or not the shutdown succeeded.
      Ralderix.Unity.AuthorityTransportRuntime.AbandonInstance();
      return __exception;
    }

    [HarmonyPatch(
      typeof(ZNet),
      nameof(ZNet.ShutdownWithoutSave),
      new[] { typeof(bool) })]
    [HarmonyPrefix]
    private static void BeforeShutdownWithoutSave()
    {
      // Shutdown, ShutdownWithoutSave and OnDestroy all abandon the instance, so a single session
      // can call AbandonInstance more than once.
      Ralderix.Unity.AuthorityTransportRuntime.AbandonInstance();
    }

    // Detach here as well so a stale server's routed callbacks never survive
    // into the next session.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
    [HarmonyPrefix]
    private static void BeforeDestroy()
    {
      Ralderix.Unity.AuthorityTransportRuntime.AbandonInstance();
    }

    [HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.AddPeer))]
    [HarmonyPostfix]
    private static void AddPeer(ZNetPeer peer)
    {
      Ralderix.Unity.AuthorityTransportRuntime.AddPeer(peer);
    }

    /// <summary>
    /// Prefix, so the transport drops the peer before the routed RPC layer does.
    /// </summary>
    [HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.RemovePeer))]
    [HarmonyPrefix]
    private static void RemovePeer(ZNetPeer peer)
    {
      Ralderix.Unity.AuthorityTransportRuntime.RemovePeer(peer);
    }

    [HarmonyPatch(typeof(ZDO), nameof(ZDO.IncreaseDataRevision))]
    [HarmonyPostfix]
    private static void ZdoChanged(ZDO __instance)
    {
      // The revision advanced by RepairScrubbedServerZdo is not reported as a
      // change of its own.
      if (!s_hygieneRevision)
      {
        Ralderix.Unity.AuthoritySessionRuntime.ObserveZdoChanged(__instance);
      }
    }

    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize), new[] { typeof(ZPackage) })]
    [HarmonyPostfix]
    private static void ZdoDeserialized(ZDO __instance)
    {
      bool server = ZNet.instance != null && ZNet.instance.IsServer();
      // Clients always scrub; a server only while its authority service is
      // still loading.
      bool compatibilityPath =
        !server
        || Ralderix.Unity.AuthoritySessionRuntime.Service?.Phase
          == AuthorityServicePhase.Loading;
      if (compatibilityPath)
      {
        byte[] rawVoxelData =
          __instance?.GetByteArray(TerrainCompPatches.VoxelDataHash);
        if (
          !Ralderix.Unity.AuthorityPersistenceRuntime.TryScrubDeserializedVoxelValue(
            __instance,
            out bool scrubbed,
            out string hygieneError))
        {
          Plugin.Log?.LogError(hygieneError);
          if (server)
          {
            Ralderix.Unity.AuthorityPersistenceRuntime
              .RecordNetworkHygieneFailure(hygieneError);
          }
        }
        else if (scrubbed && server)
        {
          // Force the scrubbed snapshot out to the peers.
          try
          {
            // Captured before the repair so the log shows the old and new revision.
            uint observedRevision = __instance.DataRevision;
            AuthorityTransportPatches.RepairScrubbedServerZdo(__instance);
            var zone = ZoneSystem.GetZone(__instance.GetPosition());
            Vector2i u = zone.ToVector2i();
            Plugin.Log?.LogWarning(
              "[carrier-reconcile] action=network-scrub role=server "
                + $"zone=({u.x},{u.y}) carrier={__instance.m_uid} "
                + $"owner={__instance.GetOwner()} "
                + "overlay="
                + Ralderix.Unity.AuthorityPersistenceRuntime.DescribePayload(
                  rawVoxelData)
                + " "
                + $"revision={observedRevision}->{__instance.DataRevision} "
                + "forceSend=true");
          }
          catch (Exception failure)
          {
            string message =
              $"could not publish voxel-key scrub for {__instance.m_uid}: "
                + failure.Message;
            Plugin.Log?.LogError(message);
            Ralderix.Unity.AuthorityPersistenceRuntime
              .RecordNetworkHygieneFailure(message);
          }
        }
        else if (scrubbed)
        {
          Vector2i u = ZoneSystem
            .GetZone(__instance.GetPosition())
            .ToVector2i();
          Plugin.Log?.LogDebug(
            "[carrier-reconcile] action=network-scrub role=client "
              + $"zone=({u.x},{u.y}) carrier={__instance.m_uid} "
              + $"owner={__instance.GetOwner()} "
              + "overlay="
              + Ralderix.Unity.AuthorityPersistenceRuntime.DescribePayload(
                rawVoxelData));
        }
      }

      if (server)
      {
        // Publish every deserialized state on the server immediately.
        ZDOMan.instance.SetDirtySector(__instance);
      }

      // Runs after any scrub, on clients and servers alike, so observers see the scrubbed state.
      Ralderix.Unity.AuthoritySessionRuntime.ObserveZdoChanged(__instance);
    }


    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize), new[] { typeof(ZPackage) })]
    [HarmonyFinalizer]
    private static Exception ZdoDeserializeFailed(Exception __exception)
    {
      if (
        __exception is not null
        && ZNet.instance != null
        && ZNet.instance.IsServer())
      {
        Ralderix.Unity.AuthorityPersistenceRuntime
          .RecordNetworkHygieneFailure(
            "ZDO deserialization failed before voxel-key hygiene completed: "
              + __exception.Message);
      }
      // Only a server records the failure. The exception is rethrown unchanged.
      return __exception;
    }

    /// <summary>
    /// Advance the revision of a scrubbed server ZDO and force it out to the
    /// peers.
    /// </summary>
    internal static void RepairScrubbedServerZdo(ZDO zdo)
    {
      if (
        zdo is null
        || !zdo.IsValid()
        || ZDOMan.instance is null
        || ZNet.instance == null
        || !ZNet.instance.IsServer())
      {
        return;
      }

      try
      {
        // The flag is cleared in finally so a throwing IncreaseDataRevision cannot leave it set,
        // which would silence every later change report on this thread.
        s_hygieneRevision = true;
        zdo.IncreaseDataRevision();
      }
      finally
      {
        s_hygieneRevision = false;
      }

      // Valheim discards ordinary updates for a ZDO its peer currently owns,
      // so the corrected state is pushed despite that owner.
      ZDOMan.instance.ForceSendZDO(zdo.m_uid);
    }

    // HandleDestroyedZDO is the vanilla receipt end of a destroy request.
    // Suppress it only for an authority carrier.
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.HandleDestroyedZDO))]
    [HarmonyPrefix]
    private static bool RefuseAuthorityCarrierDestroyMessage(
      ZDOID uid,
      out bool __state)
    {
      // The zone is only read for the log, after a successful lookup.
      ZoneKey zone = default;
      ZDO zdo = ZDOMan.instance?.GetZDO(uid);
      // __state carries the refusal to the postfix, so a refused destroy is never reported to
      // ObserveZdoDestroyed.
      __state = zdo is not null
        && Ralderix.Unity.AuthoritySessionRuntime.TryGetAuthorityCarrierZone(
          uid,
          out zone);
      if (!__state)
      {
        return true;
      }

      // The peer's destroy lost against our carrier revision. Publish the
      // existing carrier snapshot again.
      zdo.IncreaseDataRevision();
      ZDOMan.instance.ForceSendZDO(uid);
      Plugin.Log?.LogWarning(
        $"refused destroy message for authority carrier {uid} in zone {zone}; "
          + "forced peer repair; source: "
          + AuthorityCarrierDestroyRpcContextPatches.DescribeSender());
      return false;
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.HandleDestroyedZDO))]
    [HarmonyPostfix]
    private static void ZdoDestroyed(ZDOID uid, bool __state)
    {
      if (!__state)
      {
        Ralderix.Unity.AuthoritySessionRuntime.ObserveZdoDestroyed(uid);
      }
    }
  }
}
