// Stand-in for UnityEngine.Random (Unity's global seeded random source); a xorshift128 generator, not Unity's code.
using System;

namespace UnityEngine
{
    public static class Random
    {
        [Serializable]
        public struct State : IEquatable<State>
        {
            internal uint s0, s1, s2, s3;

            public bool Equals(State other) => s0 == other.s0 && s1 == other.s1 && s2 == other.s2 && s3 == other.s3;
            public override bool Equals(object obj) => obj is State s && Equals(s);
            public override int GetHashCode() => (int)(s0 ^ s1 * 31 ^ s2 * 131 ^ s3 * 1031);
        }

        private static State s_State = Seeded(Environment.TickCount);

        public static State state
        {
            get => s_State;
            set => s_State = value;
        }

        /// <summary>
        /// InitState spreads the seed with SplitMix64, so a given seed yields a different sequence
        /// in this stub than in Unity, which seeds its generator another way; seeded results here
        /// will not match the engine's.
        /// </summary>
        public static void InitState(int seed) => s_State = Seeded(seed);

        // SplitMix64 spreads the seed over the four words (never all zero).
        private static State Seeded(int seed)
        {
            ulong x = (ulong)(uint)seed;
            uint Next()
            {
                x += 0x9E3779B97F4A7C15UL;
                ulong z = x;
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                return (uint)(z ^ (z >> 31));
            }
            var s = new State { s0 = Next(), s1 = Next(), s2 = Next(), s3 = Next() };
            if ((s.s0 | s.s1 | s.s2 | s.s3) == 0) s.s0 = 1;
            return s;
        }

        private static uint NextUInt()
        {
            uint t = s_State.s0 ^ (s_State.s0 << 11);
            s_State.s0 = s_State.s1;
            s_State.s1 = s_State.s2;
            s_State.s2 = s_State.s3;
            s_State.s3 = s_State.s3 ^ (s_State.s3 >> 19) ^ t ^ (t >> 8);
            return s_State.s3;
        }

        // In [0, 1], both ends included.
        public static float value => (NextUInt() & 0x7FFFFFu) / (float)0x7FFFFF;

        // Inclusive of both ends.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        // The upper bound is excluded (when min < max).
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (minInclusive < maxExclusive) return minInclusive + (int)(NextUInt() % (uint)(maxExclusive - minInclusive));
            return minInclusive - (int)(NextUInt() % (uint)(minInclusive - maxExclusive));
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    var p = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f) return p;
                }
            }
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f) return p;
                }
            }
        }
    }
}
