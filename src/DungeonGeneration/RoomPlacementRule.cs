/*
 * Snapshot of a special room prefab with its count, spawn-distance and timing limits.
 */
using UnityEngine;

namespace DungeonGeneration
{
    /// <summary>
    /// A special room prefab together with the rules of its placement.
    /// </summary>
    public class RoomPlacementRule
    {
        public GameObject roomPrefab;
        public string category;
        public int minCount;
        public int maxCount;
        public int minDistanceFromSpawn;
        public int maxDistanceFromSpawn;
        public float attemptPlaceAfterRatio;

        /// <summary>
        /// Copies every value at construction, so later edits to the RoomRules asset don't reach
        /// this rule. Rules must not be null, and a null category becomes an empty string.
        /// </summary>
        public RoomPlacementRule(GameObject roomPrefab, RoomRules rules)
        {
            this.roomPrefab = roomPrefab;
            category = rules.category ?? "";
            minCount = rules.minCount;
            maxCount = rules.maxCount;
            minDistanceFromSpawn = rules.minDistanceFromSpawn;
            maxDistanceFromSpawn = rules.maxDistanceFromSpawn;
            attemptPlaceAfterRatio = rules.attemptPlaceAfterRatio;
        }
    }
}
