/*
 * End-to-end tests of the Carver's Tear on the live host: the hole it leaves, the chunk it spawns
 * with its payload, mesh, collider and mass, the chunk's lifetime and breakdown into loot and
 * dust, aiming and shooting a held chunk, survival across a restart, and voxel_teartest. Every
 * test first snapshots the TornChunk objects already in the scene. NewChunk waits for one outside
 * that set whose payload is ready, and CleanUp destroys only chunks outside it, so tests sharing
 * the host don't see each other's chunks. The payload is a gzip of a ChunkBlob in the chunk's ZDO,
 * and the tests rebuild the expected mesh and solid count from that payload.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Ralderix.Core;
using Ralderix.Unity;
using UnityEngine;
using Xunit;

namespace Ralderix.Tests.Jobs
{
    /// <summary>Job 7 (issue 9): the Carver's Tear, the torn chunk it hands to the player, and voxel_teartest.</summary>
    [Collection("Host")]
    public sealed class CarverTearTests
    {
        private readonly HostFixture _host;

        public CarverTearTests(HostFixture host) => _host = host;

        [Fact]
        public void TearLeavesAHoleAndShipsTheChunkInItsZdo()
        {
            Vector3 point = AimTearAt(233f, -171f);
            float before = GroundBelow(point);
            // The snapshot lets NewChunk and CleanUp tell this test's chunk apart from older ones.
            var existing = Chunks();
            try
            {
                _host.Run("place");
                TornChunk chunk = NewChunk(existing);
                // The loop waits up to 120 frames for the ground under the aim point to drop more
                // than 1 m.
                for (int i = 0; i < 120 && GroundBelow(point) > before - 1f; i++) _host.Frames(1);
                Assert.True(GroundBelow(point) < before - 1f, "no hole under the tear");

                byte[] zdoBytes = chunk.GetComponent<ZNetView>().GetZDO().GetByteArray("voxelterrain_chunk".GetStableHashCode());
                // Decompression is capped at 1 << 20, that is 1,048,576 bytes, of output.
                Assert.True(BoundedGzip.TryDecompress(zdoBytes, 1 << 20, out byte[] raw));
                Assert.True(ChunkBlob.TryRead(raw, out ChunkBlobData data));
                Assert.True(data.SolidCount > 0);
                // The mass is the solid voxel count times the mass per voxel, to three decimals.
                Assert.Equal(data.SolidCount * Plugin.TearChunkMassPerVoxel, chunk.GetComponent<Rigidbody>().mass, 3);

                // The mesh is the payload's surface with box UVs at the configured texel density.
                Mesh mesh = chunk.GetComponent<MeshFilter>().sharedMesh;
                // The expected mesh is rebuilt from the payload alone, through SurfaceNets and
                // then BoxUvMapper.
                BoxUvMapper.Result mapped = BoxUvMapper.Map(SurfaceNets.Generate(data.ToSdfSamples(), data.Dims, data.LocalOrigin, data.VoxelSize));
                Assert.Equal(mapped.Vertices.Count, mesh.vertexCount);
                // The vertex with the largest U checks the texel scale: its mapped U times the
                // repeats per metre must equal the mesh's u.
                int widest = mapped.U.IndexOf(mapped.U.Max());
                Assert.Equal(mapped.U[widest] * Plugin.TearChunkTextureRepeatsPerMeter, mesh.uv[widest].x, 4);
                MeshCollider collider = chunk.GetComponent<MeshCollider>();
                // The collider is convex and shares the render mesh's triangles and vertex
                // positions.
                Assert.True(collider.convex);
                Assert.Equal(mesh.triangles, collider.sharedMesh.triangles);
                Assert.Equal(mapped.Vertices[widest].X, collider.sharedMesh.vertices[widest].x, 4);
                Assert.Equal("Custom/StaticRock", chunk.GetComponent<MeshRenderer>().sharedMaterial.shader.name);
            }
            finally
            {
                CleanUp(existing);
            }
        }

        [Fact]
        public void DraggedChunkOutlivesItsLifetimeThenBreaksIntoStoneAndDust()
        {
            // The plugin settings are saved here and restored in finally, so later tests run with
            // the defaults.
            float lifetime = Plugin.TearChunkLifetimeSeconds;
            int voxelsPerItem = Plugin.LootVoxelsPerItem;
            Vector3 point = AimTearAt(263f, -171f);
            var existing = Chunks();
            try
            {
                // A 2 s lifetime keeps the test short. One voxel per item makes the stone gained
                // equal to the chunk's solid count.
                Plugin.TearChunkLifetimeSeconds = 2f;
                Plugin.LootVoxelsPerItem = 1;
                _host.Run("hold Attack");
                TornChunk chunk = NewChunk(existing);
                _host.Frames(120);
                // After 120 frames held, the chunk must still exist and still be dragged despite
                // the short lifetime.
                Assert.True(chunk != null && chunk.IsDragging, "a dragged chunk expired");

                // The counts are taken while the chunk is held, so the gains after release can be
                // measured.
                int solid = SolidCount(chunk);
                int stones = StoneLoot();
                int dust = Dust();
                _host.Run("release Attack");
                _host.Frames(70);
                // Unity's == treats a destroyed object as null, so this shows that the chunk was
                // removed after release.
                Assert.True(chunk == null, "the chunk outlived its lifetime");
                Assert.Equal(stones + solid, StoneLoot());
                Assert.True(Dust() > dust);
            }
            finally
            {
                Plugin.TearChunkLifetimeSeconds = lifetime;
                Plugin.LootVoxelsPerItem = voxelsPerItem;
                CleanUp(existing);
            }
        }

        [Fact]
        public void HeldChunkFollowsTheAimShootsAndBreaksDown()
        {
            Vector3 point = AimTearAt(293f, -171f);
            var existing = Chunks();
            try
            {
                _host.Run("hold Attack");
                TornChunk chunk = NewChunk(existing);
                _host.Frames(20);
                Assert.True(chunk.IsDragging);
                // While held, the chunk sits within 0.25 m of the aim point.
                Assert.True(Vector3.Distance(point, chunk.transform.position) < 0.25f, "the held chunk is at " + chunk.transform.position);

                // BuildMenu lets go of the chunk and launches it along the camera's forward at
                // TearLaunchSpeed, within 0.1.
                ZInput.PressButton("BuildMenu");
                _host.Frames(1);
                Assert.False(chunk.IsDragging);
                Vector3 shot = GameCamera.instance.transform.forward * CarverTool.TearLaunchSpeed;
                Assert.True(Vector3.Distance(shot, chunk.GetComponent<Rigidbody>().linearVelocity) < 0.1f, shot + " vs " + chunk.GetComponent<Rigidbody>().linearVelocity);

                _host.Run("release Attack");
                // The aim moves to fresh ground, 2 m toward -x and 5 m toward -z from the first
                // point.
                _host.Run("look", point.x - 2f, WorldGenerator.instance.GetHeight(point.x - 2f, point.z - 5f), point.z - 5f);
                // A new snapshot, so that NewChunk returns the second chunk and not the launched
                // one.
                HashSet<TornChunk> torn = Chunks();
                _host.Run("hold Attack");
                TornChunk second = NewChunk(torn);
                int dust = Dust();
                _host.Run("press Remove");
                // Remove must destroy the held chunk at once and raise the dust count.
                Assert.True(second == null, "Remove left the held chunk");
                Assert.True(Dust() > dust);
            }
            finally
            {
                CleanUp(existing);
            }
        }

        [Fact]
        public void TornChunkIsSavedAndRebuiltFromItsPayloadAfterRestart()
        {
            AimTearAt(323f, -171f);
            var existing = Chunks();
            try
            {
                _host.Run("hold Attack");
                ZDO zdo = NewChunk(existing).GetComponent<ZNetView>().GetZDO();
                ZDOID id = zdo.m_uid;
                // The payload and spawn time are recorded before the save and restart, for
                // comparison afterwards.
                byte[] payload = zdo.GetByteArray(TornChunk.PayloadHash);
                long spawnTime = zdo.GetLong(ZDOVars.s_spawnTime, 0L);
                _host.Run("save");
                _host.Session.Stop();
                _host.Session.Start();

                TornChunk restored = null;
                // The restored chunk is found by its ZDOID. The ?. skips chunks whose ZDO is not
                // available.
                _host.Until(() => (restored = Chunks().FirstOrDefault(c => c.GetComponent<ZNetView>().GetZDO()?.m_uid == id)) != null,
                    600, "the torn chunk did not come back");
                Assert.True(restored.IsPayloadReady, "the restored chunk was not rebuilt from its payload");
                Assert.Equal(payload, restored.GetComponent<ZNetView>().GetZDO().GetByteArray(TornChunk.PayloadHash));
                Assert.Equal(SolidCount(restored) * Plugin.TearChunkMassPerVoxel, restored.GetComponent<Rigidbody>().mass, 3);
                Assert.Equal(restored.GetComponent<MeshFilter>().sharedMesh.triangles, restored.GetComponent<MeshCollider>().sharedMesh.triangles);
                // An unchanged spawn time means the restart does not reset the chunk's lifetime.
                Assert.Equal(spawnTime, restored.GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_spawnTime, 0L));
            }
            finally
            {
                CleanUp(existing);
            }
        }

        [Fact]
        public void TearTestSpawnsASyntheticChunk()
        {
            var existing = Chunks();
            try
            {
                Match made = Regex.Match(_host.Run("voxel_teartest"), @"voxel_teartest: spawned a (\d+)-voxel chunk");
                Assert.True(made.Success);
                // The voxel count printed by the command must equal the solid count decoded from
                // the new chunk's payload.
                Assert.Equal(int.Parse(made.Groups[1].Value), SolidCount(NewChunk(existing)));
            }
            finally
            {
                CleanUp(existing);
            }
        }

        // Goes to a fresh spot, waits for its voxel skin, takes the Carver's Tear and aims at the
        // ground 6 m ahead.
        private Vector3 AimTearAt(float x, float z)
        {
            // The target is 6 m toward +x at the generated ground height, and the player stands 1
            // m above the ground at (x, z).
            var point = new Vector3(x + 6f, WorldGenerator.instance.GetHeight(x + 6f, z), z);
            _host.Run("goto", x, WorldGenerator.instance.GetHeight(x, z) + 1f, z);
            // The loop waits up to 600 frames for the voxel skin to report solid at the target,
            // then 10 more frames before the Carver is equipped and aimed.
            for (int i = 0; i < 600 && !VoxelZone.TryGetSolidAt(point, out _); i++) _host.Frames(1);
            _host.Frames(10);
            _host.Run("equip Carver");
            _host.Run("select voxel_carver_tear");
            _host.Run("look", point);
            return point;
        }

        private TornChunk NewChunk(HashSet<TornChunk> existing)
        {
            // Only chunks whose payload is ready count, for up to 60 frames, and after that the
            // test fails.
            for (int i = 0; i < 60; i++)
            {
                TornChunk chunk = Chunks().FirstOrDefault(c => !existing.Contains(c) && c.IsPayloadReady);
                if (chunk != null) return chunk;
                _host.Frames(1);
            }
            throw new Xunit.Sdk.XunitException("no torn chunk appeared");
        }

        private static HashSet<TornChunk> Chunks() => UnityEngine.Object.FindObjectsOfType<TornChunk>().ToHashSet();

        private static int SolidCount(TornChunk chunk)
        {
            byte[] zdoBytes = chunk.GetComponent<ZNetView>().GetZDO().GetByteArray("voxelterrain_chunk".GetStableHashCode());
            Assert.True(BoundedGzip.TryDecompress(zdoBytes, 1 << 20, out byte[] raw));
            Assert.True(ChunkBlob.TryRead(raw, out ChunkBlobData data));
            return data.SolidCount;
        }

        private static float GroundBelow(Vector3 point) =>
            Physics.Raycast(point + Vector3.up * 10f, Vector3.down, out RaycastHit hit, 30f, LayerMask.GetMask("terrain")) ? hit.point.y : float.NaN;

        /// <summary>
        /// This sums the stack sizes of the stone drops, not the number of drop objects.
        /// </summary>
        private static int StoneLoot() =>
            UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => d.name.StartsWith("Stone(")).Sum(d => d.m_itemData.m_stack);

        private static int Dust() =>
            UnityEngine.Object.FindObjectsOfType<TimedDestruction>().Count(d => d.name.StartsWith("vfx_RockDestroyed"));

        // The player lets go and puts the Carver away, and the test's chunks go.
        private void CleanUp(HashSet<TornChunk> existing)
        {
            // Attack is released first, so no held chunk is dragged while chunks are destroyed.
            ZInput.SetButton("Attack", false);
            foreach (TornChunk chunk in Chunks().Where(c => !existing.Contains(c)))
                chunk.GetComponent<ZNetView>().Destroy();
            Player.m_localPlayer.EquipItem(null);
            // One frame lets the destroys and the unequip take effect before the next test.
            _host.Frames(1);
        }
    }
}
