using System;
using UnityEngine;

namespace ZALVIFEN
{
    // How the round's task messages are shown: the entry prefab, how many at once and for how long.
    [Serializable]
    public class MessageConfiguration
    {
        public UIMessageEntry entryPrefab;
        /// <summary>
        /// MessagePool also clamps this value to at least 1, in case the inspector limit is
        /// bypassed.
        /// </summary>
        [Min(1)] public int maxEntries = 4;
        public float displayDuration = 4f;
    }
}
