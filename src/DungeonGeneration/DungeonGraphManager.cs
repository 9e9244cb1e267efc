/*
 * Holds the spawned rooms as GraphNode objects in insertion order and answers reachability and
 * room-type queries over them. HasPath writes its results into the nodes themselves, so their
 * pathfindingWeight and pathfindingProcessed values describe only the latest search.
 */
using System.Collections.Generic;

namespace DungeonGeneration
{
    /// <summary>
    /// The graph of spawned rooms, first node = spawn room.
    /// </summary>
    public class DungeonGraphManager
    {
        public List<GraphNode> DungeonGraph { get; } = new List<GraphNode>();

        public void AddNode(GraphNode node)
        {
            // Contains is a linear scan that keeps each node at most once; null is ignored.
            if (node != null && !DungeonGraph.Contains(node))
            {
                DungeonGraph.Add(node);
            }
        }

        public void Clear()
        {
            DungeonGraph.Clear();
        }

        /// <summary>
        /// Breadth-first search over open connections from start. Leaves every node's pathfindingWeight at its
        /// distance in rooms from start (-1 when unreachable), so callers can walk the path back from end.
        /// </summary>
        public bool HasPath(GraphNode start, GraphNode end)
        {
            if (start == null || end == null)
            {
                return false;
            }

            foreach (GraphNode node in DungeonGraph)
            {
                // Only nodes listed in DungeonGraph are reset here before the search starts.
                node.pathfindingWeight = -1f;
                node.pathfindingProcessed = false;
            }

            var queue = new Queue<GraphNode>();
            start.pathfindingWeight = 0f;
            start.pathfindingProcessed = true;
            queue.Enqueue(start);

            while (queue.Count > 0)
            {
                GraphNode current = queue.Dequeue();
                foreach (GraphConnection connection in current.connections)
                {
                    // Closed connections are skipped, so a room reachable only through one counts
                    // as unreachable.
                    if (!connection.open)
                    {
                        continue;
                    }

                    GraphNode neighbor = connection.a == current ? connection.b : connection.a;
                    if (neighbor == null || neighbor.pathfindingProcessed)
                    {
                        continue;
                    }

                    // Marking a node when it is queued keeps it in the queue at most once; with
                    // spawn–A–B joined by open doors, A gets 1 and B gets 2.
                    neighbor.pathfindingProcessed = true;
                    neighbor.pathfindingWeight = current.pathfindingWeight + 1f;
                    queue.Enqueue(neighbor);
                }
            }

            // This is also true when start and end are the same node.
            return end.pathfindingProcessed;
        }

        public List<RoomData> FindRoomsOfType(string roomType)
        {
            var rooms = new List<RoomData>();
            foreach (GraphNode node in DungeonGraph)
            {
                if (node?.data != null && node.data.roomType == roomType)
                {
                    rooms.Add(node.data);
                }
            }
            return rooms;
        }
    }
}
