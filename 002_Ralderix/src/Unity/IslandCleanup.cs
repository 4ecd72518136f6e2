/*
 * Spawns item drops and a visual effect at the spot where an island was removed, and rolls extra
 * drops for pickaxe hits. SpawnConsequences drops the loot first and then plays the effect. The
 * loot prefab and the effect are looked up once, and each result, including a failed lookup, is
 * kept in static fields and is not retried. Pickaxe loot policies are cached per prefab hash, and
 * hashes that fail validation are kept in a separate set so they are skipped without another
 * warning.
 */
using System.Collections.Generic;
using UnityEngine;
using Ralderix.Core;

namespace Ralderix.Unity {

/// <summary>
/// Cleanup consequences for removed islands: commodity loot and the single
/// destruction effect. Loot and effect prefabs are resolved once, then reused.
/// </summary>
internal static class IslandCleanup {
    private static readonly
        Dictionary<int, PickaxeLootPolicy> s_pickaxeLootPolicies = new();
    private static readonly HashSet<int> s_invalidPickaxeLootPolicies = new();
    /// <summary>
    /// These flags are set on the first lookup whether it succeeds or not. After that, the matching
    /// cached field is returned as it is, even when it is null.
    /// </summary>
    private static bool s_lootChecked, s_effectChecked;
    private static GameObject s_lootPrefab;
    private static EffectList s_despawnEffect;

    internal static void SpawnConsequences(Vector3 worldPos,
                                            int voxelCount) {
        SpawnLoot(worldPos, voxelCount);
        SpawnDestructionEffect(worldPos);
    }

    internal static void SpawnPickaxeLoot(Vector3 worldPos,
                                           int pickaxePrefabHash) {
        PickaxeLootPolicy policy = ResolvePickaxeLootPolicy(pickaxePrefabHash);
        // Without a policy, or when the distribution turns down this Random.value roll, the hit
        // gives no drop.
        if (policy == null
            || !policy.Distribution.ShouldSpawn(Random.value)) return;
        // Adds a horizontal offset of up to 0.2 units on the X and Z axes, so that repeated hits
        // do not stack their drops on one exact point.
        var jitter = Random.insideUnitCircle * 0.2f;
        Vector3 pos = worldPos + Vector3.up * 0.5f
                    + new Vector3(jitter.x, 0f, jitter.y);
        var drop = Object.Instantiate(policy.Prefab, pos, Quaternion.identity);
        var itemDrop = drop.GetComponent<ItemDrop>();
        // Random.Range with int arguments excludes the upper bound. A MaximumStack of 3 therefore
        // gives a stack of 1 to 3.
        itemDrop.m_itemData.m_stack = Random.Range(
            1, policy.Distribution.MaximumStack + 1);
        ItemDrop.OnCreateNew(itemDrop);
        var body = drop.GetComponent<Rigidbody>();
        // Tosses the drop upward at 4 units per second. Drops without a Rigidbody are left where
        // they spawned.
        if (body != null) body.linearVelocity = Vector3.up * 4f;
    }

    // --- Loot -------------------------------------------------------------------

