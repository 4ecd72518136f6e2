/*
 * Checks that the ground, roof, fire, clutter, water and tar queries see carved voxel caves rather
 * than only the generated heightmap. Each test picks its own spot. DigTunnel carves a sloping
 * tunnel, Feet gives a point on untouched ground and OnFloor a point on whatever ground the
 * queries now report. The tests then drive the shared host with console commands and frame steps,
 * and assert on the query results. Every object a test spawns, and every player or plug-in setting
 * it changes, is undone in a finally block, because all tests in the Host collection run in one
 * live session.
 */
using System.Collections.Generic;
using Ralderix.Unity;
using UnityEngine;
using Xunit;

namespace Ralderix.Tests.Jobs
{
    /// <summary>Job 12 (issue 12): ground, roof, fire, clutter, water and tar queries on voxel caves.</summary>
    [Collection("Host")]
    public sealed class CaveQueryTests
    {
        /// <summary>
        /// The one running game shared by every test here, so whatever a test spawns or changes
        /// must be put back before it ends.
        /// </summary>
        private readonly HostFixture _host;

        public CaveQueryTests(HostFixture host) => _host = host;

        [Fact]
        public void GroundQueriesAnswerTheTunnelFloorInsideAndTheSurfaceAbove()
        {
            ZoneSystem zones = ZoneSystem.instance;
            // Seven carves pitched 35 degrees down end several metres under the generated surface;
            // the returned point is in the tunnel's air.
            Vector3 inside = DigTunnel(-110f, -120f, 35f, 7);
            // The generator's height ignores carving, so it is the untouched surface straight
            // above the tunnel's end.
            float surface = WorldGenerator.instance.GetHeight(inside.x, inside.z);
            Vector3 above = new Vector3(inside.x, surface + 1f, inside.z);
            // Asked from 1 m over the surface, the query must stop at the surface and not fall
            // through to the tunnel below.
            float top = zones.GetGroundHeight(above);
            float floor = zones.GetGroundHeight(inside);
            Assert.InRange(top, surface - 0.3f, surface + 0.3f);
            // A floor 1 to 4 m under the carved point shows the query read the hollowed voxels
            // rather than the heightmap above.
            Assert.InRange(floor, inside.y - 4f, inside.y - 1f);
            Assert.True(top - floor > 6f, "the tunnel floor lies well under the surface");

            // Every overload of the ground and solid height queries must agree, to two decimals,
            // with the plain GetGroundHeight answer, both in the cave and on the surface.
            foreach ((Vector3 p, float expected) in new[] { (inside, floor), (above, top) })
            {
                Assert.True(zones.GetGroundHeight(p, out float height));
                Assert.Equal(expected, height, 2);
                Assert.Equal(expected, zones.GetSolidHeight(p), 2);
                Assert.True(zones.GetSolidHeight(p, out height, 1000));
                Assert.Equal(expected, height, 2);
                // This overload must also hand back a non-null GameObject for the ground it found,
                // in the tunnel as well as on top.
                Assert.True(zones.GetSolidHeight(p, out height, out _, out GameObject go));
                Assert.Equal(expected, height, 2);
                Assert.NotNull(go);
                Vector3 ground = p;
                // GetGroundData moves ground.y onto the ground it finds and must still supply a
                // Heightmap, even under the surface.
                zones.GetGroundData(ref ground, out _, out _, out _, out Heightmap hmap);
                Assert.Equal(expected, ground.y, 2);
                Assert.NotNull(hmap);
            }
            // In the tunnel the rock overhead is a roof; 1 m over the surface nothing is.
            Assert.True(Cover.IsUnderRoof(inside));
            Assert.False(Cover.IsUnderRoof(above));
            // In the rock of the roof no collider faces the upward ray, but the voxels still answer.
            Assert.True(Cover.IsUnderRoof(new Vector3(inside.x, (inside.y + 3f + top) * 0.5f, inside.z)));
        }

