/*
 * Keeps running totals and a fixed ring of recent events reported by four Record methods, and
 * turns them into a text report on demand. Each Record method bumps its counters and hands an
 * Event to Add, which timestamps it and writes it over the oldest slot once the ring is full.
 * Capture picks the nearest living AI and prints its goal, every path corner and its own position
 * with voxel and navmesh state, then the navmesh tile under it, and ends with Recorded's totals
 * and events.
 */
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.AI;

namespace Ralderix.Unity
{
    /// <summary>
    /// Pathfinding diagnostics for voxel_navdebug. The pathfinding patches and the navmesh pokes
    /// record what they did (totals plus a short ring of recent events); Capture reports those
    /// together with the nearest living AI's path and the navmesh state around it. Capture only
    /// reads: it creates, pokes and builds no tile.
    /// </summary>
    internal static class NavDebug
    {
        private enum Kind { Snap, EdgeBuild, LinkRefresh, Poke }

        /// <summary>
        /// One slot type for every kind. Snap uses A as requested, B as result and Flag0 as
        /// anchored. EdgeBuild uses A and B as edge ends, Count0 as stitch points, Count1 as links
        /// and Value as search distance. LinkRefresh holds the tile id in A, with Flag0 for east
        /// and Flag1 for north. Poke holds the rectangle corners in A and B, Count0 as tiles and
        /// Flag0 as build in progress.
        /// </summary>
        private struct Event
        {
            internal Kind Kind;
            internal float Time;
            internal Vector3 A;
            internal Vector3 B;
            internal int Count0;
            internal int Count1;
            internal bool Flag0;
            internal bool Flag1;
            internal float Value;
        }

        private const int RecentCapacity = 24;
        /// <summary>
        /// Ring buffer: s_recentNext is the slot the next event overwrites, and s_recentCount
        /// climbs to RecentCapacity and stays there, so only the latest 24 events are kept.
        /// </summary>
        private static readonly Event[] s_recent = new Event[RecentCapacity];
        private static int s_recentNext;
        private static int s_recentCount;

        /// <summary>
        /// Totals since load; nothing in this class resets them. Failed snaps are not stored but
        /// derived as s_snaps minus s_snapsAnchored.
        /// </summary>
        private static int s_snaps, s_snapsAnchored;
        private static int s_edgeBuilds, s_edgeStitchPoints, s_edgeLinks;
        private static int s_linkRefreshes, s_eastRefreshed, s_northRefreshed;
        private static int s_pokes, s_pokedTiles, s_pokesDuringBuild;

        /// <summary>An endpoint embedded in solid voxel, snapped to a same-level sample or failed.</summary>
        internal static void RecordEmbeddedEndpointSnap(Vector3 requested, bool anchored, Vector3 result)
        {
            s_snaps++;
            if (anchored) s_snapsAnchored++;
            // B is stored even for a failed snap, but Recorded prints the result only when Flag0
            // is set.
            Add(new Event { Kind = Kind.Snap, A = requested, B = result, Flag0 = anchored });
        }

        /// <summary>A tile edge stitched at every ground level over active voxel columns.</summary>
        internal static void RecordVoxelEdgeBuild(Vector3 p0, Vector3 p1, int stitchPoints, int created,
            float endpointSearch)
        {
            s_edgeBuilds++;
            s_edgeStitchPoints += stitchPoints;
            s_edgeLinks += created;
            Add(new Event { Kind = Kind.EdgeBuild, A = p0, B = p1, Count0 = stitchPoints, Count1 = created,
                Value = endpointSearch });
        }

        /// <summary>A finished tile whose lower-X (east edge) and lower-Y (north edge) neighbours were re-stitched.</summary>
        internal static void RecordLinkRefresh(Vector3Int tile, bool eastEdgeRefreshed, bool northEdgeRefreshed)
        {
            s_linkRefreshes++;
            if (eastEdgeRefreshed) s_eastRefreshed++;
            if (northEdgeRefreshed) s_northRefreshed++;
            // Recorded casts these float components back to int.
            Add(new Event { Kind = Kind.LinkRefresh, A = new Vector3(tile.x, tile.y, tile.z),
                Flag0 = eastEdgeRefreshed, Flag1 = northEdgeRefreshed });
        }

