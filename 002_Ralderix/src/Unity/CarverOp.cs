/*
 * Defines the marker component that tags Carver pieces with a CarverMode, and the static
 * registration that builds those pieces. Register stores the config entries and defers asset
 * creation until vanilla prefabs are available. CreateAssets then builds the preview materials and
 * the Carver piece table. It adds the three mode pieces, with Carve and Add in the Hoe table and
 * Tear in the Carver's table, and passes the Hoe table to HoeProgression. It also clones the Hoe
 * into the Carver item, registers the TornChunk prefab and adds English text. Radius reads and
 * adjustments go through Limits, which clamps each mode to its range; the Carve and Add upper
 * bounds come from HoeProgression for the local player.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Ralderix.Unity;

/// <summary>Marker on Carver piece prefabs. Mode carries the local kind->apply branch:
/// carving shapes, rock creation, and release into a physics-simulating item.</summary>
internal sealed class CarverOp : MonoBehaviour
{
    /// <summary>
    /// Set once per piece prefab in AddModePiece.
    /// </summary>
    public CarverMode Mode;
}

/// <summary>Registers the Carver tool, its Carve/Add/Tear placement pieces and their radius
/// preview spheres. Carve and Add are placed from the Hoe table; Tear lives in the Carver's own
/// table.</summary>
internal static class CarverTool
{
    internal const string ItemName = "Carver";
    internal const string RadiusVisualName = "radius_visual";
    private const string PieceTableName = "_CarverPieceTable";
    /// <summary>
    /// Null until Register runs; GetRadius, AdjustRadius and TearLaunchSpeed dereference these
    /// without checks.
    /// </summary>
    private static ConfigEntry<float> s_carveRadius;
    private static ConfigEntry<float> s_addRadius;
    private static ConfigEntry<float> s_hoeSphereTransparency;
    private static ConfigEntry<float> s_tearRadius;
    private static ConfigEntry<float> s_tearLaunchSpeed;
    /// <summary>
    /// Left null when no supported shader is found, in which case the pieces keep the sphere's
    /// default material.
    /// </summary>
    private static Material s_hoeGhostMaterial;
    private static Material s_tearGhostMaterial;

    internal static void Register(
        ConfigEntry<float> carveRadius,
        ConfigEntry<float> addRadius,
        ConfigEntry<float> hoeSphereTransparency,
        ConfigEntry<float> tearRadius,
        ConfigEntry<float> tearLaunchSpeed)
    {
        s_carveRadius = carveRadius;
        s_addRadius = addRadius;
        s_hoeSphereTransparency = hoeSphereTransparency;
        s_tearRadius = tearRadius;
        s_tearLaunchSpeed = tearLaunchSpeed;
        // Transparency changes are applied to the Hoe material while running; the Tear material is
        // not affected.
        s_hoeSphereTransparency.SettingChanged += (_, _) => UpdateHoeGhostTransparency();
        // CreateAssets unsubscribes itself on its first run, so the assets are built once.
        PrefabManager.OnVanillaPrefabsAvailable += CreateAssets;
    }

    internal const float MinCarveRadius = 0.5f;
    internal const float MinAddRadius = 1.25f;
    internal const float MinTearRadius = 1f;
    internal const float MaxTearRadius = 4f;
    internal const float RadiusStep = 0.25f;
    private const float MinLaunchSpeed = 1f;
    private const float MaxLaunchSpeed = 100f;
    private const float TearPreviewOpacity = 0.25f;

    /// <summary>
    /// The value is clamped on read without writing back to config; for example, a stored carve
    /// radius of 0.3 returns 0.5.
    /// </summary>
    internal static float GetRadius(CarverMode mode)
    {
        Limits(mode, out var entry, out var min, out var max);
        return Mathf.Clamp(entry.Value, min, max);
    }

    /// <summary>
    /// Clamped to 1..100 on each read.
    /// </summary>
    internal static float TearLaunchSpeed => Mathf.Clamp(s_tearLaunchSpeed.Value, MinLaunchSpeed, MaxLaunchSpeed);

    internal static float AdjustRadius(CarverMode mode, float direction)
    {
        Limits(mode, out var entry, out float min, out float max);
        // Direction is scaled by 0.25 and the clamped result is written back to config. For
        // example, a tear radius of 3.9 with direction 1 gives 4.15, which is stored as 4.
        entry.Value = Mathf.Clamp(entry.Value + direction * RadiusStep, min, max);
        return entry.Value;
    }

    private static void Limits(CarverMode mode, out ConfigEntry<float> entry, out float min, out float max)
    {
        switch (mode)
        {
            case CarverMode.Carve:
                entry = s_carveRadius;
                min = MinCarveRadius;
                // The maximum comes from HoeProgression but never falls below the minimum, so the
                // clamp range stays valid.
                max = Mathf.Max(min, HoeProgression.GetMaximumRadius(mode, Player.m_localPlayer));
                break;
            case CarverMode.Add:
                entry = s_addRadius;
                min = MinAddRadius;
                max = Mathf.Max(min, HoeProgression.GetMaximumRadius(mode, Player.m_localPlayer));
                break;
            // Any mode other than Carve and Add, Tear included, uses the tear entry with the fixed
            // range 1..4.
            default:
                entry = s_tearRadius;
                min = MinTearRadius;
                max = MaxTearRadius;
                break;
        }
    }

    private static void CreateAssets()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= CreateAssets;
        s_hoeGhostMaterial = CreateGhostMaterial("Hoe");
        s_tearGhostMaterial = CreateGhostMaterial("Tear");
        // Applies the configured transparency to the freshly created Hoe material.
        UpdateHoeGhostTransparency();

        var carverTable = new CustomPieceTable(PieceTableName,
            new PieceTableConfig { UseCategories = false, CanRemovePieces = false });
        PieceManager.Instance.AddPieceTable(carverTable);

        // Carve and Add are placed from the Hoe table; Tear stays in the Carver's own table.
        AddModePiece("voxel_carver_carve", CarverMode.Carve, "$voxel_carver_carve",
            "$voxel_carver_carve_desc", "PickaxeIron", PieceTables.Hoe);
        AddModePiece("voxel_carver_add", CarverMode.Add, "$voxel_carver_add",
            "$voxel_carver_add_desc", "Stone", PieceTables.Hoe);
        AddModePiece("voxel_carver_tear", CarverMode.Tear,
            "$voxel_carver_tear", "$voxel_carver_tear_desc", "Flint", PieceTableName);

        // Hand the resolved vanilla Hoe piece table to the hoe progression.
        var hoePrefab = PrefabManager.Cache.GetPrefab<GameObject>("Hoe");
        var hoeItem = hoePrefab != null ? hoePrefab.GetComponent<ItemDrop>() : null;
        // If the Hoe prefab or its ItemDrop is missing, HoeProgression receives no table.
        if (hoeItem != null) HoeProgression.SetHoePieceTable(hoeItem.m_itemData.m_shared.m_buildPieces);

        // The Carver is cloned from the Hoe, then its build pieces are replaced by the Carver
        // table, so it offers only Tear.
        var item = new CustomItem(ItemName, "Hoe");
        var shared = item.ItemDrop.m_itemData.m_shared;
        shared.m_name = "$voxel_carver";
        shared.m_description = "$voxel_carver_desc";
        shared.m_buildPieces = carverTable.PieceTable;
        shared.m_useDurability = false;
        // Attack stamina is zeroed only when the config disables stamina use; otherwise the Hoe's
        // cost is kept.
        if (!Plugin.CarverUseStamina) shared.m_attack.m_attackStamina = 0f;
        ItemManager.Instance.AddItem(item);

        TornChunk.RegisterPrefab();
        var loc = LocalizationManager.Instance.GetLocalization();
        loc.AddTranslation("English", new Dictionary<string, string>
        {
            ["voxel_carver"] = ItemName,
            ["voxel_carver_desc"] = "Ralderix Tear tool. Right-click selects Tear; Shift+scroll or the normal controller piece-rotation controls size it. Carve and Add are available through upgraded Hoes.",
            ["voxel_carver_carve"] = "Carve",
            ["voxel_carver_carve_desc"] = "Dig a sphere at the crosshair (voxel_carve as a tool).",
            ["voxel_carver_add"] = "Add",
            ["voxel_carver_add_desc"] = "Grow terrain out of the surface at the crosshair (reconstruction).",
            ["voxel_carver_tear"] = "Tear",
            ["voxel_carver_tear_desc"] = "Tear a chunk of terrain out as a physical object: hold left to drag it, release to drop (it keeps your swing's momentum), right-click to shoot it forward, middle-click to break it down. Left-click a resting chunk to pick it up again.",
        });
    }

    private static void AddModePiece(string prefabName, CarverMode mode, string nameToken,
        string descToken, string iconItem, string pieceTable)
    {
        var pieceConfig = new PieceConfig
        {
            PieceTable = pieceTable,
            Name = nameToken,
            Description = descToken,
            Icon = GetItemIcon(iconItem),
            AllowedInDungeons = true,
        };
        // fixReference is false, so the prefab is used as built here rather than having references
        // resolved.
        var piece = new CustomPiece(prefabName, fixReference: false, pieceConfig);

        piece.PiecePrefab.AddComponent<CarverOp>().Mode = mode;

        var pieceShared = piece.Piece;
        // Build cost comes from HoeProgression for this mode.
        pieceShared.m_resources = HoeProgression.GetOperationResources(mode);
        pieceShared.m_groundOnly = true;
        pieceShared.m_clipEverything = true;
        // Only Tear gets the extra placement reach of 42; Carve and Add get 0.
        pieceShared.m_extraPlacementDistance = mode == CarverMode.Tear ? 42 : 0;

        // The prefab's own collider and mesh are removed, so the child sphere is the only thing
        // drawn.
        GameObject.DestroyImmediate(piece.PiecePrefab.GetComponent<BoxCollider>());
        GameObject.DestroyImmediate(piece.PiecePrefab.GetComponent<MeshRenderer>());
        GameObject.DestroyImmediate(piece.PiecePrefab.GetComponent<MeshFilter>());

        var visual = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // The preview sphere's collider is removed so it does not collide with anything.
        GameObject.DestroyImmediate(visual.GetComponent<Collider>());
        visual.name = RadiusVisualName;
        var renderer = visual.GetComponent<MeshRenderer>();
        var ghostMaterial = mode == CarverMode.Tear ? s_tearGhostMaterial : s_hoeGhostMaterial;
        // A null ghost material leaves the primitive's default material in place.
        if (ghostMaterial != null) renderer.sharedMaterial = ghostMaterial;
        visual.transform.SetParent(piece.PiecePrefab.transform, false);

        PieceManager.Instance.AddPiece(piece);
    }

    private static Material CreateGhostMaterial(string modeName)
    {
        // Sprites/Default is tried first and UI/Default is the fallback.
        var shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
        if (shader == null || !shader.isSupported)
        {
            Plugin.Log.LogError("carver: no supported transparent preview shader found — keeping the primitive material so the radius sphere remains visible");
            return null;
        }
        var material = new Material(shader) { name = $"Ralderix_{modeName}RadiusPreview" };
        if (material.HasProperty("_MainTex"))
            material.SetTexture("_MainTex", Texture2D.whiteTexture);
        // Both materials start at 0.25 opacity; the Hoe material's alpha is then overwritten from
        // config.
        material.color = new Color(1f, 1f, 1f, TearPreviewOpacity);
        if (material.HasProperty("_EmissionColor"))
            material.SetColor("_EmissionColor", Color.clear);
        return material;
    }

    private static void UpdateHoeGhostTransparency()
    {
        if (s_hoeGhostMaterial == null || s_hoeSphereTransparency == null) return;
        var color = s_hoeGhostMaterial.color;
        // Alpha is 1 minus the clamped transparency: 0.7 gives 0.3, and any value of 1 or more
        // gives 0.
        color.a = 1f - Mathf.Clamp01(s_hoeSphereTransparency.Value);
        s_hoeGhostMaterial.color = color;
    }

    private static Sprite GetItemIcon(string itemPrefabName)
    {
        var itemPrefab = PrefabManager.Cache.GetPrefab<GameObject>(itemPrefabName);
        var item = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
        if (item == null || item.m_itemData.m_shared.m_icons == null
            || item.m_itemData.m_shared.m_icons.Length == 0)
        {
            Plugin.Log.LogError($"carver: no icon source '{itemPrefabName}' — piece will be skipped");
            return null;
        }
        // Only the item's first icon is used.
        return item.m_itemData.m_shared.m_icons[0];
    }

}
