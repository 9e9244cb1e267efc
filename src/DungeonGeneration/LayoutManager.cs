using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System;

namespace DungeonGeneration
{
    /// <summary>
    /// Manages layout loading, processing, and multi-layout generation coordination.
    /// Handles the state management needed for multi-layout generation.
    /// </summary>
    public class LayoutManager
    {
        private DungeonGenerator generator;
        private DungeonBlueprint blueprint;
        
        public LayoutManager(DungeonGenerator generator)
        {
            this.generator = generator;
        }
        
        /// <summary>
        /// Load layout data into the current blueprint.
        /// </summary>
        public bool LoadLayoutIntoGenerator(LayoutData layoutData, bool useLayoutAsCompleteDungeon)
        {
            // A null layout fails before anything is cloned or cleared, so the blueprint keeps its
            // contents.
            if (layoutData == null)
                return false;
            // Randomizing and validation act on the clone, never on the layoutData that was passed
            // in.
            LayoutData layoutDataClone = layoutData.CloneForRuntime();
            layoutDataClone.RandomizeRooms(generator.blueprint.random);

            // Validation runs after randomizing, so it checks the rooms as they will be placed. On
            // failure the blueprint has not been cleared yet.
            if (!layoutDataClone.ValidateLayout())
            {
                DungeonDebug.LogError($"Layout Manager:: Layout '{layoutDataClone.layoutName}' is invalid: {layoutDataClone.GetValidationStatus().Item2}");
                return false;
            }

            DungeonDebug.Log($"Layout Manager:: Loading layout '{layoutDataClone.layoutName}' with {layoutDataClone.rooms.Count} rooms into blueprint");

            // Clear any existing blueprint data that might have been generated during setup
            if (generator.blueprint != null)
            {
                // Every blueprint collection is emptied before layout rooms are added, so nothing
                // left from setup overlaps or connects to them. Room ids still come from
                // GetNextRoomId and are not reset here.
                generator.blueprint.roomsById.Clear();
                generator.blueprint.nodesByRoomId.Clear();
                generator.blueprint.connections.Clear();
                generator.blueprint.openDoors.Clear();
                generator.blueprint.bodyVoxelGrid.Clear();
                generator.blueprint.doorGrid.Clear();
                generator.blueprint.occupiedVoxels.Clear();
            }

            // Create placed rooms from layout
            Dictionary<int, int> layoutIndexToRoomId = new Dictionary<int, int>();
            // The loop index is the layout index that connections refer to. A skipped entry gets
            // no mapping, so every connection naming it is dropped later.
            for (int i = 0; i < layoutDataClone.rooms.Count; i++)
            {
                LayoutRoomEntry entry = layoutDataClone.rooms[i];

                if (!entry.IsValid())
                {
                    Debug.LogError($"Layout Manager:: Invalid room entry at index {i}");
                    continue;
                }

                // Get room data and position
                RoomData roomData = entry.GetRoomData();
                Vector3 position = entry.GetDungeonGeneratorWorldPosition();
                int rotation = entry.rotation;

                // Create a room template from the RoomData
                var roomTemplate = new RoomTemplate(roomData);

                // Create placed room using the room template and get a proper roomId
                int roomId = generator.blueprint.GetNextRoomId();
                var placedRoom = new PlacedRoom(roomTemplate, position, rotation, roomId);

                // Add to blueprint
                generator.blueprint.AddPlacedRoom(placedRoom);

                // Map indices and add placed room
                layoutIndexToRoomId[i] = roomId;

                // Create placed node for this room
                var placedNode = new PlacedNode(placedRoom, 0); // Depth 0 for layout-generated rooms
                // Depth 0 is a placeholder. Nodes reachable from the spawn node get real depths
                // below, and the rest keep 0.
                generator.blueprint.AddPlacedNode(placedNode);
            }

            // Create connections between rooms from the door connections stored in the layout
            List<OpenDoor> unconnectedDoors = ProcessLayoutConnections(layoutDataClone, layoutIndexToRoomId);

            // Without a spawn node, every depth stays 0.
            PlacedNode spawnNode = generator.blueprint.GetSpawnNode();

            // Set depths starting from the spawn node
            if (spawnNode != null)
            {
                // Each traversal needs a fresh visited set. A set that already holds nodes would
                // leave those nodes and everything past them unassigned.
                CalculateDepthsFromNode(spawnNode, 0, new HashSet<PlacedNode>());
            }

            // If this layout will be used as a complete dungeon, we don't need to add its doors to the open doors list
            if (!useLayoutAsCompleteDungeon)
            {
                // For a complete dungeon the unconnected doors are discarded and openDoors stays
                // empty, so no door is offered for further attachment.
                foreach (OpenDoor door in unconnectedDoors)
                {
                    generator.blueprint.AddToOpenDoors(door);
                }
            }
            
            DungeonDebug.Log($"Layout Manager:: Layout loaded into blueprint with {generator.blueprint.roomsById.Count} placed rooms, {generator.blueprint.openDoors.Count} unconnected doors");
            return true;
        }
        
