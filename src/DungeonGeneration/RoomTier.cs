using UnityEngine;

namespace DungeonGeneration
{
    /// <summary>
    /// The dungeon levels a room may appear on, and how likely it is across that range.
    /// </summary>
    [CreateAssetMenu(fileName = "RoomTier", menuName = "DMDungeonGenerator/Create Room Tier", order = 4)]
    public class RoomTier : ScriptableObject
    {
        [Header("Level Range")]
        [Min(0)] public int startLevel = 0;
        [Min(0)] public int endLevel = 10;

        /// <summary>
        /// The default constant curve weighs every point 1, so each level in the range is equally
        /// likely.
        /// </summary>
        [Header("Probability")]
        [Tooltip("Weight over the level range (0 = startLevel, 1 = endLevel)")]
        public AnimationCurve probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
    }
}
