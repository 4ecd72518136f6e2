// Stand-in for Valheim's ZNetView (ties a GameObject to its ZDO; per-object RPCs); not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    /// <summary>While set, new instances get no ZDO (placement ghosts, location parts).</summary>
    public static bool m_forceDisableInit;
    /// <summary>Set by ZNetScene while it instantiates an existing ZDO.</summary>
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;

    ZDO m_zdo;
    Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    /// <summary>
    /// Adopts the ZDO ZNetScene is instantiating, or makes a new one owned by this session with
    /// the prefab's hash, pose and flags.
    /// </summary>
    public void Awake()
    {
        m_functions = new Dictionary<int, Action<long, ZPackage>>();
        m_zdo = null;
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_useInitZDO && m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            if (m_syncInitialScale)
            {
                Vector3 scale = m_zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
                if (scale != Vector3.zero) transform.localScale = scale;
            }
        }
        else
        {
            int prefab = Utils.GetPrefabName(gameObject).GetStableHashCode();
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab);
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.Type = m_type;
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale) m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;

    public void ResetZDO() => m_zdo = null;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (!IsOwner() && IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Destroy()
    {
        ZNetScene.instance.Destroy(gameObject);
    }

    public void Register(string name, Action<long> f) =>
        m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender);
}