        /// <summary>
        /// Process connections between rooms from the door connections stored in the layout.
        /// Doors are only removed from the unconnected doors when connections are actually created.
        /// </summary>
        public List<OpenDoor> ProcessLayoutConnections(LayoutData layout, Dictionary<int, int> layoutIndexToRoomId)
        {
            // With no layout or no connection list, an empty list comes back, so not a single door
            // of the layout is reported as open.
            if (layout == null || layout.GetDoorConnections() == null)
            {
                return new List<OpenDoor>();
            }
            
            // Track which doors have been successfully connected
            HashSet<(PlacedRoom room, int doorIndex)> connectedDoors = new HashSet<(PlacedRoom, int)>();
            
            // Handle explicit door connections stored in the layout data
            foreach (var connection in layout.GetDoorConnections())
            {
                // A connection whose room entry was skipped or never mapped is logged and ignored.
                // Neither of its doors is marked connected.
                if (!layoutIndexToRoomId.ContainsKey(connection.roomAIndex) || 
                    !layoutIndexToRoomId.ContainsKey(connection.roomBIndex))
                {
                    DungeonDebug.LogWarning($"Layout Manager:: Invalid room indices in connection: {connection.roomAIndex} -> {connection.roomBIndex}");
                    continue;
                }
                
                int roomAId = layoutIndexToRoomId[connection.roomAIndex];
                int roomBId = layoutIndexToRoomId[connection.roomBIndex];
                
                PlacedRoom placedRoomA = generator.blueprint.GetRoomById(roomAId);
                PlacedRoom placedRoomB = generator.blueprint.GetRoomById(roomBId);
                
                if (placedRoomA == null || placedRoomB == null)
                {
                    DungeonDebug.LogWarning($"Layout Manager:: Could not find placed rooms by ID in connection: roomAId={roomAId}, roomBId={roomBId}");
                    continue;
                }
                
                // Validate door indices are within bounds
                if (connection.doorAIndex < 0 || connection.doorAIndex >= placedRoomA.RoomTemplate.Doors.Count ||
                    connection.doorBIndex < 0 || connection.doorBIndex >= placedRoomB.RoomTemplate.Doors.Count)
                {
                    // An index outside either template's door list drops the whole connection,
                    // leaving both doors unconnected.
                    DungeonDebug.LogWarning($"Layout Manager:: Invalid door indices in connection: doorA={connection.doorAIndex}, doorB={connection.doorBIndex}");
                    continue;
                }
                
                var doorA = placedRoomA.RoomTemplate.Doors[connection.doorAIndex];
                var doorB = placedRoomB.RoomTemplate.Doors[connection.doorBIndex];
                
                // Get the placed nodes for these rooms
                PlacedNode nodeA = generator.blueprint.GetNodeByRoomId(roomAId);
                PlacedNode nodeB = generator.blueprint.GetNodeByRoomId(roomBId);
                
                if (nodeA == null || nodeB == null)
                {
                    DungeonDebug.LogWarning($"Layout Manager:: Could not find placed nodes for connection: roomAId={roomAId}, roomBId={roomBId}");
                    continue;
                }
                
                // SUCCESS: Door pairing is valid, record it
                connectedDoors.Add((placedRoomA, connection.doorAIndex));
                // Doors are recorded before AddConnection runs, so they stay out of the open-door
                // list even if it returns null. Keys use the PlacedRoom reference, not the room
                // id.
                connectedDoors.Add((placedRoomB, connection.doorBIndex));
                
                // Create the connection between the nodes
                var placedConnection = generator.blueprint.AddConnection(nodeA, nodeB, connection.doorAIndex, connection.doorBIndex);
                
                // Apply any connection properties
                if (placedConnection != null)
                {
                    // Lock, key and approach side are copied only when AddConnection returned a
                    // connection.
                    placedConnection.IsLocked = connection.isLocked;
                    placedConnection.NeedsKey = connection.needsKey;
                    placedConnection.ApproachSide = connection.approachSide;
                }
                
                DungeonDebug.Log($"Layout Manager:: Connected placed rooms {placedRoomA.RoomTemplate.RoomType} and {placedRoomB.RoomTemplate.RoomType} via doors {connection.doorAIndex} and {connection.doorBIndex}");
            }
            
            // Find all unconnected doors across all placed rooms
            var unconnectedDoors = new List<OpenDoor>();

            // Iterate through placed rooms in a deterministic order (sorted by RoomId)
            foreach (var placedRoom in generator.blueprint.roomsById.Values.OrderBy(r => r.RoomId))
            {
                // Sorting by RoomId is needed because Dictionary enumeration order is not
                // guaranteed. With it, the same layout yields the same open-door order.
                if (placedRoom == null)
                    continue;

                // Get the corresponding node
                var node = generator.blueprint.GetNodeByRoomId(placedRoom.RoomId);
                // A room without a node contributes no open doors.
                if (node == null)
                    continue;

                // Check each door in the original door set (never shrinks)
                for (int doorIndex = 0; doorIndex < placedRoom.RoomTemplate.Doors.Count; doorIndex++)
                {
                    // Every template door is considered, whether or not the layout mentions it. A
                    // door absent from all valid connections becomes open.
                    var door = placedRoom.RoomTemplate.Doors[doorIndex];
                    
                    // Check if this door was successfully connected
                    if (!connectedDoors.Contains((placedRoom, doorIndex)))
                    {
                        // This door is not connected to anything, add it to unconnected doors
                        var openDoor = new OpenDoor(placedRoom, door, node);
                        unconnectedDoors.Add(openDoor);
                    }
                }
            }
            
            DungeonDebug.Log($"Layout Manager:: Found {unconnectedDoors.Count} unconnected doors during connection processing");
            return unconnectedDoors;
        }
        
        /// <summary>
        /// Calculate depths from a starting node using depth-first traversal.
        /// </summary>
        public void CalculateDepthsFromNode(PlacedNode startNode, int depth, HashSet<PlacedNode> visited)
        {
            // Depth is where this depth-first walk first reaches a node, which can exceed the
            // fewest hops when paths form a loop. Example: spawn S links A and B, and A links B.
            // Visiting A first gives A=1 and B=2, though B touches S.
            if (startNode == null || visited.Contains(startNode))
                return;
            
            visited.Add(startNode);
            startNode.Depth = depth;
            
            // Visit all connected nodes
            foreach (var connection in startNode.Connections)
            {
                // Connections are undirected, so the far end is whichever side is not this node.
                var otherNode = connection.NodeA == startNode ? connection.NodeB : connection.NodeA;
                if (!visited.Contains(otherNode))
                {
                    CalculateDepthsFromNode(otherNode, depth + 1, visited);
                }
            }
        }
    }
}
