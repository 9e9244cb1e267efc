// Stand-in for Unity.Mathematics' float4.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public struct float4 : IEquatable<float4>
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public float4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public bool Equals(float4 other) => x == other.x && y == other.y && z == other.z && w == other.w;

        public override bool Equals(object obj) => obj is float4 other && Equals(other);

        /// <summary>
        /// Hash values differ from Unity.Mathematics, which uses math.hash.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);

        public override string ToString() => $"float4({x}f, {y}f, {z}f, {w}f)";
    }
}
