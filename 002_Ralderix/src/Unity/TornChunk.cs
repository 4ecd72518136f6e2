using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using Ralderix.Core;

namespace Ralderix.Unity
{
    // A detached chunk of a destroyed piece in flight or at rest.
    // Self-contained: the spawning peer compresses the chunk blob and ships it
    // as a ZDO property; every client rebuilds the same mesh + collider
    // locally. No chunk keys, no files of its own: the ZDO is saved with the world.
    internal sealed class TornChunk : MonoBehaviour
    {
        internal const string PrefabName = "voxelterrain_tornchunk";

        // Bounds on the replicated payload: the compressed size is checked
        // first, the decompressed size is capped by TryDecompress.
        private const int MaxCompressedPayload = 1 << 20;
        private const int MaxRawPayload = 524287 + 37;
        // Safety floor per chunk: a 1-voxel chunk must not be a featherweight trinket.
        private const float MinMass = 5f;
        // Clamp range for the configured mass per voxel.
        private const float MinMassPerVoxel = 1f;
        private const float MaxMassPerVoxel = 1000f;
        // Inflate the rendered mesh a hair; the collider stays exact.
        private const float VisualInflation = 1.015f;
        // Lifetime math only on a periodic local check (never per-frame).
        private const float LifetimeCheckIntervalSeconds = 2f;
        // A payload that never arrives after this long ⇒ the owner despawned.
        private const float OwnerUnbuiltTimeoutSeconds = 5f;

        // Drag follow: the rigidbody is steered toward the drag target, with
        // its speed capped here.
        private const float MaxFollowSpeed = 25f;

        private ZNetView _nview;
        private Rigidbody _body;
        private ZSyncTransform _zsync;
        private Mesh _mesh;
        private Mesh _colliderMesh;
        private Material _material;
        // Replicated properties are untrusted, so every rebuild re-runs the
        // bounded-gzip and chunk-blob parses.
        private bool _built;
        private float _unbuiltSeconds;
        private bool _dragging;
        private Vector3 _dragTarget;
        // Colliders the drag temporarily ignores (the dragging player),
        // restored on release.
        private Collider[] _ignoredColliders;
        // Solid-voxel tally from the validated blob — drives the mass formula
        // and the break-down.
        private int _solidCount;
        private float _lifetimeCheckIn;
        private static Material s_materialSource;

        internal bool IsDragging
        {
            get { return _dragging; }
        }

        // True once a validated ZDO payload is installed and the visual + collider exist.
        internal bool IsPayloadReady
        {
            get { return _built; }
        }

