// Stand-in for Unity.Mathematics' quaternion.
using System;
using UnityEngine;

namespace Unity.Mathematics
{
    [Serializable]
    public struct quaternion : IEquatable<quaternion>
    {
        public float4 value;

        public static readonly quaternion identity = new quaternion(0f, 0f, 0f, 1f);

        public quaternion(float x, float y, float z, float w)
        {
            value = new float4(x, y, z, w);
        }

        public static quaternion LookRotation(float3 forward, float3 up)
        {
            float3 t = math.normalize(math.cross(up, forward));
            return FromBasis(t, math.cross(forward, t), forward);
        }

        public static quaternion LookRotationSafe(float3 forward, float3 up)
        {
            float forwardLengthSq = math.dot(forward, forward);
            float upLengthSq = math.dot(up, up);
            forward *= math.rsqrt(forwardLengthSq);
            up *= math.rsqrt(upLengthSq);
            float3 t = math.cross(up, forward);
            float tLengthSq = math.dot(t, t);
            t *= math.rsqrt(tLengthSq);
            float smallest = Math.Min(Math.Min(forwardLengthSq, upLengthSq), tLengthSq);
            float largest = Math.Max(Math.Max(forwardLengthSq, upLengthSq), tLengthSq);
            bool accept = smallest > 1e-35f && largest < 1e35f && math.isfinite(forwardLengthSq) && math.isfinite(upLengthSq) && math.isfinite(tLengthSq);
            return accept ? FromBasis(t, math.cross(forward, t), forward) : identity;
        }

        private static quaternion FromBasis(float3 c0, float3 c1, float3 c2)
        {
            float trace = c0.x + c1.y + c2.z;
            if (trace > 0f)
            {
                float s = MathF.Sqrt(trace + 1f) * 2f;
                return new quaternion((c1.z - c2.y) / s, (c2.x - c0.z) / s, (c0.y - c1.x) / s, 0.25f * s);
            }

            if (c0.x > c1.y && c0.x > c2.z)
            {
                float s = MathF.Sqrt(1f + c0.x - c1.y - c2.z) * 2f;
                return new quaternion(0.25f * s, (c1.x + c0.y) / s, (c2.x + c0.z) / s, (c1.z - c2.y) / s);
            }

            if (c1.y > c2.z)
            {
                float s = MathF.Sqrt(1f + c1.y - c0.x - c2.z) * 2f;
                return new quaternion((c1.x + c0.y) / s, 0.25f * s, (c2.y + c1.z) / s, (c2.x - c0.z) / s);
            }

            float s2 = MathF.Sqrt(1f + c2.z - c0.x - c1.y) * 2f;
            return new quaternion((c2.x + c0.z) / s2, (c2.y + c1.z) / s2, 0.25f * s2, (c0.y - c1.x) / s2);
        }

        public static implicit operator Quaternion(quaternion q) => new Quaternion(q.value.x, q.value.y, q.value.z, q.value.w);

        public static implicit operator quaternion(Quaternion q) => new quaternion(q.x, q.y, q.z, q.w);

        public bool Equals(quaternion other) => value.Equals(other.value);

        public override bool Equals(object obj) => obj is quaternion other && Equals(other);

        /// <summary>
        /// Hash values differ from Unity.Mathematics, which uses math.hash.
        /// </summary>
        public override int GetHashCode() => value.GetHashCode();

        public override string ToString() => $"quaternion({value.x}f, {value.y}f, {value.z}f, {value.w}f)";
    }
}
