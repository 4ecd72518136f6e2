/*
 * Checks that pickaxe swings and carves change the voxel terrain, and that rock cut free of the
 * ground is removed and turned into stone drops and a rock-destruction effect. Settle waits for
 * pending zones and deferred edits to drain before a test reads the voxels. Ground raycasts the
 * real surface, while IsSolid and SolidCount read the voxel data directly. The pillar test lowers
 * Plugin.LootVoxelsPerItem to 1 and restores it in finally.
 */
using System.Linq;
using Ralderix.Unity;
using UnityEngine;
using Xunit;

namespace Ralderix.Tests.Jobs
{
    /// <summary>Job 5 and 8 (issue 7): pickaxe swings through the terrain authority, and island cleanup.</summary>
    [Collection("Host")]
    public sealed class TerrainToolTests
    {
        private readonly HostFixture _host;

        public TerrainToolTests(HostFixture host) => _host = host;

        [Fact]
        public void APickaxeSwingRemovesVoxelsAndDropsStone()
        {
            const float x = -45f, z = -45f;
            Settle(x, z);
            _host.Run("equip PickaxeIron");
            // Each swing strikes fresh ground around the player; the pickaxe's own chance is one
            // half, so some swing of sixteen drops its stone.
            var earlier = ItemDrop.s_instances.ToHashSet();
            // Stops at the first swing that makes a new ItemDrop appear, or after sixteen swings.
            for (int swing = 0; swing < 16 && ItemDrop.s_instances.All(earlier.Contains); swing++)
            {
                // Swing n aims 2.5 m from the centre at n times 22.5 degrees, so the sixteen
                // swings go once round the circle and never strike the same spot twice.
                float angle = swing * Mathf.PI / 8f;
                float ax = x + 2.5f * Mathf.Cos(angle), az = z + 2.5f * Mathf.Sin(angle);
                // Solid samples in the 5 by 5 columns around the aim, counted before the swing.
                int before = SolidCount(ax, az, 2);
                // Aims 0.2 m under the raycast ground so the swing strikes into the surface.
                _host.Run("look", ax, Ground(ax, az) - 0.2f, az);
                string printed = _host.Run("attack") + _host.Frames(10);
                // A pickaxe swing must dig and never raise terrain.
                Assert.DoesNotContain("raise terrain:", printed);
                Assert.True(SolidCount(ax, az, 2) < before, "swing " + swing + " removed no voxel");
            }
            // Exactly one new drop may exist, since the loop ends as soon as any appears.
            ItemDrop stone = Assert.Single(ItemDrop.s_instances, drop => !earlier.Contains(drop));
            Assert.StartsWith("Stone", stone.name);
            Assert.InRange(stone.m_itemData.m_stack, 1, 2);
        }

        [Fact]
        public void AColumnDugFreeOfTheGroundDespawnsIntoStoneAndDust()
        {
            const float x = 45f, z = -45f;
            Settle(x, z);
            float top = Ground(x, z);
            // A ring of carves, twice, leaves a pillar standing in a trench.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < 6; i++)
                {
                    // Six aims 5.5 m from the centre, 60 degrees apart, form the ring.
                    float ax = x + 5.5f * Mathf.Cos(i * Mathf.PI / 3f), az = z + 5.5f * Mathf.Sin(i * Mathf.PI / 3f);
                    float ground = Ground(ax, az);
                    // The player stands on each ring point and carves straight down at a point 1.1
                    // m under the feet.
                    _host.Run("goto", ax, ground + 0.1f, az);
                    _host.Run("look", ax, ground - 1f, az);
                    _host.Run("voxel_carve 4");
                }
                // Settling after each pass lets the second ring carve the already deepened ground.
                Settle(x, z);
            }
            // The trench floor, taken 5.5 m east of the centre.
            float bottom = Ground(x + 5.5f, z);
            // The pillar counts as standing if the trench is over 5 m deep and the voxel 1 m under
            // the original top is still solid.
            Assert.True(top - bottom > 5f && IsSolid(x, top - 1f, z), "no pillar stands in the trench");

