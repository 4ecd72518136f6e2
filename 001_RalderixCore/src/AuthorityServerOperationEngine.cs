using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Ralderix.Core
{
    /// <summary>
    /// Server request execution: derive the affected zone set from a dome, validate every
    /// zone-signed precondition, mutate one working copy per zone through the shared terrain
    /// operations, commit each zone once, then execute the result-reported consequences
    /// after every commit. Exception and failure paths never fabricate carriers or
    /// consequences.
    /// </summary>
    public sealed class AuthorityServerOperationEngine : IAuthorityOperationHandler
    {
        private readonly ZoneAuthorityService _service;
        private readonly IAuthorityZoneResolver _resolver;
        private readonly IAuthorityConsequenceExecutor _consequences;
        private readonly IAuthorityTransitionSink _transitions;
        private readonly AuthorityServerOperationConfig _config;

        /// <summary>
        /// Stage timings for the executing request. Written by <see cref="Handle"/> and
        /// consumed by <see cref="ConsumeProfile"/>; the two run on the same thread around
        /// the synchronous call, so no cross-thread contention exists.
        /// </summary>
        private AuthorityOperationProfile _pendingProfile;

        /// <summary>
        /// Per-zone island detector cache. Detectors are keyed by zone and stamped with the
        /// zone's Revision to know when to discard.
        /// </summary>
        private readonly Dictionary<ZoneKey, IslandDetectorCache> _islandDetectors =
            new Dictionary<ZoneKey, IslandDetectorCache>();

        /// <summary>
        /// The consequence executor and transition sink are optional, and either may be null. A
        /// null config uses the defaults below.
        /// </summary>
        public AuthorityServerOperationEngine(
            ZoneAuthorityService service,
            IAuthorityZoneResolver resolver,
            IAuthorityConsequenceExecutor consequences = null,
            IAuthorityTransitionSink transitions = null,
            AuthorityServerOperationConfig config = null)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
            _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
            _consequences = consequences;
            _transitions = transitions;
            _config = config ?? new AuthorityServerOperationConfig(
                zoneWidth: 64,
                voxelScale: 1f,
                tearRuggedness: 0.35f,
                pickaxeYieldsStone: true,
                enforceMinimumThickness: true,
                allowPickaxeVoxelization: false,
                allowHoeVoxelization: true,
                islandCleanup: false,
                maxAffectedZones: 64);
        }

        /// <summary>
        /// IAuthorityOperationHandler entry point. Wraps <see cref="HandleCore"/> with
        /// monotonic-clock timing for the entire request.
        /// </summary>
        public OperationResultMessage Handle(long peerId, SubmitOperationMessage operation)
        {
            long start = Stopwatch.GetTimestamp();
            try
            {
                return HandleCore(peerId, operation);
            }
            finally
            {
                // The profile accumulates across requests until ConsumeProfile resets it. Timing
                // is recorded even when HandleCore throws.
                _pendingProfile.ServerTicks += Stopwatch.GetTimestamp() - start;
            }
        }

        private OperationResultMessage HandleCore(long peerId, SubmitOperationMessage operation)
        {
            // These refusals happen before the phase check. A null operation has no request id, so
            // 1 is reported.
            if (peerId == 0 || operation == null || !ValidateIntent(operation.Intent))
            {
                return new OperationResultMessage(
                    operation?.RequestId ?? 1,
                    OperationOverallStatus.Refused,
                    Array.Empty<ZoneOperationResult>());
            }
            if (_service.Phase != AuthorityServicePhase.Ready)
            {
                return new OperationResultMessage(
                    operation.RequestId,
                    OperationOverallStatus.Refused,
                    Array.Empty<ZoneOperationResult>());
            }

            TerrainOperationIntent intent = CanonicalizeIntent(operation.Intent);
            PruneIslandDetectors();
            // DeriveAffectedZones canonicalizes on its own, so passing the raw intent yields the
            // same zones as the canonical one.
            var affected = DeriveAffectedZones(operation.Intent);

            // Load (initializing if necessary) every affected zone's baseline. The first
            // initialization's resolver performs the documented multi-chunk server read;
            // later zones in the same region fast-path or share its serialized read, so the
            // validity set commits atomically either way (fail closed as a whole).
            var work = new List<ZoneWork>(affected.Count);
            var outcomes = new List<ZoneOutcome>(affected.Count);
            for (int i = 0; i < affected.Count; i++)
            {
                ZoneKey zone = affected[i];
                // ResultIndex equals the zone's position in both work and outcomes. Each iteration
                // appends to both lists once, and later passes index outcomes through it.
                var item = new ZoneWork { Key = zone, ResultIndex = i };
                bool resolved;

                long rt0 = Stopwatch.GetTimestamp();
                try
                {
                    resolved = _resolver.TryResolve(
                        zone, out item.State, out item.InitializedNow, out item.ResolveFailure);
                }
                finally
                {
                    _pendingProfile.ResolveTicks += Stopwatch.GetTimestamp() - rt0;
                }

                if (!resolved)
                {
                    outcomes.Add(new ZoneOutcome { Zone = zone, Status = MapFailure(item.ResolveFailure) });
                }
                else if (!GeometryMatches(item.State))
                {
                    // Clearing State makes every later pass skip this zone. NotifyNewlyInitialized
                    // also requires State, so a mismatched baseline is never published even if it
                    // was initialized now.
                    item.ResolveFailure = AuthorityFailure.InvalidBaseline;
                    item.State = null;
                    outcomes.Add(new ZoneOutcome { Zone = zone, Status = ZoneOperationStatus.Invalid });
                }
                else
                {
                    outcomes.Add(new ZoneOutcome { Zone = zone });
                }
                work.Add(item);
            }

            // Tear resolution happens once, before the mutation closures run, because the
            // fragment is measured from the verified baseline and reported to clients at the
            // fracture's centroid.
            Float3 centerVoxels = ToVoxel(intent.Position);
            // For example, radius 2 at VoxelScale 0.5 gives 4 voxels. With the default ruggedness
            // 0.35, that gives tear noise of 1.4 voxels.
            float radiusVoxels = intent.Radius / _config.VoxelScale;
            SdfOps.SphereNoise tearNoise = intent.Kind == AuthorityOperationKind.Tear
                ? new SdfOps.SphereNoise(
                    _config.TearRuggedness * radiusVoxels,
                    SeedFromCenter(centerVoxels))
                : new SdfOps.SphereNoise();
            CaptureGrid fragment = null;
            int spilled = 0;
            if (intent.Kind == AuthorityOperationKind.Tear)
            {
                bool tarInReach = false;
                foreach (ZoneWork item in work)
                {
                    if (item.State == null) continue;
                    // The reach of radius + 2 matches the zone derivation margin. The test uses
                    // the disk because a tear is always spherical.
                    if (TarIntersects(item.State.Baseline.Input.Tar, centerVoxels,
                        radiusVoxels + 2f, square: false))
                    {
                        tarInReach = true;
                    }
                    else
                    {
                        // The fragment is measured from the VERIFIED baseline of each tar-free
                        // zone, so it is the volume of carved material before any mutation.
                        item.TearFragment = CaptureGrid.ForSphere(centerVoxels, radiusVoxels);
                        // Extraction reads the resolved baseline field, not a working copy, so the
                        // measured fragment is the material the carve would remove. Spilled sums
                        // the counts over every tar-free zone.
                        spilled += SdfOps.ExtractSphere(
                            item.State.Field, centerVoxels, radiusVoxels,
                            OwnedColumns(item.State), item.TearFragment, tearNoise);
                    }
                }
                // Tar anywhere in reach blocks every resolved zone, even tar-free zones whose
                // fragment was already measured. The whole tear is refused and nothing is
                // committed.
                if (tarInReach)
                {
                    foreach (ZoneWork item in work)
                    {
                        if (item.State == null) continue;
                        item.TarRefused = true;
                        outcomes[item.ResultIndex].Status = ZoneOperationStatus.Blocked;
                    }
                    NotifyNewlyInitialized(work);
                    return BuildResult(operation.RequestId, outcomes);
                }
                // Nothing to extract means nothing to commit. Each resolved zone reports NoChange
                // at its current revision and sequence.
                if (spilled == 0)
                {
                    foreach (ZoneWork item in work)
                    {
                        if (item.State == null || item.TarRefused) continue;
                        ZoneOutcome outcome = outcomes[item.ResultIndex];
                        outcome.Status = ZoneOperationStatus.NoChange;
                        outcome.Revision = item.State.Revision;
                        outcome.Sequence = item.State.FullDocument.Sequence;
                    }
                    NotifyNewlyInitialized(work);
                    return BuildResult(operation.RequestId, outcomes);
                }
                // The fragment starts empty. Each zone's piece is merged into it only after that
                // zone commits, so zones that failed to commit add nothing to the reported chunk.
                fragment = CaptureGrid.ForSphere(centerVoxels, radiusVoxels);
            }

            var pending = new List<PendingConsequence>();
            foreach (ZoneWork item in work)
            {
                ZoneOutcome outcome = outcomes[item.ResultIndex];
                if (item.State == null || item.TarRefused)
                {
                    continue;
                }

                var zoneConsequences = new List<AuthorityConsequence>();
                // Resolve the cached island detector for this zone. The detector holds
                // baseline colliders across operations; a fresh zone (new revision) gets
                // a fresh detector.
                IslandDetectorCache islandDetector = _config.IslandCleanup
                    ? GetIslandDetector(item.Key, item.State)
                    : null;

                AuthorityCommitResult result;
                try
                {
                    result = _service.Commit(item.Key, working =>
                        ApplyToZone(working, item.State, intent, centerVoxels, radiusVoxels,
                            tearNoise, zoneConsequences, islandDetector?.Detector));
                }
                finally
                {
                    // This runs even when Commit throws, so the commit's stage timings are always
                    // folded into the request profile.
                    AuthorityCommitProfile cp = _service.LastCommitProfile;
                    _pendingProfile.CloneTicks += cp.CloneTicks;
                    _pendingProfile.MutationTicks += cp.MutationTicks;
                    _pendingProfile.SnapshotTicks += cp.SnapshotTicks;
                    _pendingProfile.PersistenceTicks += cp.PersistenceTicks;
                    _pendingProfile.PublicationTicks += cp.PublicationTicks;
                }

                // After commit, sync the island detector revision to the new baseline.
                if (islandDetector != null)
                {
                    // A no-op leaves the field as the detector saw it, so the revision is synced
                    // rather than the entry evicted.
                    if (result.Committed || result.NoOp)
                    {
                        islandDetector.Revision = result.Revision;
                    }
                    else
                    {
                        // Mutation refused or commit failed: the detector's baseline
                        // colliders may now be stale relative to the actual zone state.
                        // Evict so the next op rebuilds fresh.
                        if (_islandDetectors.TryGetValue(item.Key, out IslandDetectorCache stale)
                            && ReferenceEquals(stale, islandDetector))
                        {
                            _islandDetectors.Remove(item.Key);
                        }
                    }
                }

                outcome.Revision = result.Revision;
                outcome.Sequence = result.OperationSequence;

                if (result.Committed)
                {
                    outcome.Status = ZoneOperationStatus.Committed;
                    if (intent.Kind == AuthorityOperationKind.Tear)
                    {
                        fragment.Merge(item.TearFragment);
                    }
                    // Zones initialized by this request get an initialization transition from
                    // NotifyNewlyInitialized instead, so they are not published twice.
                    if (!item.InitializedNow)
                    {
                        PublishTransition(item.Key, result.Transition, false);
                    }
                    // Consequences are queued only for committed zones. Those collected for
                    // refused or failed zones are dropped.
                    foreach (AuthorityConsequence consequence in zoneConsequences)
                    {
                        pending.Add(new PendingConsequence
                        {
                            ResultIndex = item.ResultIndex,
                            Value = consequence,
                        });
                    }
                }
                else if (result.NoOp)
                {
                    outcome.Status = ZoneOperationStatus.NoChange;
                }
                else
                {
                    outcome.Status = MapFailure(result.Failure);
                }
            }

            // SolidCount above zero means at least one zone merged its fragment, and merges happen
            // only after a commit. So FirstCommitted here always finds an index and never returns
            // -1.
            if (intent.Kind == AuthorityOperationKind.Tear && fragment != null && fragment.SolidCount > 0)
            {
                int attributed = FirstCommitted(outcomes);
                Float3 centroid = fragment.SolidCentroid();
                pending.Add(new PendingConsequence
                {
                    ResultIndex = attributed,
                    Value = new AuthorityConsequence(
                        AuthorityConsequenceKind.TearChunk,
                        outcomes[attributed].Zone,
                        centroid * _config.VoxelScale,
                        fragment.SolidCount,
                        fragment,
                        0),
                });
            }
            // Pickaxe loot fires once per request on the first committed zone, matching the
            // tear fragment attribution (the executor resolves position and zone from it).
            if (_config.PickaxeYieldsStone && intent.IsPickaxe)
            {
                int attributed = FirstCommitted(outcomes);
                if (attributed >= 0)
                {
                    pending.Add(new PendingConsequence
                    {
                        ResultIndex = attributed,
                        Value = new AuthorityConsequence(
                            AuthorityConsequenceKind.PickaxeLoot,
                            outcomes[attributed].Zone,
                            intent.Position,
                            0,
                            null,
                            intent.PickaxePrefabHash),
                    });
                }
            }
            // Even when nothing committed, ask the executor to push any zone initialised
            // by this request (e.g. a refused Add still established a baseline that the
            // clients will need before their next request lands).
            NotifyNewlyInitialized(work);
            ExecuteConsequences(peerId, operation.RequestId, pending, outcomes);
            return BuildResult(operation.RequestId, outcomes);
        }

        /// <summary>
        /// Publish an initialization transition for every zone whose baseline was
        /// initialised during this request, so players already inside the area learn the
        /// baseline without needing to walk out and back in.
        /// </summary>
        private void NotifyNewlyInitialized(List<ZoneWork> work)
        {
            if (_transitions == null)
            {
                return;
            }
            foreach (ZoneWork item in work)
            {
                if (item.InitializedNow && item.State != null)
                {
                    PublishTransition(item.Key, null, true);
                }
            }
        }

        /// <summary>
        /// Notify the transition sink, timing its cost. Errors from the sink are swallowed:
        /// transition publication is best-effort and must never tear down a committed
        /// operation result.
        /// </summary>
        private void PublishTransition(
            ZoneKey zone, AuthorityZoneTransition transition, bool initializedNow)
        {
            long t0 = Stopwatch.GetTimestamp();
            try
            {
                // The sink is optional, and a null sink is still timed as zero work.
                _transitions?.Committed(zone, transition, initializedNow);
            }
            catch
            {
            }
            finally
            {
                _pendingProfile.TransitionTicks += Stopwatch.GetTimestamp() - t0;
            }
        }

        /// <summary>The deterministic zone set for an intent. Exposed so load validation and
        /// tests share the exact server derivation.</summary>
        public List<ZoneKey> DeriveAffectedZones(TerrainOperationIntent intent)
        {
            intent = CanonicalizeIntent(intent);
            Float3 center = ToVoxel(intent.Position);
            // +2 covers transition smoothing and chunk-boundary reads.
            float range = intent.Radius / _config.VoxelScale + 2f;
            bool square = (intent.Kind == AuthorityOperationKind.Level || intent.Kind == AuthorityOperationKind.Raise)
                && intent.Square;
            // Zones are centered on the origin. With ZoneWidth 64 and half 32, columns -32..31
            // fall in zone 0, column 32 in zone 1, and column -33 in zone -1.
            int half = _config.ZoneWidth / 2;
            // Floor and Ceiling widen the range to whole columns, so the box of candidate zones
            // never misses an edge column. The disk test below drops the corner zones.
            int x0 = FloorDiv((int)Math.Floor(center.X - range) + half, _config.ZoneWidth);
            int x1 = FloorDiv((int)Math.Ceiling(center.X + range) + half, _config.ZoneWidth);
            int z0 = FloorDiv((int)Math.Floor(center.Z - range) + half, _config.ZoneWidth);
            int z1 = FloorDiv((int)Math.Ceiling(center.Z + range) + half, _config.ZoneWidth);

            var zones = new List<ZoneKey>();
            for (int row = z0; row <= z1; row++)
            {
                for (int col = x0; col <= x1; col++)
                {
                    int minX = col * _config.ZoneWidth - half;
                    int maxX = minX + _config.ZoneWidth - 1;
                    int minZ = row * _config.ZoneWidth - half;
                    int maxZ = minZ + _config.ZoneWidth - 1;

                    // Closest point of the zone's ownership rectangle to the influence
                    // center; inclusive boundaries reach exactly.
                    float dx = Clamp(center.X, minX, maxX) - center.X;
                    float dz = Clamp(center.Z, minZ, maxZ) - center.Z;
                    // The negated form also skips a zone when the distance is NaN. Square Level or
                    // Raise keeps every zone in the bounding box.
                    if (!square && !(dx * dx + dz * dz <= range * range))
                    {
                        continue;
                    }
                    zones.Add(new ZoneKey(col, row));
                    // The check runs after the add, so exactly MaxAffectedZones zones are allowed
                    // and one more throws. The exception passes out of Handle after its timing is
                    // recorded.
                    if (zones.Count > _config.MaxAffectedZones)
                    {
                        throw new InvalidOperationException("operation affects too many zones");
                    }
                }
            }
            // The sorted order fixes the result order and which zone FirstCommitted picks. That
            // keeps the tear and loot attribution the same for the same request.
            zones.Sort();
            return zones;
        }

        private void ApplyToZone(
            AuthorityWorkingCopy working,
            AuthorityZoneState state,
            TerrainOperationIntent intent,
            Float3 center,
            float radius,
            SdfOps.SphereNoise tearNoise,
            List<AuthorityConsequence> consequences,
            IslandDetector islandDetector)
        {
            VoxelField field = working.Field;
            ColumnRect owned = OwnedColumns(state);
            IReadOnlyList<TarDescriptor> tar = state.Baseline.Input.Tar;

            bool square = (intent.Kind == AuthorityOperationKind.Level || intent.Kind == AuthorityOperationKind.Raise)
                && intent.Square;
            // Tar columns are collapsed before the tool runs, over the same radius + 2 reach that
            // DeriveAffectedZones uses. The tool then works on the collapsed surface.
            VoxelBounds changed = CollapseTarForInfluence(
                field, tar, center, radius + 2f, square, owned, working.ScanLo, working.ScanHi);

            VoxelBounds applied;
            bool protect = false;
            ColumnRewriteProtection protectedColumns = null;
            switch (intent.Kind)
            {
                case AuthorityOperationKind.Carve:
                case AuthorityOperationKind.Tear:
                    applied = SdfOps.ApplySphere(
                        field, center, radius, carve: true, owned, tearNoise);
                    break;
                case AuthorityOperationKind.Add:
                    applied = SdfOps.ApplySphere(
                        field, center, radius, carve: false, owned);
                    break;
                case AuthorityOperationKind.Level:
                    // The target height is converted to voxel units, so Y 10 with offset 0 at
                    // scale 0.5 levels to voxel height 20.
                    float target = (intent.Position.Y + intent.LevelOffset) / _config.VoxelScale;
                    protect = !_config.AllowHoeVoxelization;
                    protectedColumns = protect ? new ColumnRewriteProtection() : null;
                    ColumnHeightClamp boundLevel =
                        protect ? new ColumnHeightClamp(state.Baseline) : null;
                    applied = protect
                        ? ColumnSurfaceOps.ApplyLevel(
                            field, center, radius, target, square: intent.Square, owned,
                            working.ScanLo, working.ScanHi, protectedColumns, boundLevel)
                        : SdfOps.ApplyLevel(
                            field, center, radius, target, square: intent.Square, owned);
                    break;
                case AuthorityOperationKind.Raise:
                    float delta = intent.RaiseDelta / _config.VoxelScale;
                    // A pickaxe raise uses column mode when pickaxe voxelization is off or the
                    // request forces it. Other raises follow the hoe setting.
                    protect = intent.IsPickaxe
                        ? !_config.AllowPickaxeVoxelization || intent.ForcePickaxeColumnMode
                        : !_config.AllowHoeVoxelization;
                    protectedColumns = protect ? new ColumnRewriteProtection() : null;
                    ColumnHeightClamp boundRaise =
                        protect ? new ColumnHeightClamp(state.Baseline) : null;
                    applied = protect
                        ? ColumnSurfaceOps.ApplyRaise(
                            field, center, radius, delta, square: intent.Square,
                            intent.RaisePower, owned, working.ScanLo, working.ScanHi,
                            protectedColumns, boundRaise)
                        : SdfOps.ApplyRaise(
                            field, center, radius, delta, square: intent.Square,
                            intent.RaisePower, owned);
                    break;
                case AuthorityOperationKind.Smooth:
                    float blendFloor = (intent.Position.Y + intent.LevelOffset) / _config.VoxelScale;
                    protect = !_config.AllowHoeVoxelization;
                    protectedColumns = protect ? new ColumnRewriteProtection() : null;
                    applied = protect
                        ? ColumnSurfaceOps.ApplySmooth(
                            field, center, radius, blendFloor, intent.SmoothPower, owned,
                            working.ScanLo, working.ScanHi, protectedColumns)
                        : SdfOps.ApplySmooth(
                            field, center, radius, blendFloor, intent.SmoothPower, owned);
                    break;
                default:
                    return;
            }

            // The thickness pass gets the same protection set as the tool, so it cannot rewrite
            // columns that column mode protected.
            if (applied.Any && _config.EnforceMinimumThickness)
            {
                VoxelBounds thicker = protect
                    ? SdfOps.EnforceMinThickness(field, applied.Min, applied.Max, owned, protectedColumns)
                    : SdfOps.EnforceMinThickness(field, applied.Min, applied.Max, owned);
                applied.Union(thicker);
            }
            changed.Union(applied);
            // The applied columns are swept again with the Y range widened by 2 around the edit.
            // This catches tar columns that the tool or the thickness pass touched outside the
            // first reach.
            if (applied.Any)
            {
                VoxelBounds swept = CollapseTarInRect(
                    field, tar, new ColumnRect(applied.Min.X, applied.Max.X, applied.Min.Z, applied.Max.Z),
                    owned, Math.Min(working.ScanLo, applied.Min.Y - 2), Math.Max(working.ScanHi, applied.Max.Y + 2));
                changed.Union(swept);
            }
            // Returning here leaves the working copy's scan bounds and island state untouched when
            // nothing changed.
            if (!changed.Any)
            {
                return;
            }

            // Island cleanup: detect islands in the mutation's local halo using the island
            // detector's cached baseline colliders plus the post-mutation voxel field. Any
            // detected island's voxels are despawned and reported as a consequence for the
            // request result.
            if (islandDetector != null)
            {
                // Invalidate the detector's affected colliders before detecting new islands.
                islandDetector.InvalidateVoxels(changed);

                var islands = islandDetector.FindDetached(field, owned);

                foreach (IslandDetector.Island island in islands)
                {
                    VoxelBounds despawned = islandDetector.Despawn(
                        field, island, out Float3 fallPosition);
                    changed.Union(despawned);
                    if (despawned.Any)
                    {
                        consequences.Add(new AuthorityConsequence(
                            AuthorityConsequenceKind.IslandLoot,
                            state.Key,
                            fallPosition * _config.VoxelScale,
                            island.VoxelCount,
                            null,
                            0));
                    }
                }
            }

            // Scan bounds only ever widen, with a 2-voxel margin around every changed voxel.
            working.SetScanBounds(
                Math.Min(working.ScanLo, changed.Min.Y - 2),
                Math.Max(working.ScanHi, changed.Max.Y + 2));
        }

        /// <summary>
        /// Get or create the cached island detector for this zone. Detectors are
        /// keyed by zone key and stamped with the zone's current revision.
        /// </summary>
        private IslandDetectorCache GetIslandDetector(
            ZoneKey key, AuthorityZoneState state)
        {
            // A hit needs both the same state object and the same revision. Either change rebuilds
            // the detector.
            if (_islandDetectors.TryGetValue(key, out IslandDetectorCache cached)
                && ReferenceEquals(cached.State, state)
                && cached.Revision == state.Revision)
            {
                return cached;
            }

            // Stale entry for this zone (different state object or revision changed
            // because a prior op committed since the detector was last synced): create
            // a fresh detector with a clean cache for this op.
            var fresh = new IslandDetectorCache
            {
                State = state,
                Revision = state.Revision,
                Detector = new IslandDetector(),
            };
            _islandDetectors[key] = fresh;
            return fresh;
        }

        /// <summary>
        /// Remove island detectors whose zones are no longer materialized (eviction).
        /// Called before each op to bound the cache to live zones only.
        /// </summary>
        private readonly List<ZoneKey> _staleIslandDetectors = new List<ZoneKey>();

        private void PruneIslandDetectors()
        {
            _staleIslandDetectors.Clear();
            // Keys are collected first and removed afterwards, because removing from a Dictionary
            // while enumerating its Keys throws.
            foreach (ZoneKey key in _islandDetectors.Keys)
            {
                if (!_service.IsMaterialized(key))
                    _staleIslandDetectors.Add(key);
            }
            foreach (ZoneKey key in _staleIslandDetectors)
            {
                _islandDetectors.Remove(key);
            }
        }

        /// <summary>
        /// Expose the island detector's last-op stats for a zone (benchmark hook).
        /// </summary>
        internal bool TryGetIslandDetectorStats(
            ZoneKey key, out IslandDetector.Stats stats)
        {
            if (_islandDetectors.TryGetValue(key, out IslandDetectorCache cached))
            {
                stats = cached.Detector.LastStats;
                return true;
            }
            stats = default;
            return false;
        }

        /// <summary>
        /// Consume the accumulated server profile for the most recent request.
        /// </summary>
        internal AuthorityOperationProfile ConsumeProfile()
        {
            AuthorityOperationProfile snapshot = _pendingProfile;
            // Resetting to default starts the next request's accumulation from zero.
            _pendingProfile = default;
            return snapshot;
        }

        private void ExecuteConsequences(
            long peerId,
            ulong requestId,
            List<PendingConsequence> consequences,
            List<ZoneOutcome> outcomes)
        {
            for (int i = 0; i < consequences.Count; i++)
            {
                PendingConsequence pending = consequences[i];
                try
                {
                    AuthorityCarrierId carrier = _consequences != null
                        ? _consequences.Execute(peerId, requestId, pending.Value)
                        : default;
                    // Only a tear chunk records its carrier on the outcome. Other consequence
                    // carriers are discarded. With no executor, the carrier is the default value.
                    if (pending.Value.Kind == AuthorityConsequenceKind.TearChunk)
                    {
                        // A fragment recorded a consequence only when the carrier path actually
                        // executed; a none result means nothing was recorded.
                        if (carrier.IsNone)
                        {
                            outcomes[pending.ResultIndex].Status = ZoneOperationStatus.ConsequenceFailed;
                        }
                        else
                        {
                            outcomes[pending.ResultIndex].Consequence = carrier;
                        }
                    }
                }
                catch
                {
                    // A committed terrain mutation is never rolled back for a consequence
                    // failure that is unrelated to the mutation.
                    outcomes[pending.ResultIndex].Status = ZoneOperationStatus.ConsequenceFailed;
                }
            }
        }

        private static OperationResultMessage BuildResult(ulong requestId, List<ZoneOutcome> outcomes)
        {
            var results = new List<ZoneOperationResult>(outcomes.Count);
            bool anyCommitted = false;
            bool anyUnresolved = false;
            foreach (ZoneOutcome outcome in outcomes)
            {
                results.Add(new ZoneOperationResult(
                    outcome.Zone, outcome.Status, outcome.Revision, outcome.Sequence, outcome.Consequence));
                // NoChange counts as success. Blocked, Invalid, Unavailable and SequenceExhausted
                // count as unresolved.
                if (outcome.Status == ZoneOperationStatus.Committed
                    || outcome.Status == ZoneOperationStatus.NoChange
                    || outcome.Status == ZoneOperationStatus.ConsequenceFailed)
                {
                    anyCommitted = true;
                }
                else
                {
                    anyUnresolved = true;
                }
            }
            // All zones succeeded gives Committed, a mix gives Partial, and none gives Refused. An
            // empty outcome list also gives Refused.
            OperationOverallStatus overall = anyCommitted && anyUnresolved
                ? OperationOverallStatus.Partial
                : anyCommitted ? OperationOverallStatus.Committed : OperationOverallStatus.Refused;
            return new OperationResultMessage(requestId, overall, results);
        }

        private static ZoneOperationStatus MapFailure(AuthorityFailure failure)
        {
            switch (failure)
            {
                case AuthorityFailure.ZoneBlocked:
                    return ZoneOperationStatus.Blocked;
                case AuthorityFailure.SequenceExhausted:
                case AuthorityFailure.RevisionExhausted:
                    return ZoneOperationStatus.SequenceExhausted;
                case AuthorityFailure.InvalidBaseline:
                case AuthorityFailure.InvalidMutation:
                    return ZoneOperationStatus.Invalid;
                default:
                    // Any failure without its own mapping, including future values, is reported as
                    // Unavailable.
                    return ZoneOperationStatus.Unavailable;
            }
        }

        private bool ValidateIntent(TerrainOperationIntent intent)
        {
            // Radii are in world units. A NaN radius fails every comparison and is refused.
            switch (intent.Kind)
            {
                case AuthorityOperationKind.Carve:
                case AuthorityOperationKind.Add:
                    return intent.Radius >= 0.5f && intent.Radius <= 8f;
                case AuthorityOperationKind.Tear:
                    return intent.Radius >= 1f && intent.Radius <= 4f;
                default:
                    return intent.Radius >= 0.1f && intent.Radius <= 16f;
            }
        }

        private TerrainOperationIntent CanonicalizeIntent(TerrainOperationIntent intent)
        {
            if (intent.Kind != AuthorityOperationKind.Add)
            {
                return intent;
            }
            // Add moves its center half a voxel along the normal. At scale 1 that is 0.5 world
            // units.
            Float3 center = intent.Position
                + intent.Normal * (0.5f * _config.VoxelScale);
            return new TerrainOperationIntent(
                intent.Kind,
                center,
                intent.Normal,
                intent.Radius,
                intent.LevelOffset,
                intent.SmoothPower,
                intent.RaiseDelta,
                intent.RaisePower,
                intent.Square,
                intent.ForcePickaxeColumnMode,
                intent.PickaxePrefabHash);
        }

        private bool GeometryMatches(AuthorityZoneState state)
        {
            // The scale is compared exactly, so a baseline built at a different float scale is
            // rejected as invalid.
            return state.Baseline.Input.Width == _config.ZoneWidth
                && state.Baseline.Input.Scale == _config.VoxelScale;
        }

        private Float3 ToVoxel(Float3 world)
        {
            return new Float3(
                world.X / _config.VoxelScale,
                world.Y / _config.VoxelScale,
                world.Z / _config.VoxelScale);
        }

        private static ColumnRect OwnedColumns(AuthorityZoneState state)
        {
            return new ColumnRect(
                state.Baseline.Floor.X0, state.Baseline.Floor.X1,
                state.Baseline.Floor.Z0, state.Baseline.Floor.Z1);
        }

        /// <summary>Conservative in-reach test used before any zone mutates. The nearest tar
        /// point of a rasterized AABB lies inside the footprint, so a hit means the disk or
        /// square genuinely overlaps tar.</summary>
        private static bool TarIntersects(
            IReadOnlyList<TarDescriptor> tar, Float3 center, float reach, bool square)
        {
            float r2 = reach * reach;
            foreach (TarDescriptor box in tar)
            {
                float nx = Clamp(center.X, box.X0, box.X1);
                float nz = Clamp(center.Z, box.Z0, box.Z1);
                float dx = center.X - nx;
                float dz = center.Z - nz;
                // Square reach uses the larger axis distance. Disk reach uses the squared
                // Euclidean distance.
                bool hit = square
                    ? Math.Max(Math.Abs(dx), Math.Abs(dz)) <= reach
                    : dx * dx + dz * dz <= r2;
                if (hit)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Columns inside the influence disk or square overlapping a tar footprint may
        /// expose rock; collapse them to the covering floor top.</summary>
        private static VoxelBounds CollapseTarForInfluence(
            VoxelField field,
            IReadOnlyList<TarDescriptor> tar,
            Float3 center,
            float reach,
            bool square,
            ColumnRect owned,
            int yLo,
            int yHi)
        {
            var changed = new VoxelBounds();
            if (tar.Count == 0)
            {
                return changed;
            }
            int x0 = Math.Max(owned.X0, (int)Math.Floor(center.X - reach));
            int x1 = Math.Min(owned.X1, (int)Math.Ceiling(center.X + reach));
            int z0 = Math.Max(owned.Z0, (int)Math.Floor(center.Z - reach));
            int z1 = Math.Min(owned.Z1, (int)Math.Ceiling(center.Z + reach));
            float r2 = reach * reach;
            for (int z = z0; z <= z1; z++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    float px = x - center.X;
                    float pz = z - center.Z;
                    if (!square && px * px + pz * pz > r2)
                    {
                        continue;
                    }
                    changed.Union(CollapseTarColumn(field, tar, x, z, yLo, yHi));
                }
            }
            return changed;
        }

        /// <summary>Collapse every tar-covered owned column inside the given column window.</summary>
        private static VoxelBounds CollapseTarInRect(
            VoxelField field,
            IReadOnlyList<TarDescriptor> tar,
            ColumnRect window,
            ColumnRect owned,
            int yLo,
            int yHi)
        {
            var changed = new VoxelBounds();
            int x0 = Math.Max(owned.X0, window.X0);
            int x1 = Math.Min(owned.X1, window.X1);
            int z0 = Math.Max(owned.Z0, window.Z0);
            int z1 = Math.Min(owned.Z1, window.Z1);
            for (int z = z0; z <= z1; z++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    changed.Union(CollapseTarColumn(field, tar, x, z, yLo, yHi));
                }
            }
            return changed;
        }

        private static VoxelBounds CollapseTarColumn(
            VoxelField field, IReadOnlyList<TarDescriptor> tar, int x, int z, int yLo, int yHi)
        {
            bool inFootprint = false;
            float floorTop = float.NegativeInfinity;
            foreach (TarDescriptor box in tar)
            {
                if (box.Contains(x, z))
                {
                    inFootprint = true;
                    // Where tar boxes overlap, the column collapses to the highest MinSurfaceY
                    // among them.
                    floorTop = Math.Max(floorTop, box.MinSurfaceY);
                }
            }
            if (!inFootprint)
            {
                return default;
            }
            return HeightFieldVoxelizer.CollapseColumnToTop(field, x, z, yLo, yHi, floorTop);
        }

        /// <summary>First result (request order) whose zone committed, for one-shot
        /// attribution of the tear fragment.</summary>
        private static int FirstCommitted(List<ZoneOutcome> outcomes)
        {
            for (int i = 0; i < outcomes.Count; i++)
            {
                if (outcomes[i].Status == ZoneOperationStatus.Committed)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>Deterministic rim-noise seed from the quantized center, so the same
        /// request tears the same volume on every replica and after a restart.</summary>
        private static int SeedFromCenter(Float3 center)
        {
            // Quantizing to 1/8 voxel makes centers that round to the same eighth share a seed.
            // For example, X 10.06 becomes 80.48, which rounds to 80.
            int qx = (int)Math.Round(center.X * 8.0);
            int qy = (int)Math.Round(center.Y * 8.0);
            int qz = (int)Math.Round(center.Z * 8.0);
            return (int)(SdfOps.Hash01(qx, qy, qz, 0x7EA12) * int.MaxValue);
        }

        /// <summary>
        /// Integer division truncates toward zero. For a positive divisor this steps a negative
        /// remainder down, so -1 / 64 gives -1 instead of 0.
        /// </summary>
        private static int FloorDiv(int value, int divisor)
        {
            int q = value / divisor;
            if (value % divisor < 0)
            {
                q--;
            }
            return q;
        }

        private static float Clamp(float value, float minimum, float maximum)
        {
            return Math.Max(minimum, Math.Min(maximum, value));
        }

        /// <summary>
        /// Cached island detector plus the zone state it was last synced to.
        /// The detector holds baseline colliders so each op only queries in its
        /// local halo instead of materializing the full virtual baseline.
        /// </summary>
        private sealed class IslandDetectorCache
        {
            internal AuthorityZoneState State;
            internal ulong Revision;
            internal IslandDetector Detector;
        }

        private sealed class ZoneWork
        {
            internal ZoneKey Key;
            internal AuthorityZoneState State;
            internal bool InitializedNow;
            internal AuthorityFailure ResolveFailure;
            internal bool TarRefused;
            internal CaptureGrid TearFragment;
            internal int ResultIndex;
        }

        private sealed class ZoneOutcome
        {
            internal ZoneKey Zone;
            internal ZoneOperationStatus Status;
            internal ulong Revision;
            internal int Sequence;
            internal AuthorityCarrierId Consequence;
        }

        private sealed class PendingConsequence
        {
            internal int ResultIndex;
            internal AuthorityConsequence Value;
        }
    }
}
