// Stand-in for Valheim's EnvMan and EnvSetup (environments: weather, ambient light, sun and their cross-fade); not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public Color m_ambColorNight = new Color(0.2f, 0.22f, 0.3f);
    public Color m_ambColorDay = new Color(0.5f, 0.5f, 0.5f);
    public Color m_fogColorNight = new Color(0.1f, 0.1f, 0.15f);
    public Color m_fogColorMorning = new Color(0.6f, 0.5f, 0.4f);
    public Color m_fogColorDay = new Color(0.7f, 0.75f, 0.8f);
    public Color m_fogColorEvening = new Color(0.6f, 0.45f, 0.35f);
    public Color m_fogColorSunNight = new Color(0.1f, 0.1f, 0.2f);
    public Color m_fogColorSunMorning = new Color(0.9f, 0.7f, 0.5f);
    public Color m_fogColorSunDay = new Color(1f, 0.95f, 0.85f);
    public Color m_fogColorSunEvening = new Color(0.9f, 0.6f, 0.4f);
    public float m_fogDensityNight = 0.01f;
    public float m_fogDensityMorning = 0.006f;
    public float m_fogDensityDay = 0.004f;
    public float m_fogDensityEvening = 0.006f;
    public Color m_sunColorNight = new Color(0.4f, 0.45f, 0.6f);
    public Color m_sunColorMorning = new Color(1f, 0.75f, 0.55f);
    public Color m_sunColorDay = new Color(1f, 0.96f, 0.9f);
    public Color m_sunColorEvening = new Color(1f, 0.65f, 0.45f);
    public float m_lightIntensityDay = 1.2f;
    public float m_lightIntensityNight = 0.3f;
    public GameObject[] m_psystems = new GameObject[0];
    public bool m_psystemsOutsideOnly;

    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