        // Called once at load.
        internal static void RegisterPrefab()
        {
            var chunk = PrefabManager.Instance.CreateEmptyPrefab(PrefabName);
            if (chunk == null)
            {
                Plugin.Log.LogError("torn chunk: prefab registration failed (name collision?)");
                return;
            }

            // Strip the template's render/collision (net parts stay). The true
            // collider and mesh are built per-instance in Rebuild.
            UnityEngine.Object.DestroyImmediate(chunk.GetComponent<BoxCollider>());
            UnityEngine.Object.DestroyImmediate(chunk.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(chunk.GetComponent<MeshFilter>());

            // Inherit the layer of the felled logs.
            GameObject log = FindLogPrefab();
            chunk.layer = log != null ? log.layer : 0;

            var body = chunk.AddComponent<Rigidbody>();
            // Limits how fast the physics engine pushes a chunk out when it spawns overlapping
            // something.
            body.maxDepenetrationVelocity = 1f;
            // Continuous detection keeps a thrown chunk from tunnelling through thin colliders.
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

            // Velocity replicates so a thrown chunk's trajectory and impacts
            // agree across clients.
            var sync = chunk.AddComponent<ZSyncTransform>();
            // Body velocity is synced in addition to position.
            sync.m_syncBodyVelocity = true;

            var impact = chunk.AddComponent<ImpactEffect>();
            ConfigureImpact(impact, log);

            chunk.AddComponent<TornChunk>();
            PrefabManager.Instance.AddPrefab(chunk);
        }

        // A normal felled log — its layer and impact setup are borrowed here.
        private static GameObject FindLogPrefab()
        {
            // The first of these names found in the cache wins.
            foreach (var name in new[] { "Beech_log", "Beech_log_half", "FirTree_log" })
            {
                var prefab = PrefabManager.Cache.GetPrefab<GameObject>(name);
                if (prefab != null)
                {
                    return prefab;
                }
            }
            Plugin.Log.LogWarning("torn chunk: no felled-log prefab found — falling back to layer Default and literal impact values");
            return null;
        }

        // Copies the felled log's impact settings, or falls back to literal
        // values (chop 50, blunt 30, velocity [4,12], tier 2, interval 0.5).
        private static void ConfigureImpact(ImpactEffect impact, GameObject log)
        {
            ImpactEffect src = log != null ? log.GetComponentInChildren<ImpactEffect>(true) : null;
            if (src != null)
            {
                impact.m_damages = src.m_damages;
                impact.m_minVelocity = src.m_minVelocity;
                impact.m_maxVelocity = src.m_maxVelocity;
                impact.m_toolTier = src.m_toolTier;
                impact.m_triggerMask = src.m_triggerMask;
                impact.m_interval = src.m_interval;
                impact.m_hitType = src.m_hitType;
                impact.m_damagePlayers = src.m_damagePlayers;
                impact.m_damageFish = src.m_damageFish;
                impact.m_hitEffect = src.m_hitEffect;
            }
            else
            {
                impact.m_damages.m_chop = 50f;
                impact.m_damages.m_blunt = 30f;
                impact.m_minVelocity = 4f;
                impact.m_maxVelocity = 12f;
                impact.m_toolTier = 2;
                impact.m_interval = 0.5f;
                impact.m_damagePlayers = true;
                int mask = 0;
                foreach (var layer in new[] { "Default", "static_solid", "Default_small", "piece", "terrain", "character", "character_net" })
                {
                    int index = LayerMask.NameToLayer(layer);
                    if (index >= 0)
                    {
                        // Layer names that do not exist come back as -1 and are left out of the
                        // mask.
                        mask |= 1 << index;
                    }
                }
                impact.m_triggerMask = mask;
            }
            // Impacts never destroy the chunk, and the chunk never damages itself.
            impact.m_hitDestroyChance = 0f; // per-chunk destruction on impact is a non-goal
            impact.m_damageToSelf = false;
        }

        // `pivotWorld` is the chunk's world position; the grid is stored
        // relative to it.
        internal static TornChunk Spawn(CaptureGrid grid, float voxelSize,
            Vector3 pivotWorld, Color32 biomeColor)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
            if (prefab == null)
            {
                Plugin.Log.LogError("torn chunk: prefab not registered — cannot spawn");
                return null;
            }

            // Chunk-local frame: the grid's minimum corner relative to the pivot.
            var gridOrigin = new Float3(
                grid.Min.X * voxelSize - pivotWorld.x,
                grid.Min.Y * voxelSize - pivotWorld.y,
                grid.Min.Z * voxelSize - pivotWorld.z);
            byte[] blob = ChunkBlob.Write(grid, gridOrigin, voxelSize, PackRgba(biomeColor));

            GameObject instance = UnityEngine.Object.Instantiate(prefab, pivotWorld, Quaternion.identity);
            var chunk = instance.GetComponent<TornChunk>();
            // Instantiating a network prefab should give it a valid ZDO. Without one, the chunk
            // cannot carry its payload and is thrown away.
            if (chunk == null || chunk._nview == null || !chunk._nview.IsValid())
            {
                Plugin.Log.LogError("torn chunk: net-spawn failed (no valid ZDO)");
                UnityEngine.Object.Destroy(instance);
                return null;
            }

            byte[] compressed = Utils.Compress(blob);
            // The traffic is counted as compressed bytes, which is what is stored in the ZDO.
            NetTrafficMonitor.Add(NetTrafficMonitor.Metric.ChunkWrite, compressed.Length, 0, 0);
            // The payload is written after Instantiate, so this instance's Awake saw it as Absent.
            // That is why the chunk is built directly below instead of waiting for Update.
            chunk._nview.GetZDO().Set(PayloadHash, compressed);
            if (ZNet.instance != null)
            {
                // This stamp starts the lifetime that TickLifetime measures.
                chunk._nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
            }
            // Build locally too.
            ChunkBlobData parsed;
            // The local build parses the uncompressed blob, which skips the decompress step other
            // clients go through.
            if (!ChunkBlob.TryRead(blob, out parsed))
            {
                chunk.Neutralize("freshly written payload failed its own parse (bug)");
                return null;
            }
            chunk.Rebuild(parsed);
            return chunk;
        }