            int perItem = Plugin.LootVoxelsPerItem;
            // With one voxel per item, the stone count can be compared directly with voxel counts.
            Plugin.LootVoxelsPerItem = 1;
            try
            {
                var earlier = ItemDrop.s_instances.ToHashSet();
                // pillar counts solid samples in the 5 by 5 columns from the trench floor up to
                // the top; aboveCuts counts those at least 5 m over the floor. For example, a
                // floor at 10.4 and a top at 17 sample y from 10 to 18, with aboveCuts taking y 16
                // and up.
                int pillar = 0, aboveCuts = 0;
                for (int dx = -2; dx <= 2; dx++)
                    for (int dz = -2; dz <= 2; dz++)
                        for (int y = Mathf.FloorToInt(bottom); y <= top + 1f; y++)
                            if (IsSolid(x + dx, y, z + dz))
                            {
                                pillar++;
                                if (y >= bottom + 5f) aboveCuts++;
                            }
                // Undercut from east and west: the second cut leaves the pillar's top with no ground.
                foreach (float side in new[] { 4f, -4f })
                {
                    // The undercuts come from 4 m east, then 4 m west, each aimed at the pillar's
                    // axis 1 m over the trench floor.
                    _host.Run("goto", x + side, Ground(x + side, z) + 0.2f, z);
                    _host.Run("look", x, bottom + 1f, z);
                    _host.Run("voxel_carve 2.5");
                    _host.Frames(10);
                }
                // None of the six voxels from 1 m under the old top downwards may remain, so the
                // freed part was removed rather than left hanging.
                Assert.False(Enumerable.Range(0, 6).Any(dy => IsSolid(x, top - 1f - dy, z)), "the pillar's top is still there");
                var stacks = ItemDrop.s_instances.Where(drop => !earlier.Contains(drop)).ToList();
                Assert.NotEmpty(stacks);
                // Every new drop must be stone and lie within 5 m of a point 2 m under the old
                // top.
                Assert.All(stacks, s => Assert.True(s.name.StartsWith("Stone") && Vector3.Distance(s.transform.position, new Vector3(x, top - 2f, z)) < 5f));
                // The stacks must total at least the voxels above the cut height and at most the
                // whole pillar.
                Assert.InRange(stacks.Sum(s => s.m_itemData.m_stack), aboveCuts, pillar);
                Assert.Contains(Object.FindObjectsOfType<TimedDestruction>(), effect => effect.name.StartsWith("vfx_RockDestroyed")
                    && Vector3.Distance(effect.transform.position, new Vector3(x, top - 2f, z)) < 3f);
            }
            finally
            {
                // Restored so later tests see the configured loot rate.
                Plugin.LootVoxelsPerItem = perItem;
            }
        }

        // Stands at the spot and runs frames until every zone is skinned and every edit remeshed.
        private void Settle(float x, float z)
        {
            _host.Run("goto", x, Ground(x, z) + 0.2f, z);
            // Gives up after 300 rounds of 5 frames without failing; the caller's own asserts then
            // catch unready ground.
            for (int i = 0; i < 300; i++)
            {
                VoxelZone.DeferredQueueDepth(out _, out int entries, out _);
                // Ready when no zone is pending, the deferred queue has no entries and the column
                // at the spot is voxel-backed.
                if (VoxelZone.PendingZoneCount == 0 && entries == 0 && VoxelZone.HasActiveColumn(new Vector3(x, 0f, z))) return;
                _host.Frames(5);
            }
        }

        private static float Ground(float x, float z) =>
            Physics.Raycast(new Vector3(x, 200f, z), Vector3.down, out RaycastHit hit, 400f) ? hit.point.y : 0f;

        private static bool IsSolid(float x, float y, float z) => VoxelZone.TryGetSolidAt(new Vector3(x, y, z), out bool solid) && solid;

        // Solid samples, a tenth of a voxel apart, in the columns around a point.
        private static int SolidCount(float x, float z, int reach)
        {
            // Samples y from 20 to 50 m in 301 steps per column; with reach 2 that is 25 columns
            // and 7525 samples in all.
            int count = 0;
            for (int dx = -reach; dx <= reach; dx++)
                for (int dz = -reach; dz <= reach; dz++)
                    for (int y = 200; y <= 500; y++)
                        if (VoxelZone.TryGetSolidAtContinuous(new Vector3(x + dx, y * 0.1f, z + dz), out bool solid) && solid) count++;
            return count;
        }
    }
}
