using System.Collections.Generic;

namespace DungeonGeneration
{
    /// <summary>
    /// Door bookkeeping of one layout pass.
    /// </summary>
    public class DungeonGenerationContext
    {
        // Open doors of the spawn room that are not connected yet.
        public List<OpenDoor> SpawnDoors { get; } = new List<OpenDoor>();

        // Doors opened by the latest placement; tried first.
        public HashSet<OpenDoor> RecentlyOpenedDoors { get; } = new HashSet<OpenDoor>();

        /// <summary>
        /// Plain counters with no reset here, so one context covers one pass.
        /// </summary>
        public int OverlapChecks { get; set; }
        public int PlacementsRejected { get; set; }
    }
}
