using System;
using System.Linq;
using System.Text.RegularExpressions;
using Ralderix.Unity;
using UnityEngine;
using Xunit;

namespace Ralderix.Tests.Jobs
{
    /// <summary>Job 17 (issue 15): zones are rebaselined when a location's terrain modifier comes or goes.</summary>
    [Collection("Host")]
    public sealed class PoiLifecycleTests
    {
        private readonly HostFixture _host;

        public PoiLifecycleTests(HostFixture host) => _host = host;

        [Fact]
        public void SpawnedLocationLevelsTheVoxelGroundAndACarveBesideItSurvivesTheRebaseline()
        {
            // The location nearest the start; its TerrainModifier levels the ground to its own height.
            Vector3 p = ZoneSystem.instance.m_locationInstances.Values
                .OrderBy(l => new Vector2(l.m_position.x, l.m_position.z).magnitude).First().m_position;
            Vector2i zone = ZoneSystem.GetZone(p).ToVector2i();
            Vector2[] ring = Enumerable.Range(0, 8).Select(i => new Vector2(p.x + 4f * Mathf.Cos(i * Mathf.PI / 4f), p.z + 4f * Mathf.Sin(i * Mathf.PI / 4f))).ToArray();
            // Without the modifier the ground on a 4 m ring around it would not be level.
            Assert.Contains(ring, q => Mathf.Abs(WorldGenerator.instance.GetHeight(q.x, q.y) - p.y) > 0.5f);
            var c = new Vector2(p.x, p.z + 8f); // the carve beside it, within the modifier's reach
            int radius = Plugin.VoxelizationRadius;
            try
            {
                // Three zones away the location's proxy is unloaded while its zone stays loaded; a
                // radius of 3 keeps that zone skinned, so it is rebaselined both ways.
                Plugin.VoxelizationRadius = 3;
                _host.Run("goto", c.x + 2.5f, p.y + 1f, c.y);
                _host.Until(() => Spawned(p) && VoxelZone.HasActiveZone(zone) && Follows(ring, q => p.y) && !float.IsNaN(Voxel(c)), what: "no level voxel ground under the location");
                float before = Voxel(c);
                _host.Run("look", c.x, before, c.y);
                _host.Run("voxel_carve 2");
                _host.Until(() => Voxel(c) < before - 1f, what: "no the carve beside the location");

                // The authority's baseline takes the location from its proxy's ZDO, which stays when
                // its objects go: the reskinned zone keeps the level ground and the carve.
                int mark = _host.Session.LogCount;
                _host.Run("goto", p.x - 192f, WorldGenerator.instance.GetHeight(p.x - 192f, p.z) + 1f, p.z);
                _host.Until(() => !Spawned(p) && VoxelZone.HasActiveZone(zone) && Follows(ring, q => p.y) && Voxel(c) < before - 1f,
                    what: "no level voxel ground with the carve after the location left");
                _host.Run("goto", c.x + 2.5f, p.y + 1f, c.y);
                _host.Until(() => Spawned(p) && VoxelZone.HasActiveZone(zone) && Follows(ring, q => p.y) && Voxel(c) < before - 1f,
                    what: "no level voxel ground with the carve after the location came back");
                // Each way the zone was released and then skinned again.
                string at = Regex.Escape(" on zone at " + ZoneSystem.GetZonePos(ZoneSystem.GetZone(p)));
                Assert.Matches("released" + at + " before POI unload[\\s\\S]*queued" + at + "[\\s\\S]*released" + at + " after POI load[\\s\\S]*queued" + at,
                    _host.Session.LogSince(mark));
            }
            finally
            {
                Plugin.VoxelizationRadius = radius;
            }
        }

        private static bool Spawned(Vector3 p) =>
            TerrainModifier.s_instances.Any(m => m != null && (m.transform.position - p).sqrMagnitude < 0.01f);

        // Every point's voxel ground lies within 0.15 m of the expected height.
        private static bool Follows(Vector2[] points, Func<Vector2, float> expected) =>
            points.All(q => Mathf.Abs(Voxel(q) - expected(q)) < 0.15f);

        // The voxel ground: a brick collider's hit, not the heightmap's own collider.
        private static float Voxel(Vector2 q)
        {
            Heightmap hmap = Heightmap.FindHeightmap(new Vector3(q.x, 0f, q.y));
            return hmap != null && Physics.Raycast(new Vector3(q.x, 500f, q.y), Vector3.down, out RaycastHit hit, 1000f, LayerMask.GetMask("terrain"))
                && hit.collider != hmap.m_collider ? hit.point.y : float.NaN;
        }
    }
}