        /// <summary>Tiles marked for rebuild after a voxel edit over the XZ rectangle.</summary>
        internal static void RecordVoxelPoke(float wx0, float wx1, float wz0, float wz1, int poked,
            bool buildInProgress)
        {
            s_pokes++;
            s_pokedTiles += poked;
            if (buildInProgress) s_pokesDuringBuild++;
            Add(new Event { Kind = Kind.Poke, A = new Vector3(wx0, 0f, wz0), B = new Vector3(wx1, 0f, wz1),
                Count0 = poked, Flag0 = buildInProgress });
        }

        private static void Add(Event entry)
        {
            // Callers never set Time; Recorded shows each event's age as Time.time minus this
            // stamp.
            entry.Time = Time.time;
            s_recent[s_recentNext] = entry;
            // Example: after 24 events s_recentNext is back at 0 and the count is 24, so the 25th
            // event overwrites slot 0 and moves s_recentNext to 1.
            s_recentNext = (s_recentNext + 1) % RecentCapacity;
            if (s_recentCount < RecentCapacity) s_recentCount++;
        }

        internal static string Capture(float range)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return "voxel_navdebug: no local player";
            Vector3 origin = player.transform.position;

            BaseAI nearest = null;
            // Starting at range lets an AI exactly range metres away qualify. Because only a
            // greater distance is skipped, a later AI at an equal distance replaces an earlier
            // one.
            float nearestDistance = range;
            foreach (BaseAI ai in BaseAI.Instances)
            {
                if (ai == null || ai.m_character == null || ai.m_character.IsDead()) continue;
                float distance = Vector3.Distance(origin, ai.transform.position);
                if (distance > nearestDistance) continue;
                nearest = ai;
                nearestDistance = distance;
            }
            if (nearest == null)
                return Format("voxel_navdebug: no living AI within {0:F1} m\n", range) + Recorded();

            var sb = new StringBuilder();
            Vector3 position = nearest.transform.position;
            sb.Append(Format("voxel_navdebug: {0} at {1}, {2:F1} m away, agent {3}\n",
                nearest.m_character.m_name, V(position), nearestDistance, nearest.m_pathAgentType));
            sb.Append("  goal: ").Append(nearest.m_haveGoal ? V(nearest.m_goal) : "none");
            sb.Append(Format("; last path search {0} {1:F1} s ago\n",
                nearest.m_lastFindPathResult ? "succeeded" : "failed", Time.time - nearest.m_lastFindPathTime));

            Pathfinding pathfinding = Pathfinding.instance;
            // Null without a Pathfinding instance; NavMeshState then reports no agent settings for
            // every point.
            Pathfinding.AgentSettings settings = pathfinding != null ? pathfinding.GetSettings(nearest.m_pathAgentType) : null;
            sb.Append(Format("  path: {0} corner(s), next {1}\n", nearest.m_path.Count, nearest.m_pathIndex));
            for (int i = 0; i < nearest.m_path.Count; i++)
            {
                Vector3 corner = nearest.m_path[i];
                // The asterisk marks the corner at m_pathIndex; when the index is past the last
                // corner, no line gets one.
                sb.Append(Format("    [{0}]{1} {2} {3}; navmesh {4}\n", i, i == nearest.m_pathIndex ? "*" : "",
                    V(corner), VoxelState(corner), NavMeshState(corner, settings)));
            }

            sb.Append("  at AI: ").Append(VoxelState(position)).Append("; navmesh ")
                .Append(NavMeshState(position, settings)).Append('\n');
            if (pathfinding == null)
            {
                sb.Append("  no Pathfinding instance\n");
            }
            else
            {
                // The tile is only looked up in m_tiles, never requested, so a missing entry
                // prints as not requested.
                Vector3Int id = pathfinding.GetTile(position, nearest.m_pathAgentType);
                sb.Append(Format("  tile ({0},{1},{2}): ", id.x, id.y, id.z));
                if (!pathfinding.m_tiles.TryGetValue(id, out Pathfinding.NavMeshTile tile))
                {
                    sb.Append("not requested\n");
                }
                else
                {
                    // No m_data means never built; data with an invalid m_instance means built but
                    // not added.
                    sb.Append(tile.m_data == null ? "never built" : tile.m_instance.valid ? "built" : "built, not added");
                    // A poke time later than the build time means the tile was marked after its
                    // last build, so a rebuild is pending.
                    sb.Append(tile.m_pokeTime > tile.m_buildTime
                        ? Format(", poked {0:F1} s ago (rebuild pending)", Time.time - tile.m_pokeTime)
                        : Format(", built {0:F1} s ago", Time.time - tile.m_buildTime));
                    sb.Append(Format(", links east {0} north {1}", tile.m_links1.Count, tile.m_links2.Count));
                    if (pathfinding.m_buildTile == tile && pathfinding.m_buildOperation != null) sb.Append(", building now");
                    sb.Append('\n');
                }
            }
            sb.Append(Recorded());
            return sb.ToString();
        }

