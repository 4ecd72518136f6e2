using System;
using System.Linq;
using Ralderix.Unity;
using UnityEngine;
using Xunit;

namespace Ralderix.Tests.Jobs
{
    /// <summary>Jobs 2-4 and 20 (issue 6): AutoSkin, the voxel_* commands and RalderixApi.</summary>
    [Collection("Host")]
    public sealed class VoxelSkinTests
    {
        private readonly HostFixture _host;

        public VoxelSkinTests(HostFixture host) => _host = host;

        [Fact]
        public void SkinCarveReportAndApiUnderOverhang()
        {
            // A spot of its own, well away from the start, so the zones around the start unskin.
            const float X = -330f, Z = 340f;
            float ground = WorldGenerator.instance.GetHeight(X, Z);
            Vector2i zone = ZoneSystem.GetZone(new Vector3(X, 0f, Z)).ToVector2i();
            bool autoSkin = Plugin.AutoSkinEnabled;
            try
            {
                // With AutoSkin off nothing is skinned until voxel_skin; voxel_unskin gives the
                // zone back to the heightmap's own collider.
                Plugin.AutoSkinEnabled = false;
                _host.Run("goto", X - 2.5f, ground + 0.5f, Z);
                Heightmap hmap = Heightmap.FindHeightmap(new Vector3(X, 0f, Z));
                _host.Frames(30);
                Assert.False(VoxelZone.HasActiveZone(zone));
                Assert.Contains("voxel_skin: voxel skin active on zone", _host.Run("voxel_skin"));
                Assert.True(VoxelZone.HasActiveZone(zone) && !hmap.m_collider.enabled);
                Assert.Contains("voxel_unskin: restored vanilla terrain", _host.Run("voxel_unskin"));
                Assert.True(!VoxelZone.HasActiveZone(zone) && hmap.m_collider.enabled);
                Assert.True(Physics.Raycast(new Vector3(X, 500f, Z), Vector3.down, out RaycastHit vanillaHit, 1000f) && vanillaHit.collider == hmap.m_collider);

                // AutoSkin takes the zone over within its frame budget: brick colliders stand in
                // for the heightmap's own.
                Plugin.AutoSkinEnabled = true;
                _host.Until(() => VoxelZone.HasActiveZone(zone) && !hmap.m_collider.enabled);
                Assert.True(Physics.Raycast(new Vector3(X, 500f, Z), Vector3.down, out RaycastHit skinHit, 1000f));
                Assert.True(skinHit.collider is MeshCollider && skinHit.collider != hmap.m_collider && skinHit.collider.gameObject == hmap.gameObject);
                // A regenerated heightmap of a skinned zone builds neither vanilla mesh again.
                hmap.Poke(0, false);
                Assert.True(hmap.m_meshFilter.sharedMesh == null && !hmap.m_collider.enabled);
                float surface = skinHit.point.y;
                // Zones beyond radius + 1 of the player's zone (the start's, among them) are released.
                string report = _host.Run("voxel_report");
                foreach (string line in report.Split('\n').Where(l => l.StartsWith("zone (")))
                {
                    int[] key = line.Substring(6, line.IndexOf(')') - 6).Split(',').Select(int.Parse).ToArray();
                    Assert.True(Math.Max(Math.Abs(key[0] - zone.x), Math.Abs(key[1] - zone.y)) <= Plugin.VoxelizationRadius + 1, line);
                }
                string before = ZoneLine(report, zone);

                // A shaft of three 2 m carves (no argument, then "abc", fall back to 2), then a 4 m
                // sphere at its foot, each at the crosshair and waited for until its bricks remeshed.
                float top = surface, bottom = surface;
                foreach ((string line, float radius) in new[] { ("voxel_carve", 2f), ("voxel_carve abc", 2f), ("voxel_carve", 2f), ("voxel_carve 4", 4f) })
                {
                    top = bottom;
                    _host.Run("look", X, top, Z);
                    _host.Run(line);
                    _host.Until(() => Down(X, Z) < top - 1f && Deferred() == 0);
                    bottom = Down(X, Z);
                    Assert.InRange(top - bottom, radius * 0.75f, radius * 1.25f);
                }
                string after = ZoneLine(_host.Run("voxel_report"), zone);
                Assert.NotEqual(before, after);

                // Beside the shaft the last sphere left a roof of terrain over its hollow.
                var hollow = new Vector3(X, top, Z + 3f);
                Assert.True(RalderixApi.HasSolidAbove(hollow));
                Assert.True(RalderixApi.HasSolidInColumn(hollow, top + 1.5f, surface - 0.5f));
                Assert.False(RalderixApi.HasSolidInColumn(hollow, top - 1.5f, top + 1.5f));
                Assert.False(RalderixApi.HasSolidAbove(new Vector3(X, bottom + 0.5f, Z)));
            }
            finally
            {
                Plugin.AutoSkinEnabled = autoSkin;
            }
        }

        private static int Deferred()
        {
            VoxelZone.DeferredQueueDepth(out int bricks, out _, out _);
            return bricks;
        }

        private static float Down(float x, float z) =>
            Physics.Raycast(new Vector3(x, 500f, z), Vector3.down, out RaycastHit hit, 1000f) ? hit.point.y : float.NaN;

        private static string ZoneLine(string report, Vector2i zone) =>
            report.Split('\n').FirstOrDefault(line => line.StartsWith("zone (" + zone.x + "," + zone.y + ")"));
    }
}
