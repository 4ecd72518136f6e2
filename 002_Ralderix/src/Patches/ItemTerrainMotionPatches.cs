using HarmonyLib;
using Ralderix.Unity;

namespace Ralderix.Patches;

// A detached item may project its visual above terrain, but ZSyncTransform's owner update must
// not overwrite that projected transform back to item.Position. Piece conversion and OnDestroy
// release the item before any vanilla code moves it.
[HarmonyPatch]
internal static class ItemTerrainMotionPatches
{
    [HarmonyPatch(typeof(MonoUpdaters), "FixedUpdate")]
    [HarmonyPrefix]
    private static void BeforePhysics()
    {
        ItemTerrainMotion.BeforePhysics();
    }

    [HarmonyPatch(typeof(ZSyncTransform), nameof(ZSyncTransform.OwnerSync))]
    [HarmonyPrefix]
    private static bool HoldItemOwnerSync(ZSyncTransform __instance)
    {
        // Skips the owner sync while Refresh reports that the projected transform is held; objects
        // without an ItemDrop always sync normally.
        return !__instance.TryGetComponent(out ItemDrop item) ||
               !ItemTerrainMotion.Refresh(item, spawning: false);
    }

    [HarmonyPatch(typeof(ItemDrop), "OnDestroy")]
    [HarmonyPrefix]
    private static void BeforeItemDestroyed(ItemDrop __instance)
    {
        // Released before the vanilla body runs, so no held projection outlives the item.
        ItemTerrainMotion.Release(__instance, false);
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.MakePiece))]
    [HarmonyPrefix]
    private static void BeforeItemBecomesPiece(ItemDrop __instance)
    {
        ItemTerrainMotion.Release(__instance, false);
    }
}
