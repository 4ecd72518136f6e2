// Stand-in for the game's items, tools (Hoe, pickaxes) and pieces (the Hoe's terrain pieces, workbench and its extensions, smelter, fire) with their recipes; not the game's data.
using UnityEngine;

public static partial class VanillaContent
{
    public static PieceTable HoePieceTable;
    public static CraftingStation Workbench;

    public static void CreateItems()
    {
        Item("Wood", "$item_wood", 50);
        Item("FineWood", "$item_finewood", 50);
        Item("Stone", "$item_stone", 50);
        Item("Flint", "$item_flint", 50);
        Item("CopperOre", "$item_copperore", 30);
        Item("Copper", "$item_copper", 30);
        Item("Bronze", "$item_bronze", 30);
        Item("Iron", "$item_iron", 30);
        Item("BlackMetal", "$item_blackmetal", 30);

        HoePieceTable = NewPrefab("_HoePieceTable").AddComponent<PieceTable>();
        HoePieceTable.m_useCategories = false;
        ItemDrop hoe = Item("Hoe", "$item_hoe", 1);
        ItemDrop.ItemData.SharedData shared = hoe.m_itemData.m_shared;
        shared.m_buildPieces = HoePieceTable;
        shared.m_attack.m_attackAnimation = "swing_hoe";
        shared.m_attack.m_attackStamina = 5f;
        shared.m_useDurability = true;
        shared.m_useDurabilityDrain = 1f;

        // A pickaxe swing that hits terrain spawns a lowering raise, which may drop stone.
        GameObject dig = NewPrefab("digg_v3");
        TerrainOp op = dig.AddComponent<TerrainOp>();
        op.m_settings.m_level = false;
        op.m_settings.m_smooth = false;
        op.m_settings.m_raise = true;
        op.m_settings.m_raiseRadius = 1.2f;
        op.m_settings.m_raiseDelta = -0.5f;
        op.m_settings.m_raisePower = 1f;
        op.m_settings.m_square = false;
        op.m_settings.m_paintCleared = false;
        op.m_settings.m_paintRadius = 1.2f;
        op.m_spawnOnPlaced = FindPrefab("Stone");
        op.m_chanceToSpawn = 0.5f;
        op.m_maxSpawned = 2;
        Pickaxe("PickaxeAntler", "$item_pickaxe_antler", dig);
        Pickaxe("PickaxeBronze", "$item_pickaxe_bronze", dig);
        Pickaxe("PickaxeIron", "$item_pickaxe_iron", dig);
    }

