// Stand-in for the game's world content: the player, a creature, a tombstone, a rock, a felled log, a pickable stone, a fish, an effect, a tar pit, a levelled location and the environments; not the game's data.
using UnityEngine;

public static partial class VanillaContent
{
    public static void CreateWorldProps()
    {
        GameObject player = NewPrefab("Player", LayerMask.NameToLayer("character"));
        player.AddComponent<ZNetView>();
        player.AddComponent<Rigidbody>();
        player.AddComponent<ZSyncTransform>();
        player.AddComponent<ZSyncAnimation>();
        player.AddComponent<Player>().m_name = "$player";

        // The game's Greyling is a modelled creature driven by Humanoid and MonsterAI; this one is
        // a cube with the plain Character and BaseAI.
        GameObject greyling = NewPrefab("Greyling", LayerMask.NameToLayer("character"), true);
        greyling.AddComponent<ZNetView>().m_persistent = true;
        greyling.AddComponent<Rigidbody>().isKinematic = true;
        greyling.AddComponent<ZSyncTransform>();
        greyling.AddComponent<ZSyncAnimation>();
        greyling.AddComponent<Character>().m_name = "$enemy_greyling";
        greyling.AddComponent<BaseAI>();

        GameObject tombstone = NewPrefab("Player_tombstone", LayerMask.NameToLayer("piece"), true);
        tombstone.AddComponent<ZNetView>().m_persistent = true;
        tombstone.AddComponent<Rigidbody>();
        tombstone.AddComponent<TombStone>();

        // A coast rock: a placeholder cube with the static rock material.
        GameObject rock = NewPrefab("rock4_coast", LayerMask.NameToLayer("static_solid"), true);
        rock.transform.localScale = Vector3.one * 3f;
        rock.AddComponent<ZNetView>().m_persistent = true;
        rock.GetComponent<MeshRenderer>().sharedMaterial = NewMaterial("rock4_coast", "Custom/StaticRock");
        rock.AddComponent<StaticPhysics>().m_fall = false;

        // A felled log: a physics body that hurts what it hits.
        GameObject log = NewPrefab("Beech_log", LayerMask.NameToLayer("Default"), true);
        log.transform.localScale = new Vector3(0.5f, 0.5f, 4f);
        log.AddComponent<ZNetView>().m_persistent = true;
        log.AddComponent<Rigidbody>();
        ImpactEffect impact = log.AddComponent<ImpactEffect>();
        impact.m_damages.m_blunt = 20f;
        impact.m_damages.m_chop = 40f;
        impact.m_minVelocity = 3f;
        impact.m_maxVelocity = 10f;
        impact.m_toolTier = 1;
        impact.m_triggerMask = LayerMask.GetMask("Default", "character", "piece", "static_solid");

        GameObject pickable = NewPrefab("Pickable_Stone", LayerMask.NameToLayer("item"), true);
        pickable.transform.localScale = Vector3.one * 0.4f;
        pickable.AddComponent<ZNetView>().m_persistent = true;
        StaticPhysics statics = pickable.AddComponent<StaticPhysics>();
        statics.m_checkSolids = true;
        statics.m_fallCheckRadius = 0.2f;

        GameObject fish = NewPrefab("Fish1", LayerMask.NameToLayer("character"), true);
        fish.transform.localScale = Vector3.one * 0.3f;
        fish.AddComponent<ZNetView>().m_persistent = true;
        fish.AddComponent<Fish>();

        GameObject dust = NewPrefab("vfx_RockDestroyed");
        dust.AddComponent<ParticleSystem>().Emit(30);
        dust.AddComponent<TimedDestruction>().m_timeout = 3f;

        // A tar pool: 16 m square, 2 m of tar, its top at the prefab's position.
        GameObject tar = NewPrefab("TarLiquid");
        tar.AddComponent<ZNetView>().m_persistent = true;
        LiquidVolume liquid = tar.AddComponent<LiquidVolume>();
        liquid.m_liquidType = LiquidType.Tar;
        liquid.m_width = 16;
        liquid.m_scale = 1f;
        liquid.m_maxDepth = 2f;
        liquid.m_initialDepth = 2f;
    }

