using BepInEx.Configuration;
using Ralderix.Unity;
using UnityEngine;
using Xunit;

namespace Ralderix.Tests.Jobs
{
    /// <summary>Job 6 (issue 8): the Hoe's Carve/Add pieces and the Hoe's progression levels.</summary>
    [Collection("Host")]
    public sealed class HoeCarverTests
    {
        private readonly HostFixture _host;

        public HoeCarverTests(HostFixture host) => _host = host;

        [Fact]
        public void UpgradedHoeCarvesAndAddsThroughAPlacedPiece()
        {
            Player player = Player.m_localPlayer;
            ConfigEntry<float> carveRadius = Entry<float>("Hoe", "CarveRadius");
            float savedRadius = carveRadius.Value, savedRegen = player.m_staminaRegen;
            ItemDrop.ItemData hoe = EquipHoe(-37f, -46f, 5);
            try
            {
                carveRadius.Value = 2f;
                player.m_staminaRegen = 0f;
                player.m_stamina = 100f;
                float durability = hoe.m_durability;
                Assert.Contains("selected", _host.Run("select voxel_carver_carve"));

                // 12 m off: beyond the vanilla reach (5 m), within level 5's 25 m.
                Vector3 carveAt = Aim(-25f, -46f);
                float before = Ground(carveAt);
                _host.Run("place");
                _host.Until(() => Ground(carveAt) < before - 1f, 600, "no carve under the aim", 10);
                // Level 5 costs 10 stamina (the vanilla hoe 5) and 1 durability; the vanilla cost returns afterwards.
                Assert.Equal(90f, player.m_stamina, 3);
                Assert.Equal(durability - 1f, hoe.m_durability, 3);
                Assert.Equal(5f, hoe.m_shared.m_attack.m_attackStamina);

                // The preview sphere sits at the aim, sized by the radius, at SphereTransparency (0.9).
                Vector3 previewAt = Aim(-37f, -36f);
                GameObject ghost = player.m_placementGhost;
                Assert.True(Vector3.Distance(ghost.transform.position, new Vector3(previewAt.x, Ground(previewAt), previewAt.z)) < 0.5f);
                Assert.Equal(4f, ghost.transform.localScale.x, 3);
                Transform sphere = ghost.transform.Find("radius_visual");
                Assert.True(sphere.gameObject.activeSelf);
                Assert.Equal(0.1f, sphere.GetComponent<MeshRenderer>().sharedMaterial.color.a, 3);

                // Run + wheel steps the radius, writes it back, and stops at level 5's 4 m.
                Assert.Contains("Carve radius: 2.25 m", _host.Run("scroll 1 run"));
                Assert.Equal(2.25f, carveRadius.Value);
                carveRadius.Value = 4f;
                Assert.Contains("Carve radius: 4 m", _host.Run("scroll 1 run"));
                Assert.Equal(4f, carveRadius.Value);
                Assert.Equal(8f, ghost.transform.localScale.x, 3);
                Assert.Equal(0, player.m_placeRotation);

                // Add costs Stone:2 and fills a sphere.
                player.m_inventory.AddItem("Stone", 2);
                Assert.Contains("selected", _host.Run("select voxel_carver_add"));
                Vector3 addAt = Aim(-37f, -40f);
                before = Ground(addAt);
                _host.Run("place");
                _host.Until(() => Ground(addAt) > before + 0.5f, 600, "no add under the aim", 10);
                Assert.Equal(0, player.m_inventory.CountItems("$item_stone"));

                // Out of the level's reach (35 m), or no terrain under the aim: nothing is placed.
                player.m_inventory.AddItem("Stone", 2);
                Vector3 farAt = Aim(-72f, -46f);
                before = Ground(farAt);
                Assert.Contains("$msg_invalidplacement", _host.Run("place"));
                _host.Run("look -37 200 -46");
                Assert.Contains("$msg_invalidplacement", _host.Run("place"));
                _host.Frames(150);
                Assert.True(Mathf.Abs(Ground(farAt) - before) < 0.3f, "the far ground moved to " + Ground(farAt));
                Assert.Equal(2, player.m_inventory.CountItems("$item_stone"));
            }
            finally
            {
                carveRadius.Value = savedRadius;
                player.m_staminaRegen = savedRegen;
                player.m_inventory.RemoveItem("$item_stone", 2);
                hoe.m_quality = 1;
                player.UpdateAvailablePiecesList();
            }
        }

        [Fact]
        public void LowLevelHoeHasNoCarvePieceAndLevelRequirements()
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData hoe = EquipHoe(37f, -46f, 3);
            try
            {
                Assert.Contains("no piece", _host.Run("select voxel_carver_carve"));
                hoe.m_quality = 4;
                player.UpdateAvailablePiecesList();
                Assert.Contains("selected", _host.Run("select voxel_carver_carve"));
                Assert.Contains("no piece", _host.Run("select voxel_carver_add"));

                // The recipe asks each level's [Hoe.Level N] ingredients at its workbench level (capped at 5).
                Recipe recipe = ObjectDB.instance.GetRecipe(hoe);
                Assert.Equal(HoeProgression.LevelCount, hoe.m_shared.m_maxQuality);
                string[] expected = { "Wood:5 Stone:2", "Wood:1 Stone:1", "Wood:2 Stone:2", "FineWood:10 Bronze:3", "FineWood:15 Iron:5", "FineWood:20 BlackMetal:10" };
                for (int quality = 1; quality <= 6; quality++)
                {
                    string asked = "";
                    foreach (Piece.Requirement requirement in recipe.m_resources)
                        if (requirement.GetAmount(quality) > 0) asked += " " + requirement.m_resItem.name + ":" + requirement.GetAmount(quality);
                    Assert.Equal(expected[quality - 1], asked.Trim());
                    Assert.Equal("$piece_workbench", recipe.GetRequiredStation(quality).m_name);
                    Assert.Equal(System.Math.Min(quality, 5), recipe.GetRequiredStationLevel(quality));
                }
            }
            finally
            {
                hoe.m_quality = 1;
                player.UpdateAvailablePiecesList();
            }
        }

        // Stands the player at (x, z) with the Hoe at that quality.
        private ItemDrop.ItemData EquipHoe(float x, float z, int quality)
        {
            _host.Run("goto", x, WorldGenerator.instance.GetHeight(x, z) + 0.5f, z);
            _host.Run("equip Hoe");
            ItemDrop.ItemData hoe = Player.m_localPlayer.GetRightItem();
            hoe.m_quality = quality;
            Player.m_localPlayer.UpdateAvailablePiecesList();
            return hoe;
        }

        private Vector3 Aim(float x, float z)
        {
            var target = new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);
            _host.Run("look", target);
            // The voxel terrain there (skin, colliders, earlier edits) must be in place first.
            for (int frame = 0; frame < 600 && !TerrainSimulationReadiness.CanSimulate(target, "test"); frame++) _host.Frames(1);
            return target;
        }

        private static float Ground(Vector3 at) =>
            Physics.Raycast(at + Vector3.up * 30f, Vector3.down, out RaycastHit hit, 60f, LayerMask.GetMask("terrain")) ? hit.point.y : float.NaN;

        private ConfigEntry<T> Entry<T>(string section, string key)
        {
            Assert.True(_host.Session.Plugin.Config.TryGetEntry(section, key, out ConfigEntry<T> entry));
            return entry;
        }
    }
}
