// Stand-in for Unity.Mathematics' math functions.
using System;

namespace Unity.Mathematics
{
    public static class math
    {
        public static float sqrt(float x) => MathF.Sqrt(x);

        public static float rsqrt(float x) => 1f / MathF.Sqrt(x);

        public static float dot(float3 x, float3 y) => x.x * y.x + x.y * y.y + x.z * y.z;

        public static float3 cross(float3 x, float3 y) => new float3(x.y * y.z - x.z * y.y, x.z * y.x - x.x * y.z, x.x * y.y - x.y * y.x);

        public static float lengthsq(float3 x) => dot(x, x);

        public static float length(float3 x) => MathF.Sqrt(dot(x, x));

        public static float distance(float3 x, float3 y) => length(y - x);

        public static float3 normalize(float3 x) => x * rsqrt(dot(x, x));

        public static float3 normalizesafe(float3 x, float3 defaultvalue = default)
        {
            float len = dot(x, x);
            return len > 1.17549435e-38f ? x * rsqrt(len) : defaultvalue;
        }

        public static float3 up() => new float3(0f, 1f, 0f);

        public static bool isfinite(float x) => float.IsFinite(x);
    }
}
