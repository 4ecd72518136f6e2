using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using Ralderix.Core;

namespace Ralderix.Unity {
    /// <summary>
    /// Chooses the underground environment and blends the lighting from how far the player's head
    /// is from open sky. Hysteresis and debounce stop the environment from flickering near the
    /// entrance of a cave.
    /// </summary>
    internal static class UndergroundEnv {
        private const float EnterDebounceSeconds = 1f;
        private const float ExitDebounceSeconds = 0.15f;
        private const float HeadHeight = 1.5f;
        private const float PathSampleIntervalSeconds = 0.25f;
        private const float SurfaceLightDistance = 2f;
        private const float MaximumFadeDistance = 30f;
        private const float EnterEnvironmentDepth = 0.35f;
        private const float ExitEnvironmentDepth = 0.15f;
        private const float LightBlendPerSecond = 1.5f;
        private const float ExitEnvironmentTransitionSpeed = 4f;
        private const string LiftedEnvName = "VoxelUnderground";
        private static readonly Color LiftTarget = new Color(0.5f, 0.5f, 0.5f);
        private static bool s_current;
        private static bool s_candidate;
        private static float s_candidateSince;
        private static Player s_lastPlayer;
        private static bool s_configValidated;
        private static readonly Dictionary<string, bool> s_envValidByName = new Dictionary<string, bool>();
        private static EnvMan s_liftedRegisteredFor;
        private static string s_resolvedBaseName;
        private static float s_targetLightDepth;
        private static float s_lightDepth;
        private static float s_nextPathSample;
        private static bool s_higherPriorityOverride;

