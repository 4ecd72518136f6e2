/*
 * Passes a location's TerrainModifiers to VoxelZone.RebaselineForLocationModifiers before they
 * disappear, with waitForDestruction true, and again after a location spawns, with false. The
 * departure paths are RemoveObjects for location roots whose ZDO is in neither the near nor the
 * distant list, Shutdown for every location root, explicit destruction by GameObject or by ZDO,
 * and each modifier's own OnDestroy when it sits under a LocationProxy. After a modifier is
 * destroyed, RemovePoiDepartureModifier is called for it. The static buffers are shared by all
 * hooks and cleared around each use.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Ralderix.Unity;

namespace Ralderix.Patches;

// ZNetScene either destroys or unloads distant POIs while retaining their ZDOs. Capture the
// still-live location modifiers before those destructions, and rebaseline again after a
// location has spawned.
[HarmonyPatch]
internal static class PoiLifecyclePatches
{
    /// <summary>
    /// ZDOs that ZNetScene keeps in this RemoveObjects pass, from both the near and the distant
    /// lists; used only inside BeforeRemoveObjects.
    /// </summary>
    private static readonly HashSet<ZDO> s_retained = new();
    // Reused buffer, cleared before and after each capture.
    private static readonly List<TerrainModifier> s_departingModifiers = new();

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.RemoveObjects))]
    [HarmonyPrefix]
    private static void BeforeRemoveObjects(
        List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects,
        Dictionary<ZDO, ZNetView> ___m_instances)
    {
        s_retained.Clear();
        s_departingModifiers.Clear();
        if (currentNearObjects != null)
            foreach (var zdo in currentNearObjects) s_retained.Add(zdo);
        if (currentDistantObjects != null)
            foreach (var zdo in currentDistantObjects) s_retained.Add(zdo);
        // With no instance map there is nothing to scan: the set is emptied and no rebaseline is
        // made.
        if (___m_instances == null) { s_retained.Clear(); return; }

        // Collect the terrain modifiers of location roots that are not retained.
        foreach (var instance in ___m_instances)
        {
            var view = instance.Value;
            // Roots kept in either list, null views and objects that are not location roots are
            // skipped.
            if (s_retained.Contains(instance.Key) || view == null ||
                !view.TryGetComponent(out LocationProxy _)) continue;
            // Passing true includes inactive children, so disabled modifiers are captured as well.
            s_departingModifiers.AddRange(
                view.GetComponentsInChildren<TerrainModifier>(true));
        }
        // Called even when no modifiers were collected.
        VoxelZone.RebaselineForLocationModifiers(
            s_departingModifiers, "before POI unload", waitForDestruction: true);
        s_retained.Clear();
        s_departingModifiers.Clear();
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Shutdown))]
    [HarmonyPrefix]
    private static void BeforeShutdown(Dictionary<ZDO, ZNetView> ___m_instances)
    {
        // With no instance map, the method returns without any rebaseline.
        if (___m_instances == null) return;
        s_departingModifiers.Clear();
        foreach (var instance in ___m_instances.Values)
        {
            if (instance != null && instance.TryGetComponent(out LocationProxy _))
                s_departingModifiers.AddRange(
                    instance.GetComponentsInChildren<TerrainModifier>(true));
        }
        // Every location root is captured, since none is being kept.
        VoxelZone.RebaselineForLocationModifiers(
            s_departingModifiers, "before scene shutdown", waitForDestruction: true);
        s_departingModifiers.Clear();
    }

    // Explicit destruction of a location root, by object or by its ZDO.
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Destroy), typeof(GameObject))]
    [HarmonyPrefix]
    private static void BeforeDestroyObject(GameObject go)
    {
        // Only location roots are captured; other objects are destroyed without a rebaseline.
        if (go != null && go.TryGetComponent(out LocationProxy _))
            CaptureDepartingLocation(go, "before explicit POI destroy");
    }

    [HarmonyPatch(typeof(ZNetScene), "OnZDODestroyed")]
    [HarmonyPrefix]
    private static void BeforeZdoDestroyed(ZDO zdo, Dictionary<ZDO, ZNetView> ___m_instances)
    {
        // The ZDO must map to a live instance that is a location root; anything else returns
        // without capture.
        if (zdo == null || ___m_instances == null ||
            !___m_instances.TryGetValue(zdo, out var instance) || instance == null ||
            !instance.TryGetComponent(out LocationProxy _)) return;
        CaptureDepartingLocation(instance.gameObject, "before POI ZDO destroy");
    }

    private static void CaptureDepartingLocation(GameObject root, string reason)
    {
        // Uses the same shared buffer, so a capture must finish before another hook fills it.
        s_departingModifiers.Clear();
        s_departingModifiers.AddRange(root.GetComponentsInChildren<TerrainModifier>(true));
        VoxelZone.RebaselineForLocationModifiers(
            s_departingModifiers, reason, waitForDestruction: true);
        s_departingModifiers.Clear();
    }

    [HarmonyPatch(typeof(TerrainModifier), "OnDestroy")]
    [HarmonyPrefix]
    private static void BeforeModifierDestroy(TerrainModifier __instance)
    {
        // Searching parents, including inactive ones, catches modifiers inside a location
        // hierarchy; modifiers already passed by a root-level capture are passed again here when
        // they are destroyed.
        if (__instance != null && __instance.GetComponentInParent<LocationProxy>(true) != null)
        {
            VoxelZone.RebaselineForLocationModifiers(
                new[] { __instance }, "before POI modifier destroy",
                waitForDestruction: true);
        }
    }

    [HarmonyPatch(typeof(TerrainModifier), "OnDestroy")]
    [HarmonyPostfix]
    private static void AfterModifierDestroy(TerrainModifier __instance)
    {
        // Runs for every destroyed modifier, whether or not it belongs to a location.
        VoxelZone.RemovePoiDepartureModifier(__instance);
    }

    [HarmonyPatch(typeof(LocationProxy), nameof(LocationProxy.SpawnLocation))]
    [HarmonyPostfix]
    private static void AfterSpawnLocation(LocationProxy __instance, bool __result)
    {
        // A failed spawn leaves nothing to rebaseline.
        if (!__result) return;
        s_departingModifiers.Clear();
        s_departingModifiers.AddRange(__instance.GetComponentsInChildren<TerrainModifier>(true));
        // Nothing departs at load, so no destruction is waited for, unlike every departure path.
        VoxelZone.RebaselineForLocationModifiers(
            s_departingModifiers, "after POI load", waitForDestruction: false);
        s_departingModifiers.Clear();
    }
}