    public static void CreatePieces()
    {
        GameObject workbench = NewPrefab("piece_workbench", LayerMask.NameToLayer("piece"), true);
        workbench.AddComponent<ZNetView>().m_persistent = true;
        Piece benchPiece = BuildPiece(workbench, "$piece_workbench", Piece.PieceCategory.Crafting);
        benchPiece.m_resources = new[] { Requirement("Wood", 10) };
        Workbench = workbench.AddComponent<CraftingStation>();
        Workbench.m_name = "$piece_workbench";
        workbench.AddComponent<WearNTear>();
        // Each extension near the workbench raises its level by one.
        for (int i = 1; i <= 4; i++)
        {
            // These extensions get no Piece component, so unlike the game's they cannot be built
            // with the hammer here; each one only carries its link to the workbench.
            GameObject extension = NewPrefab("piece_workbench_ext" + i, LayerMask.NameToLayer("piece"), true);
            extension.AddComponent<ZNetView>().m_persistent = true;
            extension.AddComponent<StationExtension>().m_craftingStation = Workbench;
        }

        GameObject smelter = NewPrefab("smelter", LayerMask.NameToLayer("piece"), true);
        smelter.AddComponent<ZNetView>().m_persistent = true;
        BuildPiece(smelter, "$piece_smelter", Piece.PieceCategory.Crafting).m_resources = new[] { Requirement("Stone", 20) };
        Smelter smelting = smelter.AddComponent<Smelter>();
        // This smelter turns only copper ore into copper, where the game's smelter accepts several
        // ores, each with its own result.
        smelting.m_fromItem = FindPrefab("CopperOre").GetComponent<ItemDrop>();
        smelting.m_toItem = FindPrefab("Copper").GetComponent<ItemDrop>();
        smelting.m_outputPoint = NewChild(smelter, "output", new Vector3(1f, 0.5f, 0f)).transform;
        smelter.AddComponent<WearNTear>();

        GameObject fire = NewPrefab("fire_pit", LayerMask.NameToLayer("piece"), true);
        fire.AddComponent<ZNetView>().m_persistent = true;
        BuildPiece(fire, "$piece_firepit", Piece.PieceCategory.Misc).m_resources = new[] { Requirement("Stone", 5), Requirement("Wood", 2) };
        Fireplace fireplace = fire.AddComponent<Fireplace>();
        fireplace.m_smokeSpawner = NewChild(fire, "smoke", new Vector3(0f, 1f, 0f)).AddComponent<SmokeSpawner>();
        fire.AddComponent<WearNTear>();

        // The Hoe's terrain pieces: level, raise and smooth.
        HoePiece("mud_road_v2", "$piece_mud_road", settings =>
        {
            settings.m_level = true;
            settings.m_levelRadius = 2f;
            settings.m_square = false;
            settings.m_paintCleared = true;
            settings.m_paintRadius = 2f;
        });
        HoePiece("raise_v2", "$piece_raise", settings =>
        {
            settings.m_raise = true;
            settings.m_raiseRadius = 2f;
            settings.m_raiseDelta = 0.5f;
            settings.m_raisePower = 3f;
            settings.m_square = false;
            settings.m_paintCleared = false;
        });
        HoePiece("path_v2", "$piece_path", settings =>
        {
            settings.m_smooth = true;
            settings.m_smoothRadius = 2f;
            settings.m_smoothPower = 3f;
            settings.m_paintCleared = true;
            settings.m_paintRadius = 2f;
        });

        Recipe hoeRecipe = new Recipe { name = "Recipe_Hoe", m_item = FindPrefab("Hoe").GetComponent<ItemDrop>(), m_craftingStation = Workbench };
        hoeRecipe.m_resources = new[] { Requirement("Wood", 5, 1), Requirement("Stone", 2, 1) };
        Recipes.Add(hoeRecipe);
        Recipes.Add(new Recipe
        {
            name = "Recipe_PickaxeIron",
            m_item = FindPrefab("PickaxeIron").GetComponent<ItemDrop>(),
            m_craftingStation = Workbench,
            m_minStationLevel = 2,
            m_resources = new[] { Requirement("Wood", 3), Requirement("Iron", 20, 10) },
        });
    }

    public static ItemDrop Item(string name, string token, int maxStack)
    {
        // Every item built here is the same 0.3-scale cube with one shared placeholder icon, where
        // the game gives each item its own model and icon.
        GameObject prefab = NewPrefab(name, LayerMask.NameToLayer("item"), true);
        prefab.transform.localScale = Vector3.one * 0.3f;
        prefab.AddComponent<ZNetView>().m_persistent = true;
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<ZSyncTransform>().m_syncBodyVelocity = true;
        prefab.AddComponent<Floating>();
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = token;
        shared.m_description = token + "_description";
        shared.m_icons = new[] { PlaceholderIcon };
        shared.m_maxStackSize = maxStack;
        drop.m_itemData.m_dropPrefab = prefab;
        Items.Add(prefab);
        return drop;
    }

    public static void Pickaxe(string name, string token, GameObject terrainOp)
    {
        ItemDrop.ItemData.SharedData shared = Item(name, token, 1).m_itemData.m_shared;
        shared.m_skillType = Skills.SkillType.Pickaxes;
        shared.m_spawnOnHitTerrain = terrainOp;
        shared.m_attack.m_attackAnimation = "swing_pickaxe";
        shared.m_attack.m_attackStamina = 10f;
        shared.m_attack.m_attackRange = 4f;
        shared.m_attack.m_hitMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        shared.m_useDurability = true;
    }

    public static Piece BuildPiece(GameObject prefab, string token, Piece.PieceCategory category)
    {
        Piece piece = prefab.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_icon = PlaceholderIcon;
        piece.m_category = category;
        return piece;
    }

    public static void HoePiece(string name, string token, System.Action<TerrainOp.Settings> configure)
    {
        GameObject prefab = NewPrefab(name, LayerMask.NameToLayer("piece_nonsolid"));
        Piece piece = BuildPiece(prefab, token, Piece.PieceCategory.Misc);
        piece.m_groundOnly = true;
        TerrainOp op = prefab.AddComponent<TerrainOp>();
        op.m_settings.m_level = false;
        op.m_settings.m_raise = false;
        op.m_settings.m_smooth = false;
        configure(op.m_settings);
        HoePieceTable.m_pieces.Add(prefab);
    }
}