        // True when envName is any underground env this mod uses — the base, a
        // per-biome outlier, or the internal lifted variant.
        internal static bool IsUndergroundEnvName(string envName) {
            // Empty config entries are skipped, so an unset name never matches.
            if (envName == LiftedEnvName
                || (!string.IsNullOrEmpty(Plugin.UndergroundEnvName) && envName == Plugin.UndergroundEnvName)) {
                return true;
            }

            if (Plugin.UndergroundEnvByBiome != null) {
                foreach (KeyValuePair<Heightmap.Biome, string> entry in Plugin.UndergroundEnvByBiome) {
                    if (!string.IsNullOrEmpty(entry.Value) && entry.Value == envName) {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the env name to force, or null for no override. A null is returned whenever
        /// there is no player, no configured env, or the env is not known.
        /// </summary>
        internal static string GetOverrideEnvironment() {
            Player player = Player.m_localPlayer;
            if (player == null) {
                ResetState();
                return null;
            }

            // A new player object resets the hysteresis and the blend, so state from the previous
            // player is not carried over.
            if (player != s_lastPlayer) {
                s_lastPlayer = player;
                ResetState();
            }

            // The underground env follows the CURRENT biome (per-biome override,
            // falling back to the global env when a biome has no override), not a
            // single global env — so each biome can have its own underground look.
            string envName = ResolveEnvNameForCurrentBiome(player);
            if (string.IsNullOrEmpty(envName)) {
                ResetState();
                return null;
            }

            SamplePathDepth(player);

            // Hysteresis: the player enters at depth 0.35 or more but only leaves below 0.15. A
            // depth of 0.25 therefore keeps whatever state is current.
            bool wantsUnderground = s_current ? s_targetLightDepth >= ExitEnvironmentDepth : s_targetLightDepth >= EnterEnvironmentDepth;
            if (wantsUnderground != s_candidate) {
                s_candidate = wantsUnderground;
                s_candidateSince = Time.time;
            }

            // The candidate state must hold for 1 s before the player goes underground, but only
            // 0.15 s before returning to the surface.
            float debounce = s_candidate ? EnterDebounceSeconds : ExitDebounceSeconds;
            // s_candidateSince restarts each time the candidate flips, so only a steady candidate
            // is committed.
            if (s_candidate != s_current && Time.time - s_candidateSince >= debounce) {
                s_current = s_candidate;
            }

            // ValidateEnv is checked first, and it is false when EnvMan.instance is null. So
            // ResolveEnvName only ever runs with a live EnvMan.
            return s_current && ValidateEnv(envName) ? ResolveEnvName(envName) : null;
        }

        // The underground env name for the player's current biome. Uses the
        // per-biome override when one is mapped for the current biome, otherwise
        // the global env. Falls back to the global env if the per-biome one is
        // unknown (and warns once via ValidateEnv).
        private static string ResolveEnvNameForCurrentBiome(Player player) {
            if (Plugin.UndergroundEnvByBiome != null) {
                Heightmap.Biome biome = Heightmap.FindBiome(player.transform.position);
                // Before EnvMan exists, a mapped per-biome name is accepted without validation.
                if (Plugin.UndergroundEnvByBiome.TryGetValue(biome, out string perBiome)
                    && !string.IsNullOrEmpty(perBiome)
                    && (EnvMan.instance == null || ValidateEnv(perBiome))) {
                    return perBiome;
                }
            }
            return Plugin.UndergroundEnvName;
        }

        internal static void ApplyLighting(EnvMan envMan) {
            if (s_higherPriorityOverride) {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null) {
                ResetState();
                return;
            }

            if (player != s_lastPlayer) {
                s_lastPlayer = player;
                ResetState();
            }

            // Lift applies whenever the player is in ANY underground biome env,
            // including the biome fallback (e.g. walking a tunnel from one
            // underground biome into another). Restricting this to the player's
            // CURRENT biome would stop the lift the instant the player crossed a
            // biome boundary — leaving the tunnel dark.
            string underground = ResolveEnvNameForCurrentBiome(player);
            if (string.IsNullOrEmpty(underground)) {
                return;
            }

            SamplePathDepth(player);
            // Each call moves the depth by fixedDeltaTime × 1.5. At a fixedDeltaTime of 0.02 that
            // is 0.03 per call, so going from 0 to 1 takes 34 calls.
            s_lightDepth = Mathf.MoveTowards(
                s_lightDepth,
                s_targetLightDepth,
                Time.fixedDeltaTime * LightBlendPerSecond);
            // At depth 0, or with no usable ambient, the lighting is left exactly as EnvMan set
            // it.
            if (s_lightDepth <= 0f || !TryGetStableAmbient(underground, out Color ambient)) {
                return;
            }

            // The ambient light is lerped by depth. At depth 0.5 it moves halfway to the stable
            // ambient, and at depth 1 it becomes the stable ambient.
            RenderSettings.ambientLight = Color.Lerp(RenderSettings.ambientLight, ambient, s_lightDepth);
            // The lerped ambient is pushed to the shader global so that shaders see the change.
            Shader.SetGlobalColor(EnvMan.s_ambientColor, RenderSettings.ambientLight);

            if (envMan != null && envMan.m_dirLight != null) {
                // The intensity is scaled, not set. Depth 0.25 keeps 75% of it, and depth 1
                // removes the sun entirely.
                envMan.m_dirLight.intensity *= 1f - s_lightDepth;
                Shader.SetGlobalColor(EnvMan.s_sunColor, envMan.m_dirLight.color * envMan.m_dirLight.intensity);
            }
        }

        /// <summary>
        /// While this is active, ApplyLighting does nothing. Zeroing both depths means the blend
        /// restarts from zero afterwards instead of jumping.
        /// </summary>
        internal static void SetHigherPriorityOverride(bool active) {
            s_higherPriorityOverride = active;
            if (active) {
                s_targetLightDepth = 0f;
                s_lightDepth = 0f;
            }
        }

        // Speeds up the transition away from the lifted environment so the
        // underground look clears quickly once the player has left it.
        internal static float AdjustEnvironmentTransitionDelta(EnvMan envMan, float deltaTime) {
            // The speed-up applies only when leaving the lifted env for a different one. Entering
            // it, or staying in it, keeps the normal speed.
            if (envMan != null && envMan.m_prevEnv != null && envMan.m_prevEnv.m_name == LiftedEnvName
                && envMan.m_nextEnv != null && envMan.m_nextEnv.m_name != LiftedEnvName) {
                return deltaTime * ExitEnvironmentTransitionSpeed;
            }

            return deltaTime;
        }

        private static void SamplePathDepth(Player player) {
            // The sky path is sampled at most once every 0.25 s. Between samples, the previous
            // target depth is kept.
            if (Time.time < s_nextPathSample) {
                return;
            }

            s_nextPathSample = Time.time + PathSampleIntervalSeconds;
            // The lower bound sits just above SurfaceLightDistance, so the InverseLerp range below
            // never has zero width.
            float distanceLimit = Mathf.Clamp(Plugin.UndergroundLightFadeDistance, SurfaceLightDistance + 0.01f, MaximumFadeDistance);
            // The path is probed from head height, 1.5 above the player's position. When no
            // distance is returned, the player counts as being at the surface.
            if (!VoxelZone.TryGetSkyPathDistance(player.transform.position + Vector3.up * HeadHeight, distanceLimit, out float distance)) {
                s_targetLightDepth = 0f;
                return;
            }

            // Example with a limit of 12: a distance of 2 or less gives 0, 7 gives 0.5, and 12 or
            // more gives 1.
            float depth = Mathf.InverseLerp(SurfaceLightDistance, distanceLimit, distance);
            // Smoothstep. A raw depth of 0.25 becomes 0.15625 and 0.5 stays 0.5, which eases the
            // blend at both ends.
            s_targetLightDepth = depth * depth * (3f - 2f * depth);
        }

        // Returns the name of the lifted variant of the given base env, building
        // and registering it first when the base env or the EnvMan changed. The
        // variant is a clone of the base env whose ambient, fog, fog-sun and sun
        // colors and fog density are the same across all four day segments, and
        // whose direct light intensity is zero. Returns the base name unchanged
        // when the base env can't be found.
        private static string ResolveEnvName(string baseName) {
            EnvMan envMan = EnvMan.instance;
            // The variant is rebuilt only when EnvMan is a different instance or the base name
            // changed.
            if (!ReferenceEquals(s_liftedRegisteredFor, envMan) || s_resolvedBaseName != baseName) {
                // This is true only when switching the base env within the same EnvMan, which is
                // the case where an old lifted variant is already active.
                bool hadPreviousRegistration = ReferenceEquals(s_liftedRegisteredFor, envMan)
                    && !string.IsNullOrEmpty(s_resolvedBaseName);
                EnvSetup sourceEnv = envMan.GetEnv(baseName);
                if (sourceEnv == null) {
                    // Can't build the lifted variant without a base — fall
                    // through to the base env itself.
                    return baseName;
                }
                // The base env is cloned so that it stays untouched.
                EnvSetup liftedEnv = sourceEnv.Clone();
                liftedEnv.m_name = LiftedEnvName;

                // Constant ambient: day and night both use the same
                // time-of-day-neutral ambient.
                TryGetStableAmbient(baseName, out Color ambient);
                liftedEnv.m_ambColorDay = ambient;
                liftedEnv.m_ambColorNight = ambient;

                // Constant fog color: the average of the four day segments.
                Color fogNeutralDay =
                    (
                        sourceEnv.m_fogColorNight  +
                        sourceEnv.m_fogColorMorning +
                        sourceEnv.m_fogColorDay    +
                        sourceEnv.m_fogColorEvening
                    ) * 0.25f;
                liftedEnv.m_fogColorNight   = fogNeutralDay;
                liftedEnv.m_fogColorMorning = fogNeutralDay;
                liftedEnv.m_fogColorDay     = fogNeutralDay;
                liftedEnv.m_fogColorEvening = fogNeutralDay;

                // Constant fog "horizon" color. Same logic.
                Color fogSunNeutralDay =
                    (
                        sourceEnv.m_fogColorSunNight   +
                        sourceEnv.m_fogColorSunMorning +
                        sourceEnv.m_fogColorSunDay     +
                        sourceEnv.m_fogColorSunEvening
                    ) * 0.25f;
                liftedEnv.m_fogColorSunNight   = fogSunNeutralDay;
                liftedEnv.m_fogColorSunMorning = fogSunNeutralDay;
                liftedEnv.m_fogColorSunDay     = fogSunNeutralDay;
                liftedEnv.m_fogColorSunEvening = fogSunNeutralDay;

                // Time-of-day-neutral fog density: four identical slots keep
                // density constant across all segments while preserving the
                // biome's average fog.
                float fogDensityDay =
                    (
                        sourceEnv.m_fogDensityNight  +
                        sourceEnv.m_fogDensityMorning +
                        sourceEnv.m_fogDensityDay    +
                        sourceEnv.m_fogDensityEvening
                    ) * 0.25f;
                liftedEnv.m_fogDensityNight   = fogDensityDay;
                liftedEnv.m_fogDensityMorning = fogDensityDay;
                liftedEnv.m_fogDensityDay     = fogDensityDay;
                liftedEnv.m_fogDensityEvening = fogDensityDay;

                // Collapse the sun color to the average of the four day segments.
                Color sunNeutral = Average(
                    sourceEnv.m_sunColorNight,
                    sourceEnv.m_sunColorMorning,
                    sourceEnv.m_sunColorDay,
                    sourceEnv.m_sunColorEvening);
                liftedEnv.m_sunColorNight   = sunNeutral;
                liftedEnv.m_sunColorMorning = sunNeutral;
                liftedEnv.m_sunColorDay     = sunNeutral;
                liftedEnv.m_sunColorEvening = sunNeutral;

                // No outdoor direct light underground.
                liftedEnv.m_lightIntensityDay   = 0f;
                liftedEnv.m_lightIntensityNight = 0f;

                // Re-register the lifted env, replacing any earlier entry
                // of the same name.
                envMan.m_environments.RemoveAll(
                    e => e.m_name == LiftedEnvName);
                envMan.m_environments.Add(liftedEnv);
                // These two fields record what the variant was built for. They are the rebuild
                // test used above.
                s_liftedRegisteredFor = envMan;
                s_resolvedBaseName = baseName;

                // If the lifted variant replaces one built from another base
                // env, queue the replacement so it is applied right away.
                if (hadPreviousRegistration) {
                    envMan.QueueEnvironment(liftedEnv);
                }

                float lift = Mathf.Clamp(Plugin.UndergroundAmbientLift, -1f, 1f);
                Plugin.Log.LogInfo(
                    $"registered underground env '{LiftedEnvName}' " +
                    $"(= '{baseName}' with TOD-neutral ambient, lift {lift:F2})");
            }

            return LiftedEnvName;
        }

        private static bool TryGetStableAmbient(string baseName, out Color ambient) {
            ambient = default;
            if (string.IsNullOrEmpty(baseName) || !ValidateEnv(baseName)) {
                return false;
            }
            EnvSetup env = EnvMan.instance.GetEnv(baseName);
            if (env == null) {
                return false;
            }
            // The midpoint of the night and day ambient, so the result does not depend on the time
            // of day.
            Color neutralAmbient = Color.Lerp(env.m_ambColorNight, env.m_ambColorDay, 0.5f);
            float lift = Mathf.Clamp(Plugin.UndergroundAmbientLift, -1f, 1f);
            // The lift is clamped to [-1, 1]. A lift of 0.5 moves halfway toward mid grey, and
            // -0.5 moves halfway toward black.
            ambient = lift >= 0f
                ? Color.Lerp(neutralAmbient, LiftTarget, lift)
                : Color.Lerp(neutralAmbient, Color.black, -lift);
            return true;
        }

        private static Color Average(Color first, Color second, Color third, Color fourth) {
            return (first + second + third + fourth) * 0.25f;
        }

        private static void ResetState() {
            s_current = false;
            s_candidate = false;
            s_candidateSince = Time.time;
            s_targetLightDepth = 0f;
            s_lightDepth = 0f;
            // The next SamplePathDepth call samples immediately instead of waiting out the
            // interval.
            s_nextPathSample = Time.time;
            // The lifted registration is kept: ResolveEnvName rebuilds it only
            // when the base env or the EnvMan changes.
        }

        // One-time check, run once EnvMan exists. An env name that isn't a real
        // environment is skipped — almost always a typo in the config, so surface
        // it once as a warning instead of leaving the override dead with no hint.
        internal static void TryValidateConfiguredEnvironment() {
            if (s_configValidated || EnvMan.instance == null) {
                return;
            }
            // The flag is set before the checks, so the warnings are produced on one pass only.
            s_configValidated = true;

            if (!string.IsNullOrEmpty(Plugin.UndergroundEnvName)) {
                ValidateEnv(Plugin.UndergroundEnvName);
            }
            if (Plugin.UndergroundEnvByBiome != null) {
                foreach (KeyValuePair<Heightmap.Biome, string> entry in Plugin.UndergroundEnvByBiome) {
                    if (!string.IsNullOrEmpty(entry.Value)) {
                        ValidateEnv(entry.Value);
                    }
                }
            }
        }

        // Returns whether the named env exists, warning (once per distinct name)
        // when it doesn't.
        private static bool ValidateEnv(string envName) {
            if (EnvMan.instance == null) {
                return false;
            }
            // Both known and unknown results are cached and never cleared here. So each bad name
            // warns once, and stays unknown for the rest of the session.
            if (s_envValidByName.TryGetValue(envName, out bool known)) {
                return known;
            }
            known = EnvMan.instance.GetEnv(envName) != null;
            s_envValidByName[envName] = known;
            if (!known) {
                Plugin.Log.LogWarning(
                    $"UndergroundEnvironment '{envName}' is not a known environment — " +
                    "this override is skipped (falls back to the global setting where applicable). Fix the configured name.");
            }
            return known;
        }
    }
}
