using UnityEngine;

namespace ZALVIFEN
{
    public static class MathsUtils
    {
        // Rotation that takes `from` onto `to` along the shorter arc (q and -q are the same orientation).
        public static Quaternion ShortestRotation(Quaternion to, Quaternion from)
        {
            // A negative dot product means the two quaternions lie in opposite hemispheres.
            // Negating `from` keeps the same orientation but makes the product take the short
            // path.
            if (Quaternion.Dot(to, from) < 0f)
            {
                return to * Quaternion.Inverse(new Quaternion(-from.x, -from.y, -from.z, -from.w));
            }

            return to * Quaternion.Inverse(from);
        }
    }
}