// Picks the environment (an override, else the weather of the period), cross-fades to it, and
// sets ambient light, the sun light and the active particle systems.
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public static int s_ambientColor = Shader.PropertyToID("_AmbientColor");
    public static int s_sunColor = Shader.PropertyToID("_SunColor");

    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<string> m_weatherEnvironments = new List<string>();
    public Light m_dirLight;
    public float m_dayLengthSec = 1200f;
    public float m_environmentDuration = 600f;
    public float m_transitionDuration = 2f;
    public EnvSetup m_currentEnv;
    public EnvSetup m_prevEnv;
    public EnvSetup m_nextEnv;
    public float m_transitionTimer;
    public List<GameObject> m_currentPSystems;
    public string m_debugEnv = "";
    public HashSet<EnvSetup> m_initialized = new HashSet<EnvSetup>();

    public void Awake()
    {
        instance = this;
        if (m_dirLight == null)
        {
            var sun = new GameObject("Directional Light");
            sun.transform.SetParent(transform, false);
            m_dirLight = sun.AddComponent<Light>();
        }
        foreach (EnvSetup env in m_environments) InitializeEnvironment(env);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public EnvSetup GetEnv(string name) => m_environments.Find(env => env.m_name == name);

    // The day fraction 0..1 (0.5 is noon); the stand-in's day starts in the morning.
    public float GetDayFraction() => Mathf.Repeat(0.3f + Time.time / m_dayLengthSec, 1f);

    // The environment forced from the console ("env NAME"), if any.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetEnvironmentOverride()
    {
        return string.IsNullOrEmpty(m_debugEnv) ? null : m_debugEnv;
    }

    // Instantiates the environment's particle systems once, kept inactive until it is shown.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeEnvironment(EnvSetup env)
    {
        if (env == null || !m_initialized.Add(env) || env.m_psystems == null) return;
        // A cloned environment gets its own instances.
        env.m_psystems = (GameObject[])env.m_psystems.Clone();
        for (int i = 0; i < env.m_psystems.Length; i++)
        {
            GameObject prefab = env.m_psystems[i];
            if (prefab == null) continue;
            GameObject system = Instantiate(prefab, transform.position, Quaternion.identity);
            system.name = prefab.name;
            system.transform.SetParent(transform, false);
            system.transform.localPosition = prefab.transform.localPosition;
            system.SetActive(false);
            env.m_psystems[i] = system;
        }
    }

    public void QueueEnvironment(EnvSetup env)
    {
        if (env == null || env == m_nextEnv) return;
        InitializeEnvironment(env);
        if (m_currentEnv == null)
        {
            m_currentEnv = env;
            SetParticleSystems(env);
            return;
        }
        if (env == m_currentEnv && m_nextEnv == null) return;
        m_prevEnv = m_currentEnv;
        m_nextEnv = env;
        m_transitionTimer = 0f;
    }

    public void Update()
    {
        string overrideName = GetEnvironmentOverride();
        EnvSetup wanted = !string.IsNullOrEmpty(overrideName) ? GetEnv(overrideName) : null;
        if (wanted == null) wanted = GetWeatherEnv();
        if (wanted != null && wanted != m_currentEnv) QueueEnvironment(wanted);
        InterpolateEnvironment(Time.deltaTime);
        if (m_currentEnv != null) FollowPlayer();
    }

    // The weather of the current period, chosen from m_weatherEnvironments by the period number.
    public EnvSetup GetWeatherEnv()
    {
        // Weather here is one flat list stepped through per period. The game's EnvMan instead
        // picks weather per biome, using weighted chances.
        if (m_weatherEnvironments.Count == 0) return m_environments.Count > 0 ? m_environments[0] : null;
        int period = Mathf.FloorToInt(Time.time / m_environmentDuration);
        int seed = WorldGenerator.instance != null && WorldGenerator.instance.m_world != null ? WorldGenerator.instance.m_world.m_seed : 0;
        int index = (int)((uint)(period * 7919 + seed) % (uint)m_weatherEnvironments.Count);
        return GetEnv(m_weatherEnvironments[index]);
    }

    // Cross-fades from the previous to the next environment over m_transitionDuration seconds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InterpolateEnvironment(float dt)
    {
        EnvSetup shown = m_currentEnv;
        if (m_nextEnv != null)
        {
            m_transitionTimer += dt;
            float t = Mathf.Clamp01(m_transitionTimer / m_transitionDuration);
            shown = Blend(m_prevEnv, m_nextEnv, t);
            if (t >= 1f)
            {
                m_currentEnv = m_nextEnv;
                m_prevEnv = null;
                m_nextEnv = null;
                shown = m_currentEnv;
                SetParticleSystems(m_currentEnv);
            }
        }
        if (shown == null) return;
        // The day fraction comes from local Time.time, so each client has its own clock that
        // restarts with the session. The game derives it from the shared world time.
        float day = GetDayFraction();
        float dayInt = Mathf.Clamp01(1f - Mathf.Abs(day - 0.5f) * 4f);
        float nightInt = Mathf.Clamp01(Mathf.Abs(day - 0.5f) * 4f - 1f);
        float morningInt = day < 0.5f ? Mathf.Clamp01(1f - dayInt - nightInt) : 0f;
        float eveningInt = day >= 0.5f ? Mathf.Clamp01(1f - dayInt - nightInt) : 0f;
        SetEnv(shown, dayInt, nightInt, morningInt, eveningInt, dt);
    }

    public static EnvSetup Blend(EnvSetup a, EnvSetup b, float t)
    {
        if (a == null) return b;
        EnvSetup env = b.Clone();
        // Only the ambient colours, sun colours and light intensities are faded. Fog and the
        // particle list come from b unchanged, whereas the game's blend also fades fog.
        env.m_ambColorDay = Color.Lerp(a.m_ambColorDay, b.m_ambColorDay, t);
        env.m_ambColorNight = Color.Lerp(a.m_ambColorNight, b.m_ambColorNight, t);
        env.m_sunColorNight = Color.Lerp(a.m_sunColorNight, b.m_sunColorNight, t);
        env.m_sunColorMorning = Color.Lerp(a.m_sunColorMorning, b.m_sunColorMorning, t);
        env.m_sunColorDay = Color.Lerp(a.m_sunColorDay, b.m_sunColorDay, t);
        env.m_sunColorEvening = Color.Lerp(a.m_sunColorEvening, b.m_sunColorEvening, t);
        env.m_lightIntensityDay = Mathf.Lerp(a.m_lightIntensityDay, b.m_lightIntensityDay, t);
        env.m_lightIntensityNight = Mathf.Lerp(a.m_lightIntensityNight, b.m_lightIntensityNight, t);
        return env;
    }

    // Sets ambient light and the sun from the environment weighted by the times of day.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        // The fog colours and densities are never applied here. The game's EnvMan also sets the
        // render fog colour and density from them.
        Color ambient = env.m_ambColorNight * (nightInt + (morningInt + eveningInt) * 0.5f)
            + env.m_ambColorDay * (dayInt + (morningInt + eveningInt) * 0.5f);
        RenderSettings.ambientLight = ambient;
        Shader.SetGlobalColor(s_ambientColor, ambient);
        Color sun = env.m_sunColorNight * nightInt + env.m_sunColorMorning * morningInt
            + env.m_sunColorDay * dayInt + env.m_sunColorEvening * eveningInt;
        float intensity = env.m_lightIntensityDay * (dayInt + morningInt + eveningInt) + env.m_lightIntensityNight * nightInt;
        if (m_dirLight == null) return;
        m_dirLight.color = sun;
        m_dirLight.intensity = intensity;
        Shader.SetGlobalColor(s_sunColor, sun * intensity);
    }

    // Shows the particle systems of the environment and hides the previous ones.
    public void SetParticleSystems(EnvSetup env)
    {
        if (m_currentPSystems != null)
            foreach (GameObject system in m_currentPSystems)
                if (system != null) system.SetActive(false);
        m_currentPSystems = null;
        if (env == null || env.m_psystems == null || env.m_psystems.Length == 0) return;
        // m_psystemsOutsideOnly is never consulted, so the particles stay shown indoors. In the
        // game, that flag hides weather particles while the player is under cover.
        m_currentPSystems = new List<GameObject>();
        foreach (GameObject system in env.m_psystems)
        {
            if (system == null) continue;
            system.SetActive(true);
            m_currentPSystems.Add(system);
        }
    }

    // Weather particles fall around the player.
    public void FollowPlayer()
    {
        Player player = Player.m_localPlayer;
        if (player != null) transform.position = player.transform.position;
    }
}