    private static void SpawnLoot(Vector3 worldPos, int voxelCount) {
        if (Plugin.LootVoxelsPerItem <= 0 || ZNetScene.instance == null) return;
        // Integer division drops any remainder. With 20 voxels per item, 250 voxels give 12 items,
        // and 19 voxels give 0, so nothing spawns.
        int total = voxelCount / Plugin.LootVoxelsPerItem;
        if (total <= 0) return;
        var prefab = ResolveLootPrefab();
        if (prefab == null) return;

        // Clamped to at least 1 so the loop below always makes progress.
        int maxStack = Mathf.Max(1,
            prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
        // Splits the total into full stacks plus a remainder. With a total of 12 and a max stack
        // of 5, the drops are 5, 5 and 2.
        while (total > 0) {
            int stack = Mathf.Min(total, maxStack);
            total -= stack;
            Vector3 pos = worldPos + Vector3.up * 0.5f
                        + Random.insideUnitSphere * 0.3f;
            var drop = Object.Instantiate(prefab, pos, Quaternion.identity);
            var itemDrop = drop.GetComponent<ItemDrop>();
            itemDrop.m_itemData.m_stack = stack;  // must be set before OnCreateNew
            ItemDrop.OnCreateNew(itemDrop);
            var body = drop.GetComponent<Rigidbody>();
            if (body != null) body.linearVelocity = Vector3.up * 4f;
        }
    }

    private static GameObject ResolveLootPrefab() {
        if (s_lootChecked) return s_lootPrefab;
        s_lootChecked = true;
        string name = Plugin.LootPrefabName;
        // An empty configured name turns loot off. The checked flag is already set, so the lookup
        // is not repeated.
        if (string.IsNullOrEmpty(name)) return null;
        var prefab = ZNetScene.instance.GetPrefab(name);
        if (prefab == null || prefab.GetComponent<ItemDrop>() == null) {
            Plugin.Log.LogWarning(
                "IslandLootPrefab '" + name + "' is not a known ItemDrop "
                + "prefab — island loot disabled.");
            return null;
        }
        s_lootPrefab = prefab;
        return prefab;
    }

    internal static void SpawnDestructionEffect(Vector3 worldPos) {
        if (ZNetScene.instance == null) return;
        ResolveDespawnEffect()?.Create(worldPos, Quaternion.identity);
    }

    private sealed class PickaxeLootPolicy {
        internal GameObject Prefab;
        internal PickaxeLootDistribution Distribution;
    }

    /// <summary>
    /// Resolves a pickaxe's existing terrain-drop math into the pure policy.
    /// Pickaxes without a usable terrain drop are remembered and skipped.
    /// </summary>
    private static PickaxeLootPolicy ResolvePickaxeLootPolicy(
        int pickaxePrefabHash) {
        // Looks in the cache first and then in the invalid set, so each hash is resolved and
        // warned about at most once.
        if (s_pickaxeLootPolicies.TryGetValue(pickaxePrefabHash, out var cached))
            return cached;
        if (s_invalidPickaxeLootPolicies.Contains(pickaxePrefabHash))
            return null;
        // Returns without caching when ObjectDB is not ready, so a later call tries the lookup
        // again.
        if (ObjectDB.instance == null) return null;
        var pickaxePrefab = ObjectDB.instance.GetItemPrefab(pickaxePrefabHash);
        var itemDrop = pickaxePrefab != null
            ? pickaxePrefab.GetComponent<ItemDrop>() : null;
        var shared = itemDrop?.m_itemData?.m_shared;
        var prototype = shared?.m_spawnOnHitTerrain;
        var terrainOp = prototype != null
            ? prototype.GetComponentInChildren<TerrainOp>(true) : null;
        var prefab = terrainOp != null ? terrainOp.m_spawnOnPlaced : null;
        // When prefab is not null, terrainOp, prototype and shared were all found, so shared can
        // be read here directly. The pickaxe qualifies only when its terrain op lowers the ground
        // and its spawn chance is a finite value from 0 to 1.
        bool supported = prefab != null
            && prefab.GetComponent<ItemDrop>() != null
            && shared.m_skillType == Skills.SkillType.Pickaxes
            && terrainOp.m_settings != null
            && terrainOp.m_settings.m_raise
            && terrainOp.m_settings.m_raiseDelta < 0f
            && !float.IsNaN(terrainOp.m_chanceToSpawn)
            && !float.IsInfinity(terrainOp.m_chanceToSpawn)
            && terrainOp.m_chanceToSpawn >= 0f
            && terrainOp.m_chanceToSpawn <= 1f
            && terrainOp.m_maxSpawned >= 1
            && terrainOp.m_maxSpawned != int.MaxValue;
        if (!supported) {
            s_invalidPickaxeLootPolicies.Add(pickaxePrefabHash);
            Plugin.Log.LogWarning(
                $"Pickaxe prefab hash {pickaxePrefabHash} has no valid terrain "
                + "loot — loot disabled for that pickaxe.");
            return null;
        }
        var policy = new PickaxeLootPolicy {
            Prefab = prefab,
            Distribution = new PickaxeLootDistribution(
                terrainOp.m_chanceToSpawn, terrainOp.m_maxSpawned),
        };
        // Add cannot meet a duplicate key here, because the TryGetValue at the top already
        // returned for hashes in the cache.
        s_pickaxeLootPolicies.Add(pickaxePrefabHash, policy);
        return policy;
    }

    /// <summary>
    /// The single destruction effect, built once as an EffectList holding
    /// the configured prefab.
    /// </summary>
    private static EffectList ResolveDespawnEffect() {
        if (s_effectChecked) return s_despawnEffect;
        s_effectChecked = true;
        string name = Plugin.DespawnEffectName;
        if (string.IsNullOrEmpty(name)) return null;
        var prefab = ZNetScene.instance.GetPrefab(name);
        if (prefab == null) {
            // A warning here means the configured prefab name is wrong.
            Plugin.Log.LogWarning(
                "IslandDespawnEffect '" + name + "' is not a known prefab — "
                + "island dust VFX disabled. Fix the configured prefab name.");
            return null;
        }
        // Wraps the single prefab in an EffectList with one entry, so that Create can spawn it at
        // the removal point.
        var list = new EffectList();
        list.m_effectPrefabs = new[] {
            new EffectList.EffectData { m_prefab = prefab }
        };
        s_despawnEffect = list;
        return s_despawnEffect;
    }
}

}
