// Stand-in for Valheim's Game (spawning the local player) and PlayerProfile (the player's saved points); not the game's code.
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    public PlayerProfile m_playerProfile;
    public GameObject m_playerPrefab;
    public Vector3 m_defaultSpawnPoint = Vector3.zero;
    public bool m_requestRespawn;
    public bool m_respawnAfterDeath;
    public float m_respawnWait;
    public float m_respawnDelay;
    public float m_deadTimer;

    public void Awake()
    {
        instance = this;
        if (m_playerProfile == null) m_playerProfile = new PlayerProfile();
        _RequestRespawn();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // A dedicated server has no local player.
    public void Update()
    {
        if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
        float dt = Time.deltaTime;
        Player player = Player.m_localPlayer;
        if (player != null && player.IsDead())
        {
            m_deadTimer += dt;
            if (m_deadTimer < 5f) return;
            m_deadTimer = 0f;
            Object.Destroy(player.gameObject);
            Player.m_localPlayer = null;
            RequestRespawn(0f, true);
            return;
        }
        if (!m_requestRespawn || player != null) return;
        if (m_respawnDelay > 0f)
        {
            m_respawnDelay -= dt;
            return;
        }
        if (!FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, dt)) return;
        SpawnPlayer(point);
        m_requestRespawn = false;
        m_respawnWait = 0f;
        if (usedLogoutPoint) m_playerProfile.ClearLogoutPoint();
    }

    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        m_respawnAfterDeath = afterDeath;
        m_respawnDelay = delay;
        _RequestRespawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _RequestRespawn()
    {
        m_requestRespawn = true;
        m_respawnWait = 0f;
    }

    // The logout point (unless respawning after death), else the custom spawn point, else the
    // world's spawn just above the ground; false until the scene has the area there ready.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        usedLogoutPoint = false;
        bool onGround = false;
        if (!m_respawnAfterDeath && m_playerProfile.HaveLogoutPoint())
        {
            point = m_playerProfile.GetLogoutPoint();
            usedLogoutPoint = true;
        }
        else if (m_playerProfile.HaveCustomSpawnPoint())
        {
            point = m_playerProfile.GetCustomSpawnPoint();
        }
        else
        {
            point = m_defaultSpawnPoint;
            onGround = true;
        }
        ZNet.instance?.SetReferencePosition(point);
        if (ZoneSystem.instance == null || ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(point)
            || !ZoneSystem.instance.GetGroundHeight(point, out float ground))
        {
            m_respawnWait += dt;
            point = Vector3.zero;
            usedLogoutPoint = false;
            return false;
        }
        // The world spawn is on the ground; saved points are used as they are.
        if (onGround) point.y = ground + 0.5f;
        return true;
    }

    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject prefab = m_playerPrefab != null ? m_playerPrefab
            : ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
        if (prefab == null) return null;
        GameObject go = Object.Instantiate(prefab, spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        Player.m_localPlayer = player;
        return player;
    }

    // Keeps the local player's position as the logout point and writes the profile.
    public void SavePlayerProfile(bool setLogoutPoint)
    {
        if (setLogoutPoint && Player.m_localPlayer != null && !Player.m_localPlayer.IsDead())
            m_playerProfile.SetLogoutPoint(Player.m_localPlayer.transform.position);
        m_playerProfile.Save();
    }
}

public class PlayerProfile
{
    public string m_filename;
    /// <summary>
    /// The logout and custom spawn points here are single values for the whole profile, unlike
    /// Valheim, which keeps them separately for each world the player has been in.
    /// </summary>
    public bool m_haveLogoutPoint;
    public Vector3 m_logoutPoint;
    public bool m_haveCustomSpawnPoint;
    public Vector3 m_customSpawnPoint;

    public PlayerProfile(string filename = null)
    {
        m_filename = filename;
    }

    public bool HaveLogoutPoint() => m_haveLogoutPoint;
    public Vector3 GetLogoutPoint() => m_logoutPoint;
    public bool HaveCustomSpawnPoint() => m_haveCustomSpawnPoint;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint;

    public void SetLogoutPoint(Vector3 point)
    {
        m_logoutPoint = point;
        m_haveLogoutPoint = true;
    }

    public void ClearLogoutPoint() => m_haveLogoutPoint = false;

    public void SetCustomSpawnPoint(Vector3 point)
    {
        m_customSpawnPoint = point;
        m_haveCustomSpawnPoint = true;
    }

    // Lines "logout x y z" and "spawn x y z", invariant culture.
    public bool Load()
    {
        // Load and Save keep this profile as a plain text file of "logout" and "spawn" lines,
        // unlike Valheim, which stores a player profile as a binary file.
        if (string.IsNullOrEmpty(m_filename) || !File.Exists(m_filename)) return false;
        foreach (string line in File.ReadAllLines(m_filename))
        {
            string[] parts = line.Split(' ');
            if (parts.Length != 4) continue;
            var point = new Vector3(Parse(parts[1]), Parse(parts[2]), Parse(parts[3]));
            if (parts[0] == "logout") SetLogoutPoint(point);
            else if (parts[0] == "spawn") SetCustomSpawnPoint(point);
        }
        return true;
    }

    public void Save()
    {
        if (string.IsNullOrEmpty(m_filename)) return;
        string directory = Path.GetDirectoryName(Path.GetFullPath(m_filename));
        Directory.CreateDirectory(directory);
        using var writer = new StreamWriter(m_filename);
        if (m_haveLogoutPoint) writer.WriteLine("logout " + Format(m_logoutPoint));
        if (m_haveCustomSpawnPoint) writer.WriteLine("spawn " + Format(m_customSpawnPoint));
    }

    private static float Parse(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static string Format(Vector3 p) =>
        string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", p.x, p.y, p.z);
}
