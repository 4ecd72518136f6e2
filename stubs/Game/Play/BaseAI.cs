// Stand-in for Valheim's BaseAI (a creature's mind: it walks navmesh paths to the player it sees, else back home); not the game's code.
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public static readonly List<BaseAI> m_instances = new List<BaseAI>();

    public Character m_character;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public float m_viewRange = 20f;
    public float m_walkSpeed = 2f;
    public float m_pathInterval = 1f;
    public Vector3 m_spawnPoint;
    public Vector3 m_goal;
    public bool m_haveGoal;
    public List<Vector3> m_path = new List<Vector3>();
    public int m_pathIndex;
    public float m_lastFindPathTime = -1000f;
    public bool m_lastFindPathResult;
    public Vector3 m_lastFindPathTarget;

    public static List<BaseAI> Instances => m_instances;

    public void Awake()
    {
        m_instances.Add(this);
        m_character = GetComponent<Character>();
        m_spawnPoint = transform.position;
    }

    public void OnDestroy() => m_instances.Remove(this);

    public bool IsOwner() => m_character == null || m_character.IsOwner();

    // One fixed step: walk toward the local player when in view, else home.
    public void UpdateAI(float dt)
    {
        if (!IsOwner()) return;
        Player player = Player.m_localPlayer;
        bool hunting = player != null && !player.IsDead()
            && Vector3.Distance(player.transform.position, transform.position) <= m_viewRange;
        m_goal = hunting ? player.transform.position : m_spawnPoint;
        m_haveGoal = true;
        MoveTo(dt, m_goal, hunting ? 1.5f : 0.5f);
    }

    // Follows a navmesh path to the point, finding a new one each m_pathInterval; true once there.
    public bool MoveTo(float dt, Vector3 point, float distance)
    {
        Vector3 flat = point - transform.position;
        flat.y = 0f;
        if (flat.magnitude <= distance) return true;
        if (Time.time - m_lastFindPathTime >= m_pathInterval) FindPath(point);
        if (m_pathIndex >= m_path.Count) return false;
        Vector3 corner = m_path[m_pathIndex];
        Vector3 toCorner = corner - transform.position;
        float step = m_walkSpeed * dt;
        if (toCorner.magnitude <= step)
        {
            SetPosition(corner);
            m_pathIndex++;
            return false;
        }
        SetPosition(transform.position + toCorner.normalized * step);
        return false;
    }

    public bool FindPath(Vector3 target)
    {
        m_lastFindPathTime = Time.time;
        m_lastFindPathTarget = target;
        Pathfinding pathfinding = Pathfinding.instance;
        m_lastFindPathResult = pathfinding != null && pathfinding.GetPath(transform.position, target, m_path, m_pathAgentType);
        if (!m_lastFindPathResult) m_path.Clear();
        // The first corner is where the creature stands.
        m_pathIndex = m_path.Count > 1 ? 1 : m_path.Count;
        return m_lastFindPathResult;
    }

    public void SetPosition(Vector3 position)
    {
        transform.position = position;
        Rigidbody body = m_character != null ? m_character.m_body : null;
        if (body != null) body.position = position;
    }
}
