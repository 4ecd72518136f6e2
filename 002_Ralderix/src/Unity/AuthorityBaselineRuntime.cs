/*
 * Connects the core authority service to the game's object store and terrain on the server. The
 * resolver turns a zone key into authority state: it reuses the service's state when it can.
 * Otherwise it extracts a headless baseline from the terrain inputs in the zone's sector, finds or
 * creates the one persistent carrier object at the zone centre, and asks the service to
 * materialize. The transition sink forwards committed transitions to the server transport. The
 * lifecycle collects change and destroy observations for input objects between ticks, maps them to
 * the zones they can affect, marks those baselines dirty and re-resolves the zones that were
 * materialized. The executor runs server-side consequences such as loot spawns and torn chunks,
 * and colours torn chunks from the authoritative zone state.
 */
using System;
using System.Collections.Generic;
using Ralderix.Core;
using Ralderix.Patches;

namespace Ralderix.Unity
{
    /// <summary>
    /// Every path from a zone key to live authority state goes through TryResolve, which relies on
    /// the carrier and terrain-input helpers below.
    /// </summary>
    internal sealed class UnityAuthorityZoneResolver : IAuthorityZoneResolver
    {
        /// <summary>
        /// TryRecreateMissingCarrier compares against this exact text to tell a zone that has no
        /// carrier apart from a sector probe that failed for another reason.
        /// </summary>
        internal const string NoOwnedCarrierFailure = "zone has no Ralderix authority carrier";

        private readonly ZoneAuthorityService _service;
        private readonly IAuthorityTransitionSink _transitions;

        internal UnityAuthorityZoneResolver(
            ZoneAuthorityService service,
            IAuthorityTransitionSink transitions)
        {
            _service = service ?? throw new ArgumentNullException("service");
            _transitions = transitions ?? throw new ArgumentNullException("transitions");
        }

        /// <summary>
        /// A zone that has a record and state returns at once. Otherwise the baseline is extracted
        /// first and the carrier is resolved next. An existing record reuses or recreates its
        /// carrier. A new zone finds or creates a carrier and gets a virgin record, with
        /// initializedNow set. Both paths end in TryMaterialize.
        /// </summary>
        public bool TryResolve(
            ZoneKey zone,
            out AuthorityZoneState state,
            out bool initializedNow,
            out AuthorityFailure failure)
        {
            state = null;
            initializedNow = false;
            // Early returns that only log keep InvalidBaseline; the service calls below overwrite
            // failure through out.
            failure = AuthorityFailure.InvalidBaseline;

            AuthorityZoneRecord record;
            bool hasRecord = _service.TryGetRecord(zone, out record);
            // The blocked check comes before state reuse, so a blocked zone never hands out cached
            // state.
            if (hasRecord && record.IsBlocked)
            {
                failure = AuthorityFailure.ZoneBlocked;
                return false;
            }

            // A carrier is a cache and an invariant witness. The service's own
            // baseline, revision, and fingerprint must match before reuse.
            if (hasRecord
                && _service.TryGetState(zone, out state))
            {
                failure = AuthorityFailure.None;
                return true;
            }

            // A record can exist while its carrier is not materialized yet.
            // The same canonical-input rule extracts the baseline either way.
            string inputFailure = null;

            UnityEngine.GameObject compilerPrefab;
            int width;
            float scale;
            ZDO preexistingLegacyCarrier;
            // If TryGetCompilerPrefab fails, the short-circuit leaves inputFailure null and the
            // logged reason falls back to the prefab message. A legacy-carrier failure supplies
            // its own text.
            if (!TryGetCompilerPrefab(out compilerPrefab, out width, out scale)
                || !TryResolveLegacyCarrier(zone, compilerPrefab, out preexistingLegacyCarrier, out inputFailure))
            {
                LogFailure(zone, inputFailure ?? "terrain compiler prefab is unavailable");
                return false;
            }

            HeadlessBaselineResult result;
            string extractionFailure;
            // Extraction runs before any carrier lookup or creation, so a zone whose terrain
            // inputs cannot be read fails without creating a carrier or a record.
            if (!AuthorityHeadlessExtractor.TryBuild(
                zone,
                preexistingLegacyCarrier,
                width,
                scale,
                out result,
                out extractionFailure))
            {
                LogFailure(zone, extractionFailure);
                return false;
            }

            ZDO carrierZdo;
            AuthorityZoneTransition transition = null;
            string carrierFailure;
            // An existing record goes through the full carrier check, which may recreate and
            // rebind a vanished carrier and scrub stale overlay values.
            if (hasRecord)
            {
                if (!TryResolveRecordCarrier(zone, record, out carrierZdo, out carrierFailure))
                {
                    LogFailure(zone, carrierFailure);
                    return false;
                }
            }
            else
            {
                // With no record, allowCreate is true: an empty sector gets a new carrier. A
                // non-canonical carrier, or more than one carrier, fails here instead.
                if (!TryResolveOwnedCarrier(zone, true, out carrierZdo, out carrierFailure))
                {
                    LogFailure(zone, carrierFailure);
                    return false;
                }

                // The new record is bound to the carrier id found or created just above.
                AuthorityCarrierId carrierId = AuthorityAdapters.ToCarrierId(carrierZdo.m_uid);
                AuthorityZoneRecord bootstrapped = default;
                // The service reports failure here through out, and it is not logged.
                if (!_service.TryCreateVirginRecord(
                    zone,
                    carrierId,
                    result,
                    out bootstrapped,
                    out failure))
                {
                    return false;
                }

                // Setting initializedNow also skips the Committed publication further down,
                // because that publication runs only for zones that already had a record.
                initializedNow = true;
            }

            // Both paths reach this step. The transition may stay null if the service supplies
            // none.
            if (!_service.TryMaterialize(
                zone,
                result,
                out state,
                out failure,
                out transition))
            {
                return false;
            }

            // A write-only consumer can still require its own input recreation/recovery
            // while the shared carrier is healthy; its source owner republishes under this
            // peer's current generation, without a new baseline epoch.
            if (!initializedNow)
            {
                // The catch keeps a publication exception from turning a materialized zone into a
                // resolve failure; the state is still returned with true.
                try
                {
                    // A committed record/state remains the authority even if this synchronous
                    // read consumer cannot be republished immediately. The server transport
                    // retains the exact new generation and retries the retained revision.
                    _transitions.Committed(zone, transition, false);
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning($"authority baseline publication failed for {zone}: {ex}");
                }
            }

            return true;
        }

