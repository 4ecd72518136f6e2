// Stand-in for the game's own content (its prefab registry, items, pieces, world props, locations and environments) and for starting the game scene; not the game's code.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public static partial class VanillaContent
{
    // Every registered prefab: the vanilla ones and those Jotunn adds. ZNetScene indexes them.
    public static readonly List<GameObject> Prefabs = new List<GameObject>();
    public static readonly List<ZoneSystem.ZoneLocation> Locations = new List<ZoneSystem.ZoneLocation>();
    public static readonly List<EnvSetup> Environments = new List<EnvSetup>();
    public static readonly List<string> WeatherEnvironments = new List<string>();
    public static readonly List<Recipe> Recipes = new List<Recipe>();
    public static readonly List<GameObject> Items = new List<GameObject>();

    public static GameObject Container;
    public static Sprite PlaceholderIcon;
    public static ObjectDB ObjectDB;
    public static Terminal Terminal;
    public static GameObject GameMain;
    public static bool s_setup;

    // Builds the vanilla prefabs, ObjectDB with its items and recipes, and the console. Run once,
    // before raising Jotunn's events.
    public static void Setup()
    {
        if (s_setup) return;
        s_setup = true;
        Container = new GameObject("_VanillaPrefabs");
        Container.SetActive(false);
        PlaceholderIcon = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero);
        CreateItems();
        CreatePieces();
        CreateWorldProps();
        CreateLocations();
        CreateEnvironments();
        var db = new GameObject("_ObjectDB");
        db.SetActive(false);
        ObjectDB = db.AddComponent<ObjectDB>();
        ObjectDB.m_items.AddRange(Items);
        ObjectDB.m_recipes.AddRange(Recipes);
        db.SetActive(true);
        Terminal = new GameObject("_Console").AddComponent<Terminal>();
    }

    // The game scene, once the world runs: the updater, pathfinding, environments, camera, HUD
    // and Game, which spawns the local player from the profile.
    public static Game StartGame(PlayerProfile profile)
    {
        Setup();
        if (GameMain != null) return Game.instance;
        GameMain = new GameObject("_GameMain");
        GameMain.SetActive(false);
        GameMain.AddComponent<MonoUpdaters>();
        GameMain.AddComponent<Pathfinding>();
        GameMain.AddComponent<Hud>();
        GameMain.AddComponent<MessageHud>();
        EnvMan env = GameMain.AddComponent<EnvMan>();
        env.m_environments.AddRange(Environments);
        env.m_weatherEnvironments.AddRange(WeatherEnvironments);
        Game game = GameMain.AddComponent<Game>();
        game.m_playerProfile = profile;
        new GameObject("GameCamera").AddComponent<GameCamera>();
        GameMain.SetActive(true);
        return game;
    }

    public static GameObject FindPrefab(string name)
    {
        foreach (GameObject prefab in Prefabs)
            if (prefab != null && prefab.name == name) return prefab;
        return null;
    }

    // A new sleeping prefab (under the inactive container), registered by name.
    public static GameObject NewPrefab(string name, int layer = 0, bool cube = false)
    {
        GameObject prefab = cube ? GameObject.CreatePrimitive(PrimitiveType.Cube) : new GameObject();
        prefab.name = name;
        prefab.layer = layer;
        prefab.transform.SetParent(Container.transform, false);
        Prefabs.Add(prefab);
        return prefab;
    }

    public static GameObject NewChild(GameObject parent, string name, Vector3 localPosition)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = localPosition;
        return child;
    }

    public static Material NewMaterial(string name, string shader)
    {
        Shader found = Shader.Find(shader) ?? new Shader(shader)
            .AddProperty("_Color", ShaderPropertyType.Color, Color.white)
            .AddProperty("_MainTex", ShaderPropertyType.Texture)
            .AddProperty("_BumpMap", ShaderPropertyType.Texture);
        var material = new Material(found) { name = name };
        material.SetTexture("_MainTex", new Texture2D(1, 1));
        return material;
    }

    public static Piece.Requirement Requirement(string item, int amount, int amountPerLevel = 1)
    {
        GameObject prefab = FindPrefab(item);
        return new Piece.Requirement { m_resItem = prefab.GetComponent<ItemDrop>(), m_amount = amount, m_amountPerLevel = amountPerLevel };
    }
}
