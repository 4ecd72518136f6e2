using HarmonyLib;
using Ralderix.Core;
using Ralderix.Unity;

namespace Ralderix.Patches;

// Cover.IsUnderRoof only sees colliders. When it finds no roof, also consult the voxel
// zone's sky occlusion at the queried position.
[HarmonyPatch(typeof(Cover))]
internal static class CoverPatches
{
    [HarmonyPatch(nameof(Cover.IsUnderRoof))]
    [HarmonyPostfix]
    private static void IncludeVoxelRoof(UnityEngine.Vector3 startPos, ref bool __result)
    {
        // Voxel roofs only ADD coverage here: a vanilla hit stands as it is.
        if (__result) return;
        bool voxelAnswered = VoxelZone.TryGetSkyOccluded(startPos, out var occluded);
        // vanillaUnderRoof is false here because a vanilla hit already returned above; the policy is also
        // told whether any voxel zone answered.
        __result = SkyOcclusionPolicy.IsUnderRoof(vanillaUnderRoof: false, voxelAnswered, occluded);
    }
}
