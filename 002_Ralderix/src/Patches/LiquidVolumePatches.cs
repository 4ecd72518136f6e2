using HarmonyLib;
using Ralderix.Unity;

namespace Ralderix.Patches;

// Keep the tar policy's registry of liquid volumes in step with their lifetime.
[HarmonyPatch(typeof(LiquidVolume))]
internal static class LiquidVolumePatches
{
    [HarmonyPatch("Awake")]
    [HarmonyPostfix]
    private static void RegisterTarVolume(LiquidVolume __instance) => TarPolicy.Register(__instance);

    /// <summary>
    /// As a prefix, the volume leaves the registry before its own teardown runs.
    /// </summary>
    [HarmonyPatch(nameof(LiquidVolume.OnDestroy))]
    [HarmonyPrefix]
    private static void UnregisterTarVolume(LiquidVolume __instance) => TarPolicy.Unregister(__instance);
}
