using System.Collections.Generic;
using UnityEngine;

namespace Ralderix.Unity {

/// <summary>
/// Freezes loose item physics while the terrain under an owned item is not
/// ready to simulate. The item's original constraints and velocities are
/// kept and restored once the terrain is ready or the item is released.
/// </summary>
internal static class ItemTerrainMotion {
    private sealed class HeldMotion {
        internal Rigidbody Body;
        internal RigidbodyConstraints Constraints;
        internal Vector3 LinearVelocity;
        internal Vector3 AngularVelocity;
        internal bool SpawnVelocityPending;
    }

    /// <summary>
    /// An item has an entry only while it is held; every path that stops holding it removes the
    /// entry.
    /// </summary>
    private static readonly
        Dictionary<ItemDrop, HeldMotion> s_held = new();

    /// <summary>
    /// Returns true while the item is owner-held pending terrain readiness.
    /// spawning=true leaves the item's spawn velocity to be captured on the
    /// next ordinary refresh.
    /// </summary>
    internal static bool Refresh(ItemDrop item, bool spawning = false) {
        if (item == null) return false;
        var body = item.m_body;
        bool owner = IsOwner(item);
        // Non-owners, inactive items, missing or kinematic bodies, and pieces are never held.
        // Velocity is restored only when this client owns the item.
        if (!owner || !item.isActiveAndEnabled || body == null || body.isKinematic
            || item.m_nview.GetZDO().GetBool(ZDOVars.s_piece, false)) {
            Release(item, owner);
            return false;
        }
        // Runs before the readiness check, so a new owner's snapshot starts from the synced ZDO
        // state rather than the old local state.
        ApplyOwnershipHandoff(item);

        long started = HitchMonitor.Now;
        bool ready = TerrainSimulationReadiness.CanSimulate(
            item.transform.position, "item motion");
        HitchMonitor.Add(HitchMonitor.Phase.ItemMotionReady, started);
        if (ready) {
            Release(item, true);
            return false;
        }
        if (s_held.TryGetValue(item, out var current) && current.Body != body) {
            // The cached Rigidbody can outlive its ItemDrop on takeover or
            // unload. Never let that stale identity decide the live constraints.
            Release(item, restoreVelocity: false);
            current = null;
        }
        if (current == null) {
            current = new HeldMotion {
                Body = body,
                Constraints = body.constraints,
                LinearVelocity = body.linearVelocity,
                AngularVelocity = body.angularVelocity,
                SpawnVelocityPending = spawning,
            };
            s_held.Add(item, current);
        }

        // On a spawning call, velocity capture stays pending; any later ordinary refresh records
        // it.
        if (!spawning) FinalizeSpawnMotion(current);
        // Lock position and rotation until the terrain is ready.
        body.constraints = RigidbodyConstraints.FreezeAll;
        // While capture is pending, velocities are left as set so the spawner's launch velocity
        // can still be recorded.
        if (!current.SpawnVelocityPending) {
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }
        return true;
    }

    /// <summary>
    /// Called before the physics step; refreshes every loose item.
    /// </summary>
    internal static void BeforePhysics() {
        long started = HitchMonitor.Now;
        foreach (var item in ItemDrop.s_instances) {
            Refresh(item);
        }
        HitchMonitor.Add(HitchMonitor.Phase.ItemMotion, started);
    }

    /// <summary>
    /// Release the item's held constraints if it is currently registered,
    /// optionally restoring the velocity it had when it was held.
    /// </summary>
    internal static void Release(ItemDrop item, bool restoreVelocity) {
        if (!s_held.TryGetValue(item, out var held)) return;
        s_held.Remove(item);
        Restore(held, restoreVelocity);
    }

    /// <summary>
    /// Restores and forgets every held item.
    /// </summary>
    internal static void Reset() {
        foreach (var item in s_held) {
            // Velocity is restored only for items this client currently owns.
            Restore(item.Value, IsOwner(item.Key));
        }
        s_held.Clear();
    }

    private static bool IsOwner(ItemDrop item) {
        return item != null && item.m_nview != null && item.m_nview.IsValid()
               && item.m_nview.IsOwner();
    }

    /// <summary>
    /// When this client has just become the owner, pulls position, rotation
    /// and body velocity from the ZDO the way ZSyncTransform does on
    /// ownership gain, so the held snapshot starts from the synced state.
    /// </summary>
    private static void ApplyOwnershipHandoff(ItemDrop item) {
        if (!item.TryGetComponent<ZSyncTransform>(out var sync)
            || sync.m_nview == null || !sync.m_nview.IsValid()
            || !sync.m_nview.IsOwner()) return;
        // m_wasOwner makes the handoff run once per ownership gain.
        if (sync.m_wasOwner) return;
        // Drop any snapshot taken before ownership changed.
        Release(item, restoreVelocity: false);
        var zdo = sync.m_nview.GetZDO();
        sync.m_wasOwner = true;
        bool moved = false;
        if (sync.m_syncPosition) {
            sync.transform.position = zdo.GetPosition();
            moved = true;
        }
        if (sync.m_syncRotation) {
            sync.transform.rotation = zdo.GetRotation();
            moved = true;
        }
        if (sync.m_syncBodyVelocity && sync.m_body != null) {
            sync.m_body.linearVelocity = zdo.GetVec3(
                ZDOVars.s_bodyVelHash, Vector3.zero);
            sync.m_body.angularVelocity = zdo.GetVec3(
                ZDOVars.s_bodyAVelHash, Vector3.zero);
        }
        // Pushes the new transform pose to the physics scene before the next physics step.
        if (moved && sync.m_body != null) Physics.SyncTransforms();
    }

    /// <summary>
    /// Do not reinterpret an item's first frame after ItemDrop.OnCreateNew.
    /// Some spawners assign forces after Start; capture the velocity from the
    /// next ordinary Refresh.
    /// </summary>
    private static void FinalizeSpawnMotion(HeldMotion held) {
        if (!held.SpawnVelocityPending) return;
        held.LinearVelocity = held.Body.linearVelocity;
        held.AngularVelocity = held.Body.angularVelocity;
        held.SpawnVelocityPending = false;
    }

    private static void Restore(HeldMotion held, bool restoreVelocity) {
        if (held.Body == null) return;  // UnityEngine.Object fake-null
        // Records any still-pending spawn velocity first, so the restore uses the body's current
        // velocity.
        if (restoreVelocity) FinalizeSpawnMotion(held);
        held.Body.constraints = held.Constraints;
        // Velocity is written back only to non-kinematic bodies.
        if (restoreVelocity && !held.Body.isKinematic) {
            held.Body.linearVelocity = held.LinearVelocity;
            held.Body.angularVelocity = held.AngularVelocity;
        }
    }
}

}
