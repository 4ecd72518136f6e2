// Stand-in for Valheim's ZSyncTransform and ZSyncAnimation (pose and animation sync through the ZDO); not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;
    public bool m_syncBodyVelocity;
    public bool m_useGravity = true;
    public bool m_wasOwner;
    public ZNetView m_nview;
    public Rigidbody m_body;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (m_body != null) m_useGravity = m_body.useGravity;
        m_wasOwner = false;
    }

    public void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner())
        {
            if (!m_wasOwner) TakeOverFromZDO();
            m_wasOwner = true;
            if (m_body != null) m_body.useGravity = m_useGravity;
            OwnerSync();
        }
        else
        {
            m_wasOwner = false;
            ClientSync();
        }
    }

    /// <summary>On gaining ownership the object continues from the state last written to the ZDO.</summary>
    void TakeOverFromZDO()
    {
        ZDO zdo = m_nview.GetZDO();
        if (m_syncPosition) transform.position = zdo.GetPosition();
        if (m_syncRotation) transform.rotation = zdo.GetRotation();
        if (m_syncBodyVelocity && m_body != null)
        {
            m_body.linearVelocity = zdo.GetVec3(ZDOVars.s_bodyVelHash, Vector3.zero);
            m_body.angularVelocity = zdo.GetVec3(ZDOVars.s_bodyAVelHash, Vector3.zero);
        }
    }

    /// <summary>The owner writes its pose (and body velocities) into the ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OwnerSync()
    {
        ZDO zdo = m_nview.GetZDO();
        if (m_syncPosition) zdo.SetPosition(transform.position);
        if (m_syncRotation) zdo.SetRotation(transform.rotation);
        if (m_syncScale) zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
        if (m_body != null && m_syncBodyVelocity)
        {
            zdo.Set(ZDOVars.s_bodyVelHash, m_body.linearVelocity);
            zdo.Set(ZDOVars.s_bodyAVelHash, m_body.angularVelocity);
        }
    }

    /// <summary>A non-owner follows the pose the owner wrote.</summary>
    void ClientSync()
    {
        ZDO zdo = m_nview.GetZDO();
        if (m_syncPosition) transform.position = zdo.GetPosition();
        if (m_syncRotation) transform.rotation = zdo.GetRotation();
        if (m_body != null) m_body.useGravity = false;
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    /// <summary>The triggers set so far, in order (there is no animator to play them).</summary>
    public List<string> m_triggers = new List<string>();

    public void Awake() => m_triggers = new List<string>();

    public void SetTrigger(string name) => m_triggers.Add(name);
}