        [Fact]
        public void FireplaceBurnsInTheTunnelButNotInsideSolidVoxels()
        {
            // Six carves at 35 degrees; the fire pit is spawned 2 m back up the tunnel from its
            // end, on the carved floor.
            Vector3 inside = DigTunnel(90f, 105f, 35f, 6);
            float floor = ZoneSystem.instance.GetGroundHeight(inside);
            _host.Run("goto", OnFloor(inside - Vector3.right * 2f));
            _host.Run("spawn fire_pit");
            // The last registered fireplace is the pit just spawned.
            Fireplace fire = Fireplace.s_instances[^1];
            try
            {
                // The heightmap, which the game's own check reads, lies above the flame.
                Vector3 flame = fire.transform.position;
                // Confirms the case is real: the heightmap surface here is more than 1 m above the
                // flame.
                Assert.True(Heightmap.FindHeightmap(flame).GetWorldHeight(flame, out float height) && height > flame.y + 1f);
                // Forcing m_blocked to true first means a false after 40 frames can only come from
                // a fresh check that saw the tunnel's air.
                fire.m_blocked = true;
                _host.Frames(40);
                Assert.False(fire.m_blocked);

                // Two metres under the tunnel floor the flame sits in solid voxels, so the next
                // checks must block it.
                fire.transform.position = new Vector3(inside.x, floor - 2f, inside.z);
                _host.Frames(40);
                Assert.True(fire.m_blocked);
            }
            finally
            {
                // Destroyed through ZNetScene, pass or fail, so the networked pit does not linger
                // into later tests.
                ZNetScene.instance.Destroy(fire.gameObject);
            }
        }

        [Fact]
        public void ClutterFindsVoxelGroundAndNoGroundOnATerrainColliderWithoutHeightmap()
        {
            // Feet is 0.2 m over untouched ground; the 150 frames give the zone time to turn
            // voxel.
            Vector3 spot = Feet(150f, -40f);
            _host.Run("goto", spot);
            _host.Frames(150);
            // Precondition: the column at the spot is voxel-backed before clutter is asked about
            // it.
            Assert.True(VoxelZone.HasActiveColumn(spot));
            Assert.True(ClutterSystem.instance.GetGroundInfo(spot, out Vector3 point, out _, out Heightmap hmap, out _));
            Assert.NotNull(hmap);
            // The ground point must lie between 0.6 m under and 0.2 m over the feet, that is, on
            // the surface itself.
            Assert.InRange(point.y, spot.y - 0.6f, spot.y + 0.2f);

            // A flat 10 by 10 m quad on the terrain layer, lifted 20 m over the spot, is a terrain
            // collider with no Heightmap behind it.
            var plate = new GameObject("plate") { layer = LayerMask.NameToLayer("terrain") };
            var mesh = new Mesh
            {
                vertices = new[] { new Vector3(-5f, 0f, -5f), new Vector3(-5f, 0f, 5f), new Vector3(5f, 0f, 5f), new Vector3(5f, 0f, -5f) },
                triangles = new[] { 0, 1, 2, 0, 2, 3 },
            };
            plate.transform.position = spot + Vector3.up * 20f;
            plate.AddComponent<MeshCollider>().sharedMesh = mesh;
            try
            {
                // With that plate over the spot, GetGroundInfo must report no ground and leave
                // hmap null.
                Assert.False(ClutterSystem.instance.GetGroundInfo(spot, out _, out _, out hmap, out _));
                Assert.Null(hmap);
            }
            finally
            {
                // DestroyImmediate removes the collider at once, so later raycasts in this session
                // never meet it.
                Object.DestroyImmediate(plate);
            }
        }

