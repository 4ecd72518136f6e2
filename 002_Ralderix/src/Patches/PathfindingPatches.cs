/*
 * Reworks three Pathfinding paths for voxel terrain. SnapToNavMesh first tests for solid voxel
 * slightly above the request: an embedded endpoint is only moved to a navmesh sample within a
 * height limit, and a swimming request below the swim line under voxel-occluded water is raised to
 * the ground and sampled. ConnectAlongEdge over an active voxel column raycasts several ground
 * levels along the tile edge and links navmesh across the edge at each level. The UpdateAsyncBuild
 * prefix hands the finished tile to the postfix through __state, and the postfix rebuilds the
 * edges that its lower neighbours own. NavDebug records each outcome.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Ralderix.Unity;

namespace Ralderix.Patches;

// Pathfinding.SnapToNavMesh: a request embedded in solid voxel is snapped only to a nearby
// navmesh sample on the same level; a swimming request below occluded water is raised to the
// ground and sampled. Everything else keeps the vanilla behaviour.
[HarmonyPatch(typeof(Pathfinding))]
internal static class PathfindingPatches
{
    /// <summary>
    /// Height above the requested point at which the solid test is made; the point itself is not
    /// tested.
    /// </summary>
    private const float EndpointSolidProbeUp = 0.75f;

    [HarmonyPatch(nameof(Pathfinding.SnapToNavMesh))]
    [HarmonyPrefix]
    private static bool VoxelSnapToNavMesh(ref Vector3 point, bool extendedSearchArea,
                                           Pathfinding.AgentSettings settings,
                                           ref bool __result)
    {
        var requested = point;
        // A failed query, such as no zone at that spot, counts as not embedded.
        bool embedded = VoxelZone.TryGetSolidAt(
            point + Vector3.up * EndpointSolidProbeUp,
            out bool solid) && solid;
        if (embedded)
        {
            // Accept only a sample whose height stays close to the request.
            bool anchored =
                TrySampleSameLevel(point, extendedSearchArea, settings, out var accepted);
            // On failure the point keeps the requested value and the result is false; the original
            // is skipped either way, so an embedded endpoint never falls back to vanilla snapping.
            if (anchored) point = accepted.position;
            __result = anchored;
            NavDebug.RecordEmbeddedEndpointSnap(requested, anchored,
                anchored ? accepted.position : requested);
            return false;
        }
        // Non-swimming agents, and any call made while no ZoneSystem exists, go to the original.
        if (!settings.m_canSwim || ZoneSystem.instance == null) return true;

        // Only a swimming request below the swim line and under voxel-occluded water is
        // handled here; all others go to the original.
        float waterLine = 30f - settings.m_swimDepth;
        // Example: with m_swimDepth 1.5 the line is 28.5, so a request at y 28 continues here and
        // one at y 29 goes to the original.
        if (point.y >= waterLine) return true;

        float waterLevel = ZoneSystem.instance.m_waterLevel;
        // Continues only when a zone answers and reports the water as occluded.
        if (!VoxelZone.TryGetLiquidOccluded(point, waterLevel, out bool liquidOccluded) || !liquidOccluded)
            return true;

        // Raise a point below the ground up to the ground before sampling.
        if (ZoneSystem.instance.GetGroundHeight(point, out float ground) && point.y < ground)
            point.y = ground;

        // Restricts samples to the agent's type and area mask, as TrySampleSameLevel does.
        var filter = new NavMeshQueryFilter { agentTypeID = settings.m_build.agentTypeID, areaMask = settings.m_areaMask };
        if (extendedSearchArea)
        {
            // Radii are tried in order and the first hit wins; unlike the embedded path, the
            // height of the hit is not checked.
            if (NavMesh.SamplePosition(point, out var hit, 1.5f, filter) ||
                NavMesh.SamplePosition(point, out hit, 3f, filter) ||
                NavMesh.SamplePosition(point, out hit, 6f, filter) ||
                NavMesh.SamplePosition(point, out hit, 12f, filter))
            {
                point = hit.position;
                __result = true;
                return false;
            }
        }
        else if (NavMesh.SamplePosition(point, out var hit, 1f, filter))
        {
            // The snapped point replaces the request and the original is skipped.
            point = hit.position;
            __result = true;
            return false;
        }
        // With no sample, the result is false and the original is still skipped; the point keeps
        // any raise to ground height made above.
        __result = false;
        return false;
    }

    /// <summary>
    /// The same radius sequence the swimming path spells out, used here by TrySampleSameLevel.
    /// </summary>
    private static readonly float[] s_extendedSampleRanges = { 1.5f, 3f, 6f, 12f };

    private static bool TrySampleSameLevel(Vector3 point, bool extendedSearchArea,
                                           Pathfinding.AgentSettings settings,
                                           out NavMeshHit accepted)
    {
        var filter = new NavMeshQueryFilter
        {
            agentTypeID = settings.m_build.agentTypeID,
            areaMask = settings.m_areaMask,
        };
        // Allowed height difference: agent height plus climb, clamped to 1.5..3 m.
        float maxLift = Mathf.Min(3f, Mathf.Max(1.5f,
            settings.m_build.agentHeight + settings.m_build.agentClimb));
        // Limit example: agentHeight 2 plus climb 0.5 gives 2.5, 1 plus 0.3 is raised to 1.5, and
        // 3 plus 1 is capped at 3; with 2.5, a hit 2 m higher is accepted and one 2.6 m lower is
        // rejected.
        if (extendedSearchArea)
        {
            // A sample that fails the height test does not end the search; the next, larger radius
            // is tried, and the first acceptable hit wins.
            for (int i = 0; i < s_extendedSampleRanges.Length; ++i)
            {
                if (NavMesh.SamplePosition(point, out var hit, s_extendedSampleRanges[i],
                        filter) && Mathf.Abs(hit.position.y - point.y) <= maxLift)
                {
                    accepted = hit;
                    return true;
                }
            }
        }
        else if (NavMesh.SamplePosition(point, out var hit, 1f, filter) &&
                 Mathf.Abs(hit.position.y - point.y) <= maxLift)
        {
            accepted = hit;
            return true;
        }
        // On failure the out value is default and must not be read.
        accepted = default;
        return false;
    }

    // Over active voxel columns, stitch the tile edge at every separate ground level instead
    // of only one, linking navmesh samples on both sides of the edge.
    [HarmonyPatch(nameof(Pathfinding.ConnectAlongEdge))]
    [HarmonyPrefix]
    private static bool ConnectVoxelEdge(Pathfinding __instance,
        List<KeyValuePair<Vector3, NavMeshLinkInstance>> links,
        Vector3 p0, Vector3 p1, float step, Pathfinding.AgentSettings settings)
    {
        // Only the edge midpoint is tested; an edge whose midpoint has no active voxel column gets
        // vanilla stitching.
        if (!VoxelZone.HasActiveColumn((p0 + p1) * 0.5f)) return true;

        var normalized = (p1 - p0).normalized;
        // Cross of up and the edge direction points across the edge in the horizontal plane for a
        // level edge, which is what RefreshOwnedEdge passes.
        var lateral = Vector3.Cross(Vector3.up, normalized);
        float edgeLength = Vector3.Distance(p0, p1);
        // tempStitchPoints is a buffer owned by the Pathfinding instance, cleared before each
        // edge.
        __instance.tempStitchPoints.Clear();
        // Samples start half a step in: an edge of length 10 with step 2 is sampled at 1, 3, 5, 7
        // and 9, and each sample may add several ground levels.
        for (float distance = step * 0.5f; distance <= edgeLength; distance += step)
            AppendSortedGroundHits(__instance, p0 + normalized * distance, settings,
                __instance.tempStitchPoints);

        // Links already in the list are cleared first, so a rebuild replaces rather than adds.
        __instance.ClearLinks(links);
        var filter = new NavMeshQueryFilter
        {
            agentTypeID = settings.m_build.agentTypeID,
            areaMask = settings.m_areaMask,
        };
        // Example: agentRadius 0.5 gives an endpoint offset of 0.7 and a sample radius of 0.65; a
        // radius of 0 gives the floors 0.2 and 0.15.
        float endpointSearch = Mathf.Max(0.2f, settings.m_build.agentRadius + 0.2f);
        float sideSearch = Mathf.Max(0.15f, endpointSearch - 0.05f);
        int created = 0;
        foreach (var point in __instance.tempStitchPoints)
        {
            // Both side points must reach navmesh within sideSearch, or no link is made at this
            // level.
            var a = point - lateral * endpointSearch;
            var b = point + lateral * endpointSearch;
            if (NavMesh.SamplePosition(a, out var hitA, sideSearch, filter) &&
                NavMesh.SamplePosition(b, out var hitB, sideSearch, filter))
            {
                // Width equals the spacing between samples, and the link joins the two navmesh
                // hits in both directions.
                var link = NavMesh.AddLink(new NavMeshLinkData
                {
                    startPosition = hitA.position,
                    endPosition = hitB.position,
                    width = step,
                    costModifier = __instance.m_linkCost,
                    bidirectional = true,
                    agentTypeID = settings.m_build.agentTypeID,
                    area = 2,
                });
                // Invalid links are neither stored nor counted.
                if (NavMesh.IsLinkValid(link))
                {
                    // The stored key is the midpoint of the two navmesh hits.
                    links.Add(new(0.5f * (hitA.position + hitB.position), link));
                    ++created;
                }
            }
        }
        NavDebug.RecordVoxelEdgeBuild(p0, p1, __instance.tempStitchPoints.Count, created,
            endpointSearch);
        // The original is skipped for voxel edges.
        return false;
    }

    // Remember the tile whose async build has just completed.
    [HarmonyPatch(nameof(Pathfinding.UpdateAsyncBuild))]
    [HarmonyPrefix]
    private static void CaptureCompletedTile(Pathfinding __instance, out Pathfinding.NavMeshTile __state)
    {
        // A tile is captured only if its operation is already done when the prefix runs; otherwise
        // __state is null and the postfix does nothing.
        __state = __instance.m_buildOperation != null && __instance.m_buildOperation.isDone
            ? __instance.m_buildTile : null;
    }

    // After the tile is finished, rebuild the edge links that its lower X and lower Y
    // neighbours own along their shared edges.
    [HarmonyPatch(nameof(Pathfinding.UpdateAsyncBuild))]
    [HarmonyPostfix]
    private static void RefreshNeighborOwnedLinks(Pathfinding __instance,
                                                  Pathfinding.NavMeshTile __state)
    {
        // If the original left an operation in m_buildOperation, no neighbour edges are refreshed
        // on this call.
        if (__state == null || __instance.m_buildOperation != null) return;
        var id = __state.m_tile;
        // The neighbour at x-1 owns the east edge it shares with this tile, and the neighbour at
        // y-1 owns the north edge.
        bool eastEdgeRefreshed = RefreshOwnedEdge(
            __instance, new Vector3Int(id.x - 1, id.y, id.z), eastEdge: true);
        bool northEdgeRefreshed = RefreshOwnedEdge(
            __instance, new Vector3Int(id.x, id.y - 1, id.z), eastEdge: false);
        NavDebug.RecordLinkRefresh(id, eastEdgeRefreshed, northEdgeRefreshed);
    }

    private static bool RefreshOwnedEdge(Pathfinding pathfinding, Vector3Int ownerId,
                                         bool eastEdge)
    {
        // A missing neighbour, one without data, or one with an invalid instance is skipped and
        // reported as not refreshed.
        if (!pathfinding.m_tiles.TryGetValue(ownerId, out var owner) || owner.m_data == null ||
            !owner.m_instance.valid) return false;

        // The z component of a tile id is the agent type.
        var settings = pathfinding.GetSettings((Pathfinding.AgentType)ownerId.z);
        float half = pathfinding.m_tileSize * 0.5f;
        if (eastEdge)
        {
            // East edge: x at +half, running from z +half to z -half, stored in m_links1.
            pathfinding.ConnectAlongEdge(owner.m_links1,
                owner.m_center + new Vector3(half, 0f, half),
                owner.m_center + new Vector3(half, 0f, -half),
                pathfinding.m_linkWidth, settings);
        }
        else
        {
            // North edge: z at +half, running from x -half to x +half, stored in m_links2; the
            // call goes through ConnectAlongEdge, so the voxel prefix applies when its column is
            // active.
            pathfinding.ConnectAlongEdge(owner.m_links2,
                owner.m_center + new Vector3(-half, 0f, half),
                owner.m_center + new Vector3(half, 0f, half),
                pathfinding.m_linkWidth, settings);
        }
        // True only means a rebuild was requested; it does not mean any links were made.
        return true;
    }

    // Collect every ground hit below the point, highest first, keeping only hits that lie at
    // least one agent height from the previously kept one.
    private static void AppendSortedGroundHits(Pathfinding pathfinding, Vector3 point,
                                               Pathfinding.AgentSettings settings,
                                               List<Vector3> output)
    {
        // Rays start at y 6000 and run 10000 down, reaching y -4000 whatever the point's own
        // height.
        point.y = 6000f;
        // Water layers are included only for agents that can swim.
        int layerMask = settings.m_canSwim
            ? pathfinding.m_layers.value | pathfinding.m_waterLayers.value
            : pathfinding.m_layers.value;
        // The hit count is bounded by the length of tempHitArray.
        int hitCount = Physics.RaycastNonAlloc(
            point, Vector3.down, pathfinding.tempHitArray, 10000f, layerMask);
        // Insertion sort, in place, ordering the hits from highest to lowest point.
        for (int i = 1; i < hitCount; ++i)
        {
            var hit = pathfinding.tempHitArray[i];
            int insert = i - 1;
            while (insert >= 0 && pathfinding.tempHitArray[insert].point.y < hit.point.y)
            {
                pathfinding.tempHitArray[insert + 1] = pathfinding.tempHitArray[insert];
                --insert;
            }
            pathfinding.tempHitArray[insert + 1] = hit;
        }

        // Starting from the ray origin means a first hit within one agent height of y 6000 is
        // dropped.
        float previous = point.y;
        float agentHeight = settings.m_build.agentHeight;
        // Example with agentHeight 2: hits at 50, 49 and 40 keep 50, skip 49, which is 1 m below,
        // and keep 40.
        for (int i = 0; i < hitCount; ++i)
        {
            var hit = pathfinding.tempHitArray[i];
            // A hit with no collider is skipped and does not move the comparison height.
            if (hit.collider == null || Mathf.Abs(hit.point.y - previous) < agentHeight)
                continue;
            previous = hit.point.y;
            var edgePoint = hit.point;
            // Water hits are lowered by the swim depth, so the stitch point sits where a swimming
            // agent would be.
            if ((1 << hit.collider.gameObject.layer &
                 (int)pathfinding.m_waterLayers) != 0)
                edgePoint.y -= settings.m_swimDepth;
            output.Add(edgePoint);
        }
    }
}
