/*
 * Tests the underground environment switch and weather particle culling through a shared host
 * fixture that runs console commands, digs tunnels and advances frames. Each test changes static
 * Plugin settings, digs a tunnel at its own map position and steps frames so the environment blend
 * settles. It then checks EnvMan state and restores the settings in a finally block, so later
 * tests in the "Host" collection see the defaults.
 */
using System.Linq;
using Ralderix.Unity;
using UnityEngine;
using Xunit;

namespace Ralderix.Tests.Jobs
{
    /// <summary>Jobs 14 and 15 (issue 13): the underground environment and weather culling.</summary>
    [Collection("Host")]
    public sealed class UndergroundTests
    {
        /// <summary>
        /// The name EnvMan reports while the player is underground, whichever environment supplied
        /// the colours.
        /// </summary>
        private const string Lifted = "VoxelUnderground";
        private readonly HostFixture _host;

        public UndergroundTests(HostFixture host) => _host = host;

        [Fact]
        public void PlayerInTunnelSeesCavesAndSurfaceBringsWeatherBack()
        {
            // Saved so the finally block can restore the shared static, because a leaked value
            // would change the tunnels of later tests on the same host.
            float fade = Plugin.UndergroundLightFadeDistance;
            try
            {
                // A 12 m fade keeps the tunnel short: its end lies about 11 m of air from open sky.
                Plugin.UndergroundLightFadeDistance = 12f;
                _host.Run("env");
                _host.DigTunnel(-60f, -40f, 3);
                // 120 frames let the blend into the cave environment finish. The ambient check
                // then allows at most 0.01 summed over r, g and b.
                _host.Frames(120);

                EnvMan envMan = EnvMan.instance;
                Color ambient = StableAmbient("Caves");
                Assert.Equal(Lifted, envMan.m_currentEnv.m_name);
                Assert.Equal(ambient, envMan.m_currentEnv.m_ambColorDay);
                Color seen = RenderSettings.ambientLight;
                Assert.True(Mathf.Abs(seen.r - ambient.r) + Mathf.Abs(seen.g - ambient.g) + Mathf.Abs(seen.b - ambient.b) < 0.01f, seen.ToString());
                // Underground the directional light is switched off entirely, not just dimmed.
                Assert.Equal(0f, envMan.m_dirLight.intensity);

                // Leaving cross-fades four times faster: 1.5 s is enough only with the speed-up.
                _host.Run("goto", HostFixture.Surface(-60f, -70f));
                _host.Frames(40);
                // Back on the surface, the current environment must again be one of the weather
                // environments.
                Assert.Contains(envMan.m_currentEnv.m_name, envMan.m_weatherEnvironments);
                Assert.True(envMan.m_dirLight.intensity > 0f);
            }
            finally
            {
                Plugin.UndergroundLightFadeDistance = fade;
            }
        }

        [Fact]
        public void UnknownOrEmptyNameKeepsWeatherAndBiomeEntryWins()
        {
            float fade = Plugin.UndergroundLightFadeDistance;
            string global = Plugin.UndergroundEnvName;
            Heightmap.Biome biome = Heightmap.Biome.Meadows;
            // The per-biome entry is read first so the finally block can put it back.
            string perBiome = Plugin.UndergroundEnvByBiome[biome];
            try
            {
                Plugin.UndergroundLightFadeDistance = 12f;
                // An unknown global name must leave the weather in place and be logged once.
                // Assert.Single fails if the warning repeats every frame.
                Plugin.UndergroundEnvName = "NoSuchCave";
                Plugin.UndergroundEnvByBiome[biome] = "";
                _host.Run("env");
                Vector3 end = _host.DigTunnel(60f, -100f, 3);
                // Confirms the tunnel ends in Meadows, so the per-biome entry under test is the
                // one that applies.
                Assert.Equal(biome, Heightmap.FindBiome(end));
                _host.Frames(120);
                EnvMan envMan = EnvMan.instance;
                Assert.Contains(envMan.m_currentEnv.m_name, envMan.m_weatherEnvironments);
                Assert.Single(_host.Session.Log, line => line.Contains("'NoSuchCave' is not a known environment"));

                Plugin.UndergroundEnvName = "";
                // An empty global name is the second case, and the weather must still stay.
                _host.Frames(60);
                Assert.Contains(envMan.m_currentEnv.m_name, envMan.m_weatherEnvironments);

                // The biome's own entry is used even with the global name empty.
                Plugin.UndergroundEnvByBiome[biome] = "SunkenCrypt";
                _host.Frames(120);
                Assert.Equal(Lifted, envMan.m_currentEnv.m_name);
                // The ambient now comes from SunkenCrypt rather than Caves.
                Assert.Equal(StableAmbient("SunkenCrypt"), envMan.m_currentEnv.m_ambColorDay);
            }
            finally
            {
                Plugin.UndergroundLightFadeDistance = fade;
                Plugin.UndergroundEnvName = global;
                Plugin.UndergroundEnvByBiome[biome] = perBiome;
            }
        }

