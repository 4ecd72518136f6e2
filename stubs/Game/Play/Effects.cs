// Stand-in for Valheim's Attack, Skills, HitData, ImpactEffect and EffectList (weapon data, damage data and spawned effects); not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina = 10f;
    public float m_attackRange = 4f;
    public int m_hitMask = ~0;
    public EffectList m_hitTerrainEffect = new EffectList();

    public Attack Clone() => (Attack)MemberwiseClone();
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0,
        /// <summary>
        /// Only None and Pickaxes are defined here, while the game's enum lists every skill.
        /// </summary>
        Pickaxes = 12,
    }
}

public class HitData
{
    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit,
        Fall,
        Drowning,
        Burning,
        Freezing,
        Poisoned,
        Water,
        Smoke,
        EdgeOfWorld,
        Impact,
    }

    [Serializable]
    public struct DamageTypes
    {
        /// <summary>
        /// Only blunt and chop damage exist here, while the game's DamageTypes carries many more
        /// damage kinds.
        /// </summary>
        public float m_blunt;
        public float m_chop;
    }
}

// Damage dealt by a moving body on impact; the stand-in keeps the settings only.
public class ImpactEffect : MonoBehaviour
{
    public EffectList m_hitEffect = new EffectList();
    public HitData.DamageTypes m_damages;
    public HitData.HitType m_hitType = HitData.HitType.Impact;
    public LayerMask m_triggerMask;
    public float m_minVelocity;
    public float m_maxVelocity;
    public short m_toolTier;
    public float m_interval = 0.5f;
    public float m_hitDestroyChance;
    public bool m_damageToSelf;
    public bool m_damagePlayers = true;
    public bool m_damageFish;
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
        public bool m_scale;
    }

    // Spawns every enabled effect prefab at the point.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var spawned = new List<GameObject>();
        // The variant argument is ignored, so every enabled entry spawns. In the game, the variant
        // selects which entries spawn.
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
            GameObject instance = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_scale) instance.transform.localScale = effect.m_prefab.transform.localScale * scale;
            if (effect.m_attach && baseParent != null) instance.transform.SetParent(baseParent, true);
            spawned.Add(instance);
        }
        return spawned.ToArray();
    }
}

// Removes its object after m_timeout seconds (effects, dust).
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 3f;
    public float m_timer;

    public void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer >= m_timeout) UnityEngine.Object.Destroy(gameObject);
    }
}
