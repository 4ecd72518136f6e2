using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ralderix.Unity;
using UnityEngine;
using Xunit;

namespace Ralderix.Tests.Jobs
{
    /// <summary>Job 16 (issue 14): pathfinding on voxel terrain and voxel_navdebug.</summary>
    [Collection("Host")]
    public sealed class PathfindingTests
    {
        private const Pathfinding.AgentType Humanoid = Pathfinding.AgentType.Humanoid;
        private readonly HostFixture _host;

        public PathfindingTests(HostFixture host) => _host = host;

        [Fact]
        public void PointInCarvedTunnelSnapsToTunnelFloor()
        {
            // The tunnel runs east from a shaft at x 150 across the tile edge at x 160.
            const float X = 150f, Z = 200f;
            Pathfinding pathfinding = Pathfinding.instance;
            _host.Run("goto", HostFixture.Surface(X, Z));
            Pathfinding.NavMeshTile west = pathfinding.GetNavTile(new Vector3(X, 0f, Z), Humanoid);
            Pathfinding.NavMeshTile east = pathfinding.GetNavTile(new Vector3(X + 20f, 0f, Z), Humanoid);
            float dug = Time.time;
            Vector3 centre = _host.DigTunnel(X, Z, 3, false);

            // The carves poked both tiles; each is rebuilt once its poke has settled.
            _host.Until(() => west.m_pokeTime > dug && east.m_pokeTime > dug
                && west.m_buildTime > west.m_pokeTime && east.m_buildTime > east.m_pokeTime);
            Assert.True(Physics.Raycast(centre, Vector3.down, out RaycastHit floor, 10f));
            float surface = WorldGenerator.instance.GetHeight(centre.x, centre.z);
            Pathfinding.AgentSettings settings = pathfinding.GetSettings(Humanoid);

            // In the tunnel's air, and embedded 1.5 m in its floor, the point lands on the floor,
            // not on the surface above.
            foreach (float up in new[] { 1f, -1.5f })
            {
                Vector3 point = floor.point + Vector3.up * up;
                Assert.True(pathfinding.SnapToNavMesh(ref point, true, settings), "no snap from " + up);
                Assert.InRange(point.y, floor.point.y - 0.3f, floor.point.y + 0.3f);
            }
            // Embedded with no floor within agent height and climb: it fails rather than falling
            // back to the surface.
            Vector3 deep = floor.point + Vector3.down * 6f;
            Assert.False(pathfinding.SnapToNavMesh(ref deep, true, settings));
            Assert.Contains(string.Format(CultureInfo.InvariantCulture, "snap ({0:F1}, {1:F1}, {2:F1}) failed", deep.x, deep.y, deep.z),
                _host.Run("voxel_navdebug"));

            // The west tile owns the edge; rebuilt after the east tile, it is linked on the
            // surface and on the tunnel floor.
            float tunnelFloor = Physics.Raycast(new Vector3(160f, centre.y, Z), Vector3.down, out RaycastHit edgeFloor, 10f) ? edgeFloor.point.y : float.NaN;
            var atEdge = west.m_links1.Select(link => link.Key).Where(key => Mathf.Abs(key.x - 160f) < 0.01f && Mathf.Abs(key.z - Z) < 1f).ToList();
            Assert.Contains(atEdge, key => Mathf.Abs(key.y - tunnelFloor) < 0.5f);
            Assert.Contains(atEdge, key => key.y > surface - 2f);

            // A creature in the tunnel east of the edge finds its way west across it, which
            // separate tiles cross only through the floor's link.
            var path = new List<Vector3>();
            Assert.True(pathfinding.GetPath(new Vector3(162f, tunnelFloor + 1f, Z), new Vector3(156f, tunnelFloor + 1f, Z), path, Humanoid, true), "no path across the edge");
            Assert.True(path[0].x > 160f && path[path.Count - 1].x < 160f, "the path runs " + path[0] + " to " + path[path.Count - 1]);
            Assert.All(path, corner => Assert.True(corner.y < surface - 2f, "the path leaves the tunnel at " + corner));
        }

        [Fact]
        public void NavdebugReportsSpawnedCreature()
        {
            _host.Run("goto", HostFixture.Surface(-150f, -200f));
            _host.Frames(20);
            int before = BaseAI.Instances.Count;
            Assert.Contains("Spawning object Greyling", _host.Run("spawn Greyling"));
            BaseAI greyling = BaseAI.Instances.Last();
            try
            {
                Assert.Equal(before + 1, BaseAI.Instances.Count);
                _host.Until(() => greyling.m_lastFindPathResult && greyling.m_path.Count > 0);

                // An unparseable range falls back to 20 m.
                string report = _host.Run("voxel_navdebug abc");
                Assert.StartsWith("voxel_navdebug: $enemy_greyling at (", report);
                Assert.Contains("agent Humanoid", report);
                Assert.Matches(@"path: [1-9]\d* corner\(s\)", report);
                Assert.Matches(@"tile \(-2,-3,1\): built", report);
                Assert.Contains("  recorded: ", report);

                Assert.StartsWith("voxel_navdebug: no living AI within 0.1 m\n  recorded: ", _host.Run("voxel_navdebug 0.1"));
            }
            finally
            {
                ZNetScene.instance.Destroy(greyling.gameObject);
            }
        }
    }
}
