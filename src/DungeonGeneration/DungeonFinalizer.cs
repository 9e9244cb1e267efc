using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DungeonGeneration
{
    /// <summary>
    /// Handles dungeon layout finalization, including bridge cleanup, loop generation, and door capping.
    /// </summary>
    public class DungeonFinalizer
    {
        private readonly DungeonBlueprint blueprint;
        private readonly InstructionFactory instructionFactory;
        private readonly BaseDungeonLogic dungeonLogic;
        private readonly RoomTemplateManager templateManager;
        private readonly OverlapDetector overlapDetector;

        public DungeonFinalizer(DungeonBlueprint blueprint, InstructionFactory instructionFactory, BaseDungeonLogic dungeonLogic, RoomTemplateManager templateManager, OverlapDetector overlapDetector)
        {
            this.blueprint = blueprint;
            this.instructionFactory = instructionFactory;
            this.dungeonLogic = dungeonLogic;
            this.templateManager = templateManager;
            this.overlapDetector = overlapDetector;
        }

        /// <summary>
        /// Finalizes the dungeon layout by cleaning up incomplete bridges and creating final loop connections.
        /// </summary>
        public void FinalizeLayout(DungeonGenerationContext context, bool removeBridges = true)
        {
            // Skip finalization if no open doors remain
            if (blueprint.openDoors.Count == 0)
            {
                // With no open doors, bridge cleanup is skipped as well, so bridges are only
                // checked while at least one door is still open.
                return;
            }

            // Clean up incomplete bridge rooms first (if enabled)
            if (removeBridges)
            {
                // Bridge cleanup runs before the loop pass because removing a bridge reopens its
                // neighbours' doors, which gives the loop pass more doors to join. Capping runs
                // last, so loop rooms get the first claim on every open door.
                int bridgesRemoved = CleanupIncompleteBridges();
                if (bridgesRemoved > 0)
                {
                    DungeonDebug.Log($"DungeonFinalizer: Removed {bridgesRemoved} incomplete bridge rooms, now have {blueprint.openDoors.Count} open doors");
                }
            }

            // Final: Loop room pass (after bridge cleanup) - creates normal loop rooms
            int loopRoomsCreated = FinalLoopRoomPass(context);
            if (loopRoomsCreated > 0)
            {
                DungeonDebug.Log($"DungeonFinalizer: Final loop pass created {loopRoomsCreated} loop connections");
            }

            // Final check: Cap remaining open doors
            if (blueprint.openDoors.Count > 0)
            {
                DungeonDebug.Log($"DungeonFinalizer: Capping remaining {blueprint.openDoors.Count} open doors");
                // Any door the loop pass could not use ends here. It is either capped by a room or
                // moved to the dead-end doors.
                CapRemainingOpenDoors();
            }
        }

        /// <summary>
        /// Removes incomplete bridge rooms from the dungeon layout.
        /// Identifies bridges that have unconnected doors or connected rooms with only one connection (dead-ends).
        /// </summary>
        /// <returns>The number of bridge rooms removed.</returns>
        private int CleanupIncompleteBridges()
        {
            int bridgesRemoved = 0;
            // Bridges are collected first and removed afterwards, because RemoveBridgeRoom deletes
            // from roomsById, and changing a Dictionary while enumerating it throws.
            List<PlacedRoom> bridgesToRemove = new List<PlacedRoom>();

            // Sorting by RoomId fixes the visit order, since Dictionary enumeration order is not
            // part of its contract. The same layout then removes bridges in the same order.
            foreach (PlacedRoom room in blueprint.roomsById.Values.OrderBy(r => r.RoomId))
            {
                // A bridge is any room whose type contains "bridge" in any letter case, so a type
                // such as "StoneBridge" also matches.
                if (room.RoomTemplate.RoomType.ToLower().Contains("bridge"))
                {
                    PlacedNode bridgeNode = blueprint.GetNodeForRoom(room);
                    // Bridges without a node are left in place.
                    if (bridgeNode != null && HasIncompleteConnections(room, bridgeNode))
                    {
                        bridgesToRemove.Add(room);
                    }
                }
            }

            // Remove the marked bridges
            foreach (var bridgeRoom in bridgesToRemove)
            {
                // Every bridge was judged on the layout before any removal. A neighbour left with
                // one connection because an earlier bridge was removed is not looked at again in
                // this pass.
                if (RemoveBridgeRoom(bridgeRoom))
                {
                    // Only removals that found the bridge's node are counted. The count feeds the
                    // log line in FinalizeLayout.
                    bridgesRemoved++;
                }
            }

            return bridgesRemoved;
        }

        private bool HasIncompleteConnections(PlacedRoom bridgeRoom, PlacedNode bridgeNode)
        {
            // Sets keep a door or neighbour counted once, even if several connections name it.
            HashSet<DoorTemplate> connectedDoors = new HashSet<DoorTemplate>();
            HashSet<PlacedNode> connectedNodes = new HashSet<PlacedNode>();

            // Gather information about connections
            foreach (PlacedConnection conn in bridgeNode.Connections)
            {
                // The bridge can sit on either end of a connection. Take the bridge's own door and
                // the node at the other end.
                if (conn.NodeA.PlacedRoom == bridgeRoom)
                {
                    connectedDoors.Add(conn.DoorA());
                    connectedNodes.Add(conn.NodeB);
                }
                else if (conn.NodeB.PlacedRoom == bridgeRoom)
                {
                    connectedDoors.Add(conn.DoorB());
                    connectedNodes.Add(conn.NodeA);
                }
            }

            // Check if any bridge door is unconnected (rule #1)
            foreach (var door in bridgeRoom.RoomTemplate.Doors)
            {
                // Rule 1: a template door that no connection names means the bridge leads nowhere
                // on that side.
                if (!connectedDoors.Contains(door))
                {
                    DungeonDebug.Log($"DungeonFinalizer: Marking bridge {bridgeRoom.RoomTemplate.RoomType} (ID: {bridgeRoom.RoomId}) for removal - door {door.DoorIndex} is not connected.");
                    return true;
                }
            }

            // Check if any connected room becomes a dead end (has only 1 connection) (rule #2)
            foreach (var connectedNode in connectedNodes)
            {
                // Since this is a connection to our bridge, if the connected room has only 1 connection,
                // it means removing our bridge would create a dead end
                if (connectedNode.Connections.Count == 1)
                {
                    DungeonDebug.Log($"DungeonFinalizer: Marking bridge {bridgeRoom.RoomTemplate.RoomType} (ID: {bridgeRoom.RoomId}) for removal - connected room {connectedNode.PlacedRoom.RoomTemplate.RoomType} (ID: {connectedNode.PlacedRoom.RoomId}) has only one connection (this bridge).");
                    return true;
                }
            }

            // Example: a two-door bridge is kept when both doors are connected and each neighbour
            // has two or more connections.
            return false;
        }

        /// <summary>
        /// Removes a bridge room and cleans up its connections.
        /// </summary>
        private bool RemoveBridgeRoom(PlacedRoom bridgeRoom)
        {
            PlacedNode bridgeNode = blueprint.GetNodeForRoom(bridgeRoom);
            // Returning false leaves the bridge in place and out of the removed count.
            if (bridgeNode == null) return false;

            // Remove doors that belong to the bridge room from open doors
            for (int i = blueprint.openDoors.Count - 1; i >= 0; i--)
            {
                // Walking backwards keeps the remaining indexes valid when RemoveFromOpenDoors(i)
                // shifts later entries down.
                OpenDoor openDoor = blueprint.openDoors[i];
                // Open doors whose parent room no longer exists in roomsById are dropped here as
                // well.
                if (openDoor.PlacedParentRoom == bridgeRoom || !blueprint.roomsById.ContainsKey(openDoor.PlacedParentRoom.RoomId))
                {
                    blueprint.RemoveFromOpenDoors(i);
                }
            }

            // Get connected rooms before removing the bridge
            List<OpenDoor> doorsToReAdd = new List<OpenDoor>();
            // The neighbours' doors are gathered now but added back only at the end, after the
            // bridge's room, node and connections are gone.
            foreach (PlacedConnection conn in bridgeNode.Connections)
            {
                PlacedRoom connectedRoom = null;
                DoorTemplate connectedDoorTemplate = null;

                if (conn.NodeA.PlacedRoom == bridgeRoom)
                {
                    connectedRoom = conn.NodeB.PlacedRoom;
                    connectedDoorTemplate = conn.DoorB();
                }
                else if (conn.NodeB.PlacedRoom == bridgeRoom)
                {
                    connectedRoom = conn.NodeA.PlacedRoom;
                    connectedDoorTemplate = conn.DoorA();
                }

                if (connectedRoom != null && connectedDoorTemplate != null)
                {
                    // Re-add the connected door to open doors if it's no longer connected
                    PlacedNode connectedNode = conn.NodeA.PlacedRoom == bridgeRoom ? conn.NodeB : conn.NodeA;

                    // The bridge filled this neighbour's door; once the bridge goes, the door is
                    // open again.
                    OpenDoor reAddedDoor = new OpenDoor(connectedRoom, connectedDoorTemplate, connectedNode);
                    doorsToReAdd.Add(reAddedDoor);
                }
            }

            // Remove voxel grid entries for the bridge
            foreach (Vector3 localVoxel in bridgeRoom.RoomTemplate.LocalVoxels)
            {
                // Grid keys are rebuilt from the template: rotate the local voxel, add the room
                // position, round to the nearest integer. A key computed any other way would miss
                // the entry and leave the cell occupied.
                Vector3Int worldVoxel = Vector3Int.RoundToInt(localVoxel.GetVoxelWorldPos(bridgeRoom.Rotation) + bridgeRoom.Position);
                blueprint.bodyVoxelGrid.Remove(worldVoxel);
            }

            // Remove door grid entries for the bridge
            foreach (DoorTemplate door in bridgeRoom.RoomTemplate.Doors)
            {
                // The door's own voxel is in bodyVoxelGrid, while its target voxel outside the
                // room is keyed in doorGrid. Both are cleared.
                Vector3Int doorVoxel = Vector3Int.RoundToInt(door.GetDoorWorldPosition(bridgeRoom.Position, bridgeRoom.Rotation));
                blueprint.bodyVoxelGrid.Remove(doorVoxel);
                
                Vector3Int targetVoxel = Vector3Int.RoundToInt(door.GetDoorTargetPosition(bridgeRoom.Position, bridgeRoom.Rotation));
                blueprint.doorGrid.Remove(targetVoxel);
            }

            // Remove connections involving the bridge from the dungeon
            blueprint.connections.RemoveAll(conn => conn.NodeA == bridgeNode || conn.NodeB == bridgeNode);

            // Remove connections from connected nodes
            foreach (PlacedNode node in blueprint.nodesByRoomId.Values.OrderBy(n => n.PlacedRoom.RoomId))
            {
                // The bridge node itself is skipped because it is deleted as a whole below.
                if (node != bridgeNode)
                {
                    node.Connections.RemoveAll(conn => conn.NodeA == bridgeNode || conn.NodeB == bridgeNode);
                }
            }

            // Remove the bridge room data structures
            blueprint.roomsById.Remove(bridgeRoom.RoomId);
            blueprint.nodesByRoomId.Remove(bridgeRoom.RoomId);

            // Re-add the formerly connected doors as open doors
            foreach (var doorToReAdd in doorsToReAdd)
            {
                // Reopened doors go back into openDoors, where the loop pass and capping can pick
                // them up.
                blueprint.AddToOpenDoors(doorToReAdd);
            }

            return true;
        }

        /// <summary>
        /// Final LOOP room pass that tries to connect remaining open doors with LOOP rooms.
        /// Returns the number of LOOP rooms successfully created.
        /// </summary>
        private int FinalLoopRoomPass(DungeonGenerationContext context)
        {
            // Loop connections pair a room door with another OpenDoor, so with fewer than two open
            // doors the pass returns 0 without trying.
            if (blueprint.openDoors.Count < 2)
            {
                return 0;
            }

            // TryFindAndCreateInstructionForRoom returns null without a context, so the context
            // must be set before any loop instruction is requested.
            instructionFactory.SetContext(context);
            int loopRoomsCreated = 0;

            // Process doors in reverse distance order (furthest first) for better loop quality
            PlacedRoom spawnRoom = blueprint.GetSpawnRoom();
            // Without a spawn room there is no reference point to order doors by, and no loop
            // rooms are placed.
            if (spawnRoom == null)
            {
                return 0;
            }

            // Distances are measured to the target position of the spawn room's first door. The
            // spawn template must have at least one door, or Doors[0] throws.
            Vector3 spawnRoomPosition = spawnRoom.RoomTemplate.Doors[0].GetDoorTargetPosition(spawnRoom.Position, spawnRoom.Rotation);

            // Get all open doors for processing
            List<OpenDoor> doorsToProcess = new List<OpenDoor>(blueprint.openDoors.Count);
            // A copy is iterated because placing a loop room changes blueprint.openDoors while
            // this loop runs.
            doorsToProcess.AddRange(blueprint.openDoors);

            // Sort doors by distance from spawn (furthest first) with deterministic ordering
            doorsToProcess.Sort((a, b) =>
            {
                float aDistance = Vector3.Distance(a.GetTargetVoxelPosition(), spawnRoomPosition);
                float bDistance = Vector3.Distance(b.GetTargetVoxelPosition(), spawnRoomPosition);
                
                int distanceComparison = bDistance.CompareTo(aDistance); // Reversed to get furthest first
                if (distanceComparison != 0) return distanceComparison;
                
                // If distances are equal, compare by room ID for deterministic ordering
                int aRoomId = a.PlacedParentRoom?.RoomId ?? 0;
                int bRoomId = b.PlacedParentRoom?.RoomId ?? 0;
                
                int roomIdComparison = aRoomId.CompareTo(bRoomId);
                if (roomIdComparison != 0) return roomIdComparison;
                
                // If both distance and room ID are equal, compare by door index
                return a.DoorIndex.CompareTo(b.DoorIndex);
            });

            // Try to create LOOP room connections for doors that are still open
            foreach (OpenDoor remainingDoor in doorsToProcess)
            {
                // Check if this door is still open (not consumed by previous LOOP room placements)
                if (!blueprint.openDoors.Contains(remainingDoor))
                {
                    continue;
                }

                PlacementInstruction loopInstruction = instructionFactory.TryCreateSingleLoopRoomInstruction(remainingDoor);
                
                // Only instructions tied to a source door are executed and counted.
                if (loopInstruction != null && loopInstruction.sourceOpenDoor != null)
                {
                    // Execute the loop room placement
                    if (loopInstruction.roomTemplate.OriginalPrefab?.GetComponent<LayoutRoomData>() != null)
                    {
                        dungeonLogic.ExecuteLayoutPlacement(loopInstruction, out Action postAction);
                    }
                    else
                    {
                        dungeonLogic.ExecuteRoomPlacement(loopInstruction, context, out Action postAction);
                    }
                    
                    loopRoomsCreated++;
                }
            }
            
            return loopRoomsCreated;
        }


        /// <summary>
        /// Caps remaining open doors by placing appropriate dead-end or loop rooms.
        /// </summary>
        private void CapRemainingOpenDoors()
        {
            if (blueprint.openDoors.Count == 0) return;

            // A copy is iterated because each pass removes the door from openDoors and may add
            // rooms and dead-end doors.
            List<OpenDoor> currentOpenDoors = new List<OpenDoor>(blueprint.openDoors);
            
            foreach (OpenDoor doorToCap in currentOpenDoors)
            {
                // Doors whose parent room no longer exists get neither a cap nor a dead-end entry.
                if (!blueprint.roomsById.ContainsKey(doorToCap.PlacedParentRoom.RoomId))
                {
                    blueprint.RemoveFromOpenDoors(doorToCap);
                    continue;
                }

                Vector3 doorCenterVoxelPos = doorToCap.GetTargetVoxelPosition();
                Vector3 doorWorldDirection = doorToCap.WorldDirection;

                // The door is removed by its current index, which may have moved since the copy
                // was taken; -1 means it is already gone.
                int doorToCapActualGlobalIndex = blueprint.openDoors.IndexOf(doorToCap);
                if (doorToCapActualGlobalIndex >= 0)
                {
                    blueprint.RemoveFromOpenDoors(doorToCapActualGlobalIndex);
                }

                // Every door that reaches here leaves openDoors. If no cap is placed, it moves to
                // the dead-end doors at the end.
                bool placedCap = false;
                List<RoomTemplate> capRoomCandidates;
                // A door type's own compatibleDeadEndRooms list, when non-empty, replaces the
                // general pool of possibleRooms plus deadendRooms.
                if (doorToCap.DoorType != null && doorToCap.DoorType.compatibleDeadEndRooms.Count > 0)
                {
                    capRoomCandidates = new List<RoomTemplate>();
                    for (int i = 0; i < doorToCap.DoorType.compatibleDeadEndRooms.Count; i++)
                    {
                        RoomTemplate t = templateManager.GetOrCreateRoomTemplate(doorToCap.DoorType.compatibleDeadEndRooms[i]);
                        if (t != null) capRoomCandidates.Add(t);
                    }
                }
                else
                {
                    capRoomCandidates = new List<RoomTemplate>();
                    foreach (GameObject roomPrefab in blueprint.generatorSettings.possibleRooms)
                    {
                        RoomTemplate t = templateManager.GetOrCreateRoomTemplate(roomPrefab);
                        if (t != null) capRoomCandidates.Add(t);
                    }
                    for (int i = 0; i < blueprint.generatorSettings.deadendRooms.Count; i++)
                    {
                        RoomTemplate t = templateManager.GetOrCreateRoomTemplate(blueprint.generatorSettings.deadendRooms[i]);
                        if (t != null) capRoomCandidates.Add(t);
                    }
                }

                // With useDeadendRooms off, or with no usable template, no cap is tried and the
                // door becomes a dead-end door.
                if (blueprint.generatorSettings.useDeadendRooms && capRoomCandidates.Count > 0)
                {
                    List<(RoomTemplate template, float rotation, Vector3 position, float sizeScore)> validPlacements =
                        new List<(RoomTemplate, float, Vector3, float)>();

                    // Evaluate all candidate rooms
                    foreach (var roomToTry in capRoomCandidates)
                    {
                        if (roomToTry.Doors.Count == 0) continue;

                        // Only door 0 of a candidate is tried. The connection below uses index 0
                        // for that same door.
                        DoorTemplate capDoorTemplate = roomToTry.Doors[0];
                        float capRoomRot = GetRoomRotationForDoorTemplate(doorWorldDirection, capDoorTemplate);
                        Vector3 capDoorTemplateWorldOffset = capDoorTemplate.LocalPosition.GetVoxelWorldPos(capRoomRot);
                        // The room is placed so its door 0 lands on the target voxel. Example: a
                        // target of (10,0,5) and a rotated door offset of (2,0,0) put the room at
                        // (8,0,5).
                        Vector3 capRoomPosition = doorCenterVoxelPos - capDoorTemplateWorldOffset;

                        // True means the candidate overlaps something, so it is skipped.
                        if (overlapDetector.CheckRoomOverlapsForCapping(roomToTry, capRoomRot, capRoomPosition, 0, doorCenterVoxelPos))
                        {
                            continue; // Skip rooms that would overlap
                        }

                        // Calculate size score for optimal room selection (prefer larger rooms)
                        float sizeScore = roomToTry.LocalVoxels.Count;
                        validPlacements.Add((roomToTry, capRoomRot, capRoomPosition, sizeScore));
                    }

                    // Sort valid placements by size (descending) for optimal selection
                    if (validPlacements.Count > 0)
                    {
                        // Largest voxel count comes first. Equal sizes fall back to TemplateID, so
                        // equal-sized candidates are ordered the same way on every run.
                        validPlacements.Sort((a, b) => {
                            // First compare by size score (descending - larger rooms first)
                            int sizeComparison = b.sizeScore.CompareTo(a.sizeScore);
                            if (sizeComparison != 0) return sizeComparison;
                            
                            // If sizes are equal, use template ID for deterministic ordering
                            return a.template.TemplateID.CompareTo(b.template.TemplateID);
                        });

                        // Select the optimal room deterministically (first = largest)
                        var selectedPlacement = validPlacements[0];
                        PlacedRoom newCapRoom = new PlacedRoom(
                            selectedPlacement.template, 
                            selectedPlacement.position, 
                            selectedPlacement.rotation, 
                            blueprint.GetNextRoomId(),
                            false,
                            ""
                        );
                        blueprint.AddPlacedRoom(newCapRoom);
                        
                        PlacedNode parentNodeForCap = blueprint.GetNodeForRoom(doorToCap.PlacedParentRoom);
                        if (parentNodeForCap != null)
                        {
                            // The cap hangs one level below the door's parent room.
                            int capNodeDepth = parentNodeForCap.Depth + 1;
                            PlacedNode capNode = new PlacedNode(newCapRoom, capNodeDepth);
                            blueprint.AddPlacedNode(capNode);

                            // Door index 0 here is the cap door that was aligned above.
                            PlacedConnection capConnection = blueprint.AddConnection(capNode, parentNodeForCap, 0, doorToCap.DoorTemplate.DoorIndex);
                            if (capConnection != null)
                            {
                                capConnection.IsDeadEndConnection = true;
                            }
                            placedCap = true;
                        }
                    }
                }

                if (!placedCap)
                {
                    blueprint.AddToDeadEndDoors(doorToCap);
                }
            }
        }

        /// <summary>
        /// Returns the yaw that turns the template door to face opposite doorToConnectToDir, trying
        /// 0, 90, 180 and -90 in that order; with no match it returns 0. Example: a target of
        /// (1,0,0) and a door of (1,0,0) give 180, since the door then points at (-1,0,0).
        /// </summary>
        private float GetRoomRotationForDoorTemplate(Vector3 doorToConnectToDir, DoorTemplate doorToConnectWith)
        {
            Vector3 localDtDir = doorToConnectWith.LocalDirection;
            Vector3 tDir = doorToConnectToDir;
            Vector3 bDir = localDtDir;

            // A door pointing straight up or down is unchanged by yaw, so 0 is returned.
            if (Mathf.Approximately(Mathf.Abs(bDir.y), 1f) && bDir.x == 0f && bDir.z == 0f)
            {
                return 0f; 
            }

            float dotR0 = Vector3.Dot(tDir, bDir.GetVoxelWorldDir(0f));
            float dotR90 = Vector3.Dot(tDir, bDir.GetVoxelWorldDir(90f));
            float dotR180 = Vector3.Dot(tDir, bDir.GetVoxelWorldDir(180f));
            float dotRneg90 = Vector3.Dot(tDir, bDir.GetVoxelWorldDir(-90f));

            // Mathf.Approximately against -1 matches only opposite unit vectors, so both
            // directions are expected to be axis-aligned unit vectors.
            if (Mathf.Approximately(dotR0, -1f)) return 0f;
            if (Mathf.Approximately(dotR90, -1f)) return 90f;
            if (Mathf.Approximately(dotR180, -1f)) return 180f;
            if (Mathf.Approximately(dotRneg90, -1f)) return -90f;
            
            return 0f;
        }
    }
}
