/*
 * Serializable int pair; the constructor stores min and max as given, without ordering them.
 */
using System;

namespace Utilities
{
    [Serializable]
    public struct IntRange
    {
        public int min;
        public int max;

        public IntRange(int min, int max)
        {
            this.min = min;
            this.max = max;
        }
    }
}