        // voxel_teartest: a synthetic torn chunk in front of the player for
        // by-eye visual + collider validation of the mesh → prefab → ZDO →
        // per-client-build path. A sphere cut from a solid block of voxels.
        internal static string SpawnTest()
        {
            if (ZNetScene.instance == null)
            {
                return "voxel_teartest: not in a world";
            }
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (cam == null)
            {
                return "voxel_teartest: no game camera";
            }
            // The test chunk appears 6 m ahead of the camera and 2 m above it.
            Vector3 pivot = cam.position + cam.forward * 6f + Vector3.up * 2f;

            var field = new VoxelField(1f);
            for (int z = -5; z <= 5; z++)
            {
                for (int y = -5; y <= 5; y++)
                {
                    for (int x = -5; x <= 5; x++)
                    {
                        // This fills an 11×11×11 block, 1331 voxels, from which the sphere of
                        // radius 2.4 is cut.
                        field.Set(new Int3(x, y, z), -127);
                    }
                }
            }
            var sphereLocal = new Float3(0.30f, 0.20f, 0.40f);
            CaptureGrid grid = CaptureGrid.ForSphere(sphereLocal, 2.4f);
            SdfOps.ExtractSphere(field, sphereLocal, 2.4f, ColumnRect.All, grid);

            Heightmap hmap = Heightmap.FindHeightmap(pivot);
            // Voxel size comes from the heightmap scale under the pivot, or 1 when there is no
            // heightmap.
            float voxelSize = hmap != null ? hmap.m_scale : 1f;
            Color32 color = hmap != null
                ? Heightmap.GetBiomeColor(hmap.GetBiome(pivot))
                : new Color32(0, 0, 0, 255);

            TornChunk chunk = Spawn(grid, voxelSize, pivot, color);
            return chunk != null
                ? $"voxel_teartest: spawned a {grid.SolidCount}-voxel chunk at {pivot}"
                : "voxel_teartest: spawn failed (see the BepInEx log)";
        }

        // Local player began dragging this chunk (owner only).
        internal void BeginDrag(Player player)
        {
            if (_dragging || !_built || _nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }
            _dragging = true;
            _dragTarget = transform.position;
            SetGravity(false);

            Collider own = GetComponent<Collider>();
            // The dragging player's colliders are ignored so the held chunk does not shove the
            // player. Only enabled, active colliders are affected, and release uses the same
            // filter.
            _ignoredColliders = player != null ? player.GetComponentsInChildren<Collider>() : null;
            if (own != null && _ignoredColliders != null)
            {
                foreach (var c in _ignoredColliders)
                {
                    if (c != null && c.enabled && c.gameObject.activeInHierarchy)
                    {
                        Physics.IgnoreCollision(own, c, true);
                    }
                }
            }
        }

        internal void SetDragTarget(Vector3 target)
        {
            _dragTarget = target;
        }

        // mode: Release | Shoot(direction, speed).
        internal void EndDrag(DropMode mode, Vector3 shootDirection, float shootSpeed)
        {
            if (!_dragging)
            {
                return;
            }
            _dragging = false;
            SetGravity(true);

            Collider own = GetComponent<Collider>();
            if (own != null && _ignoredColliders != null)
            {
                foreach (var c in _ignoredColliders)
                {
                    if (c != null && c.enabled && c.gameObject.activeInHierarchy)
                    {
                        Physics.IgnoreCollision(own, c, false);
                    }
                }
            }
            _ignoredColliders = null;

            if (_body != null)
            {
                if (mode == DropMode.Shoot)
                {
                    // Shoot replaces the velocity outright. Release keeps whatever the pull left
                    // behind.
                    _body.linearVelocity = shootDirection * shootSpeed;
                }
                // Release keeps the velocity the pull left it with.
                _body.WakeUp();
            }
        }

        internal enum DropMode
        {
            Release,
            Shoot
        }

        // Owner-only: the drag pull, so an owner change mid-drag can't leave
        // two pullers.
        private void FixedUpdate()
        {
            if (!_dragging)
            {
                return;
            }
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                // Lost ownership mid-drag — just let go locally.
                EndDrag(DropMode.Release, Vector3.zero, 0f);
                return;
            }

