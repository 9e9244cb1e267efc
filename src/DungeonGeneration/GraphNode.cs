using System.Collections.Generic;

namespace DungeonGeneration
{
    /// <summary>
    /// A spawned room in the dungeon graph.
    /// </summary>
    public class GraphNode
    {
        public RoomData data;
        public List<GraphConnection> connections = new List<GraphConnection>();
        public int depth;
        public List<int> keyIDs = new List<int>();

        // Filled by breadth-first searches: rooms away from the search start (-1 = not reached).
        public float pathfindingWeight = -1f;
        /// <summary>
        /// Set once a search reaches the node, so it is queued at most once.
        /// </summary>
        public bool pathfindingProcessed;
    }
}
