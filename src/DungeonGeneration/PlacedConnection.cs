using ZALVIFEN;

namespace DungeonGeneration
{
    /// <summary>
    /// Two placed rooms joined door to door in the blueprint.
    /// </summary>
    public class PlacedConnection
    {
        public PlacedNode NodeA { get; }
        public PlacedNode NodeB { get; }
        public int DoorAIndex { get; }
        public int DoorBIndex { get; }

        public bool IsLocked { get; set; }
        public bool NeedsKey { get; set; }
        /// <summary>
        /// Both is the default until something sets a side.
        /// </summary>
        public ApproachSide ApproachSide { get; set; } = ApproachSide.Both;

        /// <summary>
        /// The connection caps a door with a dead-end room.
        /// </summary>
        public bool IsDeadEndConnection { get; set; }

        public PlacedConnection(PlacedNode nodeA, PlacedNode nodeB, int doorAIndex, int doorBIndex)
        {
            NodeA = nodeA;
            NodeB = nodeB;
            DoorAIndex = doorAIndex;
            DoorBIndex = doorBIndex;
        }

        public DoorTemplate DoorA()
        {
            return GetDoor(NodeA, DoorAIndex);
        }

        public DoorTemplate DoorB()
        {
            return GetDoor(NodeB, DoorBIndex);
        }

        public PlacedNode Other(PlacedNode node)
        {
            // Any node other than NodeA gets NodeA back, including a node that is not in this
            // connection.
            return node == NodeA ? NodeB : NodeA;
        }

        /// <summary>
        /// A door prefab stands in every connection whose two doors exist.
        /// </summary>
        public bool ShouldSpawnDoor()
        {
            return DoorA() != null && DoorB() != null;
        }

        private static DoorTemplate GetDoor(PlacedNode node, int index)
        {
            var doors = node?.PlacedRoom?.RoomTemplate?.Doors;
            // A missing node, room, template or door list, or an index out of range, gives null
            // instead of throwing. ShouldSpawnDoor relies on this.
            if (doors == null || index < 0 || index >= doors.Count)
            {
                return null;
            }
            return doors[index];
        }
    }
}