        private static string VoxelState(Vector3 point)
        {
            if (!VoxelZone.HasActiveColumn(point)) return "unskinned";
            bool solid;
            // Probes 0.75 m above the point, so a point lying on a voxel surface reads as air
            // unless voxel fills that height; a failed lookup gives voxel ?.
            if (!VoxelZone.TryGetSolidAt(point + Vector3.up * 0.75f, out solid)) return "voxel ?";
            return solid ? "embedded in voxel" : "voxel air";
        }

        private static string NavMeshState(Vector3 point, Pathfinding.AgentSettings settings)
        {
            if (settings == null) return "? (no agent settings)";
            // Filters on this agent's type id and area mask, so the sample only hits the navmesh
            // built for that agent.
            var filter = new NavMeshQueryFilter { agentTypeID = settings.m_build.agentTypeID, areaMask = settings.m_areaMask };
            // dy is the sampled height minus the point's height, so a positive value means the
            // navmesh lies above the point.
            if (!NavMesh.SamplePosition(point, out NavMeshHit hit, 2f, filter)) return "none within 2 m";
            return Format("{0:F2} m off, dy {1:F2}", hit.distance, hit.position.y - point.y);
        }

        private static string Recorded()
        {
            var sb = new StringBuilder();
            sb.Append(Format("  recorded: {0} embedded snap(s) ({1} anchored, {2} failed); ",
                s_snaps, s_snapsAnchored, s_snaps - s_snapsAnchored));
            sb.Append(Format("{0} voxel edge build(s) ({1} stitch point(s), {2} link(s)); ",
                s_edgeBuilds, s_edgeStitchPoints, s_edgeLinks));
            sb.Append(Format("{0} link refresh(es) ({1} east, {2} north); ",
                s_linkRefreshes, s_eastRefreshed, s_northRefreshed));
            sb.Append(Format("{0} voxel poke(s) ({1} tile(s), {2} during a build)",
                s_pokes, s_pokedTiles, s_pokesDuringBuild));
            // Newest first.
            for (int n = 0; n < s_recentCount; n++)
            {
                // The slot index counts back from s_recentNext - 1. Adding RecentCapacity keeps
                // the left operand non-negative, since % keeps the dividend's sign. Example: with
                // s_recentNext at 5, n 0 reads slot 4, n 4 reads slot 0 and n 5 reads slot 23.
                Event e = s_recent[(s_recentNext - 1 - n + RecentCapacity) % RecentCapacity];
                sb.Append(Format("\n    -{0:F1}s ", Time.time - e.Time));
                switch (e.Kind)
                {
                    case Kind.Snap:
                        sb.Append(e.Flag0
                            ? Format("snap {0} -> {1}", V(e.A), V(e.B))
                            : Format("snap {0} failed (no same-level sample)", V(e.A)));
                        break;
                    case Kind.EdgeBuild:
                        sb.Append(Format("edge {0}-{1}: {2} stitch point(s), {3} link(s), search {4:F2} m",
                            V(e.A), V(e.B), e.Count0, e.Count1, e.Value));
                        break;
                    case Kind.LinkRefresh:
                        sb.Append(Format("tile ({0},{1},{2}) finished: east {3}, north {4}",
                            (int)e.A.x, (int)e.A.y, (int)e.A.z,
                            e.Flag0 ? "refreshed" : "skipped", e.Flag1 ? "refreshed" : "skipped"));
                        break;
                    case Kind.Poke:
                        sb.Append(Format("poke x {0:F1}..{1:F1} z {2:F1}..{3:F1}: {4} tile(s){5}",
                            e.A.x, e.B.x, e.A.z, e.B.z, e.Count0, e.Flag0 ? ", build in progress" : ""));
                        break;
                }
            }
            return sb.ToString();
        }

        private static string V(Vector3 v) => Format("({0:F1}, {1:F1}, {2:F1})", v.x, v.y, v.z);

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator whatever the player's locale, so
        /// 1.5 never prints as 1,5.
        /// </summary>
        private static string Format(string format, params object[] args) =>
            string.Format(CultureInfo.InvariantCulture, format, args);
    }
}
