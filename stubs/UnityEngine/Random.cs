// Stand-in for Unity's Random (UnityEngine): a seeded xorshift128 generator of its own.
using System;

namespace UnityEngine
{
    public static class Random
    {
        [Serializable]
        public struct State
        {
            [SerializeField] internal uint s0;
            [SerializeField] internal uint s1;
            [SerializeField] internal uint s2;
            [SerializeField] internal uint s3;
        }

        private static State _state = Seeded(Environment.TickCount);

        private static State Seeded(int seed)
        {
            var s = new State();
            s.s0 = (uint)seed;
            s.s1 = s.s0 * 1812433253u + 1u;
            s.s2 = s.s1 * 1812433253u + 1u;
            s.s3 = s.s2 * 1812433253u + 1u;
            if ((s.s0 | s.s1 | s.s2 | s.s3) == 0)
            {
                s.s3 = 1u;
            }
            return s;
        }

        public static State state
        {
            get => _state;
            set => _state = value;
        }

        public static void InitState(int seed) => _state = Seeded(seed);

        private static uint NextUInt()
        {
            uint t = _state.s0 ^ (_state.s0 << 11);
            _state.s0 = _state.s1;
            _state.s1 = _state.s2;
            _state.s2 = _state.s3;
            _state.s3 = _state.s3 ^ (_state.s3 >> 19) ^ t ^ (t >> 8);
            return _state.s3;
        }

        public static float value => (NextUInt() & 0x7FFFFFu) / 8388607f;

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            // Any maxExclusive at or below minInclusive returns minInclusive here, while Unity
            // returns minInclusive only when the two are equal and swaps them when minInclusive is
            // the larger.
            if (maxExclusive <= minInclusive)
            {
                return minInclusive;
            }
            uint span = (uint)(maxExclusive - minInclusive);
            return minInclusive + (int)(NextUInt() % span);
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 dir = onUnitSphere;
                return dir * (float)Math.Pow(value, 1.0 / 3.0);
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f);
                float a = Range(0f, Mathf.PI * 2f);
                float r = (float)Math.Sqrt(1f - z * z);
                return new Vector3(r * (float)Math.Cos(a), r * (float)Math.Sin(a), z);
            }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = Range(0f, Mathf.PI * 2f);
                float r = (float)Math.Sqrt(value);
                return new Vector2(r * (float)Math.Cos(a), r * (float)Math.Sin(a));
            }
        }

        public static Quaternion rotation
        {
            get
            {
                float u1 = value, u2 = value, u3 = value;
                float a = (float)Math.Sqrt(1f - u1), b = (float)Math.Sqrt(u1);
                return new Quaternion(a * (float)Math.Sin(2 * Math.PI * u2), a * (float)Math.Cos(2 * Math.PI * u2), b * (float)Math.Sin(2 * Math.PI * u3), b * (float)Math.Cos(2 * Math.PI * u3));
            }
        }
    }
}