            Vector3 toTarget = _dragTarget - _body.position;
            // This is the velocity that would close the whole gap in one physics step. For
            // example, 0.5 m at a 0.02 s step gives 25 m/s, which is exactly the cap, so any
            // target farther than that is approached at 25 m/s.
            Vector3 want = toTarget / Time.fixedDeltaTime;
            if (want.magnitude > MaxFollowSpeed)
            {
                want = want.normalized * MaxFollowSpeed;
            }
            _body.linearVelocity = want;
            // Damps spin by 5% per physics step while dragged. After 20 steps about 0.36 of the
            // original angular velocity is left.
            _body.angularVelocity *= 0.95f;
        }

        private void SetGravity(bool on)
        {
            if (_zsync != null)
            {
                _zsync.m_useGravity = on;
            }
            if (_body != null)
            {
                _body.useGravity = on;
            }
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _body = GetComponent<Rigidbody>();
            _zsync = GetComponent<ZSyncTransform>();
            // Awake covers instances whose payload is already present;
            // late-arriving payloads go through Update.
            if (_nview == null || _nview.GetZDO() == null)
            {
                // Without a ZDO, both Update and payload polling are off, so this instance never
                // builds.
                enabled = false;
                return;
            }
            PayloadState state = TryReadPayload(out ChunkBlobData data);
            if (state == PayloadState.Valid)
            {
                Rebuild(data);
            }
            else if (state == PayloadState.Malformed)
            {
                Neutralize("malformed payload on load");
            }
        }

