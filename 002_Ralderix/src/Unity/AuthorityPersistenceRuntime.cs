/*
 * Moves terrain voxel values out of the game's live per-object byte-array store and into a zone
 * authority service when a server starts, then writes them back only into the frozen save snapshot
 * when the world is saved. Begin resets the shared static state and AwaitWorldReady subscribes to
 * location generation. When that finishes, CompleteStartup runs ImportAndScrub, primes the session
 * records and marks the service Ready. CanSendLiveZdos stays false until that import has succeeded
 * and while no hygiene failure is recorded. At save time, PrepareSaveBatch checks that no live
 * voxel values remain and builds a batch. InjectSaveBatch then writes each batch value into the
 * save-only store, verifies it, and discards the prepared save if anything fails.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Ralderix.Core;
using Ralderix.Patches;

namespace Ralderix.Unity
{
    internal static class AuthorityPersistenceRuntime
    {
        /// <summary>
        /// These reflected handles reach private stores of ZDOMan and ZDOExtraData. If a field is
        /// missing, the handle is null: GetObjects and GetLiveByteArrays then throw, and the save
        /// path refuses to continue.
        /// </summary>
        private static readonly FieldInfo ObjectsByIdField = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
        /// <summary>
        /// This is read with a null target, so it is a static dictionary shared by all objects,
        /// keyed by ZDOID, with one int-keyed byte-array dictionary per object.
        /// </summary>
        private static readonly FieldInfo LiveByteArraysField =
            AccessTools.Field(typeof(ZDOExtraData), "s_byteArrays");
        /// <summary>
        /// This is the save-side copy of the byte arrays. InjectSaveBatch requires it to be a
        /// different dictionary instance from the live store, because it writes voxel values only
        /// here.
        /// </summary>
        private static readonly FieldInfo SaveByteArraysField =
            AccessTools.Field(typeof(ZDOExtraData), "s_saveByteArrays");
        private static readonly FieldInfo SaveDataField = AccessTools.Field(typeof(ZDOMan), "m_saveData");

        /// <summary>
        /// Begin sets the service and End clears it; while it is null, ImportAndScrub,
        /// AwaitWorldReady and CompleteStartup do nothing.
        /// </summary>
        private static ZoneAuthorityService s_service;
        /// <summary>
        /// Set only after both the import and the scrub phase succeed. It stops ImportAndScrub from
        /// running again and is required by CanSendLiveZdos.
        /// </summary>
        private static bool s_imported;
        /// <summary>
        /// Once set, this failure is sticky: every later ImportAndScrub call rethrows it wrapped,
        /// until Begin or End clears it.
        /// </summary>
        private static Exception s_importFailure;
        /// <summary>
        /// Counts keys already removed from the live store. It keeps its value after a failure so
        /// CompleteStartup can report how much live memory was changed.
        /// </summary>
        private static int s_scrubbedKeys;
        private static bool s_scrubFailed;
        /// <summary>
        /// Only the first hygiene failure is kept. While it is set, CanSendLiveZdos is false and
        /// saves are refused, until Begin or End resets it.
        /// </summary>
        private static Exception s_networkHygieneFailure;
        /// <summary>
        /// Remembers the exact ZoneSystem whose event was subscribed, so the unsubscribe targets
        /// the same instance even if ZoneSystem.instance later changes.
        /// </summary>
        private static ZoneSystem s_startupZoneSystem;

        /// <summary>
        /// End leaves these three save diagnostics untouched; only Begin resets them, so they can
        /// still be read after a session ends.
        /// </summary>
        internal static Exception LastSaveFailure { get; private set; }
        internal static int PreparedSaveDiscards { get; private set; }
        internal static int SaveThreadStarts { get; private set; }

        internal static void Begin(ZoneAuthorityService service)
        {
            if (service == null) {
                throw new ArgumentNullException("service");
            }
            // Any pending startup callback is cancelled before the service is swapped, so an older
            // subscription cannot fire against the new service.
            CancelStartupCallback();
            s_service = service;
            s_imported = false;
            s_importFailure = null;
            s_scrubbedKeys = 0;
            s_scrubFailed = false;
            s_networkHygieneFailure = null;
            LastSaveFailure = null;
            PreparedSaveDiscards = 0;
            SaveThreadStarts = 0;
        }

        internal static void End()
        {
            CancelStartupCallback();
            s_service = null;
            s_imported = false;
            s_importFailure = null;
            s_scrubbedKeys = 0;
            s_scrubFailed = false;
            s_networkHygieneFailure = null;
        }

        /// <summary>
        /// Works in two phases. The first captures, validates, consolidates and imports every live
        /// voxel value without touching the live store. The second removes those values from the
        /// live store. A failure in either phase is latched in s_importFailure and rethrown. It
        /// returns quietly on non-servers, without a service, or once the import has already
        /// succeeded.
        /// </summary>
        internal static void ImportAndScrub()
        {
            if (s_imported || s_service == null || ZNet.instance == null || !ZNet.instance.IsServer()) {
                return;
            }
            if (s_importFailure != null) {
                throw new InvalidOperationException("the eager authority import previously failed",
                    s_importFailure);
            }
            // The import is only accepted while the service is still Loading; after SetReady the
            // live values may already have been replicated or saved.
            if (s_service.Phase != AuthorityServicePhase.Loading) {
                throw new InvalidOperationException("authority persistence import must finish while loading");
            }

            // These are declared outside the first try block so the scrub phase can reuse the same
            // captured list and live store reference.
            Dictionary<ZDOID, ZDO> objects;
            Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> stores;
            var captured = new List<(ZDOID Id, ZDO Zdo, ZoneKey Zone, byte[] Value, uint Revision)>();
            bool failureAlreadyRecorded = false;
            List<AuthorityPersistenceValue> normalized;
            try {
                objects = GetObjects();
                stores = GetLiveByteArrays();
                // Capture pass: each object whose live dictionary holds the voxel key is recorded
                // with its id, its ZDO (which may be absent), its zone, a cloned value and its
                // data revision. Cloning keeps the captured bytes intact after the scrub removes
                // the live entry.
                foreach (KeyValuePair<ZDOID, BinarySearchDictionary<int, byte[]>> entry in stores) {
                    byte[] value;
                    if (entry.Value != null && entry.Value.TryGetValue(TerrainCompPatches.VoxelDataHash, out value)) {
                        ZDO zdo;
                        // An object missing from m_objectsByID gets the default zone (0,0) here,
                        // but the validation loop below rejects it because its Zdo is null.
                        Vector2i zone = objects.TryGetValue(entry.Key, out zdo) && zdo != null
                            ? ZoneSystem.GetZone(zdo.GetPosition()).ToVector2i() : default(Vector2i);
                        captured.Add((entry.Key, zdo, new ZoneKey(zone.x, zone.y),
                            value == null ? null : (byte[])value.Clone(), zdo == null ? 0u : zdo.DataRevision));
                    }
                }
                normalized = new List<AuthorityPersistenceValue>(captured.Count);
                var sourcesByZone = new Dictionary<ZoneKey, List<int>>();
                // Validation pass: any entry without a valid ZDO, without bytes, or failing the
                // overlay-source check aborts the whole import before anything is changed. Valid
                // entries are grouped by zone; for example, captures 0 and 2 lying in the same
                // zone give that zone the sources [0,2].
                for (int i = 0; i < captured.Count; i++) {
                    var candidate = captured[i];
                    string invalidOverlay = null;
                    if (candidate.Zdo == null || !candidate.Zdo.IsValid() || candidate.Value == null
                        || !UnityAuthorityZoneResolver.TryValidateOverlaySource(candidate.Zone, candidate.Zdo,
                            out invalidOverlay)) {
                        throw new InvalidOperationException(
                            $"zone {candidate.Zone} has an invalid persistence carrier: {invalidOverlay ?? "missing or non-canonical carrier"}");
                    }
                    List<int> sources;
                    if (!sourcesByZone.TryGetValue(candidate.Zone, out sources)) {
                        sources = new List<int>();
                        sourcesByZone.Add(candidate.Zone, sources);
                    }
                    sources.Add(i);
                }
                // The import rejects more than AuthorityPersistenceImporter.MaxRecords distinct zones.
                if (sourcesByZone.Count > AuthorityPersistenceImporter.MaxRecords) {
                    throw new InvalidOperationException("authority persistence record count exceeds its bound");
                }
                // Preflight pass: for every zone, the copies are consolidated into one value and
                // the owning carrier is resolved without creating one (false). Zones that only
                // lack a carrier go into missing, and any other resolver failure aborts. Because
                // this covers all zones first, no carrier is created when a later zone would fail.
                var consolidated = new Dictionary<ZoneKey, AuthorityPersistenceValue>();
                var carriers = new Dictionary<ZoneKey, ZDO>();
                var missing = new HashSet<ZoneKey>();
                foreach (var zone in sourcesByZone) {
                    var copies = new List<byte[]>(zone.Value.Count);
                    foreach (int source in zone.Value) { copies.Add(captured[source].Value); }
                    // The recorded carrier is the first source in capture order, i.e. the live
                    // dictionary's enumeration order.
                    var recorded = AuthorityAdapters.ToCarrierId(captured[zone.Value[0]].Zdo.m_uid);
                    AuthorityPersistenceValue candidate = default(AuthorityPersistenceValue);
                    string failure = null;
                    if (!AuthorityPersistenceImporter.TryConsolidateCopies(zone.Key, recorded, copies,
                            out candidate, out failure)) {
                        throw new InvalidOperationException(failure);
                    }
                    consolidated.Add(zone.Key, candidate);
                    ZDO owner; string ownerFailure;
                    if (UnityAuthorityZoneResolver.TryResolveOwnedCarrier(zone.Key, false, out owner, out ownerFailure)) {
                        carriers.Add(zone.Key, owner);
                    } else if (ownerFailure == "zone has no Ralderix authority carrier") {
                        missing.Add(zone.Key);
                    } else {
                        throw new InvalidOperationException(
                            $"zone {zone.Key} has invalid persistence carriers: {ownerFailure}");
                    }
                }
                // Creation pass: carriers are now created for the missing zones (true). Each zone
                // becomes one normalized value, keyed by its owner's id and holding a fresh copy
                // of the consolidated bytes.
                foreach (var zone in sourcesByZone) {
                    ZDO owner;
                    if (missing.Contains(zone.Key)) {
                        string failure;
                        if (!UnityAuthorityZoneResolver.TryResolveOwnedCarrier(zone.Key, true, out owner, out failure)) {
                            throw new InvalidOperationException(
                                $"zone {zone.Key} could not create a persistence " +
                                $"carrier after preflight: {failure}");
                        }
                    } else {
                        owner = carriers[zone.Key];
                    }
                    normalized.Add(new AuthorityPersistenceValue(zone.Key,
                        AuthorityAdapters.ToCarrierId(owner.m_uid), consolidated[zone.Key].CopyValue()));
                    var recorded = AuthorityAdapters.ToCarrierId(captured[zone.Value[0]].Zdo.m_uid);
                    var destination = AuthorityAdapters.ToCarrierId(owner.m_uid);
                    bool createdCarrier = missing.Contains(zone.Key);
                    // A warning is logged only when the zone had several sources, needed a new
                    // carrier, or its owner differs from the recorded carrier. A single copy
                    // already on its own owner logs nothing.
                    if (zone.Value.Count > 1 || createdCarrier || !recorded.Equals(destination)) {
                        Plugin.Log?.LogWarning(
                            $"[carrier-reconcile] action=startup-election zone={zone.Key} " +
                            $"sources={DescribeCapturedSources(captured, zone.Value)} " +
                            $"destination={owner.m_uid} created={createdCarrier} " +
                            $"overlay={DescribePayload(consolidated[zone.Key].CopyValue())}");
                    }
                }
                string importFailure = null;
                // Only after this succeeds does the service hold the values, so the scrub below
                // never removes data the service did not accept.
                if (!AuthorityPersistenceImporter.TryImport(s_service, normalized, out importFailure)) {
                    throw new InvalidOperationException(importFailure);
                }
            } catch (Exception ex) {
                s_importFailure = ex;
                throw new InvalidOperationException(
                    "authority persistence import failed; live voxel values were left in place and startup stays blocked",
                    ex);
            }

            // Scrub phase: the voxel key is removed from each captured object's live dictionary.
            // It stops at the first failure, and removals already made stay made; s_scrubbedKeys
            // records how many.
            try {
                Exception scrubFailure = null;
                foreach (var source in captured) {
                    ZDOID id = source.Id;
                    ZDO zdo = source.Zdo;
                    byte[] overlay = source.Value;
                    uint revision = source.Revision;
                    BinarySearchDictionary<int, byte[]> store;
                    if (!stores.TryGetValue(id, out store) || store == null ||
                        !store.Remove(TerrainCompPatches.VoxelDataHash)) {
                        scrubFailure = new InvalidOperationException(
                            $"failed to scrub a copied voxel persistence value for {id} " +
                            $"after {s_scrubbedKeys} of {captured.Count} keys removed");
                        break;
                    }
                    // A per-object dictionary left empty is removed entirely from the live store.
                    if (store.Count == 0) {
                        stores.Remove(id);
                    }
                    s_scrubbedKeys++;
                    // Marks the object's sector dirty in ZDOMan after its live entry has been
                    // removed.
                    ZDOMan.instance.SetDirtySector(zdo);
                    Plugin.Log?.LogDebug(
                        $"[carrier-reconcile] action=startup-live-scrub carrier={id} " +
                        $"revision={revision} overlay={DescribePayload(overlay)}");
                    // Verification: if the object's revision moved since capture, or
                    // ZDOExtraData.GetByteArray still finds a voxel value, something else changed
                    // the object, and the loop aborts.
                    if ((zdo != null && zdo.DataRevision != revision) || HasLiveVoxelValue(id)) {
                        scrubFailure = new InvalidOperationException(
                            $"removed {s_scrubbedKeys} of {captured.Count} keys from the " +
                            $"live dict but verification still sees a voxel value for {id} " +
                            $"(concurrent modification?)");
                        break;
                    }
                }
                // failureAlreadyRecorded makes the filtered catch below rethrow this exception
                // as-is, instead of the general catch wrapping it a second time.
                if (scrubFailure != null) {
                    s_importFailure = scrubFailure;
                    s_scrubFailed = true;
                    failureAlreadyRecorded = true;
                    throw new InvalidOperationException(
                        "authority persistence import succeeded but live scrub failed; startup stays blocked",
                        scrubFailure);
                }
            } catch (InvalidOperationException) when (failureAlreadyRecorded) {
                throw;
            } catch (Exception ex) {
                s_importFailure = ex;
                s_scrubFailed = true;
                throw new InvalidOperationException(
                    "authority persistence live scrub failed unexpectedly; startup stays blocked",
                    ex);
            }

            // Reached only when both the import and the scrub finished without an exception.
            s_imported = true;
        }

        /// <summary>
        /// Always true when there is no server instance or this is not the server. On the server,
        /// it requires no world load error, a service, a completed import, the Ready phase and no
        /// recorded hygiene failure. PrepareSaveBatch also refuses to save while this is false.
        /// </summary>
        internal static bool CanSendLiveZdos
        {
            get
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) {
                    return true;
                }
                return !ZNet.m_loadError && s_service != null && s_imported &&
                       s_service.Phase == AuthorityServicePhase.Ready && s_networkHygieneFailure == null;
            }
        }

        /// <summary>
        /// Startup is deferred until ZoneSystem raises GenerateLocationsCompleted. Any earlier
        /// subscription is cancelled first, so repeated calls never stack handlers. A world load
        /// error only logs and leaves startup blocked, with no subscription.
        /// </summary>
        internal static void AwaitWorldReady()
        {
            CancelStartupCallback();
            if (s_service == null || ZNet.instance == null || !ZNet.instance.IsServer()) {
                return;
            }
            if (ZNet.m_loadError || ZoneSystem.instance == null) {
                Plugin.Log?.LogError("terrain authority startup remains blocked: world load failed");
                return;
            }
            s_startupZoneSystem = ZoneSystem.instance;
            s_startupZoneSystem.GenerateLocationsCompleted += CompleteStartup;
        }

        private static void CancelStartupCallback()
        {
            if (s_startupZoneSystem != null) {
                s_startupZoneSystem.GenerateLocationsCompleted -= CompleteStartup;
                s_startupZoneSystem = null;
            }
        }

        /// <summary>
        /// The handler unsubscribes first, so each subscription fires it at most once. It then runs
        /// only while the service is still Loading and locations exist. SetReady comes after
        /// import, priming and baseline setup, so CanSendLiveZdos stays false if any earlier step
        /// throws.
        /// </summary>
        internal static void CompleteStartup()
        {
            CancelStartupCallback();
            if (s_service == null || ZNet.instance == null || !ZNet.instance.IsServer()
                || ZNet.m_loadError || ZoneSystem.instance == null ||
                !ZoneSystem.instance.LocationsGenerated ||
                s_service.Phase != AuthorityServicePhase.Loading) {
                return;
            }
            try {
                ImportAndScrub();
                string sessionFailure;
                if (!AuthoritySessionRuntime.TryPrimeImportedRecords(out sessionFailure)) {
                    throw new InvalidOperationException(sessionFailure);
                }
                AuthoritySessionRuntime.InitializeBaselineMetadata();
                s_service.SetReady();
                Plugin.Log.LogInfo(
                    $"terrain authority imported {s_service.RecordCount} " +
                    $"record(s), scrubbed {s_scrubbedKeys} live persistence value(s), " +
                    "and is ready");
            } catch (Exception ex) {
                // The message is chosen from the scrub state. For example, s_scrubFailed with 3
                // keys removed reports that 3 live keys are already gone from memory. No scrub
                // failure and 0 keys removed reports that no voxel data was deleted.
                string liveConsequence;
                if (s_scrubFailed && s_scrubbedKeys > 0) {
                    liveConsequence = $"Live scrub already removed {s_scrubbedKeys} live key(s) from " +
                                      "memory; disk saves stay blocked, so restart from the on-disk world. ";
                } else if (s_scrubFailed) {
                    liveConsequence =
                        "Live scrub failed before removing any key; the live store is untouched and disk saves stay blocked. ";
                } else if (s_scrubbedKeys > 0) {
                    liveConsequence = $"Live scrub already removed {s_scrubbedKeys} live key(s) from " +
                                      "memory; disk saves stay blocked, so restart from the on-disk world. ";
                } else {
                    liveConsequence = "No voxel data was deleted; world saves and terrain replication stay blocked " +
                                      "until you restart with the conflict fixed. ";
                }
                Plugin.Log.LogError(
                    $"terrain authority startup remains blocked: {ex} " +
                    liveConsequence + "Back up the world, check for duplicate/moved terrain carriers or removed mods, " +
                    "and run voxel_orphans scan.");
                // Logging comes before this in-game notice, so the diagnosis is recorded even if
                // no local player exists to see it.
                NotifyLocalPlayer("Ralderix: terrain startup blocked — world NOT saved. See the BepInEx log.");
            }
        }

        /// <summary>
        /// Returns null off the server, and otherwise a verified batch or an
        /// AuthoritySaveException. LastSaveFailure is cleared first, so a value left there after
        /// this call belongs to the current save attempt (RecordSaveFailure sets it).
        /// </summary>
        internal static AuthoritySaveBatch PrepareSaveBatch()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) {
                return null;
            }
            try {
                LastSaveFailure = null;
                if (!CanSendLiveZdos) {
                    throw new AuthoritySaveException(
                        "authority startup or network hygiene is incomplete; world save blocked");
                }
                if (s_networkHygieneFailure != null) {
                    throw new AuthoritySaveException(
                        "network voxel-key hygiene previously failed", s_networkHygieneFailure);
                }
                string baselineFailure;
                // Baselines are prepared before the live-store check and before the batch is built
                // from the service.
                if (!AuthoritySessionRuntime.TryPrepareBaselinesForSave(out baselineFailure)) {
                    throw new AuthoritySaveException(baselineFailure ?? "authoritative baseline inputs are invalid");
                }
                string liveProof;
                // The live store must hold no voxel values at all; the only copies to be saved
                // come from the service through the batch.
                if (!TryVerifyNoLiveVoxelValues(out liveProof)) {
                    throw new AuthoritySaveException(liveProof);
                }
                AuthoritySaveBatch batch;
                string failure;
                if (!AuthoritySaveBatch.TryCreate(s_service,
                        AuthoritySessionRuntime.TryEnsureCurrentForSave, out batch, out failure)) {
                    throw new AuthoritySaveException(failure ?? "authority save batch preparation failed");
                }
                // Carrier sectors are marked only after the batch exists, so every batch carrier
                // is put into the save.
                PrepareCarrierChunks(ZDOMan.instance, batch);
                return batch;
            } catch (AuthoritySaveException) {
                throw;
            } catch (Exception ex) {
                throw new AuthoritySaveException("authority save batch preparation failed", ex);
            }
        }

        /// <summary>
        /// Calls UpdateSaveState, then marks the sector of each batch carrier dirty. A carrier that
        /// is missing, invalid or not persistent throws here, before the save is cloned;
        /// InjectSaveBatch later requires each carrier to appear among the prepared clones.
        /// </summary>
        private static void PrepareCarrierChunks(ZDOMan manager, AuthoritySaveBatch batch)
        {
            manager.UpdateSaveState();
            foreach (AuthoritySaveValue value in batch.Values) {
                ZDOID id = new ZDOID(value.Carrier.UserId, value.Carrier.Id);
                ZDO zdo = manager.GetZDO(id);
                if (zdo == null || !zdo.IsValid() || !zdo.Persistent) {
                    throw new AuthoritySaveException($"cannot select save chunk for authority carrier {id}");
                }
                manager.SetDirtySector(zdo);
            }
        }

        /// <summary>
        /// Keeps the error for inspection through LastSaveFailure and warns players that the save
        /// was aborted.
        /// </summary>
        internal static void RecordSaveFailure(Exception error)
        {
            LastSaveFailure = error;
            BroadcastSaveAbort(error);
        }

        /// <summary>
        /// Only counts calls, so the number of save threads started can be read back through
        /// SaveThreadStarts.
        /// </summary>
        internal static void ObserveSaveThreadStart()
        {
            SaveThreadStarts++;
        }

        /// <summary>
        /// Shows a top-left message only when the text is non-empty and a local player exists; any
        /// exception while showing it is swallowed.
        /// </summary>
        private static void NotifyLocalPlayer(string message)
        {
            try {
                if (!string.IsNullOrEmpty(message) && Player.m_localPlayer != null) {
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, message, 0, null, false);
                }
            } catch (Exception) {
                // Vanilla save code must not mask this Ralderix diagnosis.
            }
        }

        /// <summary>
        /// The reason is the innermost exception's message, with line breaks turned into spaces and
        /// the result trimmed. A 300-character reason becomes its first 237 characters plus "...",
        /// which is 240 in total. A successful RPC returns at once; the local fallback runs only
        /// when there is no ZRoutedRpc or the RPC throws.
        /// </summary>
        private static void BroadcastSaveAbort(Exception error)
        {
            string reason = error == null ? null : error.GetBaseException()?.Message;
            if (string.IsNullOrWhiteSpace(reason))
            {
                reason = "unknown Ralderix persistence failure";
            }
            reason = reason.Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (reason.Length > 240)
            {
                reason = reason.Substring(0, 237) + "...";
            }
            string message =
                "!!! WORLD SAVE ABORTED !!!\n" +
                "PROGRESS WAS NOT SAVED\n" +
                "Tell the server administrator to check the BepInEx log.\n" +
                "Reason: " + reason;

            try
            {
                if (ZRoutedRpc.instance != null)
                {
                    // 2 = big centre warning. 1 = top-left notice. ShowMessage takes no sprite.
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ShowMessage", 2, message);
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ShowMessage", 1, message);
                    return;
                }
            }
            catch (Exception rpcError)
            {
                // The warning is logged, and control falls through to the local messages below.
                Plugin.Log?.LogWarning($"could not broadcast the world-save abort warning: {rpcError}");
            }

            try
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, message, 0, null, false);
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, message, 0, null, false);
            }
            catch (Exception localError)
            {
                Plugin.Log?.LogWarning($"could not show the local world-save abort warning: {localError}");
            }
        }

        /// <summary>
        /// Counts the objects whose live dictionary holds the voxel key; after a successful
        /// ImportAndScrub this is 0 unless something has written the key again.
        /// </summary>
        internal static int CountLiveVoxelValues()
        {
            int count = 0;
            foreach (var entry in GetLiveByteArrays()) {
                if (entry.Value != null && entry.Value.ContainsKey(TerrainCompPatches.VoxelDataHash)) {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Returns true with removed false when the ZDO is null, invalid or holds no live voxel
        /// value. It returns false with a message when the removal fails or the value is still
        /// visible afterwards. Unlike TryScrubLiveVoxelValues, it records no hygiene failure
        /// itself; exceptions only become the failure text.
        /// </summary>
        internal static bool TryScrubDeserializedVoxelValue(
            ZDO zdo, out bool removed, out string failure)
        {
            removed = false;
            failure = null;
            if (zdo == null || !zdo.IsValid()) {
                return true;
            }
            try {
                Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> stores = GetLiveByteArrays();
                BinarySearchDictionary<int, byte[]> store;
                if (!stores.TryGetValue(zdo.m_uid, out store) || store == null ||
                    !store.ContainsKey(TerrainCompPatches.VoxelDataHash)) {
                    return true;
                }
                if (!store.Remove(TerrainCompPatches.VoxelDataHash)) {
                    failure = $"failed to scrub deserialized voxel value {zdo.m_uid}";
                    return false;
                }
                if (store.Count == 0) {
                    stores.Remove(zdo.m_uid);
                }
                if (HasLiveVoxelValue(zdo.m_uid)) {
                    failure = $"deserialized voxel value {zdo.m_uid} survived scrub";
                    return false;
                }
                removed = true;
                return true;
            } catch (Exception ex) {
                failure = $"could not scrub deserialized voxel value {zdo.m_uid}: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The first failure wins and later calls are ignored; an empty message is replaced with a
        /// generic one so the latch is always set.
        /// </summary>
        internal static void RecordNetworkHygieneFailure(string failure)
        {
            if (string.IsNullOrEmpty(failure)) {
                failure = "unknown network voxel-key hygiene failure";
            }
            if (s_networkHygieneFailure == null) {
                s_networkHygieneFailure = new InvalidOperationException(failure);
            }
        }

        /// <summary>
        /// The candidates are the recorded carrier plus every valid object in the zone's sector
        /// whose position maps to the same zone. Each candidate holding the voxel key has it
        /// removed, is verified, and, if it still exists as a live object, is repaired through
        /// RepairScrubbedServerZdo. Every failure records a hygiene failure, which blocks sending
        /// and saving. removed counts keys taken out even when a later step fails.
        /// </summary>
        internal static bool TryScrubLiveVoxelValues(
            ZoneKey zone, AuthorityCarrierId recorded, out int removed, out string failure)
        {
            removed = 0;
            failure = null;
            try {
                Dictionary<ZDOID, ZDO> objects = GetObjects();
                Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> stores = GetLiveByteArrays();
                var candidates = new HashSet<ZDOID> { new ZDOID(recorded.UserId, recorded.Id) };
                var sectorObjects = new List<ZDO>();
                // The zone coordinates are narrowed with checked casts, so a coordinate outside
                // the short range throws OverflowException; the outer catch turns that into a
                // recorded hygiene failure.
                ZDOMan.instance.FindSectorObjects(new Vector2s(checked((short)zone.X), checked((short)zone.Z)),
                    new SimulationDistance(0, 0, false), sectorObjects, null);
                foreach (ZDO candidate in sectorObjects) {
                    if (candidate == null || !candidate.IsValid()) { continue; }
                    ZoneKey candidateZone = ToZone(candidate);
                    if (candidateZone.Equals(zone)) { candidates.Add(candidate.m_uid); }
                }
                var stale = new List<ZDOID>();
                foreach (ZDOID id in candidates) {
                    BinarySearchDictionary<int, byte[]> store;
                    if (stores.TryGetValue(id, out store) && store != null && store.ContainsKey(TerrainCompPatches.VoxelDataHash)) {
                        stale.Add(id);
                    }
                }
                foreach (ZDOID id in stale) {
                    BinarySearchDictionary<int, byte[]> store;
                    byte[] overlay;
                    if (!stores.TryGetValue(id, out store) || store == null ||
                        !store.TryGetValue(TerrainCompPatches.VoxelDataHash, out overlay) ||
                        !store.Remove(TerrainCompPatches.VoxelDataHash)) {
                        failure = $"failed to scrub stale live voxel value {id}";
                        RecordNetworkHygieneFailure(failure);
                        return false;
                    }
                    if (store.Count == 0) {
                        stores.Remove(id);
                    }
                    removed++;
                    // Checked through ZDOExtraData.GetByteArray rather than the reflected
                    // dictionary, as a second view of the same store.
                    if (HasLiveVoxelValue(id)) {
                        failure = $"stale live voxel value {id} survived scrub verification";
                        RecordNetworkHygieneFailure(failure);
                        return false;
                    }
                    ZDO zdo;
                    if (objects.TryGetValue(id, out zdo) && zdo != null && zdo.IsValid()) {
                        uint previousRevision = zdo.DataRevision;
                        AuthorityTransportPatches.RepairScrubbedServerZdo(zdo);
                        Plugin.Log?.LogWarning(
                            $"[carrier-reconcile] action=live-scrub zone={zone} " +
                            $"carrier={id} overlay={DescribePayload(overlay)} " +
                            $"revision={previousRevision}->{zdo.DataRevision} " +
                            "forceSend=true");
                    } else {
                        Plugin.Log?.LogWarning(
                            $"[carrier-reconcile] action=live-scrub zone={zone} " +
                            $"carrier={id} overlay={DescribePayload(overlay)} " +
                            "revision=unavailable forceSend=false");
                    }
                }
                // A final pass over all candidates confirms none still holds the voxel key before
                // the zone is reported clean.
                foreach (ZDOID id in candidates) {
                    BinarySearchDictionary<int, byte[]> store;
                    if (stores.TryGetValue(id, out store) && store != null && store.ContainsKey(TerrainCompPatches.VoxelDataHash)) {
                        failure = $"zone {zone} still contains stale live voxel values";
                        RecordNetworkHygieneFailure(failure);
                        return false;
                    }
                }
                return true;
            } catch (Exception ex) {
                failure = $"could not scrub stale live voxel values for {zone}: " + ex.Message;
                RecordNetworkHygieneFailure(failure);
                return false;
            }
        }

        /// <summary>
        /// Writes each batch value only into the save-side byte-array store of the prepared
        /// snapshot, never into the live store. Any failure discards the prepared save; if that
        /// cleanup also fails, a hygiene failure is recorded, which blocks sending and later saves.
        /// </summary>
        internal static void InjectSaveBatch(ZDOMan manager, AuthoritySaveBatch batch)
        {
            if (batch == null) {
                return;
            }
            try
            {
                var save = SaveByteArraysField?.GetValue(null) as Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>;
                var prepared = GetPreparedZdos(manager);
                // If the save store equals the live dictionary instance, the writes below would
                // reach live memory, so it is refused.
                if (save == null || prepared == null || ReferenceEquals(save, GetLiveByteArrays())) {
                    throw new InvalidOperationException("vanilla save stores do not match the validated signature");
                }
                // Voxel values frozen into the snapshot are stripped first, so after injection the
                // only voxel values in the save are the batch values.
                ScrubFrozenVoxelValues(save);
                var savedIds = new HashSet<ZDOID>();
                foreach (ZDO zdo in prepared) {
                    if (zdo != null && zdo.Persistent) { savedIds.Add(zdo.m_uid); }
                }
                foreach (AuthoritySaveValue value in batch.Values) {
                    ZDOID id = new ZDOID(value.Carrier.UserId, value.Carrier.Id);
                    ZDO zdo = manager.GetZDO(id);
                    if (zdo == null || !zdo.Persistent || !savedIds.Contains(id)) {
                        throw new InvalidOperationException($"save clone is missing authority carrier {id}");
                    }
                    // The carrier's save dictionary is rebuilt as a new object, copying every
                    // other key with cloned bytes and then adding the batch value, instead of
                    // editing the frozen dictionary in place.
                    var replacement = new BinarySearchDictionary<int, byte[]>();
                    BinarySearchDictionary<int, byte[]> existing;
                    if (save.TryGetValue(id, out existing) && existing != null) {
                        foreach (KeyValuePair<int, byte[]> entry in existing) {
                            if (entry.Key != TerrainCompPatches.VoxelDataHash) {
                                replacement.Add(entry.Key, entry.Value == null ? null : (byte[])entry.Value.Clone());
                            }
                        }
                    }
                    replacement.Add(TerrainCompPatches.VoxelDataHash, value.CopyValue());
                    save[id] = replacement;
                }
                // Verification reads back through ZDOExtraData.GetSaveData. Each value must match
                // byte for byte and must not have leaked into the live store.
                foreach (AuthoritySaveValue value in batch.Values) {
                    ZDOID id = new ZDOID(value.Carrier.UserId, value.Carrier.Id);
                    byte[] expected = value.CopyValue();
                    byte[] actual;
                    if (!TryGetSaveVoxelValue(id, out actual) || !BytesEqual(expected, actual) ||
                        HasLiveVoxelValue(id)) {
                        throw new InvalidOperationException(
                            $"save-only voxel injection verification failed for {id}");
                    }
                }
                Plugin.Log?.LogDebug(
                    $"[carrier-reconcile] action=save-inject " +
                    $"records={batch.Values.Count} verified=true");
                // Any voxel value left in the save under an id outside the batch means a stray
                // copy entered the snapshot, so the save is aborted.
                var expectedIds = new HashSet<ZDOID>();
                foreach (AuthoritySaveValue value in batch.Values) { expectedIds.Add(new ZDOID(value.Carrier.UserId, value.Carrier.Id)); }
                foreach (KeyValuePair<ZDOID, BinarySearchDictionary<int, byte[]>> entry in save) {
                    if (entry.Value != null && entry.Value.ContainsKey(TerrainCompPatches.VoxelDataHash) && !expectedIds.Contains(entry.Key)) {
                        throw new InvalidOperationException($"stale duplicate voxel value entered save snapshot for {entry.Key}");
                    }
                }
            }
            catch (Exception ex) {
                // An AuthoritySaveException is kept as is; any other exception is wrapped. If the
                // cleanup also fails, both errors are combined in an AggregateException.
                Exception original = ex is AuthoritySaveException
                    ? ex : new AuthoritySaveException("authority save-store injection failed", ex);
                try {
                    DiscardPreparedSave(manager);
                } catch (Exception cleanupFailure) {
                    RecordNetworkHygieneFailure("authority save cleanup failed: " + cleanupFailure.Message);
                    original = new AuthoritySaveException(
                        "authority save-store injection and cleanup failed",
                        new AggregateException(original, cleanupFailure));
                }
                throw original;
            }
        }

        /// <summary>
        /// Ends and resets the vanilla save lifecycle before its new store is published or a save thread starts.
        /// </summary>
        private static void DiscardPreparedSave(ZDOMan manager)
        {
            if (manager == null) {
                throw new InvalidOperationException("cannot discard a prepared save without ZDOMan");
            }
            // Cleanup needs a readable prepared clone. Then EndSave(false), UpdateSaveState and
            // SaveCleanup run in that order, and the discard is counted.
            if (GetPreparedZdos(manager) == null) {
                throw new InvalidOperationException("prepared ZDO clone is unavailable during save cleanup");
            }
            manager.EndSave(false);
            manager.UpdateSaveState();
            manager.SaveCleanup();
            PreparedSaveDiscards++;
        }

        /// <summary>
        /// Reads m_saveData.m_objectsByChunk through reflection. The whole result becomes null,
        /// never a partial list, if any piece is unreadable, a chunk list is null, or any entry is
        /// null, not marked SaveClone, or is the same instance as the live object. So the result
        /// holds only detached clones; no chunks gives an empty list.
        /// </summary>
        private static List<ZDO> GetPreparedZdos(ZDOMan manager)
        {
            object saveData = SaveDataField?.GetValue(manager);
            FieldInfo chunksField = saveData == null ? null : AccessTools.Field(saveData.GetType(), "m_objectsByChunk");
            if (!(chunksField?.GetValue(saveData) is List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> chunks)) {
                return null;
            }
            var result = new List<ZDO>();
            foreach (var chunk in chunks) {
                if (chunk?.Item2 == null) {
                    return null;
                }
                foreach (ZDO zdo in chunk.Item2) {
                    if (zdo == null || !zdo.SaveClone || ReferenceEquals(zdo, manager.GetZDO(zdo.m_uid))) {
                        return null;
                    }
                    result.Add(zdo);
                }
            }
            return result;
        }

        /// <summary>
        /// Throws when the field is missing or holds a different type, so callers never work on a
        /// null store.
        /// </summary>
        private static Dictionary<ZDOID, ZDO> GetObjects()
        {
            return ObjectsByIdField?.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO> ??
                   throw new InvalidOperationException("ZDO object store signature changed");
        }

        private static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> GetLiveByteArrays()
        {
            return LiveByteArraysField?.GetValue(null) as Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> ??
                   throw new InvalidOperationException("ZDO byte-array store signature changed");
        }

        /// <summary>
        /// Maps the object's position to its zone and returns it as a ZoneKey.
        /// </summary>
        private static ZoneKey ToZone(ZDO zdo)
        {
            Vector2i zone = ZoneSystem.GetZone(zdo.GetPosition()).ToVector2i();
            return new ZoneKey(zone.x, zone.y);
        }

        /// <summary>
        /// Reports only the first live object found still holding the voxel key.
        /// </summary>
        private static bool TryVerifyNoLiveVoxelValues(out string failure)
        {
            failure = null;
            foreach (KeyValuePair<ZDOID, BinarySearchDictionary<int, byte[]>> entry in GetLiveByteArrays())
            {
                if (entry.Value != null && entry.Value.ContainsKey(TerrainCompPatches.VoxelDataHash))
                {
                    failure = $"live voxel persistence value {entry.Key} remains before save";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Ids are collected first because the dictionary is changed in the second loop, and
        /// enumerating a Dictionary while modifying it throws. Each affected entry is replaced by a
        /// copy without the voxel key, or removed if that key was its only one, and a warning is
        /// logged.
        /// </summary>
        private static void ScrubFrozenVoxelValues(Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> save)
        {
            var frozenIds = new List<ZDOID>();
            foreach (KeyValuePair<ZDOID, BinarySearchDictionary<int, byte[]>> entry in save)
            {
                if (entry.Value != null && entry.Value.ContainsKey(TerrainCompPatches.VoxelDataHash))
                {
                    frozenIds.Add(entry.Key);
                }
            }
            foreach (ZDOID id in frozenIds)
            {
                BinarySearchDictionary<int, byte[]> store = save[id];
                byte[] overlay;
                store.TryGetValue(TerrainCompPatches.VoxelDataHash, out overlay);
                var replacement = new BinarySearchDictionary<int, byte[]>();
                foreach (KeyValuePair<int, byte[]> value in store)
                {
                    if (value.Key != TerrainCompPatches.VoxelDataHash)
                    {
                        replacement.Add(value.Key, value.Value == null ? null : (byte[])value.Value.Clone());
                    }
                }
                if (replacement.Count == 0) { save.Remove(id); }
                else { save[id] = replacement; }
                Plugin.Log?.LogWarning(
                    $"[carrier-reconcile] action=frozen-save-scrub carrier={id} " +
                    $"overlay={DescribePayload(overlay)}");
            }
        }

        /// <summary>
        /// For example, a 3-byte array gives "3B/sha256:" followed by 64 uppercase hex digits;
        /// BitConverter writes dash-separated pairs, and the dashes are removed.
        /// </summary>
        internal static string DescribePayload(byte[] value)
        {
            if (value == null) { return "none"; }
            using (var sha = System.Security.Cryptography.SHA256.Create()) {
                string hex = BitConverter.ToString(sha.ComputeHash(value)).Replace("-", "");
                return $"{value.Length}B/sha256:{hex}";
            }
        }

        /// <summary>
        /// At most 16 sources are listed. For example, 20 sources give 16 entries followed by ",+4
        /// omitted".
        /// </summary>
        private static string DescribeCapturedSources(
            IReadOnlyList<(ZDOID Id, ZDO Zdo, ZoneKey Zone, byte[] Value, uint Revision)> captured,
            IReadOnlyList<int> indexes)
        {
            const int Sample = 16;
            var parts = new List<string>(Math.Min(indexes.Count, Sample));
            for (int i = 0; i < indexes.Count && i < Sample; i++) {
                var source = captured[indexes[i]];
                ZDOID id = source.Id;
                byte[] overlay = source.Value;
                uint revision = source.Revision;
                parts.Add($"{id}(rev={revision},overlay={DescribePayload(overlay)})");
            }
            string omitted = indexes.Count > Sample ? $",+{indexes.Count - Sample} omitted" : "";
            return "[" + string.Join(",", parts) + omitted + "]";
        }

        /// <summary>
        /// Goes through the public ZDOExtraData lookup rather than the reflected dictionary, as an
        /// independent check of the live store.
        /// </summary>
        private static bool HasLiveVoxelValue(ZDOID id)
        {
            byte[] value;
            return ZDOExtraData.GetByteArray(id, TerrainCompPatches.VoxelDataHash, out value);
        }

        /// <summary>
        /// Only the list of byte-array pairs from the save-side data is used; every other output of
        /// GetSaveData is discarded.
        /// </summary>
        private static bool TryGetSaveVoxelValue(ZDOID id, out byte[] value)
        {
            ZDOExtraData.GetSaveData(id, out _, out _, out _, out _, out _, out _,
                out List<KeyValuePair<int, byte[]>> bytes, out _);
            return TryGetValue(bytes, out value);
        }

        /// <summary>
        /// Linear scan; the first pair with the voxel key wins, and a null list counts as not
        /// found.
        /// </summary>
        private static bool TryGetValue(List<KeyValuePair<int, byte[]>> values, out byte[] value)
        {
            if (values == null)
            {
                value = null;
                return false;
            }
            foreach (KeyValuePair<int, byte[]> entry in values)
            {
                if (entry.Key == TerrainCompPatches.VoxelDataHash)
                {
                    value = entry.Value;
                    return true;
                }
            }
            value = null;
            return false;
        }

        /// <summary>
        /// A null on either side gives false, even when both are null, so a null batch value never
        /// passes verification.
        /// </summary>
        private static bool BytesEqual(byte[] left, byte[] right)
        {
            if (left == null || right == null || left.Length != right.Length) { return false; }
            for (int i = 0; i < left.Length; i++) { if (left[i] != right[i]) { return false; } }
            return true;
        }
    }
}
