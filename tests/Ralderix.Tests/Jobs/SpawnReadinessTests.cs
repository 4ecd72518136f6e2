/*
 * Checks that voxel terrain readiness gates gameplay. An object spawned inside solid rock must be
 * pushed out into air, a smelter must not run until its zone may simulate, and a respawn must wait
 * until the spawn zone's voxel authority is resolved. Each test sends the player to a far,
 * unvisited spot with GoFar, so the zones there start unloaded. It then waits with Until, using
 * Ready, which asks TerrainSimulationPolicy whether the zone's simulation state allows running.
 */
using Ralderix.Core;
using Ralderix.Unity;
using UnityEngine;
using Xunit;

namespace Ralderix.Tests.Jobs
{
    /// <summary>Jobs 10 and 11 (issue 11): the spawn hold, unburial and simulation readiness.</summary>
    [Collection("Host")]
    public sealed class SpawnReadinessTests
    {
        private readonly HostFixture _host;

        public SpawnReadinessTests(HostFixture host) => _host = host;

        [Fact]
        public void ItemSpawnedInsideSolidTerrainEndsInAir()
        {
            Vector3 spot = GoFar(1400f, -2300f);
            // Nothing is buried until the player's own zone may simulate.
            _host.Until(() => Ready(spot), 600, "the player's zone never became ready", 1);

            int mark = _host.Session.LogCount;
            // 2 m under the generated surface and 1 m east of the player, a point the next assert
            // confirms is solid rock.
            var buried = new Vector3(spot.x + 1f, WorldGenerator.instance.GetHeight(spot.x + 1f, spot.z) - 2f, spot.z);
            Assert.True(VoxelZone.TryGetSolidAt(buried + Vector3.up * 0.5f, out bool solid) && solid);
            GameObject stone = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Stone"), buried, Quaternion.identity);
            _host.Frames(30);

            // The log must record the unburial, and the stone must now rest with air half a metre
            // over its position.
            Assert.Contains("unburied spawned 'Stone(Clone)'", _host.Session.LogSince(mark));
            Assert.True(VoxelZone.TryGetSolidAt(stone.transform.position + Vector3.up * 0.5f, out solid) && !solid,
                "the stone is still inside solid terrain at " + stone.transform.position);
        }

        [Fact]
        public void SmelterWaitsForTheTerrainAndRunsOnceItIsReady()
        {
            Vector3 spot = GoFar(-2600f, 1900f);
            // The last zone of the outer ring is skinned last.
            var place = new Vector3(spot.x + 128f, 0f, spot.z + 128f);
            place.y = WorldGenerator.instance.GetHeight(place.x, place.z);
            // The zone 128 m off in both x and z, whose skinning the test must outrun.
            Vector2i zone = ZoneSystem.GetZone(place).ToVector2i();
            Smelter smelter = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("smelter"), place, Quaternion.identity)
                .GetComponent<Smelter>();
            // One second per product and three ores make the run quick once it is allowed.
            smelter.m_secPerProduct = 1f;
            smelter.AddOre(3);

            _host.Frames(40);
            Assert.False(VoxelZone.HasActiveZone(zone), "the zone was skinned too soon for the test");
            // An m_lastUpdateTime of -1 and a full queue of three show the smelter has not updated
            // once in 40 frames.
            Assert.Equal(-1f, smelter.m_lastUpdateTime);
            Assert.Equal(3, smelter.GetQueueSize());

            _host.Until(() => smelter.GetProcessedQueueSize() > 0, 900, "the smelter never ran", 1);
            // Once something has been processed, the zone must also be ready, which ties the run
            // to readiness.
            Assert.True(Ready(place));
            UnityEngine.Object.Destroy(smelter.gameObject);
        }

        [Fact]
        public void RespawnWaitsUntilTheSpawnZoneIsVoxelReady()
        {
            PlayerProfile profile = Game.instance.m_playerProfile;
            var point = new Vector3(2700f, 0f, 2700f);
            point.y = WorldGenerator.instance.GetHeight(point.x, point.z) + 1f;
            Vector2i zone = ZoneSystem.GetZone(point).ToVector2i();
            try
            {
                // A custom spawn point in a far, unvisited zone makes the respawn wait for that
                // zone.
                profile.SetCustomSpawnPoint(point);
                int mark = _host.Session.LogCount;
                Player dead = Player.m_localPlayer;
                // Zero health kills the local player and starts a respawn.
                dead.m_health = 0f;
                // A new Player object marks the respawn.
                _host.Until(() => Player.m_localPlayer != null && Player.m_localPlayer != dead, 600, "the player did not respawn", 1);

                Assert.Contains("spawn hold released after", _host.Session.LogSince(mark));
                Assert.True(VoxelZone.AuthorityResolvedIn(zone));
                // The player must appear exactly at the spawn point, 1 m over the generated
                // ground.
                Assert.Equal(point, Player.m_localPlayer.transform.position);
            }
            finally
            {
                // Clears the custom spawn point, then waits up to 600 frames for a player to exist
                // for the tests that follow.
                profile.m_haveCustomSpawnPoint = false;
                for (int i = 0; i < 600 && Player.m_localPlayer == null; i++) _host.Frames(1);
            }
        }

        private Vector3 GoFar(float x, float z)
        {
            // 1 m over the generated height.
            var spot = new Vector3(x, WorldGenerator.instance.GetHeight(x, z) + 1f, z);
            _host.Run("goto", spot);
            return spot;
        }

        private static bool Ready(Vector3 point) =>
            TerrainSimulationPolicy.CanSimulate(VoxelZone.SimulationStateIn(ZoneSystem.GetZone(point).ToVector2i()));
    }
}