        // Covers the payload arriving after the instance loaded. Unbuilt
        // instances poll every frame, bounded by the owner-absent timeout;
        // built ones only run the lifetime tick.
        private void Update()
        {
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }
            if (_built)
            {
                TickLifetime();
                return;
            }
            PayloadState state = TryReadPayload(out ChunkBlobData data);
            if (state == PayloadState.Valid)
            {
                Rebuild(data);
            }
            else if (state == PayloadState.Malformed)
            {
                Neutralize("malformed payload");
            }
            else
            {
                _unbuiltSeconds += Time.deltaTime;
                // Only the owner gives up after the timeout. A non-owner keeps polling while the
                // payload stays absent, and the counter advances only in that state.
                if (_unbuiltSeconds > OwnerUnbuiltTimeoutSeconds && _nview.IsOwner())
                {
                    Neutralize("no payload arrived");
                }
            }
        }

        // Owner-only lifetime: the ZDO spawn time is replicated, so it is the
        // same everywhere. A missing spawn time is stamped now; an expired
        // chunk breaks down.
        private void TickLifetime()
        {
            float lifetime = Plugin.TearChunkLifetimeSeconds;
            // A lifetime of zero or less turns expiry off. A chunk is never broken down while it
            // is being dragged.
            if (lifetime <= 0f || _dragging || _nview == null || !_nview.IsOwner() || ZNet.instance == null)
            {
                return;
            }
            _lifetimeCheckIn -= Time.deltaTime;
            if (_lifetimeCheckIn > 0f)
            {
                return;
            }
            // _lifetimeCheckIn starts at 0, so the first check runs on the first built frame.
            // Later checks run every 2 s.
            _lifetimeCheckIn = LifetimeCheckIntervalSeconds;

            long ticks = _nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L);
            if (ticks == 0L)
            {
                // A chunk with no spawn time gets one now and is not broken down on this check.
                // Its lifetime counts from this stamp.
                _nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
                return;
            }
            // The elapsed time is taken from network time against the replicated stamp, so any
            // peer that becomes owner measures the same age.
            if ((ZNet.instance.GetTime() - new DateTime(ticks)).TotalSeconds < lifetime)
            {
                return;
            }
            BreakDown();
        }

        // Lifetime expiry: spawn the break-down consequences for this chunk's
        // solid-voxel count, then destroy it.
        internal void BreakDown()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }
            // The consequences are spawned before Destroy, while the transform position is still
            // valid.
            IslandCleanup.SpawnConsequences(transform.position, _solidCount);
            _nview.Destroy();
        }

        // Grasp: claim the chunk's ownership, then start the drag. Fails
        // closed (chunk untouched) if ownership or the payload is not
        // available right now.
        internal bool TryGrab(Player player, out string message)
        {
            if (!_built || _nview == null || !_nview.IsValid())
            {
                message = "tear: that chunk is not ready";
                return false;
            }
            // Claiming the chunk may not take effect immediately, so ownership is checked again
            // before dragging.
            _nview.ClaimOwnership();
            if (!_nview.IsOwner())
            {
                message = "tear: another peer holds that chunk's data";
                return false;
            }
            if (ZNet.instance != null)
            {
                // Grabbing restamps the spawn time, so a handled chunk's lifetime restarts from
                // the grab.
                _nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
            }
            BeginDrag(player);
            // BeginDrag can still refuse, for example when a drag is already running, so success
            // is read back from _dragging.
            message = _dragging ? null : "tear: cannot grab that chunk";
            return _dragging;
        }

        private void OnDestroy()
        {
            // Mesh and material are per-instance.
            if (_mesh != null)
            {
                // Meshes and materials created at runtime are not freed along with the GameObject,
                // so they are destroyed explicitly here.
                UnityEngine.Object.Destroy(_mesh);
            }
            if (_colliderMesh != null)
            {
                UnityEngine.Object.Destroy(_colliderMesh);
            }
            if (_material != null)
            {
                UnityEngine.Object.Destroy(_material);
            }
        }

        // Bounded gzip → ChunkBlob.TryRead. Absent is benign (payload not yet
        // arrived); Malformed is terminal on this instance.
        private PayloadState TryReadPayload(out ChunkBlobData data)
        {
            data = null;
            byte[] zdoBytes = _nview.GetZDO().GetByteArray(PayloadHash);
            if (zdoBytes == null)
            {
                return PayloadState.Absent;
            }
            // The compressed size is checked before any decompression work is done.
            if (zdoBytes.Length > MaxCompressedPayload)
            {
                return PayloadState.Malformed;
            }
            if (!BoundedGzip.TryDecompress(zdoBytes, MaxRawPayload, out byte[] raw))
            {
                return PayloadState.Malformed;
            }
            return ChunkBlob.TryRead(raw, out data) ? PayloadState.Valid : PayloadState.Malformed;
        }

        private void Rebuild(ChunkBlobData data)
        {
            if (_built)
            {
                return;
            }
            // Set before building so that a second call, from Awake, Update or Spawn, returns
            // without adding a second renderer or collider.
            _built = true;

            MeshData raw = SurfaceNets.Generate(data.ToSdfSamples(), data.Dims, data.LocalOrigin, data.VoxelSize);
            // A payload that parses but yields no triangles has nothing to render or collide with.
            if (raw.Triangles.Count == 0)
            {
                _built = false;
                Neutralize("payload meshes to nothing");
                return;
            }
            BoxUvMapper.Result mapped = BoxUvMapper.Map(raw);

            var vertices = new List<Vector3>(mapped.Vertices.Count);
            var exactVertices = new List<Vector3>(mapped.Vertices.Count);
            var normals = new List<Vector3>(mapped.Vertices.Count);
            var colors = new List<Color32>(mapped.Vertices.Count);
            var uvs = new List<Vector2>(mapped.Vertices.Count);
            Color32 white = new Color32(255, 255, 255, 255);
            // Texture repeats per metre, clamped.
            float rep = Mathf.Clamp(Plugin.TearChunkTextureRepeatsPerMeter, 0.05f, 10f);
            for (int i = 0; i < mapped.Vertices.Count; i++)
            {
                Float3 v = mapped.Vertices[i];
                Float3 n = mapped.Normals[i];
                // Render-time visual inflation only; collider stays exact.
                Vector3 exact = new Vector3(v.X, v.Y, v.Z);
                exactVertices.Add(exact);
                vertices.Add(exact * VisualInflation);
                normals.Add(new Vector3(n.X, n.Y, n.Z));
                colors.Add(white);
                uvs.Add(new Vector2(mapped.U[i] * rep, mapped.V[i] * rep));
            }

            _mesh = new Mesh { name = PrefabName };
            _mesh.SetVertices(vertices);
            _mesh.SetNormals(normals);
            _mesh.SetColors(colors);
            _mesh.SetUVs(0, uvs);
            _mesh.SetTriangles(mapped.Triangles, 0);
            // Explicit tangents: a zero tangent breaks the normal mapping.
            var tangents = new List<Vector4>(normals.Count);
            // Tangents are derived from each vertex's normal and its box-mapping axis.
            MeshTangents.FillBox(normals, mapped.Axis, tangents);
            _mesh.SetTangents(tangents);

            gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            var renderer = gameObject.AddComponent<MeshRenderer>();
            _material = BuildMaterial();
            if (_material != null)
            {
                renderer.sharedMaterial = _material;
            }
            // Convex collider from the exact (uninflated) mesh.
            var collider = gameObject.AddComponent<MeshCollider>();
            collider.convex = true;
            // Unity only lets a non-kinematic Rigidbody collide through a MeshCollider that is
            // convex.
            _colliderMesh = new Mesh { name = PrefabName };
            _colliderMesh.SetVertices(exactVertices);
            _colliderMesh.SetTriangles(mapped.Triangles, 0);
            collider.sharedMesh = _colliderMesh;

            _solidCount = data.SolidCount;
            float perVoxel = Mathf.Clamp(Plugin.TearChunkMassPerVoxel, MinMassPerVoxel, MaxMassPerVoxel);
            float voxelCubeM = data.VoxelSize * data.VoxelSize * data.VoxelSize;
            // Mass is solid count × voxel volume × mass per voxel, floored at MinMass. For
            // example, 100 voxels of 0.5 m (0.125 m³ each) at 10 per voxel give 125. A single such
            // voxel at 1 per voxel gives 0.125, which is raised to 5.
            _body.mass = Mathf.Max(MinMass, data.SolidCount * voxelCubeM * perVoxel);
            _body.WakeUp();
        }

        // The first available stone material from the configured source and a
        // fixed fallback list, cached once found.
        private Material BuildMaterial()
        {
            // The source material is static and found once for all chunks. Each chunk then gets
            // its own copy, which OnDestroy frees.
            if (s_materialSource == null)
            {
                // The configured name is tried first. An empty name is skipped and the fixed list
                // is used.
                foreach (string name in new[] { Plugin.TearChunkMaterialSource, "rock4_coast",
                    "Rock_4", "Stone", "stone_wall_2x1", "stone_wall_1x1", "stone_floor_2x2" })
                {
                    if (string.IsNullOrEmpty(name) || ZNetScene.instance == null)
                    {
                        continue;
                    }
                    GameObject src = ZNetScene.instance.GetPrefab(name);
                    var r = src != null ? src.GetComponentInChildren<MeshRenderer>(true) : null;
                    Material m = r != null ? r.sharedMaterial : null;
                    if (m != null)
                    {
                        s_materialSource = m;
                        break;
                    }
                }
            }
            if (s_materialSource == null)
            {
                Plugin.Log.LogWarning("torn chunk: no material source found — default material");
                return null;
            }

            // Each chunk gets its own copy so that the shader changes below never touch the shared
            // source.
            var mat = new Material(s_materialSource); // fresh instance per chunk
            // On the piece shader: no triplanar mapping, local positions, no
            // value noise, no normal or parallax map.
            if (mat.shader != null && mat.shader.name == "Custom/Piece")
            {
                if (mat.HasProperty("_TriplanarMap"))
                {
                    mat.SetFloat("_TriplanarMap", 0f);
                }
                if (mat.HasProperty("_TriplanarLocalPos"))
                {
                    mat.SetFloat("_TriplanarLocalPos", 1f);
                }
                if (mat.HasProperty("_ValueNoise"))
                {
                    mat.SetFloat("_ValueNoise", 0f);
                }
                mat.DisableKeyword("_NORMALMAP");
                mat.DisableKeyword("_PARALLAXMAP");
                if (mat.HasProperty("_BumpMap"))
                {
                    mat.SetTexture("_BumpMap", null);
                }
            }
            return mat;
        }

        private void Neutralize(string reason)
        {
            // Marking the chunk built stops Update's payload polling and makes any later Rebuild a
            // no-op.
            _built = true; // stop polling
            bool owner = _nview != null && _nview.IsValid() && _nview.IsOwner();
            Plugin.Log.LogError($"torn chunk at {transform.position}: {reason} — " +
                (owner ? "destroying" : "left inert for its owner"));
            if (owner)
            {
                _nview.Destroy();
            }
            else
            {
                // A non-owner cannot destroy the network object, so it only stops its own Update.
                // The owner's Destroy removes the chunk everywhere.
                enabled = false;
            }
        }

        private static uint PackRgba(Color32 color)
        {
            // Red goes in the high byte and alpha in the low byte. For example, (255, 128, 0, 255)
            // packs to 0xFF8000FF.
            return ((uint)color.r << 24) | ((uint)color.g << 16) | ((uint)color.b << 8) | color.a;
        }

        // ZDO key of the chunk payload.
        internal static readonly int PayloadHash = "voxelterrain_chunk".GetStableHashCode();

        private enum PayloadState
        {
            Absent,
            Valid,
            Malformed
        }
    }
}
