using HarmonyLib;
using UnityEngine;

namespace Ralderix.Patches;

// ClutterSystem.GetGroundInfo uses the hit collider's Heightmap without testing it for null,
// so a heightmap-layer collider that carries none makes it throw. Report "no ground" for
// exactly that case and leave every other hit to the original.
[HarmonyPatch(typeof(ClutterSystem), nameof(ClutterSystem.GetGroundInfo))]
internal static class ClutterPatches
{
    [HarmonyPrefix]
    private static bool NullHeightmapIsNoGround(Vector3 p, out Vector3 point, out Vector3 normal,
                                               out Heightmap hmap, out Heightmap.Biome biome,
                                               ref bool __result)
    {
        // Any collider WITH a Heightmap still takes the unmodified path.
        if (Physics.Raycast(p + Vector3.up * 500f, Vector3.down, out var hit,
                1000f, ClutterSystem.instance.m_placeRayMask) &&
            hit.collider.GetComponent<Heightmap>() == null)
        {
            // These outputs go with a false result, so none of them describes real ground.
            point = p; normal = Vector3.up; hmap = null; biome = Heightmap.Biome.Meadows;
            __result = false;
            return false;  // null-heightmap case handled: no ground, skip original.
        }
        // C# requires every out parameter to be assigned on this path too; the original runs next
        // and writes its own values over these.
        point = default; normal = default; hmap = null; biome = Heightmap.Biome.None;
        return true;       // fall through to the original.
    }
}
