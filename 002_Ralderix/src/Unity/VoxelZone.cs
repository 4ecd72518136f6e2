/*
 * Replaces one loaded heightmap zone with a voxel surface. Skin attaches a VoxelZone to the
 * heightmap object, and Activate builds a provisional field from the height array. Bricks are then
 * meshed either at once or a few per frame by ProcessPendingSkins, and Complete hides the stock
 * mesh and collider and shows the brick views. Later, authority snapshots and verified deltas
 * replace the field, and stock height regenerations are diffed column by column; each path feeds
 * deferred remesh entries, envelope heights written back into the heightmap's array, and pokes to
 * neighbouring zones. Static dictionaries shared by every instance hold the registered zones, LRU
 * caches of boundary aprons and fallback fields, POI departure barriers and the time-sliced work
 * queues, while StitchedSource lets one brick sample across zone edges.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Ralderix.Core;
using Object = UnityEngine.Object;

namespace Ralderix.Unity
{
    /// <summary>
    /// Voxel skin for one heightmap zone. A sparse SDF field is stored in 16³ bricks and meshed per
    /// brick with surface nets; each brick is published as a child renderer plus a mesh collider.
    /// Skinning is time-sliced. The vanilla heightmap stays in place for saves and lookups, and its
    /// height array carries the voxel surface envelope.
    /// </summary>
    internal sealed partial class VoxelZone : MonoBehaviour
    {
        /// <summary>
        /// An envelope top closer than this (in world units) to the last seen height leaves the
        /// override as NaN, so tiny differences never rewrite the heightmap; see
        /// RefreshEnvelopeOverrides.
        /// </summary>
        const float EnvelopeEpsilon = 0.02f;
        /// <summary>
        /// Search reach for TryRelocateOutOfSolid in world units; it is divided by the voxel scale
        /// and then clamped to 2..8 voxels.
        /// </summary>
        const float UnburyRadiusMeters = 4f;
        /// <summary>
        /// Passed as the reach when a boundary apron is cached from this zone's authority field.
        /// </summary>
        const int MeshNeighborReach = 2;
        /// <summary>
        /// Once a deferred entry holds more than this many queued envelope regions,
        /// MergeEnvelopeRegions folds them into one bounding region.
        /// </summary>
        const int EnvelopeRegionLimit = 8;
        // Reused across every brick rebuild (a large carve rebuilds hundreds).
        static readonly float[] s_samples = new float[5832];
        /// <summary>
        /// Larger buffer for bricks on the zone's +X or +Z edge, which GenerateBrickMesh samples
        /// with BrickSampler.PositiveDims instead of BrickSampler.Dims.
        /// </summary>
        static readonly float[] s_positiveSamples = new float[6859];
        /// <summary>
        /// Surface nets scratch and output. GenerateBrickMesh may return s_meshData itself, so each
        /// result must be consumed before the next brick is generated.
        /// </summary>
        static readonly SurfaceNets.Scratch s_meshScratch = new SurfaceNets.Scratch();
        static readonly MeshData s_meshData = new MeshData();
        /// <summary>
        /// Edge bricks are clipped into s_clippedMeshData, which the next clip overwrites in the
        /// same way.
        /// </summary>
        static readonly MeshRectClipper.Scratch s_clipScratch = new MeshRectClipper.Scratch();
        static readonly MeshData s_clippedMeshData = new MeshData();
        /// <summary>
        /// Used only when MeshTrianglePolicy reports rejected triangles; RebuildBrick then uploads
        /// s_sanitizedMeshData instead of the generated mesh.
        /// </summary>
        static readonly MeshTrianglePolicy.Scratch s_meshSanitizeScratch = new MeshTrianglePolicy.Scratch();
        static readonly MeshData s_sanitizedMeshData = new MeshData();
        /// <summary>
        /// Staging lists for UploadMesh. They are cleared on each upload so the Mesh setters
        /// receive only the current brick's data.
        /// </summary>
        static readonly List<Vector3> s_vertices = new List<Vector3>();
        static readonly List<Vector3> s_normals = new List<Vector3>();
        static readonly List<int> s_triangles = new List<int>();
        static readonly List<Color32> s_colors = new List<Color32>();
        static readonly List<Vector2> s_uvs = new List<Vector2>();
        static readonly List<Vector4> s_tangents = new List<Vector4>();
        /// <summary>
        /// Caps for the two LRU caches; the key at the front of the matching order list is evicted
        /// first.
        /// </summary>
        const int MaxAuthorityAprons = 64;
        const int MaxFallbackFields = 64;
        /// <summary>
        /// Incremented whenever the fallback cache changes, so each StitchedSource drops its
        /// single-entry fallback memo and looks the field up again.
        /// </summary>
        static int s_fallbackFieldGeneration;

        /// <summary>
        /// Zone width in columns and voxel scale, copied from the most recent Activate.
        /// ZoneKeyOfColumn and every static probe use them for all zones, which is why Activate
        /// logs when a later heightmap disagrees.
        /// </summary>
        static int s_columnsPerZone;
        static float s_scale;

        // Skinned zones keyed by the zone a probe column falls into.
        static readonly Dictionary<Vector2i, VoxelZone> s_zones = new Dictionary<Vector2i, VoxelZone>();
        /// <summary>
        /// Boundary aprons captured from the authority fields of zones that stopped being skinned.
        /// StitchedSource reads them only when no heightmap is loaded for the key, and
        /// s_authorityApronOrder keeps their LRU order.
        /// </summary>
        static readonly Dictionary<Vector2i, VoxelBoundaryApron> s_authorityAprons = new Dictionary<Vector2i, VoxelBoundaryApron>();
        static readonly LinkedList<Vector2i> s_authorityApronOrder = new LinkedList<Vector2i>();
        /// <summary>
        /// Baseline fields built for unskinned zones when the customized pipeline is on;
        /// s_fallbackFieldOrder keeps their LRU order.
        /// </summary>
        static readonly Dictionary<Vector2i, VoxelBaselineBuildResult> s_fallbackFields = new Dictionary<Vector2i, VoxelBaselineBuildResult>();
        static readonly LinkedList<Vector2i> s_fallbackFieldOrder = new LinkedList<Vector2i>();
        /// <summary>
        /// Zones still meshing. Only index 0 receives brick work, so zones complete in the order
        /// Skin queued them.
        /// </summary>
        static readonly List<VoxelZone> s_pendingZones = new List<VoxelZone>();
        /// <summary>
        /// Zones that may not be skinned until the listed terrain modifiers are gone and the policy
        /// accepts the heightmap's late-update flag.
        /// </summary>
        static readonly Dictionary<Vector2i, PoiDepartureBarrier> s_poiDepartureBarriers = new Dictionary<Vector2i, PoiDepartureBarrier>();
        /// <summary>
        /// Scratch list so finished barriers can be removed after the dictionary enumeration ends.
        /// </summary>
        static readonly List<Vector2i> s_completedPoiDepartureBarriers = new List<Vector2i>();
        // Time-sliced rebuild work per active zone, drained by ProcessPendingSkins.
        static readonly List<DeferredRemesh> s_deferredRemeshes = new List<DeferredRemesh>();
        /// <summary>
        /// Whole-footprint grass resets queued by Complete; DrainDeferredGrassResets handles at
        /// most one per call.
        /// </summary>
        static readonly List<DeferredGrass> s_deferredGrass = new List<DeferredGrass>();
        /// <summary>
        /// Brick coordinates collected by PokeTransitionNeighbors and AddBoundaryDeltaBricks; being
        /// a set, each brick is poked only once.
        /// </summary>
        static readonly HashSet<Int3> s_transitionScratch = new HashSet<Int3>();
        /// <summary>
        /// Tar footprints collected for the rectangle of changed corners in OnHeightsRegenerated,
        /// then reapplied column by column.
        /// </summary>
        static readonly List<TarPolicy.TarFootprint> s_tarHeightsScratch = new List<TarPolicy.TarFootprint>(4);
        /// <summary>
        /// Shared by TryAutoSkin and RebaselineForLocationModifiers to collect zones before
        /// unskinning them, because Unskin removes entries from s_zones and the dictionary cannot
        /// change while it is being enumerated.
        /// </summary>
        static readonly List<VoxelZone> s_outOfRangeScratch = new List<VoxelZone>();
        static readonly AirPathSearch s_airPathSearch = new AirPathSearch();
        /// <summary>
        /// Cached delegates, so TryGetSkyPathDistance does not allocate a new delegate from the
        /// method group on every call.
        /// </summary>
        static readonly Func<Int3, bool> s_isAirForSkyPath = IsAirForSkyPath;
        static readonly Func<Int3, bool> s_isSkyOpenForSkyPath = IsSkyOpenForSkyPath;
        /// <summary>
        /// Bricks touched by a height edit; they are compacted once after the whole column loop.
        /// </summary>
        static readonly HashSet<Int3> s_compactBrickScratch = new HashSet<Int3>();
        /// <summary>
        /// The == null test uses Unity's overloaded equality, so destroyed modifiers also match and
        /// are pruned from the barriers.
        /// </summary>
        static readonly Predicate<TerrainModifier> s_modifierDestroyed = modifier => modifier == null;

        /// <summary>
        /// Set when a frame's budget ran out before any pending brick was meshed. The next frame
        /// then skips deferred work so the pending zone still advances.
        /// </summary>
        static bool s_pendingMeshPriority;
        /// <summary>
        /// Round-robin cursors into s_deferredGrass and s_deferredRemeshes; each is wrapped back to
        /// 0 once it passes the end of its list.
        /// </summary>
        static int s_deferredGrassCursor;
        static int s_deferredCursor;

        /// <summary>
        /// Zone key taken from ZoneSystem.GetZone at Skin time; it is also the s_zones key and the
        /// source of the authority ZoneKey.
        /// </summary>
        Vector2i _zoneKey;
        Heightmap _hmap;
        /// <summary>
        /// Current field: the provisional baseline until an authority snapshot replaces it.
        /// </summary>
        VoxelField _field;
        /// <summary>
        /// Recreated whenever _field is replaced, so sampling always reads the current field.
        /// </summary>
        StitchedSource _sampler;
        /// <summary>
        /// Last heights this zone has seen, one per grid corner, (width+1)² entries.
        /// OnHeightsRegenerated diffs against it, and envelope tops are compared with it.
        /// </summary>
        float[] _lastHeights;
        /// <summary>
        /// Envelope top per grid corner in world units, or NaN where the last seen height already
        /// matches. ApplyEnvelopeOverrides writes only the non-NaN entries into the heightmap.
        /// </summary>
        float[] _envelopeOverride;
        List<float> _baseHeights;
        /// <summary>
        /// Eight strips of width heights: columns 0, 1, width-1 and width-2 along Z, then rows 0,
        /// 1, width-1 and width-2 along X. UnloadedBoundaryHeight reads them.
        /// </summary>
        float[] _unloadedBoundaryHeights;
        int _width;
        /// <summary>
        /// Allocated on the first changed height and then reused by later regenerations.
        /// </summary>
        List<int> _changedHeightIndices;
        List<float> _changedOldHeights;
        /// <summary>
        /// Voxel coordinates of the first owned column and row; the zone owns width×width columns
        /// from here.
        /// </summary>
        int _originX;
        int _originZ;
        /// <summary>
        /// Vertical range scanned for envelope tops. Pokes and edits only widen it; a rebuilt or
        /// replaced field resets it.
        /// </summary>
        int _yScanLo;
        int _yScanHi;
        bool _isActive;
        /// <summary>
        /// Client this zone subscribed through; a subscription id of zero means no subscription.
        /// </summary>
        AuthorityClientTransport _authorityClient;
        ulong _authoritySubscriptionId;
        AuthorityGeneration _authorityGeneration;
        ulong _authorityRevision;
        AuthorityFullSnapshot _authoritySnapshot;
        bool _authorityBlockedLogged;
        bool _authorityRejectionLogged;
        /// <summary>
        /// _pending runs from Activate until Complete. _readyToComplete marks a drained mesh queue,
        /// so completion happens on a later frame.
        /// </summary>
        bool _pending;
        bool _readyToComplete;
        /// <summary>
        /// Set when stock heights moved while pending; Complete then pokes the heightmap once.
        /// </summary>
        bool _pendingVanillaDirty;
        /// <summary>
        /// Region changed by authority installs while pending; Complete refreshes its envelope.
        /// </summary>
        VoxelBounds _pendingRestored;
        /// <summary>
        /// Published views per brick; a brick whose mesh has no triangles has no view.
        /// </summary>
        readonly Dictionary<Int3, BrickView> _bricks = new Dictionary<Int3, BrickView>();
        /// <summary>
        /// Bricks supplied by the installed authority snapshot or by later deltas; a delta may
        /// remove only these.
        /// </summary>
        readonly HashSet<Int3> _canonicalBricks = new HashSet<Int3>();
        /// <summary>
        /// Mesh queue with a companion set, so a brick sits in the queue at most once.
        /// </summary>
        readonly Queue<Int3> _meshQueue = new Queue<Int3>();
        readonly HashSet<Int3> _meshQueued = new HashSet<Int3>();

        internal bool IsActive => _isActive;
        /// <summary>
        /// Two voxels in world units; the scale falls back to 1 before any zone has activated.
        /// </summary>
        internal static float CollisionSamplingMargin => 2f * (s_scale > 0f ? s_scale : 1f);

        /// <summary>Constructed but meshing in bounded, interleaved chunks (progressive genesis).</summary>
        internal bool IsPending => _pending;
        internal static int ActiveZoneCount => s_zones.Count;
        internal static int PendingZoneCount => s_pendingZones.Count;

        /// <summary>
        /// Diagnostic totals: bricks awaiting rebuild, the number of entries, and envelope regions,
        /// counting an active region as one.
        /// </summary>
        internal static void DeferredQueueDepth(out int bricks, out int entries, out int regions)
        {
            bricks = 0;
            regions = 0;
            entries = s_deferredRemeshes.Count;
            foreach (DeferredRemesh entry in s_deferredRemeshes)
            {
                bricks += entry.Bricks.Count;
                regions += entry.EnvelopeRegions.Count + (entry.EnvelopeActive ? 1 : 0);
            }
        }

        /// <summary>
        /// Inclusive column rectangle owned by this zone.
        /// </summary>
        ColumnRect OwnedColumns => new ColumnRect(_originX, _originX + _width - 1, _originZ, _originZ + _width - 1);

        /// <summary>
        /// True only when the brick's whole 16-column footprint lies inside the owned rectangle.
        /// With origin -32 and width 64 (columns -32..31), brick X -2 spans -32..-17 and is owned;
        /// brick X 2 spans 32..47 and is not. Y is never checked.
        /// </summary>
        bool OwnsBrick(Int3 brickCoord)
        {
            int minX = brickCoord.X << 4;
            int minZ = brickCoord.Z << 4;
            ColumnRect owned = OwnedColumns;
            return minX >= owned.X0 && minX + 15 <= owned.X1 && minZ >= owned.Z0 && minZ + 15 <= owned.Z1;
        }

        /// <summary>
        /// Floor division for a positive b. FloorDiv(-1, 16) = -((1 + 15) / 16) = -1 and
        /// FloorDiv(-17, 16) = -2, where plain integer division would give 0 and -1.
        /// </summary>
        static int FloorDiv(int a, int b)
        {
            if (a < 0) return -((-a + b - 1) / b);
            return a / b;
        }

        static Vector2i ZoneKeyOfColumn(int vx, int vz)
        {
            // Each zone is centred on a multiple of s_columnsPerZone. With 64 columns, half is 32:
            // vx 31 gives FloorDiv(63, 64) = 0, vx 32 gives 1, vx -32 gives 0 and vx -33 gives
            // FloorDiv(-1, 64) = -1.
            int half = s_columnsPerZone / 2;
            return new Vector2i(FloorDiv(vx + half, s_columnsPerZone), FloorDiv(vz + half, s_columnsPerZone));
        }

        /// <summary>
        /// Rounds a world position to the nearest voxel and finds the owning zone. It fails on
        /// non-finite coordinates, when no zones exist, or when the zone is still pending; callers
        /// must not use zone after a false result.
        /// </summary>
        static bool TryResolve(Vector3 worldPos, out VoxelZone zone, out Int3 voxel)
        {
            zone = null;
            voxel = default(Int3);
            if (s_zones.Count == 0 || !AuthorityAdapters.Finite(worldPos.x) ||
                !AuthorityAdapters.Finite(worldPos.y) || !AuthorityAdapters.Finite(worldPos.z))
                return false;
            float inverseScale = 1f / s_scale;
            voxel = new Int3(Mathf.RoundToInt(worldPos.x * inverseScale), Mathf.RoundToInt(worldPos.y * inverseScale),
                Mathf.RoundToInt(worldPos.z * inverseScale));
            // A pending zone is registered but not active, so every probe ignores it until
            // Complete.
            return s_zones.TryGetValue(ZoneKeyOfColumn(voxel.X, voxel.Z), out zone) && zone._isActive;
        }

        /// <summary>
        /// Subscribes every registered zone, pending or active, through the given client;
        /// EnsureAuthoritySubscription keeps a subscription that is still current.
        /// </summary>
        internal static void PrepareAuthoritySubscriptions(AuthorityClientTransport client)
        {
            if (client == null) return;
            foreach (VoxelZone zone in s_zones.Values)
                zone?.EnsureAuthoritySubscription(client);
        }

        /// <summary>
        /// Per frame, each zone only checks whether its subscription is in the Blocked phase so it
        /// can log; nothing is installed here.
        /// </summary>
        internal static void ApplyAuthorityUpdates(AuthorityClientTransport client)
        {
            if (client == null) return;
            foreach (VoxelZone zone in s_zones.Values)
                zone?.ApplyAuthorityUpdate(client);
        }

        /// <summary>
        /// Forgets all authority state tied to this client without unsubscribing, then clears every
        /// apron and fallback field through ClearAuthorityAprons.
        /// </summary>
        internal static void DetachAuthorityClient(AuthorityClientTransport client)
        {
            if (client == null) return;
            foreach (VoxelZone zone in s_zones.Values)
            {
                if (zone == null || zone._authorityClient != client) continue;
                zone._authorityClient = null;
                zone._authoritySubscriptionId = 0UL;
                zone._authorityGeneration = null;
                zone._authorityRevision = 0UL;
                zone._authoritySnapshot = null;
                zone._authorityBlockedLogged = false;
                zone._authorityRejectionLogged = false;
                // The installed field stays in place; only the canonical brick set is cleared.
                zone._canonicalBricks.Clear();
            }
            ClearAuthorityAprons();
        }

        /// <summary>
        /// Empties both caches and bumps the generation so StitchedSource memos refresh. It then
        /// dirties the neighbours of each released apron; int.MaxValue and int.MinValue let each
        /// consumer's own scan range decide the Y span.
        /// </summary>
        internal static void ClearAuthorityAprons()
        {
            // Keys are copied first because the dictionary is cleared before the loop.
            List<Vector2i> released = new List<Vector2i>(s_authorityAprons.Keys);
            s_authorityAprons.Clear();
            s_authorityApronOrder.Clear();
            s_fallbackFields.Clear();
            s_fallbackFieldOrder.Clear();
            s_fallbackFieldGeneration++;
            foreach (Vector2i key in released)
                DirtyBoundaryConsumers(key, int.MaxValue, int.MinValue, true);
        }

        /// <summary>
        /// Direct incident writes from the stock heightmap-baseline patches. The provisional cache
        /// and <see cref="s_authorityAprons"/> are otherwise measured against obsolete terrain.
        /// </summary>
        internal static void NotifyHeightmapRegenerated(Heightmap hmap)
        {
            if (hmap == null) return;
            // Attaches the sentinel once per heightmap object and keys it by zone.
            Vector2i key = ZoneSystem.GetZone(hmap.transform.position).ToVector2i();
            HeightmapFallbackSentinel sentinel;
            if (!hmap.TryGetComponent(out sentinel))
            {
                sentinel = hmap.gameObject.AddComponent<HeightmapFallbackSentinel>();
                sentinel.Initialize(key);
            }

            // Any cached fallback is now stale; its scan range joins the dirty span.
            VoxelBaselineBuildResult removedFallback = RemoveFallbackField(key);
            VoxelZone activeOwner;
            // A live active owner keeps its own field, so only an unskinned or pending key dirties
            // its neighbours here.
            if (!s_zones.TryGetValue(key, out activeOwner) || activeOwner == null || !activeOwner._isActive)
            {
                int dirtyLo = removedFallback?.ScanLo ?? int.MaxValue;
                int dirtyHi = removedFallback?.ScanHi ?? int.MinValue;
                if (HasBoundaryConsumers(key))
                {
                    // wasSkinnedSource means a zone is registered but still pending. In that case,
                    // or without the customized pipeline, the bounds come straight from the
                    // heightmap's heights.
                    bool wasSkinnedSource = activeOwner != null && !activeOwner._isActive;
                    if (VoxelBaselinePipeline.IsCustomized && !wasSkinnedSource)
                    {
                        // Rebuilds and caches the fallback field now, so its scan range is known
                        // for the dirty span.
                        VoxelBaselineBuildResult regenerated = GetFallbackField(key, hmap, hmap.m_scale);
                        dirtyLo = Math.Min(dirtyLo, regenerated.ScanLo);
                        dirtyHi = Math.Max(dirtyHi, regenerated.ScanHi);
                    }
                    else
                    {
                        IncludeHeightmapScanBounds(hmap, ref dirtyLo, ref dirtyHi);
                    }
                }
                // Runs even when no consumers were found; DirtyBoundaryConsumers then has nobody
                // to poke.
                DirtyBoundaryConsumers(key, dirtyLo, dirtyHi, true);
            }
        }

        /// <summary>Destroy hooks can run after a controlled replacement has begun; retain any live zone.</summary>
        internal static void NotifyHeightmapDestroyed(Vector2i key)
        {
            // Drops the cached fallback. Neighbours are dirtied only when no zone is registered
            // under the key.
            VoxelBaselineBuildResult removedFallback = RemoveFallbackField(key);
            VoxelZone zone;
            if (!s_zones.TryGetValue(key, out zone) || zone == null)
                DirtyBoundaryConsumers(key, removedFallback?.ScanLo ?? int.MaxValue, removedFallback?.ScanHi ?? int.MinValue, true);
        }

        /// <summary>
        /// True when the zone's current subscription has installed an authority snapshot at or past
        /// the given revision.
        /// </summary>
        internal static bool IsAuthorityRevisionInstalled(ZoneKey key, ulong subscriptionId,
            ulong revision)
        {
            Vector2i zoneKey = new Vector2i(key.X, key.Z);
            VoxelZone zone;
            // Requires the same subscription, so a snapshot installed under an earlier
            // subscription never counts.
            return s_zones.TryGetValue(zoneKey, out zone) && zone != null &&
                zone._authoritySubscriptionId == subscriptionId &&
                zone._authoritySnapshot != null && zone._authorityRevision >= revision;
        }

        /// <summary>
        /// Applies a full snapshot for the current subscription. Generation, revision and snapshot
        /// are recorded only after TryInstallAuthoritySnapshot succeeds.
        /// </summary>
        internal static bool TryApplyAuthoritySnapshot(ZoneKey key, ulong subscriptionId,
            AuthorityGeneration generation, ulong revision,
            AuthorityFullSnapshot snapshot)
        {
            Vector2i zoneKey = new Vector2i(key.X, key.Z);
            VoxelZone zone;
            if (!s_zones.TryGetValue(zoneKey, out zone) || zone == null ||
                zone._authoritySubscriptionId != subscriptionId || snapshot == null ||
                generation == null || !zone.TryInstallAuthoritySnapshot(snapshot))
                return false;
            zone._authorityGeneration = generation;
            zone._authorityRevision = revision;
            zone._authoritySnapshot = snapshot;
            return true;
        }

        /// <summary>
        /// A delta must match the installed generation exactly; TryInstallAuthorityDelta then
        /// checks the digest chain.
        /// </summary>
        internal static bool TryApplyAuthorityDelta(ZoneKey key, ulong subscriptionId,
            AuthorityGeneration generation, ulong revision,
            AuthorityFullSnapshot snapshot, VoxelSnapshotPatch patch)
        {
            Vector2i zoneKey = new Vector2i(key.X, key.Z);
            VoxelZone zone;
            if (!s_zones.TryGetValue(zoneKey, out zone) || zone == null ||
                zone._authoritySubscriptionId != subscriptionId || zone._authorityGeneration == null ||
                !zone._authorityGeneration.Equals(generation) || snapshot == null || patch == null ||
                !zone.TryInstallAuthorityDelta(snapshot, patch))
                return false;
            zone._authorityGeneration = generation;
            zone._authorityRevision = revision;
            zone._authoritySnapshot = snapshot;
            return true;
        }

        /// <summary>True when the column at the world floor cell of worldPos lies inside a skinned zone;
        /// covers the conversion-pending window in which the heightmap no longer draws.</summary>
        internal static bool HasActiveColumn(Vector3 worldPos)
        {
            VoxelZone zone;
            Int3 _;
            return TryResolve(worldPos, out zone, out _);
        }

        /// <summary>Ceiling probe for spawn-point filters: true when the column at worldPos has solid
        /// voxels above the cell — i.e. a point on sampled terrain is really a cave-roof sample.</summary>
        internal static bool HasSolidAbove(Vector3 globalCoord)
        {
            VoxelZone zone;
            Int3 voxel;
            // The int.MaxValue guard keeps voxel.Y + 1 from overflowing.
            if (!TryResolve(globalCoord, out zone, out voxel) || zone._field == null || voxel.Y == int.MaxValue) return false;
            return zone._field.HasSolidAbove(voxel.X, voxel.Z, voxel.Y + 1);
        }

        internal static bool HasSolidInColumn(Vector3 globalCoord, float globalYFirst, float globalYLast)
        {
            VoxelZone zone;
            Int3 voxel;
            if (!TryResolve(globalCoord, out zone, out voxel) || zone._field == null ||
                !AuthorityAdapters.Finite(globalYFirst) || !AuthorityAdapters.Finite(globalYLast)) return false;
            // The first height is rounded up and the last rounded down, so only whole voxel levels
            // inside the range count. With scale 1, 1.2..4.9 checks levels 2..4; an inverted range
            // is passed on as it is.
            float inverseScale = 1f / s_scale;
            int firstY = Mathf.CeilToInt(globalYFirst * inverseScale);
            int lastY = Mathf.FloorToInt(globalYLast * inverseScale);
            return zone._field.HasSolidInColumn(voxel.X, voxel.Z, firstY, lastY);
        }

        internal static bool HasActiveZone(Vector2i zoneKey)
        {
            VoxelZone zone;
            return s_zones.TryGetValue(zoneKey, out zone) && zone != null && zone._isActive;
        }

        /// <summary>Single-snapshot terrain identity used by task admission and authored completion.</summary>
        internal static TerrainSimulationState SimulationStateIn(Vector2i zoneKey)
        {
            // Gathers every signal for TerrainSimulationPolicy in one pass, so the verdict comes
            // from a single view of the state.
            VoxelZone zone;
            s_zones.TryGetValue(zoneKey, out zone);
            // A zone counts as probed when it is registered, or when auto-skin would take it at
            // the current focus.
            bool probeState = zone != null || IsAutomaticSkinExpected(zoneKey);
            AuthorityClientZone remote = null;
            // Remote state is used only while the transport's zone still carries this zone's
            // subscription id.
            bool managed = zone != null && zone._authorityClient != null &&
                zone._authoritySubscriptionId != 0UL &&
                zone._authorityClient.TryGetZone(ToAuthorityZoneKey(zoneKey), out remote) &&
                remote.SubscriptionId == zone._authoritySubscriptionId;
            bool deferred = false;
            if (zone != null)
                foreach (DeferredRemesh entry in s_deferredRemeshes)
                {
                    if (entry.Zone != zone)
                        continue;
                    deferred = entry.Bricks.Count > 0 || entry.EnvelopeActive ||
                        entry.EnvelopeRegions.Count > 0 || entry.RefreshEnvelope ||
                        entry.SupportPending;
                    break;
                }
            return TerrainSimulationPolicy.Evaluate(probeState, zone != null && zone._isActive,
                managed ? (AuthorityClientZonePhase?)remote.Phase : null,
                zone != null && zone._authoritySnapshot != null, managed && remote.ServerConfirmedUninitialized, deferred);
        }

        /// <summary>
        /// Same proximity test as TryAutoSkin, without its one-zone hysteresis: within the radius
        /// of either the focus zone or the probe zone.
        /// </summary>
        static bool IsAutomaticSkinExpected(Vector2i zoneKey)
        {
            Vector3 focus;
            if (!Plugin.AutoSkinEnabled || !TryGetSkinFocus(out focus)) return false;
            int radius = Mathf.Max(0, Plugin.VoxelizationRadius);
            return Mathf.Min(Chebyshev(zoneKey, ZoneSystem.GetZone(focus).ToVector2i()),
                Chebyshev(zoneKey, ProbeZone(focus))) <= radius;
        }

        /// <summary>
        /// Chessboard distance in zones, so diagonal neighbours are 1 apart.
        /// </summary>
        static int Chebyshev(Vector2i a, Vector2i b)
        {
            return Mathf.Max(Mathf.Abs(a.x - b.x), Mathf.Abs(a.y - b.y));
        }

        /// <summary>
        /// Converts Stopwatch ticks since started into milliseconds; callers pass a value from
        /// Stopwatch.GetTimestamp.
        /// </summary>
        static double ElapsedMilliseconds(long started)
        {
            return (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000.0 /
                System.Diagnostics.Stopwatch.Frequency;
        }

        /// <summary>
        /// Cache lookup that builds and stores on a miss; a hit moves the key to the newest end of
        /// the order list.
        /// </summary>
        static VoxelBaselineBuildResult GetFallbackField(Vector2i key, Heightmap hmap, float scale)
        {
            VoxelBaselineBuildResult field;
            if (!s_fallbackFields.TryGetValue(key, out field))
            {
                field = BuildFallbackField(key, hmap, scale);
                StoreFallbackField(key, field);
                return field;
            }
            TouchCacheKey(s_fallbackFieldOrder, key);
            return field;
        }

        /// <summary>
        /// Stores the field, marks the key newest and bumps the generation, then evicts from the
        /// oldest end until at most MaxFallbackFields remain.
        /// </summary>
        static void StoreFallbackField(Vector2i key, VoxelBaselineBuildResult field)
        {
            s_fallbackFields[key] = field;
            TouchCacheKey(s_fallbackFieldOrder, key);
            s_fallbackFieldGeneration++;
            while (s_fallbackFieldOrder.Count > MaxFallbackFields)
            {
                Vector2i evicted = s_fallbackFieldOrder.First.Value;
                s_fallbackFieldOrder.RemoveFirst();
                s_fallbackFields.Remove(evicted);
            }
        }

        /// <summary>
        /// Returns the removed field, or null, so callers can add its scan range to their dirty
        /// span. The generation changes only when something was actually removed.
        /// </summary>
        static VoxelBaselineBuildResult RemoveFallbackField(Vector2i key)
        {
            VoxelBaselineBuildResult removed;
            s_fallbackFields.TryGetValue(key, out removed);
            if (s_fallbackFields.Remove(key)) s_fallbackFieldGeneration++;
            LinkedListNode<Vector2i> node = s_fallbackFieldOrder.Find(key);
            if (node != null) s_fallbackFieldOrder.Remove(node);
            return removed;
        }

        /// <summary>
        /// Moves a key to the newest end; LinkedList.Find is a linear scan, bounded by the cache
        /// cap.
        /// </summary>
        static void TouchCacheKey(LinkedList<Vector2i> order, Vector2i key)
        {
            LinkedListNode<Vector2i> node = order.Find(key);
            if (node != null) order.Remove(node);
            order.AddLast(key);
        }

        /// <summary>
        /// True when any skinned or pending zone other than the source is one of its eight direct
        /// neighbours.
        /// </summary>
        static bool HasBoundaryConsumers(Vector2i sourceKey)
        {
            foreach (KeyValuePair<Vector2i, VoxelZone> pair in s_zones)
            {
                VoxelZone zone = pair.Value;
                if (zone != null && (zone._isActive || zone._pending) &&
                    pair.Key != sourceKey && Chebyshev(pair.Key, sourceKey) <= 1)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A replacement cannot borrow a provisional owner's point fields; include only genuinely
        /// incident scan heights without constructing the customized voxel baseline synchronously.
        /// </summary>
        static void IncludeHeightmapScanBounds(Heightmap hmap, ref int sourceLo, ref int sourceHi)
        {
            // An empty height array leaves the bounds untouched.
            if (hmap.m_heights == null || hmap.m_heights.Count == 0) return;

            float low = float.MaxValue;
            float high = float.MinValue;
            foreach (float height in hmap.m_heights)
            {
                low = Mathf.Min(low, height);
                high = Mathf.Max(high, height);
            }
            // Base heights lowered by 8 feed only the low bound.
            if (hmap.m_buildData != null && hmap.m_buildData.m_baseHeights != null)
                foreach (float baseHeight in hmap.m_buildData.m_baseHeights)
                    low = Mathf.Min(low, baseHeight - 8f);

            // Example: heights 3.2..20.7 and a lowest base of 5 give low = min(3.2, -3) = -3, so
            // sourceLo drops to -5 and sourceHi rises to 23, unless either is already wider.
            sourceLo = Math.Min(sourceLo, Mathf.FloorToInt(low) - 2);
            sourceHi = Math.Max(sourceHi, Mathf.CeilToInt(high) + 2);
        }

        /// <summary>
        /// Sends each skinned or pending direct neighbour (Chebyshev 1) a box covering the source
        /// zone's full footprint. The Y span is the wider of that neighbour's scan range padded by
        /// 2 and the source range; the default arguments let the neighbour's range decide alone.
        /// </summary>
        static void DirtyBoundaryConsumers(Vector2i sourceKey,
            int sourceLo = int.MaxValue, int sourceHi = int.MinValue, bool defer = true)
        {
            int columns = s_columnsPerZone;
            if (columns <= 0) return;

            // Source origin uses the same centring as ZoneKeyOfColumn: with 64 columns, key 1
            // starts at column 1·64 − 32 = 32.
            int half = columns / 2;
            int originX = sourceKey.x * columns - half;
            int originZ = sourceKey.y * columns - half;
            foreach (KeyValuePair<Vector2i, VoxelZone> pair in s_zones)
            {
                VoxelZone zone = pair.Value;
                if (pair.Key == sourceKey || zone == null || (!zone._isActive && !zone._pending) ||
                    Chebyshev(pair.Key, sourceKey) > 1) continue;

                VoxelBounds border = new VoxelBounds();
                border.Include(new Int3(originX, Math.Min(zone._yScanLo - 2, sourceLo), originZ));
                border.Include(new Int3(originX + columns - 1, Math.Max(zone._yScanHi + 2, sourceHi),
                    originZ + columns - 1));
                zone.OnNeighborVoxelsChanged(border, defer);
            }
        }

        /// <summary>
        /// Builds the baseline field of a zone without a skin, from its loaded heightmap or, failing
        /// that, from worldgen heights.
        /// </summary>
        static VoxelBaselineBuildResult BuildFallbackField(Vector2i key, Heightmap hmap, float scale)
        {
            // Loaded heights are copied only when their count matches the (columns+1)² grid.
            // Otherwise worldgen heights at each corner are divided by scale into voxel units;
            // with no generator the grid stays at zero.
            int columns = s_columnsPerZone;
            int half = columns / 2;
            int originX = key.x * columns - half;
            int originZ = key.y * columns - half;
            float[] fallbackHeights = new float[(columns + 1) * (columns + 1)];
            if (hmap != null && hmap.m_heights.Count == fallbackHeights.Length) hmap.m_heights.CopyTo(fallbackHeights);
            else if (WorldGenerator.instance != null)
                for (int gz = 0; gz <= columns; gz++)
                    for (int gx = 0; gx <= columns; gx++)
                        fallbackHeights[gz * (columns + 1) + gx] = WorldGenerator.instance.GetHeight((originX + gx) * scale, (originZ + gz) * scale) / scale;

            HeightGrid grid = new HeightGrid(columns, scale, fallbackHeights);
            // Without base heights the floor is the grid minimum; with them it is 8 below the
            // lowest base whenever that is lower.
            float baseHeightFloor = grid.Min;
            if (hmap != null && hmap.m_buildData != null && hmap.m_buildData.m_baseHeights != null && hmap.m_buildData.m_baseHeights.Count > 0)
            {
                float lowestBase = float.MaxValue;
                foreach (float baseHeight in hmap.m_buildData.m_baseHeights) lowestBase = Mathf.Min(lowestBase, baseHeight);
                baseHeightFloor = Mathf.Min(lowestBase - 8f, grid.Min);
            }
            // Two voxels below that floor, so the solid floor rule sits under every surface
            // column.
            int scanLo = Mathf.FloorToInt(baseHeightFloor) - 2;
            SolidFloorRule floor = new SolidFloorRule(scanLo, originX, originX + columns - 1, originZ, originZ + columns - 1);
            // World centre of the zone under the same centring (key × columns × scale); Y comes
            // from the heightmap, or 0 when none is loaded.
            float centerX = key.x * columns * scale;
            float centerY = hmap != null ? hmap.transform.position.y : 0f;
            float centerZ = key.y * columns * scale;
            int scanCeiling = HeightFieldVoxelizer.CeilY(grid);
            // World seed 0 is used when no world is loaded.
            return VoxelBaselinePipeline.Build(new VoxelBaselineContext(grid, floor,
                centerX, centerY, centerZ, scanLo, scanCeiling,
                worldSeed: WorldGenerator.instance != null && WorldGenerator.instance.m_world != null
                    ? WorldGenerator.instance.m_world.m_seed : 0));
        }

        /// <summary>
        /// Continuous automatic skinning (Voxelization.AutoSkin): owns the zones within
        /// Voxelization.VoxelizationRadius of the focus zone, with one zone of hysteresis before
        /// releasing. The focus is the local player or, where policy allows, the network reference
        /// position before the player has spawned. Only one zone is skinned at a time.
        /// </summary>
        internal static void TryAutoSkin()
        {
            if (!Plugin.AutoSkinEnabled) return;
            // Until both systems are spawned there is no complete terrain reference or proximity
            // graph to consume; return, do not defer.
            if (ZoneSystem.instance == null || WorldGenerator.instance == null ||
                HeightmapBuilder.instance == null) return;
            // Captured up front: a null player means pre-spawn, which selects an immediate skin
            // below.
            Player localPlayer = Player.m_localPlayer;
            Vector3 focus;
            if (!TryGetSkinFocus(out focus)) return;
            Vector2i playerZone = ZoneSystem.GetZone(focus).ToVector2i();
            // Both the floor zone of the focus and the zone of its rounded voxel count, so a focus
            // near a zone edge keeps both candidate zones in range.
            Vector2i probeZone = ProbeZone(focus);
            int radius = Mathf.Max(0, Plugin.VoxelizationRadius);
            // Collected first because Unskin deregisters from s_zones, which cannot change during
            // the enumeration.
            s_outOfRangeScratch.Clear();
            foreach (KeyValuePair<Vector2i, VoxelZone> kv in s_zones)
                if (Mathf.Min(Chebyshev(kv.Key, playerZone), Chebyshev(kv.Key, probeZone)) > radius + 1)
                    s_outOfRangeScratch.Add(kv.Value);
            if (s_outOfRangeScratch.Count > 0)
            {
                foreach (VoxelZone z in s_outOfRangeScratch)
                {
                    Plugin.Log.LogInfo(string.Format("voxel skin released on zone at {0} (out of radius)",
                        z.transform.position));
                    z.Unskin();
                }
            }
            // Skin one zone at a time: wait until the pending zones have completed.
            if (s_pendingZones.Count > 0) return;
            Heightmap best = null;
            int bestDelta = int.MaxValue;
            // Picks the nearest unskinned, loaded, non-LOD heightmap within the radius. On a tie
            // the first one seen wins, because an equal delta is skipped.
            foreach (Heightmap hmap in Heightmap.s_heightmaps)
            {
                if (hmap.IsDistantLod || hmap.m_buildData == null || hmap.m_heights.Count == 0) continue;
                Vector2i key = ZoneSystem.GetZone(hmap.transform.position).ToVector2i();
                if (s_zones.ContainsKey(key)) continue;
                int delta = Mathf.Min(Chebyshev(key, playerZone), Chebyshev(key, probeZone));
                if (delta > radius || delta >= bestDelta) continue;
                // Zones held by a POI departure barrier are skipped this frame and tried again
                // later.
                if (!CanActivateWithCurrentPoiBaseline(hmap, key)) continue;
                best = hmap;
                bestDelta = delta;
            }
            if (best == null) return;
            // Checked before Skin registers the zone, so the centre-screen message shows only for
            // the first skin.
            bool first = s_zones.Count == 0;
            // Before the player has spawned the skin completes at once; otherwise it is time-sliced.
            Skin(best, localPlayer == null);
            Plugin.Log.LogInfo("voxel skin " +
                (localPlayer == null ? "active (pre-spawn)" : "queued") + " " +
                string.Format("on zone at {0} ({1} zone(s) registered)", best.transform.position, s_zones.Count));
            if (localPlayer != null && first)
                localPlayer.Message(MessageHud.MessageType.Center, "VoxelTerrain: voxel skin active (dig away)");
        }

        /// <summary>
        /// Uses the local player's position once spawned. Otherwise it takes the network reference
        /// position, and AutomaticSkinPolicy decides from whether this is a dedicated server and
        /// whether that position is the zero vector.
        /// </summary>
        static bool TryGetSkinFocus(out Vector3 focus)
        {
            focus = Vector3.zero;
            if (Player.m_localPlayer != null)
            {
                focus = Player.m_localPlayer.transform.position;
                return true;
            }
            if (ZNet.instance == null) return false;

            focus = ZNet.instance.GetReferencePosition();
            return AutomaticSkinPolicy.CanUsePrePlayerReference(
                ZNet.instance.IsDedicated(), focus == Vector3.zero);
        }

        /// <summary>
        /// Console command: skins the local player's zone immediately, refusing when it is already
        /// skinned or held by a POI departure.
        /// </summary>
        internal static string SkinCurrent()
        {
            Player player = Player.m_localPlayer;
            Heightmap hmap = player != null ? Heightmap.FindHeightmap(player.transform.position) : null;
            if (hmap == null || hmap.m_buildData == null)
                return "voxel_skin: needs a local player standing on loaded terrain";
            if (s_zones.ContainsKey(ZoneSystem.GetZone(hmap.transform.position).ToVector2i()))
                return "voxel_skin: this zone is already voxel-skinned";
            Vector2i zoneKey = ZoneSystem.GetZone(hmap.transform.position).ToVector2i();
            if (!CanActivateWithCurrentPoiBaseline(hmap, zoneKey))
                return "voxel_skin: waiting for this zone's POI departure to finish";
            Skin(hmap, true);
            return string.Format("voxel_skin: voxel skin active on zone at {0} ", hmap.transform.position) +
                string.Format("({0} zone(s) skinned)", s_zones.Count);
        }

        static bool CanActivateWithCurrentPoiBaseline(Heightmap hmap, Vector2i zoneKey)
        {
            return !IsPoiDeparturePending(hmap, zoneKey);
        }

        /// <summary>
        /// Checking a barrier also retires it once PoiLifecyclePolicy reports the departure
        /// complete, so this query has a side effect on s_poiDepartureBarriers.
        /// </summary>
        static bool IsPoiDeparturePending(Heightmap hmap, Vector2i zoneKey)
        {
            PoiDepartureBarrier barrier;
            if (!s_poiDepartureBarriers.TryGetValue(zoneKey, out barrier)) return false;
            // The heightmap's late-update flag goes to the policy together with whether any
            // modifiers remain.
            bool doLateUpdate = hmap.m_doLateUpdate != 0;
            if (!PoiLifecyclePolicy.IsDepartureComplete(HasPendingModifiers(barrier), doLateUpdate))
                return true;
            s_poiDepartureBarriers.Remove(zoneKey);
            return false;
        }

        /// <summary>
        /// Per-frame sweep over every barrier; a zone whose heightmap is not loaded is passed as
        /// having no late update. Keys are gathered first and removed after the enumeration.
        /// </summary>
        internal static void ProcessPoiDepartureBarriers()
        {
            s_completedPoiDepartureBarriers.Clear();
            foreach (KeyValuePair<Vector2i, PoiDepartureBarrier> pair in s_poiDepartureBarriers)
            {
                Heightmap hmap = FindLoadedHeightmap(pair.Key);
                bool doLateUpdate = hmap != null && hmap.m_doLateUpdate != 0;
                if (PoiLifecyclePolicy.IsDepartureComplete(HasPendingModifiers(pair.Value), doLateUpdate))
                    s_completedPoiDepartureBarriers.Add(pair.Key);
            }

            foreach (Vector2i zoneKey in s_completedPoiDepartureBarriers)
                s_poiDepartureBarriers.Remove(zoneKey);
            s_completedPoiDepartureBarriers.Clear();
        }

        /// <summary>
        /// Prunes destroyed modifiers before counting the ones that remain.
        /// </summary>
        static bool HasPendingModifiers(PoiDepartureBarrier barrier)
        {
            barrier.Modifiers.RemoveWhere(s_modifierDestroyed);
            return barrier.Modifiers.Count > 0;
        }

        /// <summary>
        /// Removes the modifier from every barrier; an emptied barrier stays until the next check
        /// retires it.
        /// </summary>
        internal static void RemovePoiDepartureModifier(TerrainModifier modifier)
        {
            foreach (PoiDepartureBarrier barrier in s_poiDepartureBarriers.Values)
                barrier.Modifiers.Remove(modifier);
        }

        /// <summary>
        /// First non-LOD heightmap whose zone key matches, or null.
        /// </summary>
        static Heightmap FindLoadedHeightmap(Vector2i zoneKey)
        {
            foreach (Heightmap hmap in Heightmap.s_heightmaps)
            {
                if (hmap == null || hmap.IsDistantLod) continue;
                if (ZoneSystem.GetZone(hmap.transform.position).ToVector2i() == zoneKey)
                    return hmap;
            }
            return null;
        }

        /// <summary>
        /// Console command: unskins the zone the player stands in, which must be active.
        /// </summary>
        internal static string UnskinCurrent()
        {
            Player player = Player.m_localPlayer;
            Int3 _;
            VoxelZone zone;
            if (player == null || !TryResolve(player.transform.position, out zone, out _))
                return "voxel_unskin: the zone you are standing in is not voxel-skinned";
            Vector3 zonePos = zone.transform.position;
            zone.Unskin();
            // With auto-skin on, ownership follows player proximity again on the next frame.
            return string.Format("voxel_unskin: restored vanilla terrain on zone at {0}", zonePos) +
                (Plugin.AutoSkinEnabled
                    ? " — AutoSkin will re-skin it next frame (set [Debug] AutoSkin=false for manual control)"
                    : "");
        }

        /// <summary>
        /// Console command: the nearest hit within 100 units along the camera's forward axis, on a
        /// collider whose object has a Heightmap, becomes a carve request.
        /// </summary>
        internal static string CarveAtCrosshair(float radius)
        {
            if (s_zones.Count == 0)
                return "voxel_carve: no zone is voxel-skinned (voxel_skin first)";
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (cam == null) return "voxel_carve: no game camera";

            // Brick MeshColliders live on the heightmap object, so terrain hits resolve to a Heightmap.
            RaycastHit[] hits = Physics.RaycastAll(cam.position, cam.forward, 100f);
            // RaycastAll returns hits in no defined order, so the minimum distance is tracked
            // explicitly.
            bool found = false;
            RaycastHit best = default(RaycastHit);
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null || hit.collider.GetComponent<Heightmap>() == null) continue;
                if (!found || hit.distance < best.distance)
                {
                    best = hit;
                    found = true;
                }
            }
            if (!found) return "voxel_carve: no terrain under the crosshair (within 100 m)";

            string message;
            ulong requestId;
            // Radius is clamped to 0.5..8 before submission; the request id is discarded.
            RequestAuthoritySphereOperation(best.point, best.normal, Mathf.Clamp(radius, 0.5f, 8f),
                AuthorityOperationKind.Carve, "voxel_carve", false, out message, out requestId);
            return message;
        }

        /// <summary>
        /// Carve or add, chosen by the flag; only a carve asks for the destruction effect.
        /// </summary>
        internal static bool CarverApply(Vector3 hitPoint, Vector3 hitNormal, float radius, bool carve,
            out string message)
        {
            return RequestAuthoritySphereOperation(hitPoint, hitNormal, Mathf.Clamp(radius, 0.5f, 8f),
                carve ? AuthorityOperationKind.Carve : AuthorityOperationKind.Add,
                "carver", carve, out message, out _);
        }

        /// <summary>
        /// Tear uses an upward normal and passes the radius through without clamping.
        /// </summary>
        internal static bool TearApply(Vector3 hitPoint, float radius,
            out string message, out ulong requestId)
        {
            return RequestAuthoritySphereOperation(hitPoint, Vector3.up, radius,
                AuthorityOperationKind.Tear, "tear", false,
                out message, out requestId);
        }

        /// <summary>
        /// Builds an intent and submits it through the authority client runtime; this method never
        /// edits the local field itself. An ArgumentException from building or submitting becomes a
        /// false result, with the label prefixed to the message.
        /// </summary>
        static bool RequestAuthoritySphereOperation(Vector3 position, Vector3 normal, float radius,
            AuthorityOperationKind kind, string label, bool playDestructionEffect, out string message,
            out ulong requestId)
        {
            requestId = 0UL;
            try
            {
                TerrainOperationIntent intent = new TerrainOperationIntent(kind,
                    new Float3(position.x, position.y, position.z), new Float3(normal.x, normal.y, normal.z),
                    radius, 0f, 0f, 0f, 0f, false, false, 0);
                return AuthorityClientOperationRuntime.TrySubmit(AuthorityTransportRuntime.Client, intent,
                    label, position, playDestructionEffect, out requestId, out message);
            }
            catch (ArgumentException e)
            {
                message = label + ": " + e.Message;
                return false;
            }
        }

        internal static bool TryGetSolidAt(Vector3 worldPos, out bool solid)
        {
            // solid starts true and stays true when the position resolves to no active zone, so
            // callers must check the return value.
            solid = true;
            VoxelZone zone;
            Int3 voxel;
            if (!TryResolve(worldPos, out zone, out voxel)) return false;
            solid = Density.IsInside(zone._field.Get(voxel));
            return true;
        }

        /// <summary>Continuous terrain state for gameplay probes; positions quantized to voxel
        /// centres inside tight fixed-point pockets would otherwise omit a one-metre-high envelope.</summary>
        internal static bool TryGetSolidAtContinuous(Vector3 worldPos, out bool solid)
        {
            solid = true;
            VoxelZone zone;
            Int3 voxel;
            if (!TryResolve(worldPos, out zone, out voxel)) return false;

            // Uses the unrounded height in voxels, so a point between voxel centres is judged
            // against the envelope rather than the nearest voxel.
            float heightVoxels = worldPos.y / s_scale;
            solid = SurfaceEnvelope.IsInsideAtHeight(zone._field, voxel.X, voxel.Z, heightVoxels);
            return true;
        }

        /// <summary>Water placement: columns buried by the canonical voxel field — never surface-sampled.</summary>
        internal static bool TryGetLiquidOccluded(Vector3 worldPos, float surfaceY, out bool occluded)
        {
            occluded = false;
            VoxelZone zone;
            Int3 voxel;
            if (!TryResolve(worldPos, out zone, out voxel)) return false;
            // Occluded when solid lies strictly above the voxel, up to the surface level rounded
            // to voxels.
            occluded = zone._field.HasSolidInColumn(voxel.X, voxel.Z, voxel.Y + 1, Mathf.RoundToInt(surfaceY / s_scale));
            return true;
        }

        internal static bool TryGetSkyOccluded(Vector3 worldPos, out bool occluded)
        {
            occluded = false;
            VoxelZone zone;
            Int3 voxel;
            if (!TryResolve(worldPos, out zone, out voxel)) return false;
            occluded = zone._field.HasSolidAbove(voxel.X, voxel.Z, voxel.Y + 1);
            return true;
        }

        /// <summary>
        /// Whether CheckRain's vertical cover ray starting at worldPos would hit terrain:
        /// its start is inside solid, or solid lies anywhere above it.
        /// </summary>
        internal static bool TryGetPrecipitationBlocked(Vector3 worldPos, out bool blocked)
        {
            blocked = false;
            VoxelZone zone;
            Int3 voxel;
            if (!TryResolve(worldPos, out zone, out voxel)) return false;
            blocked = Density.IsInside(zone._field.Get(voxel)) ||
                zone._field.HasSolidAbove(voxel.X, voxel.Z, voxel.Y + 1);
            return true;
        }

        /// <summary>Path distance through air to an open-sky voxel, capped at maxDistance.</summary>
        internal static bool TryGetSkyPathDistance(Vector3 worldPos, float maxDistance, out float pathDistance)
        {
            pathDistance = 0f;
            Int3 start;
            VoxelZone _;
            if (!TryResolve(worldPos, out _, out start)) return false;

            // With maxDistance 10 at scale 0.5, up to 20 voxel steps are searched. A path of 7
            // steps reports 3.5, and no path reports maxDistance.
            float voxelUnits = s_scale > 0f ? s_scale : 1f;
            int maxVoxels = Mathf.Max(0, Mathf.CeilToInt(maxDistance / voxelUnits));
            int? distance = s_airPathSearch.FindDistanceToSky(start, maxVoxels, s_isAirForSkyPath, s_isSkyOpenForSkyPath);
            pathDistance = distance.HasValue ? Mathf.Min(maxDistance, distance.Value * voxelUnits) : maxDistance;
            return true;
        }

        /// <summary>
        /// Voxels outside active zones are neither air nor open sky, so the path search never
        /// leaves skinned terrain.
        /// </summary>
        static bool IsAirForSkyPath(Int3 voxel)
        {
            VoxelZone zone;
            return TryResolveVoxel(voxel, out zone) && !Density.IsInside(zone._field.Get(voxel));
        }

        static bool IsSkyOpenForSkyPath(Int3 voxel)
        {
            VoxelZone zone;
            return TryResolveVoxel(voxel, out zone) && !zone._field.HasSolidAbove(voxel.X, voxel.Z, voxel.Y + 1);
        }

        static bool TryResolveVoxel(Int3 voxel, out VoxelZone zone)
        {
            return s_zones.TryGetValue(ZoneKeyOfColumn(voxel.X, voxel.Z), out zone) && zone._isActive;
        }

        /// <summary>
        /// Carve-air underside probe: voxel air with solid directly above — false for surface terrain
        /// (where the above column is the loaded heightmap still drawing the pre-carve ground).
        /// </summary>
        internal static bool TryGetCaveAir(Vector3 worldPos, out bool caveAir)
        {
            caveAir = false;
            VoxelZone zone;
            Int3 voxel;
            if (!TryResolve(worldPos, out zone, out voxel)) return false;
            caveAir = !Density.IsInside(zone._field.Get(voxel)) && zone._field.HasSolidAbove(voxel.X, voxel.Z, voxel.Y + 1);
            return true;
        }

        /// <summary>
        /// Zone of the position after X and Z are rounded to the nearest voxel centre. Within half
        /// a voxel of a zone edge this can differ from ZoneSystem.GetZone(worldPos).
        /// </summary>
        internal static Vector2i ProbeZone(Vector3 worldPos)
        {
            float voxelUnits = s_scale > 0f ? s_scale : 1f;
            return ZoneSystem.GetZone(new Vector3(Mathf.Round(worldPos.x / voxelUnits) * voxelUnits, 0f,
                Mathf.Round(worldPos.z / voxelUnits) * voxelUnits)).ToVector2i();
        }

        /// <summary>
        /// Requires an active zone whose transport zone still carries this zone's subscription id.
        /// </summary>
        internal static bool AuthorityResolvedIn(Vector2i zoneKey)
        {
            VoxelZone zone;
            AuthorityClientZone client;
            if (!s_zones.TryGetValue(zoneKey, out zone) || zone == null || !zone._isActive ||
                zone._authorityClient == null || zone._authoritySubscriptionId == 0UL ||
                !zone._authorityClient.TryGetZone(ToAuthorityZoneKey(zoneKey), out client) ||
                client.SubscriptionId != zone._authoritySubscriptionId)
                return false;
            // Resolved means Ready with a snapshot, Blocked, or Provisional (absent) with the server
            // confirming there is nothing.
            return (client.Phase == AuthorityClientZonePhase.Ready && zone._authoritySnapshot != null) ||
                client.Phase == AuthorityClientZonePhase.Blocked ||
                (client.Phase == AuthorityClientZonePhase.Provisional && client.ServerConfirmedUninitialized);
        }

        /// <summary>
        /// Unstuck rescue (mistlands gravestone et al): when pivotPos+up is inside solid voxel terrain,
        /// searches this zone's owned voxels for an air pocket with voxel headroom and writes its centre
        /// into target. Returns false when unskinned, in open air, or no pocket is nearby.
        /// </summary>
        internal static bool TryRelocateOutOfSolid(Vector3 pivotPos, float probeUp, int headroomVoxels,
            out Vector3 target)
        {
            target = default(Vector3);
            VoxelZone zone;
            Int3 start;
            // The probe point is lifted by probeUp; a probe that lands in air returns false
            // without searching.
            if (!TryResolve(pivotPos + Vector3.up * probeUp, out zone, out start)) return false;
            if (!Density.IsInside(zone._field.Get(start))) return false;

            float scale = s_scale;
            // Scale 1 gives 4 voxels; scale 0.25 would give 16, which is clamped to 8. The pocket
            // search stays inside this zone's owned columns.
            int xzRange = Mathf.Clamp(Mathf.CeilToInt(UnburyRadiusMeters / scale), 2, 8);
            Int3 pocket;
            if (!AirPocketFinder.TryFind(zone._field, start, xzRange, headroomVoxels, zone.OwnedColumns, out pocket)) return false;
            // The pocket voxel is converted back to world units by the scale.
            target = new Vector3(pocket.X * scale, pocket.Y * scale, pocket.Z * scale);
            return true;
        }

        /// <summary>
        /// Adds the component to the heightmap object, builds the provisional field, then registers
        /// and subscribes before any meshing, so authority installs can already reach a pending
        /// zone.
        /// </summary>
        static void Skin(Heightmap hmap, bool immediate)
        {
            VoxelZone zone = hmap.gameObject.AddComponent<VoxelZone>();
            zone._zoneKey = ZoneSystem.GetZone(hmap.transform.position).ToVector2i();
            zone.Activate(hmap);
            s_zones[zone._zoneKey] = zone;
            zone.EnsureAuthoritySubscription(AuthorityTransportRuntime.Client);
            if (immediate)
            {
                // Mesh every brick now and hand off in this frame.
                zone.FinishSkinNow();
            }
            else
            {
                // Meshed in bounded slices by ProcessPendingSkins.
                s_pendingZones.Add(zone);
            }
        }

        /// <summary>
        /// Keeps an existing subscription only when the transport still reports the same id for
        /// this zone. Otherwise it unsubscribes from the old client, subscribes anew and forgets
        /// all authority state, including the canonical bricks.
        /// </summary>
        void EnsureAuthoritySubscription(AuthorityClientTransport client)
        {
            if (client == null) return;
            AuthorityClientZone existing;
            if (_authorityClient == client && _authoritySubscriptionId != 0UL &&
                client.TryGetZone(ToAuthorityZoneKey(_zoneKey), out existing) &&
                existing.SubscriptionId == _authoritySubscriptionId) return;
            if (_authorityClient != null && _authoritySubscriptionId != 0UL)
                _authorityClient.Unsubscribe(ToAuthorityZoneKey(_zoneKey), _authoritySubscriptionId);
            _authorityClient = client;
            AuthorityClientZone subscribed = client.Subscribe(ToAuthorityZoneKey(_zoneKey));
            _authoritySubscriptionId = subscribed.SubscriptionId;
            _authoritySnapshot = null;
            _authorityGeneration = null;
            _authorityRevision = 0UL;
            _authorityBlockedLogged = false;
            _authorityRejectionLogged = false;
            _canonicalBricks.Clear();
        }

        /// <summary>
        /// Only watches for the Blocked phase so it can log; it installs nothing.
        /// </summary>
        void ApplyAuthorityUpdate(AuthorityClientTransport client)
        {
            AuthorityClientZone remote;
            if (_authorityClient != client || _authoritySubscriptionId == 0UL ||
                !client.TryGetZone(ToAuthorityZoneKey(_zoneKey), out remote) ||
                remote.SubscriptionId != _authoritySubscriptionId) return;
            // The error is logged once per stretch in the Blocked phase; leaving that phase
            // re-arms the log.
            if (remote.Phase != AuthorityClientZonePhase.Blocked)
            {
                _authorityBlockedLogged = false;
                return;
            }
            if (!_authorityBlockedLogged)
            {
                _authorityBlockedLogged = true;
                Plugin.Log.LogError("authority blocked voxel zone " +
                    string.Format("({0},{1}): {2}", _zoneKey.x, _zoneKey.y, remote.BlockedReason));
            }
        }

        void LogAuthorityRejection(string reason)
        {
            // Logged once per subscription; EnsureAuthoritySubscription and DetachAuthorityClient
            // re-arm it.
            if (_authorityRejectionLogged) return;
            _authorityRejectionLogged = true;
            Plugin.Log.LogError("authority install refused for voxel zone " +
                string.Format("({0},{1}): {2}", _zoneKey.x, _zoneKey.y, reason));
        }

        /// <summary>
        /// Refuses a snapshot unless width, scale, centre, height count and floor rectangle all
        /// match this zone; the floats are compared exactly, so any drift refuses it.
        /// </summary>
        bool TryInstallAuthoritySnapshot(AuthorityFullSnapshot snapshot)
        {
            AuthorityBaselineDocument baseline = snapshot != null ? snapshot.Baseline : null;
            VoxelSnapshotDocument document = snapshot != null ? snapshot.Field : null;
            if (baseline == null || document == null || _hmap == null ||
                baseline.Width != _width || baseline.Scale != _hmap.m_scale ||
                baseline.CenterX != transform.position.x || baseline.CenterZ != transform.position.z ||
                baseline.Heights.Count != (_width + 1) * (_width + 1) ||
                !document.Floor.Equals(baseline.Floor) || baseline.Floor.X0 != _originX ||
                baseline.Floor.X1 != _originX + _width - 1 || baseline.Floor.Z0 != _originZ ||
                baseline.Floor.Z1 != _originZ + _width - 1)
            {
                LogAuthorityRejection("snapshot geometry does not match this zone");
                return false;
            }

            // With no snapshot installed yet this is the first generation, and the whole footprint
            // counts as changed instead of being compared against the provisional field.
            bool firstGeneration = _authoritySnapshot == null;
            VoxelField replacement = new VoxelField(baseline.Scale);
            replacement.SetFloor(document.Floor);
            // The scan range starts from the current one, lowered to the snapshot floor.
            int replacementLo = Math.Min(_yScanLo, document.Floor.Y);
            int replacementHi = _yScanHi;
            HashSet<Int3> canonical = new HashSet<Int3>();
            foreach (VoxelSnapshotBrick authored in document.Bricks)
            {
                // A single foreign brick refuses the whole snapshot before anything is replaced.
                if (!OwnsBrick(authored.Coordinate))
                {
                    LogAuthorityRejection("snapshot brick " + authored.Coordinate + " is outside this zone");
                    return false;
                }
                canonical.Add(authored.Coordinate);
                int brickX = authored.Coordinate.X << 4;
                int brickY = authored.Coordinate.Y << 4;
                int brickZ = authored.Coordinate.Z << 4;
                // Each brick widens the scan range by 2 below and 1 above its 16 levels: brick Y 3
                // spans 48..63 and contributes 46..65.
                replacementLo = Math.Min(replacementLo, brickY - 2);
                replacementHi = Math.Max(replacementHi, brickY + 16 + 1);
                // Copies the 16³ densities into the new field in Brick.Index order.
                for (int z = 0; z < 16; z++)
                    for (int y = 0; y < 16; y++)
                        for (int x = 0; x < 16; x++)
                            replacement.Set(new Int3(brickX + x, brickY + y, brickZ + z),
                                authored.Densities[Brick.Index(x, y, z)]);
            }
            replacement.Compact();

            // Read before the swap; for a first generation the changed region reaches down to the
            // lower of the old and new floors.
            int currentFloorY = _field.Floor.Y;
            VoxelBounds changed = firstGeneration
                ? new VoxelBounds()
                : CompareAuthorityFields(_field, replacement);
            // Each corner whose height differs adds a ±2 column span; with no earlier snapshot,
            // every corner counts.
            VoxelBounds heights = CompareAuthorityBaselines(
                firstGeneration ? null : _authoritySnapshot.Baseline, baseline);
            try
            {
                // From here on the field, sampler, canonical set and scan range belong to the
                // snapshot. An exception in the fan-out below is logged and reported as false.
                _field = replacement;
                _sampler = new StitchedSource(this);
                _canonicalBricks.Clear();
                _canonicalBricks.UnionWith(canonical);
                _yScanLo = replacementLo;
                _yScanHi = replacementHi;
                // Authority heights overwrite both the diff snapshot and the heightmap's own
                // array, so later regenerations are diffed against the authority heights.
                List<float> provisionalHeights = _hmap.m_heights;
                for (int index = 0; index < baseline.Heights.Count; index++)
                {
                    float height = baseline.Heights[index];
                    _lastHeights[index] = height;
                    provisionalHeights[index] = height;
                }
                if (firstGeneration)
                {
                    // First generation: the region spans every owned column from the lower floor
                    // up to the scan top, and runs through the shared corner line at
                    // originX/originZ + width.
                    heights.Include(new Int3(_originX, Math.Min(document.Floor.Y, currentFloorY), _originZ));
                    heights.Include(new Int3(_originX + _width, _yScanHi, _originZ + _width));
                }
                changed.Union(heights);
                // Pending zones rebuild all views against the new field; active zones queue the
                // changed region; an unchanged field only republishes the envelope overrides.
                if (_pending)
                    ResetPendingViewsForField(changed);
                else if (changed.Any)
                    FinishRemoteApply(changed);
                else
                    ApplyEnvelopeOverrides();
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("authority field fan-out failed for zone " +
                    string.Format("({0},{1}): {2}", _zoneKey.x, _zoneKey.y, e));
                return false;
            }
        }

        bool TryInstallAuthorityDelta(AuthorityFullSnapshot snapshot, VoxelSnapshotPatch patch)
        {
            AuthorityBaselineDocument baseline = snapshot.Baseline;
            VoxelSnapshotDocument document = snapshot.Field;
            // Accepts a patch only when it chains from the installed field's digest to the new
            // snapshot's digest and passes the same geometry checks as a full snapshot.
            if (_authoritySnapshot == null || _hmap == null || !patch.BaseDigest.Equals(
                    _authoritySnapshot.Field.Digest) || !patch.TargetDigest.Equals(document.Digest) ||
                !patch.TargetFloor.Equals(document.Floor) || baseline.Width != _width ||
                baseline.Scale != _hmap.m_scale || baseline.CenterX != transform.position.x ||
                baseline.CenterZ != transform.position.z ||
                baseline.Heights.Count != (_width + 1) * (_width + 1) ||
                !document.Floor.Equals(baseline.Floor) || baseline.Floor.X0 != _originX ||
                baseline.Floor.X1 != _originX + _width - 1 || baseline.Floor.Z0 != _originZ ||
                baseline.Floor.Z1 != _originZ + _width - 1)
            {
                LogAuthorityRejection("delta does not match this zone's installed state");
                return false;
            }

            // Removals must name owned canonical bricks, and upserts must be owned. Any violation
            // refuses the whole patch before the field is touched.
            foreach (Int3 removed in patch.RemovedBricks)
                if (!OwnsBrick(removed) || !_canonicalBricks.Contains(removed))
                {
                    LogAuthorityRejection("delta removes non-canonical brick " + removed);
                    return false;
                }
            foreach (VoxelSnapshotBrick upserted in patch.UpsertedBricks)
                if (!OwnsBrick(upserted.Coordinate))
                {
                    LogAuthorityRejection("delta brick " + upserted.Coordinate +
                        " is outside this zone");
                    return false;
                }

            VoxelBounds changed = new VoxelBounds();
            try
            {
                // The field verifies and applies the patch and reports the changed region; a
                // refusal here returns false without logging.
                if (!_field.TryApplyVerifiedPatch(patch, out changed)) return false;
                _yScanLo = Math.Min(_yScanLo, _field.Floor.Y);
                foreach (Int3 removed in patch.RemovedBricks) _canonicalBricks.Remove(removed);
                foreach (VoxelSnapshotBrick upserted in patch.UpsertedBricks)
                {
                    _canonicalBricks.Add(upserted.Coordinate);
                    int y = upserted.Coordinate.Y << 4;
                    // Same widening as a full install: 2 below and 1 above each upserted brick.
                    _yScanLo = Math.Min(_yScanLo, y - 2);
                    _yScanHi = Math.Max(_yScanHi, y + 16 + 1);
                }

                List<float> provisionalHeights = _hmap.m_heights;
                for (int index = 0; index < baseline.Heights.Count; index++)
                {
                    float height = baseline.Heights[index];
                    _lastHeights[index] = height;
                    provisionalHeights[index] = height;
                }
                if (_pending) ResetPendingViewsForField(changed);
                else if (changed.Any) FinishRemoteApply(changed);
                else ApplyEnvelopeOverrides();
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("authority delta fan-out failed for zone " +
                    string.Format("({0},{1}): {2}", _zoneKey.x, _zoneKey.y, e));
                return false;
            }
        }

        /// <summary>
        /// Drops every published view and queues every field brick again. The restored region
        /// accumulates until Complete refreshes its envelope.
        /// </summary>
        void ResetPendingViewsForField(in VoxelBounds restored)
        {
            _meshQueue.Clear();
            _meshQueued.Clear();
            foreach (BrickView view in _bricks.Values) DestroyView(view);
            _bricks.Clear();
            // Against a replacement field every present brick is stale; remesh them all.
            foreach (KeyValuePair<Int3, Brick> pair in _field.Bricks) EnqueueMesh(pair.Key);
            _pendingRestored.Union(restored);
        }

        /// <summary>
        /// Voxel-by-voxel diff over the owned bricks of the current field and all bricks of the
        /// replacement; foreign bricks of the current field are ignored. A floor change adds the
        /// band between the two floor levels across the whole footprint: floors 10 and 6 add levels
        /// 6..9.
        /// </summary>
        VoxelBounds CompareAuthorityFields(VoxelField current, VoxelField replacement)
        {
            HashSet<Int3> coordinates = new HashSet<Int3>();
            foreach (KeyValuePair<Int3, Brick> pair in current.Bricks)
                if (OwnsBrick(pair.Key)) coordinates.Add(pair.Key);
            foreach (KeyValuePair<Int3, Brick> pair in replacement.Bricks) coordinates.Add(pair.Key);

            VoxelBounds changed = new VoxelBounds();
            foreach (Int3 coordinate in coordinates)
            {
                int baseX = coordinate.X << 4;
                int baseY = coordinate.Y << 4;
                int baseZ = coordinate.Z << 4;
                for (int z = 0; z < 16; z++)
                    for (int y = 0; y < 16; y++)
                        for (int x = 0; x < 16; x++)
                        {
                            Int3 voxel = new Int3(baseX + x, baseY + y, baseZ + z);
                            if (current.Get(voxel) != replacement.Get(voxel)) changed.Include(voxel);
                        }
            }
            if (!current.Floor.Equals(replacement.Floor))
            {
                int low = Math.Min(current.Floor.Y, replacement.Floor.Y);
                int high = Math.Max(current.Floor.Y, replacement.Floor.Y) - 1;
                if (low <= high)
                {
                    changed.Include(new Int3(_originX, low, _originZ));
                    changed.Include(new Int3(_originX + _width - 1, high, _originZ + _width - 1));
                }
            }
            return changed;
        }

        /// <summary>
        /// Each corner whose height differs, or every corner when current is null, adds its column
        /// from floor(new height) − 2 to + 2.
        /// </summary>
        VoxelBounds CompareAuthorityBaselines(AuthorityBaselineDocument current,
            AuthorityBaselineDocument replacement)
        {
            VoxelBounds changed = new VoxelBounds();
            int stride = _width + 1;
            for (int index = 0; index < replacement.Heights.Count; index++)
            {
                if (current != null && current.Heights[index] == replacement.Heights[index])
                    continue;
                // Corners are stored row by row with stride width + 1: with width 64, index 130 is
                // gx 0, gz 2.
                int gridX = index % stride;
                int gridZ = index / stride;
                int height = Mathf.FloorToInt(replacement.Heights[index]);
                changed.Include(new Int3(_originX + gridX, height - 2, _originZ + gridZ));
                changed.Include(new Int3(_originX + gridX, height + 2, _originZ + gridZ));
            }
            return changed;
        }

        static ZoneKey ToAuthorityZoneKey(Vector2i zone)
        {
            return new ZoneKey(zone.x, zone.y);
        }

        void Activate(Heightmap hmap)
        {
            // Builds the provisional state from the heightmap: origin, copied heights, envelope
            // overrides all NaN, boundary fallback strips, floor and scan range, then the baseline
            // field. Every brick of that field is queued for meshing and the zone enters the
            // pending state.
            long phaseStarted = HitchMonitor.Now;
            _hmap = hmap;
            int width = hmap.m_width;
            float scale = hmap.m_scale;
            // All zones share one width and scale; a mismatch is logged and the new values replace
            // the old ones.
            if (s_zones.Count > 0 && (s_columnsPerZone != width || s_scale != scale))
                Plugin.Log.LogError(string.Format("zone at {0} disagrees on dimensions ", transform.position) +
                    string.Format("({0} @ {1} vs {2} @ {3}) — probe routing may misresolve",
                        width, scale, s_columnsPerZone, s_scale));
            s_columnsPerZone = width;
            s_scale = scale;
            _width = width;
            // Position rounded to voxels, minus half the width: a zone centred at x 64 with scale
            // 1 and width 64 starts at column 32.
            _originX = Mathf.RoundToInt(transform.position.x / scale) - width / 2;
            _originZ = Mathf.RoundToInt(transform.position.z / scale) - width / 2;

            // A copy, so later stock regenerations can be diffed against what this zone last saw.
            _lastHeights = hmap.m_heights.ToArray();
            _envelopeOverride = new float[_lastHeights.Length];
            for (int i = 0; i < _envelopeOverride.Length; i++) _envelopeOverride[i] = float.NaN;
            HeightGrid grid = new HeightGrid(width, scale, _lastHeights);

            // Sub-zone material structure only exists where this client has the canonical base heights;
            // the unloaded boundary fallback keeps its historic shallow rock-span rule.
            List<float> baseHeights = hmap.m_buildData.m_baseHeights;
            _baseHeights = baseHeights;
            // Eight strips filled once here. Each height is the worldgen height when a generator
            // exists, else the base height.
            _unloadedBoundaryHeights = new float[8 * width];
            for (int i = 0; i < width; i++)
            {
                _unloadedBoundaryHeights[i] = UnloadedFallbackHeight(0, i, baseHeights);
                _unloadedBoundaryHeights[width + i] = UnloadedFallbackHeight(1, i, baseHeights);
                _unloadedBoundaryHeights[2 * width + i] = UnloadedFallbackHeight(width - 1, i, baseHeights);
                _unloadedBoundaryHeights[3 * width + i] = UnloadedFallbackHeight(width - 2, i, baseHeights);
                _unloadedBoundaryHeights[4 * width + i] = UnloadedFallbackHeight(i, 0, baseHeights);
                _unloadedBoundaryHeights[5 * width + i] = UnloadedFallbackHeight(i, 1, baseHeights);
                _unloadedBoundaryHeights[6 * width + i] = UnloadedFallbackHeight(i, width - 1, baseHeights);
                _unloadedBoundaryHeights[7 * width + i] = UnloadedFallbackHeight(i, width - 2, baseHeights);
            }
            float baseHeightFloor = float.MaxValue;
            foreach (float baseHeight in baseHeights) baseHeightFloor = Mathf.Min(baseHeightFloor, baseHeight);
            // The floor is two below the lower of (lowest base − 8) and the grid minimum, the same
            // rule BuildFallbackField applies when base heights exist.
            int scanLo = Mathf.FloorToInt(Mathf.Min(baseHeightFloor - 8f, grid.Min)) - 2;
            SolidFloorRule floor = new SolidFloorRule(scanLo, _originX, _originX + width - 1,
                _originZ, _originZ + width - 1);
            int scanCeiling = HeightFieldVoxelizer.CeilY(grid);

            // Build the provisional baseline before the first mesh; it stands until the authority snapshot.
            VoxelBaselineBuildResult baseline = VoxelBaselinePipeline.Build(
                new VoxelBaselineContext(
                    grid, floor,
                    transform.position.x, transform.position.y, transform.position.z,
                    scanLo, scanCeiling,
                    worldSeed: WorldGenerator.instance != null && WorldGenerator.instance.m_world != null
                        ? WorldGenerator.instance.m_world.m_seed : 0));
            _field = baseline.Field;
            _sampler = new StitchedSource(this);
            _yScanLo = baseline.ScanLo;
            _yScanHi = baseline.ScanHi;

            // Every brick of the provisional field goes into the pending mesh queue.
            foreach (KeyValuePair<Int3, Brick> pair in _field.Bricks)
                EnqueueMesh(pair.Key);
            _pendingRestored = new VoxelBounds();
            _pending = true;
            _pendingVanillaDirty = false;
            HitchMonitor.Add(HitchMonitor.Phase.Activate, phaseStarted);
        }

        /// <summary>Builds at most one queued brick. False when the queue is empty.</summary>
        bool MeshQueuedBrick()
        {
            if (_meshQueue.Count == 0) return false;
            Int3 coord = _meshQueue.Dequeue();
            // Removing the brick from the set before rebuilding lets it be queued again while it
            // builds.
            _meshQueued.Remove(coord);
            long meshStarted = HitchMonitor.Now;
            RebuildBrick(coord);
            HitchMonitor.Add(HitchMonitor.Phase.Mesh, meshStarted);
            return true;
        }

        /// <summary>
        /// Synchronous path: meshes the whole queue in one call, then completes.
        /// </summary>
        void FinishSkinNow()
        {
            while (MeshQueuedBrick()) { }
            Complete();
        }

        /// <summary>
        /// Drains pending skins: meshes queued bricks until the time budget (Voxelization.SkinBudgetMs)
        /// is spent, yielding between frames, then completes the vanilla view handoff on a finished queue.
        /// </summary>
        internal static void ProcessPendingSkins(long budgetStarted)
        {
            // Cheap exit when there is no skin, deferred remesh or grass work.
            if (s_pendingZones.Count == 0 && s_deferredRemeshes.Count == 0 && s_deferredGrass.Count == 0)
                return;
            // Drops destroyed or already completed zones from the head of the list.
            while (s_pendingZones.Count > 0 && (s_pendingZones[0] == null || !s_pendingZones[0]._pending))
                s_pendingZones.RemoveAt(0);
            if (s_pendingZones.Count == 0) s_pendingMeshPriority = false;

            // A zone marked ready on an earlier frame completes now, unless new work was queued meanwhile.
            if (s_pendingZones.Count > 0 && s_pendingZones[0]._readyToComplete)
            {
                // Completion runs alone in its frame; afterwards the method returns without
                // spending budget on other work.
                VoxelZone completed = s_pendingZones[0];
                if (completed._meshQueue.Count == 0)
                {
                    completed.Complete();
                    s_pendingZones.RemoveAt(0);
                    s_pendingMeshPriority = false;
                    return;
                }
                // New bricks arrived after the queue drained, so the flag is cleared and meshing
                // continues.
                completed._readyToComplete = false;
            }

            // The budget has a floor of 1 ms.
            float budgetMs = Mathf.Max(1f, Plugin.SkinBudgetMs);
            // While a pending zone's mesh work owns the frame, deferred refreshes wait.
            if (!s_pendingMeshPriority) DrainDeferredGrassResets(budgetStarted, budgetMs);
            // Reserving half the budget for pending brick work keeps overlapping switches advancing too.
            double queuedWorkBudgetMs = s_pendingZones.Count > 0 ? budgetMs * 0.5f : budgetMs;
            // Each iteration does one unit of work for the entry at the cursor, then advances the
            // cursor, so zones share the budget round-robin. Within an entry the order is bricks,
            // envelope rows, envelope apply, building support, then grass; an entry with nothing
            // left is removed without advancing.
            while (!s_pendingMeshPriority && s_deferredRemeshes.Count > 0)
            {
                if (ElapsedMilliseconds(budgetStarted) >= queuedWorkBudgetMs) break;
                if (s_deferredCursor >= s_deferredRemeshes.Count) s_deferredCursor = 0;
                DeferredRemesh entry = s_deferredRemeshes[s_deferredCursor];
                VoxelZone zone = entry.Zone;
                // Entries of unskinned zones are dropped; the cursor stays, so the next entry
                // slides into its slot.
                if (zone == null || !zone._isActive)
                {
                    s_deferredRemeshes.RemoveAt(s_deferredCursor);
                    continue;
                }

                long pokeStarted = HitchMonitor.Now;
                if (entry.Bricks.Count > 0)
                {
                    Int3 coord = entry.Bricks.Dequeue();
                    entry.BrickSet.Remove(coord);
                    long brickStarted = HitchMonitor.Now;
                    zone.RebuildBrick(coord);
                    HitchMonitor.Add(HitchMonitor.Phase.PokeBricks, brickStarted);
                    s_deferredCursor++;
                }
                else if (entry.EnvelopeActive || entry.EnvelopeRegions.Count > 0)
                {
                    long envelopeStarted = HitchMonitor.Now;
                    // An envelope refresh advances by one grid row per unit of work.
                    zone.RefreshEnvelopeRow(entry);
                    HitchMonitor.Add(HitchMonitor.Phase.PokeEnvelope, envelopeStarted);
                    s_deferredCursor++;
                }
                else if (entry.RefreshEnvelope)
                {
                    long applyStarted = HitchMonitor.Now;
                    zone.ApplyEnvelopeOverrides();
                    HitchMonitor.Add(HitchMonitor.Phase.PokeApply, applyStarted);
                    entry.RefreshEnvelope = false;
                    s_deferredCursor++;
                }
                else if (entry.SupportPending)
                {
                    zone.InvalidateBuildingSupport();
                    entry.SupportPending = false;
                    s_deferredCursor++;
                }
                else if (entry.GrassPending)
                {
                    if (entry.GrassBounds.Any)
                    {
                        long grassStarted = HitchMonitor.Now;
                        zone.InvalidateGrass(entry.GrassBounds);
                        HitchMonitor.Add(HitchMonitor.Phase.PokeGrass, grassStarted);
                    }
                    entry.GrassPending = false;
                    entry.GrassBounds = new VoxelBounds();
                    s_deferredCursor++;
                }
                else
                {
                    s_deferredRemeshes.RemoveAt(s_deferredCursor);
                }
                HitchMonitor.Add(HitchMonitor.Phase.Poke, pokeStarted);
            }

            // Records whether this frame built any pending brick; it decides s_pendingMeshPriority
            // below.
            bool meshed = false;
            while (s_pendingZones.Count > 0)
            {
                VoxelZone zone = s_pendingZones[0];
                if (zone == null || !zone._pending)
                {
                    s_pendingZones.RemoveAt(0);
                    continue;
                }
                // A drained queue completes on the next frame.
                if (zone._meshQueue.Count == 0)
                {
                    zone._readyToComplete = true;
                    return;
                }

                // The budget check comes before building. When deferred work has used up the
                // budget, no pending brick is built and pending work gets priority next frame.
                if (ElapsedMilliseconds(budgetStarted) >= budgetMs)
                {
                    s_pendingMeshPriority = !meshed;
                    return;
                }
                bool generated = zone.MeshQueuedBrick();
                meshed = true;
                s_pendingMeshPriority = false;
                // Only the head zone receives bricks; it is marked ready once its queue empties
                // and completes on a later frame.
                if (!generated || zone._meshQueue.Count == 0)
                {
                    zone._readyToComplete = true;
                    return;
                }
            }
        }

        void Complete()
        {
            // Hands the zone from the stock view to the bricks, then refreshes envelopes, grass,
            // building support and neighbours. It turns active first, so later neighbour refreshes
            // sample this zone's field, and the scan range is widened from active neighbours
            // before the edge envelopes are refreshed.
            long completeStarted = HitchMonitor.Now;
            _pending = false;
            _readyToComplete = false;
            _isActive = true;
            long viewStarted = HitchMonitor.Now;

            // The vanilla heightmap stays for saves and lookups but no longer draws or collides.
            _hmap.m_collider.enabled = false;
            // A null sharedMesh leaves the stock renderer with nothing to draw.
            _hmap.m_meshFilter.sharedMesh = null;
            // Brick views created while pending were hidden; they appear now.
            foreach (BrickView view in _bricks.Values)
                if (view.Go != null && !view.Go.activeSelf) view.Go.SetActive(true);
            HitchMonitor.Add(HitchMonitor.Phase.CompleteViews, viewStarted);

            long envelopeStarted = HitchMonitor.Now;
            if (_pendingRestored.Any)
            {
                long restoreStarted = HitchMonitor.Now;
                RefreshEnvelopeOverrides(_pendingRestored.Min.X, _pendingRestored.Max.X,
                    _pendingRestored.Min.Z, _pendingRestored.Max.Z);
                HitchMonitor.Add(HitchMonitor.Phase.CompleteEnvelopeRestore, restoreStarted);
            }
            long borderStarted = HitchMonitor.Now;
            int width = _hmap.m_width;
            // The scan range widens to the union with each active direct neighbour.
            foreach (KeyValuePair<Vector2i, VoxelZone> kv in s_zones)
            {
                VoxelZone neighbour = kv.Value;
                if (neighbour == null || neighbour == this || !neighbour._isActive ||
                    Chebyshev(kv.Key, _zoneKey) != 1) continue;
                _yScanLo = Mathf.Min(_yScanLo, neighbour._yScanLo);
                _yScanHi = Mathf.Max(_yScanHi, neighbour._yScanHi);
            }
            // The +X edge column and the +Z edge row at originX/originZ + width lie on the shared
            // corner line. Their envelope depends on the neighbour, so they are refreshed after
            // the scan range has widened.
            RefreshEnvelopeOverrides(_originX + width, _originX + width, _originZ, _originZ + width);
            RefreshEnvelopeOverrides(_originX, _originX + width, _originZ + width, _originZ + width);
            HitchMonitor.Add(HitchMonitor.Phase.CompleteEnvelopeBorder, borderStarted);
            long envelopeApplyStarted = HitchMonitor.Now;
            ApplyEnvelopeOverrides();
            HitchMonitor.Add(HitchMonitor.Phase.CompleteEnvelopeApply, envelopeApplyStarted);
            HitchMonitor.Add(HitchMonitor.Phase.CompleteEnvelope, envelopeStarted);

            // Reclaim vanilla vegetation over the whole zone footprint after the handoff has
            // already completed, instead of paying the exact changed-brick span here.
            EnqueueFootprintGrassReset();
            long supportStarted = HitchMonitor.Now;
            InvalidateBuildingSupport();
            HitchMonitor.Add(HitchMonitor.Phase.CompleteSupport, supportStarted);
            // Poke deferred while this zone was provisional: its vanilla mesh is from before.
            if (_pendingVanillaDirty)
            {
                long vanillaStarted = HitchMonitor.Now;
                // The heightmap is poked only when stock heights moved while the zone was pending.
                _hmap.Poke(0, false);
                HitchMonitor.Add(HitchMonitor.Phase.CompleteVanilla, vanillaStarted);
            }
            _pendingVanillaDirty = false;
            long neighborsStarted = HitchMonitor.Now;
            // Neighbours receive the transition bricks, including brick columns where the last
            // seen, base and unloaded fallback heights differ.
            PokeTransitionNeighbors(true, true);
            HitchMonitor.Add(HitchMonitor.Phase.CompleteNeighbors, neighborsStarted);
            HitchMonitor.Add(HitchMonitor.Phase.Complete, completeStarted);
        }

        void InvalidateBuildingSupport()
        {
            // Clears cached support on every building piece connected to this heightmap, so
            // support is recomputed against the new surface.
            foreach (WearNTear piece in WearNTear.GetAllInstances())
                if (piece != null && piece.m_connectedHeightMap == _hmap) piece.ClearCachedSupport();
        }

        internal static string Report()
        {
            // Console report: one line per zone with field bricks, canonical bricks, views and
            // summed vertex count.
            if (s_zones.Count == 0) return "voxel_report: no zones are voxel-skinned";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (KeyValuePair<Vector2i, VoxelZone> kv in s_zones)
            {
                VoxelZone zone = kv.Value;
                if (zone == null) continue;
                long vertexCount = 0;
                foreach (BrickView view in zone._bricks.Values)
                    if (view.Mesh != null) vertexCount += view.Mesh.vertexCount;
                string line = string.Format("zone ({0},{1}) at {2}: ", kv.Key.x, kv.Key.y, zone.transform.position) +
                    string.Format("bricks={0} canonical={1} ", zone._field.BrickCount, zone._canonicalBricks.Count) +
                    string.Format("views={0} verts={1}", zone._bricks.Count, vertexCount) +
                    (zone._pending ? " PENDING" : "");
                sb.AppendLine(line);
            }
            sb.Append(string.Format("voxel_report: {0} zone(s)", s_zones.Count));
            return sb.ToString();
        }

        /// <summary>
        /// Restores the vanilla heightmap and drops this zone's views; an installed authority field is
        /// kept as a boundary apron for neighbouring zones.
        /// </summary>
        void Unskin()
        {
            // Order: cache the apron while still registered, release the subscription, drop
            // pending work and views, restore the stock collider and mesh, deregister, notify
            // neighbours without the vanilla delta, then destroy the component. OnDestroy then
            // finds no views and no registration, so it neither caches again nor pokes again.
            long unskinStarted = HitchMonitor.Now;
            VoxelZone registeredZone;
            // Only the instance registered under the key may leave an apron.
            if (_authoritySnapshot != null && s_zones.TryGetValue(_zoneKey, out registeredZone) &&
                registeredZone == this)
                CacheAuthorityApron();
            ReleaseAuthoritySubscription();
            _isActive = false;
            _pending = false;
            _readyToComplete = false;
            _meshQueue.Clear();
            _meshQueued.Clear();
            foreach (BrickView view in _bricks.Values) DestroyView(view);
            _bricks.Clear();
            if (_hmap != null)
            {
                _hmap.m_collider.enabled = true;
                _hmap.Poke(0, false);
                ResetGrassForZoneFootprint();
            }
            // Neighbours are poked only when this instance was the registered one.
            if (Deregister()) PokeTransitionNeighbors(true, false);
            HitchMonitor.Add(HitchMonitor.Phase.Unskin, unskinStarted);
            DestroyImmediate(this);
        }

        void CacheAuthorityApron()
        {
            // Stores a boundary apron built from the field for neighbouring zones to sample. Zones
            // narrower than 4 columns, or with an empty scan range, store none. Eviction beyond
            // MaxAuthorityAprons dirties the evicted key's neighbours so they sample again.
            if (_field == null || _width < 4 || _yScanLo > _yScanHi) return;

            s_authorityAprons[_zoneKey] = new VoxelBoundaryApron(_field, _originX, _originZ,
                _width, MeshNeighborReach);
            TouchCacheKey(s_authorityApronOrder, _zoneKey);
            while (s_authorityApronOrder.Count > MaxAuthorityAprons)
            {
                Vector2i evicted = s_authorityApronOrder.First.Value;
                s_authorityApronOrder.RemoveFirst();
                s_authorityAprons.Remove(evicted);
                DirtyBoundaryConsumers(evicted);
            }
        }

        bool Deregister()
        {
            // Removes the registration only while it still points at this instance, so a
            // replacement zone under the same key stays registered.
            VoxelZone registered;
            if (s_zones.TryGetValue(_zoneKey, out registered) && registered == this)
            {
                s_zones.Remove(_zoneKey);
                return true;
            }
            return false;
        }

        void ReleaseAuthoritySubscription()
        {
            // Clears only the client and the subscription id; the installed snapshot stays on the
            // instance.
            if (_authorityClient != null && _authoritySubscriptionId != 0UL)
                _authorityClient.Unsubscribe(ToAuthorityZoneKey(_zoneKey), _authoritySubscriptionId);
            _authorityClient = null;
            _authoritySubscriptionId = 0UL;
        }

        /// <summary>
        /// Apron-heights changes go to neighbours that are skinned OR queued to skin, plus every
        /// real-mesh transition brick whose visual heights changed. OnNeighborVoxelsChanged
        /// self-guards for both states: an active neighbour rebuilds + pokes now (remote carves must
        /// show across zone boundaries), a skin-queued neighbour narrows its pending poke.
        /// </summary>
        void PokeTransitionNeighbors(bool defer, bool includeVanillaDelta)
        {
            // With an authority snapshot or the customized pipeline, neighbours are dirtied over
            // this zone's whole footprint and its scan range ±2.
            if (_authoritySnapshot != null || VoxelBaselinePipeline.IsCustomized)
            {
                DirtyBoundaryConsumers(_zoneKey, _yScanLo - 2, _yScanHi + 2, defer);
                return;
            }

            // Otherwise the poke covers canonical bricks in the outermost brick rows and columns,
            // plus, when requested, bricks where the boundary heights disagree.
            s_transitionScratch.Clear();
            ColumnRect owned = OwnedColumns;
            // A shift by 4 floors into brick coordinates, negative columns included: -32 >> 4 =
            // -2.
            int minBrickX = owned.X0 >> 4;
            int maxBrickX = owned.X1 >> 4;
            int minBrickZ = owned.Z0 >> 4;
            int maxBrickZ = owned.Z1 >> 4;
            foreach (Int3 coord in _canonicalBricks)
            {
                if (coord.X == minBrickX || coord.X == maxBrickX ||
                    coord.Z == minBrickZ || coord.Z == maxBrickZ)
                    s_transitionScratch.Add(coord);
            }

            List<float> baseHeights = _baseHeights;
            if (includeVanillaDelta && baseHeights != null && _lastHeights != null)
            {
                // The two outermost grid lines on each side; corners are visited twice, but the
                // set removes duplicates.
                int edge = _width;
                for (int gz = 0; gz < edge; gz++)
                {
                    AddBoundaryDeltaBricks(0, gz, baseHeights);
                    AddBoundaryDeltaBricks(1, gz, baseHeights);
                    AddBoundaryDeltaBricks(edge - 2, gz, baseHeights);
                    AddBoundaryDeltaBricks(edge - 1, gz, baseHeights);
                }

                for (int gx = 0; gx < edge; gx++)
                {
                    AddBoundaryDeltaBricks(gx, 0, baseHeights);
                    AddBoundaryDeltaBricks(gx, 1, baseHeights);
                    AddBoundaryDeltaBricks(gx, edge - 2, baseHeights);
                    AddBoundaryDeltaBricks(gx, edge - 1, baseHeights);
                }
            }

            // Each transition brick is poked as its full 16³ box.
            foreach (Int3 coord in s_transitionScratch)
            {
                Int3 minVoxel = new Int3(coord.X << 4, coord.Y << 4, coord.Z << 4);
                VoxelBounds border = new VoxelBounds();
                border.Include(minVoxel);
                border.Include(new Int3(minVoxel.X + 15, minVoxel.Y + 15, minVoxel.Z + 15));
                PokeNeighbors(border, defer);
            }
            s_transitionScratch.Clear();
        }

        float UnloadedFallbackHeight(int gx, int gz, List<float> baseHeights)
        {
            // Worldgen height at the corner in world units when a generator exists; otherwise the
            // base height.
            if (WorldGenerator.instance == null) return baseHeights[gz * (_width + 1) + gx];
            return WorldGenerator.instance.GetHeight((_originX + gx) * s_scale,
                (_originZ + gz) * s_scale);
        }

        float UnloadedBoundaryHeight(int gx, int gz)
        {
            // Reads the strip for a boundary corner. The gx checks come first, so corners use the
            // column strips: gx 0, gz 5 reads index 5, and gx 5, gz 1 reads 5·width + 5. Any other
            // gz falls to the last strip, so only boundary corners should be passed.
            if (gx == 0) return _unloadedBoundaryHeights[gz];
            if (gx == 1) return _unloadedBoundaryHeights[_width + gz];
            if (gx == _width - 1) return _unloadedBoundaryHeights[2 * _width + gz];
            if (gx == _width - 2) return _unloadedBoundaryHeights[3 * _width + gz];
            if (gz == 0) return _unloadedBoundaryHeights[4 * _width + gx];
            if (gz == 1) return _unloadedBoundaryHeights[5 * _width + gx];
            if (gz == _width - 1) return _unloadedBoundaryHeights[6 * _width + gx];
            return _unloadedBoundaryHeights[7 * _width + gx];
        }

        void AddBoundaryDeltaBricks(int gx, int gz, List<float> baseHeights)
        {
            // Adds the brick column spanning all three heights with 2 voxels of margin, unless the
            // last seen, base and unloaded heights are identical. Heights 10.4, 12 and 11 give Y
            // 8..14, which is brick Y 0 alone.
            int index = gz * (_width + 1) + gx;
            float visual = _lastHeights[index];
            float authored = baseHeights[index];
            float unloaded = UnloadedBoundaryHeight(gx, gz);
            if (visual == authored && visual == unloaded) return;

            int envelopeYLo = Mathf.FloorToInt(Mathf.Min(visual, Mathf.Min(authored, unloaded))) - 2;
            int envelopeYHi = Mathf.CeilToInt(Mathf.Max(visual, Mathf.Max(authored, unloaded))) + 2;
            int brickX = (_originX + gx) >> 4;
            int brickZ = (_originZ + gz) >> 4;
            int brickYLo = envelopeYLo >> 4;
            int brickYHi = envelopeYHi >> 4;
            for (int brickY = brickYLo; brickY <= brickYHi; brickY++)
                s_transitionScratch.Add(new Int3(brickX, brickY, brickZ));
        }

        /// <summary>
        /// Forwards a changed region to every skinned or pending neighbour whose owned columns lie
        /// within two columns of it.
        /// </summary>
        void PokeNeighbors(in VoxelBounds changed, bool defer)
        {
            // An empty region pokes nobody.
            if (!changed.Any) return;
            ColumnRect owned = OwnedColumns;
            // The 2-column margin matches the meshing reach that OnNeighborVoxelsChanged rebuilds
            // around a change.
            if (changed.Min.X - 2 >= owned.X0 && changed.Max.X + 2 <= owned.X1 &&
                changed.Min.Z - 2 >= owned.Z0 && changed.Max.Z + 2 <= owned.Z1)
                return; // the change and its mesh reach stay inside this zone
            foreach (KeyValuePair<Vector2i, VoxelZone> pair in s_zones)
            {
                if (pair.Value == this) continue;
                // Pending neighbours are included so they requeue the affected bricks before they
                // complete.
                if (pair.Value._isActive || pair.Value._pending)
                {
                    ColumnRect ownedByNeighbor = pair.Value.OwnedColumns;
                    if (changed.Max.X + 2 >= ownedByNeighbor.X0 &&
                        changed.Min.X - 2 <= ownedByNeighbor.X1 &&
                        changed.Max.Z + 2 >= ownedByNeighbor.Z0 &&
                        changed.Min.Z - 2 <= ownedByNeighbor.Z1)
                        pair.Value.OnNeighborVoxelsChanged(changed, defer);
                }
            }
        }

        void OnNeighborVoxelsChanged(in VoxelBounds changed, bool defer)
        {
            // Instances that are neither active nor pending ignore pokes.
            if (!_isActive && !_pending) return;
            // Widen the scan range so envelope refreshes cover the neighbour's change.
            if (changed.Min.Y - 2 < _yScanLo) _yScanLo = changed.Min.Y - 2;
            if (changed.Max.Y + 2 > _yScanHi) _yScanHi = changed.Max.Y + 2;
            if (_pending)
            {
                // Still skinning: requeue the affected bricks; envelope and neighbour caches are
                // refreshed when the zone completes.
                EnqueuePendingRepair(changed);
                return;
            }
            if (defer)
            {
                // Time-sliced so carves keep flowing without frame drops.
                HitchMonitor.RecordDeferredEnqueue(HitchMonitor.EnqueueOrigin.Neighbor,
                    EnqueueDeferredRemesh(changed, true));
                return;
            }

            long pokeStarted = HitchMonitor.Now;
            long phaseStarted = HitchMonitor.Now;
            // The immediate path rebuilds every brick within 2 columns and 1 level of the change,
            // including bricks this zone does not own, which RebuildBrick only discards.
            RebuildBricksCovering(
                new Int3(changed.Min.X - 2, changed.Min.Y - 1, changed.Min.Z - 2),
                new Int3(changed.Max.X + 2, changed.Max.Y + 1, changed.Max.Z + 2));
            HitchMonitor.Add(HitchMonitor.Phase.PokeBricks, phaseStarted);
            phaseStarted = HitchMonitor.Now;
            RefreshEnvelopeOverrides(changed.Min.X, changed.Max.X, changed.Min.Z, changed.Max.Z);
            HitchMonitor.Add(HitchMonitor.Phase.PokeEnvelope, phaseStarted);
            phaseStarted = HitchMonitor.Now;
            ApplyEnvelopeOverrides();
            HitchMonitor.Add(HitchMonitor.Phase.PokeApply, phaseStarted);
            HitchMonitor.Add(HitchMonitor.Phase.Poke, pokeStarted);
        }

        int EnqueueDeferredRemesh(in VoxelBounds changed, bool refreshEnvelope)
        {
            // Merges work into this zone's single deferred entry: owned bricks covering the change
            // with the meshing margin, an envelope region unless a queued one already covers it,
            // and the grass and support flags. Returns how many new bricks were queued; bricks
            // already queued count as zero.
            Int3 minBrick, maxBrick;
            OwnedBrickRange(changed, out minBrick, out maxBrick);

            DeferredRemesh entry = GetOrCreateDeferredRemesh();
            int enqueued = 0;
            for (int bz = minBrick.Z; bz <= maxBrick.Z; bz++)
                for (int by = minBrick.Y; by <= maxBrick.Y; by++)
                    for (int bx = minBrick.X; bx <= maxBrick.X; bx++)
                    {
                        Int3 coord = new Int3(bx, by, bz);
                        if (!entry.BrickSet.Add(coord)) continue;
                        entry.Bricks.Enqueue(coord);
                        enqueued++;
                    }
            if (refreshEnvelope)
            {
                // Coverage compares X and Z only; Y is ignored.
                if (!EnvelopeRegionsCover(entry, changed))
                {
                    entry.EnvelopeRegions.Enqueue(changed);
                    if (entry.EnvelopeRegions.Count > EnvelopeRegionLimit) MergeEnvelopeRegions(entry);
                }
                entry.RefreshEnvelope = true;
            }
            entry.GrassBounds.Union(changed);
            entry.GrassPending = true;
            entry.SupportPending = true;
            return enqueued;
        }

        void OwnedBrickRange(in VoxelBounds changed, out Int3 minBrick, out Int3 maxBrick)
        {
            // Converts a voxel box, padded by 2 columns and 1 level, to brick coordinates, clamped
            // in X and Z to the owned brick range; Y is not clamped. With owned columns -32..31, a
            // change at X 30..31 gives bricks 1..2 before clamping and 1..1 after.
            Int3 brickMin = VoxelField.BrickCoord(new Int3(
                changed.Min.X - 2, changed.Min.Y - 1, changed.Min.Z - 2));
            Int3 brickMax = VoxelField.BrickCoord(new Int3(
                changed.Max.X + 2, changed.Max.Y + 1, changed.Max.Z + 2));
            ColumnRect owned = OwnedColumns;
            minBrick = new Int3(
                Mathf.Max(brickMin.X, owned.X0 >> 4),
                brickMin.Y,
                Mathf.Max(brickMin.Z, owned.Z0 >> 4));
            maxBrick = new Int3(
                Mathf.Min(brickMax.X, owned.X1 >> 4),
                brickMax.Y,
                Mathf.Min(brickMax.Z, owned.Z1 >> 4));
        }

        DeferredRemesh GetOrCreateDeferredRemesh()
        {
            // At most one entry per zone, found by a linear scan.
            foreach (DeferredRemesh entry in s_deferredRemeshes)
                if (entry.Zone == this) return entry;

            DeferredRemesh created = new DeferredRemesh {
                Zone = this,
                Bricks = new Queue<Int3>(),
                BrickSet = new HashSet<Int3>(),
                EnvelopeRegions = new Queue<VoxelBounds>()
            };
            created.EnvelopeRegion = new VoxelBounds();
            created.EnvelopeRow = 0;
            created.EnvelopeActive = false;
            created.RefreshEnvelope = false;
            created.GrassBounds = new VoxelBounds();
            created.GrassPending = false;
            s_deferredRemeshes.Add(created);
            return created;
        }

        void EnqueueMesh(Int3 coord)
        {
            // The set guard keeps each brick in the queue only once.
            if (_meshQueued.Add(coord)) _meshQueue.Enqueue(coord);
        }

        void EnqueuePendingRepair(in VoxelBounds changed)
        {
            // Pending counterpart of the deferred path: owned covering bricks join the mesh queue.
            Int3 minBrick, maxBrick;
            OwnedBrickRange(changed, out minBrick, out maxBrick);
            for (int bz = minBrick.Z; bz <= maxBrick.Z; bz++)
                for (int by = minBrick.Y; by <= maxBrick.Y; by++)
                    for (int bx = minBrick.X; bx <= maxBrick.X; bx++)
                        EnqueueMesh(new Int3(bx, by, bz));
        }

        internal static void RebaselineForLocationModifiers(
            IReadOnlyList<TerrainModifier> modifiers, string reason,
            bool waitForDestruction = false)
        {
            // Unskins zones whose field may no longer match a location's terrain modifiers. The
            // policy decides from whether the zone has canonical bricks and whether any enabled
            // modifier touches its heightmap. With waitForDestruction, barriers are placed first
            // so the touched zones cannot be skinned again too early.
            if (modifiers == null || modifiers.Count == 0) return;
            if (waitForDestruction) AddPoiDepartureBarriers(modifiers);

            s_outOfRangeScratch.Clear();
            foreach (VoxelZone zone in s_zones.Values)
            {
                if (zone == null || (!zone._isActive && !zone._pending)) continue;

                bool touched = false;
                if (zone._canonicalBricks.Count > 0 && zone._hmap != null)
                {
                    foreach (TerrainModifier modifier in modifiers)
                        if (AffectsHeightmaps(modifier) && zone._hmap.TerrainVSModifier(modifier))
                        {
                            touched = true;
                            break;
                        }
                }
                if (PoiLifecyclePolicy.ShouldRebaselineForLocationChange(
                        zone._canonicalBricks.Count > 0, touched))
                    s_outOfRangeScratch.Add(zone);
            }

            // Unskinning happens after the enumeration because it removes the zone from s_zones.
            foreach (VoxelZone zone in s_outOfRangeScratch)
            {
                Plugin.Log.LogInfo(string.Format(
                    "voxel skin released on zone at {0} {1}", zone.transform.position, reason));
                zone.Unskin();
            }
            s_outOfRangeScratch.Clear();
        }

        static bool AffectsHeightmaps(TerrainModifier modifier)
        {
            // Counts modifiers that are enabled now or were enabled earlier.
            return modifier != null && (modifier.m_wasEnabled || modifier.enabled);
        }

        static void AddPoiDepartureBarriers(IReadOnlyList<TerrainModifier> modifiers)
        {
            foreach (TerrainModifier modifier in modifiers)
            {
                if (!AffectsHeightmaps(modifier)) continue;
                Vector3 center = modifier.transform.position;
                // The radius is padded by TerrainModifierZoneMargin, and every zone touched by the
                // padded square gets a barrier.
                float radius = modifier.GetRadius() + TerrainModifierZoneMargin;
                Vector2i min = new Vector2i(
                    MinTouchedZone(center.x - radius), MinTouchedZone(center.z - radius));
                Vector2i max = ZoneSystem.GetZone(new Vector3(center.x + radius, 0f, center.z + radius))
                    .ToVector2i();
                for (int zoneZ = min.y; zoneZ <= max.y; zoneZ++)
                    for (int zoneX = min.x; zoneX <= max.x; zoneX++)
                        AddPoiDepartureBarrier(new Vector2i(zoneX, zoneZ), modifier);
            }
        }

        const float TerrainModifierZoneMargin = 4f;
        const float ZoneHalfExtent = ZoneSystem.c_ZoneHalfSize;

        static int MinTouchedZone(float low)
        {
            // Lowest zone index whose extent reaches low. For example, with a zone size of 64 and
            // half size 32, low -40 gives ceil(-72 / 64) = -1 and low 10 gives ceil(-22 / 64) = 0.
            return Mathf.CeilToInt((low - ZoneHalfExtent) / ZoneSystem.c_ZoneSize);
        }

        static void AddPoiDepartureBarrier(Vector2i zoneKey, TerrainModifier modifier)
        {
            PoiDepartureBarrier barrier;
            // Creates the barrier on first use; the set ignores a modifier that is added twice.
            if (!s_poiDepartureBarriers.TryGetValue(zoneKey, out barrier))
            {
                barrier = new PoiDepartureBarrier();
                s_poiDepartureBarriers.Add(zoneKey, barrier);
            }
            barrier.Modifiers.Add(modifier);
        }

        void FinishRemoteApply(in VoxelBounds changed)
        {
            // Republishes a changed region of an active zone: deferred bricks with an envelope
            // region, an immediate envelope refresh and apply, navmesh tiles, and then neighbours.
            if (!changed.Any) return;
            HitchMonitor.RecordDeferredEnqueue(HitchMonitor.EnqueueOrigin.Authority,
                EnqueueDeferredRemesh(changed, true));
            RefreshEnvelopeOverrides(changed.Min.X, changed.Max.X, changed.Min.Z, changed.Max.Z);
            ApplyEnvelopeOverrides();
            PokeNavmesh(changed);
            PokeNeighbors(changed, true);
        }

        bool PendingVanillaViewChanged()
        {
            // Reports a change when the heights are missing or differ in count, or when any value
            // differs from the last seen one by exact comparison.
            List<float> currentHeights = _hmap != null ? _hmap.m_heights : null;
            if (currentHeights == null || _lastHeights == null || currentHeights.Count != _lastHeights.Length)
                return true;

            for (int i = 0; i < currentHeights.Count; i++)
                if (currentHeights[i] != _lastHeights[i]) return true;
            return false;
        }

        /// <summary>
        /// Terrain OP landed on this zone. Footprint-scoped change detection (only cells where the
        /// vanilla Y array actually moved): pending zones record the dirty flag and their first Complete
        /// publishes; active zones mesh the change and poke their neighbours.
        /// </summary>
        internal void OnHeightsRegenerated()
        {
            // Inactive zones return here unless they are pending under the customized pipeline;
            // other pending zones only record the dirty flag.
            if (!_isActive)
            {
                if (!_pending || !VoxelBaselinePipeline.IsCustomized)
                {
                    if (_pending && PendingVanillaViewChanged()) _pendingVanillaDirty = true;
                    return;
                }
                // A pending zone with a customized baseline still rebuilds its provisional field.
            }

            long regenStarted = HitchMonitor.Now;
            int width = _hmap.m_width;
            List<float> heights = _hmap.m_heights;
            // With an authority snapshot, the stock heights are overwritten by the authority
            // baseline and no voxel work happens. A size mismatch instead refuses the application
            // through the client.
            if (_authoritySnapshot != null)
            {
                AuthorityBaselineDocument replacement = _authoritySnapshot.Baseline;
                if (replacement.Width != width || replacement.Scale != _hmap.m_scale ||
                    replacement.Heights.Count != heights.Count)
                {
                    Plugin.Log.LogError("installed authority baseline no longer matches zone " +
                        string.Format("({0},{1}) geometry", _zoneKey.x, _zoneKey.y));
                    _authorityClient?.RejectApplication(ToAuthorityZoneKey(_zoneKey), _authoritySubscriptionId);
                    HitchMonitor.Add(HitchMonitor.Phase.Regen, regenStarted);
                    return;
                }

                for (int index = 0; index < replacement.Heights.Count; index++)
                {
                    float height = replacement.Heights[index];
                    _lastHeights[index] = height;
                    heights[index] = height;
                }
                ApplyEnvelopeOverrides();
                // A pending zone also drops its cached fallback and dirties neighbours over the
                // union of both scan ranges.
                if (_pending && !_isActive)
                {
                    VoxelBaselineBuildResult removed = RemoveFallbackField(_zoneKey);
                    DirtyBoundaryConsumers(_zoneKey, Math.Min(_yScanLo, removed?.ScanLo ?? int.MaxValue),
                        Math.Max(_yScanHi, removed?.ScanHi ?? int.MinValue), true);
                }
                HitchMonitor.Add(HitchMonitor.Phase.Regen, regenStarted);
                return;
            }

            // Diff against the last height snapshot: only changed cells remesh, so unrelated OPs
            // (raises, pavings) nearby cost one bounded poke instead of a full-zone rebuild.
            int minGX = int.MaxValue, maxGX = int.MinValue, minGZ = int.MaxValue, maxGZ = int.MinValue;
            float changedMin = float.MaxValue, changedMax = float.MinValue;
            List<int> changedIndexes = _changedHeightIndices;
            List<float> changedOldHeights = _changedOldHeights;
            changedIndexes?.Clear();
            changedOldHeights?.Clear();
            int stride = width + 1;
            for (int gz = 0; gz <= width; gz++)
            {
                for (int gx = 0; gx <= width; gx++)
                {
                    int index = gz * stride + gx;
                    float oldHeight = _lastHeights[index];
                    float newHeight = heights[index];
                    // Exact float comparison; only moved corners are recorded, each with its old
                    // height.
                    if (oldHeight == newHeight) continue;

                    if (changedIndexes == null)
                    {
                        changedIndexes = _changedHeightIndices = new List<int>();
                        changedOldHeights = _changedOldHeights = new List<float>();
                    }
                    changedIndexes.Add(index);
                    changedOldHeights.Add(oldHeight);
                    if (gx < minGX) minGX = gx;
                    if (gx > maxGX) maxGX = gx;
                    if (gz < minGZ) minGZ = gz;
                    if (gz > maxGZ) maxGZ = gz;
                    changedMin = Mathf.Min(changedMin, Mathf.Min(oldHeight, newHeight));
                    changedMax = Mathf.Max(changedMax, Mathf.Max(oldHeight, newHeight));
                }
            }
            if (changedIndexes != null && changedIndexes.Count > 0)
            {
                // The diff snapshot is updated before the grid is built from it.
                foreach (int index in changedIndexes) _lastHeights[index] = heights[index];
                HeightGrid grid = new HeightGrid(width, _hmap.m_scale, _lastHeights);
                // The customized pipeline rebuilds the whole provisional field instead of working
                // per column.
                if (VoxelBaselinePipeline.IsCustomized)
                {
                    RebuildCustomizedProvisional(grid, changedIndexes, stride);
                    ApplyEnvelopeOverrides();
                    HitchMonitor.Add(HitchMonitor.Phase.Regen, regenStarted);
                    return;
                }
                // Scan span of all changed corners with 2 voxels of margin; it can lower the floor
                // and raise _yScanHi.
                int scanLo = Mathf.FloorToInt(changedMin) - 2;
                int scanHi = Mathf.CeilToInt(changedMax) + 2;
                SolidFloorRule floor = _field.Floor;
                // A dig below the current floor lowers the floor rule, then backfills levels from
                // scanLo to floor.Y − 1 through BackfillUnstoredColumns over the whole zone.
                if (scanLo < floor.Y)
                {
                    _field.SetFloor(new SolidFloorRule(scanLo, floor.X0, floor.X1, floor.Z0, floor.Z1));
                    _yScanLo = Mathf.Min(_yScanLo, scanLo);
                    HeightFieldVoxelizer.BackfillUnstoredColumns(_field, grid, _originX, _originZ,
                        0, width - 1, 0, width - 1, scanLo, floor.Y - 1);
                }
                // Tar footprints are gathered once for the rectangle of changed corners.
                TarPolicy.CollectProtectedColumns(new ColumnRect(_originX + minGX, _originX + maxGX,
                    _originZ + minGZ, _originZ + maxGZ), _hmap.m_scale, s_tarHeightsScratch);
                s_compactBrickScratch.Clear();
                for (int i = 0; i < changedIndexes.Count; i++)
                {
                    int index = changedIndexes[i];
                    int gx = index % stride;
                    int gz = index / stride;
                    // Corners on the +X and +Z edge line lie in the neighbouring zone's columns,
                    // so they are skipped here.
                    if (gx >= width || gz >= width) continue;
                    float old = changedOldHeights[i];
                    float now = _lastHeights[index];
                    // Column span from the old and new heights with 2 voxels of margin: a change
                    // from 5.5 to 3.2 gives Y 1..8.
                    int columnYLo = Mathf.FloorToInt(Mathf.Min(old, now)) - 2;
                    int columnYHi = Mathf.CeilToInt(Mathf.Max(old, now)) + 2;
                    // Every brick in that column span is remembered for compaction.
                    Int3 firstOwned = VoxelField.BrickCoord(new Int3(
                        _originX + gx, columnYLo, _originZ + gz));
                    int lastY = VoxelField.BrickCoord(new Int3(
                        _originX + gx, columnYHi, _originZ + gz)).Y;
                    for (int brickY = firstOwned.Y; brickY <= lastY; brickY++)
                        s_compactBrickScratch.Add(new Int3(firstOwned.X, brickY, firstOwned.Z));
                    // Revoxelizes only this one column, over its span.
                    HeightFieldVoxelizer.VoxelizeColumns(
                        _field, grid, _originX, _originZ, gx, gx, gz, gz, columnYLo, columnYHi);
                    VoxelBounds columnBounds = new VoxelBounds();
                    columnBounds.Include(new Int3(_originX + gx, columnYLo, _originZ + gz));
                    columnBounds.Include(new Int3(_originX + gx, columnYHi, _originZ + gz));
                    // Tar protection is reapplied after every height edit; its bricks join the
                    // compaction set.
                    VoxelBounds collapsed = CollapseProtectedColumn(_originX + gx, _originZ + gz,
                        s_tarHeightsScratch, Mathf.Min(_yScanLo, columnYLo),
                        Mathf.Max(_yScanHi, columnYHi + 2));
                    // Collapsed voxels widen the column's bounds and add their bricks to the
                    // compaction set.
                    if (collapsed.Any)
                    {
                        columnBounds.Union(collapsed);
                        Int3 firstTopBrick = VoxelField.BrickCoord(new Int3(
                            _originX + gx, collapsed.Min.Y, _originZ + gz));
                        int lastTopY = VoxelField.BrickCoord(new Int3(
                            _originX + gx, collapsed.Max.Y, _originZ + gz)).Y;
                        for (int brickY = firstTopBrick.Y; brickY <= lastTopY; brickY++)
                            s_compactBrickScratch.Add(new Int3(firstTopBrick.X, brickY, firstTopBrick.Z));
                    }
                    // No envelope region is queued here (false); the per-column refresh below
                    // covers the envelopes.
                    HitchMonitor.RecordDeferredEnqueue(HitchMonitor.EnqueueOrigin.Heights,
                        EnqueueDeferredRemesh(columnBounds, false));
                    // Neighbouring zones whose mesh reach covers this column remesh too.
                    PokeNeighbors(columnBounds, true);
                }
                // Compacts only the touched bricks, once for all columns.
                _field.Compact(s_compactBrickScratch);
                // The scan top rises to scanHi + 2, which is 4 above the ceiling of the highest
                // changed height.
                if (scanHi + 2 > _yScanHi) _yScanHi = scanHi + 2;

                // Envelopes are refreshed after every column is revoxelized and compacted, one
                // column at a time.
                for (int i = 0; i < changedIndexes.Count; i++)
                {
                    int index = changedIndexes[i];
                    int gx = index % stride;
                    int gz = index / stride;
                    if (gx >= width || gz >= width) continue;
                    RefreshEnvelopeOverrides(_originX + gx, _originX + gx, _originZ + gz, _originZ + gz);
                }
            }
            // Runs even when nothing changed, republishing existing overrides over the freshly
            // regenerated stock heights.
            ApplyEnvelopeOverrides();
            HitchMonitor.Add(HitchMonitor.Phase.Regen, regenStarted);
        }

        /// <summary>
        /// Rebuilds the provisional field through the customized baseline pipeline, refreshes the
        /// envelope over the changed region and the changed columns, and republishes the change.
        /// </summary>
        void RebuildCustomizedProvisional(HeightGrid grid, IReadOnlyList<int> changedIndices, int stride)
        {
            // Same floor rule as Activate, taken from the base heights and the new grid. The whole
            // field is rebuilt and then diffed against the current one.
            float minimumBase = float.MaxValue;
            foreach (float height in _baseHeights) minimumBase = Mathf.Min(minimumBase, height);
            int floorY = Mathf.FloorToInt(Mathf.Min(minimumBase - 8f, grid.Min)) - 2;
            SolidFloorRule floor = new SolidFloorRule(floorY, _originX, _originX + _width - 1,
                _originZ, _originZ + _width - 1);
            VoxelBaselineBuildResult rebuilt = VoxelBaselinePipeline.Build(new VoxelBaselineContext(
                grid, floor, transform.position.x, transform.position.y, transform.position.z,
                floorY, HeightFieldVoxelizer.CeilY(grid),
                worldSeed: WorldGenerator.instance != null && WorldGenerator.instance.m_world != null
                    ? WorldGenerator.instance.m_world.m_seed : 0));
            VoxelBounds changed = CompareAuthorityFields(_field, rebuilt.Field);
            _field = rebuilt.Field;
            _sampler = new StitchedSource(this);
            _yScanLo = rebuilt.ScanLo;
            _yScanHi = rebuilt.ScanHi;
            // While pending, the fallback cache entry is dropped and neighbours are dirtied over
            // the new scan range.
            if (_pending && !_isActive)
            {
                RemoveFallbackField(_zoneKey);
                DirtyBoundaryConsumers(_zoneKey, rebuilt.ScanLo, rebuilt.ScanHi, true);
            }
            if (changed.Any)
                RefreshEnvelopeOverrides(changed.Min.X, changed.Max.X, changed.Min.Z, changed.Max.Z);
            foreach (int index in changedIndices)
            {
                int gx = index % stride;
                int gz = index / stride;
                if (gx >= _width || gz >= _width) continue;
                RefreshEnvelopeOverrides(_originX + gx, _originX + gx, _originZ + gz, _originZ + gz);
            }

            // Pending zones requeue all views; active zones republish the diff.
            if (_pending) ResetPendingViewsForField(changed);
            else FinishRemoteApply(changed);
        }

        void InvalidateGrass(in VoxelBounds changed)
        {
            // ClutterInvalidation turns the box into a circle in world units. If that fails, or no
            // clutter system exists, nothing is reset.
            ClutterInvalidation footprint;
            if (ClutterSystem.instance == null ||
                !ClutterInvalidation.TryCreate(changed, _hmap.m_scale, out footprint)) return;

            // Reset only the changed footprint, never the whole zone.
            ClutterSystem.instance.ResetGrass(
                new Vector3(footprint.CenterX, 0f, footprint.CenterZ), footprint.Radius);
        }

        void ResetGrassForZoneFootprint()
        {
            // Immediate reset over a circle of half the zone width, in world units, around the
            // zone centre.
            if (ClutterSystem.instance != null && _hmap != null)
                ClutterSystem.instance.ResetGrass(transform.position,
                    _hmap.m_width * _hmap.m_scale * 0.5f);
        }

        void EnqueueFootprintGrassReset()
        {
            // Queues the same footprint reset for later; a second request for the same zone
            // updates its entry instead of adding another.
            if (ClutterSystem.instance == null || _hmap == null) return;
            Vector3 center = transform.position;
            float radius = _hmap.m_width * _hmap.m_scale * 0.5f;
            foreach (DeferredGrass entry in s_deferredGrass)
            {
                if (entry.Zone != this) continue;
                entry.Center = center;
                entry.Radius = radius;
                return;
            }
            s_deferredGrass.Add(new DeferredGrass { Zone = this, Center = center, Radius = radius });
        }

        static void DrainDeferredGrassResets(long budgetStarted, float budgetMs)
        {
            // Handles at most one entry per call. A dead zone's entry is removed without a reset;
            // otherwise the reset runs only if budget remains.
            if (s_deferredGrass.Count == 0) return;
            if (s_deferredGrassCursor >= s_deferredGrass.Count) s_deferredGrassCursor = 0;
            DeferredGrass entry = s_deferredGrass[s_deferredGrassCursor];
            VoxelZone zone = entry.Zone;
            if (zone == null || !zone._isActive)
            {
                s_deferredGrass.RemoveAt(s_deferredGrassCursor);
                return;
            }
            if (ClutterSystem.instance == null || ElapsedMilliseconds(budgetStarted) >= budgetMs)
                return;

            long pokeStarted = HitchMonitor.Now;
            ClutterSystem.instance.ResetGrass(entry.Center, entry.Radius);
            HitchMonitor.Add(HitchMonitor.Phase.PokeGrass, pokeStarted);
            // Also counted in the total poke time.
            HitchMonitor.Add(HitchMonitor.Phase.Poke, pokeStarted);
            s_deferredGrass.RemoveAt(s_deferredGrassCursor);
        }

        void RefreshEnvelopeOverrides(int vx0, int vx1, int vz0, int vz1)
        {
            // For each grid corner in the clamped rectangle, asks SurfaceEnvelope.TryGetTop over
            // _yScanLo..ceiling and stores the top in world units. NaN is stored when no solid is
            // found or when the top is within EnvelopeEpsilon of the last seen height. Columns
            // clamp to 0..width, so the shared +X and +Z corner line is included.
            int width = _hmap.m_width;
            int stride = width + 1;
            float scale = _hmap.m_scale;
            int gx0 = Mathf.Max(0, vx0 - _originX);
            int gx1 = Mathf.Min(width, vx1 - _originX);
            int gz0 = Mathf.Max(0, vz0 - _originZ);
            int gz1 = Mathf.Min(width, vz1 - _originZ);
            for (int gz = gz0; gz <= gz1; gz++)
            {
                for (int gx = gx0; gx <= gx1; gx++)
                {
                    int index = gz * stride + gx;
                    int ceiling = EnvelopeScanCeiling(_originX + gx, _originZ + gz);
                    float top = 0f;
                    // A ceiling below the scan floor skips the search entirely.
                    bool hasSolid = ceiling >= _yScanLo &&
                        SurfaceEnvelope.TryGetTop(_sampler, _originX + gx, _originZ + gz,
                            _yScanLo, ceiling, out top);
                    float topHeight = top * scale;
                    _envelopeOverride[index] = hasSolid && Mathf.Abs(topHeight - _lastHeights[index]) > EnvelopeEpsilon
                        ? topHeight : float.NaN;
                }
            }
        }

        bool RefreshEnvelopeRow(DeferredRemesh entry)
        {
            // Empty regions are skipped so they cannot stall the queue.
            while (true)
            {
                // Refreshes one grid row of the current envelope region per call and returns true,
                // starting the next queued region when needed; it returns false once none remain.
                // Regions lying wholly outside the zone finish at once and the loop moves on.
                if (!entry.EnvelopeActive)
                {
                    if (entry.EnvelopeRegions.Count == 0) return false;
                    entry.EnvelopeRegion = entry.EnvelopeRegions.Dequeue();
                    // The row is relative to originZ, clamped at 0 for regions that start below
                    // the zone.
                    entry.EnvelopeRow = Mathf.Max(0, entry.EnvelopeRegion.Min.Z - _originZ);
                    entry.EnvelopeActive = true;
                }

                int width = _hmap.m_width;
                int gx0 = Mathf.Max(0, entry.EnvelopeRegion.Min.X - _originX);
                int gx1 = Mathf.Min(width, entry.EnvelopeRegion.Max.X - _originX);
                int lastGz = Mathf.Min(width, entry.EnvelopeRegion.Max.Z - _originZ);
                if (gx0 > gx1 || entry.EnvelopeRow > lastGz)
                {
                    entry.EnvelopeActive = false;
                    continue;
                }
                RefreshEnvelopeOverrides(_originX + gx0, _originX + gx1,
                    _originZ + entry.EnvelopeRow, _originZ + entry.EnvelopeRow);
                entry.EnvelopeRow++;
                if (entry.EnvelopeRow > lastGz) entry.EnvelopeActive = false;
                return true;
            }
        }

        bool EnvelopeRegionsCover(DeferredRemesh entry, in VoxelBounds changed)
        {
            // The active region covers a change only if its XZ fits and the refresh has not yet
            // passed the change's first row; a queued region covers by XZ alone.
            if (!changed.Any) return true;
            if (entry.EnvelopeActive && EnvelopeRegionContainsXz(entry.EnvelopeRegion, changed)
                && entry.EnvelopeRow <= changed.Min.Z - _originZ)
                return true;
            foreach (VoxelBounds region in entry.EnvelopeRegions)
                if (EnvelopeRegionContainsXz(region, changed)) return true;
            return false;
        }

        static bool EnvelopeRegionContainsXz(in VoxelBounds region, in VoxelBounds other)
        {
            return region.Any && other.Any &&
                other.Min.X >= region.Min.X && other.Max.X <= region.Max.X &&
                other.Min.Z >= region.Min.Z && other.Max.Z <= region.Max.Z;
        }

        static void MergeEnvelopeRegions(DeferredRemesh entry)
        {
            // Folds the active region and all queued ones into a single bounding region that
            // restarts from row 0, so the queue stays bounded while still covering every change.
            VoxelBounds merged = entry.EnvelopeActive ? entry.EnvelopeRegion : new VoxelBounds();
            while (entry.EnvelopeRegions.Count > 0)
            {
                merged.Union(entry.EnvelopeRegions.Dequeue());
            }
            entry.EnvelopeActive = false;
            entry.EnvelopeRow = 0;
            entry.EnvelopeRegions.Enqueue(merged);
        }

        /// <summary>
        /// Highest voxel worth scanning in a column for the envelope, clamped to the zone's scan
        /// range. Columns without an active owner use the sampler's fallback.
        /// </summary>
        int EnvelopeScanCeiling(int vx, int vz)
        {
            VoxelZone owner;
            if (OwnedColumns.Contains(vx, vz)) owner = this;
            else if (!s_zones.TryGetValue(ZoneKeyOfColumn(vx, vz), out owner) ||
                     owner == null || !owner._isActive)
                return _sampler.FallbackScanCeiling(vx, vz, _yScanLo, _yScanHi);

            // The owner's ceiling is clamped to this zone's scan top; a foreign owner is asked
            // with this zone's scan floor.
            int ceiling = owner._field.SolidScanCeiling(vx, vz, _yScanLo);
            return ceiling >= _yScanHi ? _yScanHi : ceiling;
        }

        /// <summary>
        /// Writes the envelope overrides into the vanilla heightmap's height array, which its mesh and
        /// height lookups sample from.
        /// </summary>
        void ApplyEnvelopeOverrides()
        {
            // With width 64 the four corners are indices 0, 64, 4160 and 4224.
            List<float> heights = _hmap.m_heights;
            int width = _hmap.m_width;
            int stride = width + 1;
            bool cornerTouched = false;
            for (int i = 0; i < _envelopeOverride.Length; i++)
            {
                float value = _envelopeOverride[i];
                if (float.IsNaN(value)) continue;
                heights[i] = value;
                cornerTouched |= i == 0 || i == width || i == width * stride || i == stride * stride - 1;
            }
            // Vanilla's cached m_cornerDepths drives the underwater visibility term, so corner
            // publications must refresh it. A zone with no corner override pays no cache rebuild.
            if (cornerTouched) _hmap.UpdateCornerDepths();
        }

        /// <summary>
        /// Marks every loaded navmesh tile whose square intersects the dirty XZ region (expanded by
        /// one voxel) for a rebuild.
        /// </summary>
        void PokeNavmesh(in VoxelBounds dirty)
        {
            // Each tile's centre ± half the tile size is tested against the dirty box widened by
            // one voxel. Matching tiles get the current time as their poke time, and whether the
            // tile being built was hit is recorded for diagnostics.
            Pathfinding pf = Pathfinding.instance;
            if (pf == null) return;

            float scale = _hmap.m_scale;
            float wx0 = (dirty.Min.X - 1) * scale;
            float wx1 = (dirty.Max.X + 1) * scale;
            float wz0 = (dirty.Min.Z - 1) * scale;
            float wz1 = (dirty.Max.Z + 1) * scale;
            float half = pf.m_tileSize * 0.5f;
            float now = Time.time;
            int poked = 0;
            bool buildInProgress = false;
            foreach (KeyValuePair<Vector3Int, Pathfinding.NavMeshTile> kv in pf.m_tiles)
            {
                Vector3 tp = pf.GetTilePos(kv.Key);
                if (wx1 < tp.x - half || wx0 > tp.x + half ||
                    wz1 < tp.z - half || wz0 > tp.z + half) continue;
                kv.Value.m_pokeTime = now;
                poked++;
                buildInProgress |= pf.m_buildTile == kv.Value;
            }
            NavDebug.RecordVoxelPoke(wx0, wx1, wz0, wz1, poked, buildInProgress);
        }

        int RebuildBricksCovering(Int3 voxelMin, Int3 voxelMax)
        {
            // Rebuilds every brick in the box, owned or not, and returns how many were visited.
            Int3 minBrick = VoxelField.BrickCoord(voxelMin);
            Int3 maxBrick = VoxelField.BrickCoord(voxelMax);
            int count = 0;
            for (int bz = minBrick.Z; bz <= maxBrick.Z; bz++)
                for (int by = minBrick.Y; by <= maxBrick.Y; by++)
                    for (int bx = minBrick.X; bx <= maxBrick.X; bx++)
                    {
                        RebuildBrick(new Int3(bx, by, bz));
                        count++;
                    }
            return count;
        }

        internal static List<SeamDebug.MeshSnapshot> CaptureSeamMeshes(Vector3 point, float radius)
        {
            // Diagnostic capture: for each brick view whose renderer bounds lie within radius of
            // point, the brick is regenerated, compared with the uploaded mesh, and recorded with
            // its queue state and raw samples.
            List<SeamDebug.MeshSnapshot> snapshots = new List<SeamDebug.MeshSnapshot>();
            float radiusSqr = radius * radius;
            foreach (KeyValuePair<Vector2i, VoxelZone> pair in s_zones)
            {
                VoxelZone zone = pair.Value;
                if (zone == null) continue;
                foreach (KeyValuePair<Int3, BrickView> brickPair in zone._bricks)
                {
                    BrickView view = brickPair.Value;
                    if (view == null || view.Mesh == null || view.Go == null) continue;
                    MeshRenderer renderer = view.Go.GetComponent<MeshRenderer>();
                    Bounds bounds = renderer != null ? renderer.bounds : view.Mesh.bounds;
                    if (bounds.SqrDistance(point) > radiusSqr) continue;

                    Int3 brick = brickPair.Key;
                    float[] samples;
                    Int3 sampleDims;
                    // GenerateBrickMesh returns a shared static buffer, so expected is read in
                    // full before the next brick overwrites it.
                    MeshData expected = zone.GenerateBrickMesh(brick, out samples, out sampleDims);
                    string encoded = EncodeSamples(samples);
                    Vector3 position = zone.transform.position;
                    float scale = zone._hmap.m_scale;
                    bool matches;
                    float positionDelta;
                    float normalDelta;
                    int triangleMismatches;
                    CompareFresh(view.Mesh, expected, out matches, out positionDelta, out normalDelta,
                        out triangleMismatches);
                    bool repairQueued = false;
                    // Linear scan of the deferred entries for this brick.
                    for (int i = 0; i < s_deferredRemeshes.Count && !repairQueued; i++)
                    {
                        DeferredRemesh entry = s_deferredRemeshes[i];
                        repairQueued = entry.Zone == zone && entry.BrickSet.Contains(brick);
                    }

                    snapshots.Add(new SeamDebug.MeshSnapshot {
                        Name = string.Format("zone({0},{1})/brick({2},{3},{4})", pair.Key.x, pair.Key.y,
                            brick.X, brick.Y, brick.Z),
                        ZoneKey = pair.Key,
                        BrickCoord = brick,
                        ZonePosition = position,
                        Scale = scale,
                        ZoneWidth = zone._width,
                        Mesh = view.Mesh,
                        Renderer = renderer,
                        SourceRenderer = zone._hmap != null ? zone._hmap.m_meshRenderer : null,
                        Collider = view.Collider,
                        Pending = zone._pending,
                        ReadyToComplete = zone._readyToComplete,
                        PendingQueueCount = zone._meshQueue.Count,
                        BrickQueued = zone._meshQueued.Contains(brick),
                        DeferredRepairQueued = repairQueued,
                        ExpectedVertexCount = expected.Vertices.Count,
                        ExpectedTriangleIndexCount = expected.Triangles.Count,
                        FreshMatches = matches,
                        MaxPositionDelta = positionDelta,
                        MaxNormalDelta = normalDelta,
                        TriangleMismatches = triangleMismatches,
                        SampleOrigin = new Int3((brick.X << 4) - 1, (brick.Y << 4) - 1, (brick.Z << 4) - 1),
                        SampleDims = sampleDims,
                        SamplesBase64 = encoded
                    });
                }
            }
            return snapshots;
        }

        static string EncodeSamples(float[] samples)
        {
            // One byte per sample after Density.FromSdf, encoded as base64.
            byte[] bytes = new byte[samples.Length];
            for (int i = 0; i < samples.Length; i++) bytes[i] = (byte)Density.FromSdf(samples[i]);
            return Convert.ToBase64String(bytes);
        }

        static void CompareFresh(Mesh mesh, MeshData expected, out bool matches,
            out float maxPositionDelta, out float maxNormalDelta, out int triangleMismatches)
        {
            // Vertices and normals are compared by index and must be exactly equal. Triangles are
            // compared as a multiset of ordered index triples, so a reordered list still matches
            // but a rotated triangle does not. Mismatches are reported in indices, 3 per unmatched
            // triangle.
            Vector3[] vertices = mesh.vertices;
            Vector3[] normals = mesh.normals;
            int[] triangles = mesh.triangles;
            maxPositionDelta = 0f;
            maxNormalDelta = 0f;
            triangleMismatches = 0;
            matches = vertices.Length == expected.Vertices.Count &&
                normals.Length == expected.Normals.Count && triangles.Length == expected.Triangles.Count;
            int vertexCount = Mathf.Min(vertices.Length, expected.Vertices.Count);
            for (int i = 0; i < vertexCount; i++)
            {
                Float3 p = expected.Vertices[i];
                Float3 n = expected.Normals[i];
                float p0 = Vector3.Distance(vertices[i], new Vector3(p.X, p.Y, p.Z));
                float n0 = Vector3.Distance(normals[i], new Vector3(n.X, n.Y, n.Z));
                maxPositionDelta = Mathf.Max(maxPositionDelta, p0);
                maxNormalDelta = Mathf.Max(maxNormalDelta, n0);
                matches &= p0 == 0f && n0 == 0f;
            }

            Dictionary<TriangleKey, int> expectedCounts = new Dictionary<TriangleKey, int>();
            for (int i = 0; i + 2 < expected.Triangles.Count; i += 3)
            {
                TriangleKey key = new TriangleKey(
                    expected.Triangles[i], expected.Triangles[i + 1], expected.Triangles[i + 2]);
                int count;
                expectedCounts.TryGetValue(key, out count);
                expectedCounts[key] = count + 1;
            }
            int unmatched = 0;
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                TriangleKey key = new TriangleKey(triangles[i], triangles[i + 1], triangles[i + 2]);
                int count;
                // The post-decrement tests the count before using one up: a triple expected twice
                // but present three times leaves the third unmatched.
                if (!expectedCounts.TryGetValue(key, out count) || (count--) == 0) unmatched++;
                else expectedCounts[key] = count;
            }
            // Expected triples that were never found also count as unmatched.
            foreach (int leftover in expectedCounts.Values) unmatched += leftover;
            triangleMismatches = unmatched * 3;
            matches &= triangleMismatches == 0;
        }

        /// <summary>
        /// Ordered triple key: (0,1,2) and (1,2,0) are different keys.
        /// </summary>
        readonly struct TriangleKey : IEquatable<TriangleKey>
        {
            internal TriangleKey(int a, int b, int c) { A = a; B = b; C = c; }

            int A { get; }
            int B { get; }
            int C { get; }

            public bool Equals(TriangleKey other)
            {
                return A == other.A && B == other.B && C == other.C;
            }

            public override bool Equals(object obj)
            {
                return obj is TriangleKey && Equals((TriangleKey)obj);
            }

            public override int GetHashCode()
            {
                // Order-sensitive hash that folds the three indices together with the multiplier
                // 397.
                return (A * 397 ^ B) * 397 ^ C;
            }
        }

        /// <summary>
        /// Modifiers whose destruction a zone waits for before it may be skinned again.
        /// </summary>
        sealed class PoiDepartureBarrier
        {
            public readonly HashSet<TerrainModifier> Modifiers = new HashSet<TerrainModifier>();
        }

        BrickView RebuildBrick(Int3 coord)
        {
            // A foreign brick loses any view. A mesh with rejected triangles is sanitized and
            // logged, an empty mesh removes the view, and otherwise the view is created when
            // missing and the mesh is uploaded.
            if (!OwnsBrick(coord))
            {
                BrickView foreign;
                if (_bricks.TryGetValue(coord, out foreign))
                {
                    DestroyView(foreign);
                    _bricks.Remove(coord);
                }
                return null;
            }

            long meshGenerationStarted = HitchMonitor.Now;
            float[] samples;
            Int3 sampleDims;
            MeshData mesh = GenerateBrickMesh(coord, out samples, out sampleDims);
            long validationStarted = HitchMonitor.Now;
            int rejectedTriangles = MeshTrianglePolicy.CountRejectedTriangles(mesh);
            HitchMonitor.Add(HitchMonitor.Phase.BrickValidate, validationStarted);
            if (rejectedTriangles > 0)
            {
                // The visible mesh must converge even if a remote byte stream or an unauthorized
                // external write supplies an invalid voxel. The authority snapshot remains the source.
                MeshTrianglePolicy.Sanitize(mesh, s_meshSanitizeScratch, s_sanitizedMeshData);
                Plugin.Log.LogError("generated mesh invariant failed at zone " +
                    string.Format("{0}, brick {1}: removed {2} of ", transform.position, coord,
                        rejectedTriangles) +
                    string.Format("{0} triangle(s)", mesh.Triangles.Count / 3));
                mesh = s_sanitizedMeshData;
            }
            HitchMonitor.Add(HitchMonitor.Phase.BrickGen, meshGenerationStarted);

            bool hasView = _bricks.TryGetValue(coord, out BrickView view);
            if (mesh.Triangles.Count == 0)
            {
                if (hasView) { DestroyView(view); _bricks.Remove(coord); }
                return null;
            }

            long publishStarted = HitchMonitor.Now;
            if (!hasView) { view = CreateView(coord); _bricks[coord] = view; }
            UploadMesh(mesh, view.Mesh);
            // Clearing the collider's mesh before assigning the same Mesh object makes it take up
            // the new geometry.
            view.Collider.sharedMesh = null;
            view.Collider.sharedMesh = view.Mesh;
            HitchMonitor.Add(HitchMonitor.Phase.BrickPublish, publishStarted);
            return view;
        }

        MeshData GenerateBrickMesh(Int3 coord, out float[] samples, out Int3 sampleDims)
        {
            // Samples the brick starting one voxel below its minimum and meshes it. Bricks on the
            // zone's +X or +Z edge use the larger positive buffer and extend quads to 17 on those
            // axes. Edge bricks are then clipped to the zone square in zone-local units.
            int minX = coord.X << 4;
            int minZ = coord.Z << 4;
            bool zoneMinX = minX == _originX;
            // With origin -32 and width 64, brick X 1 (columns 16..31) is the +X edge, since 16 +
            // 16 = 32.
            bool zoneMaxX = minX + 16 == _originX + _width;
            bool zoneMinZ = minZ == _originZ;
            bool zoneMaxZ = minZ + 16 == _originZ + _width;
            bool touchesZone = zoneMinX || zoneMaxX || zoneMinZ || zoneMaxZ;
            bool upperPositiveQuad = zoneMaxX || zoneMaxZ;
            float scale = _hmap.m_scale;
            Vector3 zonePosition = transform.position;
            // Vertex positions are relative to the zone object's position.
            Float3 sampleOrigin = new Float3((minX - 1) * scale - zonePosition.x,
                ((coord.Y << 4) - 1) * scale - zonePosition.y, (minZ - 1) * scale - zonePosition.z);

            long phaseStarted = HitchMonitor.Now;
            if (upperPositiveQuad)
            {
                samples = s_positiveSamples;
                sampleDims = BrickSampler.PositiveDims;
                _sampler.FillBrick(coord, samples, true);
                HitchMonitor.Add(HitchMonitor.Phase.BrickSample, phaseStarted);
                phaseStarted = HitchMonitor.Now;
                Int3 quadMax = new Int3(zoneMaxX ? 17 : 16, 16, zoneMaxZ ? 17 : 16);
                SurfaceNets.Generate(samples, sampleDims, sampleOrigin, scale,
                    BrickSampler.QuadMin, quadMax, s_meshScratch, s_meshData);
            }
            else
            {
                samples = s_samples;
                sampleDims = BrickSampler.Dims;
                _sampler.FillBrick(coord, samples, false);
                HitchMonitor.Add(HitchMonitor.Phase.BrickSample, phaseStarted);
                phaseStarted = HitchMonitor.Now;
                SurfaceNets.Generate(samples, sampleDims, sampleOrigin, scale,
                    BrickSampler.QuadMin, BrickSampler.QuadMax, s_meshScratch, s_meshData);
            }
            HitchMonitor.Add(HitchMonitor.Phase.BrickNets, phaseStarted);
            if (!touchesZone) return s_meshData;

            // Bricks on the zone edge are clipped to the zone's square so neighbouring zones never overlap.
            long clipStarted = HitchMonitor.Now;
            // The zone square is ± half its world width around the zone origin.
            float halfExtent = _hmap.m_width * scale * 0.5f;
            MeshRectClipper.Clip(s_meshData, -halfExtent, halfExtent, -halfExtent, halfExtent,
                s_clipScratch, s_clippedMeshData);
            HitchMonitor.Add(HitchMonitor.Phase.BrickClip, clipStarted);
            return s_clippedMeshData;
        }

        internal void SyncTerrainRenderSettings()
        {
            // Copies the heightmap renderer's property block and shadow settings onto every brick
            // renderer.
            if (_hmap == null || _hmap.m_meshRenderer == null) return;
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            _hmap.m_meshRenderer.GetPropertyBlock(block);
            foreach (BrickView view in _bricks.Values)
            {
                MeshRenderer renderer;
                if (view.Go == null || !view.Go.TryGetComponent(out renderer)) continue;
                renderer.SetPropertyBlock(block);
                renderer.shadowCastingMode = _hmap.m_meshRenderer.shadowCastingMode;
                renderer.receiveShadows = _hmap.m_meshRenderer.receiveShadows;
            }
        }

        BrickView CreateView(Int3 coord)
        {
            // The child object carries the renderer, while the MeshCollider goes on the zone's own
            // object, so a terrain raycast hits an object that has a Heightmap.
            GameObject go = new GameObject(string.Format("voxel_brick({0},{1},{2})", coord.X, coord.Y, coord.Z));
            // Hidden until the zone completes so a partially built field never shows.
            go.SetActive(!_pending);
            go.transform.SetParent(transform, false);
            go.layer = gameObject.layer;
            go.AddComponent<MeshFilter>();
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _hmap.m_materialInstance;
            renderer.shadowCastingMode = _hmap.m_meshRenderer.shadowCastingMode;
            renderer.receiveShadows = _hmap.m_meshRenderer.receiveShadows;
            // Copy the heightmap's property block so the bricks shade like the terrain.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            _hmap.m_meshRenderer.GetPropertyBlock(block);
            renderer.SetPropertyBlock(block);
            // Register the brick in the voxel terrain render group.
            go.AddComponent<VoxelRenderGroupSubscriber>().Group = RenderGroup.VoxelTerrain;

            BrickView view = new BrickView {
                Go = go,
                Mesh = new Mesh { name = string.Format("voxel_brick {0}", coord) },
                Collider = gameObject.AddComponent<MeshCollider>()
            };
            go.GetComponent<MeshFilter>().sharedMesh = view.Mesh;
            return view;
        }

        void UploadMesh(MeshData data, Mesh mesh)
        {
            // UVs are vertex X and Z normalized against the zone's world size, and the biome
            // colour is sampled at the smoothstepped UV. Tangents are filled from the normals by
            // MeshTangents.FillPlanar.
            float worldSize = _hmap.m_width * _hmap.m_scale;
            s_vertices.Clear();
            s_normals.Clear();
            s_triangles.Clear();
            s_colors.Clear();
            s_uvs.Clear();
            for (int i = 0; i < data.Vertices.Count; i++)
            {
                Float3 v = data.Vertices[i];
                Float3 n = data.Normals[i];
                s_vertices.Add(new Vector3(v.X, v.Y, v.Z));
                s_normals.Add(new Vector3(n.X, n.Y, n.Z));
                float u = TerrainUv.Normalize(v.X, worldSize);
                float w = TerrainUv.Normalize(v.Z, worldSize);
                s_uvs.Add(new Vector2(u, w));
                // The vertex colour carries vanilla's biome blend.
                s_colors.Add(_hmap.GetBiomeColor(DUtils.SmoothStep(0f, 1f, u), DUtils.SmoothStep(0f, 1f, w)));
            }
            for (int i = 0; i < data.Triangles.Count; i++) s_triangles.Add(data.Triangles[i]);
            mesh.Clear();
            mesh.SetVertices(s_vertices);
            mesh.SetNormals(s_normals);
            mesh.SetColors(s_colors);
            mesh.SetUVs(0, s_uvs);
            mesh.SetTriangles(s_triangles, 0);
            MeshTangents.FillPlanar(s_normals, s_tangents);
            mesh.SetTangents(s_tangents);
        }

        void DestroyView(BrickView view)
        {
            // Destroys the collider, the object and the mesh; a Mesh is an asset that is not
            // destroyed with its GameObject, so it needs its own Destroy.
            if (view.Collider != null) Destroy(view.Collider);
            if (view.Go != null) Destroy(view.Go);
            if (view.Mesh != null) Destroy(view.Mesh);
        }

        void OnDestroy()
        {
            // Runs on any destruction, including DestroyImmediate from Unskin. Only meshes are
            // destroyed here; when the whole object goes, its child bricks and colliders go with
            // it. Neighbours are poked only if this instance was still registered and a ZNetScene
            // exists.
            VoxelZone registered;
            if (_authoritySnapshot != null && s_zones.TryGetValue(_zoneKey, out registered) &&
                registered == this)
                CacheAuthorityApron();
            ReleaseAuthoritySubscription();
            foreach (BrickView view in _bricks.Values)
                if (view.Mesh != null) Destroy(view.Mesh);
            _bricks.Clear();
            if (Deregister() && ZNetScene.instance != null)
                PokeTransitionNeighbors(true, true);
        }

        /// <summary>
        /// Per-brick child object, its mesh, and the collider placed on the zone's own object.
        /// </summary>
        sealed class BrickView
        {
            public GameObject Go;
            public Mesh Mesh;
            public MeshCollider Collider;
        }

        /// <summary>
        /// One per zone: queued bricks with a set for deduplication, queued envelope regions plus
        /// the one in progress and its next row, and flags for envelope apply, support and grass.
        /// </summary>
        sealed class DeferredRemesh
        {
            public VoxelZone Zone;
            public Queue<Int3> Bricks;
            public HashSet<Int3> BrickSet;
            public Queue<VoxelBounds> EnvelopeRegions;
            public VoxelBounds EnvelopeRegion;
            public int EnvelopeRow;
            public bool EnvelopeActive;
            public bool RefreshEnvelope;
            public bool SupportPending;
            public VoxelBounds GrassBounds;
            public bool GrassPending;
        }

        /// <summary>
        /// Deferred footprint grass reset for one zone.
        /// </summary>
        sealed class DeferredGrass
        {
            public VoxelZone Zone;
            public Vector3 Center;
            public float Radius;
        }

        /// <summary>
        /// Voxel source for brick meshing. Owned columns read this zone's field; foreign columns read
        /// their active owner, else the loaded heightmap, a cached authority apron, the customized
        /// fallback field or worldgen heights.
        /// </summary>
        sealed class StitchedSource : IVoxelSource
        {
            readonly VoxelZone _owner;
            Heightmap _lastFallback;
            Vector2i _lastFallbackKey;
            bool _samplingBrick;

            public StitchedSource(VoxelZone owner) { _owner = owner; }

            public void FillBrick(Int3 coord, float[] samples, bool positive)
            {
                // The memo flag brackets the fill, and the finally block clears the memos even if
                // sampling throws, so they never carry over to the next brick.
                try
                {
                    _samplingBrick = true;
                    if (positive) BrickSampler.FillPositive(_owner._field, this, coord, samples);
                    else BrickSampler.Fill(_owner._field, this, coord, samples);
                }
                finally
                {
                    _samplingBrick = false;
                    _sampledHeightmaps.Clear();
                    _sampledStockHeights.Clear();
                    _sampledWorldHeights.Clear();
                }
            }

            public sbyte Get(Int3 voxel)
            {
                // Owned columns read this zone's field even while pending; foreign columns read an
                // active neighbour, and only then the fallback chain.
                ColumnRect owned = _owner.OwnedColumns;
                if (owned.Contains(voxel.X, voxel.Z)) return _owner._field.Get(voxel);

                Vector2i neighbourKey = ZoneKeyOfColumn(voxel.X, voxel.Z);
                VoxelZone neighbour;
                if (s_zones.TryGetValue(neighbourKey, out neighbour) && neighbour._isActive)
                    return neighbour._field.Get(voxel);
                return FallbackDensity(voxel);
            }

            sbyte FallbackDensity(Int3 voxel)
            {
                // Fallback order: a loaded heightmap gives a height column (stock) or the cached
                // customized field; without one, an apron, then the customized field, then
                // worldgen heights. With no generator at all it returns 127, the sbyte maximum.
                float scale = s_scale;
                Vector2i key = ZoneKeyOfColumn(voxel.X, voxel.Z);
                Heightmap hmap = ResolveHeightmap(key);
                if (hmap != null)
                {
                    if (!VoxelBaselinePipeline.IsCustomized)
                    {
                        // A null stock height falls through to the worldgen height.
                        float? floor = StockHeight(hmap, voxel.X, voxel.Z, scale);
                        if (floor.HasValue)
                            return HeightFieldVoxelizer.ColumnDensity(floor.Value / scale, voxel.Y);
                    }

                    if (VoxelBaselinePipeline.IsCustomized)
                        return CustomizedFallback(key, hmap, scale).Field.Get(voxel);
                }

                VoxelBoundaryApron apron;
                sbyte apronDensity;
                if (hmap == null && s_authorityAprons.TryGetValue(key, out apron) &&
                    apron.TryGet(voxel, out apronDensity))
                    return apronDensity;

                if (VoxelBaselinePipeline.IsCustomized)
                    return CustomizedFallback(key, null, scale).Field.Get(voxel);

                float? unloaded = WorldHeight(voxel.X, voxel.Z, scale);
                if (!unloaded.HasValue) return 127;
                return HeightFieldVoxelizer.ColumnDensity(unloaded.Value / scale, voxel.Y);
            }

            /// <summary>
            /// Stock heightmap height of a column; memoized while a brick is being sampled.
            /// </summary>
            float? StockHeight(Heightmap hmap, int vx, int vz, float scale)
            {
                // Memo keyed by column; null results are memoized as well.
                Vector2i key = new Vector2i(vx, vz);
                float? cached;
                if (_samplingBrick && _sampledStockHeights.TryGetValue(key, out cached)) return cached;

                Vector3 point = new Vector3(vx * scale, 0f, vz * scale);
                float height;
                float? result = hmap.m_heights.Count > 0 && hmap.GetWorldHeight(point, out height)
                    ? height : (float?)null;
                if (_samplingBrick) _sampledStockHeights[key] = result;
                return result;
            }

            float? WorldHeight(int vx, int vz, float scale)
            {
                Vector2i key = new Vector2i(vx, vz);
                float? cached;
                if (_samplingBrick && _sampledWorldHeights.TryGetValue(key, out cached)) return cached;
                float? result = WorldGenerator.instance != null
                    ? WorldGenerator.instance.GetHeight(vx * scale, vz * scale) : (float?)null;
                if (_samplingBrick) _sampledWorldHeights[key] = result;
                return result;
            }

            Heightmap ResolveHeightmap(Vector2i key)
            {
                // During a brick fill each key is memoized for that brick; outside a fill a single
                // last key is kept. The lookup scans every heightmap, distant LOD ones included.
                Heightmap cached;
                if (_samplingBrick && _sampledHeightmaps.TryGetValue(key, out cached)) return cached;
                // The single-entry cache is bypassed during fills.
                Heightmap hmap = _samplingBrick ? null : _lastFallback;
                if (hmap == null || _lastFallbackKey != key)
                {
                    hmap = null;
                    foreach (Heightmap hm in Heightmap.s_heightmaps)
                        if (ZoneSystem.GetZone(hm.transform.position).ToVector2i() == key) { hmap = hm; break; }
                    if (!_samplingBrick)
                    {
                        _lastFallback = hmap;
                        _lastFallbackKey = key;
                    }
                }
                if (_samplingBrick) _sampledHeightmaps[key] = hmap;
                return hmap;
            }

            /// <summary>
            /// Highest solid voxel at or below yHi for a column without an active owner, from the
            /// same sources that Get(Int3) resolves.
            /// </summary>
            public int FallbackScanCeiling(int vx, int vz, int yLo, int yHi)
            {
                // Follows FallbackDensity's order of sources. An apron reports yHi, so the whole
                // range is scanned.
                float scale = s_scale;
                Vector2i key = ZoneKeyOfColumn(vx, vz);
                Heightmap hmap = ResolveHeightmap(key);
                if (hmap != null)
                {
                    // Stock path when a height is found; a failed lookup or an empty height array
                    // falls to worldgen.
                    if (!VoxelBaselinePipeline.IsCustomized && hmap.m_heights.Count > 0)
                    {
                        Vector3 point = new Vector3(vx * scale, 0f, vz * scale);
                        float floorY;
                        if (hmap.GetWorldHeight(point, out floorY))
                            return HeightColumnCeiling(floorY / scale, yHi);
                    }
                    else if (VoxelBaselinePipeline.IsCustomized)
                    {
                        return FieldColumnCeiling(CustomizedFallback(key, hmap, scale).Field,
                            vx, vz, yLo, yHi);
                    }
                    return WorldgenColumnCeiling(vx, vz, scale, yHi);
                }

                VoxelBoundaryApron apron;
                if (s_authorityAprons.TryGetValue(key, out apron) && apron.CoversColumn(vx, vz))
                    return yHi;
                if (VoxelBaselinePipeline.IsCustomized)
                    return FieldColumnCeiling(CustomizedFallback(key, null, scale).Field,
                        vx, vz, yLo, yHi);
                return WorldgenColumnCeiling(vx, vz, scale, yHi);
            }

            static int HeightColumnCeiling(float heightVoxels, int yHi)
            {
                // Heights that are NaN, infinite or outside int range give yHi; otherwise the
                // ceiling is clamped to yHi, so 12.3 with yHi 40 gives 13.
                const float representableReal = int.MaxValue;
                if (!(heightVoxels > -representableReal && heightVoxels < representableReal))
                    return yHi;
                int ceiling = Mathf.CeilToInt(heightVoxels);
                return ceiling <= yHi ? ceiling : yHi;
            }

            /// <summary>Unloaded fallback from the worldgen heightfield.</summary>
            static int WorldgenColumnCeiling(int vx, int vz, float scale, int yHi)
            {
                // With no generator the full range up to yHi is used.
                if (WorldGenerator.instance == null) return yHi;
                Vector3 center = new Vector3(vx * scale, 0f, vz * scale);
                return HeightColumnCeiling(WorldGenerator.instance.GetHeight(center.x, center.z) / scale, yHi);
            }

            static int FieldColumnCeiling(VoxelField field, int vx, int vz, int yLo, int yHi)
            {
                int ceiling = field.SolidScanCeiling(vx, vz, yLo);
                return ceiling <= yHi ? ceiling : yHi;
            }

            VoxelBaselineBuildResult CustomizedFallback(Vector2i key, Heightmap hmap, float scale)
            {
                // Single-entry memo keyed by zone and fallback generation; any change to the cache
                // forces a fresh lookup through GetFallbackField.
                if (_lastGeneratedFallback == null || _lastGeneratedFallbackKey != key ||
                    _lastGeneratedFallbackGeneration != s_fallbackFieldGeneration)
                {
                    _lastGeneratedFallback = GetFallbackField(key, hmap, scale);
                    _lastGeneratedFallbackKey = key;
                    _lastGeneratedFallbackGeneration = s_fallbackFieldGeneration;
                }
                return _lastGeneratedFallback;
            }

            VoxelBaselineBuildResult _lastGeneratedFallback;
            Vector2i _lastGeneratedFallbackKey;
            /// <summary>
            /// Starts at -1 so the first call always performs the lookup.
            /// </summary>
            int _lastGeneratedFallbackGeneration = -1;
            // Per-brick memo, cleared after every FillBrick.
            readonly Dictionary<Vector2i, Heightmap> _sampledHeightmaps = new Dictionary<Vector2i, Heightmap>();
            readonly Dictionary<Vector2i, float?> _sampledStockHeights = new Dictionary<Vector2i, float?>();
            readonly Dictionary<Vector2i, float?> _sampledWorldHeights = new Dictionary<Vector2i, float?>();
        }
    }
}