        [Fact]
        public void SealedCaveBelowWaterLevelIsNotUnderWater()
        {
            // Eight carves at 40 degrees go deep enough that the cave floor lies over 2 m below
            // the water level, as the next assert checks.
            Vector3 end = DigTunnel(-30f, 60f, 40f, 8);
            // One metre over the cave floor, in the air of the sealed tunnel.
            Vector3 cave = new Vector3(end.x, ZoneSystem.instance.GetGroundHeight(end) + 1f, end.z);
            Assert.True(cave.y < ZoneSystem.instance.m_waterLevel - 2f);
            WaterVolume volume = null;
            Assert.False(Floating.IsUnderWater(cave, ref volume));
            // Both water and liquid level must come back as -10000, the same value the bodies
            // below are later given.
            Assert.Equal(-10000f, Floating.GetWaterLevel(cave, ref volume));
            Assert.Equal(-10000f, Floating.GetLiquidLevel(cave));
            // Open water at such a depth still counts.
            Vector3 open = Feet(-120f, 45f);
            Assert.True(Floating.IsUnderWater(open, ref volume));

            // Bodies in the cave are told there is no water. The player, sliding down the tunnel,
            // picks nothing up meanwhile.
            Player player = Player.m_localPlayer;
            // Saved so the finally block can restore it for later tests.
            float pickupRange = player.m_autoPickupRange;
            player.m_autoPickupRange = 0f;
            // The player lands 2 m back along the tunnel, so the wood and fish spawn inside the
            // cave.
            _host.Run("goto", OnFloor(cave - Vector3.right * 2f));
            _host.Run("spawn Wood");
            _host.Run("spawn Fish1");
            Floating wood = Floating.s_instances[^1];
            Fish fish = Fish.s_instances[^1];
            try
            {
                // All three start at 0, a real water level, so a change to -10000 within five
                // frames can only come from the game's own update in the cave.
                player.m_waterLevel = wood.m_waterLevel = fish.m_waterLevel = 0f;
                _host.Frames(5);
                Assert.Equal(-10000f, player.m_waterLevel);
                Assert.Equal(-10000f, wood.m_waterLevel);
                Assert.Equal(-10000f, fish.m_waterLevel);
                // The fish must not count itself as swimming either.
                Assert.False(fish.m_inWater);
            }
            finally
            {
                // Restores the pickup range and removes both spawned bodies whatever the outcome.
                player.m_autoPickupRange = pickupRange;
                ZNetScene.instance.Destroy(wood.gameObject);
                ZNetScene.instance.Destroy(fish.gameObject);
            }
        }

        [Fact]
        public void HeightEditInsideATarFootprintStaysProtected()
        {
            // The ground falls about 2 m over the 7 m from uphill to downhill. The tar pool lies
            // around x 255; a ruin spawned from downhill levels the ground towards its own height.
            Vector3 uphill = Feet(257f, 24f), downhill = Feet(264f, 24f);
            _host.Run("goto", uphill);
            _host.Run("look", uphill + Vector3.left * 50f);
            // 200 frames let the area load before the tar is spawned.
            _host.Frames(200);
            _host.Run("spawn TarLiquid");
            LiquidVolume tar = LiquidVolume.s_instances[^1];
            Vector3 pool = tar.transform.position;
            // The protected top is 1 m over the pool's deepest point: surface y minus m_maxDepth
            // plus 1. For example, a pool at y 40 with m_maxDepth 3 protects down to y 38.
            float protectedTop = pool.y - tar.m_maxDepth + 1f;
            var footprints = new List<TarPolicy.TarFootprint>();
            GameObject ruin = null;
            try
            {
                // Queried at the pool's own position, exactly one tar footprint must be found.
                TarPolicy.CollectProtectedColumns(pool, 1f, 1f, footprints);
                Assert.Single(footprints);

                _host.Run("goto", downhill);
                _host.Run("spawn LevelledRuin");
                // The ruin's terrain modifier is the newest instance; its object is kept so the
                // finally block can remove it.
                TerrainModifier level = TerrainModifier.s_instances[^1];
                ruin = level.gameObject;
                // Precondition: the level target, position y plus m_levelOffset, lies over 0.5 m
                // under the protected top, so an unguarded edit would cut below the tar.
                Assert.True(level.transform.position.y + level.m_levelOffset < protectedTop - 0.5f, "the edit would dig under the tar");
                _host.Frames(10);

                // Inside the footprint the lowered column stops at the protected top; outside it
                // the same edit goes through.
                float inside = ZoneSystem.instance.GetGroundHeight(new Vector3(256f, 60f, 24f));
                // At x 256, inside the footprint, the column must have come down more than 0.2 m,
                // so the edit did reach it.
                Assert.True(inside < WorldGenerator.instance.GetHeight(256f, 24f) - 0.2f, "the edit lowered the column");
                // It must stop within 0.15 m of the protected top.
                Assert.InRange(inside, protectedTop - 0.15f, protectedTop + 0.15f);
                // At x 270, outside the footprint, the same edit must go more than 1 m under the
                // protected top.
                Assert.True(ZoneSystem.instance.GetGroundHeight(new Vector3(270f, 60f, 24f)) < protectedTop - 1f);
            }
            finally
            {
                ZNetScene.instance.Destroy(tar.gameObject);
                // ruin is still null if the test failed before the modifier was found.
                if (ruin != null) Object.Destroy(ruin);
            }
            // With the tar gone, the same query must leave the list empty: the call clears the
            // list it is given, and the protection ends with the pool.
            TarPolicy.CollectProtectedColumns(pool, 1f, 1f, footprints);
            Assert.Empty(footprints);
        }

