using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DungeonGeneration
{
    /// <summary>
    /// Creates placement instructions for dungeon room placement.
    /// </summary>
    public class InstructionFactory
    {
        private readonly DungeonBlueprint blueprint;
        private readonly RoomTemplateManager templateManager;
        private readonly OverlapDetector overlapDetector;
        /// <summary>
        /// Set through SetContext. While it is null, normal-room requests and every template
        /// placement attempt return null.
        /// </summary>
        private DungeonGenerationContext currentContext;

        public InstructionFactory(DungeonBlueprint blueprint, RoomTemplateManager templateManager, OverlapDetector overlapDetector)
        {
            this.blueprint = blueprint;
            this.templateManager = templateManager;
            this.overlapDetector = overlapDetector;
        }

        public void SetContext(DungeonGenerationContext context)
        {
            this.currentContext = context;
        }

        /// <summary>
        /// Attempts to find a valid placement instruction for a normal new room.
        /// Uses weighted random selection from all available room templates.
        /// </summary>
        public PlacementInstruction TryCreateSingleNormalRoomInstruction(OpenDoor targetDoor)
        {
            if (targetDoor == null || currentContext == null)
            {
                return null;
            }

            // Get the template from the door
            RoomTemplate templateFromTargetDoor = templateManager.GetTemplateFromDoor(targetDoor);

            // Get weighted rooms from all available room templates (normal new rooms)
            List<(RoomTemplate template, float weight)> roomsWithWeights = templateManager.GetRoomsWithWeights(
                templateManager.GetRoomTemplates(), 
                templateFromTargetDoor
            );

            // With no rule and no filter, the pick is weighted random among templates that fit.
            return SelectRoomInstructionFromWeightedList(roomsWithWeights, targetDoor, null, null);
        }

        /// <summary>
        /// Attempts to create a placement instruction for a specific special room (including EXIT and other special rooms).
        /// </summary>
        public PlacementInstruction TryCreateSingleSpecialRoomInstruction(OpenDoor targetDoor, RoomPlacementRule rule)
        {
            if (targetDoor == null || rule == null || rule.roomPrefab == null)
            {
                return null;
            }

            // Get the template for this specific room
            RoomTemplate roomTemplate = templateManager.GetOrCreateRoomTemplate(rule.roomPrefab);
            if (roomTemplate == null)
            {
                return null;
            }

            // One fixed template with no weighting. The rule is passed on so the instruction takes
            // the rule prefab's room type.
            return TryFindAndCreateInstructionForRoom(roomTemplate, targetDoor, rule);
        }

        /// <summary>
        /// Attempts to find a valid placement instruction for a LOOP room.
        /// Prefers the LOOP room template that makes the most connections.
        /// </summary>
        public PlacementInstruction TryCreateSingleLoopRoomInstruction(OpenDoor targetDoor)
        {
            // There is no context check here; TryFindAndCreateInstructionForRoom returns null for
            // every template when the context is unset.
            if (targetDoor == null)
            {
                return null;
            }

            // Get the template from the door
            RoomTemplate templateFromTargetDoor = templateManager.GetTemplateFromDoor(targetDoor);

            // Get weighted rooms from all available loop room templates
            List<(RoomTemplate template, float weight)> roomsWithWeights = templateManager.GetRoomsWithWeights(
                templateManager.GetLoopRoomTemplates(), 
                templateFromTargetDoor
            );

            // Weights are ignored for loop rooms: the valid instruction with the most loop
            // connections wins, with ties broken by TemplateID.
            return SelectRoomInstructionFromWeightedList(roomsWithWeights, targetDoor, null, ValidateLoopRoomInstruction, prioritizeConnectionCount: true);
        }

        /// <summary>
        /// Selects a room instruction from a weighted list using weighted random selection.
        /// </summary>
        private PlacementInstruction SelectRoomInstructionFromWeightedList(
            List<(RoomTemplate template, float weight)> roomsWithWeights, 
            OpenDoor targetDoor, 
            RoomPlacementRule rule,
            Func<PlacementInstruction, bool> validationFilter,
            bool prioritizeConnectionCount = false)
        {
            // Create a list of valid instructions with their weights
            List<(PlacementInstruction instruction, float weight)> validInstructions = new List<(PlacementInstruction, float)>();
            
            // Each template is searched fully. Every search that finds a placement draws from
            // blueprint.random, so the number and order of templates change the random sequence
            // for everything after.
            foreach (var (templateToTry, weight) in roomsWithWeights)
            {
                PlacementInstruction instruction = TryFindAndCreateInstructionForRoom(templateToTry, targetDoor, rule);
                if (instruction != null)
                {
                    // Apply validation filter if provided
                    if (validationFilter == null || validationFilter(instruction))
                    {
                        validInstructions.Add((instruction, weight));
                    }
                }
            }

            if (validInstructions.Count == 0)
            {
                return null;
            }

            // Sort by connection preference if requested (for LOOP rooms)
            if (prioritizeConnectionCount)
            {
                // Ties use TemplateID, so the chosen loop room does not depend on list order.
                validInstructions.Sort((a, b) => {
                    // Prefer more connections
                    int connectionComparison = b.instruction.loopConnections.Count.CompareTo(a.instruction.loopConnections.Count);
                    if (connectionComparison != 0) return connectionComparison;
                    
                    // If connection counts are equal, use template ID for deterministic ordering
                    return a.instruction.roomTemplate.TemplateID.CompareTo(b.instruction.roomTemplate.TemplateID);
                });
                
                return validInstructions[0].instruction;
            }

            // Use weighted random selection
            float totalWeight = 0f;
            for (int i = 0; i < validInstructions.Count; i++)
            {
                totalWeight += validInstructions[i].weight;
            }
            
            // If the weights sum to zero or less, the pick falls back to uniform.
            if (totalWeight <= 0f)
            {
                int randomIndex = blueprint.random.Next(0, validInstructions.Count);
                return validInstructions[randomIndex].instruction;
            }

            // Roulette selection. Example: weights 1 and 3 give a total of 4; a draw of 2.5 passes
            // 1, stops at 4 and picks the second.
            float randomValue = (float)blueprint.random.NextDouble() * totalWeight;
            float currentWeight = 0f;
            
            for (int i = 0; i < validInstructions.Count; i++)
            {
                currentWeight += validInstructions[i].weight;
                if (randomValue <= currentWeight)
                {
                    return validInstructions[i].instruction;
                }
            }

            // This is the fallback when no running sum reaches the draw.
            return validInstructions[validInstructions.Count - 1].instruction;
        }

        /// <summary>
        /// Validates a LOOP room instruction to ensure it meets LOOP room criteria.
        /// </summary>
        private bool ValidateLoopRoomInstruction(PlacementInstruction instruction)
        {
            // Every door of a LOOP room other than the main connection must connect to an existing door
            return (1 + instruction.loopConnections.Count) == instruction.roomTemplate.Doors.Count;
        }

        /// <summary>
        /// Validates that a room placement maintains horizontal connectivity if required by the target door context.
        /// </summary>
        private bool ValidateHorizontalConnectivity(RoomTemplate roomTemplate, Dictionary<int, (OpenDoor, int)> loopConnections, IDoor targetDoor)
        {
            // Check if target door is horizontal (not top/bottom)
            if (!(targetDoor?.DoorType != null && (targetDoor.DoorType.isTop || targetDoor.DoorType.isBottom)))
            {
                return true; // Target door is horizontal, no additional requirement needed
            }

            // Target door is vertical (top/bottom), so we need a horizontal loop connection
            if (loopConnections != null && loopConnections.Count > 0)
            {
                foreach (var kvp in loopConnections)
                {
                    OpenDoor targetConnectedDoor = kvp.Value.Item1;
                    
                    // A connected door with no DoorType counts as horizontal, just as a target
                    // door with no DoorType does above.
                    if (targetConnectedDoor.DoorType == null || (!targetConnectedDoor.DoorType.isTop && !targetConnectedDoor.DoorType.isBottom))
                    {
                        return true; // Found a horizontal loop connection
                    }
                }
            }

            // A vertical target door with no loop connections at all also fails here.
            return false; // No valid horizontal connection found
        }

        /// <summary>
        /// Gets ordered doors based on current generation settings.
        /// </summary>
        public void GetOrderedDoors(List<OpenDoor> output)
        {
            // The caller's list is reused. It is cleared first, so an early return leaves it
            // empty.
            output.Clear();
            
            if (currentContext == null) return;

            // With prioritizeSpawnDoorConnections on, only the spawn doors are returned, unsorted,
            // even when other doors are open.
            if (blueprint.generatorSettings.prioritizeSpawnDoorConnections && 
                currentContext.SpawnDoors != null && currentContext.SpawnDoors.Count > 0)
            {
                output.AddRange(currentContext.SpawnDoors);
                return;
            }

            // With no open doors, the spawn doors, if any, are the only candidates.
            if (blueprint.openDoors.Count == 0)
            {
                if (currentContext.SpawnDoors != null && currentContext.SpawnDoors.Count > 0)
                {
                    output.AddRange(currentContext.SpawnDoors);
                }
                return;
            }

            // Add all doors from the open doors queue
            output.AddRange(blueprint.openDoors);

            if (currentContext.RecentlyOpenedDoors!= null && currentContext.RecentlyOpenedDoors.Count > 0)
            {
                int prioritizedCount = 0;
                // Recent doors are swapped to the front in the order found. The swaps reorder the
                // rest, which the strategy below then reorders anyway.
                for (int i = 0; i < output.Count; i++)
                {
                    if (currentContext.RecentlyOpenedDoors.Contains(output[i]))
                    {
                        // Move recently opened doors to the front
                        if (i != prioritizedCount)
                        {
                            OpenDoor temp = output[prioritizedCount];
                            output[prioritizedCount] = output[i];
                            output[i] = temp;
                        }
                        prioritizedCount++;
                    }
                }
                
                if (prioritizedCount > 0)
                {
                    // Each block is ordered separately, so recent doors stay ahead of the others
                    // under every strategy. Example: with 5 doors of which 2 are recent, indexes
                    // 0-1 are ordered, then 2-4.
                    ApplyDoorPrioritization(output, blueprint.generatorSettings.doorSelectionStrategy, 0, prioritizedCount);
                }

                if (prioritizedCount < output.Count)
                {
                    ApplyDoorPrioritization(output, blueprint.generatorSettings.doorSelectionStrategy, prioritizedCount, output.Count - prioritizedCount);
                }
            }
            else
            {
                // With no recent doors, the whole list is ordered by the strategy.
                ApplyDoorPrioritization(output, blueprint.generatorSettings.doorSelectionStrategy, 0, -1); // -1 means all
            }
        }
        
        private void ApplyDoorPrioritization(List<OpenDoor> doors, DoorSelectionStrategy strategy, int startIndex = 0, int count = -1)
        {
            // A count of -1 means everything from startIndex to the end.
            if (count < 0) count = doors.Count - startIndex;
            if (count <= 0) return;

            // A strategy not listed here leaves the order unchanged.
            switch (strategy)
            {
                case DoorSelectionStrategy.Shuffle:
                    ShuffleDoors(doors, startIndex, count);
                    break;
                case DoorSelectionStrategy.LowDepthFirst:
                    // Lower depth (starting nodes) first, higher depth (recent nodes) last
                    doors.Sort(startIndex, count, Comparer<OpenDoor>.Create((a, b) => {
                        // Doors with no parent node count as depth 0 and room ID 0.
                        int comparison = (a.ParentNode?.Depth ?? 0).CompareTo(b.ParentNode?.Depth ?? 0);
                        if (comparison != 0) return comparison;
                        
                        // If depths are equal, use room ID for deterministic ordering
                        return (a.ParentNode?.PlacedRoom.RoomId ?? 0).CompareTo(b.ParentNode?.PlacedRoom.RoomId ?? 0);
                    }));
                    break;
                case DoorSelectionStrategy.HighDepthFirst:
                    // Higher depth (recent nodes) first, lower depth (starting nodes) last
                    doors.Sort(startIndex, count, Comparer<OpenDoor>.Create((a, b) => {
                        // Only the depth comparison is negated; equal depths still order by
                        // ascending room ID.
                        int comparison = -(a.ParentNode?.Depth ?? 0).CompareTo(b.ParentNode?.Depth ?? 0);
                        if (comparison != 0) return comparison;
                        
                        // If depths are equal, use room ID for deterministic ordering
                        return (a.ParentNode?.PlacedRoom.RoomId ?? 0).CompareTo(b.ParentNode?.PlacedRoom.RoomId ?? 0);
                    }));
                    break;
                case DoorSelectionStrategy.LowDistanceFirst:
                    PlacedRoom spawnRoom = blueprint.GetSpawnRoom();
                    if (spawnRoom == null) 
                    {
                        // Fall back to shuffle if no spawn room
                        ShuffleDoors(doors, startIndex, count);
                        return;
                    }
                    // Distance here is to the spawn room's position, not to a door target as in
                    // the final loop pass.
                    Vector3 spawnPosition = spawnRoom.Position;
                    doors.Sort(startIndex, count, Comparer<OpenDoor>.Create((a, b) => {
                        float dist1 = Vector3.Distance(a.GetTargetVoxelPosition(), spawnPosition);
                        float dist2 = Vector3.Distance(b.GetTargetVoxelPosition(), spawnPosition);
                        
                        int comparison = dist1.CompareTo(dist2);
                        if (comparison != 0) return comparison;
                        
                        // If distances are equal, use room ID for deterministic ordering
                        return (a.ParentNode?.PlacedRoom.RoomId ?? 0).CompareTo(b.ParentNode?.PlacedRoom.RoomId ?? 0);
                    }));
                    break;
            }
        }

        /// <summary>
        /// Fisher-Yates shuffle of the range [startIndex, startIndex + count). Random.Next's upper
        /// bound is exclusive, so k spans startIndex..n. Ranges of 0 or 1 elements draw no random
        /// numbers.
        /// </summary>
        private void ShuffleDoors<T>(IList<T> list, int startIndex = 0, int count = -1)
        {
            if (count < 0) count = list.Count - startIndex;
            
            int n = startIndex + count;
            while (n > startIndex + 1) 
            {
                n--;  
                int k = blueprint.random.Next(startIndex, n + 1);  
                T value = list[k];  
                list[k] = list[n];  
                list[n] = value;  
            }
        }

        /// <summary>
        /// Gets a display name for a room template, falling back to the room type if prefab is unavailable.
        /// </summary>
        private static string GetRoomDisplayName(RoomTemplate roomTemplate)
        {
            return roomTemplate?.OriginalPrefab != null 
                ? roomTemplate.OriginalPrefab.name 
                : roomTemplate?.RoomType ?? "Unknown";
        }

        /// <summary>
        /// Attempts to find a valid placement for a specific room template by trying different door connections and rotations.
        /// </summary>
        private PlacementInstruction TryFindAndCreateInstructionForRoom(RoomTemplate roomTemplate, OpenDoor targetDoor, RoomPlacementRule rule)
        {
            if (roomTemplate == null || targetDoor == null || currentContext == null)
            {
                return null;
            }

            bool debugPlacements = roomTemplate.DebugPlacements;
            string roomDisplayName = GetRoomDisplayName(roomTemplate);

            if (roomTemplate.Doors.Count == 0)
            {
                if (debugPlacements)
                    DungeonDebug.LogPlacementRejection(roomDisplayName, "Room has no doors");
                return null;
            }

            // Get target door world information
            DoorWorldInfo targetDoorInfo = targetDoor.GetDoorWorldInfo(Vector3.zero, 0f);
            
            // Determine which doors to test: all doors by default, or just the first door if enforcePrimaryDoor is enabled
            List<DoorTemplate> doorsToTest;
            // With EnforcePrimaryDoor set, only door 0 may join the target door.
            if (roomTemplate.EnforcePrimaryDoor && roomTemplate.Doors.Count > 0)
            {
                // Only test the first door (index 0)
                doorsToTest = new List<DoorTemplate>();
                doorsToTest.Add(roomTemplate.Doors[0]);
            }
            else
            {
                // Test all doors
                doorsToTest = roomTemplate.Doors;
            }
            
            // Collect all valid placements and their scores
            List<(PlacementInstruction instruction, float score)> validPlacements = new List<(PlacementInstruction, float)>();
            
            // Track rejection reasons for diagnostics only when debugging is enabled
            // Avoid allocations when debugging is disabled
            HashSet<string> rejectionReasons = debugPlacements ? new HashSet<string>() : null;

            // Try each door in the new room
            foreach (DoorTemplate newRoomDoorToConnectWith in doorsToTest)
            {
                // Compatibility depends only on the door pair, so it is checked once before the
                // four rotations.
                if (!overlapDetector.AreDoorsCompatible(targetDoor, newRoomDoorToConnectWith))
                {
                    // Track incompatibility reason
                    rejectionReasons?.Add("Doors incompatible with target (type/position)");
                    continue;
                }

                // Try different rotations for the new room
                foreach (float rot in rotationsToTest)
                {
                    // Calculate current door direction in world space (rotation will affect this, so we calculate it first)
                    Vector3 newRoomDoorRotatedLocalDir = newRoomDoorToConnectWith.LocalDirection.GetVoxelWorldDir(rot);
                    // A dot below -0.99 means the two doors point in opposite directions.
                    float dot = Vector3.Dot(targetDoorInfo.WorldDirection, newRoomDoorRotatedLocalDir);

                    // Doors must face each other: [targetDoor] <-> [newRoom]
                    if (dot >= -0.99f)
                    {
                        rejectionReasons?.Add("No valid rotation (door direction mismatch)");
                        continue;
                    }

                    // Calculate position to align doors
                    Vector3 newRoomDoorTemplateLocalPos = newRoomDoorToConnectWith.LocalPosition;
                    Vector3 newRoomDoorTemplateWorldOffset = newRoomDoorTemplateLocalPos.GetVoxelWorldPos(rot);

                    // Example: a target position of (4,0,9) and a rotated door offset of (1,0,-2)
                    // put the room origin at (3,0,11).
                    Vector3 newRoomPosition = targetDoorInfo.TargetPosition - newRoomDoorTemplateWorldOffset;

                    // Create temporary instruction to check for overlaps
                    PlacementInstruction tempInstruction = new PlacementInstruction(
                        roomTemplate, 
                        newRoomPosition, 
                        rot, 
                        newRoomDoorToConnectWith.DoorIndex,
                        -1,
                        "",
                        null,
                        0,
                        targetDoor,
                        -1);

                    // Check for overlaps
                    OverlapResult placementStatus = overlapDetector.CheckRoomOverlaps(tempInstruction, currentContext);
                    // Only OverlapResult.None counts. Every other result is recorded as a
                    // rejection reason when debugging.
                    if (placementStatus == OverlapResult.None)
                    {
                        // Calculate placement score for optimal placement selection
                        PlacementInstruction validInstruction = ValidateAndCreateInstruction(tempInstruction, targetDoor, rule);
                        if (validInstruction != null)
                        {
                            // Score based on: loop connections (higher is better) and grid alignment (doors facing each other well)
                            float score = validInstruction.loopConnections.Count;
                            float gridAlignmentScore = (1f + dot) * 0.1f; // Closer to -1 dot = better alignment
                            score += gridAlignmentScore;
                            
                            validPlacements.Add((validInstruction, score));
                        }
                        else
                        {
                            // Invalid instruction may mean failed horizontal connectivity or vertical-only target door with no loop connection
                            rejectionReasons?.Add("Horizontal connectivity invalid (vertical-only target door with no horizontal loop connection)");
                        }
                    }
                    else
                    {
                        // Track overlap as rejection reason
                        rejectionReasons?.Add($"Overlap: {placementStatus}");
                    }
                }
            }

            // Log rejection reasons for diagnostics (only if enabled and we have rejections)
            if (validPlacements.Count == 0 && debugPlacements && rejectionReasons != null && rejectionReasons.Count > 0)
            {
                foreach (var reason in rejectionReasons)
                {
                    DungeonDebug.LogPlacementRejection(roomDisplayName, reason);
                }
            }

            if (validPlacements.Count == 0)
            {
                return null;
            }

            // Sort placements deterministically: score → rotation → door index
            validPlacements.Sort((a, b) =>
            {
                // First compare by score (descending - higher scores first)
                int scoreComparison = b.score.CompareTo(a.score);
                if (scoreComparison != 0) return scoreComparison;
                
                // If scores are equal, compare by rotation (ascending)
                int rotationComparison = a.instruction.rotation.CompareTo(b.instruction.rotation);
                if (rotationComparison != 0) return rotationComparison;
                
                // If rotations are equal, compare by door index (ascending)
                return a.instruction.doorAIndex.CompareTo(b.instruction.doorAIndex);
            });

            // Use weighted selection with heavy bias toward best choice
            // 75% chance to pick the best placement, 25% chance to pick from top alternatives
            if (blueprint.random.NextDouble() < 0.75 || validPlacements.Count == 1)
            {
                // NextDouble is called before the count check, so a number is drawn even when only
                // one placement exists.
                return validPlacements[0].instruction;
            }
            else
            {
                // Pick randomly from top alternatives (up to 3 options)
                int alternativesCount = Mathf.Min(3, validPlacements.Count);
                int randomIndex = blueprint.random.Next(0, alternativesCount);
                return validPlacements[randomIndex].instruction;
            }
        }

        /// <summary>
        /// Validates a temporary instruction and creates a final instruction with loop connection validation.
        /// </summary>
        private PlacementInstruction ValidateAndCreateInstruction(PlacementInstruction tempInstruction, OpenDoor targetDoor, RoomPlacementRule rule = null)
        {
            // Special validation: if the target door is vertical (top/bottom), 
            // at least one of the other doors in the new room must provide a horizontal connection
            if (!ValidateHorizontalConnectivity(tempInstruction.roomTemplate, tempInstruction.loopConnections, targetDoor))
            {
                return null;
            }

            // Use the rule's room type if a rule is provided, otherwise use the room template's type
            string roomType = tempInstruction.roomTemplate.RoomType;
            // A rule's prefab room type replaces the template's own type in the final instruction.
            if (rule != null && rule.roomPrefab != null)
            {
                RoomTemplate ruleTemplate = templateManager.GetOrCreateRoomTemplate(rule.roomPrefab);
                if (ruleTemplate != null)
                {
                    roomType = ruleTemplate.RoomType;
                }
            }

            // A fresh instruction carries the room type and rule; the loop connections are then
            // copied into it key by key.
            PlacementInstruction instruction = new PlacementInstruction(tempInstruction.roomTemplate, tempInstruction.position, 
                tempInstruction.rotation, tempInstruction.doorAIndex, -1, roomType, rule, 0, targetDoor, -1);

            // Copy loop connections if any
            foreach (var kvp in tempInstruction.loopConnections)
            {
                instruction.loopConnections[kvp.Key] = kvp.Value;
            }

            return instruction;
        }

        /// <summary>
        /// Angles are tried in this order, and equal scores sort by ascending rotation, so 0 wins
        /// over 90 when all else is equal.
        /// </summary>
        private static readonly float[] rotationsToTest = { 0f, 90f, 180f, 270f };
    }
}
