using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DungeonGeneration
{
    /// <summary>
    /// The logic phase's result: placed rooms, their graph and the voxel grids, built later by DungeonBuilder.
    /// Grid cells are world positions rounded to whole numbers.
    /// </summary>
    public class DungeonBlueprint
    {
        public readonly DungeonSet generatorSettings;
        public readonly System.Random random;
        public readonly int dungeonLevel;

        // Prefab name hash -> times used by earlier dungeons.
        public IReadOnlyDictionary<int, int> RoomUsageHistory { get; set; }

        /// <summary>
        /// Its Count includes the spawn room, so it is one more than totalRooms unless the debug
        /// flag was passed to FinalizeBlueprint.
        /// </summary>
        public readonly Dictionary<int, PlacedRoom> roomsById = new Dictionary<int, PlacedRoom>();
        /// <summary>
        /// Rooms and nodes are added by separate calls, so a room can exist here without a node,
        /// and lookups return null for it.
        /// </summary>
        public readonly Dictionary<int, PlacedNode> nodesByRoomId = new Dictionary<int, PlacedNode>();
        /// <summary>
        /// AddConnection does not check that its nodes are registered, so entries can outlive their
        /// rooms; GetNavigableConnections filters those out.
        /// </summary>
        public readonly List<PlacedConnection> connections = new List<PlacedConnection>();
        public readonly List<OpenDoor> openDoors = new List<OpenDoor>();
        /// <summary>
        /// AddToDeadEndDoors moves a door here out of openDoors; neither Add method inserts the
        /// same door twice.
        /// </summary>
        public readonly List<OpenDoor> deadEndDoors = new List<OpenDoor>();

        // Cell -> id of the room whose body fills it.
        public readonly Dictionary<Vector3Int, int> bodyVoxelGrid = new Dictionary<Vector3Int, int>();
        // Cell in front of a door -> id of the door's room.
        public readonly Dictionary<Vector3Int, int> doorGrid = new Dictionary<Vector3Int, int>();
        // Every cell a room filled during the attempt.
        public readonly HashSet<Vector3Int> occupiedVoxels = new HashSet<Vector3Int>();

        /// <summary>
        /// Only FinalizeBlueprint sets this to false, on an empty blueprint or a failed logic run.
        /// </summary>
        public bool isValid = true;
        public string validationMessage = "";
        public int totalRooms;
        public float logicTime;
        public int seed;

        /// <summary>
        /// Starts at 0 and only increases, so ids are never reused even after RemovePlacedRoom.
        /// </summary>
        private int nextRoomId;

        public int PlacedRoomCount => roomsById.Count;

        public DungeonBlueprint(DungeonSet generatorSettings, System.Random random, int dungeonLevel)
        {
            this.generatorSettings = generatorSettings;
            this.random = random;
            this.dungeonLevel = dungeonLevel;
        }

        /// <summary>
        /// Rounds each component to the nearest integer, so float drift from rotation lands on one
        /// cell: (2.9999, 0.0001, 4.02) gives (3, 0, 4).
        /// </summary>
        public static Vector3Int CellKey(Vector3 worldPosition)
        {
            return Vector3Int.RoundToInt(worldPosition);
        }

        public int GetNextRoomId()
        {
            // Post-increment: the first call returns 0, the next 1.
            return nextRoomId++;
        }

        /// <summary>
        /// No overlap check: a cell already held by another room is overwritten, so the last room
        /// placed owns it. No node is created here; AddPlacedNode is a separate call.
        /// </summary>
        public void AddPlacedRoom(PlacedRoom room)
        {
            roomsById[room.RoomId] = room;

            foreach (Vector3 offset in room.RoomTemplate.GetVoxelWorldOffsets(room.Rotation))
            {
                Vector3Int cell = CellKey(room.Position + offset);
                bodyVoxelGrid[cell] = room.RoomId;
                occupiedVoxels.Add(cell);
            }

            // Keys are the cells in front of each door, not the door cells, so two rooms whose
            // doors face into one cell leave only the later room's id there.
            foreach (DoorTemplate door in room.RoomTemplate.Doors)
            {
                doorGrid[CellKey(door.GetDoorTargetPosition(room.Position, room.Rotation))] = room.RoomId;
            }
        }

        /// <summary>
        /// Takes a room back out: its cells, node, connections and doors.
        /// </summary>
        public void RemovePlacedRoom(PlacedRoom room)
        {
            int id = room.RoomId;
            // Keys are copied with ToList before removal, because removing from a Dictionary while
            // enumerating it throws.
            foreach (Vector3Int cell in bodyVoxelGrid.Where(kvp => kvp.Value == id).Select(kvp => kvp.Key).ToList())
            {
                bodyVoxelGrid.Remove(cell);
            }
            foreach (Vector3Int cell in doorGrid.Where(kvp => kvp.Value == id).Select(kvp => kvp.Key).ToList())
            {
                doorGrid.Remove(cell);
            }

            if (nodesByRoomId.TryGetValue(id, out PlacedNode node))
            {
                // Copied first, since RemoveConnection removes entries from this same
                // node.Connections list.
                foreach (PlacedConnection connection in node.Connections.ToList())
                {
                    RemoveConnection(connection);
                }
                nodesByRoomId.Remove(id);
            }

            // Doors are matched by their PlacedParentRoom, so every open or dead-end door of this
            // room goes, whatever its index.
            openDoors.RemoveAll(d => d.PlacedParentRoom == room);
            deadEndDoors.RemoveAll(d => d.PlacedParentRoom == room);
            roomsById.Remove(id);
        }

        public void AddPlacedNode(PlacedNode node)
        {
            // Keyed by the node's room id, replacing any node already stored for that room.
            nodesByRoomId[node.PlacedRoom.RoomId] = node;
        }

        public PlacedConnection AddConnection(PlacedNode nodeA, PlacedNode nodeB, int doorAIndex, int doorBIndex)
        {
            // Returns null for a missing node or a self-link. Pairs are not checked for
            // duplicates, so two calls with the same arguments add two connections.
            if (nodeA == null || nodeB == null || nodeA == nodeB)
            {
                return null;
            }

            var connection = new PlacedConnection(nodeA, nodeB, doorAIndex, doorBIndex);
            connections.Add(connection);
            nodeA.Connections.Add(connection);
            nodeB.Connections.Add(connection);
            return connection;
        }

        public void RemoveConnection(PlacedConnection connection)
        {
            connections.Remove(connection);
            // Null nodes are skipped so a half-built connection can still be removed from the
            // list.
            connection.NodeA?.Connections.Remove(connection);
            connection.NodeB?.Connections.Remove(connection);
        }

        public void AddToOpenDoors(OpenDoor door)
        {
            if (door != null && !openDoors.Contains(door))
            {
                openDoors.Add(door);
            }
        }

        /// <summary>
        /// An out-of-range index is ignored rather than throwing.
        /// </summary>
        public void RemoveFromOpenDoors(int index)
        {
            if (index >= 0 && index < openDoors.Count)
            {
                openDoors.RemoveAt(index);
            }
        }

        public void RemoveFromOpenDoors(OpenDoor door)
        {
            openDoors.Remove(door);
        }

        public void AddToDeadEndDoors(OpenDoor door)
        {
            // Runs before the null check; removing a null or absent door from openDoors just
            // returns false.
            openDoors.Remove(door);
            if (door != null && !deadEndDoors.Contains(door))
            {
                deadEndDoors.Add(door);
            }
        }

        public PlacedRoom GetRoomById(int roomId)
        {
            return roomsById.TryGetValue(roomId, out PlacedRoom room) ? room : null;
        }

        public PlacedNode GetNodeByRoomId(int roomId)
        {
            return nodesByRoomId.TryGetValue(roomId, out PlacedNode node) ? node : null;
        }

        public PlacedNode GetNodeForRoom(PlacedRoom room)
        {
            return room == null ? null : GetNodeByRoomId(room.RoomId);
        }

        /// <summary>
        /// The spawn room is the first room placed.
        /// </summary>
        public PlacedRoom GetSpawnRoom()
        {
            // Linear scan for the lowest id; null when no rooms are placed. If room 0 is removed,
            // the next lowest id becomes the spawn room.
            PlacedRoom spawn = null;
            foreach (PlacedRoom room in roomsById.Values)
            {
                if (spawn == null || room.RoomId < spawn.RoomId)
                {
                    spawn = room;
                }
            }
            return spawn;
        }

        public PlacedNode GetSpawnNode()
        {
            return GetNodeForRoom(GetSpawnRoom());
        }

        /// <summary>
        /// Connections between rooms that are still in the blueprint, in a fixed order.
        /// </summary>
        public List<PlacedConnection> GetNavigableConnections()
        {
            // Sorted by the smaller room id, then the larger, then both door indices, so the
            // result does not depend on insertion order or on which side is NodeA: a link between
            // rooms 5 and 2 sorts under (2, 5).
            return connections
                .Where(c => c.NodeA != null && c.NodeB != null
                            && roomsById.ContainsKey(c.NodeA.PlacedRoom.RoomId)
                            && roomsById.ContainsKey(c.NodeB.PlacedRoom.RoomId))
                .OrderBy(c => Mathf.Min(c.NodeA.PlacedRoom.RoomId, c.NodeB.PlacedRoom.RoomId))
                .ThenBy(c => Mathf.Max(c.NodeA.PlacedRoom.RoomId, c.NodeB.PlacedRoom.RoomId))
                .ThenBy(c => c.DoorAIndex)
                .ThenBy(c => c.DoorBIndex)
                .ToList();
        }

        /// <summary>
        /// Closes the logic phase. The room count leaves out the spawn room unless the placed rooms are the whole
        /// dungeon (a debug room or a complete layout).
        /// </summary>
        public void FinalizeBlueprint(float logicTime, int seed, BaseDungeonLogic logic, bool includeDebugRoom)
        {
            this.logicTime = logicTime;
            this.seed = seed;

            // Checked first, so an empty blueprint reports this message even if the logic also
            // failed.
            if (roomsById.Count == 0)
            {
                isValid = false;
                validationMessage = "No rooms were placed";
                totalRooms = 0;
                return;
            }

            // Set before the failure check, so a failed blueprint still reports its count: 8
            // placed rooms without the debug flag give 7.
            totalRooms = includeDebugRoom ? roomsById.Count : roomsById.Count - 1;
            if (logic != null && logic.GenerationFailed)
            {
                isValid = false;
                validationMessage = logic.FailureReason;
                return;
            }

            // Reached only on success; logicTime is in seconds, so 0.0423 prints as 42.3ms.
            DungeonDebug.Log($"DungeonBlueprint: Finalized with {roomsById.Count} rooms, {GetNavigableConnections().Count} connections, " +
                             $"{openDoors.Count} open doors, {deadEndDoors.Count} dead-end doors in {logicTime * 1000f:F1}ms (seed {seed})");
        }

        /// <summary>
        /// Hash of the rooms, where they stand and how they connect. Equal blueprints from the same seed give equal hashes.
        /// </summary>
        public int GetStructuralHash()
        {
            // Lets the repeated multiply-and-add wrap on overflow instead of throwing in a checked
            // build.
            unchecked
            {
                int hash = 17;
                // Ordered by id so the hash does not depend on the dictionary's enumeration order.
                foreach (PlacedRoom room in roomsById.Values.OrderBy(r => r.RoomId))
                {
                    // The rounded cell is hashed rather than raw floats, so tiny position drift
                    // does not change the hash.
                    Vector3Int cell = CellKey(room.Position);
                    hash = hash * 31 + room.RoomId;
                    hash = hash * 31 + room.RoomTemplate.PrefabNameHash;
                    hash = hash * 31 + cell.x;
                    hash = hash * 31 + cell.y;
                    hash = hash * 31 + cell.z;
                    // Rotation enters as an index, not a float angle.
                    hash = hash * 31 + DungeonGeneratorUtils.RotationIndex(room.Rotation);
                }

                foreach (PlacedConnection connection in GetNavigableConnections())
                {
                    // NodeA and NodeB go in as stored, so the same link with its ends swapped
                    // gives a different hash.
                    hash = hash * 31 + connection.NodeA.PlacedRoom.RoomId;
                    hash = hash * 31 + connection.DoorAIndex;
                    hash = hash * 31 + connection.NodeB.PlacedRoom.RoomId;
                    hash = hash * 31 + connection.DoorBIndex;
                    hash = hash * 31 + (connection.IsLocked ? 1 : 0);
                }

                return hash;
            }
        }
    }
}
