/*
 * Builds a terrain baseline for one zone without rendering it, and reports which zones an object's
 * terrain inputs can reach. TryBuild runs the vanilla heightmap builder for the zone and scans
 * stored objects within a search radius derived from MaxInputReach. It turns terrain modifiers and
 * tar volumes from object prefabs and location assets into descriptors, adds the zone's persisted
 * legacy terrain data, and passes everything to HeadlessBaselineBuilder. Location assets are
 * loaded briefly, randomized with the proxy's seed, read, then restored and checked against
 * snapshots. Prefab traits and location reaches are cached in static dictionaries, and bounds
 * violations or malformed values end in a failure string rather than a partial result.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;
using Ralderix.Core;

namespace Ralderix.Unity
{
    /// <summary>
    /// Static and stateful: the caches and the inspection flag below are shared by every caller of
    /// these methods.
    /// </summary>
    internal static class AuthorityHeadlessExtractor
    {
        /// <summary>
        /// Largest horizontal distance, in world units, that a terrain input may extend from its
        /// object or location position. TryBuild widens its object search by this much, and any
        /// input or location that reaches further is rejected.
        /// </summary>
        internal const float MaxInputReach = 512f;
        /// <summary>
        /// Private RandomSpawn fields read by reflection so InspectLocation can snapshot and
        /// restore them. If either field is missing, these are null and InspectLocation throws
        /// before touching the asset.
        /// </summary>
        private static readonly FieldInfo RandomSpawnNviewField = AccessTools.Field(typeof(RandomSpawn), "m_nview");
        private static readonly FieldInfo RandomSpawnChildrenField = AccessTools.Field(typeof(RandomSpawn), "m_childNetViews");
        /// <summary>
        /// Keyed by prefab hash. A null value is cached for prefabs that have no TerrainModifier or
        /// LiquidVolume, so repeat lookups skip the component search.
        /// </summary>
        private static readonly Dictionary<int, PrefabTraits> PrefabIndex = new Dictionary<int, PrefabTraits>();
        /// <summary>
        /// The scene PrefabIndex was filled from. A different ZNetScene instance empties the index
        /// on the next lookup.
        /// </summary>
        private static ZNetScene s_indexedScene;
        /// <summary>
        /// Reach per location hash, filled only on success by TryGetLocationReach and emptied only
        /// by ResetCaches.
        /// </summary>
        private static readonly Dictionary<int, float> LocationReach = new Dictionary<int, float>();
        /// <summary>
        /// Set while InspectLocation is mutating a location asset. A nested inspection fails
        /// instead of snapshotting an asset that is already modified.
        /// </summary>
        private static bool s_inspectingLocation;
        /// <summary>
        /// Cap on objects fed to the candidate budget during one TryBuild scan.
        /// </summary>
        private const int MaxTerrainInputCandidates = 32_768;
        /// <summary>
        /// Cap on modifier plus tar descriptors for one zone. It is checked after each object or
        /// location adds its descriptors.
        /// </summary>
        private const int MaxDescriptorsPerZone = 4_096;

        /// <summary>
        /// Snapshot of one RandomSpawn's reflected fields, held as plain objects so VerifyRestored
        /// can compare them by reference.
        /// </summary>
        private sealed class RandomSpawnState
        {
            internal RandomSpawn Spawn;
            internal object Nview;
            internal object ChildNetViews;
        }

        /// <summary>
        /// Terrain-relevant parts of a prefab, gathered once per prefab hash. Modifiers and Liquids
        /// include components on inactive children, and ActiveUnder filters them per use.
        /// </summary>
        private sealed class PrefabTraits
        {
            internal GameObject Prefab;
            internal ZNetView View;
            internal TerrainModifier[] Modifiers;
            internal LiquidVolume[] Liquids;
        }

        /// <summary>
        /// Checks that the square of zones within radius of the zone stays inside the sector
        /// coordinate range. For radius 0 the zone may sit anywhere in -32768..32767. For radius 2,
        /// X and Z must lie in -32766..32764, because the upper limit drops to 32766 once radius is
        /// positive. A negative radius or one above 32767 always fails.
        /// </summary>
        internal static bool TryGetSector(ZoneKey zone, int radius, out Vector2s sector, out string failure)
        {
            sector = default(Vector2s);
            failure = null;
            int maximum = radius == 0 ? 32767 : 32766;
            if (radius < 0 || radius > 32767 ||
                zone.X < -32768 + radius || zone.X > maximum - radius ||
                zone.Z < -32768 + radius || zone.Z > maximum - radius)
            {
                failure = "authority zone search exceeds the game sector coordinate range";
                return false;
            }

            sector = new Vector2s(zone.X, zone.Z);
            return true;
        }

        /// <summary>
        /// Returns true with a baseline only when every stage succeeds. Every early exit sets
        /// failure, and exceptions from the validators or the game are caught and reported as a
        /// failure message.
        /// </summary>
        internal static bool TryBuild(ZoneKey zone, ZDO legacyCarrier, int width, float scale,
            out HeadlessBaselineResult baseline, out string failure)
        {
            baseline = null;
            failure = null;
            HeightmapBuilder builder = HeightmapBuilder.instance;
            if (width < 1 || !Finite(scale) || scale <= 0f || WorldGenerator.instance == null ||
                ZoneSystem.instance == null || ZDOMan.instance == null || ZNetScene.instance == null || builder == null)
            {
                failure = "authority baseline services are unavailable";
                return false;
            }

            try
            {
                // Half the side of the zone's grid in world units. For example, width 64 at scale
                // 1 gives extent 32.
                float extent = width * scale * 0.5f;
                if (!Finite(extent))
                {
                    failure = "authority baseline extent is not finite";
                    return false;
                }
                // Search radius in zones, covering the grid half-size plus the maximum input
                // reach. With extent 32 and a zone size of 64, this is ceil(544 / 64) = 9.
                int radius = Mathf.CeilToInt((extent + MaxInputReach) / ZoneSystem.c_ZoneSize);
                if (!TryGetSector(zone, radius, out Vector2s sector, out failure)) return false;
                World world = WorldGenerator.instance.m_world;
                // Menu worlds skip the biome-data readiness check; every other world needs its
                // biome data loaded before the builder runs.
                if (world == null || (!world.m_menu && (world.m_biomeData == null || !world.m_biomeData.IsReady)))
                {
                    failure = "authority world biome sectors are not ready";
                    return false;
                }
                Vector3 center = ZoneSystem.GetZonePos(sector);
                HeightmapBuilder.HMBuildData build = new HeightmapBuilder.HMBuildData(center, width, scale, false,
                    WorldGenerator.instance);
                // Fills build with base heights and the four corner biomes, which are validated
                // before use below.
                builder.Build(build);
                BiomeSector[] corners = build.m_cornerBiomes;
                if (build.m_baseHeights == null || corners == null || corners.Length != 4 ||
                    corners[0] == null || corners[1] == null || corners[2] == null || corners[3] == null)
                {
                    failure = "vanilla base-grid build returned incomplete data";
                    return false;
                }

                List<ModifierDescriptor> modifiers = new List<ModifierDescriptor>();
                List<TarDescriptor> tar = new List<TarDescriptor>();
                List<ZDO> locationProxies = new List<ZDO>();
                int proxyHash = LocationProxyPrefabHash();
                List<ZDO> materialized = new List<ZDO>();
                // Collects stored objects in every sector within the search radius of the zone,
                // not only those inside the zone.
                ZDOMan.instance.FindSectorObjects(sector, new SimulationDistance(radius, 0, true), materialized, null);
                AuthorityBaselineCandidateBudget baselineCandidates =
                    new AuthorityBaselineCandidateBudget(MaxTerrainInputCandidates);
                foreach (ZDO zdo in materialized)
                {
                    if (zdo == null || !zdo.IsValid()) continue;
                    int hash = zdo.GetPrefab();
                    // Location proxies have no traits lookup. They are queued and handled after
                    // all plain objects, since each one needs its asset loaded.
                    bool isLocationProxy = hash == proxyHash;
                    PrefabTraits traits = isLocationProxy ? null : GetPrefabTraits(hash);
                    bool terrainInput = isLocationProxy || traits != null;
                    // Every valid object is offered to the budget together with whether it is a
                    // terrain input. A false answer aborts the build rather than returning a
                    // baseline built from a truncated object list.
                    if (!baselineCandidates.TryConsume(terrainInput))
                    {
                        failure = "authority baseline terrain-input candidate count exceeds its bound";
                        return false;
                    }
                    if (!terrainInput) continue;
                    if (isLocationProxy)
                    {
                        locationProxies.Add(zdo);
                        continue;
                    }
                    CollectZdoPrefab(traits, zdo, center, extent, modifiers, tar, scale);
                    if (modifiers.Count + tar.Count > MaxDescriptorsPerZone)
                    {
                        failure = "authority baseline descriptor count exceeds its bound";
                        return false;
                    }
                }

                foreach (ZDO proxy in locationProxies)
                {
                    if (!TryResolveLocationProxy(proxy, out int hash, out ZoneSystem.ZoneLocation location,
                            out Vector3 position, out LocationProxyIssue _, out failure))
                        return false;
                    if (!TryGetLocationReach(hash, location, out float reach, out failure)) return false;
                    // Reach comes from the cache or from a one-off asset scan. Locations whose
                    // reach circle misses the zone square are skipped without loading and
                    // randomizing their asset.
                    if (!HeadlessGeometry.TerrainVSModifier(position.x, position.z, reach, center.x, center.z, extent)) continue;
                    // The proxy's stored seed, defaulting to 0, drives the random layout, so the
                    // same proxy yields the same modifiers each time.
                    if (!TryInspectLocation(location, proxy.GetInt(ZDOVars.s_seed, 0), position, proxy.GetRotation(),
                            scale, center, extent, modifiers, tar, out failure))
                        return false;
                    if (modifiers.Count + tar.Count > MaxDescriptorsPerZone)
                    {
                        failure = "authority baseline descriptor count exceeds its bound";
                        return false;
                    }
                }

                // Tar descriptors from objects and locations are already overlap-tested, so this
                // pass only drops any that fall outside the width-cell grid.
                FilterTar(tar, center, width, scale);
                // A null carrier or one with no legacy data yields null deltas and still succeeds.
                // Only malformed data fails.
                if (!TryReadPersistedLegacy(legacyCarrier, width, out LegacyCompilerDeltas legacy, out failure))
                    return false;
                // Corner biomes are passed in the order the builder returned them. The world seed
                // falls back to 0 if the world vanished after the readiness check.
                HeadlessZoneInput input = new HeadlessZoneInput(center.x, center.y, center.z, width, scale,
                    (HeadlessBiome)corners[0].Biome, (HeadlessBiome)corners[1].Biome, (HeadlessBiome)corners[2].Biome, (HeadlessBiome)corners[3].Biome, build.m_baseHeights.ToArray(),
                    modifiers, legacy, tar, HeadlessZoneInput.DefaultLevelMaxDelta,
                    WorldGenerator.instance.m_world == null ? 0 : WorldGenerator.instance.m_world.m_seed);
                baseline = HeadlessBaselineBuilder.Build(input);
                return true;
            }
            catch (Exception error)
            {
                failure = "authority baseline extraction failed: " + error.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns null for hashes with no registered prefab and for prefabs with neither
        /// TerrainModifier nor LiquidVolume. Only the second kind is cached, so an unknown hash is
        /// looked up again next time.
        /// </summary>
        private static PrefabTraits GetPrefabTraits(int prefabHash)
        {
            if (!ReferenceEquals(s_indexedScene, ZNetScene.instance))
            {
                PrefabIndex.Clear();
                s_indexedScene = ZNetScene.instance;
            }
            if (PrefabIndex.TryGetValue(prefabHash, out PrefabTraits cached)) return cached;
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabHash);
            if (prefab == null) return null;
            TerrainModifier[] modifiers = prefab.GetComponentsInChildren<TerrainModifier>(true);
            LiquidVolume[] liquids = prefab.GetComponentsInChildren<LiquidVolume>(true);
            // Any LiquidVolume type qualifies here. Tar filtering happens where the liquids are
            // read.
            PrefabTraits traits = modifiers.Length == 0 && liquids.Length == 0 ? null : new PrefabTraits
            {
                Prefab = prefab,
                View = prefab.GetComponent<ZNetView>(),
                Modifiers = modifiers,
                Liquids = liquids
            };
            PrefabIndex[prefabHash] = traits;
            return traits;
        }

        /// <summary>
        /// Turns one object's prefab modifiers and tar volumes into descriptors placed where this
        /// object stands in the world. Components that miss the zone are skipped, and malformed or
        /// over-reaching ones throw.
        /// </summary>
        private static void CollectZdoPrefab(PrefabTraits traits, ZDO zdo, Vector3 zoneCenter, float zoneExtent,
            List<ModifierDescriptor> modifiers, List<TarDescriptor> tar, float voxelScale)
        {
            Transform root = traits.Prefab.transform;
            Vector3 scale = ResolveScale(root.localScale, traits.View, zdo);
            Quaternion rotation = zdo.GetRotation();
            Vector3 position = zdo.GetPosition();
            // The creation time stored on the object takes priority. When none is stored, the
            // object's recorded creation time is used, so ordering among modifiers stays tied to
            // the object.
            long createdTicks = zdo.GetLong(ZDOVars.s_terrainModifierTimeCreated, 0L);
            if (createdTicks == 0L) createdTicks = ZDOExtraData.GetTimeCreated(zdo.m_uid);

            foreach (TerrainModifier modifier in traits.Modifiers)
            {
                if (!modifier.enabled || !ActiveUnder(modifier.transform, root)) continue;
                Vector3 local = TransformPoint(root, modifier.transform, position, rotation, scale);
                float radius = modifier.GetRadius() + HeadlessZoneInput.ModifierReach;
                // Finiteness is checked before the overlap test, so a malformed modifier throws
                // even when it would lie outside the zone.
                ValidateDescriptor(local, radius);
                if (!HeadlessGeometry.TerrainVSModifier(local.x, local.z, radius, zoneCenter.x, zoneCenter.z,
                        zoneExtent))
                    continue;
                // The reach bound is enforced only for modifiers that overlap this zone.
                ValidateReach(position, local, radius);
                modifiers.Add(ToDescriptor(modifier, local, createdTicks));
            }
            foreach (LiquidVolume volume in traits.Liquids)
            {
                if (!volume.enabled || volume.m_liquidType != LiquidType.Tar || !ActiveUnder(volume.transform, root)) continue;
                Vector3 center = TransformPoint(root, volume.transform, position, rotation, scale);
                float border = TarHalfExtent(volume);
                TarDescriptor descriptor = ToTarDescriptor(volume, center, voxelScale);
                // The zone grid width is rebuilt from the extent. For extent 32 at scale 1, this
                // is round(64 / 1) = 64 cells.
                if (!TarOverlapsZone(descriptor, zoneCenter, (int)Math.Round(zoneExtent * 2f / voxelScale), voxelScale))
                    continue;
                ValidateReach(position, center, border);
                tar.Add(descriptor);
            }
        }

        /// <summary>
        /// Modifier descriptors carry the world position plus the modifier's own settings. The
        /// radius is not stored because the descriptor keeps the individual level, smooth and paint
        /// radii.
        /// </summary>
        private static ModifierDescriptor ToDescriptor(TerrainModifier modifier, Vector3 position, long creationTime)
        {
            return new ModifierDescriptor(position.x, position.y, position.z, modifier.m_playerModifiction,
                modifier.m_sortOrder, creationTime, modifier.m_levelOffset, modifier.m_level,
                modifier.m_levelRadius, modifier.m_smooth, modifier.m_smoothRadius,
                modifier.m_smoothPower, modifier.m_square, modifier.m_paintCleared,
                modifier.m_paintRadius);
        }

        /// <summary>
        /// Converts the tar square to inclusive voxel index bounds that lie inside it. For centre x
        /// 10, half extent 3 and scale 1: X0 = ceil(7) = 7 and X1 = floor(13) = 13. A centre at
        /// 10.5 gives X0 = ceil(7.5) = 8 and X1 = floor(13.5) = 13. The last value is the depth
        /// floor in voxel units, taken from centre y minus the maximum depth plus DepthMargin.
        /// </summary>
        private static TarDescriptor ToTarDescriptor(LiquidVolume volume, Vector3 center, float voxelScale)
        {
            float border = TarHalfExtent(volume);
            return new TarDescriptor(
                center.x, center.z,
                Mathf.CeilToInt((center.x - border) / voxelScale),
                Mathf.FloorToInt((center.x + border) / voxelScale),
                Mathf.CeilToInt((center.z - border) / voxelScale),
                Mathf.FloorToInt((center.z + border) / voxelScale),
                (center.y - volume.m_maxDepth + TarPolicy.DepthMargin) / voxelScale,
                volume.m_width, volume.m_scale, volume.m_maxDepth);
        }

        /// <summary>
        /// Half the side of the tar square in world units, including TerrainMargin. For width 4,
        /// scale 2 and a margin m, this is 4 + m. Non-finite inputs or a negative result throw
        /// instead of producing bad bounds.
        /// </summary>
        private static float TarHalfExtent(LiquidVolume volume)
        {
            float border = volume.m_width * volume.m_scale * 0.5f + TarPolicy.TerrainMargin;
            if (!Finite(volume.m_width) || !Finite(volume.m_scale) || !Finite(volume.m_maxDepth) ||
                !Finite(border) || border < 0f)
                throw new InvalidOperationException("tar descriptor is malformed");
            return border;
        }

        /// <summary>
        /// Requires a finite descriptor and a horizontal root distance plus radius within
        /// MaxInputReach. For example, an offset of 500 with radius 20 totals 520 and throws. This
        /// bound is what makes the widened object search in TryBuild complete.
        /// </summary>
        private static void ValidateReach(Vector3 root, Vector3 component, float radius)
        {
            ValidateDescriptor(component, radius);
            if (Vector2.Distance(new Vector2(root.x, root.z), new Vector2(component.x, component.z)) + radius > MaxInputReach)
                throw new InvalidOperationException("prefab terrain input exceeds the reach bound");
        }

        private static void ValidateDescriptor(Vector3 component, float radius)
        {
            if (!Finite(component.x) || !Finite(component.y) || !Finite(component.z) || !Finite(radius) || radius < 0f)
                throw new InvalidOperationException("prefab terrain input is malformed");
        }

        /// <summary>
        /// Gives the scale the spawned object actually has. Prefabs that do not sync their initial
        /// scale use the prefab scale. Otherwise a non-zero stored vector wins, then a stored
        /// scalar. A scalar equal to the prefab's x keeps the prefab scale, so prefab (1,2,1) with
        /// scalar 1 stays (1,2,1), while scalar 1.5 becomes (1.5,1.5,1.5).
        /// </summary>
        private static Vector3 ResolveScale(Vector3 prefabScale, ZNetView view, ZDO zdo)
        {
            if (view == null || !view.m_syncInitialScale) return prefabScale;
            Vector3 synced = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
            if (synced != Vector3.zero) return synced;
            float scalar = zdo.GetFloat(ZDOVars.s_scaleScalarHash, prefabScale.x);
            return !prefabScale.x.Equals(scalar) ? new Vector3(scalar, scalar, scalar) : prefabScale;
        }

        /// <summary>
        /// Expresses the child's position relative to the prefab root, then applies this object's
        /// scale, rotation and position. The prefab asset's own placement therefore does not leak
        /// into the result.
        /// </summary>
        private static Vector3 TransformPoint(Transform root, Transform child, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            Vector3 local = root.worldToLocalMatrix.MultiplyPoint3x4(child.position);
            return position + rotation * Vector3.Scale(local, scale);
        }

        /// <summary>
        /// True only if every object from the child up to and including the root is active itself.
        /// A child that is not under the root also gives false.
        /// </summary>
        private static bool ActiveUnder(Transform child, Transform root)
        {
            for (Transform current = child; current != null; current = current.parent)
            {
                if (!current.gameObject.activeSelf) return false;
                if (current == root) return true;
            }
            return false;
        }

        /// <summary>
        /// True if the component or any ancestor up to and including the asset root has a ZNetView.
        /// If the root itself has one, every component under it counts as a network child.
        /// </summary>
        private static bool IsNetworkChild(Transform component, Transform assetRoot)
        {
            for (Transform current = component; current != null; current = current.parent)
            {
                if (current.GetComponent<ZNetView>() != null) return true;
                if (current == assetRoot) break;
            }
            return false;
        }

        /// <summary>
        /// Only the location reach cache is cleared. The prefab index resets on its own when the
        /// scene instance changes.
        /// </summary>
        internal static void ResetCaches()
        {
            LocationReach.Clear();
        }

        /// <summary>
        /// Cheap relevance test: location proxies, prefabs with terrain modifiers or liquids of any
        /// type, and prefabs carrying a TerrainComp all count.
        /// </summary>
        internal static bool IsPotentialInput(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid() || ZoneSystem.instance == null || ZNetScene.instance == null) return false;
            if (zdo.GetPrefab() == LocationProxyPrefabHash()) return true;
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            return GetPrefabTraits(zdo.GetPrefab()) != null ||
                   prefab != null && prefab.GetComponentInChildren<TerrainComp>(true) != null;
        }

        /// <summary>
        /// Successful results are cached per hash, so a location asset is scanned once. Failures
        /// are not cached and are retried on the next call.
        /// </summary>
        private static bool TryGetLocationReach(int hash, ZoneSystem.ZoneLocation location, out float reach, out string failure)
        {
            if (LocationReach.TryGetValue(hash, out reach))
            {
                failure = null;
                return true;
            }
            reach = 0f;
            failure = null;
            // If Load throws, loaded stays false and Release is skipped. After any completed Load,
            // including an unsuccessful one, Release runs in finally.
            if (location == null || !location.m_prefab.IsValid)
            {
                failure = "location proxy has no registered asset";
                return false;
            }
            bool loaded = false;
            try
            {
                SoftReferenceableAssets.LoadResult result = location.m_prefab.Load();
                loaded = true;
                if (result != SoftReferenceableAssets.LoadResult.Success || location.m_prefab.Asset == null)
                {
                    failure = $"location soft reference load failed: {result}";
                    return false;
                }
                Transform assetRoot = location.m_prefab.Asset.transform;
                // Starts from the larger of the location's two radii plus 4. Each modifier and tar
                // volume not under a network view can then only enlarge it.
                reach = Mathf.Max(location.m_exteriorRadius, location.m_interiorRadius) + 4f;
                // Components on inactive children are included, so the cached reach holds for
                // every child set the location's randomization can enable.
                foreach (TerrainModifier component in location.m_prefab.Asset.GetComponentsInChildren<TerrainModifier>(true))
                {
                    if (!component.enabled || IsNetworkChild(component.transform, assetRoot)) continue;
                    Vector3 local = assetRoot.worldToLocalMatrix.MultiplyPoint3x4(component.transform.position);
                    local = Vector3.Scale(local, assetRoot.localScale);
                    // Horizontal offset from the asset root, scaled by the root's local scale,
                    // plus the component's radius and the shared modifier margin.
                    float radius = new Vector2(local.x, local.z).magnitude + component.GetRadius() + HeadlessZoneInput.ModifierReach;
                    ValidateDescriptor(local, radius);
                    reach = Mathf.Max(reach, radius);
                }
                foreach (LiquidVolume volume in location.m_prefab.Asset.GetComponentsInChildren<LiquidVolume>(true))
                {
                    if (!volume.enabled || volume.m_liquidType != LiquidType.Tar ||
                        IsNetworkChild(volume.transform, assetRoot)) continue;
                    Vector3 local = assetRoot.worldToLocalMatrix.MultiplyPoint3x4(volume.transform.position);
                    local = Vector3.Scale(local, assetRoot.localScale);
                    float radius = new Vector2(local.x, local.z).magnitude + TarHalfExtent(volume);
                    ValidateDescriptor(local, radius);
                    reach = Mathf.Max(reach, radius);
                }
                // A reach above MaxInputReach fails the location rather than being clamped,
                // because the search radius in TryBuild assumes that bound.
                if (!Finite(reach) || reach < 0f || reach > MaxInputReach)
                {
                    failure = "location " + location.m_name + " exceeds the input reach bound";
                    return false;
                }
                LocationReach[hash] = reach;
                return true;
            }
            finally
            {
                if (loaded) location.m_prefab.Release();
            }
        }

        /// <summary>
        /// Resolves a proxy to its registered location and loadable asset reference. Each failure
        /// reason is reported as an issue code and as a message that names the proxy id, position
        /// and zone.
        /// </summary>
        private static bool TryResolveLocationProxy(ZDO proxy, out int hash, out ZoneSystem.ZoneLocation location,
            out Vector3 position, out LocationProxyIssue issue, out string failure)
        {
            hash = proxy.GetInt(ZDOVars.s_location, 0);
            position = proxy.GetPosition();
            location = null;
            issue = LocationProxyIssue.None;
            failure = null;
            Vector2s zone = ZoneSystem.GetZone(position);
            string context = string.Format(CultureInfo.InvariantCulture,
                "location proxy {0} at ({1:F1}, {2:F1}, {3:F1}) in zone ({4}, {5})",
                proxy.m_uid, position.x, position.y, position.z, zone.x, zone.y);
            if (hash == 0)
            {
                issue = LocationProxyIssue.EmptyLocationHash;
                failure = context + " has an empty location hash";
                return false;
            }
            // The hash is shown both signed and as unsigned hex. For example, -1 prints as "-1
            // (0xFFFFFFFF)".
            uint unsignedHash = unchecked((uint)hash);
            location = ZoneSystem.instance.GetLocation(hash);
            if (location == null)
            {
                issue = LocationProxyIssue.UnregisteredLocation;
                failure = context + " references unregistered location hash " +
                          $"{hash} (0x{unsignedHash:X8})";
                return false;
            }
            if (!location.m_prefab.IsValid)
            {
                issue = LocationProxyIssue.UnavailableAsset;
                string name = string.IsNullOrEmpty(location.m_name) ? "<unnamed>" : location.m_name;
                string prefab = string.IsNullOrEmpty(location.m_prefabName) ? "<unknown>" : location.m_prefabName;
                failure = context + " resolves location '" + name + "' with hash " +
                          $"{hash} (0x{unsignedHash:X8}), but its soft reference is unavailable " +
                          $"(prefab '{prefab}', asset ID {location.m_prefab.m_assetID})";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false only when the object is not a valid location proxy. For a proxy it returns
        /// true, with issue None when the proxy resolves.
        /// </summary>
        internal static bool TryGetLocationProxyIssue(ZDO proxy, out LocationProxyIssue issue, out string description)
        {
            issue = LocationProxyIssue.None;
            description = null;
            if (proxy == null || !proxy.IsValid() || ZoneSystem.instance == null ||
                proxy.GetPrefab() != LocationProxyPrefabHash())
                return false;
            TryResolveLocationProxy(proxy, out _, out _, out _, out issue, out description);
            return true;
        }

        /// <summary>
        /// Removes tar descriptors whose voxel bounds miss the grid. The grid starts at the rounded
        /// centre cell minus width / 2, using integer division. For centre x 32, scale 1 and width
        /// 64, it covers cells 0..63.
        /// </summary>
        private static void FilterTar(List<TarDescriptor> descriptors, Vector3 center, int width, float scale)
        {
            int x0 = Mathf.RoundToInt(center.x / scale) - width / 2;
            int z0 = Mathf.RoundToInt(center.z / scale) - width / 2;
            int x1 = x0 + width - 1;
            int z1 = z0 + width - 1;
            descriptors.RemoveAll(value => value.X1 < x0 || value.X0 > x1 || value.Z1 < z0 || value.Z0 > z1);
        }

        /// <summary>
        /// Same grid rectangle as FilterTar. Inclusive bounds mean a descriptor touching the edge
        /// cell counts as overlapping.
        /// </summary>
        private static bool TarOverlapsZone(TarDescriptor value, Vector3 center, int width, float scale)
        {
            int x0 = Mathf.RoundToInt(center.x / scale) - width / 2;
            int z0 = Mathf.RoundToInt(center.z / scale) - width / 2;
            int x1 = x0 + width - 1;
            int z1 = z0 + width - 1;
            return value.X1 >= x0 && value.X0 <= x1 && value.Z1 >= z0 && value.Z0 <= z1;
        }

        /// <summary>
        /// Lists the zones whose baseline this object can change, sorted so callers see a stable
        /// order. A null, invalid or unservable object returns true with no zones and relevant
        /// false. Any exception marks the object relevant and returns false with the message.
        /// </summary>
        internal static bool TryGetAffectedZones(ZDO zdo, out IReadOnlyList<ZoneKey> zones, out bool relevant,
            out string failure)
        {
            zones = Array.Empty<ZoneKey>();
            relevant = false;
            failure = null;
            if (zdo == null || !zdo.IsValid() || ZoneSystem.instance == null || ZNetScene.instance == null) return true;
            try
            {
                HashSet<ZoneKey> result = new HashSet<ZoneKey>();
                // A location proxy affects every zone within its cached reach. A failure while
                // resolving it returns false with relevant already set.
                if (zdo.GetPrefab() == LocationProxyPrefabHash())
                {
                    relevant = true;
                    if (!TryResolveLocationProxy(zdo, out int hash, out ZoneSystem.ZoneLocation location,
                            out Vector3 position, out _, out failure)) return false;
                    if (!TryGetLocationReach(hash, location, out float reach, out failure)) return false;
                    AddAffectedRect(position.x, position.z, reach, result);
                }
                else
                {
                    Vector3 position = zdo.GetPosition();
                    GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                    // An object carrying a TerrainComp affects only the zone that contains its
                    // position.
                    if (prefab != null && prefab.GetComponentInChildren<TerrainComp>(true) != null)
                    {
                        relevant = true;
                        Vector2s zone = ZoneSystem.GetZone(position);
                        result.Add(new ZoneKey(zone.x, zone.y));
                    }
                    PrefabTraits traits = GetPrefabTraits(zdo.GetPrefab());
                    if (traits != null)
                    {
                        Transform root = traits.Prefab.transform;
                        Vector3 scale = ResolveScale(root.localScale, traits.View, zdo);
                        Quaternion rotation = zdo.GetRotation();
                        foreach (TerrainModifier modifier in traits.Modifiers)
                        {
                            if (!modifier.enabled || !ActiveUnder(modifier.transform, root)) continue;
                            Vector3 local = TransformPoint(root, modifier.transform, position, rotation, scale);
                            float radius = modifier.GetRadius() + HeadlessZoneInput.ModifierReach;
                            // Unlike CollectZdoPrefab, every active component is reach-checked and
                            // counted here, with no zone overlap test.
                            ValidateReach(position, local, radius);
                            relevant = true;
                            AddAffectedRect(local.x, local.z, radius, result);
                        }
                        foreach (LiquidVolume volume in traits.Liquids)
                        {
                            if (!volume.enabled || volume.m_liquidType != LiquidType.Tar || !ActiveUnder(volume.transform, root))
                                continue;
                            Vector3 local = TransformPoint(root, volume.transform, position, rotation, scale);
                            float radius = TarHalfExtent(volume);
                            ValidateReach(position, local, radius);
                            relevant = true;
                            AddAffectedRect(local.x, local.z, radius, result);
                        }
                    }
                }
                // The set removes zones that several components share, and sorting fixes the
                // order.
                List<ZoneKey> sorted = new List<ZoneKey>(result);
                sorted.Sort();
                zones = sorted;
                return true;
            }
            catch (Exception error)
            {
                relevant = true;
                failure = error.Message;
                return false;
            }
        }

        /// <summary>
        /// Adds every zone whose square touches the circle's bounding box, with zones centred on
        /// multiples of the zone size. With size 64 and centre 0, reach 10 gives the range
        /// ceil(-42/64)..floor(42/64), which is zone 0 only. Reach 40 gives -1..1 on each axis,
        /// which is 9 zones.
        /// </summary>
        private static void AddAffectedRect(float centerX, float centerZ, float reach, HashSet<ZoneKey> result)
        {
            double extent = ZoneSystem.c_ZoneSize;
            int minX = (int)Math.Ceiling((centerX - reach - extent * 0.5) / extent);
            int maxX = (int)Math.Floor((centerX + reach + extent * 0.5) / extent);
            int minZ = (int)Math.Ceiling((centerZ - reach - extent * 0.5) / extent);
            int maxZ = (int)Math.Floor((centerZ + reach + extent * 0.5) / extent);
            for (int z = minZ; z <= maxZ; ++z)
                for (int x = minX; x <= maxX; ++x)
                    result.Add(new ZoneKey(x, z));
        }

        /// <summary>
        /// Uses the configured proxy prefab's name when one is set, otherwise the literal name,
        /// hashed the same way prefab hashes are.
        /// </summary>
        private static int LocationProxyPrefabHash()
        {
            return ((ZoneSystem.instance.m_locationProxyPrefab != null)
                ? ZoneSystem.instance.m_locationProxyPrefab.name
                : "LocationProxy").GetStableHashCode();
        }

        /// <summary>
        /// Wraps InspectLocation with the reentrancy flag and turns its exceptions into a failure
        /// string. The flag is cleared in finally even when inspection throws.
        /// </summary>
        private static bool TryInspectLocation(ZoneSystem.ZoneLocation location, int seed, Vector3 position,
            Quaternion rotation, float voxelScale, Vector3 zoneCenter, float zoneExtent,
            List<ModifierDescriptor> modifiers, List<TarDescriptor> tar, out string failure)
        {
            failure = null;
            if (s_inspectingLocation)
            {
                failure = "location asset inspection is already active";
                return false;
            }
            s_inspectingLocation = true;
            try
            {
                InspectLocation(location, seed, position, rotation, voxelScale, zoneCenter, zoneExtent, modifiers, tar);
                return true;
            }
            catch (Exception error)
            {
                failure = "location asset inspection failed: " + error.Message;
                return false;
            }
            finally
            {
                s_inspectingLocation = false;
            }
        }

        /// <summary>
        /// Reproduces a location's randomized layout on the shared loaded asset to find which
        /// modifiers and tar volumes are active for this seed. Everything it changes is snapshotted
        /// first and put back in finally, and VerifyRestored then checks the asset and Unity's
        /// random state. The first restore or verify error is rethrown after the asset is released.
        /// </summary>
        private static void InspectLocation(ZoneSystem.ZoneLocation location, int seed, Vector3 position,
            Quaternion rotation, float voxelScale, Vector3 zoneCenter, float zoneExtent,
            List<ModifierDescriptor> modifiers, List<TarDescriptor> tar)
        {
            if (RandomSpawnNviewField == null || RandomSpawnChildrenField == null)
                throw new MissingFieldException("RandomSpawn layout is unsupported");

            // Seeding below replaces Unity's global random state, so the previous state is kept
            // and restored for other game code.
            UnityEngine.Random.State previousRandom = UnityEngine.Random.state;
            bool loaded = false;
            List<KeyValuePair<GameObject, bool>> activation = new List<KeyValuePair<GameObject, bool>>();
            HashSet<GameObject> seen = new HashSet<GameObject>();
            List<KeyValuePair<Transform, Vector3>> positions = new List<KeyValuePair<Transform, Vector3>>();
            List<KeyValuePair<Transform, Quaternion>> rotations = new List<KeyValuePair<Transform, Quaternion>>();
            List<RandomSpawnState> spawnStates = new List<RandomSpawnState>();
            RandomObject[] randomObjects = Array.Empty<RandomObject>();
            Location component = null;
            Heightmap.Biome previousBiome = Heightmap.Biome.None;
            bool restoreBiome = false;
            try
            {
                SoftReferenceableAssets.LoadResult result = location.m_prefab.Load();
                loaded = true;
                if (result != SoftReferenceableAssets.LoadResult.Success || location.m_prefab.Asset == null)
                    throw new InvalidOperationException($"location soft reference load failed: {result}");

                GameObject root = location.m_prefab.Asset;
                randomObjects = Utils.GetEnabledComponentsInChildren<RandomObject>(root);
                RandomSpawn[] spawns = Utils.GetEnabledComponentsInChildren<RandomSpawn>(root);
                component = root.GetComponent<Location>();
                if (component != null)
                {
                    previousBiome = component.m_biome;
                    restoreBiome = true;
                }
                // The root is included in its own children, so its localPosition and localRotation
                // are restored after being zeroed below.
                foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
                {
                    activation.Add(new KeyValuePair<GameObject, bool>(transform.gameObject, transform.gameObject.activeSelf));
                    seen.Add(transform.gameObject);
                    positions.Add(new KeyValuePair<Transform, Vector3>(transform, transform.localPosition));
                    rotations.Add(new KeyValuePair<Transform, Quaternion>(transform, transform.localRotation));
                }
                // Objects that random entries can switch on may lie outside the snapshot above.
                // The seen set adds their activation once without duplicating entries.
                foreach (RandomObject randomObject in randomObjects)
                {
                    foreach (RandomObject.ObjectEntry entry in randomObject.m_objects)
                    {
                        if (entry.m_object == null) continue;
                        foreach (Transform transform in entry.m_object.GetComponentsInChildren<Transform>(true))
                            if (seen.Add(transform.gameObject))
                                activation.Add(new KeyValuePair<GameObject, bool>(transform.gameObject, transform.gameObject.activeSelf));
                    }
                }
                foreach (RandomSpawn spawn in spawns)
                {
                    // RandomSpawn fields are captured before Prepare, which may rewrite them. They
                    // are written back in finally.
                    spawnStates.Add(new RandomSpawnState { Spawn = spawn, Nview = RandomSpawnNviewField.GetValue(spawn), ChildNetViews = RandomSpawnChildrenField.GetValue(spawn) });
                    if (spawn.m_OffObject != null && seen.Add(spawn.m_OffObject))
                        activation.Add(new KeyValuePair<GameObject, bool>(spawn.m_OffObject, spawn.m_OffObject.activeSelf));
                    spawn.Prepare();
                }
                // With the root at the origin and unrotated, each child's world position equals
                // its offset from the root. The code then places offsets in the world as position
                // + rotation * offset.
                root.transform.position = Vector3.zero;
                root.transform.rotation = Quaternion.identity;
                PrepareInterior(component, position, rotation);
                // Seeding after PrepareInterior and before both randomization passes means spawns
                // and then random objects draw the same numbers for the same proxy seed.
                UnityEngine.Random.InitState(seed);
                foreach (RandomSpawn spawn in spawns)
                {
                    Vector3 offset = spawn.transform.position;
                    spawn.Randomize(position + rotation * offset, component, null);
                }
                foreach (RandomObject randomObject in randomObjects)
                {
                    Vector3 offset = randomObject.transform.position;
                    randomObject.Randomize(position + rotation * offset, component, null);
                }
                foreach (TerrainModifier modifier in Utils.GetEnabledComponentsInChildren<TerrainModifier>(root))
                {
                    if (!modifier.enabled) continue;
                    // Location children are placed without any scale, unlike object prefabs in
                    // TransformPoint.
                    Vector3 world = position + rotation * modifier.transform.position;
                    float radius = modifier.GetRadius() + HeadlessZoneInput.ModifierReach;
                    ValidateDescriptor(world, radius);
                    if (!HeadlessGeometry.TerrainVSModifier(world.x, world.z, radius, zoneCenter.x, zoneCenter.z, zoneExtent)) continue;
                    // The overlap test comes before the network check, so a modifier under a
                    // ZNetView still throws here if it is malformed.
                    if (IsNetworkChild(modifier.transform, root.transform)) continue;
                    ValidateReach(position, world, radius);
                    // Location modifiers get creation time 0, since the location has no stored
                    // creation time to read.
                    modifiers.Add(ToDescriptor(modifier, world, 0L));
                }
                foreach (LiquidVolume volume in Utils.GetEnabledComponentsInChildren<LiquidVolume>(root))
                {
                    if (!volume.enabled || volume.m_liquidType != LiquidType.Tar) continue;
                    Vector3 world = position + rotation * volume.transform.position;
                    float radius = TarHalfExtent(volume);
                    TarDescriptor descriptor = ToTarDescriptor(volume, world, voxelScale);
                    int width = (int)Math.Round(zoneExtent * 2f / voxelScale);
                    if (!TarOverlapsZone(descriptor, zoneCenter, width, voxelScale)) continue;
                    if (IsNetworkChild(volume.transform, root.transform)) continue;
                    ValidateReach(position, world, radius);
                    tar.Add(descriptor);
                }
            }
            finally
            {
                // Restore order: spawn resets, transforms, biome, reflected fields, activation,
                // then random state. Individual spawn reset errors are kept rather than stopping
                // the remaining restores.
                Exception restoreFailure = null;
                foreach (RandomSpawnState state in spawnStates)
                {
                    try { state.Spawn.Reset(); }
                    catch (Exception error) { restoreFailure = restoreFailure ?? error; }
                }
                for (int index = 0; index < positions.Count; ++index)
                {
                    rotations[index].Key.localRotation = rotations[index].Value;
                    positions[index].Key.localPosition = positions[index].Value;
                }
                if (restoreBiome && component != null) component.m_biome = previousBiome;
                foreach (RandomSpawnState state in spawnStates)
                {
                    RandomSpawnNviewField.SetValue(state.Spawn, state.Nview);
                    RandomSpawnChildrenField.SetValue(state.Spawn, state.ChildNetViews);
                }
                foreach (KeyValuePair<GameObject, bool> item in activation) item.Key.SetActive(item.Value);
                UnityEngine.Random.state = previousRandom;
                try
                {
                    VerifyRestored(activation, positions, rotations, spawnStates, restoreBiome ? component : null,
                        previousBiome, previousRandom);
                }
                catch (Exception error) { restoreFailure = restoreFailure ?? error; }
                // Release runs only after restoring and verifying, so the asset is checked while
                // it is still loaded.
                if (loaded) location.m_prefab.Release();
                if (restoreFailure != null) throw restoreFailure;
            }
        }

        /// <summary>
        /// Applies only when the location uses a custom interior transform with an interior and
        /// generator present. It places the interior relative to the centre of the zone containing
        /// the location, undoing the location's rotation, while keeping the interior's original
        /// local height.
        /// </summary>
        private static void PrepareInterior(Location component, Vector3 position, Quaternion rotation)
        {
            if (component == null || !component.m_useCustomInteriorTransform || component.m_interiorTransform == null || component.m_generator == null)
                return;
            Vector3 interiorOffset = component.m_interiorTransform.localPosition;
            Vector3 generatorOffset = component.m_generator.transform.localPosition;
            Vector3 spawnZonePosition = ZoneSystem.GetZonePos(ZoneSystem.GetZone(position));
            component.m_generator.transform.localPosition = Vector3.zero;
            // The world offset from the location to the zone centre plus the stored offsets. It is
            // then rotated by the inverse rotation to give a local position under the rotated
            // location.
            Vector3 difference = spawnZonePosition + interiorOffset + generatorOffset - position;
            Vector3 inverseRotatedLocal = (Matrix4x4.Rotate(Quaternion.Inverse(rotation)) * Matrix4x4.Translate(difference)).GetColumn(3);
            inverseRotatedLocal.y = component.m_interiorTransform.localPosition.y;
            component.m_interiorTransform.localPosition = inverseRotatedLocal;
            component.m_interiorTransform.localRotation = Quaternion.Inverse(rotation);
        }

        /// <summary>
        /// Throws on the first leaked state. Positions must match exactly, rotations must be within
        /// 0.001 degrees, and reflected fields must be the same references as before.
        /// </summary>
        private static void VerifyRestored(List<KeyValuePair<GameObject, bool>> activation, List<KeyValuePair<Transform, Vector3>> positions,
            List<KeyValuePair<Transform, Quaternion>> rotations, List<RandomSpawnState> spawnStates, Location component,
            Heightmap.Biome biome, UnityEngine.Random.State randomState)
        {
            foreach (KeyValuePair<GameObject, bool> item in activation)
                if (item.Key.activeSelf != item.Value) throw new InvalidOperationException("location activation state leaked");
            foreach (KeyValuePair<Transform, Vector3> item in positions)
                if (!item.Key.localPosition.Equals(item.Value)) throw new InvalidOperationException("location position state leaked");
            foreach (KeyValuePair<Transform, Quaternion> item in rotations)
                if (Quaternion.Angle(item.Key.localRotation, item.Value) > 0.001f)
                    throw new InvalidOperationException("location rotation state leaked");
            foreach (RandomSpawnState state in spawnStates)
                if (RandomSpawnNviewField.GetValue(state.Spawn) != state.Nview ||
                    RandomSpawnChildrenField.GetValue(state.Spawn) != state.ChildNetViews)
                    throw new InvalidOperationException("RandomSpawn state leaked");
            if (component != null && component.m_biome != biome) throw new InvalidOperationException("location biome state leaked");
            if (!UnityEngine.Random.state.Equals(randomState)) throw new InvalidOperationException("Unity random state leaked");
        }

        /// <summary>
        /// False for NaN and both infinities.
        /// </summary>
        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Caps for persisted legacy terrain data: 256 KiB compressed and 128 KiB after
        /// decompression.
        /// </summary>
        private const int MaxLegacyCompressedBytes = 256 * 1024;
        private const int MaxLegacyRawBytes = 128 * 1024;

        internal static bool TryReadPersistedLegacy(ZDO carrier, int width, out LegacyCompilerDeltas deltas, out string error)
        {
            return TryReadLegacyDeltas(carrier, width, out deltas, out error);
        }
        /// <summary>
        /// Reads per-vertex level and smoothing deltas from the carrier's stored terrain data.
        /// Missing data and a vertex count that does not match the width both succeed with null
        /// deltas. Oversized, non-gzip or truncated data fails.
        /// </summary>
        private static bool TryReadLegacyDeltas(ZDO carrier, int width, out LegacyCompilerDeltas deltas, out string error)
        {
            deltas = null;
            error = null;
            byte[] compressed = carrier?.GetByteArray(ZDOVars.s_TCData, null);
            if (compressed == null) return true;
            if (compressed.Length > MaxLegacyCompressedBytes || !BoundedGzip.TryDecompressExact(compressed, MaxLegacyRawBytes, out byte[] raw))
            {
                error = "legacy s_TCData is oversized or not one valid gzip member";
                return false;
            }

            try
            {
                using MemoryStream stream = new MemoryStream(raw, false);
                using BinaryReader data = new BinaryReader(stream);
                // Header fields that are not used: two integers and four floats are skipped.
                data.ReadInt32();
                data.ReadInt32();
                data.ReadSingle(); data.ReadSingle(); data.ReadSingle(); data.ReadSingle();
                int count = data.ReadInt32();
                // Vertices per side are width + 1. For width 64 this is 65 * 65 = 4225.
                int expected = (width + 1) * (width + 1);
                // A grid of another size, including a negative count, is ignored rather than
                // reported as an error.
                if (count != expected) return true;

                float[] levels = new float[count];
                float[] smoothing = new float[count];
                for (int index = 0; index < count; ++index)
                {
                    // Each vertex has a presence flag, and vertices without it keep level and
                    // smoothing 0.
                    if (!data.ReadBoolean()) continue;
                    levels[index] = data.ReadSingle();
                    smoothing[index] = data.ReadSingle();
                }

                // Paint entries are validated and skipped: one flag each, with four floats when
                // set. Bytes after them are not checked.
                int paintCount = data.ReadInt32();
                if (paintCount < 0 || paintCount > expected)
                {
                    error = $"legacy paint count {paintCount} is outside the valid range";
                    return false;
                }
                for (int index = 0; index < paintCount; ++index) if (data.ReadBoolean())
                {
                    data.ReadSingle(); data.ReadSingle(); data.ReadSingle(); data.ReadSingle();
                }
                deltas = new LegacyCompilerDeltas(levels, smoothing, width);
                return true;
            }
            catch (Exception exception) when (exception is EndOfStreamException || exception is IOException ||
                                              exception is ArgumentException)
            {
                error = "legacy s_TCData is malformed: " + exception.Message;
                return false;
            }
        }
    }
}
