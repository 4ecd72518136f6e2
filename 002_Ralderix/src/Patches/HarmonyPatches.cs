using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Ralderix.Core;
using Ralderix.Unity;

namespace Ralderix.Patches
{
    // === Player/item burial prevention ===
    //
    // When terrain changes, players and items sitting on the old surface can
    // end up inside voxel solid. The vanilla safety checks (UnderWorldCheck,
    // TerrainCheck, PositionCheck) only know the heightmap surface, so they
    // cannot see voxel zones.
    //
    // These prefixes run a voxel rescue FIRST: while terrain cannot be
    // simulated at the subject the check is skipped; outside voxel zones
    // vanilla runs unchanged; a subject found in solid is relocated out of
    // it, keeping two voxels of headroom for characters and one for items.
    // If no free position is found, the vanilla check runs.
    [HarmonyPatch]
    internal static class RescuePatches
    {
        [HarmonyPatch(typeof(Character), nameof(Character.UnderWorldCheck))]
        [HarmonyPrefix]
        static bool VoxelCharacterUnderWorldCheck(Character __instance)
        {
            // Returning false skips vanilla, so a heightmap-only check never moves the subject
            // while voxel terrain is not ready.
            if (!TerrainSimulationReadiness.CanSimulate(
                __instance.transform.position, "character rescue"))
                return false;
            // A false result means the probe is outside a voxel zone, and vanilla runs unchanged.
            // The probe sits 1 unit above the feet.
            if (!VoxelZone.TryGetSolidAt(
                    __instance.transform.position + Vector3.up,
                    out bool solid))
                return true;
            // With solid false, the vanilla check is skipped. With solid true and no free position
            // found, vanilla runs.
            if (solid
                && VoxelZone.TryRelocateOutOfSolid(
                       __instance.transform.position, 1f,
                       2, out var pos))
            {
                // Transform and rigidbody are moved together and velocity is zeroed, so physics
                // resumes from the rescued position at rest.
                __instance.transform.position = pos;
                __instance.m_body.position = pos;
                __instance.m_body.linearVelocity = Vector3.zero;
                Plugin.Log.LogInfo(
                    $"unburied '{__instance.name}' locally at {pos}");
                return false;
            }

            return solid;
        }

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.TerrainCheck))]
        [HarmonyPrefix]
        static bool VoxelItemTerrainCheck(ItemDrop __instance)
        {
            if (!TerrainSimulationReadiness.CanSimulate(
                __instance.transform.position, "item rescue"))
                return false;
            // Items probe 0.5 units up, matching ItemProbeUp.
            if (!VoxelZone.TryGetSolidAt(
                    __instance.transform.position + Vector3.up * 0.5f,
                    out bool solid))
                return true;
            if (solid
                && VoxelZone.TryRelocateOutOfSolid(
                       __instance.transform.position, 0.5f,
                       1, out var pos))
            {
                __instance.transform.position = pos;
                // Items may have no rigidbody; only the transform is moved then.
                if (__instance.m_body != null)
                {
                    __instance.m_body.position = pos;
                    __instance.m_body.linearVelocity = Vector3.zero;
                }

                return false;
            }

            return solid;
        }

        [HarmonyPatch(typeof(TombStone), nameof(TombStone.PositionCheck))]
        [HarmonyPrefix]
        static bool VoxelTombStonePositionCheck(TombStone __instance)
        {
            if (!TerrainSimulationReadiness.CanSimulate(
                __instance.transform.position, "tombstone rescue"))
                return false;
            if (!VoxelZone.TryGetSolidAt(
                    __instance.transform.position + Vector3.up,
                    out bool solid))
                return true;
            if (solid
                && VoxelZone.TryRelocateOutOfSolid(
                       __instance.transform.position, 1f,
                       2, out var pos))
            {
                __instance.transform.position = pos;
                if (__instance.m_body != null)
                {
                    __instance.m_body.position = pos;
                    __instance.m_body.linearVelocity = Vector3.zero;
                }

                return false;
            }

            return solid;
        }
    }

    // === Spawn placement ===
    //
    // - Hold: while a tracked spawn point (logout point or custom spawn
    //   point) lies in an active voxel zone whose authority is not yet
    //   resolved, FindSpawnPoint returns pending instead of running the
    //   vanilla search, and vanilla retries. Once authority resolves, the
    //   search runs; the cap guards a zone that never resolves.
    // - Unburial: after Character.Awake and ItemDrop.Awake, the owner
    //   relocates any non-player spawn found inside voxel solid.
    [HarmonyPatch]
    internal static class SpawnPlacementPatches
    {
        // Character vs. item probe positions: must mirror RescuePatches.
        const float CharacterProbeUp = 1f;
        const float ItemProbeUp = 0.5f;
        // Items probe mid-body, so an item needs one voxel less headroom
        // than a character.
        const int CharacterHeadroomVoxels = 2;
        const int ItemHeadroomVoxels = 1;

        /// <summary>
        /// -1 means no hold is running. realtimeSinceStartup keeps counting whatever Time.timeScale
        /// is.
        /// </summary>
        static float s_holdSince = -1f;

        const float MaxHoldSeconds = 30f;

        // One-time record of a hold that gave up, so an operator can tell
        // why a player spawned on the vanilla surface; re-armed per
        // respawn.
        static bool s_holdCapWarned = false;

        // A respawn never inherits an old hold's state.
        [HarmonyPatch(typeof(Game), nameof(Game._RequestRespawn))]
        [HarmonyPostfix]
        static void ResetHoldState()
        {
            s_holdSince = -1f;
            s_holdCapWarned = false;
        }
        [HarmonyPatch(typeof(Game), nameof(Game.FindSpawnPoint))]
        [HarmonyPrefix]
        static bool HoldSpawnUntilAuthorityResolved(
            Game __instance, float dt,
            ref Vector3 point, ref bool usedLogoutPoint, ref bool __result)
        {
            if (!Plugin.AutoSkinEnabled)
                return true;

            var profile = __instance.m_playerProfile;
            if (profile == null)
                return true;

            // Tracked search point: the logout point (unless respawning
            // after death) before the custom spawn point.
            Vector3 trackedPoint;
            if (!__instance.m_respawnAfterDeath && profile.HaveLogoutPoint())
                trackedPoint = profile.GetLogoutPoint();
            else if (profile.HaveCustomSpawnPoint())
                trackedPoint = profile.GetCustomSpawnPoint();
            else
                return true; // nothing tracked: vanilla search.

            var trackedZone = ZoneSystem.GetZone(trackedPoint).ToVector2i();
            var resolvedZone = VoxelZone.ProbeZone(trackedPoint);
            // Pending means active and not yet resolved, so an inactive zone never holds the
            // spawn.
            bool trackedPending = VoxelZone.HasActiveZone(trackedZone)
                && !VoxelZone.AuthorityResolvedIn(trackedZone);
            // The zone from ProbeZone is tested only when it differs from the point's grid zone,
            // so no zone is tested twice.
            bool resolvedPending = resolvedZone != trackedZone
                && VoxelZone.HasActiveZone(resolvedZone)
                && !VoxelZone.AuthorityResolvedIn(resolvedZone);
            if (!(trackedPending || resolvedPending))
            {
                // Logged only when a hold had actually started; the reset lets the next hold time
                // from zero.
                if (s_holdSince >= 0f)
                {
                    Plugin.Log.LogInfo(
                        $"spawn hold released after " +
                        $"{Time.realtimeSinceStartup - s_holdSince:F1}s " +
                        $"(authority state resolved)");
                    s_holdSince = -1f;
                }
                return true;
            }

            // The first pending call starts the timer. Past the cap, every later call runs
            // vanilla, because s_holdSince is not cleared until a respawn or a resolution.
            if (s_holdSince < 0f)
                s_holdSince = Time.realtimeSinceStartup;
            else if (Time.realtimeSinceStartup - s_holdSince > MaxHoldSeconds)
            {
                // For example, a hold started at 100.0 s gives way at 130.1 s, since 30.1 > 30;
                // the warning is logged only once.
                if (!s_holdCapWarned)
                {
                    s_holdCapWarned = true;
                    Plugin.Log.LogWarning(
                        $"spawn target at {trackedPoint} did not install " +
                        $"verified voxel authority " +
                        $"state within {MaxHoldSeconds:F0}s — spawning on " +
                        $"the vanilla surface instead");
                }
                return true;
            }

            // Keep vanilla's respawn wait advancing while the spawn is held.
            __instance.m_respawnWait += dt;

            // Keep the tracked point's area loading while its authority
            // installs.
            ZNet.instance?.SetReferencePosition(trackedPoint);
            // These outputs are placeholders; returning false skips the vanilla search.
            point = Vector3.zero;
            usedLogoutPoint = false;
            __result = false;   // pending -> vanilla retries
            return false;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
        [HarmonyPostfix]
        static void UnburyCharacterOnSpawn(Character __instance)
        {
            // Players are left to the spawn hold and to the UnderWorldCheck rescue.
            if (!__instance.IsPlayer())
                TryUnbury(__instance.m_nview, __instance.transform,
                    __instance.m_body, CharacterProbeUp,
                    CharacterHeadroomVoxels, __instance.name);
        }

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
        [HarmonyPostfix]
        static void UnburyItemOnSpawn(ItemDrop __instance)
        {
            // When Refresh returns true, the item is not relocated here as well.
            if (ItemTerrainMotion.Refresh(__instance, spawning: true))
                return;

            TryUnbury(__instance.m_nview, __instance.transform,
                __instance.m_body, ItemProbeUp, ItemHeadroomVoxels,
                __instance.name);
        }

        static void TryUnbury(
            ZNetView nview, Transform transform, Rigidbody body,
            float probeUp, int headroomVoxels, string what)
        {
            // Only the owner relocates its spawns.
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
                return;
            // This runs once per Awake. A spawn where terrain is not ready is left where it is.
            if (!TerrainSimulationReadiness.CanSimulate(
                transform.position, "spawn placement"))
                return;

            if (!VoxelZone.TryRelocateOutOfSolid(
                transform.position, probeUp, headroomVoxels,
                out var pos))
                return;

            var before = transform.position;
            transform.position = pos;
            if (body != null)
            {
                body.position = pos;
                body.linearVelocity = Vector3.zero;
            }

            Plugin.Log.LogInfo(
                $"unburied spawned '{what}' {before} -> {pos}");
        }
    }

    // === Terrain authoring and compatibility patches ===
    [HarmonyPatch(typeof(TerrainComp))]
    internal static class TerrainCompPatches
    {
        /// <summary>
        /// A stable hash gives every peer the same key; string.GetHashCode can differ between
        /// processes.
        /// </summary>
        internal static readonly int VoxelDataHash =
            "voxelterrain_field".GetStableHashCode();

        // Height-bearing TerrainOp fields are vanilla's replication path and
        // therefore must be cleared locally. TerrainOpPatches intercepts the
        // resulting Awake and submits that intent into authority.
        [HarmonyPatch(nameof(TerrainComp.DoOperation))]
        [HarmonyPrefix]
        static void SuppressLegacyHeightAuthor(ref TerrainOp.Settings modifier)
        {
            // Paint-only ops and null settings pass through untouched.
            if (modifier == null || (
                    !modifier.m_level && !modifier.m_raise && !modifier.m_smooth))
                return;

            // The settings are replaced with a copy instead of being edited, so the caller's
            // object keeps its height flags. Every non-height field is copied so paint still
            // applies; a field added to TerrainOp.Settings must be added here too, or it falls
            // back to its default.
            modifier = new TerrainOp.Settings
            {
                m_level = false,
                m_raise = false,
                m_smooth = false,
                m_levelOffset = modifier.m_levelOffset,
                m_levelRadius = modifier.m_levelRadius,
                m_square = modifier.m_square,
                m_raiseRadius = modifier.m_raiseRadius,
                m_raisePower = modifier.m_raisePower,
                m_raiseDelta = modifier.m_raiseDelta,
                m_smoothRadius = modifier.m_smoothRadius,
                m_smoothPower = modifier.m_smoothPower,
                m_paintCleared = modifier.m_paintCleared,
                m_paintHeightCheck = modifier.m_paintHeightCheck,
                m_paintType = modifier.m_paintType,
                m_paintRadius = modifier.m_paintRadius,
                m_paintStrength = modifier.m_paintStrength,
                m_paintExp = modifier.m_paintExp,
                m_paintCurve = modifier.m_paintCurve,
                m_rotation = modifier.m_rotation,
                m_sides = modifier.m_sides,
                m_addMedianMax = modifier.m_addMedianMax,
                m_centerMultiplicationFactor =
                    modifier.m_centerMultiplicationFactor,
                m_pointMultiplicationFactor =
                    modifier.m_pointMultiplicationFactor,
                m_halfOffset = modifier.m_halfOffset
            };
        }

        [HarmonyPatch(nameof(TerrainComp.UpgradeTerrain), new Type[] {
            typeof(Heightmap) })]
        [HarmonyPrefix]
        static bool SkipUpgradeTerrainOnVoxelZones(
            Heightmap hmap, ref bool __result)
        {
            // Only zones that are active or pending are skipped; every other heightmap gets the
            // vanilla upgrade.
            if (hmap == null
                || !hmap.TryGetComponent(out VoxelZone zone)
                || (!zone.IsActive && !zone.IsPending))
                return true;

            Plugin.Log.LogInfo(
                $"optterrain: skipped authority voxel zone at " +
                $"{hmap.transform.position}");
            // Reports that no upgrade happened.
            __result = false;
            return false;
        }
    }

    // === Terrain writes ===
    //
    // Height-affecting TerrainOp intents are submitted to authority.
    // TerrainComp clears the legacy height fields inside DoOperation, so the
    // vanilla Awake cannot apply them. A paint-clear stays vanilla for
    // paint, then submits its height intent through this patch. Authority
    // computes the voxel mutation from that intent.
    [HarmonyPatch]
    internal static class TerrainOpPatches
    {
        // One Player.TryPlacePiece may run several terrain modifiers. Record
        // whether any of them succeeded for the placement as a whole.
        static bool s_playerPlacementInProgress;
        static bool s_playerPlacementObserved;
        static bool s_playerPlacementSucceeded;

        [HarmonyPatch(typeof(TerrainOp), nameof(TerrainOp.Awake))]
        [HarmonyPrefix]
        static bool SubmitAuthoritativeHeightOperations(TerrainOp __instance)
        {
            // With terrain ops force-disabled, vanilla Awake handles the op itself.
            if (TerrainOp.m_forceDisableTerrainOps
                || __instance == null)
                return true;

            var s = __instance.m_settings;
            if (s == null || (!s.m_level && !s.m_raise && !s.m_smooth))
                return true;

            bool voxelAuthorityHandled = false;
            // Captured before the flags are cleared below; once m_raise is reset, a lowering raise
            // can no longer be told apart.
            bool raisedBelowSurface = s.m_raise && s.m_raiseDelta < 0f;
            if (s.m_level)
            {
                // Each requested kind is submitted as its own intent. An op with both level and
                // raise sends two intents and is handled if either is accepted.
                voxelAuthorityHandled |= Submit(
                    __instance,
                    AuthorityOperationKind.Level,
                    s.m_levelRadius, "level terrain");
            }
            if (s.m_raise)
            {
                voxelAuthorityHandled |= Submit(
                    __instance,
                    AuthorityOperationKind.Raise,
                    s.m_raiseRadius, "raise terrain");
            }
            if (s.m_smooth)
            {
                voxelAuthorityHandled |= Submit(
                    __instance,
                    AuthorityOperationKind.Smooth,
                    s.m_smoothRadius, "smooth terrain");
            }
            // A paint-clear counts as success even when every submission failed, because its paint
            // still applies through vanilla.
            RecordPlayerPlacement(s.m_paintCleared || voxelAuthorityHandled);

            // Clear the height fields so vanilla no longer applies them; a
            // lowering raise spawns nothing on placement.
            s.m_level = false;
            s.m_raise = false;
            s.m_smooth = false;
            // Lowering raises spawn nothing on placement.
            if (raisedBelowSurface)
                __instance.m_spawnOnPlaced = null;

            // Keep paint behavior identical without making compatible
            // height edits executable in ordinary local Awake.
            if (s.m_paintCleared)
                return true;

            // OnPlaced runs only when authority accepted at least one intent. The object is
            // destroyed either way, so vanilla Awake never runs for a height op without
            // paint-clear.
            if (voxelAuthorityHandled)
                __instance.OnPlaced();

            UnityEngine.Object.Destroy(__instance.gameObject);
            return false;
        }

        static bool Submit(
            TerrainOp operation,
            AuthorityOperationKind kind,
            float radius,
            string label)
        {
            var s = operation.m_settings;
            var position = operation.transform.position;
            string error;
            try
            {
                // Support is ignored only for a lowering raise while a run button is held.
                bool ignoreSupport = kind == AuthorityOperationKind.Raise
                    && s.m_raiseDelta < 0f
                    && (ZInput.GetButton("Run") || ZInput.GetButton("JoyRun"));
                // The hash stays 0 for any op other than a lowering raise, and also when no prefab
                // is found.
                int materialHash = 0;
                if (kind == AuthorityOperationKind.Raise
                    && s.m_raiseDelta < 0f)
                {
                    // Identify the held tool's prefab so successive ticks of
                    // one gesture share a material hash.
                    var tool = Player.m_localPlayer?.GetRightItem();
                    var prefab = tool?.m_dropPrefab;
                    // When the item has no drop prefab, it is looked up through ObjectDB by its
                    // shared data.
                    if (prefab == null
                        && tool?.m_shared != null
                        && ObjectDB.instance != null)
                        prefab = ObjectDB.instance.GetItemPrefab(tool.m_shared);
                    materialHash = prefab == null
                        ? 0
                        : prefab.name.GetStableHashCode();
                }
                // The direction is always straight up, and every setting is sent whatever the
                // kind.
                var intent = new TerrainOperationIntent(
                    kind, ToFloat3(position),
                    new Float3(0f, 1f, 0f), radius,
                    s.m_levelOffset, s.m_smoothPower, s.m_raiseDelta,
                    s.m_raisePower, s.m_square, ignoreSupport,
                    materialHash);

                if (AuthorityClientOperationRuntime.TrySubmit(
                    AuthorityTransportRuntime.Client,
                    intent,
                    label,
                    position,
                    playDestructionEffect: false,
                    out _,
                    out error))
                    return true;
            }
            catch (ArgumentException exception)
            {
                // Only ArgumentException is turned into a message; any other exception propagates
                // out of the Awake prefix.
                error = label + ": " + exception.Message;
            }

            if (!string.IsNullOrEmpty(error) && Player.m_localPlayer != null)
                Player.m_localPlayer.Message(
                    MessageHud.MessageType.TopLeft, error);
            return false;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        [HarmonyPrefix]
        static void BeginPlayerPlacement()
        {
            s_playerPlacementInProgress = true;
            s_playerPlacementObserved = false;
            s_playerPlacementSucceeded = false;
        }

        // A placement whose terrain modifiers all failed is reported as
        // failed.
        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        [HarmonyFinalizer]
        static Exception CompletePlayerPlacement(
            ref bool __result, Exception __exception)
        {
            // Only a true result is ever flipped. A placement that ran no height op, or that
            // threw, keeps its result.
            if (__exception == null
                && __result
                && s_playerPlacementObserved
                && !s_playerPlacementSucceeded)
            {
                __result = false;
            }

            // A finalizer always runs, so the placement state is cleared even when TryPlacePiece
            // throws.
            s_playerPlacementInProgress = false;
            s_playerPlacementObserved = false;
            s_playerPlacementSucceeded = false;
            return __exception;
        }

        static void RecordPlayerPlacement(bool succeeded)
        {
            // Terrain ops run outside TryPlacePiece are not recorded.
            if (!s_playerPlacementInProgress)
                return;

            s_playerPlacementObserved = true;
            s_playerPlacementSucceeded |= succeeded;
        }
        static Float3 ToFloat3(Vector3 value) =>
            new Float3(value.x, value.y, value.z);
    }

    // === World simulation validation ===
    //
    // Voxel terrain changes the relationship between a build and Unity's
    // environment probes. Vanilla's decay, production, floating and static
    // rescue checks treat those probes as gameplay instructions, so hold
    // them while terrain at the affected position cannot be simulated.
    [HarmonyPatch]
    internal static class TerrainSimulationPatches
    {
        [HarmonyPatch(typeof(WearNTear),
            nameof(WearNTear.UpdateWear))]
        [HarmonyPrefix]
        static bool HoldBuildingWear(
            WearNTear __instance, float time)
        {
            // Invalid, non-owned or not-due pieces go straight to vanilla unchanged.
            if (!__instance.m_nview.IsValid()
                || !__instance.m_nview.IsOwner()
                || !__instance.ShouldUpdate(time))
                return true;

            // Collider data is set up before m_bounds is read below.
            if (__instance.m_colliders == null)
                __instance.SetupColliders();

            // Starting from a zero-size box at the piece keeps the piece position inside the
            // bounds even when m_bounds is empty.
            var bounds = new Bounds(
                __instance.transform.position, Vector3.zero);
            foreach (var bound in __instance.m_bounds)
            {
                // m_size is treated as a half-extent and rotated per axis. Summing absolute
                // components gives the axis-aligned box around the rotated one. Example: a size of
                // (1,2,0.5) rotated 90° about Y gives axes (0,0,-1), (0,2,0), (0.5,0,0), so the
                // extent is (0.5,2,1) and the Bounds size is (1,4,2).
                var axisX = bound.m_rot * new Vector3(
                    bound.m_size.x, 0f, 0f);
                var axisY = bound.m_rot * new Vector3(
                    0f, bound.m_size.y, 0f);
                var axisZ = bound.m_rot * new Vector3(
                    0f, 0f, bound.m_size.z);
                var extent = new Vector3(
                    Mathf.Abs(axisX.x) + Mathf.Abs(axisY.x)
                        + Mathf.Abs(axisZ.x),
                    Mathf.Abs(axisX.y) + Mathf.Abs(axisY.y)
                        + Mathf.Abs(axisZ.y),
                    Mathf.Abs(axisX.z) + Mathf.Abs(axisY.z)
                        + Mathf.Abs(axisZ.z));
                // Encapsulate each collider bound, including its extent and
                // rotation.
                bounds.Encapsulate(new Bounds(bound.m_pos, extent * 2f));
            }

            // The whole footprint must be simulatable, not just the pivot.
            return TerrainSimulationReadiness.CanSimulate(
                bounds, "building wear");
        }

        // Production and manual output wait until terrain at the smelter and
        // its output point can be simulated.
        [HarmonyPatch(typeof(Smelter), nameof(Smelter.UpdateSmelter))]
        [HarmonyPrefix]
        static bool HoldProduction(Smelter __instance)
        {
            return CanProduce(__instance);
        }

        [HarmonyPatch(typeof(Smelter), nameof(Smelter.RPC_EmptyProcessed))]
        [HarmonyPrefix]
        static bool HoldManualOutput(Smelter __instance)
        {
            return CanProduce(__instance);
        }

        static bool CanProduce(Smelter smelter)
        {
            // Only the owner is held; other peers run vanilla unchanged.
            if (smelter.m_nview == null
                || !smelter.m_nview.IsValid()
                || !smelter.m_nview.IsOwner())
                return true;

            bool canSimulate = TerrainSimulationReadiness.CanSimulate(
                smelter.transform.position, "production");
            if (smelter.m_outputPoint != null)
            {
                // &= evaluates the output check even when the first check already failed.
                canSimulate &= TerrainSimulationReadiness.CanSimulate(
                    smelter.m_outputPoint.position, "production output");
            }
            return canSimulate;
        }

        [HarmonyPatch(typeof(Floating),
            nameof(Floating.TerrainCheck))]
        [HarmonyPrefix]
        static bool HoldFloatingRescue(Floating __instance)
        {
            return TerrainSimulationReadiness.CanSimulate(
                __instance.transform.position, "floating rescue");
        }

        [HarmonyPatch(typeof(StaticPhysics),
            nameof(StaticPhysics.PushUp))]
        [HarmonyPrefix]
        static bool HoldStaticRescue(StaticPhysics __instance)
        {
            return TerrainSimulationReadiness.CanSimulate(
                __instance.transform.position, "static rescue");
        }

        [HarmonyPatch(typeof(StaticPhysics),
            nameof(StaticPhysics.CheckFall))]
        [HarmonyPrefix]
        static bool HoldStaticFallCheck(StaticPhysics __instance)
        {
            return CanFall(__instance);
        }

        [HarmonyPatch(typeof(StaticPhysics),
            nameof(StaticPhysics.FallUpdate))]
        [HarmonyPrefix]
        static bool HoldStaticFall(StaticPhysics __instance)
        {
            return CanFall(__instance);
        }

        static bool CanFall(StaticPhysics physics)
        {
            // The fall box widens only when solids are checked, and a negative radius is clamped
            // to 0. Example: a radius of 1.5 gives a box of 3 × 0 × 3.
            float horizontal = physics.m_checkSolids
                ? Mathf.Max(0f, physics.m_fallCheckRadius)
                : 0f;
            return TerrainSimulationReadiness.CanSimulate(
                new Bounds(physics.transform.position,
                    new Vector3(horizontal * 2f, 0f, horizontal * 2f)),
                "static fall");
        }
    }

    // === Water parity ===
    //
    // Vanilla liquid levels come from the water plane and liquid volumes,
    // which voxel terrain can cover. Where a voxel column occludes the
    // liquid, the reported level becomes -10000 and IsUnderWater false.
    [HarmonyPatch]
    internal static class WaterPatches
    {
        [HarmonyPatch(typeof(Character), nameof(Character.SetLiquidLevel))]
        [HarmonyPrefix]
        static void VoxelCharacterSetLiquidLevel(
            Character __instance, ref float level, LiquidType type, Component liquidObj)
        {
            OccludeReceiverLevel(__instance, ref level, type, liquidObj);
        }

        [HarmonyPatch(typeof(Floating), nameof(Floating.SetLiquidLevel))]
        [HarmonyPrefix]
        static void VoxelFloatingSetLiquidLevel(
            Floating __instance, ref float level, LiquidType type, Component liquidObj)
        {
            OccludeReceiverLevel(__instance, ref level, type, liquidObj);
        }

        [HarmonyPatch(typeof(Fish), nameof(Fish.SetLiquidLevel))]
        [HarmonyPrefix]
        static void VoxelFishSetLiquidLevel(
            Fish __instance, ref float level, LiquidType type, Component liquidObj)
        {
            OccludeReceiverLevel(__instance, ref level, type, liquidObj);
        }

        static void OccludeReceiverLevel(
            Component receiver, ref float level, LiquidType type, Component liquidObj)
        {
            // The level is only changed when the policy says it depends on position; a null
            // receiver leaves it unchanged.
            if (!LiquidLevelPolicy.RequiresReceiverPosition(level) || receiver == null)
                return;

            OccludeLevel(receiver.transform.position, ref level, type, liquidObj);
        }

        [HarmonyPatch(typeof(Floating), nameof(Floating.GetLiquidLevel))]
        [HarmonyPostfix]
        static void VoxelGetLiquidLevel(Vector3 p, ref float __result)
        {
            OccludeLevel(p, ref __result);
        }

        [HarmonyPatch(typeof(Floating), nameof(Floating.GetWaterLevel))]
        [HarmonyPostfix]
        static void VoxelGetWaterLevel(Vector3 p, ref float __result)
        {
            OccludeLevel(p, ref __result);
        }

        [HarmonyPatch(typeof(Floating), nameof(Floating.IsUnderWater))]
        [HarmonyPostfix]
        static void VoxelIsUnderWater(Vector3 p, ref bool __result)
        {
            // This can only clear a true result; nothing is ever made underwater here.
            if (!__result) return;
            float waterLevel = ZoneSystem.instance != null
                ? ZoneSystem.instance.m_waterLevel
                : 30f; // vanilla's m_waterLevel default
            if (VoxelZone.TryGetLiquidOccluded(p, waterLevel, out bool occluded)
                && occluded)
                __result = false;
        }

        /// <summary>
        /// The getters pass no liquid object, so the tar branch applies only to SetLiquidLevel
        /// calls.
        /// </summary>
        static void OccludeLevel(
            Vector3 p,
            ref float level,
            LiquidType type = LiquidType.All,
            Component liquidObj = null)
        {
            if (!LiquidLevelPolicy.RequiresReceiverPosition(level))
                return;
            // A tar surface inside an active voxel column is occluded unless
            // the tar simulation holds tar at p.
            if (type == LiquidType.Tar
                && liquidObj is LiquidSurface liquidSurface
                && VoxelZone.HasActiveColumn(p)
                && !TarPolicy.SimHasTarAt(liquidSurface, p))
            {
                level = -10000f;
                return;
            }
            // When the occlusion query fails, the level passes through unchanged.
            if (VoxelZone.TryGetLiquidOccluded(p, level, out bool occluded)
                && occluded)
                level = -10000f;
        }

    }

    // === Capture the runtime save batch and inject it into ZDOData ===
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.PrepareSave))]
    internal static class WorldSavePatches
    {
        [HarmonyPrefix]
        static void PrepareAuthorityBatch(out AuthoritySaveBatch __state)
        {
            // Harmony keeps __state per call, so each PrepareSave injects exactly the batch
            // prepared for it.
            __state = AuthorityPersistenceRuntime.PrepareSaveBatch();
        }

        [HarmonyPostfix]
        static void InjectAuthorityBatch(ZDOMan __instance, AuthoritySaveBatch __state)
        {
            AuthorityPersistenceRuntime.InjectSaveBatch(__instance, __state);
        }
    }

    // === Eager import and startup scrub before live networking ===
    [HarmonyPatch]
    internal static class AuthorityWorldLoadPatches
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.Load),
                new Type[] { typeof(System.IO.BinaryReader),
                    typeof(Version.World) });
            yield return AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.LoadChunks),
                new Type[] { typeof(string), typeof(FileHelpers.FileSource),
                    typeof(Version.World) });
        }

        [HarmonyPostfix]
        static void ImportAndScrub()
        {
            try
            {
                // The exception is logged and kept out of the world load.
                AuthorityPersistenceRuntime.ImportAndScrub();
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError(
                    $"terrain authority eager import failed; startup remains " +
                    $"blocked: {exception}");
            }
        }
    }

    // Once the server has loaded its world, wait for terrain authority to
    // become ready.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.ServerLoadWorld))]
    internal static class AuthorityWorldReadyPatches
    {
        [HarmonyPostfix]
        static void CompleteAuthorityStartup()
        {
            AuthorityPersistenceRuntime.AwaitWorldReady();
        }
    }

    // If injecting the terrain authority batch fails, the save attempt is
    // abandoned before its worker thread starts and the failure is recorded.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorld), new Type[] { typeof(bool) })]
    internal static class AuthoritySaveFailurePatches
    {
        [HarmonyFinalizer]
        static Exception PreventSaveThreadAfterInjectionFailure(Exception __exception)
        {
            // Only AuthoritySaveException is swallowed, and SaveWorld then returns normally. Any
            // other exception propagates unchanged.
            if (__exception is AuthoritySaveException)
            {
                SystemResourceManager.PopIsInLoadingScreen();
                AuthorityPersistenceRuntime.RecordSaveFailure(__exception);
                Plugin.Log.LogError(
                    $"world save aborted before its worker thread: {__exception}");
                return null;
            }
            return __exception;
        }
    }

    // SaveWorld returns before SaveWorldThread runs; record when the worker
    // starts.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorldThread))]
    internal static class AuthoritySaveThreadObservationPatches
    {
        [HarmonyPrefix]
        static void ObserveStart() =>
            AuthorityPersistenceRuntime.ObserveSaveThreadStart();
    }

    // Live ZDOs are not sent to peers until the authority scrub has
    // completed.
    [HarmonyPatch]
    internal static class AuthorityZdoSendGatePatches
    {
        static MethodBase TargetMethod()
        {
            // ZDOPeer is a nested type found by name; when it is missing, no method is targeted.
            var nested = AccessTools.Inner(typeof(ZDOMan), "ZDOPeer");
            return nested == null ? null
                : AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.SendZDOs),
                    new Type[] { nested, typeof(bool) });
        }

        [HarmonyPrefix]
        static bool RefuseBeforeAuthorityScrub(ref bool __result)
        {
            if (AuthorityPersistenceRuntime.CanSendLiveZdos)
                return true;
            // Skipping reports that nothing was sent for this peer on this call.
            __result = false;
            return false;
        }
    }

    // Count the bytes of outgoing ZDOData packages for the traffic monitor.
    [HarmonyPatch]
    internal static class ZdoDiagnosticsPatches
    {
        [HarmonyPatch(typeof(ZRpc), nameof(ZRpc.SendPackage), new Type[] {
            typeof(ZPackage) })]
        [HarmonyPrefix]
        static void MeasureZdoData(ZPackage pkg)
        {
            // A package shorter than 4 bytes cannot hold the leading hash.
            if (!NetTrafficMonitor.Enabled
                || pkg == null
                || pkg.Size() < sizeof(int))
                return;

            // The read position is restored in finally, so the package is sent exactly as given
            // even if reading throws.
            int position = pkg.GetPos();
            try
            {
                pkg.SetPos(0);
                // The whole package size is counted, header included.
                if (pkg.ReadInt() == "ZDOData".GetStableHashCode())
                {
                    NetTrafficMonitor.Add(
                        NetTrafficMonitor.Metric.ZdoDataOut, pkg.Size());
                }
            }
            finally
            {
                pkg.SetPos(position);
            }
        }
    }
}
