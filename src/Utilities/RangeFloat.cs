/*
 * Serializable float pair; the constructor stores min and max as given, without ordering them.
 */
using System;

namespace Utilities
{
    [Serializable]
    public struct RangeFloat
    {
        public float min;
        public float max;

        public RangeFloat(float min, float max)
        {
            this.min = min;
            this.max = max;
        }
    }
}
