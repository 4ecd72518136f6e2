/*
 * Holds two patch groups. HeightmapPatches makes a Heightmap defer to a VoxelZone on the same
 * object: while that zone is active, collision and render mesh rebuilds are skipped and the
 * world-level depth limit reads false; after ApplySettings and Regenerate the zone is brought up
 * to date. HoeProgressionPatches lets HoeProgression override crafting data for the hoe:
 * ingredient amounts, crafting station and station level, plus an extra nearby-station test. After
 * each piece-table availability update, it also strips brush pieces whose carver mode is not
 * enabled for the player.
 */
using HarmonyLib;
using UnityEngine;
using Ralderix.Unity;

namespace Ralderix.Patches;

[HarmonyPatch(typeof(Heightmap))]
internal static class HeightmapPatches
{
    /// <summary>
    /// The zone must both exist and report IsActive; a present but inactive zone leaves the vanilla
    /// meshes and depth limit untouched.
    /// </summary>
    private static bool HasActiveVoxelZone(Heightmap hmap) =>
        hmap.TryGetComponent<VoxelZone>(out var zone) && zone.IsActive;

    // An active voxel zone supplies its own chunk meshes and colliders, so the heightmap
    // must neither collide nor render a second full-field mesh.
    [HarmonyPatch(nameof(Heightmap.RebuildCollisionMesh))]
    [HarmonyPrefix]
    private static bool SkipCollisionMesh(Heightmap __instance) => !HasActiveVoxelZone(__instance);

    /// <summary>
    /// Uses the same gate as the collision mesh; returning false skips the original, so no render
    /// mesh is built while the zone is active.
    /// </summary>
    [HarmonyPatch(nameof(Heightmap.RebuildRenderMesh))]
    [HarmonyPrefix]
    private static bool SkipRenderMesh(Heightmap __instance) => !HasActiveVoxelZone(__instance);

    // ApplySettings still runs on the heightmap; mirror its render settings onto the zone.
    [HarmonyPatch(nameof(Heightmap.ApplySettings))]
    [HarmonyPostfix]
    private static void AfterApplySettings(Heightmap __instance)
    {
        // Unlike the mesh skips, this does not require IsActive: any attached zone is synced.
        if (__instance.TryGetComponent<VoxelZone>(out var zone)) zone.SyncTerrainRenderSettings();
    }

    [HarmonyPatch(nameof(Heightmap.Regenerate))]
    [HarmonyPostfix]
    private static void AfterRegenerate(Heightmap __instance)
    {
        // Called for every regenerated heightmap, with or without a zone, and before the zone's
        // own handler.
        VoxelZone.NotifyHeightmapRegenerated(__instance);
        // Runs after the original Regenerate, so the zone reacts to heights that have already been
        // rebuilt.
        if (__instance.TryGetComponent<VoxelZone>(out var zone)) zone.OnHeightsRegenerated();
    }

    // A heightmap with an active voxel zone never reports the world-level depth limit.
    [HarmonyPatch(nameof(Heightmap.AtMaxWorldLevelDepth))]
    [HarmonyPrefix]
    private static bool UnlimitedDepth(Heightmap __instance, ref bool __result)
    {
        // Without an active zone, the original computes the result.
        if (!HasActiveVoxelZone(__instance)) return true;
        // Forcing false and skipping the original means vanilla's depth test is never consulted
        // for voxel-backed heightmaps.
        __result = false;
        return false;
    }
}

// Brush mode buttons are Valheim pieces, so a disabled mode must disappear from the hoe menu
// while availability can still rebuild it when the mode becomes available again.
[HarmonyPatch]
internal static class HoeProgressionPatches
{
    /// <summary>
    /// Applies to every requirement, not only hoe ones; HoeProgression decides through
    /// TryGetRequirementAmount, and when it declines, vanilla's amount stands.
    /// </summary>
    [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
    [HarmonyPostfix]
    private static void UseExactLevelIngredientAmount(Piece.Requirement __instance,
                                                      int qualityLevel,
                                                      ref int __result)
    {
        if (HoeProgression.TryGetRequirementAmount(__instance, qualityLevel, out int amount))
            __result = amount;
    }

    /// <summary>
    /// Only recipes HoeProgression identifies as the hoe get the configured level for the requested
    /// quality; all others keep vanilla's level.
    /// </summary>
    [HarmonyPatch(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel))]
    [HarmonyPostfix]
    private static void UseConfiguredHoeStationLevel(Recipe __instance, int quality,
                                                     ref int __result)
    {
        if (HoeProgression.IsHoeRecipe(__instance))
            __result = HoeProgression.GetRequiredStationLevel(quality);
    }

    [HarmonyPatch(typeof(Recipe), nameof(Recipe.GetRequiredStation))]
    [HarmonyPostfix]
    private static void UseConfiguredHoeCraftingStation(Recipe __instance,
                                                        ref CraftingStation __result)
    {
        if (HoeProgression.IsHoeRecipe(__instance))
            __result = HoeProgression.GetRequiredCraftingStation();
    }

    /// <summary>
    /// The type list pins the overload that takes a Recipe, a discover flag and two ints.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Recipe),
                  typeof(bool), typeof(int), typeof(int))]
    [HarmonyPostfix]
    private static void RequireAdditionalNearbyStations(Player __instance, Recipe recipe,
                                                        bool discover, int qualityLevel,
                                                        ref bool __result)
    {
        // Only tightens the result: a false answer is never turned true, and discovery checks are
        // left as vanilla decided.
        if (__result && !discover && HoeProgression.IsHoeRecipe(recipe) &&
            !HoeProgression.AreNearbyStationsAvailable(__instance, qualityLevel))
        {
            __result = false;
        }
    }

    /// <summary>
    /// The nested class carries the UpdateAvailable target, so its postfix runs after every
    /// availability rebuild.
    /// </summary>
    [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
    private static class HoeMenuAvailability
    {
        [HarmonyPostfix]
        private static void RemoveUnavailable(PieceTable __instance, Player player)
        {
            // Removes from all three collections, so the category lists, the available set and the
            // enabled set agree.
            foreach (var pieces in __instance.m_availablePiecesByCategory)
                pieces.RemoveAll(piece => IsUnavailable(piece, player));
            __instance.m_availablePieces.RemoveWhere(piece => IsUnavailable(piece, player));
            __instance.m_enabledPieces.RemoveWhere(piece => IsUnavailable(piece, player));
        }

        private static bool IsUnavailable(Piece piece, Player player)
        {
            var op = piece != null ? piece.GetComponent<CarverOp>() : null;
            // Pieces without a CarverOp, and those in Tear mode, are never removed; any other
            // carver piece goes when its mode is not enabled for this player.
            return op != null && op.Mode != CarverMode.Tear &&
                   !HoeProgression.IsModeEnabled(op.Mode, player);
        }
    }
}
