/*
 * Turns the vanilla Hoe into a multi-level item whose quality selects per-level Carve and Add
 * settings. Bind creates the config entries for every level and hooks ConfigureRecipe to Jotunn's
 * item registration, which rewrites the Hoe recipe's station, minimum station level and
 * ingredients, and resolves each level's nearby-station list. At runtime GetLevel reads the
 * quality of the Hoe in the player's right hand, and the getters map it to that level's radius,
 * stamina, durability and distance. BeginPlacementCostOverride writes a level's costs into the
 * Hoe's shared item data, and EndPlacementCostOverride restores the vanilla values captured at
 * registration, so the two calls must bracket each placement.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using Ralderix.Core;

namespace Ralderix.Unity
{
    /// <summary>
    /// Configures the vanilla Hoe as a multi-quality progression (six levels by default). The Hoe's
    /// persisted quality selects the Carver's per-level build radius, costs and targeting distance.
    /// </summary>
    internal static class HoeProgression
    {
        private const int DefaultLevelCount = 6;
        private const int MaximumLevelCount = 20;
        /// <summary>
        /// Matched case-insensitively in ResolveCraftingStation, and used as the logged station
        /// name when no station is required.
        /// </summary>
        private const string NoCraftingStation = "None";
        private const string DefaultCarveResources = "None";
        private const string DefaultAddResources = "Stone:2";
        /// <summary>
        /// Floor applied by GetMaximumDistance, so a configured distance of 0 or below still
        /// targets 1 m.
        /// </summary>
        private const float MinimumTargetingDistance = 1f;
        private static ConfigEntry<string> s_craftingStationPrefab;
        private static ConfigEntry<string> s_carveResources, s_addResources;
        /// <summary>
        /// One entry per quality level, indexed by level minus one; its length is the level count
        /// fixed at Bind time.
        /// </summary>
        private static HoeLevelSettings[] s_levels;
        /// <summary>
        /// Parallel to s_levels. A null slot marks a level whose nearby-station list failed to
        /// parse or resolve, and AreNearbyStationsAvailable treats such a level as uncraftable.
        /// </summary>
        private static ResolvedStationRequirement[][] s_nearbyStationRequirements;
        /// <summary>
        /// Maps each requirement object placed in the Hoe recipe to its amount at every level
        /// (index = level - 1). A level that does not list the item holds 0.
        /// </summary>
        private static readonly Dictionary<Piece.Requirement, int[]> s_requirementAmounts = new Dictionary<Piece.Requirement, int[]>();
        private static PieceTable s_hoePieceTable;
        private static Recipe s_hoeRecipe;
        private static CraftingStation s_requiredCraftingStation;
        private static ItemDrop.ItemData.SharedData s_hoeShared;
        /// <summary>
        /// Vanilla stamina and durability costs captured from the Hoe prefab before any override,
        /// so EndPlacementCostOverride can put them back.
        /// </summary>
        private static float s_vanillaAttackStamina, s_vanillaDurabilityDrain;
        /// <summary>
        /// Set only when BeginPlacementCostOverride has actually written costs, so
        /// EndPlacementCostOverride restores at most once per override.
        /// </summary>
        private static bool s_costOverrideActive;

        /// <summary>
        /// Holds one mode's four config entries (Carve or Add) for a single Hoe level.
        /// </summary>
        private sealed class HoeOperationSettings
        {
            internal HoeOperationSettings(
                ConfigEntry<float> maximumRadius, ConfigEntry<float> staminaUsage,
                ConfigEntry<float> durabilityLoss, ConfigEntry<float> maximumDistance)
            {
                MaximumRadius = maximumRadius;
                StaminaUsage = staminaUsage;
                DurabilityLoss = durabilityLoss;
                MaximumDistance = maximumDistance;
            }

            internal ConfigEntry<float> MaximumRadius { get; }
            internal ConfigEntry<float> StaminaUsage { get; }
            internal ConfigEntry<float> DurabilityLoss { get; }
            internal ConfigEntry<float> MaximumDistance { get; }
        }

        /// <summary>
        /// Holds all config entries for one Hoe level. DefaultIngredients keeps the built-in string
        /// so ResolveIngredients can fall back to it when the configured value is invalid.
        /// </summary>
        private sealed class HoeLevelSettings
        {
            internal HoeLevelSettings(
                HoeOperationSettings carve, HoeOperationSettings add,
                ConfigEntry<string> ingredients, ConfigEntry<int> requiredStationLevel,
                ConfigEntry<string> requiredNearbyStations, string defaultIngredients)
            {
                Carve = carve;
                Add = add;
                Ingredients = ingredients;
                RequiredStationLevel = requiredStationLevel;
                RequiredNearbyStations = requiredNearbyStations;
                DefaultIngredients = defaultIngredients;
            }

            internal HoeOperationSettings Carve { get; }
            internal HoeOperationSettings Add { get; }
            internal ConfigEntry<string> Ingredients { get; }
            internal ConfigEntry<int> RequiredStationLevel { get; }
            internal ConfigEntry<string> RequiredNearbyStations { get; }
            internal string DefaultIngredients { get; }
        }

        /// <summary>
        /// A nearby-station requirement whose prefab name has already been resolved to a
        /// CraftingStation component.
        /// </summary>
        private sealed class ResolvedStationRequirement
        {
            internal ResolvedStationRequirement(CraftingStation station, int level)
            {
                Station = station;
                Level = level;
            }

            internal CraftingStation Station { get; }
            internal int Level { get; }
        }

        /// <summary>
        /// Built-in values for one level, used as the defaults of that level's config entries.
        /// </summary>
        private sealed class HoeLevelDefaults
        {
            internal HoeLevelDefaults(
                int level, float maximumCarveRadius, float maximumAddRadius, string ingredients,
                float staminaUsage, float durabilityLoss, float maximumDistance)
            {
                RequiredStationLevel = HoeRequirementDefaults.GetRequiredStationLevel(level);
                MaximumCarveRadius = maximumCarveRadius;
                MaximumAddRadius = maximumAddRadius;
                Ingredients = ingredients;
                StaminaUsage = staminaUsage;
                DurabilityLoss = durabilityLoss;
                MaximumDistance = maximumDistance;
            }

            internal int RequiredStationLevel { get; }
            internal float MaximumCarveRadius { get; }
            internal float MaximumAddRadius { get; }
            internal string Ingredients { get; }
            internal float StaminaUsage { get; }
            internal float DurabilityLoss { get; }
            internal float MaximumDistance { get; }
        }

        /// <summary>
        /// Zero until Bind has run; afterwards the bound LevelCount value, in the range 1 to 20.
        /// </summary>
        internal static int LevelCount => s_levels?.Length ?? 0;

        /// <summary>
        /// Must run before Jotunn fires OnItemsRegistered, because ConfigureRecipe reads the
        /// entries bound here and assumes s_levels exists.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            s_carveResources = config.Bind("Hoe", "CarveResources", DefaultCarveResources,
                "Resources consumed per Hoe Carve use, as ItemPrefab:Quantity pairs separated by " +
                "commas or semicolons. Empty or None makes Carve free. " +
                "Restart after changing this value.");
            s_addResources = config.Bind("Hoe", "AddResources", DefaultAddResources,
                "Resources consumed per Hoe Add use, as ItemPrefab:Quantity pairs separated by " +
                "commas or semicolons. Empty or None makes Add free. Restart after changing this value.");
            s_craftingStationPrefab = config.Bind("Hoe", "CraftingStation", "piece_workbench",
                "Crafting-station prefab required to craft and upgrade the Hoe. Use 'None' or leave" +
                " empty for no station requirement. Restart after changing this value.");
            // Read once: the array size below stays fixed for the session even if the entry
            // changes later.
            int levelCount = config.Bind("Hoe", "LevelCount", DefaultLevelCount,
                new ConfigDescription(
                    "Number of Hoe quality levels. Restart the game after changing this value.",
                    new AcceptableValueRange<int>(1, MaximumLevelCount))).Value;
            s_levels = new HoeLevelSettings[levelCount];
            for (int index = 0; index < levelCount; index++)
            {
                int level = index + 1;
                HoeLevelDefaults defaults = GetDefaults(level);
                // Each level gets its own section, e.g. level 3 binds keys under "Hoe.Level 3".
                string section = $"Hoe.Level {level}";
                s_levels[index] = new HoeLevelSettings(
                    BindOperation(config, section, "Carve", defaults.MaximumCarveRadius, "0.5", defaults),
                    BindOperation(config, section, "Add", defaults.MaximumAddRadius, "1.25", defaults),
                    config.Bind(section, "Ingredients", defaults.Ingredients,
                    "Exact ingredients used to craft or upgrade to this level, as ItemPrefab:Quantity " +
                    "pairs separated by commas. Restart after changing this value."),
                    config.Bind(section, "RequiredStationLevel", defaults.RequiredStationLevel,
                    new ConfigDescription(
                        "Exact crafting-station level required to craft or upgrade to this Hoe level. " +
                        "For the default workbench, nearby station extensions raise this level. " +
                        "Restart after changing this value.",
                        new AcceptableValueRange<int>(1, 100))),
                    config.Bind(section, "RequiredNearbyStations", string.Empty,
                    "Additional crafting stations which must all be nearby to craft or upgrade to " +
                    "this Hoe level, as StationPrefab:MinimumLevel pairs separated by commas or " +
                    "semicolons. Empty or None means no additional stations. " +
                    "Restart after changing this value."),
                    defaults.Ingredients);
            }
            // Defers recipe rewriting until game items exist, since ObjectDB and the prefab cache
            // are needed to resolve items and stations.
            ItemManager.OnItemsRegistered += ConfigureRecipe;
        }

        /// <summary>
        /// Builds the four per-mode entries with keys that embed the operation name, e.g.
        /// "MaximumCarveRadius" and "CarveStaminaUsage".
        /// </summary>
        private static HoeOperationSettings BindOperation(
            ConfigFile config, string section, string operation, float defaultRadius,
            string minimumRadius, HoeLevelDefaults defaults)
        {
            return new HoeOperationSettings(
                config.Bind(section, "Maximum" + operation + "Radius", defaultRadius,
                    "Maximum " + operation + " radius in metres at this Hoe level. 0 disables " +
                    operation + " and hides it from the Hoe menu; positive values below " +
                    minimumRadius + " use the operation's " + minimumRadius + " m minimum."),
                config.Bind(section, operation + "StaminaUsage", defaults.StaminaUsage,
                    "Stamina spent per " + operation + " use at this Hoe level. Vanilla build-skill " +
                    "and equipment modifiers still apply; 0 makes " + operation + " free."),
                config.Bind(section, operation + "DurabilityLoss", defaults.DurabilityLoss,
                    "Hoe durability lost per " + operation + " use at this Hoe level. 0 disables Hoe " +
                    "wear from " + operation + "."),
                config.Bind(section, "Maximum" + operation + "Distance", defaults.MaximumDistance,
                    "Maximum " + operation + " targeting distance in metres at this Hoe level. Values " +
                    "below 1 use 1 m; the placement ray cannot reach beyond 50 m."));
        }

        internal static void SetHoePieceTable(PieceTable pieceTable)
        {
            s_hoePieceTable = pieceTable;
        }

        /// <summary>
        /// Parses the configured resource string on every call, so the result reflects the current
        /// entry value. Modes other than Carve and Add cost nothing.
        /// </summary>
        internal static Piece.Requirement[] GetOperationResources(CarverMode mode)
        {
            switch (mode)
            {
                case CarverMode.Carve:
                    return ResolveOperationResources("Carve", s_carveResources.Value, DefaultCarveResources);
                case CarverMode.Add:
                    return ResolveOperationResources("Add", s_addResources.Value, DefaultAddResources);
                default:
                    return Array.Empty<Piece.Requirement>();
            }
        }

        /// <summary>
        /// Tries the configured string first. On failure it logs the error and uses the built-in
        /// default. If the default also fails, it throws, because no valid cost could be produced.
        /// </summary>
        private static Piece.Requirement[] ResolveOperationResources(
            string operation, string configured, string fallback)
        {
            Piece.Requirement[] resources;
            string error;
            if (TryResolveOperationResources(configured, out resources, out error))
            {
                return resources;
            }
            Plugin.Log.LogError("hoe " + operation + ": invalid Resources '" + configured + "' (" +
                error + "); using default '" + fallback + "'");
            if (TryResolveOperationResources(fallback, out resources, out error))
            {
                return resources;
            }
            throw new InvalidOperationException("Hoe " + operation + " default resources are invalid: " + error);
        }

        /// <summary>
        /// Fails as a whole: one unknown item empties the result, so an operation never runs with a
        /// partial cost list. Example: "Stone:2, NoSuchItem:1" returns false naming NoSuchItem.
        /// </summary>
        private static bool TryResolveOperationResources(
            string value, out Piece.Requirement[] requirements, out string error)
        {
            IReadOnlyList<IngredientAmount> configured;
            if (!ResourceList.TryParse(value, out configured, out error))
            {
                requirements = Array.Empty<Piece.Requirement>();
                return false;
            }
            requirements = new Piece.Requirement[configured.Count];
            for (int index = 0; index < configured.Count; index++)
            {
                IngredientAmount resource = configured[index];
                // Item prefabs are looked up through Jotunn's prefab cache by prefab name, unlike
                // recipe ingredients, which use ObjectDB.
                GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(resource.Item);
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item == null)
                {
                    requirements = Array.Empty<Piece.Requirement>();
                    error = "item prefab '" + resource.Item + "' does not exist";
                    return false;
                }
                // A flat per-use cost: m_amountPerLevel is zero and m_recover is false.
                requirements[index] = new Piece.Requirement
                {
                    m_resItem = item, m_amount = resource.Amount, m_amountPerLevel = 0, m_recover = false
                };
            }
            return true;
        }

        /// <summary>
        /// Returns 0 unless the player holds an item whose build-piece table is the Hoe's table.
        /// Otherwise the quality is clamped to [1, LevelCount], e.g. quality 0 gives 1 and quality
        /// 8 with six levels gives 6.
        /// </summary>
        internal static int GetLevel(Player player)
        {
            ItemDrop.ItemData item = player != null ? player.GetRightItem() : null;
            if (item == null || s_hoePieceTable == null || item.m_shared.m_buildPieces != s_hoePieceTable)
            {
                return 0;
            }
            return Math.Min(Math.Max(item.m_quality, 1), LevelCount);
        }

        internal static float GetMaximumRadius(CarverMode mode, Player player)
        {
            HoeOperationSettings operation = GetOperation(mode, player);
            // Negative configured radii read as 0, which IsModeEnabled treats as disabled.
            return operation == null ? 0f : Math.Max(0f, operation.MaximumRadius.Value);
        }

        internal static float GetStaminaUsage(CarverMode mode, Player player)
        {
            HoeOperationSettings operation = GetOperation(mode, player);
            return operation == null ? 0f : Math.Max(0f, operation.StaminaUsage.Value);
        }

        internal static float GetDurabilityLoss(CarverMode mode, Player player)
        {
            HoeOperationSettings operation = GetOperation(mode, player);
            return operation == null ? 0f : Math.Max(0f, operation.DurabilityLoss.Value);
        }

        internal static float GetMaximumDistance(CarverMode mode, Player player)
        {
            HoeOperationSettings operation = GetOperation(mode, player);
            // A null operation still returns 0 here; the 1 m floor only applies when a Hoe level
            // is active.
            return operation == null ? 0f : Math.Max(MinimumTargetingDistance, operation.MaximumDistance.Value);
        }

        /// <summary>
        /// With the default values, levels 1 to 3 enable neither mode, level 4 enables only Carve,
        /// and levels 5 and up enable both.
        /// </summary>
        internal static bool IsModeEnabled(CarverMode mode, Player player)
        {
            return (mode == CarverMode.Carve || mode == CarverMode.Add) &&
                GetMaximumRadius(mode, player) > 0f;
        }

        /// <summary>
        /// Overrides costs only when the right-hand item shares the same SharedData instance as the
        /// Hoe prefab. player is non-null past this check because GetOperation returns null for a
        /// null player. The write affects every item that uses this shared data until
        /// EndPlacementCostOverride runs.
        /// </summary>
        internal static void BeginPlacementCostOverride(CarverMode mode, Player player)
        {
            HoeOperationSettings operation = GetOperation(mode, player);
            if (operation == null || s_hoeShared == null ||
                player.GetRightItem()?.m_shared != s_hoeShared)
            {
                return;
            }
            s_costOverrideActive = true;
            s_hoeShared.m_attack.m_attackStamina = Math.Max(0f, operation.StaminaUsage.Value);
            s_hoeShared.m_useDurabilityDrain = Math.Max(0f, operation.DurabilityLoss.Value);
        }

        /// <summary>
        /// Does nothing unless an override was applied, so calling it without a matching Begin is
        /// harmless.
        /// </summary>
        internal static void EndPlacementCostOverride()
        {
            if (!s_costOverrideActive)
            {
                return;
            }
            s_costOverrideActive = false;
            s_hoeShared.m_attack.m_attackStamina = s_vanillaAttackStamina;
            s_hoeShared.m_useDurabilityDrain = s_vanillaDurabilityDrain;
        }

        /// <summary>
        /// Returns null when no Hoe is held or the mode has no settings. Callers treat null as a
        /// zero cost or radius.
        /// </summary>
        private static HoeOperationSettings GetOperation(CarverMode mode, Player player)
        {
            int level = GetLevel(player);
            if (level == 0)
            {
                return null;
            }
            HoeLevelSettings settings = s_levels[level - 1];
            switch (mode)
            {
                case CarverMode.Carve:
                    return settings.Carve;
                case CarverMode.Add:
                    return settings.Add;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Looks up the per-level amount using the same requirement instance that ConfigureRecipe
        /// put in the recipe. Quality is clamped to the table length, e.g. quality 0 reads level 1
        /// and quality 9 with six levels reads level 6. Returns false for requirements that do not
        /// belong to the Hoe recipe.
        /// </summary>
        internal static bool TryGetRequirementAmount(
            Piece.Requirement requirement, int quality, out int amount)
        {
            int[] amounts;
            if (!s_requirementAmounts.TryGetValue(requirement, out amounts))
            {
                amount = 0;
                return false;
            }
            int index = Math.Min(Math.Max(quality, 1), amounts.Length) - 1;
            amount = amounts[index];
            return true;
        }

        internal static bool IsHoeRecipe(Recipe recipe)
        {
            return recipe != null && recipe == s_hoeRecipe;
        }

        internal static CraftingStation GetRequiredCraftingStation()
        {
            return s_requiredCraftingStation;
        }

        /// <summary>
        /// Requires Bind to have run. Quality is clamped like the other lookups, and the result is
        /// never below 1.
        /// </summary>
        internal static int GetRequiredStationLevel(int quality)
        {
            int index = Math.Min(Math.Max(quality, 1), s_levels.Length) - 1;
            return Math.Max(1, s_levels[index].RequiredStationLevel.Value);
        }

        /// <summary>
        /// Every listed station must be in build range of the player and at least at its minimum
        /// level. An empty list passes. A null list means the level failed to resolve, so the check
        /// fails, as does a call made before ConfigureRecipe has run.
        /// </summary>
        internal static bool AreNearbyStationsAvailable(Player player, int quality)
        {
            if (player == null || s_nearbyStationRequirements == null)
            {
                return false;
            }
            int index = Math.Min(Math.Max(quality, 1), s_nearbyStationRequirements.Length) - 1;
            ResolvedStationRequirement[] requirements = s_nearbyStationRequirements[index];
            if (requirements == null)
            {
                return false;
            }
            foreach (ResolvedStationRequirement requirement in requirements)
            {
                // Stations are matched by their m_name as the game's range search sees it, not by
                // prefab name.
                CraftingStation station = CraftingStation.HaveBuildStationInRange(
                    requirement.Station.m_name, player.transform.position);
                if (station == null || station.GetLevel(true) < requirement.Level)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Rewrites the vanilla Hoe recipe when items are registered. If the Hoe prefab or its
        /// recipe is missing, it logs an error and leaves the recipe unchanged.
        /// </summary>
        private static void ConfigureRecipe()
        {
            GameObject hoePrefab = ObjectDB.instance?.GetItemPrefab("Hoe");
            ItemDrop hoe = hoePrefab != null ? hoePrefab.GetComponent<ItemDrop>() : null;
            if (hoe == null)
            {
                Plugin.Log.LogError("hoe progression: vanilla Hoe prefab was not available");
                return;
            }
            s_hoeShared = hoe.m_itemData.m_shared;
            // Captured before any override can run, so these are the unmodified prefab costs.
            s_vanillaAttackStamina = s_hoeShared.m_attack.m_attackStamina;
            s_vanillaDurabilityDrain = s_hoeShared.m_useDurabilityDrain;
            // Lets the item be upgraded up to the configured level count.
            hoe.m_itemData.m_shared.m_maxQuality = LevelCount;
            s_hoePieceTable = hoe.m_itemData.m_shared.m_buildPieces;
            // The recipe is found through the Hoe's item data, and later fields are written
            // directly into that shared Recipe object.
            s_hoeRecipe = ObjectDB.instance.GetRecipe(hoe.m_itemData);
            if (s_hoeRecipe == null)
            {
                Plugin.Log.LogError("hoe progression: vanilla Hoe recipe was not available");
                return;
            }
            s_requiredCraftingStation = ResolveCraftingStation(s_hoeRecipe.m_craftingStation);
            s_hoeRecipe.m_craftingStation = s_requiredCraftingStation;
            // The recipe's own minimum covers crafting at level 1. Higher levels are read through
            // GetRequiredStationLevel.
            s_hoeRecipe.m_minStationLevel = GetRequiredStationLevel(1);
            ResolveNearbyStationRequirements();

            // Merges all levels into one table per item. Example with defaults: Wood appears at
            // levels 1 to 3 as [5, 1, 2, 0, 0, 0], while FineWood starts at level 4 with [0, 0, 0,
            // 10, 15, 20].
            Dictionary<string, int[]> requirements = new Dictionary<string, int[]>(StringComparer.Ordinal);
            Dictionary<string, ItemDrop> items = new Dictionary<string, ItemDrop>(StringComparer.Ordinal);
            for (int level = 0; level < s_levels.Length; level++)
            {
                foreach (IngredientAmount ingredient in ResolveIngredients(level))
                {
                    int[] amounts;
                    if (!requirements.TryGetValue(ingredient.Item, out amounts))
                    {
                        amounts = new int[s_levels.Length];
                        requirements.Add(ingredient.Item, amounts);
                        // GetItemPrefab cannot return null here because ResolveIngredients has
                        // already checked every item against ObjectDB.
                        items.Add(ingredient.Item,
                            ObjectDB.instance.GetItemPrefab(ingredient.Item).GetComponent<ItemDrop>());
                    }
                    amounts[level] = ingredient.Amount;
                }
            }

            List<Piece.Requirement> resources = new List<Piece.Requirement>(requirements.Count);
            // Cleared before refilling, so the table only holds the requirement objects placed in
            // the recipe below.
            s_requirementAmounts.Clear();
            foreach (KeyValuePair<string, int[]> ingredient in requirements)
            {
                // m_amount holds the level-1 amount, so an item first used at a later level has
                // m_amount 0. m_amountPerLevel is zero because upgrade amounts come from
                // s_requirementAmounts instead.
                Piece.Requirement requirement = new Piece.Requirement
                {
                    m_resItem = items[ingredient.Key],
                    m_amount = ingredient.Value[0],
                    m_amountPerLevel = 0
                };
                resources.Add(requirement);
                s_requirementAmounts.Add(requirement, ingredient.Value);
            }
            s_hoeRecipe.m_resources = resources.ToArray();
            string stationPrefab = s_requiredCraftingStation != null
                ? s_craftingStationPrefab.Value.Trim() : NoCraftingStation;
            Plugin.Log.LogInfo($"hoe progression: configured {LevelCount} levels at station "
                + $"'{stationPrefab}'");
        }

        /// <summary>
        /// An empty value or "None" removes the station requirement. An unknown prefab, or one
        /// without a CraftingStation, logs an error and keeps the vanilla station.
        /// </summary>
        private static CraftingStation ResolveCraftingStation(CraftingStation fallback)
        {
            string value = s_craftingStationPrefab.Value.Trim();
            if (value.Length == 0 || string.Equals(value, NoCraftingStation, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            if (fallback != null && string.Equals(value, "piece_workbench", StringComparison.Ordinal))
            {
                // Reuse the vanilla station component and preserve its runtime-loaded effects.
                return fallback;
            }
            GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(value);
            CraftingStation station = prefab != null
                ? prefab.GetComponent<CraftingStation>() : null;
            if (station != null)
            {
                return station;
            }
            Plugin.Log.LogError("hoe progression: crafting station prefab '" + value
                + "' was not found or has no CraftingStation component; using the vanilla Hoe station");
            return fallback;
        }

        /// <summary>
        /// Resolves each level on its own. A parse error or an unknown station leaves that level's
        /// slot null, which blocks crafting that level but not the others.
        /// </summary>
        private static void ResolveNearbyStationRequirements()
        {
            s_nearbyStationRequirements = new ResolvedStationRequirement[s_levels.Length][];
            for (int levelIndex = 0; levelIndex < s_levels.Length; levelIndex++)
            {
                string configured = s_levels[levelIndex].RequiredNearbyStations.Value;
                IReadOnlyList<NearbyStationRequirement> requirements;
                string error;
                if (!NearbyStationList.TryParse(configured, out requirements, out error))
                {
                    Plugin.Log.LogError($"hoe level {levelIndex + 1}: invalid "
                        + $"RequiredNearbyStations '{configured}' ({error}); this level cannot be "
                        + "crafted until it is corrected");
                    continue;
                }
                ResolvedStationRequirement[] resolved = new ResolvedStationRequirement[requirements.Count];
                bool valid = true;
                for (int requirementIndex = 0; requirementIndex < requirements.Count; requirementIndex++)
                {
                    NearbyStationRequirement requirement = requirements[requirementIndex];
                    GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(requirement.Prefab);
                    CraftingStation station = prefab != null
                        ? prefab.GetComponent<CraftingStation>() : null;
                    if (station == null)
                    {
                        Plugin.Log.LogError($"hoe level {levelIndex + 1}: nearby station "
                            + $"prefab '{requirement.Prefab}' was not found or has no CraftingStation "
                            + "component; this level cannot be crafted until it is corrected");
                        valid = false;
                        // Stops at the first bad station, so the partly filled array is discarded
                        // and the slot stays null.
                        break;
                    }
                    resolved[requirementIndex] = new ResolvedStationRequirement(station, requirement.Level);
                }
                if (valid)
                {
                    s_nearbyStationRequirements[levelIndex] = resolved;
                }
            }
        }

        /// <summary>
        /// Same fallback pattern as the operation resources: configured value, then the level's
        /// built-in default, then an exception if both are invalid.
        /// </summary>
        private static IReadOnlyList<IngredientAmount> ResolveIngredients(int levelIndex)
        {
            HoeLevelSettings level = s_levels[levelIndex];
            IReadOnlyList<IngredientAmount> ingredients;
            string error;
            if (TryResolveIngredients(level.Ingredients.Value, out ingredients, out error))
            {
                return ingredients;
            }
            Plugin.Log.LogError($"hoe level {levelIndex + 1}: invalid Ingredients "
                + $"'{level.Ingredients.Value}' ({error}); using default '{level.DefaultIngredients}'");
            if (TryResolveIngredients(level.DefaultIngredients, out ingredients, out error))
            {
                return ingredients;
            }
            throw new InvalidOperationException(
                $"Hoe level {levelIndex + 1} default ingredients are invalid: {error}");
        }

        /// <summary>
        /// Validates every item against ObjectDB and fails on the first unknown prefab, returning
        /// that item's name in the error.
        /// </summary>
        private static bool TryResolveIngredients(
            string value, out IReadOnlyList<IngredientAmount> ingredients, out string error)
        {
            if (!IngredientList.TryParse(value, out ingredients, out error))
            {
                return false;
            }
            foreach (IngredientAmount ingredient in ingredients)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(ingredient.Item);
                if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
                {
                    error = "item prefab '" + ingredient.Item + "' does not exist";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Levels past 6 scale with the level number, e.g. level 8 gives "FineWood:32,
        /// BlackMetal:16" with 8 m radii, stamina 8 and a 50 m reach.
        /// </summary>
        private static HoeLevelDefaults GetDefaults(int level)
        {
            switch (level)
            {
                case 1:
                    return new HoeLevelDefaults(1, 0f, 0f, "Wood:5, Stone:2", 12f, 1f, 15f);
                case 2:
                    return new HoeLevelDefaults(2, 0f, 0f, "Wood:1, Stone:1", 12f, 1f, 15f);
                case 3:
                    return new HoeLevelDefaults(3, 0f, 0f, "Wood:2, Stone:2", 12f, 1f, 15f);
                case 4:
                    return new HoeLevelDefaults(4, 2f, 0f, "FineWood:10, Bronze:3", 12f, 1f, 15f);
                case 5:
                    return new HoeLevelDefaults(5, 4f, 2f, "FineWood:15, Iron:5", 10f, 1f, 25f);
                case 6:
                    return new HoeLevelDefaults(6, 8f, 8f, "FineWood:20, BlackMetal:10", 8f, 1f, 50f);
                default:
                    return new HoeLevelDefaults(level, 8f, 8f,
                        "FineWood:" + (level * 4) + ", BlackMetal:" + (level * 2), 8f, 1f, 50f);
            }
        }
    }
}