        // Digs down into the ground from (x, z) towards +x at the given pitch: every voxel_carve
        // hits the end of the tunnel so far. Returns the last carved point, in the tunnel's air.
        private Vector3 DigTunnel(float x, float z, float pitch, int carves)
        {
            Vector3 feet = Feet(x, z);
            float radians = pitch * Mathf.Deg2Rad;
            // The aim is 80 m from eye height (1.6 m over the feet) along +x, dropping at the
            // pitch. At 35 degrees it lies about 65.5 m further in x and 45.9 m lower.
            Vector3 aim = feet + Vector3.up * 1.6f + new Vector3(Mathf.Cos(radians), -Mathf.Sin(radians), 0f) * 80f;
            int terrain = LayerMask.GetMask("terrain");
            _host.Run("goto", feet);
            _host.Frames(150);
            Vector3 end = feet;
            // tries counts every attempt and carved only the carves that landed; for example,
            // seven carves allow at most 14 attempts.
            for (int carved = 0, tries = 0; carved < carves; tries++)
            {
                Assert.True(tries < carves * 2, "the tunnel stopped growing");
                // Returning to the same feet and aim every time makes each carve strike wherever
                // the tunnel now ends along that one ray.
                _host.Run("goto", feet);
                _host.Run("look", aim);
                Transform eye = GameCamera.instance.transform;
                RaycastHit hit = default;
                // The zone's colliders may still be on their way in after the goto.
                for (int i = 0; i < 600 && !Physics.Raycast(eye.position, eye.forward, out hit, 100f, terrain); i++)
                    _host.Frames(5);
                // If 600 waits of 5 frames find no terrain hit, hit is still default and this
                // fails.
                Assert.NotNull(hit.collider);
                _host.Run("voxel_carve 3");
                // The carve has landed once the crosshair reaches past the carved point.
                bool landed = false;
                for (int i = 0; i < 40 && !landed; i++)
                {
                    _host.Frames(3);
                    // The new hit must lie more than 1 m further along the ray than the old one,
                    // proof that the voxels at the old point are gone.
                    landed = Physics.Raycast(eye.position, eye.forward, out RaycastHit next, 100f, terrain) && next.distance > hit.distance + 1f;
                }
                // A carve that did not land is tried again without being counted.
                if (!landed) continue;
                // The surface point the carve struck, now air inside the tunnel.
                end = hit.point;
                carved++;
            }
            // The extra frames let the last carve settle before callers query the tunnel.
            _host.Frames(30);
            return end;
        }

        /// <summary>
        /// 0.2 m over whatever GetGroundHeight reports, so inside a tunnel this is the carved
        /// floor.
        /// </summary>
        private static Vector3 OnFloor(Vector3 p) => new Vector3(p.x, ZoneSystem.instance.GetGroundHeight(p) + 0.2f, p.z);

        /// <summary>
        /// Uses the generator's height, which ignores edits, so this is ground level only where
        /// nothing has been dug.
        /// </summary>
        private static Vector3 Feet(float x, float z) => new Vector3(x, WorldGenerator.instance.GetHeight(x, z) + 0.2f, z);
    }
}
