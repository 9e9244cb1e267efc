using UnityEngine;

namespace DungeonGeneration
{
    /// <summary>
    /// Placement rules of a special room (entrance, exit, shop...). Rooms with rules are kept out of the weighted pools.
    /// </summary>
    [CreateAssetMenu(fileName = "RoomRules", menuName = "DMDungeonGenerator/Create Room Rules", order = 5)]
    public class RoomRules : ScriptableObject
    {
        [Tooltip("Rooms of one category share their count limits. Empty = no category")]
        public string category = "";

        [Header("Counts")]
        [Min(0)] public int minCount = 0;
        [Min(0)] public int maxCount = 1;

        [Header("Distance From Spawn (in rooms)")]
        [Min(0)] public int minDistanceFromSpawn = 0;
        [Tooltip("-1 = no limit")]
        public int maxDistanceFromSpawn = -1;

        [Tooltip("Only try to place the room once this share of the target room count is placed. -1 = any time")]
        public float attemptPlaceAfterRatio = -1f;
    }
}
