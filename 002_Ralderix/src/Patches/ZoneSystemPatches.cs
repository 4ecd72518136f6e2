using HarmonyLib;
using UnityEngine;
using Ralderix;
using Ralderix.Unity;

namespace Ralderix.Patches;

/// <summary>
/// Teach ZoneSystem's ground raycasts about voxel caves. The game finds
/// ground with a downward Physics.Raycast from high above the queried point,
/// so inside a cave the ray stops on the terrain above the cave.
///
/// Fix: when the queried point is cave air, the ray starts just above the
/// point instead, so it lands on the cave floor. Ground height and ground data
/// fall back to vanilla when this ray misses; solid height reports no hit.
/// </summary>
[HarmonyPatch(typeof(ZoneSystem))]
internal static class ZoneSystemPatches
{
    /// <summary>Probe this far above p when deciding whether p is cave air.</summary>
    private const float DecisionProbeUp = 0.75f;

    /// <summary>Rays start this far above p so queries landing a touch below
    /// the surface still resolve to it.</summary>
    private const float LocalRayUp = 0.5f;

    /// <summary>Ray length; bounds how far below p the floor may lie.</summary>
    private const float LocalRayDistance = 2000f;

    /// <summary>
    /// Missing voxel data counts as solid, so such points always take the vanilla path. The probe
    /// sits above p so a point resting right on the cave floor still samples the air above it.
    /// </summary>
    private static bool IsCaveAir(Vector3 p)
    {
        return VoxelZone.TryGetCaveAir(p + Vector3.up * DecisionProbeUp, out bool air) && air;
    }

    // ---- terrain queries, p in cave air (a miss falls back to vanilla) ----

    [HarmonyPatch(nameof(ZoneSystem.GetGroundHeight), new[] { typeof(Vector3) })]
    [HarmonyPrefix]
    private static bool VoxelGetGroundHeight(ZoneSystem __instance, Vector3 p, ref float __result)
    {
        // Returning true lets vanilla run; outside caves the patch changes nothing.
        if (!IsCaveAir(p)) return true;
        if (Physics.Raycast(p + Vector3.up * LocalRayUp, Vector3.down,
                out RaycastHit hit, LocalRayDistance, __instance.m_terrainRayMask))
        {
            __result = hit.point.y;
            return false;
        }
        // A miss runs vanilla, which casts from high above and may land on the cave roof.
        return true;
    }

    [HarmonyPatch(nameof(ZoneSystem.GetGroundHeight),
        new[] { typeof(Vector3), typeof(float) },
        new[] { ArgumentType.Normal, ArgumentType.Out })]
    [HarmonyPrefix]
    private static bool VoxelGetGroundHeightOut(ZoneSystem __instance, Vector3 p, ref float height,
        ref bool __result)
    {
        if (!IsCaveAir(p)) return true;
        if (Physics.Raycast(p + Vector3.up * LocalRayUp, Vector3.down,
                out RaycastHit hit, LocalRayDistance, __instance.m_terrainRayMask))
        {
            height = hit.point.y;
            __result = true;
            return false;
        }
        return true;
    }

    /// <summary>
    /// p is passed by ref, so the caller's point is moved down to the floor it finds.
    /// </summary>
    [HarmonyPatch(nameof(ZoneSystem.GetGroundData))]
    [HarmonyPrefix]
    private static bool VoxelGetGroundData(ZoneSystem __instance, ref Vector3 p, ref Vector3 normal,
        ref Heightmap.Biome biome, ref Heightmap.BiomeArea biomeArea, ref Heightmap hmap)
    {
        if (!IsCaveAir(p)) return true;
        if (!Physics.Raycast(p + Vector3.up * LocalRayUp, Vector3.down,
                out RaycastHit hit, LocalRayDistance, __instance.m_terrainRayMask))
            return true;

        // Defaults are set first so a hit on a collider without a Heightmap still returns with all
        // outputs filled, with no biome and no heightmap.
        biome = Heightmap.Biome.None;
        biomeArea = Heightmap.BiomeArea.Everything;
        hmap = null;
        p.y = hit.point.y;
        normal = hit.normal;
        var hm = hit.collider.GetComponent<Heightmap>();
        if (hm)
        {
            biome = hm.GetBiome(hit.point, 0.02f);
            biomeArea = hm.GetBiomeArea();
            hmap = hm;
        }
        return false;
    }

    // ---- solid queries, p in cave air ----

    [HarmonyPatch(nameof(ZoneSystem.GetSolidHeight), new[] { typeof(Vector3) })]
    [HarmonyPrefix]
    private static bool VoxelGetSolidHeight(ZoneSystem __instance, Vector3 p, ref float __result)
    {
        // Unlike the out overloads, a miss here runs vanilla rather than reporting no hit.
        if (!IsCaveAir(p)) return true;
        if (Physics.Raycast(p + Vector3.up * LocalRayUp, Vector3.down,
                out RaycastHit hit, LocalRayDistance, __instance.m_solidRayMask))
        {
            __result = hit.point.y;
            return false;
        }
        return true;
    }

    [HarmonyPatch(nameof(ZoneSystem.GetSolidHeight),
        new[] { typeof(Vector3), typeof(float), typeof(int) },
        new[] { ArgumentType.Normal, ArgumentType.Out, ArgumentType.Normal })]
    [HarmonyPrefix]
    private static bool VoxelGetSolidHeightOut(ZoneSystem __instance, Vector3 p, ref float height,
        ref bool __result)
    {
        // A cave-air query never runs vanilla: it either finds the floor or reports no hit, so
        // vanilla never answers with the roof.
        if (!IsCaveAir(p)) return true;
        // Rigidbody hits do not count.
        if (Physics.Raycast(p + Vector3.up * LocalRayUp, Vector3.down,
                out RaycastHit hit, LocalRayDistance, __instance.m_solidRayMask)
            && !hit.collider.attachedRigidbody)
        {
            height = hit.point.y;
            __result = true;
        }
        else
        {
            height = 0f;
            __result = false;
        }
        return false;
    }

    [HarmonyPatch(nameof(ZoneSystem.GetSolidHeight),
        new[] { typeof(Vector3), typeof(float), typeof(Vector3), typeof(GameObject) },
        new[] { ArgumentType.Normal, ArgumentType.Out, ArgumentType.Out, ArgumentType.Out })]
    [HarmonyPrefix]
    private static bool VoxelGetSolidHeightFull(ZoneSystem __instance, Vector3 p, ref float height,
        ref Vector3 normal, ref GameObject go, ref bool __result)
    {
        if (!IsCaveAir(p)) return true;
        if (Physics.Raycast(p + Vector3.up * LocalRayUp, Vector3.down,
                out RaycastHit hit, LocalRayDistance, __instance.m_solidRayMask)
            && !hit.collider.attachedRigidbody)
        {
            height = hit.point.y;
            normal = hit.normal;
            go = hit.collider.gameObject;
            __result = true;
        }
        else
        {
            // Every out value is set on a miss, so callers never read stale values.
            height = 0f;
            normal = Vector3.zero;
            go = null;
            __result = false;
        }
        return false;
    }
}
