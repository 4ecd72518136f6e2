/*
 * Hooks four EnvMan steps so weather and environment changes take voxel terrain into account. When
 * an environment is initialized, each ParticleSystem under its particle-system objects gets a
 * VoxelPrecipitationCuller, unless weather collision is switched off or UndergroundEnv counts the
 * environment's name as underground. The other three hooks hand off to UndergroundEnv: it may
 * rescale the interpolation delta, supplies an override environment when vanilla returns none, and
 * applies lighting after SetEnv.
 */
using HarmonyLib;
using UnityEngine;
using Ralderix.Unity;

namespace Ralderix.Patches;

// Precipitation culling: every particle system of a surface environment gets a component
// that keeps its particles out of voxel-covered space. Underground environments are skipped.
[HarmonyPatch(typeof(EnvMan))]
internal static class EnvManPatches
{
    [HarmonyPatch(nameof(EnvMan.InitializeEnvironment))]
    [HarmonyPostfix]
    private static void AddVoxelPrecipitationCulling(EnvSetup env)
    {
        if (!Plugin.WeatherParticleCollisionEnabled || env == null || env.m_psystems == null) return;
        if (UndergroundEnv.IsUndergroundEnvName(env.m_name)) return;

        // Counts every system found, including ones that already carry a culler, so the log
        // reports coverage rather than new additions.
        int covered = 0;
        foreach (GameObject go in env.m_psystems)
        {
            if (go == null) continue;
            // Passing true includes inactive children, so systems disabled at initialization still
            // get a culler.
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ++covered;
                // The presence check keeps a single culler per system when the same environment is
                // initialized again.
                if (ps.GetComponent<VoxelPrecipitationCuller>() == null)
                    ps.gameObject.AddComponent<VoxelPrecipitationCuller>();
            }
        }
        if (covered > 0)
        {
            Plugin.Log.LogInfo(
                $"weather culler: env '{env.m_name}' outsideOnly={env.m_psystemsOutsideOnly} " +
                $"covers {covered} particle system(s)");
        }
    }

    [HarmonyPatch(nameof(EnvMan.InterpolateEnvironment), typeof(float))]
    [HarmonyPrefix]
    private static void SpeedVoxelUndergroundExit(EnvMan __instance, ref float dt)
    {
        // Replacing dt before the original runs means the original interpolates with whatever
        // delta UndergroundEnv returns.
        dt = UndergroundEnv.AdjustEnvironmentTransitionDelta(__instance, dt);
    }

    [HarmonyPatch(nameof(EnvMan.GetEnvironmentOverride))]
    [HarmonyPostfix]
    private static void VoxelUndergroundOverride(ref string __result)
    {
        bool vanillaOverride = !string.IsNullOrEmpty(__result);
        // Reported on every call, before any early return, so UndergroundEnv is told each time
        // whether vanilla claimed the override.
        UndergroundEnv.SetHigherPriorityOverride(vanillaOverride);
        if (vanillaOverride) return;

        // No vanilla override: use the underground environment, if there is one.
        string undergroundEnv = UndergroundEnv.GetOverrideEnvironment();
        // A null or empty underground name leaves vanilla's empty result in place.
        if (!string.IsNullOrEmpty(undergroundEnv)) __result = undergroundEnv;
    }

    [HarmonyPatch(nameof(EnvMan.SetEnv))]
    [HarmonyPostfix]
    private static void ApplyVoxelUndergroundLighting(EnvMan __instance)
    {
        UndergroundEnv.ApplyLighting(__instance);
    }
}
