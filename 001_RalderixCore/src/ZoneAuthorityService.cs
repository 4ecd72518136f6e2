/*
 * Keeps the authoritative voxel state for zones: a persisted record per zone (overlay, operation
 * sequence, baseline identity, carrier) and, for a bounded set of recently used zones, a
 * materialized field with its frozen snapshot document and digest. Records are imported while
 * Loading, and SetReady then opens Commit, Rebase, TryMaterialize and virgin-record creation; no
 * member leaves ShuttingDown once Shutdown runs. TryMaterialize rebuilds a field from a baseline
 * plus the overlay, rebasing when the baseline identity changed, and evicts the least recently
 * touched idle zone when full. Commit mutates a clone, validates and encodes the result, and
 * installs it into record and state together only if neither was replaced meanwhile. A busy set
 * keeps Commit and Rebase from overlapping on one zone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;


namespace Ralderix.Core
{
    public sealed class ZoneAuthorityService
    {
        /// <summary>
        /// Cap on _states, enforced by EnsureCapacity before each new materialization; the
        /// constructor rejects values below 1.
        /// </summary>
        private readonly int _maxMaterializedZones;
        /// <summary>
        /// Every known zone, whether or not it is materialized; each record's carrier is mirrored
        /// in _carrierZones.
        /// </summary>
        private readonly Dictionary<ZoneKey, AuthorityZoneRecord> _records =
            new Dictionary<ZoneKey, AuthorityZoneRecord>();
        /// <summary>
        /// Reverse index from carrier to zone. Import, virgin creation and rebinding keep it
        /// one-to-one with the records' carriers, so one carrier can never own two zones.
        /// </summary>
        private readonly Dictionary<AuthorityCarrierId, ZoneKey> _carrierZones =
            new Dictionary<AuthorityCarrierId, ZoneKey>();
        /// <summary>
        /// Materialized zones only. Entries are added by TryMaterialize after their record exists,
        /// and are dropped by eviction, failed rebases or Shutdown.
        /// </summary>
        private readonly Dictionary<ZoneKey, AuthorityZoneState> _states =
            new Dictionary<ZoneKey, AuthorityZoneState>();
        /// <summary>
        /// Zones whose Commit or Rebase is running. A re-entrant call for the same zone, for
        /// example from inside a mutation callback, is refused with StalePreparation, and busy
        /// zones are never chosen for eviction.
        /// </summary>
        private readonly HashSet<ZoneKey> _busyZones = new HashSet<ZoneKey>();
        /// <summary>
        /// Global recency counter stamped onto states by Touch; the smallest stamp is the eviction
        /// victim.
        /// </summary>
        private long _accessClock;

        public ZoneAuthorityService(int maxMaterializedZones = 128, AuthorityGeneration generation = null)
        {
            if (maxMaterializedZones < 1) throw new ArgumentOutOfRangeException(nameof(maxMaterializedZones));
            Generation = generation ?? AuthorityGeneration.CreateRandom();
            _maxMaterializedZones = maxMaterializedZones;
        }

        public AuthorityGeneration Generation { get; private set; }
        public AuthorityServicePhase Phase { get; private set; }
        /// <summary>
        /// Reset at the start of every Commit and written in its finally block, so it stays default
        /// when Commit refuses before the zone is marked busy.
        /// </summary>
        internal AuthorityCommitProfile LastCommitProfile { get; private set; }
        public int RecordCount => _records.Count;
        public int MaterializedCount => _states.Count;

        public bool TryImportRecord(AuthorityZoneRecord record)
        {
            // Imports are only accepted while Loading; a duplicate key or a carrier already bound
            // to another zone is rejected so both maps stay consistent.
            if (Phase != AuthorityServicePhase.Loading || record == null ||
                _records.ContainsKey(record.Key) || _carrierZones.ContainsKey(record.Carrier)) return false;
            _records.Add(record.Key, record);
            _carrierZones.Add(record.Carrier, record.Key);
            return true;
        }

        public void SetReady()
        {
            // One-way switch; it throws after Shutdown as well, because nothing in this class sets
            // the phase back to Loading.
            if (Phase != AuthorityServicePhase.Loading) throw new InvalidOperationException("authority can become ready only once");
            Phase = AuthorityServicePhase.Ready;
        }

        /// <summary>
        /// Works in any phase and discards all records and states, then draws a fresh random
        /// generation.
        /// </summary>
        public void Shutdown()
        {
            Phase = AuthorityServicePhase.ShuttingDown;
            _states.Clear();
            _records.Clear();
            _carrierZones.Clear();
            _busyZones.Clear();
            Generation = AuthorityGeneration.CreateRandom();
        }

        public bool TryGetRecord(ZoneKey key, out AuthorityZoneRecord record) { return _records.TryGetValue(key, out record); }
        internal bool TryGetCarrierZone(AuthorityCarrierId carrier, out ZoneKey key) { return _carrierZones.TryGetValue(carrier, out key); }

        /// <summary>
        /// Compare-and-swap on a zone's carrier: it fails unless the current carrier equals
        /// expected. Rebinding to the same carrier succeeds without change, and a replacement
        /// already bound to any zone is refused. It is also allowed while Loading.
        /// </summary>
        internal bool TryRebindCarrier(ZoneKey key, AuthorityCarrierId expected, AuthorityCarrierId replacement)
        {
            if (Phase == AuthorityServicePhase.ShuttingDown || replacement.IsNone ||
                !_records.TryGetValue(key, out AuthorityZoneRecord record) || !record.Carrier.Equals(expected)) return false;
            if (record.Carrier.Equals(replacement)) return true;
            if (_carrierZones.ContainsKey(replacement)) return false;
            // The new mapping is added before the old one is removed; the ContainsKey check above
            // makes the Add safe.
            _carrierZones.Add(replacement, key);
            _carrierZones.Remove(expected);
            record.RebindCarrier(replacement);
            return true;
        }

        public IReadOnlyList<ZoneKey> GetRecordKeys()
        {
            // Returns a sorted copy, so callers get a stable order that does not follow later
            // changes to the records.
            var keys = new List<ZoneKey>(_records.Keys);
            keys.Sort();
            return keys;
        }

        public bool IsMaterialized(ZoneKey key) { return _states.ContainsKey(key); }

        /// <summary>
        /// Hides states whose record is blocked or baseline-dirty even when they are materialized;
        /// TryMaterialize is the path that rebases such a zone back into view. A successful lookup
        /// counts as a use for eviction.
        /// </summary>
        public bool TryGetState(ZoneKey key, out AuthorityZoneState state)
        {
            state = null;
            if (Phase == AuthorityServicePhase.Ready &&
                _records.TryGetValue(key, out AuthorityZoneRecord record) &&
                !record.IsBlocked && !record.BaselineDirty && _states.TryGetValue(key, out state))
            {
                Touch(state);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Advances a Clean record's generation/input identity without retaining a full baseline.
        /// Used at startup when the saved record matches the current deterministic baseline.
        /// </summary>
        public bool TryPrimeRecordBaseline(ZoneKey key, HeadlessBaselineResult baseline, out AuthorityFailure failure)
        {
            failure = AuthorityFailure.None;
            if (Phase != AuthorityServicePhase.Loading || baseline == null ||
                !_records.TryGetValue(key, out AuthorityZoneRecord record))
            {
                // A wrong phase, a null baseline and an unknown key all report AuthorityNotReady.
                failure = AuthorityFailure.AuthorityNotReady;
                return false;
            }
            if (record.IsBlocked) { failure = AuthorityFailure.ZoneBlocked; return false; }
            if (!ValidateOverlay(record.Overlay, baseline, out string reason))
            {
                // An overlay that does not fit the baseline blocks the record, and later
                // materialization then refuses it with ZoneBlocked.
                record.Block(reason);
                failure = AuthorityFailure.ZoneBlocked;
                return false;
            }
            record.PrimeBaseline(baseline);
            return true;
        }

        /// <summary>
        /// Requires Ready. An existing record for the key is returned as success, even if the
        /// carrier or baseline given here differ from it. A new record starts with an empty overlay
        /// on the baseline floor at sequence 0 and revision 0, with the baseline's initial scan
        /// range.
        /// </summary>
        public bool TryCreateVirginRecord(
            ZoneKey key, AuthorityCarrierId carrier, HeadlessBaselineResult baseline,
            out AuthorityZoneRecord record, out AuthorityFailure failure)
        {
            record = null;
            failure = PhaseFailure();
            if (failure != AuthorityFailure.None) return false;
            if (_records.TryGetValue(key, out record)) return true;
            if (baseline == null || carrier.IsNone || _carrierZones.ContainsKey(carrier) ||
                !SparseOverlayDocument.TryCreate(
                baseline.Floor, 0, new Dictionary<Int3, sbyte[]>(), out SparseOverlayDocument empty))
            {
                // A none carrier, a carrier bound to another zone and a failed empty-overlay
                // creation are all reported as InvalidBaseline.
                failure = AuthorityFailure.InvalidBaseline;
                return false;
            }
            record = AuthorityZoneRecord.CreateHealthy(key, carrier, empty);
            record.InstallPrepared(empty, baseline.InputFingerprint, record.CopyPersistenceValue(),
                0, baseline, baseline.InitialScanLo, baseline.InitialScanHi);
            _records.Add(key, record);
            _carrierZones.Add(carrier, key);
            return true;
        }

        public bool TryMaterialize(ZoneKey key, HeadlessBaselineResult baseline,
            out AuthorityZoneState state, out AuthorityFailure failure)
        {
            return TryMaterialize(key, baseline, out state, out failure, out _);
        }

        /// <summary>
        /// Builds or refreshes the in-memory state for a zone. baselineTransition is non-null only
        /// when a rebase changed the canonical snapshot; a rebase that ends as NoOp still counts as
        /// success.
        /// </summary>
        public bool TryMaterialize(ZoneKey key, HeadlessBaselineResult baseline,
            out AuthorityZoneState state, out AuthorityFailure failure,
            out AuthorityZoneTransition baselineTransition)
        {
            state = null;
            baselineTransition = null;
            failure = PhaseFailure();
            if (failure != AuthorityFailure.None) return false;
            if (baseline == null) { failure = AuthorityFailure.InvalidBaseline; return false; }

            // Already materialized: only the baseline identity needs checking against the one
            // offered.
            if (_states.TryGetValue(key, out state))
            {
                if (!_records.TryGetValue(key, out AuthorityZoneRecord liveRecord))
                {
                    failure = AuthorityFailure.ZoneUninitialized;
                    return false;
                }
                if (liveRecord.BaselineDirty || !state.Baseline.InputFingerprint.Equals(baseline.InputFingerprint))
                {
                    // The record is marked dirty before the rebase so that, if Rebase refuses (for
                    // example because the zone is busy), it is not left looking current.
                    liveRecord.MarkBaselineDirty();
                    AuthorityCommitResult rebase = Rebase(key, baseline);
                    if (!rebase.Committed && !rebase.NoOp) { failure = rebase.Failure; state = null; return false; }
                    baselineTransition = rebase.Transition;
                }
                Touch(state);
                return true;
            }
            if (!_records.TryGetValue(key, out AuthorityZoneRecord record))
            {
                failure = AuthorityFailure.ZoneUninitialized;
                return false;
            }
            if (record.IsBlocked) { failure = AuthorityFailure.ZoneBlocked; return false; }

            // A rebase is needed when the record is dirty or was last prepared against a different
            // fingerprint. The field is then rebuilt on the retained baseline the overlay was
            // written against, and Rebase moves it forward afterwards.
            bool rebaseRequired = record.BaselineDirty ||
                (record.BaselineFingerprint != null && !record.BaselineFingerprint.Equals(baseline.InputFingerprint));
            HeadlessBaselineResult retainedBaseline = rebaseRequired ? record.RetainedBaseline : baseline;
            // Without a retained baseline there is nothing older to rebuild from, so the offered
            // baseline is used directly and no rebase follows.
            if (retainedBaseline == null)
            {
                retainedBaseline = baseline;
                rebaseRequired = false;
            }
            if (!ValidateOverlay(record.Overlay, retainedBaseline, out string reason))
            {
                record.Block(reason);
                failure = AuthorityFailure.ZoneBlocked;
                return false;
            }
            // This may evict another zone, and that eviction stays in effect even if building this
            // zone fails below.
            if (!EnsureCapacity()) { failure = AuthorityFailure.CapacityExhausted; return false; }

            VoxelField field;
            int scanLo0;
            int scanHi0;
            VoxelSnapshotDocument full;
            AuthorityBaselineDocument baselineDocument;
            VoxelSnapshotDigest digest;
            try
            {
                // The floor may be lowered first to reach the overlay's floor, then the overlay is
                // applied. Operation sequence and combined digest describe the resulting field,
                // not the bare baseline.
                field = CreateMaterializedField(retainedBaseline, record.Overlay,
                    out scanLo0, out scanHi0);
                record.Overlay.ApplyTo(field);
                field.Compact();
                full = FullFieldDocument.Freeze(field, record.OperationSequence);
                baselineDocument = new AuthorityBaselineDocument(
                    retainedBaseline, full.Floor);
                digest = AuthorityFullSnapshot.ComputeDigest(
                    full.Digest, baselineDocument.Digest);
            }
            catch { failure = AuthorityFailure.PreparationFailed; return false; }
            // Stored scan bounds are preferred. As an example, stored bounds 0..200 and a build
            // range of -16..180 give -16..200.
            ResolveScanBounds(record, retainedBaseline, out int scanLo, out int scanHi);
            // MinimumBackingResolution can make the cleared baseline shell extend below
            // the persisted scan watermark. Its applied overlay must still be scanned.
            scanLo = Math.Min(scanLo, scanLo0);
            scanHi = Math.Max(scanHi, scanHi0);
            state = new AuthorityZoneState(key, retainedBaseline, baselineDocument, field,
                full, digest, scanLo, scanHi, record.RuntimeRevision);
            Touch(state);
            // The state has to be in _states before Rebase, because Rebase looks it up there; it
            // is removed again if the rebase refuses.
            _states.Add(key, state);
            if (rebaseRequired)
            {
                AuthorityCommitResult result = Rebase(key, baseline);
                if (!result.Committed && !result.NoOp)
                {
                    failure = result.Failure;
                    _states.Remove(key);
                    state = null;
                    return false;
                }
                baselineTransition = result.Transition;
            }
            else
            {
                // No rebase ran, so the record is stamped with the offered baseline identity and
                // the final scan bounds at its unchanged revision.
                record.InstallPrepared(record.Overlay, baseline.InputFingerprint,
                    record.CopyPersistenceValue(), record.RuntimeRevision, baseline,
                    state.ScanLo, state.ScanHi);
            }
            return true;
        }

        /// <summary>
        /// Applies one mutation transactionally. The live field is only replaced at the end, so
        /// every refusal leaves the record and state as they were. Result is either a committed new
        /// revision and sequence with a transition, a NoOp at the current revision, or a refusal.
        /// </summary>
        public AuthorityCommitResult Commit(ZoneKey key, AuthorityMutation mutation)
        {
            LastCommitProfile = default;
            AuthorityFailure phaseFailure = PhaseFailure();
            if (phaseFailure != AuthorityFailure.None) return Refused(phaseFailure);
            if (mutation == null) return Refused(AuthorityFailure.InvalidMutation);
            if (!_records.TryGetValue(key, out AuthorityZoneRecord record))
            {
                return Refused(AuthorityFailure.ZoneUninitialized);
            }
            if (record.IsBlocked) return Refused(AuthorityFailure.ZoneBlocked);
            if (record.BaselineDirty) return Refused(AuthorityFailure.BaselineDirty);
            if (!_states.TryGetValue(key, out AuthorityZoneState state))
            {
                return Refused(AuthorityFailure.ZoneUninitialized);
            }
            // Both counters are incremented below, so they are refused at their maximum instead of
            // overflowing.
            if (record.OperationSequence == int.MaxValue) return Refused(AuthorityFailure.SequenceExhausted, state, record);
            if (state.Revision == ulong.MaxValue) return Refused(AuthorityFailure.RevisionExhausted, state, record);
            // Marking the zone busy also shields it from eviction while the mutation runs; the
            // finally block clears the mark.
            if (!_busyZones.Add(key)) return Refused(AuthorityFailure.StalePreparation, state, record);

            AuthorityCommitProfile profile = default;
            // stage names the step currently timed; the finally block adds the remaining elapsed
            // time to that stage, so a refusal still records how long the failing stage ran.
            AuthorityCommitStage stage = AuthorityCommitStage.Clone;
            long start = Stopwatch.GetTimestamp();
            try
            {
                // The mutation works on a clone, so a throwing or refused mutation cannot corrupt
                // state.Field.
                VoxelField working = HeadlessVoxelField.Clone(state.Field);
                long beforeMutation = Stopwatch.GetTimestamp();
                profile.CloneTicks = beforeMutation - start;
                stage = AuthorityCommitStage.Mutation;
                start = beforeMutation;
                AuthorityWorkingCopy workingView = new AuthorityWorkingCopy(
                    working, state.ScanLo, state.ScanHi);
                working.BeginCommitBrickTracking();
                IReadOnlyCollection<Int3> changedCoordinates;
                try
                {
                    mutation(workingView);
                    changedCoordinates = working.EndCommitBrickTracking();
                    long afterMutation = Stopwatch.GetTimestamp();
                    profile.MutationTicks = afterMutation - start;
                    stage = AuthorityCommitStage.Snapshot;
                    start = afterMutation;
                }
                catch
                {
                    // Tracking is ended on the failure path too before the commit is refused.
                    working.EndCommitBrickTracking();
                    return Refused(AuthorityFailure.PreparationFailed, state, record);
                }
                try
                {
                    var floor = working.Floor;
                    bool floorChanged = !floor.Equals(state.Field.Floor);
                    // A floor change can affect every brick, so the whole field is compacted;
                    // otherwise only the tracked bricks are.
                    if (floorChanged) working.Compact();
                    else working.Compact(changedCoordinates);
                    // Neither addition can overflow after the exhaustion checks above.
                    int sequence = record.OperationSequence + 1;
                    ulong revision = state.Revision + 1;
                    // With an unchanged floor the new document is derived incrementally from the
                    // previous one, touching only the changed bricks.
                    VoxelSnapshotDocument full = floorChanged
                        ? FullFieldDocument.Freeze(working, sequence)
                        : FullFieldDocument.FreezeChanged(
                            working, state.FullDocument, changedCoordinates, sequence);
                    if (!VoxelSnapshotPatch.TryCreate(state.FullDocument, full, out VoxelSnapshotPatch patch))
                        return Refused(AuthorityFailure.InvalidMutation, state, record);
                    // An empty patch with a moved floor is still a real change and falls through
                    // to a normal commit.
                    if (patch.RemovedBricks.Count == 0 && patch.UpsertedBricks.Count == 0)
                    {
                        floor = working.Floor;
                        if (floor.Equals(state.FullDocument.Floor))
                        {
                            // BeginCommitBrickTracking conservatively records every physical brick
                            // touched by the transactional API even when the finished scratch field
                            // has no semantic metadata, subvoxel, tool-mark, or cell delta from its
                            // baseline. The document delta above is therefore the exact authority
                            // condition: an identical floor and production response must be a NoOp.
                            if (!PublicationIsCurrent(key, record, state)) return Refused(AuthorityFailure.StalePreparation, state, record);
                            return new AuthorityCommitResult(false, true, AuthorityFailure.None,
                                state.Revision, record.OperationSequence, null);
                        }
                    }
                    // The baseline document keeps its baseline but takes the new floor, and the
                    // digest covers both documents, so a floor-only change alters the digest.
                    AuthorityBaselineDocument newBaselineDocument =
                        state.BaselineDocument.WithFloor(full.Floor);
                    VoxelSnapshotDigest digest = AuthorityFullSnapshot.ComputeDigest(
                        full.Digest, newBaselineDocument.Digest);
                    // Bricks are 16 cells tall: brick Y=-3 covers cells -48..-33, so the scan
                    // range grows to include them.
                    HashSet<Int3> changed = ChangedCoordinates(patch);
                    int scanLo = workingView.ScanLo;
                    int scanHi = workingView.ScanHi;
                    foreach (Int3 coordinate in changed)
                    {
                        int minimumY = coordinate.Y << 4;
                        scanLo = Math.Min(scanLo, minimumY);
                        scanHi = Math.Max(scanHi, minimumY + 15);
                    }
                    // Refused as InvalidMutation if any of these hold: more than 4096 changed
                    // bricks, a brick outside the zone's columns or vertical band, a floor with
                    // different horizontal bounds or outside 1024 below the baseline floor, a scan
                    // range outside the band or narrower than before, or a scan start above the
                    // floor.
                    const int maxPersistedChangedBricks = 4096;
                    if (changed.Count > maxPersistedChangedBricks ||
                        !AllCoordinatesBelongToZone(changed, state.Baseline) ||
                        !FloorBelongsToZone(working.Floor, state.Baseline.Floor) ||
                        scanLo < MinimumAuthorityY(state.Baseline) ||
                        scanHi > MaximumAuthorityY(state.Baseline) ||
                        scanLo > state.ScanLo || scanHi < state.ScanHi || scanLo > working.Floor.Y)
                        return Refused(AuthorityFailure.InvalidMutation, state, record);
                    long afterSnapshot = Stopwatch.GetTimestamp();
                    profile.SnapshotTicks = afterSnapshot - start;
                    stage = AuthorityCommitStage.Persistence;
                    start = afterSnapshot;
                    var persisted = new Dictionary<Int3, sbyte[]>(changed.Count);
                    // Each changed brick, including a removed one, is saved as its full 4096
                    // effective values read through the field, not as a diff.
                    foreach (Int3 coordinate in changed) persisted.Add(coordinate, CopyEffectiveBrick(working, coordinate));
                    // The new overlay carries the new sequence; it is encoded here so persistence
                    // bytes and overlay are installed together.
                    if (!record.Overlay.TryReplaceOwned(working.Floor, sequence, persisted, out SparseOverlayDocument overlay))
                        return Refused(AuthorityFailure.PreparationFailed, state, record);
                    if (!AuthorityPersistenceCodec.TryEncode(overlay, out byte[] encoded))
                        return Refused(AuthorityFailure.PreparationFailed, state, record);
                    long afterPersistence = Stopwatch.GetTimestamp();
                    profile.PersistenceTicks = afterPersistence - start;
                    stage = AuthorityCommitStage.Publication;
                    start = afterPersistence;
                    // The transition carries the patch from the old to the new document; the final
                    // flag is false here and true in Rebase.
                    var transition = new AuthorityZoneTransition(
                        state.Revision, revision, state.SnapshotDigest, digest, patch, false);
                    // The mutation callback may have called back into the service, for example
                    // Shutdown or MarkBaselineDirty, so the record and state must still be the
                    // same live, clean instances before anything is installed.
                    if (!PublicationIsCurrent(key, record, state)) return Refused(AuthorityFailure.StalePreparation, state, record);
                    // Record first, then state, both at the same revision and scan bounds, so a
                    // later materialization from the record matches this state.
                    record.InstallPrepared(overlay, state.Baseline.InputFingerprint,
                        encoded, revision, state.Baseline, scanLo, scanHi);
                    state.Install(revision, state.Baseline, newBaselineDocument, working, full,
                        digest, scanLo, scanHi);
                    Touch(state);
                    return new AuthorityCommitResult(true, false, AuthorityFailure.None,
                        revision, sequence, transition);
                }
                catch
                {
                    return Refused(AuthorityFailure.PreparationFailed, state, record);
                }
            }
            finally
            {
                // Time since the last stage boundary; for a successful commit this is the
                // publication time.
                long elapsed = Stopwatch.GetTimestamp() - start;
                switch (stage)
                {
                    case AuthorityCommitStage.Clone: profile.CloneTicks = elapsed; break;
                    case AuthorityCommitStage.Mutation: profile.MutationTicks = elapsed; break;
                    case AuthorityCommitStage.Snapshot: profile.SnapshotTicks = elapsed; break;
                    case AuthorityCommitStage.Persistence: profile.PersistenceTicks = elapsed; break;
                    case AuthorityCommitStage.Publication: profile.PublicationTicks = elapsed; break;
                }
                LastCommitProfile = profile;
                _busyZones.Remove(key);
            }
        }

        /// <summary>
        /// Moves a materialized zone onto a new baseline, keeping player edits. Unlike Commit it
        /// accepts a baseline-dirty record, because this is the path that resolves that flag, and
        /// it runs no callback, so no currency check comes before installing.
        /// </summary>
        public AuthorityCommitResult Rebase(ZoneKey key, HeadlessBaselineResult newBaseline)
        {
            AuthorityFailure phaseFailure = PhaseFailure();
            if (phaseFailure != AuthorityFailure.None) return Refused(phaseFailure);
            if (!_records.TryGetValue(key, out AuthorityZoneRecord record))
            {
                return Refused(AuthorityFailure.ZoneUninitialized);
            }
            if (record.IsBlocked) return Refused(AuthorityFailure.ZoneBlocked);
            if (!_states.TryGetValue(key, out AuthorityZoneState state))
            {
                return Refused(AuthorityFailure.ZoneUninitialized);
            }
            if (state.Revision == ulong.MaxValue) return Refused(AuthorityFailure.RevisionExhausted, state, record);
            if (newBaseline == null) return Refused(AuthorityFailure.InvalidBaseline, state, record);
            // Also refuses while a Commit on this zone is in progress, including a call made from
            // inside its mutation.
            if (!_busyZones.Add(key)) return Refused(AuthorityFailure.StalePreparation, state, record);
            try
            {
                VoxelField field = HeadlessVoxelField.Clone(state.Field);
                var touched = new HashSet<Int3>();
                // Only bricks the overlay owns are treated as edited; all other cells follow the
                // new baseline.
                foreach (VoxelSnapshotBrick overlayBrick in record.Overlay.Bricks) touched.Add(overlayBrick.Coordinate);
                BaselineRebaser.Result rebase;
                try
                {
                    rebase = BaselineRebaser.Rebase(
                        field, state.Baseline, newBaseline, touched, state.ScanLo, state.ScanHi);
                    // Even when nothing changes, record and state adopt the new baseline identity
                    // at the same revision, so the fingerprint check in TryMaterialize stops
                    // asking for a rebase.
                    if (!rebase.AnyChange)
                    {
                        record.InstallPrepared(record.Overlay, newBaseline.InputFingerprint,
                            record.CopyPersistenceValue(), state.Revision,
                            newBaseline, state.ScanLo, state.ScanHi);
                        state.Install(state.Revision, newBaseline, state.BaselineDocument, state.Field,
                            state.FullDocument, state.SnapshotDigest, state.ScanLo, state.ScanHi);
                        return new AuthorityCommitResult(false, true, AuthorityFailure.None,
                            state.Revision, record.OperationSequence, null);
                    }
                    // Edited bricks that the rebaser found redundant are not re-saved; they are
                    // passed as removals so the overlay drops them.
                    Dictionary<Int3, sbyte[]> persisted = new Dictionary<Int3, sbyte[]>(
                        rebase.TouchedEditedBricks.Count - rebase.RedundantEditedBricks.Count);
                    foreach (Int3 coordinate in rebase.TouchedEditedBricks)
                        if (!rebase.RedundantEditedBricks.Contains(coordinate))
                            persisted.Add(coordinate, CopyEffectiveBrick(field, coordinate));
                    // A rebase keeps the operation sequence; only player commits advance it.
                    if (!record.Overlay.TryReplaceOwned(field.Floor, record.OperationSequence,
                        persisted, rebase.RedundantEditedBricks, out SparseOverlayDocument overlay))
                        return Refused(AuthorityFailure.PreparationFailed, state, record);
                    if (!AuthorityPersistenceCodec.TryEncode(overlay, out byte[] encoded))
                        return Refused(AuthorityFailure.PreparationFailed, state, record);
                    VoxelSnapshotDocument full = FullFieldDocument.Freeze(field, record.OperationSequence);
                    AuthorityBaselineDocument baselineDocument = new AuthorityBaselineDocument(
                        newBaseline, full.Floor);
                    VoxelSnapshotDigest digest = AuthorityFullSnapshot.ComputeDigest(
                        full.Digest, baselineDocument.Digest);
                    // A source release can be non-empty but visually equivalent after graph
                    // repair. The baseline remains the new identity, while canonical observers
                    // stay at the current revision (NoOp) rather than forcing a redundant upload.
                    bool changed = !digest.Equals(state.SnapshotDigest);
                    // The revision check above keeps this increment from overflowing.
                    ulong revision = changed ? state.Revision + 1 : state.Revision;
                    AuthorityZoneTransition transition = changed
                        ? new AuthorityZoneTransition(state.Revision, revision,
                            state.SnapshotDigest, digest, null, true)
                        : null;
                    record.InstallPrepared(overlay, newBaseline.InputFingerprint,
                        encoded, revision, newBaseline, rebase.ScanLo, rebase.ScanHi);
                    state.Install(revision, newBaseline, baselineDocument, field, full,
                        digest, rebase.ScanLo, rebase.ScanHi);
                    Touch(state);
                    // Committed when the digest changed, NoOp otherwise; in both cases the new
                    // baseline and overlay are already installed.
                    return new AuthorityCommitResult(changed, !changed,
                        AuthorityFailure.None, revision, record.OperationSequence, transition);
                }
                catch { return Refused(AuthorityFailure.PreparationFailed, state, record); }
            }
            finally { _busyZones.Remove(key); }
        }

        /// <summary>
        /// Works in any phase; false only when the key has no record. A dirty record is hidden from
        /// TryGetState and refused by Commit until a rebase.
        /// </summary>
        public bool MarkBaselineDirty(ZoneKey key)
        {
            if (!_records.TryGetValue(key, out AuthorityZoneRecord record)) return false;
            record.MarkBaselineDirty();
            return true;
        }

        /// <summary>
        /// Only Ready returns None; every other phase refuses with the matching failure.
        /// </summary>
        private AuthorityFailure PhaseFailure()
        {
            if (Phase == AuthorityServicePhase.Loading) return AuthorityFailure.AuthorityNotReady;
            if (Phase == AuthorityServicePhase.ShuttingDown) return AuthorityFailure.AuthorityShuttingDown;
            return AuthorityFailure.None;
        }

        /// <summary>
        /// Reference checks catch a record or state that was replaced, for example through Shutdown
        /// and re-import, or eviction followed by re-materialization, since the caller looked them
        /// up.
        /// </summary>
        private bool PublicationIsCurrent(ZoneKey key, AuthorityZoneRecord record, AuthorityZoneState state)
        {
            return Phase == AuthorityServicePhase.Ready &&
                _records.TryGetValue(key, out AuthorityZoneRecord current) && ReferenceEquals(record, current) &&
                _states.TryGetValue(key, out AuthorityZoneState currentState) && ReferenceEquals(state, currentState) &&
                !record.IsBlocked && !record.BaselineDirty;
        }

        /// <summary>
        /// Evicts until there is room for one more state. With a cap of 2 and two states, one is
        /// evicted. It fails only when every materialized zone is busy.
        /// </summary>
        private bool EnsureCapacity()
        {
            while (_states.Count >= _maxMaterializedZones)
            {
                if (!TryEvictOldest()) return false;
            }
            return true;
        }

        /// <summary>
        /// Chooses the idle state with the smallest access stamp and hands it to its record before
        /// dropping it, so RetainMaterialized receives the state as it was when evicted.
        /// </summary>
        private bool TryEvictOldest()
        {
            AuthorityZoneState victim = null;
            foreach (AuthorityZoneState candidate in _states.Values)
            {
                if (_busyZones.Contains(candidate.Key)) continue;
                if (victim == null || candidate.LastAccess < victim.LastAccess) victim = candidate;
            }
            if (victim == null) return false;
            if (_records.TryGetValue(victim.Key, out AuthorityZoneRecord record)) record.RetainMaterialized(victim);
            return _states.Remove(victim.Key);
        }

        private void Touch(AuthorityZoneState state)
        {
            // unchecked lets the counter wrap instead of throwing.
            unchecked { _accessClock++; }
            state.LastAccess = _accessClock;
        }

        /// <summary>
        /// Builds the baseline field and, when the overlay floor is lower, extends the floor down
        /// to it. Example: baseline floor Y 10 and overlay floor Y 4 give a floor at 4, cells 4..9
        /// backfilled, and scanLo at most 4.
        /// </summary>
        private static VoxelField CreateMaterializedField(HeadlessBaselineResult baseline,
            SparseOverlayDocument overlay, out int scanLo, out int scanHi)
        {
            VoxelBaselineBuildResult built = HeadlessVoxelField.CreateBuild(baseline);
            VoxelField field = built.Field;
            scanLo = built.ScanLo;
            scanHi = built.ScanHi;
            SolidFloorRule baselineFloor = field.Floor;
            int requiredFloor = Math.Min(baselineFloor.Y, overlay.Floor.Y);
            if (requiredFloor < baselineFloor.Y)
            {
                // The clone is taken before SetFloor so the backfill reads the generated values
                // from before the floor moved.
                VoxelField generated = HeadlessVoxelField.Clone(field);
                field.SetFloor(new SolidFloorRule(requiredFloor,
                    baselineFloor.X0, baselineFloor.X1, baselineFloor.Z0, baselineFloor.Z1));
                // Backfill covers a width-by-width square of columns from the floor's X0/Z0
                // corner.
                BackfillGeneratedUnstored(field, generated, baseline.Input.Width,
                    baselineFloor.X0, baselineFloor.Z0, requiredFloor, baselineFloor.Y - 1);
                scanLo = Math.Min(scanLo, requiredFloor);
            }
            return field;
        }

        // VoxelField cannot enumerate its implicit generated region, and MinimumBackingResolution
        // clears any hidden shell it creates. Only the soil/rock band below THIS zone's authored
        // floor has durable history here: overlays above it are player-owned policy and must not
        // reconstruct a sparse below-floor generator from another zone. Existing owned bricks
        // are still the only authority for their cells, including any player carves there.
        private static void BackfillGeneratedUnstored(VoxelField field, VoxelField generated,
            int width, int originX, int originZ, int yLo, int yHi)
        {
            // Stored bricks are collected before any writes, so bricks that Set creates during the
            // backfill do not stop later cells in them from being filled.
            HashSet<Int3> stored = new HashSet<Int3>();
            foreach (KeyValuePair<Int3, Brick> pair in field.Bricks) stored.Add(pair.Key);
            for (int z = 0; z < width; z++)
                for (int x = 0; x < width; x++)
                    for (int y = yLo; y <= yHi; y++)
                    {
                        Int3 coordinate = new Int3(originX + x, y, originZ + z);
                        if (!stored.Contains(VoxelField.BrickCoord(coordinate)))
                            field.Set(coordinate, generated.Get(coordinate));
                    }
        }

        /// <summary>
        /// Checks a persisted overlay against a baseline. The floor must have the same horizontal
        /// bounds, or bounds exactly one larger on X1 and Z1, and a Y within 1024 of the baseline
        /// floor either way. The first failure gives the reason.
        /// </summary>
        private static bool ValidateOverlay(SparseOverlayDocument overlay,
            HeadlessBaselineResult baseline, out string reason)
        {
            reason = null;
            SolidFloorRule overlayFloor = overlay.Floor;
            SolidFloorRule baselineFloor = baseline.Floor;
            bool sameHorizontalBounds = overlayFloor.X0 == baselineFloor.X0 &&
                overlayFloor.X1 == baselineFloor.X1 && overlayFloor.Z0 == baselineFloor.Z0 &&
                overlayFloor.Z1 == baselineFloor.Z1;
            bool exactlyCorrectedFloor = overlayFloor.X0 == baselineFloor.X0 &&
                overlayFloor.X1 == baselineFloor.X1 + 1 && overlayFloor.Z0 == baselineFloor.Z0 &&
                overlayFloor.Z1 == baselineFloor.Z1 + 1;
            // The subtraction is done in long so extreme floor values cannot overflow before the
            // range check.
            long floorDelta = (long)overlayFloor.Y - baselineFloor.Y;
            if ((!sameHorizontalBounds && !exactlyCorrectedFloor) ||
                floorDelta < -1024 || floorDelta > 1024)
            {
                reason = "persisted overlay floor is outside zone bounds";
                return false;
            }
            int minimumY = MinimumAuthorityY(baseline);
            int maximumY = MaximumAuthorityY(baseline);
            foreach (VoxelSnapshotBrick brick in overlay.Bricks)
            {
                Int3 c = brick.Coordinate;
                int minX = c.X << 4;
                int minY = c.Y << 4;
                int minZ = c.Z << 4;
                // A brick's full 16-cell footprint must fit the zone columns: brick X=2 spans
                // 32..47, so it needs X0 at most 32 and X1 at least 47. Vertically, a brick only
                // has to overlap the authority band.
                if (minX < baselineFloor.X0 || minX + 15 > baselineFloor.X1 ||
                    minZ < baselineFloor.Z0 || minZ + 15 > baselineFloor.Z1 || minY + 15 < minimumY || minY > maximumY)
                {
                    reason = "persisted overlay brick is outside zone bounds";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Without stored bounds the range is rebuilt from the baseline's initial scan range,
        /// lowered to the overlay floor and widened to cover every overlay brick.
        /// </summary>
        private static void ResolveScanBounds(AuthorityZoneRecord record,
            HeadlessBaselineResult baseline, out int scanLo, out int scanHi)
        {
            if (record.HasScanBounds)
            {
                scanLo = record.ScanLo;
                scanHi = record.ScanHi;
                return;
            }
            scanLo = Math.Min(baseline.InitialScanLo, record.Overlay.Floor.Y);
            scanHi = baseline.InitialScanHi;
            foreach (VoxelSnapshotBrick brick in record.Overlay.Bricks)
            {
                int minimumY = brick.Coordinate.Y << 4;
                scanLo = Math.Min(scanLo, minimumY);
                scanHi = Math.Max(scanHi, minimumY + 15);
            }
        }

        /// <summary>
        /// A coordinate both removed and upserted is counted once.
        /// </summary>
        private static HashSet<Int3> ChangedCoordinates(VoxelSnapshotPatch patch)
        {
            HashSet<Int3> result = new HashSet<Int3>();
            foreach (Int3 removed in patch.RemovedBricks) result.Add(removed);
            foreach (VoxelSnapshotBrick upserted in patch.UpsertedBricks) result.Add(upserted.Coordinate);
            return result;
        }

        /// <summary>
        /// Stricter than ValidateOverlay only in that each coordinate must also pass
        /// IsSafeBrickCoord before the shift-based bounds checks; the footprint and vertical rules
        /// are the same.
        /// </summary>
        private static bool AllCoordinatesBelongToZone(IEnumerable<Int3> coordinates, HeadlessBaselineResult baseline)
        {
            SolidFloorRule floor = baseline.Floor;
            int minimumY = MinimumAuthorityY(baseline);
            int maximumY = MaximumAuthorityY(baseline);
            foreach (Int3 coordinate in coordinates)
            {
                if (!VoxelBlob.IsSafeBrickCoord(coordinate)) return false;
                int x = coordinate.X << 4;
                int y = coordinate.Y << 4;
                int z = coordinate.Z << 4;
                if (x < floor.X0 || x + 15 > floor.X1 || z < floor.Z0 || z + 15 > floor.Z1) return false;
                if (y + 15 < minimumY || y > maximumY) return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike ValidateOverlay, only identical horizontal bounds are accepted, and the floor may
        /// fall by up to 1024 but never rise above the baseline floor.
        /// </summary>
        private static bool FloorBelongsToZone(SolidFloorRule floor, SolidFloorRule baseline)
        {
            return floor.X0 == baseline.X0 && floor.X1 == baseline.X1 &&
                floor.Z0 == baseline.Z0 && floor.Z1 == baseline.Z1 &&
                floor.Y <= baseline.Y && floor.Y >= baseline.Y - 1024;
        }

        /// <summary>
        /// The authority band runs from 1024 below the baseline floor to 1024 above its initial
        /// scan top; for floor 0 and scan top 200 that is -1024..1224.
        /// </summary>
        private static int MinimumAuthorityY(HeadlessBaselineResult baseline)
        {
            return baseline.Floor.Y - 1024;
        }

        private static int MaximumAuthorityY(HeadlessBaselineResult baseline)
        {
            return baseline.InitialScanHi + 1024;
        }

        private static sbyte[] CopyEffectiveBrick(VoxelField field, Int3 coordinate)
        {
            // 16 x 16 x 16 = 4096 cells, ordered by Brick.Index; reading through Get captures
            // values that are not held in stored bricks as well.
            sbyte[] values = new sbyte[4096];
            int minX = coordinate.X << 4;
            int minY = coordinate.Y << 4;
            int minZ = coordinate.Z << 4;
            for (int z = 0; z < 16; z++)
            for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
                values[Brick.Index(x, y, z)] = field.Get(new Int3(minX + x, minY + y, minZ + z));
            return values;
        }

        /// <summary>
        /// Neither committed nor NoOp; revision and sequence are reported as 0 when no state or
        /// record was found.
        /// </summary>
        private static AuthorityCommitResult Refused(AuthorityFailure failure,
            AuthorityZoneState state = null, AuthorityZoneRecord record = null)
        {
            return new AuthorityCommitResult(false, false, failure,
                state?.Revision ?? 0, record?.OperationSequence ?? 0, null);
        }
    }
}
