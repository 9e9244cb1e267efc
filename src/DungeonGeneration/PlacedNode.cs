/*
 * Graph vertex for one placed room, holding its depth and the PlacedConnection edges that touch
 * it, which PlacedConnection.Other walks across.
 */
using System.Collections.Generic;

namespace DungeonGeneration
{
    /// <summary>
    /// A placed room in the blueprint graph.
    /// </summary>
    public class PlacedNode
    {
        public PlacedRoom PlacedRoom { get; }
        /// <summary>
        /// PlacementInstruction gives a new room its source node's depth plus one, so a room built
        /// off a depth-2 node gets depth 3.
        /// </summary>
        public int Depth { get; set; }
        public List<PlacedConnection> Connections { get; } = new List<PlacedConnection>();

        public PlacedNode(PlacedRoom placedRoom, int depth)
        {
            PlacedRoom = placedRoom;
            Depth = depth;
        }

        public override string ToString()
        {
            return $"PlacedNode {PlacedRoom?.RoomId} depth {Depth} ({Connections.Count} connections)";
        }
    }
}