        /// <summary>
        /// Primes an imported record's baseline from the zone's live terrain input. A blocked
        /// record, or a ZoneBlocked priming result, counts as success with nothing primed.
        /// </summary>
        internal bool TryPrimeImportedRecord(ZoneKey zone, out string failure)
        {
            failure = null;
            AuthorityZoneRecord record;
            // An imported zone must already have a record; this method never creates one.
            if (!_service.TryGetRecord(zone, out record))
            {
                failure = "authority record is missing";
                return false;
            }

            if (record.IsBlocked)
            {
                // A failed import intentionally leaves its exact carrier and
                // persisted record as a blocking refusal artifact. First load
                // must not erase that distinction by treating it as unowned.
                return true;
            }

            UnityEngine.GameObject compilerPrefab;
            int width;
            float scale;
            ZDO unowned;
            HeadlessBaselineResult result;
            ZDO carrier;
            // The carrier is resolved first, so a vanished carrier is recreated and rebound before
            // any baseline input is read. The remaining steps run only while the previous one
            // succeeds.
            if (!TryResolveRecordCarrier(zone, record, out carrier, out failure)
                || !TryGetCompilerPrefab(out compilerPrefab, out width, out scale)
                || !TryResolveLegacyCarrier(
                    zone, compilerPrefab, out unowned, out failure)
                || !AuthorityHeadlessExtractor.TryBuild(zone, unowned, width, scale, out result, out failure))
            {
                // TryGetCompilerPrefab writes no failure text, and a successful
                // TryResolveRecordCarrier leaves failure null. So a prefab failure reaches here as
                // null and gets this default message.
                failure = failure
                    ?? "authority baseline inputs are unavailable";
                return false;
            }

            AuthorityFailure priming = default;
            if (!_service.TryPrimeRecordBaseline(zone, result, out priming))
            {
                // ZoneBlocked (the record is, or has just become, blocked): not an error for first load.
                if (priming == AuthorityFailure.ZoneBlocked)
                {
                    return true;
                }

                // Any priming failure other than ZoneBlocked is reported with the service's
                // failure value in the text.
                failure = $"baseline priming failed: {priming}";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs only the carrier half of record resolution, including recreation, rebinding and
        /// scrubbing, without reading terrain input. The resolved carrier itself is discarded.
        /// </summary>
        internal bool TryEnsureRecordCarrier(ZoneKey zone, out string failure)
        {
            AuthorityZoneRecord record;
            if (!_service.TryGetRecord(zone, out record))
            {
                failure = "authority record is missing";
                return false;
            }

            ZDO carrier;
            return TryResolveRecordCarrier(zone, record, out carrier, out failure);
        }

        /// <summary>
        /// Checks, in order, that the recorded carrier exists and is valid, matches the canonical
        /// carrier shape, and is the single carrier found in the zone's sector. Then it scrubs
        /// stale live voxel values stored under its id. A carrier that is missing or invalid goes
        /// to the recreation path instead of failing.
        /// </summary>
        private bool TryResolveRecordCarrier(
            ZoneKey zone,
            AuthorityZoneRecord record,
            out ZDO carrier,
            out string failure)
        {
            carrier = null;
            failure = null;
            if (ZDOMan.instance == null)
            {
                failure = "ZDO store is unavailable";
                return false;
            }

            // The record holds the core carrier id, so the game ID is rebuilt from its UserId and
            // Id parts.
            carrier = ZDOMan.instance.GetZDO(new ZDOID(record.Carrier.UserId, record.Carrier.Id));
            if (carrier == null || !carrier.IsValid())
            {
                return TryRecreateMissingCarrier(zone, record, out carrier, out failure);
            }

            if (!TryValidateOwnedCarrier(zone, carrier, out failure))
            {
                // The validation reason is wrapped with the recorded carrier id, and carrier is
                // cleared so callers never receive a rejected object.
                failure = $"authority record carrier {record.Carrier} is unavailable: {failure}";
                carrier = null;
                return false;
            }

            ZDO owned;
            // allowCreate is false here. A second carrier in the sector makes this fail even
            // though the recorded carrier passed validation.
            if (!TryResolveOwnedCarrier(zone, false, out owned, out failure))
            {
                carrier = null;
                return false;
            }

            // The sector scan must yield exactly the recorded carrier; a different single carrier
            // counts as a mismatch, not a replacement.
            if (owned.m_uid != carrier.m_uid)
            {
                failure = "zone carrier does not match the recorded authority carrier";
                carrier = null;
                return false;
            }

            int scrubbed;
            if (!AuthorityPersistenceRuntime.TryScrubLiveVoxelValues(
                zone, record.Carrier, out scrubbed, out failure))
            {
                carrier = null;
                return false;
            }

            // A positive count is only logged; the carrier is still accepted.
            if (scrubbed > 0)
            {
                Plugin.Log?.LogWarning(
                    $"authority zone {zone} scrubbed {scrubbed} stale live overlay value(s)");
            }

            return true;
        }

        /// <summary>
        /// Replaces a vanished recorded carrier only when the zone holds no carrier at all. A
        /// carrier that is still present is refused rather than adopted, because adopting it would
        /// accept baseline evidence the record never bound to.
        /// </summary>
        private bool TryRecreateMissingCarrier(
            ZoneKey zone,
            AuthorityZoneRecord record,
            out ZDO carrier,
            out string failure)
        {
            carrier = null;
            failure = null;

            AuthorityCarrierId missingCarrier = record.Carrier;
            ZDO existing;
            string existingFailure;
            if (TryResolveOwnedCarrier(zone, false, out existing, out existingFailure))
            {
                failure = $"authority record carrier {missingCarrier} is gone but zone " +
                    $"still holds carrier {existing.m_uid}; refusing to adopt it";
                return false;
            }

            // Only the exact no-carrier failure means the sector is empty. A non-canonical or
            // duplicate carrier, or a sector error, stops recreation.
            if (existingFailure != NoOwnedCarrierFailure)
            {
                failure = $"authority record carrier {missingCarrier} is gone and the zone " +
                    $"cannot be probed safely: {existingFailure}";
                return false;
            }

            ZDO replacement;
            string createFailure;
            // This time allowCreate is true. The scan just before found nothing, so this call
            // creates the replacement.
            if (!TryResolveOwnedCarrier(zone, true, out replacement, out createFailure))
            {
                failure = $"authority record carrier {missingCarrier} is gone and a " +
                    $"replacement could not be created: {createFailure}";
                return false;
            }

            AuthorityCarrierId replacementCarrier = AuthorityAdapters.ToCarrierId(replacement.m_uid);
            // The record is pointed at the replacement before any scrubbing. If a later scrub
            // fails, the rebind above stays in place.
            if (!_service.TryRebindCarrier(zone, missingCarrier, replacementCarrier))
            {
                failure = $"missing authority carrier {missingCarrier} could not be rebound " +
                    $"to {replacementCarrier}";
                return false;
            }

            Plugin.Log?.LogWarning(
                $"[carrier-reconcile] " +
                $"action=recreate zone={zone} previous={missingCarrier} " +
                $"destination={replacementCarrier}");

            // The replacement proves current ownership, so it can also remove commits
            // accidentally written to the former carrier during the outage without
            // accepting its stale baseline or revision evidence.
            int replacementScrubbed;
            int missingScrubbed;
            // Values are scrubbed under the former carrier id first and under the replacement id
            // second. Only the replacement's count is logged.
            if (!AuthorityPersistenceRuntime.TryScrubLiveVoxelValues(
                    zone, missingCarrier, out missingScrubbed, out failure))
            {
                return false;
            }

            if (!AuthorityPersistenceRuntime.TryScrubLiveVoxelValues(
                    zone, replacementCarrier, out replacementScrubbed, out failure))
            {
                return false;
            }

            if (replacementScrubbed > 0)
            {
                Plugin.Log?.LogWarning(
                    $"authority zone {zone} scrubbed {replacementScrubbed} stale live overlay value(s)");
            }

            carrier = replacement;
            return true;
        }

        /// <summary>
        /// Reads the first Heightmap in the zone prefab, inactive children included. It needs a
        /// terrain compiler prefab, a width of at least 1 and a finite, positive scale. On failure
        /// the outputs stay null, 0 and 0.
        /// </summary>
        internal static bool TryGetCompilerPrefab(
            out UnityEngine.GameObject prefab,
            out int width,
            out float scale)
        {
            prefab = null;
            width = 0;
            scale = 0f;
            ZoneSystem zoneSystem = ZoneSystem.instance;
            if (zoneSystem == null || zoneSystem.m_zonePrefab == null)
            {
                return false;
            }

            Heightmap heightmap = zoneSystem.m_zonePrefab.GetComponentInChildren<Heightmap>(true);
            if (heightmap == null
                || heightmap.m_terrainCompilerPrefab == null
                || heightmap.m_width < 1
                || !AuthorityAdapters.Finite(heightmap.m_scale)
                || heightmap.m_scale <= 0f)
            {
                return false;
            }

            prefab = heightmap.m_terrainCompilerPrefab;
            width = heightmap.m_width;
            scale = heightmap.m_scale;
            return true;
        }

        /// <summary>
        /// Scans the zone's sector for objects with the carrier prefab hash. Each match must pass
        /// canonical validation, and a second match fails the whole call. When nothing matches, it
        /// either reports NoOwnedCarrierFailure or, with allowCreate set, creates a new carrier.
        /// </summary>
        internal static bool TryResolveOwnedCarrier(
            ZoneKey zone,
            bool allowCreate,
            out ZDO carrier,
            out string failure)
        {
            carrier = null;
            failure = null;
            Vector2s sector;
            if (!AuthorityHeadlessExtractor.TryGetSector(zone, 0, out sector, out failure))
            {
                return false;
            }

            UnityEngine.GameObject prefab;
            if (ZDOMan.instance == null || !AuthorityCarrierPrefab.TryGet(out prefab))
            {
                failure = "Ralderix authority carrier prefab is unavailable";
                return false;
            }

            var objects = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(sector, new SimulationDistance(0, 0, true), objects, null);

            foreach (ZDO candidate in objects)
            {
                if (candidate == null || !candidate.IsValid()
                    || candidate.GetPrefab() != AuthorityCarrierPrefab.Hash)
                {
                    continue;
                }

                // A non-canonical carrier aborts the scan instead of being skipped, so a moved or
                // altered carrier blocks resolution rather than letting a second one be created
                // beside it.
                if (!TryValidateOwnedCarrier(zone, candidate, out failure))
                {
                    return false;
                }

                // On the second valid match both results are cleared, so callers get no carrier
                // together with the duplicate failure.
                if (carrier != null)
                {
                    carrier = null;
                    failure = "zone has multiple Ralderix authority carriers";
                    return false;
                }
                carrier = candidate;
            }

            if (carrier != null)
            {
                return true;
            }

            if (!allowCreate)
            {
                failure = NoOwnedCarrierFailure;
                return false;
            }

            // The new carrier is set from the prefab's network view to the same position,
            // persistence, type, distance flag, prefab hash and identity rotation that
            // TryValidateOwnedCarrier compares.
            ZNetView source = prefab.GetComponent<ZNetView>();
            UnityEngine.Vector3 position = ZoneSystem.GetZonePos(sector);
            carrier = ZDOMan.instance.CreateNewZDO(position, AuthorityCarrierPrefab.Hash);
            carrier.Persistent = true;
            carrier.Type = source.m_type;
            carrier.Distant = source.m_distant;
            carrier.SetPrefab(AuthorityCarrierPrefab.Hash);
            carrier.SetRotation(UnityEngine.Quaternion.identity);
            return true;
        }

        /// <summary>
        /// Finds terrain-compiler objects in the sector that hold non-empty terrain data. Each one
        /// must sit in canonical form, and all of them must carry byte-identical data. The first
        /// one found is returned. It still succeeds with a null carrier when no such object exists,
        /// and the extractor then receives null.
        /// </summary>
        private static bool TryResolveLegacyCarrier(
            ZoneKey zone,
            UnityEngine.GameObject compilerPrefab,
            out ZDO carrier,
            out string failure)
        {
            carrier = null;
            failure = null;
            Vector2s sector;
            if (!AuthorityHeadlessExtractor.TryGetSector(zone, 0, out sector, out failure))
            {
                return false;
            }

            if (ZDOMan.instance == null || compilerPrefab == null)
            {
                failure = "terrain compiler source is unavailable";
                return false;
            }

            // Objects are matched by the stable hash of the compiler prefab's name, which is the
            // prefab id stored on the objects.
            int legacyPrefab = compilerPrefab.name.GetStableHashCode();
            byte[] expectedData = null;

            var objects = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(sector, new SimulationDistance(0, 0, true), objects, null);
            foreach (ZDO candidate in objects)
            {
                if (candidate == null || !candidate.IsValid()
                    || candidate.GetPrefab() != legacyPrefab)
                {
                    continue;
                }

                byte[] baselineData = candidate.GetByteArray(ZDOVars.s_TCData, null);
                // Objects with missing or empty terrain data are ignored entirely, even if they
                // are not canonical.
                if (baselineData == null || baselineData.Length == 0)
                {
                    continue;
                }

                if (!TryValidateTerrainCarrier(zone, candidate, compilerPrefab, out failure))
                {
                    return false;
                }

                // Two objects with identical bytes pass and the first is kept; if they differ in
                // even one byte, the zone is refused as conflicting.
                if (expectedData != null && !BytesEqual(expectedData, baselineData))
                {
                    carrier = null;
                    failure = "zone has conflicting TerrainComp baseline data";
                    return false;
                }

                expectedData = baselineData;
                if (carrier == null)
                {
                    carrier = candidate;
                }
            }

            return true;
        }

        /// <summary>
        /// Accepts a voxel overlay source only if it is valid, persistent, exactly at the zone
        /// centre and has a voxel data array. An empty array passes; only a missing one fails.
        /// </summary>
        internal static bool TryValidateOverlaySource(ZoneKey zone, ZDO source, out string failure)
        {
            failure = null;
            Vector2s sector;
            if (!AuthorityHeadlessExtractor.TryGetSector(zone, 0, out sector, out failure))
            {
                return false;
            }

            UnityEngine.Vector3 expectedPosition = ZoneSystem.GetZonePos(sector);
            if (source == null || !source.IsValid() || !source.Persistent
                || source.GetPosition() != expectedPosition
                || source.GetByteArray(TerrainCompPatches.VoxelDataHash, null) == null)
            {
                failure = "voxel overlay source is moved, transient, or invalid";
                return false;
            }

            return true;
        }

        /// <summary>
        /// The carrier must have the carrier prefab hash and be persistent. It must sit at the zone
        /// centre under Unity's approximate Vector3 equality, be within 0.001 degrees of identity
        /// rotation, and match the prefab's network type and distance flag. A carrier prefab that
        /// is not itself marked persistent rejects every carrier.
        /// </summary>
        private static bool TryValidateOwnedCarrier(
            ZoneKey zone,
            ZDO carrier,
            out string failure)
        {
            failure = null;
            Vector2s sector;
            if (!AuthorityHeadlessExtractor.TryGetSector(zone, 0, out sector, out failure))
            {
                return false;
            }

            UnityEngine.GameObject prefab;
            if (carrier == null || !carrier.IsValid() || !AuthorityCarrierPrefab.TryGet(out prefab))
            {
                failure = "carrier is missing or invalid";
                return false;
            }

            ZNetView source = prefab.GetComponent<ZNetView>();
            UnityEngine.Vector3 expectedPosition = ZoneSystem.GetZonePos(sector);
            if (!source.m_persistent
                || carrier.GetPrefab() != AuthorityCarrierPrefab.Hash
                || !carrier.Persistent
                || carrier.GetPosition() != expectedPosition
                || UnityEngine.Quaternion.Angle(
                    carrier.GetRotation(), UnityEngine.Quaternion.identity) > 0.001f
                || carrier.Type != source.m_type
                || carrier.Distant != source.m_distant)
            {
                failure = "carrier does not match the Ralderix carrier prefab";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies the same canonical shape checks as the owned-carrier test, but against the
        /// terrain compiler prefab. The prefab hash is not checked here because the caller has
        /// already filtered on it.
        /// </summary>
        private static bool TryValidateTerrainCarrier(
            ZoneKey zone,
            ZDO carrier,
            UnityEngine.GameObject prefab,
            out string failure)
        {
            failure = null;
            Vector2s sector;
            if (!AuthorityHeadlessExtractor.TryGetSector(zone, 0, out sector, out failure))
            {
                return false;
            }

            ZNetView source = prefab.GetComponent<ZNetView>();
            UnityEngine.Vector3 expectedPosition = ZoneSystem.GetZonePos(sector);
            if (source == null || !source.m_persistent || !carrier.Persistent
                || carrier.GetPosition() != expectedPosition
                || UnityEngine.Quaternion.Angle(
                    carrier.GetRotation(), UnityEngine.Quaternion.identity) > 0.001f
                || carrier.Type != source.m_type
                || carrier.Distant != source.m_distant)
            {
                failure = "TerrainComp baseline source is not canonical";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Neither argument may be null; the only caller passes data it has already checked for
        /// null.
        /// </summary>
        private static bool BytesEqual(byte[] left, byte[] right)
        {
            if (left.Length != right.Length)
            {
                return false;
            }

            for (int i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A null or empty reason logs nothing.
        /// </summary>
        private static void LogFailure(ZoneKey zone, string reason)
        {
            if (!string.IsNullOrEmpty(reason))
            {
                Plugin.Log?.LogWarning($"authority zone {zone} is unavailable: {reason}");
            }
        }
    }

    /// <summary>
    /// Turns a committed zone transition into server transport notifications.
    /// </summary>
    internal sealed class UnityAuthorityTransitionSink : IAuthorityTransitionSink
    {
        private readonly AuthorityServerTransport _server;

        internal UnityAuthorityTransitionSink(AuthorityServerTransport server)
        {
            _server = server ?? throw new ArgumentNullException("server");
        }

        public void Committed(ZoneKey zone, AuthorityZoneTransition transition, bool initializedNow)
        {
            // One timestamp is read up front, so the transition, the initialized notice and any
            // unavailable notice for this call all carry the same time.
            long time = AuthorityTransportRuntime.NowMilliseconds();
            try
            {
                // A real transition is forwarded only for zones that were not just initialized and
                // that have a transition object. NotifyInitialized follows in either case.
                if (!initializedNow && transition != null)
                {
                    _server.NotifyTransition(zone, transition, time);
                }

                _server.NotifyInitialized(zone, time);
            }
            catch (Exception ex)
            {
                // Any exception from either notification marks the zone's source unavailable at
                // the same timestamp instead of propagating.
                Plugin.Log?.LogWarning(
                    $"authority transition publication failed for {zone}: {ex}");
                _server.NotifySourceUnavailable(zone, time);
            }
        }
    }

    /// <summary>
    /// Hooks record which input objects changed or were destroyed, and Tick drains both sets.
    /// _knownZones remembers, for each input object id, the zones it affected when last computed.
    /// This lets a change or a deletion refresh the zones the object used to touch as well as the
    /// ones it touches now.
    /// </summary>
    internal sealed class UnityAuthorityBaselineLifecycle
    {
        private readonly ZoneAuthorityService _service;
        private readonly UnityAuthorityZoneResolver _resolver;
        private readonly AuthorityServerTransport _server;
        /// <summary>
        /// Stays false if the object store was missing during the scan, so a later call retries the
        /// full scan.
        /// </summary>
        private bool _knownZonesInitialized;

        /// <summary>
        /// An id is never in both sets: each Observe call removes it from the other set, so the
        /// last observation before a tick wins.
        /// </summary>
        private readonly HashSet<AuthorityCarrierId> _changed =
            new HashSet<AuthorityCarrierId>();
        private readonly HashSet<AuthorityCarrierId> _destroyed =
            new HashSet<AuthorityCarrierId>();
        private readonly Dictionary<AuthorityCarrierId, IReadOnlyList<ZoneKey>> _knownZones =
            new Dictionary<AuthorityCarrierId, IReadOnlyList<ZoneKey>>();

        internal UnityAuthorityBaselineLifecycle(
            ZoneAuthorityService service,
            UnityAuthorityZoneResolver resolver,
            AuthorityServerTransport server)
        {
            _service = service ?? throw new ArgumentNullException("service");
            _resolver = resolver ?? throw new ArgumentNullException("resolver");
            _server = server ?? throw new ArgumentNullException("server");
        }

        /// <summary>
        /// Objects that are not potential inputs are still taken if they are already mapped. This
        /// way an object that stops being an input still refreshes its old zones.
        /// </summary>
        internal void ObserveChanged(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid())
            {
                return;
            }

            AuthorityCarrierId id = AuthorityAdapters.ToCarrierId(zdo.m_uid);
            if (!AuthorityHeadlessExtractor.IsPotentialInput(zdo)
                && !_knownZones.ContainsKey(id))
            {
                return;
            }

            _destroyed.Remove(id);
            _changed.Add(id);
        }

        /// <summary>
        /// Ids with no zone mapping are ignored, because nothing would tell Tick which zones to
        /// refresh.
        /// </summary>
        internal void ObserveDestroyed(ZDOID id)
        {
            AuthorityCarrierId carrier = AuthorityAdapters.ToCarrierId(id);
            if (!_knownZones.ContainsKey(carrier))
            {
                return;
            }

            _changed.Remove(carrier);
            _destroyed.Add(carrier);
        }

        /// <summary>
        /// Runs the one-time scan without waiting for the service to reach the Ready phase, unlike
        /// Tick.
        /// </summary>
        internal void InitializeKnownInputs()
        {
            if (!_knownZonesInitialized)
            {
                InitializeKnownZones();
            }
        }

        /// <summary>
        /// Does nothing until the service is Ready. It then builds the set of affected zones from
        /// changed and destroyed ids, marks each recorded zone's baseline dirty and re-resolves the
        /// zones that were materialized. Zones it cannot re-resolve are reported as source
        /// unavailable.
        /// </summary>
        internal void Tick()
        {
            if (_service.Phase != AuthorityServicePhase.Ready)
            {
                return;
            }

            if (!_knownZonesInitialized)
            {
                InitializeKnownZones();
            }

            if (_changed.Count == 0 && _destroyed.Count == 0)
            {
                return;
            }

            var affected = new HashSet<ZoneKey>();
            foreach (AuthorityCarrierId carrierId in _changed)
            {
                // The zones from the old mapping are added before recomputing, so zones an object
                // has moved away from are refreshed too.
                AddKnownZones(carrierId, affected);
                ZDO carrier = ZDOMan.instance?.GetZDO(
                    new ZDOID(carrierId.UserId, carrierId.Id));
                // An id that cannot be found keeps its old mapping; only its old zones are
                // affected.
                if (carrier == null)
                {
                    continue;
                }

                IReadOnlyList<ZoneKey> zones;
                bool metadataOk;
                string failure;
                if (!AuthorityHeadlessExtractor.TryGetAffectedZones(
                        carrier, out zones, out metadataOk, out failure))
                {
                    // A failure without usable metadata skips the object and leaves its previous
                    // mapping unchanged.
                    if (!metadataOk)
                    {
                        continue;
                    }

                    Plugin.Log?.LogWarning(
                        $"authority input {carrierId} is temporarily unusable: {failure}");
                    // Usable metadata but failed zone computation: the object is mapped to every
                    // zone within maximum input reach, so later changes still reach all zones it
                    // could touch.
                    IReadOnlyList<ZoneKey> fallback = FallbackZones(carrier.GetPosition());
                    _knownZones[carrierId] = fallback;
                    foreach (ZoneKey zone in fallback)
                    {
                        affected.Add(zone);
                    }
                    continue;
                }

                if (!metadataOk)
                {
                    // Success with no usable metadata means the object no longer counts as an
                    // input. It is unmapped, but its old zones were already added above.
                    _knownZones.Remove(carrierId);
                    continue;
                }

                _knownZones[carrierId] = zones;
                foreach (ZoneKey zone in zones)
                {
                    affected.Add(zone);
                }
            }

            foreach (AuthorityCarrierId carrierId in _destroyed)
            {
                AddKnownZones(carrierId, affected);
                _knownZones.Remove(carrierId);
            }

            // Both sets are cleared only after both loops, so observations made during this tick
            // are dropped with them.
            _changed.Clear();
            _destroyed.Clear();

            // Materialization is checked before each zone is marked dirty, and the resolve loop
            // below works from this snapshot.
            var materialized = new HashSet<ZoneKey>();
            foreach (ZoneKey zone in affected)
            {
                AuthorityZoneRecord record;
                if (!_service.TryGetRecord(zone, out record))
                {
                    continue;
                }

                if (_service.IsMaterialized(zone))
                {
                    materialized.Add(zone);
                }
                // Every affected zone that has a record is marked dirty, whether or not it was
                // materialized.
                _service.MarkBaselineDirty(zone);
            }

            long time = AuthorityTransportRuntime.NowMilliseconds();
            // Record/state identity is the server's authority clock. The hook only
            // states which clean material inputs may have changed, including deletion.
            foreach (ZoneKey zone in affected)
            {
                AuthorityZoneRecord record;
                if (!_service.TryGetRecord(zone, out record))
                {
                    continue;
                }

                AuthorityZoneState state;
                bool initializedNow;
                AuthorityFailure failure;
                // A zone that was not materialized is reported unavailable without being resolved.
                // A materialized zone is re-resolved, which publishes through the resolver's sink,
                // and is reported unavailable only if resolution fails.
                if (!materialized.Contains(zone)
                    || !_resolver.TryResolve(zone, out state, out initializedNow, out failure))
                {
                    _server.NotifySourceUnavailable(zone, time);
                }
            }
        }

        private void AddKnownZones(
            AuthorityCarrierId id,
            HashSet<ZoneKey> affected)
        {
            IReadOnlyList<ZoneKey> zones;
            if (!_knownZones.TryGetValue(id, out zones))
            {
                return;
            }

            foreach (ZoneKey zone in zones)
            {
                affected.Add(zone);
            }
        }

        /// <summary>
        /// Widens the position by the maximum input reach on x and z and lists every zone in that
        /// rectangle, row by row. For example, if the corners fall in zones (-1,0) and (0,1), it
        /// returns (-1,0), (0,0), (-1,1) and (0,1).
        /// </summary>
        private static IReadOnlyList<ZoneKey> FallbackZones(UnityEngine.Vector3 position)
        {
            const float margin = AuthorityHeadlessExtractor.MaxInputReach;
            Vector2s minimum = ZoneSystem.GetZone(position - new UnityEngine.Vector3(margin, 0f, margin));
            Vector2s maximum = ZoneSystem.GetZone(position + new UnityEngine.Vector3(margin, 0f, margin));
            var zones = new List<ZoneKey>();
            for (int y = minimum.y; y <= maximum.y; y++)
            {
                for (int x = minimum.x; x <= maximum.x; x++)
                {
                    zones.Add(new ZoneKey(x, y));
                }
            }

            return zones;
        }

        /// <summary>
        /// Scans every loaded object once. Objects whose metadata is unusable are left out of the
        /// map; their later change observations are dropped until they count as potential inputs.
        /// </summary>
        private void InitializeKnownZones()
        {
            if (ZDOMan.instance == null)
            {
                return;
            }

            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
            {
                if (zdo == null || !zdo.IsValid()
                    || !AuthorityHeadlessExtractor.IsPotentialInput(zdo))
                {
                    continue;
                }

                AuthorityCarrierId id = AuthorityAdapters.ToCarrierId(zdo.m_uid);
                IReadOnlyList<ZoneKey> zones;
                bool metadataOk;
                string failure;
                if (AuthorityHeadlessExtractor.TryGetAffectedZones(
                        zdo, out zones, out metadataOk, out failure)
                    && metadataOk)
                {
                    _knownZones[id] = zones;
                }
                else if (metadataOk)
                {
                    // Finish classifying the rest of the already-loaded carriers even if one
                    // mixed metadata bundle is invalid. The invalid carrier remains on the
                    // conservative fallback locator for later recomputation.
                    _knownZones[id] = FallbackZones(zdo.GetPosition());
                    Plugin.Log?.LogWarning(
                        $"authority input {id} metadata is temporarily conservative: {failure}");
                }
            }

            _knownZonesInitialized = true;
        }
    }

    /// <summary>
    /// Runs authority consequences on the server. Only a torn chunk that gets a valid network
    /// object returns a non-default carrier id.
    /// </summary>
    internal sealed class UnityAuthorityConsequenceExecutor
        : IAuthorityConsequenceExecutor
    {
        private readonly ZoneAuthorityService _service;
        private readonly float _voxelScale;

        internal UnityAuthorityConsequenceExecutor(
            ZoneAuthorityService service,
            float voxelScale = 1f)
        {
            _service = service ?? throw new ArgumentNullException("service");
            // NaN, infinite, zero and negative scales are rejected when the executor is built.
            if (!AuthorityAdapters.Finite(voxelScale) || voxelScale <= 0f)
            {
                throw new ArgumentOutOfRangeException("voxelScale");
            }
            _voxelScale = voxelScale;
        }

        public AuthorityCarrierId Execute(
            long peerId,
            ulong requestId,
            AuthorityConsequence consequence)
        {
            // On a client, without a network instance, or with no consequence, nothing is spawned
            // and the default id comes back.
            if (consequence == null || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return default(AuthorityCarrierId);
            }

            UnityEngine.Vector3 position = ToVector(consequence.WorldPosition);
            switch (consequence.Kind)
            {
                case AuthorityConsequenceKind.IslandLoot:
                    IslandCleanup.SpawnConsequences(position, consequence.VoxelCount);
                    return default(AuthorityCarrierId);
                case AuthorityConsequenceKind.PickaxeLoot:
                    IslandCleanup.SpawnPickaxeLoot(position, consequence.SourcePrefabHash);
                    return default(AuthorityCarrierId);
                case AuthorityConsequenceKind.TearChunk:
                    // A tear without captured voxel data spawns nothing.
                    if (consequence.Capture == null)
                    {
                        return default(AuthorityCarrierId);
                    }

                    // Authority must be current when the server executes the consequence,
                    // not at client-request time.
                    UnityEngine.Color32 biomeColor = ResolveBiomeColor(position, consequence.Zone);
                    TornChunk chunk = TornChunk.Spawn(
                        consequence.Capture,
                        _voxelScale,
                        position,
                        biomeColor);
                    // The chunk's object id is returned only if the spawned chunk has a valid
                    // network view and object.
                    ZNetView view = chunk != null ? chunk.GetComponent<ZNetView>() : null;
                    ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                    if (zdo == null)
                    {
                        return default(AuthorityCarrierId);
                    }

                    return new AuthorityCarrierId(
                        zdo.m_uid.UserID,
                        zdo.m_uid.ID);
                default:
                    return default(AuthorityCarrierId);
            }
        }

        /// <summary>
        /// Blends the four corner biome colours of the zone input. Corners 0 and 1 run along x at
        /// the low-z edge, and corners 2 and 3 at the high-z edge. The x and z weights come from
        /// the position's smoothed fraction across the zone square. The containing zone's state is
        /// preferred, then the fallback zone. With neither, the exception propagates out of
        /// Execute.
        /// </summary>
        private UnityEngine.Color32 ResolveBiomeColor(
            UnityEngine.Vector3 position,
            ZoneKey fallback)
        {
            Vector2s containingSigned = ZoneSystem.GetZone(position);
            var containing = new ZoneKey(containingSigned.x, containingSigned.y);
            AuthorityZoneState state;
            if (!_service.TryGetState(containing, out state)
                && !_service.TryGetState(fallback, out state))
            {
                throw new InvalidOperationException(
                    "tear consequence has no authoritative biome input");
            }

            HeadlessZoneInput input = state.Baseline.Input;
            // The edge length in world units is Width times Scale. With Width 64, Scale 1 and
            // CenterX 0, the square spans -32 to 32, so x = 16 gives a raw fraction of 0.75 before
            // smoothing. Positions outside the square clamp to 0 or 1.
            float width = input.Width * input.Scale;
            float weightX = DUtils.SmoothStep(0f, 1f,
                UnityEngine.Mathf.Clamp01((position.x - (input.CenterX - width * 0.5f)) / width));
            float weightZ = DUtils.SmoothStep(0f, 1f,
                UnityEngine.Mathf.Clamp01((position.z - (input.CenterZ - width * 0.5f)) / width));
            UnityEngine.Color32 low = UnityEngine.Color32.Lerp(
                Heightmap.GetBiomeColor((Heightmap.Biome)input.Corner0),
                Heightmap.GetBiomeColor((Heightmap.Biome)input.Corner1),
                weightX);
            UnityEngine.Color32 high = UnityEngine.Color32.Lerp(
                Heightmap.GetBiomeColor((Heightmap.Biome)input.Corner2),
                Heightmap.GetBiomeColor((Heightmap.Biome)input.Corner3),
                weightX);
            return UnityEngine.Color32.Lerp(low, high, weightZ);
        }

        private static UnityEngine.Vector3 ToVector(Float3 value)
        {
            return new UnityEngine.Vector3(value.X, value.Y, value.Z);
        }
    }

    /// <summary>
    /// Carries an authority save failure, with or without an inner exception.
    /// </summary>
    internal sealed class AuthoritySaveException : Exception
    {
        internal AuthoritySaveException(string message)
            : base(message)
        {
        }

        internal AuthoritySaveException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
