// Stand-in for Valheim's ObjectDB (the item and recipe database), Recipe and CraftingStation; not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;

    public GameObject GetItemPrefab(ItemDrop.ItemData.SharedData shared)
    {
        foreach (GameObject item in m_items)
        {
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData.m_shared == shared) return item;
        }
        return null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe recipe in m_recipes)
        {
            if (recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name)
                return recipe;
        }
        return null;
    }
}

public class Recipe
{
    public string name = "";
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public CraftingStation GetRequiredStation(int quality)
    {
        if (m_craftingStation != null) return m_craftingStation;
        return quality > 1 ? m_repairStation : null;
    }

    // Each quality level above 1 needs one more station level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetRequiredStationLevel(int quality)
    {
        return Mathf.Max(1, m_minStationLevel) + (quality - 1);
    }
}

public class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 20f;

    // A placement ghost is no station.
    public void Awake()
    {
        if (!ZNetView.m_forceDisableInit) s_allStations.Add(this);
    }

    public void OnDestroy()
    {
        s_allStations.Remove(this);
    }

    // 1, plus one for each extension of this station within its reach.
    public int GetLevel(bool checkExtensions = true)
    {
        int level = 1;
        if (!checkExtensions) return level;
        foreach (StationExtension extension in StationExtension.s_allExtensions)
        {
            if (extension.m_craftingStation != null && extension.m_craftingStation.m_name == m_name
                && Vector3.Distance(extension.transform.position, transform.position) <= extension.m_maxStationDistance)
                level++;
        }
        return level;
    }

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in s_allStations)
        {
            if (station.m_name == name && Vector3.Distance(station.transform.position, point) <= station.m_rangeBuild)
                return station;
        }
        return null;
    }
}

public class StationExtension : MonoBehaviour
{
    public static readonly List<StationExtension> s_allExtensions = new List<StationExtension>();

    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    public void Awake()
    {
        if (!ZNetView.m_forceDisableInit) s_allExtensions.Add(this);
    }

    public void OnDestroy()
    {
        s_allExtensions.Remove(this);
    }
}
