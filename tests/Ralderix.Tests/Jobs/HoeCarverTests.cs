/*
 * Checks that the Hoe's voxel carve and add pieces reshape terrain, and that the Hoe's quality
 * decides whether they can be used at all. Each test drives the shared host session through
 * console lines. It then steps frames until a downward terrain raycast shows the ground has moved,
 * or stays put when a placement is refused. Small helpers stand the player somewhere, pick up
 * spawned items, aim at terrain once its voxels are ready, and read the ground height. The host
 * session and local player are shared by the whole collection, so every test puts back what it
 * changed in a finally block.
 */
using System.Linq;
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
        /// <summary>
        /// One fixture instance is shared by every test in the "Host" collection, so state left
        /// here carries into the other tests.
        /// </summary>
        private readonly HostFixture _host;

        public HoeCarverTests(HostFixture host) => _host = host;

        [Fact]
        public void UpgradedHoeCarvesAndAddsThroughAPlacedPiece()
        {
            Player player = Player.m_localPlayer;
            ConfigEntry<float> carveRadius = Entry<float>("Hoe", "CarveRadius");
            float savedRadius = carveRadius.Value, savedRegen = player.m_staminaRegen;
            // Every later aim is an offset from (-37, -46). For example, the carve target at x -25
            // lies 12 m east of the player.
            ItemDrop.ItemData hoe = EquipHoe(-37f, -46f, 5);
            try
            {
                carveRadius.Value = 2f;
                // With regeneration off, the only change in stamina is the carve's own cost, so
                // 100 becomes exactly 90.
                player.m_staminaRegen = 0f;
                player.m_stamina = 100f;
                float durability = hoe.m_durability;
                Assert.Contains("selected", _host.Run("select voxel_carver_carve"));

                // 12 m off: beyond the vanilla reach (5 m), within level 5's 25 m.
                Vector3 carveAt = Aim(-25f, -46f);
                float before = Ground(carveAt);
                _host.Run("place");
                // Polls every 10 frames, failing after 600, until the ground under the aim has
                // dropped more than 1 m.
                _host.Until(() => Ground(carveAt) < before - 1f, 600, "no carve under the aim", 10);
                // Level 5 costs 10 stamina (the vanilla hoe 5) and 1 durability; the vanilla cost returns afterwards.
                Assert.Equal(90f, player.m_stamina, 3);
                Assert.Equal(durability - 1f, hoe.m_durability, 3);
                Assert.Equal(5f, hoe.m_shared.m_attack.m_attackStamina);

                // The preview sphere sits at the aim, sized by the radius, at SphereTransparency (0.9).
                Vector3 previewAt = Aim(-37f, -36f);
                GameObject ghost = player.m_placementGhost;
                // Compares the ghost with the ground under the aim, not the world-generator
                // height, within 0.5 m.
                Assert.True(Vector3.Distance(ghost.transform.position, new Vector3(previewAt.x, Ground(previewAt), previewAt.z)) < 0.5f);
                // The sphere scale is the diameter: a 2 m radius gives 4.
                Assert.Equal(4f, ghost.transform.localScale.x, 3);
                Transform sphere = ghost.transform.Find("radius_visual");
                Assert.True(sphere.gameObject.activeSelf);
                // The alpha is 1 minus the transparency: 1 - 0.9 = 0.1.
                Assert.Equal(0.1f, sphere.GetComponent<MeshRenderer>().sharedMaterial.color.a, 3);

                // Run + wheel steps the radius, writes it back, and stops at level 5's 4 m.
                Assert.Contains("Carve radius: 2.25 m", _host.Run("scroll 1 run"));
                // One run+wheel step adds 0.25 m: 2 becomes 2.25.
                Assert.Equal(2.25f, carveRadius.Value);
                // Starting at level 5's cap shows that the next step is clamped rather than
                // reaching 4.25.
                carveRadius.Value = 4f;
                Assert.Contains("Carve radius: 4 m", _host.Run("scroll 1 run"));
                Assert.Equal(4f, carveRadius.Value);
                // A 4 m radius gives an 8 m diameter.
                Assert.Equal(8f, ghost.transform.localScale.x, 3);
                // The run+wheel input changed the radius without rotating the piece.
                Assert.Equal(0, player.m_placeRotation);

                // Add costs Stone:2 and fills a sphere.
                player.m_inventory.AddItem("Stone", 2);
                Assert.Contains("selected", _host.Run("select voxel_carver_add"));
                Vector3 addAt = Aim(-37f, -40f);
                before = Ground(addAt);
                _host.Run("place");
                _host.Until(() => Ground(addAt) > before + 0.5f, 600, "no add under the aim", 10);
                // Both stones were consumed by the single add.
                Assert.Equal(0, player.m_inventory.CountItems("$item_stone"));

                // Out of the level's reach (35 m), or no terrain under the aim: nothing is placed.
                player.m_inventory.AddItem("Stone", 2);
                // This point is 35 m west of the player, beyond level 5's 25 m reach.
                Vector3 farAt = Aim(-72f, -46f);
                before = Ground(farAt);
                Assert.Contains("$msg_invalidplacement", _host.Run("place"));
                // Looking straight up leaves no terrain under the aim.
                _host.Run("look -37 200 -46");
                Assert.Contains("$msg_invalidplacement", _host.Run("place"));
                // Gives any edit that was wrongly queued 150 frames to show before the ground is
                // checked.
                _host.Frames(150);
                Assert.True(Mathf.Abs(Ground(farAt) - before) < 0.3f, "the far ground moved to " + Ground(farAt));
                // Refused placements take no stone.
                Assert.Equal(2, player.m_inventory.CountItems("$item_stone"));
            }
            finally
            {
                carveRadius.Value = savedRadius;
                player.m_staminaRegen = savedRegen;
                player.m_inventory.RemoveItem("$item_stone", 2);
                // Quality is put back before the piece list is rebuilt, so later tests start from
                // a quality-1 Hoe.
                hoe.m_quality = 1;
                player.UpdateAvailablePiecesList();
            }
        }

        [Fact]
        public void HoeCraftedLevelByLevelAtTheWorkbenchUnlocksCarveThenAdd()
        {
            Player player = Player.m_localPlayer;
            // Each crafting test uses its own spot, 80 m apart, so stations spawned by one test
            // are not in range of the other.
            Vector3 at = StandEmptyHanded(-40f, 150f);
            // Each level's [Hoe.Level N] ingredients, crafted at the workbench level it asks (capped at 5).
            string[][] ingredients =
            {
                new[] { "Wood 5", "Stone 2" }, new[] { "Wood 1", "Stone 1" }, new[] { "Wood 2", "Stone 2" },
                new[] { "FineWood 10", "Bronze 3" }, new[] { "FineWood 15", "Iron 5" }, new[] { "FineWood 20", "BlackMetal 10" },
            };
            try
            {
                _host.Run("spawn piece_workbench");
                for (int level = 1; level <= 6; level++)
                {
                    // The station level follows the extension count. For example, at level 3, ext1
                    // and ext2 stand beside the workbench, making it level 3. No extension is
                    // added for level 6, which asks for level 5.
                    if (level >= 2 && level <= 5) _host.Run("spawn piece_workbench_ext" + (level - 1));
                    PickUp(at, ingredients[level - 1]);
                    Assert.Contains("crafted Hoe quality " + level, _host.Run("craft Hoe"));
                    // The craft took exactly that level's ingredients.
                    Assert.Equal(0, Materials(player));
                    // Later crafts raise the quality of the Hoe already held, so it is equipped
                    // only once.
                    if (level == 1) _host.Run("equip Hoe");
                    // Carve becomes selectable from quality 4 and Add from quality 5.
                    Assert.Equal(level >= 4, _host.Run("select voxel_carver_carve").Contains("[Host] selected"));
                    Assert.Equal(level >= 5, _host.Run("select voxel_carver_add").Contains("[Host] selected"));
                }
                Assert.Contains("already at its maximum quality 6", _host.Run("craft Hoe"));

                // Add takes its Stone:2 from the inventory.
                PickUp(at, "Stone 2");
                Assert.Equal(2, player.m_inventory.CountItems("$item_stone"));
                // The aim is 6 m west of the stand point.
                Vector3 addAt = Aim(at.x - 6f, at.z);
                float before = Ground(addAt);
                _host.Run("place");
                _host.Until(() => Ground(addAt) > before + 0.5f, 600, "no add under the aim", 10);
                Assert.Equal(0, player.m_inventory.CountItems("$item_stone"));
            }
            finally
            {
                CleanUpCrafting(player);
            }
        }

        [Fact]
        public void HoeUpgradeIsRefusedWithoutItsStationLevelMaterialsOrStation()
        {
            Player player = Player.m_localPlayer;
            Vector3 at = StandEmptyHanded(40f, 150f);
            _host.Run("equip Hoe");
            ItemDrop.ItemData hoe = player.GetRightItem();
            try
            {
                // Quality 2 asks Wood:1, Stone:1 at workbench level 2.
                _host.Run("spawn piece_workbench");
                // With only the wood picked up, the refusal names the station level first, so that
                // check comes before the materials check.
                PickUp(at, "Wood 1");
                Assert.Contains("needs station level 2, $piece_workbench is level 1", _host.Run("craft Hoe"));
                _host.Run("spawn piece_workbench_ext1");
                Assert.Contains("requirements missing for Hoe quality 2", _host.Run("craft Hoe"));
                PickUp(at, "Stone 1");
                // 30 m south, the workbench is out of range even though every requirement is now
                // held.
                _host.Run("goto", HostFixture.Surface(at.x, at.z - 30f));
                Assert.Contains("no $piece_workbench in range", _host.Run("craft Hoe"));
                Assert.Equal(1, hoe.m_quality);
                // The refused crafts consumed nothing: 1 wood + 1 stone.
                Assert.Equal(2, Materials(player));

                _host.Run("goto", at);
                Assert.Contains("crafted Hoe quality 2", _host.Run("craft Hoe"));
            }
            finally
            {
                CleanUpCrafting(player);
            }
        }

        /// <summary>
        /// These are the inventory's item tokens, the form CountItems and RemoveItem are given.
        /// </summary>
        private static readonly string[] MaterialNames = { "$item_wood", "$item_stone", "$item_finewood", "$item_bronze", "$item_iron", "$item_blackmetal" };

        /// <summary>
        /// After a craft, a total of 0 shows that exactly the listed ingredients were taken.
        /// </summary>
        private static int Materials(Player player) => MaterialNames.Sum(name => player.m_inventory.CountItems(name));

        // Stands the player at (x, z), facing north, with an empty inventory (other tests' loot may
        // have been picked up).
        private Vector3 StandEmptyHanded(float x, float z)
        {
            Vector3 at = HostFixture.Surface(x, z);
            _host.Run("goto", at);
            // Vector3.forward is +z, so the player faces north.
            _host.Run("look", at + Vector3.forward * 10f);
            // Clears the inventory's item list directly, dropping everything, the Hoe included.
            Player.m_localPlayer.m_inventory.m_inventory.Clear();
            return at;
        }

        // Spawns the items behind the player, steps onto them so they are picked up, and comes back.
        private void PickUp(Vector3 at, params string[] spawns)
        {
            // Faces south so the spawned items land behind the player, away from the aim used
            // afterwards.
            _host.Run("look", at - Vector3.forward * 10f);
            foreach (string spawn in spawns) _host.Run("spawn " + spawn);
            // Stepping 2 m south walks over the items, then the player returns and faces north
            // again.
            _host.Run("goto", HostFixture.Surface(at.x, at.z - 2f));
            _host.Run("goto", at);
            _host.Run("look", at + Vector3.forward * 10f);
        }

        // The stations go, the materials are dropped, and the held Hoe is back at quality 1.
        private static void CleanUpCrafting(Player player)
        {
            // Iterates a snapshot of the static station list while destroying its members.
            foreach (CraftingStation station in CraftingStation.s_allStations.ToArray()) ZNetScene.instance.Destroy(station.gameObject);
            foreach (StationExtension extension in StationExtension.s_allExtensions.ToArray()) ZNetScene.instance.Destroy(extension.gameObject);
            // Removes each material by its full current count, however much is held.
            foreach (string name in MaterialNames) player.m_inventory.RemoveItem(name, player.m_inventory.CountItems(name));
            if (player.GetRightItem() != null) player.GetRightItem().m_quality = 1;
            player.UpdateAvailablePiecesList();
        }

        // Stands the player at (x, z) with the Hoe at that quality and nothing else.
        private ItemDrop.ItemData EquipHoe(float x, float z, int quality)
        {
            _host.Run("goto", x, WorldGenerator.instance.GetHeight(x, z) + 0.5f, z);
            Player.m_localPlayer.m_inventory.m_inventory.Clear();
            _host.Run("equip Hoe");
            ItemDrop.ItemData hoe = Player.m_localPlayer.GetRightItem();
            // The quality is set directly rather than crafted, then the piece list is rebuilt for
            // it.
            hoe.m_quality = quality;
            Player.m_localPlayer.UpdateAvailablePiecesList();
            return hoe;
        }

        private Vector3 Aim(float x, float z)
        {
            // The target uses the world-generator height, which can differ from voxel ground that
            // was edited earlier.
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
            // Fails the test unless the section and key exist as an entry of type T.
            Assert.True(_host.Session.Plugin.Config.TryGetEntry(section, key, out ConfigEntry<T> entry));
            return entry;
        }
    }
}
