/*
 * Removes weather particles that VoxelZone reports as under a voxel roof. Each LateUpdate, every
 * enabled instance copies its ParticleSystem's live particles into a reused buffer, converts each
 * position to world space, asks VoxelZone and SkyOcclusionPolicy whether to suppress it, and
 * writes back only the survivors. A static list of enabled instances lets the static Report list
 * every culler's counters.
 */
using System.Collections.Generic;
using UnityEngine;
using Ralderix.Core;

namespace Ralderix.Unity {
    [DisallowMultipleComponent]
    internal sealed class VoxelPrecipitationCuller : MonoBehaviour {
        /// <summary>
        /// Holds only enabled cullers, because OnEnable adds and OnDisable removes, so Report
        /// enumerates exactly those currently running.
        /// </summary>
        private static readonly List<VoxelPrecipitationCuller> s_active =
            new List<VoxelPrecipitationCuller>();

        private ParticleSystem _particleSystem;
        /// <summary>
        /// Reused particle buffer that starts empty; EnsureCapacity grows it but never shrinks it,
        /// so steady-state frames allocate nothing.
        /// </summary>
        private ParticleSystem.Particle[] _particles = new ParticleSystem.Particle[0];
        /// <summary>
        /// Lifetime counters for Report: particles examined, particles VoxelZone answered for, and
        /// particles removed; they are never reset.
        /// </summary>
        private long _checked;
        private long _answered;
        private long _culled;
        private bool _loggedFirstCull;

        private void Awake() {
            _particleSystem = GetComponent<ParticleSystem>();
        }

        private void OnEnable() {
            s_active.Add(this);
        }

        private void OnDisable() {
            s_active.Remove(this);
        }

        private void LateUpdate() {
            int particleCount = _particleSystem != null ? _particleSystem.particleCount : 0;
            if (particleCount == 0) {
                return;
            }

            EnsureCapacity(particleCount);
            // GetParticles fills the buffer from index zero and returns how many it copied, which
            // bounds the loop below.
            int aliveCount = _particleSystem.GetParticles(_particles);

            ParticleSystem.MainModule main = _particleSystem.main;
            int keptCount = 0;
            // Compacts survivors in place: keptCount never exceeds i, so writing slot keptCount
            // only overwrites a particle already examined.
            for (int i = 0; i < aliveCount; i++) {
                bool blocked;
                bool answered = VoxelZone.TryGetPrecipitationBlocked(
                    ToWorldPosition(_particles[i].position, main.simulationSpace, main.customSimulationSpace),
                    out blocked);
                _checked++;
                if (answered) {
                    _answered++;
                }

                // SkyOcclusionPolicy makes the cull decision and also receives whether VoxelZone
                // answered at all.
                if (SkyOcclusionPolicy.ShouldSuppressWeatherParticle(answered, blocked)) {
                    _culled++;
                } else {
                    _particles[keptCount++] = _particles[i];
                }
            }

            // SetParticles runs only when something was removed; it replaces the system's
            // particles with the first keptCount buffer entries.
            if (keptCount != aliveCount) {
                _particleSystem.SetParticles(_particles, keptCount);
                if (!_loggedFirstCull) {
                    _loggedFirstCull = true;
                    Plugin.Log.LogInfo(
                        $"weather culler engaged on '{name}' ({aliveCount - keptCount} particle(s) " +
                        "under voxel roofs this frame)");
                }
            }
        }

        internal static string Report() {
            System.Text.StringBuilder report = new System.Text.StringBuilder();
            report.AppendLine($"weather culling configured: {Plugin.WeatherParticleCollisionEnabled}");

            EnvMan envMan = EnvMan.instance;
            EnvSetup env = envMan != null ? envMan.m_currentEnv : null;
            if (env != null) {
                int psystems = env.m_psystems != null ? env.m_psystems.Length : 0;
                report.AppendLine(
                    $"current env '{env.m_name}' outsideOnly={env.m_psystemsOutsideOnly} " +
                    $"psystem roots={psystems} " +
                    $"emissionActive={(envMan.m_currentPSystems != null ? "yes" : "no")}");
            } else {
                report.AppendLine("current env: <none>");
            }

            Player player = Player.m_localPlayer;
            if (player != null) {
                Vector3 position = player.GetCenterPoint();
                bool blocked;
                bool answered = VoxelZone.TryGetPrecipitationBlocked(position, out blocked);
                report.AppendLine(
                    $"player column ({position.x:F1}, {position.y:F1}, {position.z:F1}): " +
                    $"answered={answered} blocked={blocked}");
            }

            report.AppendLine($"cullers attached: {s_active.Count}");
            foreach (VoxelPrecipitationCuller culler in s_active) {
                // Skips entries whose Unity object or ParticleSystem compares as null, so one
                // broken culler does not stop the report.
                if (culler == null || culler._particleSystem == null) {
                    continue;
                }

                ParticleSystem particleSystem = culler._particleSystem;
                report.AppendLine(
                    $"  '{culler.name}' emission={(particleSystem.emission.enabled ? "on" : "off")} " +
                    $"particles={particleSystem.particleCount} space={particleSystem.main.simulationSpace} " +
                    $"checked={culler._checked} answered={culler._answered} " +
                    $"culled={culler._culled}");
            }

            return report.ToString().TrimEnd();
        }

        private void EnsureCapacity(int particleCount) {
            if (_particles.Length >= particleCount) {
                return;
            }

            // Rounds up to a power of two so rising particle counts reallocate rarely; for
            // example, 300 particles get a 512-slot buffer.
            _particles = new ParticleSystem.Particle[Mathf.NextPowerOfTwo(particleCount)];
        }

        private Vector3 ToWorldPosition(
                Vector3 position,
                ParticleSystemSimulationSpace simulationSpace,
                Transform customSimulationSpace) {
            // Local uses this object's transform; Custom uses the configured transform, falling
            // back to this one when none is set; World positions pass through unchanged.
            switch (simulationSpace) {
                case ParticleSystemSimulationSpace.Local:
                    return transform.TransformPoint(position);
                case ParticleSystemSimulationSpace.Custom:
                    return customSimulationSpace != null
                        ? customSimulationSpace.TransformPoint(position)
                        : transform.TransformPoint(position);
                default:
                    return position;
            }
        }
    }
}
