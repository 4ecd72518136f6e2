// Stand-in for Valheim's Inventory (the player's items); not the game's code.
using System.Collections.Generic;
using UnityEngine;

// The player's items: stacks of ItemData, counted by their shared name.
public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);

    // Adds count items of the prefab of that name; false when no such item exists.
    public bool AddItem(string prefabName, int count)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || count <= 0) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = count;
        m_inventory.Add(item);
        return true;
    }

    public ItemDrop.ItemData GetItem(string sharedName) => m_inventory.Find(item => item.m_shared.m_name == sharedName);

    public int CountItems(string sharedName)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == sharedName) count += item.m_stack;
        return count;
    }

    public void RemoveItem(string sharedName, int amount)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name != sharedName) continue;
            int taken = Mathf.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.RemoveAt(i);
        }
    }
}
