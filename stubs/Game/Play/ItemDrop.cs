// Stand-in for Valheim's ItemDrop (an item lying in the world) with its ItemData and SharedData; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    private static readonly int s_stackHash = "stack".GetStableHashCode();
    private static readonly int s_qualityHash = "quality".GetStableHashCode();

    public ItemData m_itemData = new ItemData();
    public Rigidbody m_body;
    public ZNetView m_nview;

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        // A copy that keeps the shared data, as every item of one kind shares it.
        public ItemData Clone() => (ItemData)MemberwiseClone();

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public Attack m_attack = new Attack();
            public PieceTable m_buildPieces;
            public GameObject m_spawnOnHitTerrain;

            public SharedData Clone()
            {
                var copy = (SharedData)MemberwiseClone();
                copy.m_attack = m_attack?.Clone();
                return copy;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        // Every item of a kind shares the prefab's shared data, as the game relinks it on load.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(GetPrefabName(name)) : null;
        ItemDrop prefabDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (prefabDrop != null && prefabDrop != this) m_itemData.m_shared = prefabDrop.m_itemData.m_shared;
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = prefab;
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public static string GetPrefabName(string objectName)
    {
        int clone = objectName.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? objectName.Substring(0, clone).Trim() : objectName;
    }

    // Writes the item's stack and quality to its ZDO; spawners call it after setting them.
    public static void OnCreateNew(ItemDrop item)
    {
        item.Save();
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(s_stackHash, m_itemData.m_stack);
        zdo.Set(s_qualityHash, m_itemData.m_quality);
    }

    public void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt(s_stackHash, m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt(s_qualityHash, m_itemData.m_quality);
    }

    // Turns the item into a built piece: it stops moving and is marked as a piece in its ZDO.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MakePiece()
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_piece, true);
        if (m_body != null)
        {
            m_body.linearVelocity = Vector3.zero;
            m_body.isKinematic = true;
        }
    }

    // Moves an item that fell below the ground back up onto it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TerrainCheck()
    {
        if (ZoneSystem.instance == null) return;
        Vector3 position = transform.position;
        float ground = ZoneSystem.instance.GetGroundHeight(position);
        if (position.y - ground >= -0.5f) return;
        position.y = ground + 0.5f;
        transform.position = position;
        if (m_body != null)
        {
            m_body.position = position;
            m_body.linearVelocity = Vector3.zero;
        }
    }

    public bool IsOwner() => m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();

    public void CustomFixedUpdate(float dt)
    {
        if (IsOwner()) TerrainCheck();
    }
}
