using HarmonyLib;
using UnityEngine;
using Ralderix.Unity;

namespace Ralderix.Patches;

// Fireplace.CheckUnderTerrain compares the flame against the heightmap, which does not
// match carved voxel terrain. Where a voxel zone answers, decide the blocked state from the
// voxel solid test plus vanilla's cover raycast and smoke check; a failed query (no zone)
// falls through to vanilla.
[HarmonyPatch(typeof(Fireplace), nameof(Fireplace.CheckUnderTerrain))]
internal static class FireplacePatches
{
    [HarmonyPrefix]
    private static bool VoxelCheckUnderTerrain(Fireplace __instance)
    {
        Vector3 sample = __instance.transform.position
            + Vector3.up * __instance.m_checkTerrainOffset;
        if (!VoxelZone.TryGetSolidAtContinuous(sample, out bool solid)) return true;

        // Match the native function when the voxel zone answers: reset the flag first,
        // and skip the remaining checks when cover checking is disabled.
        __instance.m_blocked = false;
        if (__instance.m_disableCoverCheck) return false;

        // A solid voxel at the sample point blocks the fire outright, without the cover raycast.
        if (solid)
        {
            __instance.m_blocked = true;
            return false;
        }
        // Cover check: any collider on the solid mask within 0.5 m straight above the cover offset
        // blocks the flame.
        if (Physics.Raycast(
                __instance.transform.position + Vector3.up * __instance.m_coverCheckOffset,
                Vector3.up, out _, 0.5f, Fireplace.m_solidRayMask))
        {
            __instance.m_blocked = true;
        }
        else if (__instance.m_smokeSpawner != null && __instance.m_smokeSpawner.IsBlocked())
        {
            __instance.m_blocked = true;
        }
        // Every path where the voxel zone answered returns false, so the heightmap-based original
        // never overwrites m_blocked.
        return false;
    }
}
