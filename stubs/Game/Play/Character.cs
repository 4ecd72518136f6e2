// Stand-in for Valheim's Character and Humanoid (living things, their body and liquids, the held item); not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public float m_health = 100f;
    public float m_height = 1.8f;
    public Rigidbody m_body;
    public ZNetView m_nview;
    public ZSyncAnimation m_zanim;
    public BaseAI m_baseAI;
    public float m_waterLevel = -10000f;
    public float m_tarLevel = -10000f;
    public float m_liquidLevel = -10000f;
    public float m_underWorldCheckTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public virtual bool IsPlayer() => false;

    public bool IsDead() => m_health <= 0f;

    public bool IsOwner() => m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();

    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (m_height * 0.5f);

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    // Lifts the character to the ground when it has fallen below it; checked once a second.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnderWorldCheck(float dt)
    {
        if (IsDead() || !IsOwner() || ZoneSystem.instance == null) return;
        m_underWorldCheckTimer += dt;
        if (m_underWorldCheckTimer < 1f) return;
        m_underWorldCheckTimer = 0f;
        Vector3 position = transform.position;
        float ground = ZoneSystem.instance.GetGroundHeight(position);
        if (position.y >= ground - 1f) return;
        position.y = ground + 0.5f;
        transform.position = position;
        if (m_body != null)
        {
            m_body.position = position;
            m_body.linearVelocity = Vector3.zero;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        if (type == LiquidType.Tar) m_tarLevel = level;
        else m_waterLevel = level;
        m_liquidLevel = Mathf.Max(m_waterLevel, m_tarLevel);
    }

    // One fixed step of the character's own simulation, run by MonoUpdaters.
    public virtual void CustomFixedUpdate(float dt)
    {
        UnderWorldCheck(dt);
        MonoUpdaters.ApplyLiquids(this, GetCenterPoint(), SetLiquidLevel);
        if (m_baseAI != null && !IsDead()) m_baseAI.UpdateAI(dt);
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;

    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    public virtual void EquipItem(ItemDrop.ItemData item)
    {
        // Any item goes to the right hand here with no checks. The game's Humanoid sorts items by
        // type into hands and slots and unequips whatever they replace.
        m_rightItem = item;
    }

    // Swings the held item where the camera aims: a tool that hits terrain spawns its terrain
    // effect (m_spawnOnHitTerrain) at the hit point, as the game's melee attack does.
    public bool StartAttack()
    {
        ItemDrop.ItemData item = m_rightItem;
        if (item == null || item.m_shared.m_attack == null || IsDead()) return false;
        Attack attack = item.m_shared.m_attack;
        if (m_zanim != null) m_zanim.SetTrigger(attack.m_attackAnimation);
        Transform aim = GameCamera.instance != null ? GameCamera.instance.transform : transform;
        if (!Physics.Raycast(aim.position, aim.forward, out RaycastHit hit, attack.m_attackRange, attack.m_hitMask))
            return true;
        GameObject terrainEffect = item.m_shared.m_spawnOnHitTerrain;
        bool terrain = hit.collider != null
            && (hit.collider.GetComponentInParent<Heightmap>() != null
                || hit.collider.gameObject.layer == LayerMask.NameToLayer("terrain"));
        if (terrain && terrainEffect != null)
            Object.Instantiate(terrainEffect, hit.point, Quaternion.identity);
        attack.m_hitTerrainEffect?.Create(hit.point, Quaternion.identity);
        return true;
    }
}
