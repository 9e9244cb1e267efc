/*
 * Cubic easing curves that clamp t to 0..1 first.
 */
using UnityEngine;

namespace ZALVIFEN
{
    public static class Easing
    {
        public static class Cubic
        {
            public static float In(float t)
            {
                t = Mathf.Clamp01(t);
                return t * t * t;
            }

            public static float InOut(float t)
            {
                t = Mathf.Clamp01(t);
                if (t < 0.5f)
                {
                    return 4f * t * t * t;
                }

                float f = -2f * t + 2f;
                // For t = 0.75, f = 0.5 and the result is 0.9375, the mirror of 0.0625 at t =
                // 0.25.
                return 1f - f * f * f * 0.5f;
            }
        }
    }
}
