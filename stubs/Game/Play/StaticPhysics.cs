// Stand-in for Valheim's StaticPhysics and TombStone (static objects kept on the ground); not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Keeps a static object (a rock, a pickable) on the ground: pushed up out of it, falling onto it.
public class StaticPhysics : MonoBehaviour
{
    public static readonly List<StaticPhysics> s_instances = new List<StaticPhysics>();

    public ZNetView m_nview;
    public bool m_pushUp = true;
    public bool m_fall = true;
    public bool m_checkSolids;
    public float m_fallCheckRadius;
    public bool m_falling;
    public float m_fallVelocity;
    public bool m_pushedUp;
    public float m_checkTimer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
    }

    public void OnDestroy() => s_instances.Remove(this);

    public bool IsOwner() => m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();

    public float GetSupportHeight()
    {
        Vector3 position = transform.position;
        float support = MonoUpdaters.GroundHeight(position);
        if (!m_checkSolids) return support;
        int mask = LayerMask.GetMask("Default", "static_solid", "piece");
        if (Physics.Raycast(position + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 100f, mask))
            support = Mathf.Max(support, hit.point.y);
        return support;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PushUp()
    {
        if (!m_pushUp || !IsOwner()) return;
        Vector3 position = transform.position;
        float ground = MonoUpdaters.GroundHeight(position);
        if (position.y >= ground) return;
        position.y = ground;
        transform.position = position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckFall()
    {
        if (!m_fall || m_falling || !IsOwner()) return;
        if (transform.position.y > GetSupportHeight() + 0.05f) m_falling = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FallUpdate()
    {
        if (!m_falling) return;
        float dt = Time.fixedDeltaTime;
        m_fallVelocity += 9.81f * dt;
        Vector3 position = transform.position;
        position.y -= m_fallVelocity * dt;
        float support = GetSupportHeight();
        if (position.y <= support)
        {
            position.y = support;
            m_falling = false;
            m_fallVelocity = 0f;
        }
        transform.position = position;
    }

    public void CustomFixedUpdate(float dt)
    {
        if (!m_pushedUp)
        {
            m_pushedUp = true;
            PushUp();
        }
        m_checkTimer += dt;
        if (m_checkTimer >= 1f)
        {
            m_checkTimer = 0f;
            CheckFall();
        }
        if (m_falling) FallUpdate();
    }
}

public class TombStone : MonoBehaviour
{
    public static readonly List<TombStone> s_instances = new List<TombStone>();

    public Rigidbody m_body;
    public ZNetView m_nview;

    public void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
    }

    public void OnDestroy() => s_instances.Remove(this);

    // Lifts a tombstone found below the ground onto it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PositionCheck()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        Vector3 position = transform.position;
        float ground = MonoUpdaters.GroundHeight(position);
        if (position.y >= ground - 0.05f) return;
        position.y = ground + 0.5f;
        transform.position = position;
        if (m_body != null)
        {
            m_body.position = position;
            m_body.linearVelocity = Vector3.zero;
        }
    }
}
