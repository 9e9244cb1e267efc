/*
 * Holds serializable display data for an item: a localisation key and an icon sprite.
 */
using System;
namespace ZALVIFEN {
    [Serializable]
    public class ItemData {
        public string localisationKey;
        public UnityEngine.Sprite icon;
    }
}
