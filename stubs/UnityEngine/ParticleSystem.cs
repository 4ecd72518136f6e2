// Stand-in for UnityEngine.ParticleSystem (Unity's particle emitter): it keeps particles with positions and, while emitting, adds some each frame
// at random points of a box around it, falling along world down; nothing is drawn. Not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2
    }

    public class ParticleSystem : Component
    {
        internal static readonly StandInLiveList<ParticleSystem> s_All = new StandInLiveList<ParticleSystem>();

        private List<Particle> m_Particles = new List<Particle>();
        private bool m_Playing = true;
        private float m_EmitDebt;

        private ParticleSystemSimulationSpace m_SimulationSpace = ParticleSystemSimulationSpace.World;
        private Transform m_CustomSpace;
        private int m_MaxParticles = 1000;
        private float m_StartLifetime = 5f;
        private float m_StartSpeed = 5f;
        private float m_GravityModifier;
        private bool m_EmissionEnabled = true;
        private float m_RateOverTime = 10f;
        private Vector3 m_ShapeScale = Vector3.one;

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_System;
            internal MainModule(ParticleSystem system) { m_System = system; }

            public ParticleSystemSimulationSpace simulationSpace
            {
                get => m_System.m_SimulationSpace;
                set => m_System.m_SimulationSpace = value;
            }

            public Transform customSimulationSpace
            {
                get => m_System.m_CustomSpace;
                set => m_System.m_CustomSpace = value;
            }

            public int maxParticles
            {
                get => m_System.m_MaxParticles;
                set => m_System.m_MaxParticles = value;
            }

            public float startLifetimeMultiplier
            {
                get => m_System.m_StartLifetime;
                set => m_System.m_StartLifetime = value;
            }

            public float startSpeedMultiplier
            {
                get => m_System.m_StartSpeed;
                set => m_System.m_StartSpeed = value;
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_System;
            internal EmissionModule(ParticleSystem system) { m_System = system; }

            public bool enabled
            {
                get => m_System.m_EmissionEnabled;
                set => m_System.m_EmissionEnabled = value;
            }

            public float rateOverTimeMultiplier
            {
                get => m_System.m_RateOverTime;
                set => m_System.m_RateOverTime = value;
            }
        }

        // A box emitter: particles start anywhere in the box of this size around the transform.
        public struct ShapeModule
        {
            private readonly ParticleSystem m_System;
            internal ShapeModule(ParticleSystem system) { m_System = system; }

            public Vector3 scale
            {
                get => m_System.m_ShapeScale;
                set => m_System.m_ShapeScale = value;
            }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        public int particleCount => m_Particles.Count;
        public bool isEmitting => m_Playing && m_EmissionEnabled;

        internal override void StandInOnAdded() => s_All.Add(this);
        internal override void StandInOnDestroyed() => s_All.MarkRemoved();

        public void Play() => m_Playing = true;
        public void Stop() => m_Playing = false;

        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, m_Particles.Count);
            for (int i = 0; i < n; i++) particles[i] = m_Particles[i];
            return n;
        }

        // The first size entries become the system's particles.
        public void SetParticles(Particle[] particles, int size)
        {
            m_Particles.Clear();
            int n = Math.Min(size, Math.Min(particles.Length, m_MaxParticles));
            for (int i = 0; i < n; i++) m_Particles.Add(particles[i]);
        }

        public void Emit(int count)
        {
            for (int i = 0; i < count && m_Particles.Count < m_MaxParticles; i++) m_Particles.Add(NewParticle());
        }

        private Particle NewParticle()
        {
            Transform t = transform;
            Vector3 offset = Vector3.Scale(m_ShapeScale, new Vector3(Random.Range(-0.5f, 0.5f), Random.Range(-0.5f, 0.5f), Random.Range(-0.5f, 0.5f)));
            Vector3 position = t.position + t.rotation * offset;
            Vector3 velocity = Vector3.down * m_StartSpeed;
            if (m_SimulationSpace == ParticleSystemSimulationSpace.Local)
            {
                position = t.InverseTransformPoint(position);
                velocity = t.InverseTransformDirection(velocity);
            }
            else if (m_SimulationSpace == ParticleSystemSimulationSpace.Custom && m_CustomSpace != null)
            {
                position = m_CustomSpace.InverseTransformPoint(position);
                velocity = m_CustomSpace.InverseTransformDirection(velocity);
            }
            return new Particle { position = position, velocity = velocity, remainingLifetime = m_StartLifetime, startLifetime = m_StartLifetime };
        }

        internal void StandInSimulate(float dt)
        {
            if (dt <= 0f) return;
            Vector3 gravity = Physics.gravity * m_GravityModifier * dt;
            for (int i = m_Particles.Count - 1; i >= 0; i--)
            {
                Particle p = m_Particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f)
                {
                    m_Particles.RemoveAt(i);
                    continue;
                }
                p.velocity += gravity;
                p.position += p.velocity * dt;
                m_Particles[i] = p;
            }
            if (!isEmitting) return;
            m_EmitDebt += m_RateOverTime * dt;
            int count = (int)m_EmitDebt;
            m_EmitDebt -= count;
            Emit(count);
        }

        internal static void StandInSimulateAll(float dt)
        {
            foreach (ParticleSystem ps in s_All.Snapshot())
            {
                if (!ps.m_Destroyed && ps.gameObject.activeInHierarchy) ps.StandInSimulate(dt);
            }
        }
    }
}
