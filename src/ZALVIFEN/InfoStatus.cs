using System;
using UnityEngine;

namespace ZALVIFEN
{
    // A colour shown for values below a threshold (e.g. the round timer turning red when little time is left).
    [Serializable]
    public class InfoStatus
    {
        /// <summary>
        /// Values below this get the colour; the caller does the compare.
        /// </summary>
        public float threshold;
        public Color color = Color.white;
    }
}