    // A small ruin that levels the ground around it, placed a few times near the world centre.
    public static void CreateLocations()
    {
        GameObject ruin = NewPrefab("LevelledRuin");
        ruin.AddComponent<Location>().m_exteriorRadius = 10f;
        TerrainModifier modifier = ruin.AddComponent<TerrainModifier>();
        modifier.m_level = true;
        modifier.m_levelRadius = 6f;
        modifier.m_levelOffset = 0f;
        modifier.m_square = false;
        modifier.m_smooth = true;
        modifier.m_smoothRadius = 9f;
        modifier.m_smoothPower = 3f;
        modifier.m_paintCleared = true;
        modifier.m_paintRadius = 6f;
        GameObject pillar = GameObject.CreatePrimitive(PrimitiveType.Cube);
        pillar.name = "pillar";
        pillar.layer = LayerMask.NameToLayer("static_solid");
        pillar.transform.SetParent(ruin.transform, false);
        pillar.transform.localPosition = new Vector3(3f, 1f, 0f);
        pillar.transform.localScale = new Vector3(1f, 2f, 1f);
        Locations.Add(new ZoneSystem.ZoneLocation
        {
            m_name = "LevelledRuin",
            m_prefabName = "LevelledRuin",
            m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(SoftReferenceableAssets.AssetRegistry.Register(ruin)),
            m_quantity = 3,
            m_minDistance = 0f,
            m_maxDistance = 150f,
            m_exteriorRadius = 10f,
        });
    }

    public static void CreateEnvironments()
    {
        // Only seven environments and two rain systems are built here, where the game defines many
        // more environments and its own weather effects.
        GameObject rain = RainSystem("Rain", 300f);
        GameObject storm = RainSystem("ThunderStormRain", 800f);
        Environments.Add(Env("Clear", new Color(0.55f, 0.55f, 0.6f), new Color(0.2f, 0.22f, 0.3f), 1.2f, 0.3f, 0.004f));
        Environments.Add(Env("Rain", new Color(0.4f, 0.42f, 0.45f), new Color(0.15f, 0.16f, 0.2f), 0.6f, 0.2f, 0.01f, rain));
        Environments.Add(Env("Misty", new Color(0.5f, 0.5f, 0.52f), new Color(0.2f, 0.2f, 0.25f), 0.7f, 0.2f, 0.03f));
        Environments.Add(Env("ThunderStorm", new Color(0.3f, 0.3f, 0.35f), new Color(0.1f, 0.1f, 0.15f), 0.4f, 0.15f, 0.015f, storm));
        Environments.Add(Env("Caves", new Color(0.18f, 0.17f, 0.16f), new Color(0.12f, 0.11f, 0.1f), 0f, 0f, 0.02f));
        Environments.Add(Env("SunkenCrypt", new Color(0.14f, 0.18f, 0.14f), new Color(0.1f, 0.13f, 0.1f), 0f, 0f, 0.03f));
        Environments.Add(Env("InfectedMine", new Color(0.2f, 0.12f, 0.18f), new Color(0.14f, 0.08f, 0.12f), 0f, 0f, 0.025f));
        Environments[0].m_default = true;
        WeatherEnvironments.AddRange(new[] { "Clear", "Rain", "Misty", "ThunderStorm" });
    }

    public static EnvSetup Env(string name, Color ambientDay, Color ambientNight, float lightDay, float lightNight, float fog, params GameObject[] psystems)
    {
        var env = new EnvSetup
        {
            m_name = name,
            m_ambColorDay = ambientDay,
            m_ambColorNight = ambientNight,
            m_lightIntensityDay = lightDay,
            m_lightIntensityNight = lightNight,
            m_fogDensityMorning = fog,
            m_fogDensityDay = fog,
            m_fogDensityEvening = fog,
            m_fogDensityNight = fog * 1.5f,
            m_psystems = psystems,
            m_psystemsOutsideOnly = psystems.Length > 0,
        };
        env.m_fogColorDay = ambientDay;
        env.m_fogColorNight = ambientNight;
        env.m_fogColorSunDay = ambientDay * 1.2f;
        env.m_fogColorSunNight = ambientNight * 1.2f;
        return env;
    }

    // Drops falling from a 40 m square 20 m above the player (EnvMan follows the player).
    public static GameObject RainSystem(string name, float rate)
    {
        var rain = new GameObject(name);
        rain.transform.SetParent(Container.transform, false);
        rain.transform.localPosition = new Vector3(0f, 20f, 0f);
        rain.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        ParticleSystem particles = rain.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = particles.main;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startSpeedMultiplier = 10f;
        main.startLifetimeMultiplier = 3f;
        main.maxParticles = 3000;
        ParticleSystem.EmissionModule emission = particles.emission;
        emission.rateOverTimeMultiplier = rate;
        ParticleSystem.ShapeModule shape = particles.shape;
        shape.scale = new Vector3(40f, 40f, 1f);
        return rain;
    }
}