        [Fact]
        public void RainUnderRoofIsCulledAndOpenRainKept()
        {
            // The far side of the tunnel's first sphere lies under rock; the shaft above its centre is open.
            Vector3 roofed = _host.DigTunnel(-100f, 60f, 1) + Vector3.right * 2.5f;
            Vector3 open = HostFixture.Surface(-100f, 40f) + Vector3.up * 10f;
            ParticleSystem rain = EnvMan.instance.GetEnv("Rain").m_psystems[0].GetComponent<ParticleSystem>();
            bool enabled = Plugin.WeatherParticleCollisionEnabled;
            var snow = new GameObject("TestSnow");
            var env = new EnvSetup { m_name = "TestSnow", m_psystems = new[] { snow } };
            try
            {
                _host.Run("env Rain");
                _host.Frames(70);
                Assert.True(rain.gameObject.activeInHierarchy);
                // Stopping emission leaves only the two hand-placed drops. The count after one
                // frame then shows exactly which one was removed.
                rain.Stop();
                rain.SetParticles(new[] { Drop(roofed), Drop(open) }, 2);
                _host.Frames(1);
                var left = new ParticleSystem.Particle[4];
                // Within one frame the roofed drop is gone and the open one remains at index 0.
                Assert.Equal(1, rain.GetParticles(left));
                Assert.Equal(open, left[0].position);
                string report = _host.Run("voxel_weather");
                Assert.Contains("current env 'Rain'", report);
                Assert.Contains("player column (", report);
                // The report's culled counter must be at least 1 after the roofed drop was
                // removed.
                Assert.Matches(@"'Rain' emission=\w+ particles=1 .* culled=[1-9]", report);

                // Off: a newly initialized environment's system gets no culler and keeps its drops.
                Plugin.WeatherParticleCollisionEnabled = false;
                snow.AddComponent<ParticleSystem>();
                // The culler is attached during initialization, so the flag must already be false
                // before this call.
                EnvMan.instance.InitializeEnvironment(env);
                ParticleSystem flakes = env.m_psystems[0].GetComponent<ParticleSystem>();
                flakes.gameObject.SetActive(true);
                flakes.Stop();
                flakes.SetParticles(new[] { Drop(roofed) }, 1);
                _host.Frames(1);
                Assert.Null(flakes.GetComponent<VoxelPrecipitationCuller>());
                Assert.Equal(1, flakes.particleCount);
            }
            finally
            {
                Plugin.WeatherParticleCollisionEnabled = enabled;
                rain.Play();
                _host.Run("env");
                Object.Destroy(snow);
                // Destroys the entry as well when it is no longer the snow object, so no extra
                // object is left in the scene.
                if (env.m_psystems[0] != snow) Object.Destroy(env.m_psystems[0]);
            }
        }

        /// <summary>
        /// A 10 s lifetime keeps the drop alive across the frames stepped, so only culling can
        /// remove it.
        /// </summary>
        private static ParticleSystem.Particle Drop(Vector3 at) =>
            new ParticleSystem.Particle { position = at, remainingLifetime = 10f, startLifetime = 10f };

        // The underground ambient: the midpoint of the environment's night and day ambient,
        // lifted by UndergroundAmbientLift (the default -0.5 goes halfway to black).
        private static Color StableAmbient(string name)
        {
            EnvSetup env = EnvMan.instance.GetEnv(name);
            // The lift is negated into the lerp factor. With -0.5 the factor is 0.5, so a midpoint
            // channel of 0.4 becomes 0.2.
            return Color.Lerp(Color.Lerp(env.m_ambColorNight, env.m_ambColorDay, 0.5f), Color.black, -Plugin.UndergroundAmbientLift);
        }
    }
}
