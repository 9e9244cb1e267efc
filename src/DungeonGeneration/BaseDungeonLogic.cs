/*
 * Drives the room-placement phase of dungeon generation on a shared DungeonBlueprint. The
 * constructor wires the template manager, the special room manager, the instruction factory, one
 * overlap detector and the finalizer around that blueprint. After CreateSpawnRoom, GenerateLayout
 * repeatedly asks the instruction factory for a room at an ordered open door and places it. Each
 * placement records an undo action, so generation can step back when no door takes a room. Every
 * placement consumes its partner open doors and opens or dead-ends the new room's other doors.
 * Required special rooms, finalizing, pruning, door sealing and depth recalculation then run in
 * that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DungeonGeneration
{
    /// <summary>
    /// The logic phase: grows the blueprint from the spawn room door by door, backtracking when no door takes a room,
    /// then places the required special rooms and hands over to the finalizer (bridges, loops, caps).
    /// </summary>
    public class BaseDungeonLogic
    {
        /// <summary>
        /// Caps how many placements GenerateLayout takes back before it stops short of the target
        /// count.
        /// </summary>
        private const int MaxBacktracks = 40;

        private readonly DungeonBlueprint blueprint;
        private readonly RoomTemplateManager templateManager;
        private readonly InstructionFactory instructionFactory;
        private readonly DungeonFinalizer finalizer;
        /// <summary>
        /// Holds one undo action per placement, newest on top. The spawn room's entry is cleared,
        /// so backtracking never removes it.
        /// </summary>
        private readonly Stack<Action> placementHistory = new Stack<Action>();
        /// <summary>
        /// GenerateLayout replaces this context and hands the new one to the instruction factory.
        /// The door helpers and ConsumeOpenDoor always read this field.
        /// </summary>
        private DungeonGenerationContext context = new DungeonGenerationContext();

        public SpecialRoomManager SpecialRoomManager { get; }
        public RoomTemplateManager TemplateManager => templateManager;
        /// <summary>
        /// Set only through Fail, which also marks the blueprint invalid.
        /// </summary>
        public bool GenerationFailed { get; private set; }
        public string FailureReason { get; private set; } = "";

        public BaseDungeonLogic(DungeonBlueprint blueprint)
        {
            this.blueprint = blueprint;
            ResetLayoutSwaps();

            // The template manager keeps rule rooms out of its pools, so it needs the rules before the real
            // special room manager (which needs the template manager) exists.
            var ruleLookup = new SpecialRoomManager(blueprint, null);
            templateManager = new RoomTemplateManager(blueprint, ruleLookup);
            SpecialRoomManager = new SpecialRoomManager(blueprint, templateManager);

            // One detector is shared by the factory and the finalizer, so both test against the
            // same blueprint.
            var overlapDetector = new OverlapDetector(blueprint);
            instructionFactory = new InstructionFactory(blueprint, templateManager, overlapDetector);
            finalizer = new DungeonFinalizer(blueprint, instructionFactory, this, templateManager, overlapDetector);
            // The factory needs a context before GenerateLayout supplies a fresh one, for example
            // while CreateSpawnRoom runs.
            instructionFactory.SetContext(context);

            MarkStructuralTemplates();
        }

        #region Spawn Room

        /// <summary>
        /// Picks a spawn room (or spawn layout) by tier and history weight.
        /// </summary>
        public GameObject SelectSpawnRoom()
        {
            var templates = new List<RoomTemplate>();
            foreach (GameObject prefab in SpawnPrefabs())
            {
                RoomTemplate template = templateManager.GetOrCreateRoomTemplate(prefab);
                // Prefabs without a template, and templates with no doors, are skipped, because
                // the dungeon could not grow from them.
                if (template != null && template.Doors.Count > 0)
                {
                    templates.Add(template);
                }
            }

            List<(RoomTemplate, float)> weighted = templateManager.GetRoomsWithWeights(templates);
            // Takes the head of the list GetRoomsWithWeights returns. Returns null when no spawn
            // prefab qualifies.
            return weighted.Count > 0 ? weighted[0].Item1.OriginalPrefab : null;
        }

        /// <summary>
        /// Places the first room at the origin and opens all its doors.
        /// </summary>
        public void CreateSpawnRoom(GameObject spawnRoomPrefab)
        {
            RoomTemplate template = templateManager.GetOrCreateRoomTemplate(spawnRoomPrefab);
            if (template == null)
            {
                // Fail records the reason on both this object and the blueprint and returns
                // without throwing. GenerateLayout later fails again if no spawn room exists.
                Fail($"Spawn room '{(spawnRoomPrefab != null ? spawnRoomPrefab.name : "null")}' has no RoomData or LayoutRoomData");
                return;
            }

            // The spawn template is marked structural here, as well as in MarkStructuralTemplates.
            template.IsStructural = true;
            RoomPlacementRule rule = SpecialRoomManager.FindExistingRoomPlacementRule(spawnRoomPrefab);
            // There is no source door, so no connection is made. Every door of the room is opened,
            // or becomes a dead end if a room body stands in front of it.
            var instruction = new PlacementInstruction(template, Vector3.zero, 0f, -1, -1, template.RoomType, rule, 0, null, -1);

            if (template.LayoutRoom != null)
            {
                ExecuteLayoutPlacement(instruction, out _);
            }
            else
            {
                PlaceSingleRoom(instruction, context, 0, out _);
            }

            // Removes the spawn placement's undo action, so backtracking cannot take the spawn
            // room out.
            placementHistory.Clear();
            DungeonDebug.Log($"BaseDungeonLogic: Spawn room '{spawnRoomPrefab.name}' placed with {blueprint.openDoors.Count} open doors");
        }

        public void AccountForPrePlacedRooms()
        {
            SpecialRoomManager.AccountForPrePlacedRooms();
        }

        #endregion

        #region Layout

        /// <summary>
        /// Grows the dungeon until the level's target room count, then finalizes it.
        /// </summary>
        public void GenerateLayout()
        {
            PlacedRoom spawnRoom = blueprint.GetSpawnRoom();
            if (spawnRoom == null)
            {
                Fail("No spawn room to grow the dungeon from");
                return;
            }

            // Starts each run with an empty context. Its spawn doors are the spawn room's
            // currently open doors.
            context = new DungeonGenerationContext();
            context.SpawnDoors.AddRange(blueprint.openDoors.Where(d => d.PlacedParentRoom == spawnRoom));
            instructionFactory.SetContext(context);

            DungeonSet.RoomTarget target = blueprint.generatorSettings.GetRoomTarget(blueprint.dungeonLevel);
            var orderedDoors = new List<OpenDoor>();
            var exhaustedDoors = new HashSet<OpenDoor>();
            int backtracks = 0;
            // Bounds the loop. A target of 30 allows 700 passes; each pass places a room, clears
            // the spawn doors or backtracks.
            int guard = target.targetCount * 20 + 100;

            // GeneratedRoomCount leaves out the spawn room, so a target of 30 means 30 rooms
            // beyond it.
            while (GeneratedRoomCount() < target.targetCount && guard-- > 0)
            {
                instructionFactory.GetOrderedDoors(orderedDoors);
                orderedDoors.RemoveAll(exhaustedDoors.Contains);
                // All three conditions are needed; without the last one, clearing spawn doors
                // could loop with no door left to try.
                if (orderedDoors.Count == 0 && context.SpawnDoors.Count > 0 && blueprint.openDoors.Any(d => !exhaustedDoors.Contains(d)))
                {
                    // Only exhausted spawn doors were offered; let the other open doors through.
                    context.SpawnDoors.Clear();
                    continue;
                }

                bool placed = false;
                // The first door that yields a placed room wins. A door that fails is only marked
                // exhausted for this round and stays in the blueprint's open doors.
                foreach (OpenDoor door in orderedDoors)
                {
                    PlacementInstruction instruction = TryCreateInstruction(door);
                    if (instruction != null && ExecutePlacement(instruction, out Action undo))
                    {
                        placementHistory.Push(undo);
                        placed = true;
                        break;
                    }

                    exhaustedDoors.Add(door);
                    context.SpawnDoors.Remove(door);
                }

                // Newly opened doors change the candidates, so the ordered list is rebuilt on the
                // next pass.
                if (placed)
                {
                    continue;
                }

                // With nothing to undo, or with the backtrack cap reached, growth ends below the
                // target and the later steps still run.
                if (placementHistory.Count == 0 || backtracks >= MaxBacktracks)
                {
                    DungeonDebug.LogWarning($"BaseDungeonLogic: Stuck at {GeneratedRoomCount()}/{target.targetCount} rooms after {backtracks} backtracks");
                    break;
                }

                // Nothing fits anywhere: take the latest room back out and try again with the next random choices.
                placementHistory.Pop().Invoke();
                // Exhausted marks are cleared because the removed room changes which doors can now
                // take a room.
                exhaustedDoors.Clear();
                backtracks++;
            }

            // Required special rooms are placed before the finalizer, so the finalizer works on
            // the full room set.
            PlaceRequiredSpecialRooms();

            finalizer.FinalizeLayout(context);
            // A second finalize pass runs only when pruning removed rooms and open doors remain.
            if (RemoveUnreachableRooms() > 0 && blueprint.openDoors.Count > 0)
            {
                finalizer.FinalizeLayout(context, false);
            }

            // Sealing follows the last finalize, so only doors still unused become dead ends.
            SealUnconnectedDoors();
            // Depths are recalculated last, because bridges, loops and pruning change path lengths
            // from the spawn room.
            RecalculateDepths();
            DungeonDebug.Log($"BaseDungeonLogic: Layout has {blueprint.PlacedRoomCount} rooms ({backtracks} backtracks, " +
                             $"{context.OverlapChecks} overlap checks, {context.PlacementsRejected} rejected)");
        }

        /// <summary>
        /// Places a room from an instruction, connecting it to the source door and to every loop door.
        /// The action takes the room back out again.
        /// </summary>
        public bool ExecuteRoomPlacement(PlacementInstruction instruction, DungeonGenerationContext generationContext, out Action postAction)
        {
            // Without a template or a source door nothing is placed. The out action is null and
            // the result is false.
            if (instruction?.roomTemplate == null || instruction.sourceOpenDoor == null)
            {
                postAction = null;
                return false;
            }

            if (instruction.roomTemplate.LayoutRoom != null)
            {
                return ExecuteLayoutPlacement(instruction, out postAction);
            }

            PlacedNode sourceNode = SourceNode(instruction.sourceOpenDoor);
            // Depth is one more than the source room's node. The instruction's own depth is used
            // only when no node is found.
            int depth = sourceNode != null ? sourceNode.Depth + 1 : instruction.depth;
            // A null context falls back to this object's context for the newly opened doors.
            return PlaceSingleRoom(instruction, generationContext ?? context, depth, out postAction);
        }

        /// <summary>
        /// Places the rooms of a layout room. The layout's outer doors are the doors of the instruction's template,
        /// in the order LayoutRoomData maps them to the layout's rooms.
        /// </summary>
        public bool ExecuteLayoutPlacement(PlacementInstruction instruction, out Action postAction)
        {
            postAction = null;
            LayoutRoomData layoutRoom = instruction?.roomTemplate?.LayoutRoom;
            // Falls back to the prefab's LayoutRoomData when the template does not carry one.
            if (layoutRoom == null && instruction?.roomTemplate?.OriginalPrefab != null)
            {
                layoutRoom = instruction.roomTemplate.OriginalPrefab.GetComponent<LayoutRoomData>();
            }
            if (layoutRoom == null)
            {
                return false;
            }

            // The active layout is chosen with the blueprint's random generator, which keeps the
            // choice tied to the run's seed.
            LayoutData layout = layoutRoom.GetActiveLayoutData(blueprint.random);
            RoomData outline = layoutRoom.GetRoomData();
            // Each list index is an outer door index. The pair holds the layout entry index and
            // the door index within that entry's room.
            List<(int, int)> doorMapping = layoutRoom.GetCachedDoorMapping();
            if (layout == null || outline == null || doorMapping == null)
            {
                return false;
            }

            PlacedNode sourceNode = instruction.sourceOpenDoor != null ? SourceNode(instruction.sourceOpenDoor) : null;
            int depth = sourceNode != null ? sourceNode.Depth + 1 : 0;
            Vector3 layoutMin = GetLayoutVoxelMin(layout);

            var placedRooms = new List<PlacedRoom>();
            var nodesByEntry = new Dictionary<int, PlacedNode>();
            for (int i = 0; i < layout.rooms.Count; i++)
            {
                LayoutRoomEntry entry = layout.rooms[i];
                // Invalid entries, and entries without a template below, leave gaps in
                // nodesByEntry. Connections and door mappings that name them are then skipped.
                if (entry == null || !entry.IsValid())
                {
                    continue;
                }

                RoomTemplate childTemplate = templateManager.GetOrCreateRoomTemplate(entry.roomPrefab);
                if (childTemplate == null)
                {
                    continue;
                }

                // Only the first room actually placed carries the rule and room type; the layout's
                // other rooms are placed as ordinary rooms.
                bool special = instruction.rule != null && placedRooms.Count == 0;
                // Offsets each room by its voxel position relative to the layout minimum. With
                // minimum (-2,0,0) and entry voxel (1,0,0), the offset is (3,0,0) before
                // GetVoxelWorldPos applies the instruction's rotation.
                Vector3 position = instruction.position + (entry.voxelPosition - layoutMin).GetVoxelWorldPos(instruction.rotation);
                // The sum of the two rotations is snapped to a multiple of 90 degrees by
                // NormalizeRotation.
                var room = new PlacedRoom(childTemplate, position, NormalizeRotation(instruction.rotation + entry.rotation),
                    blueprint.GetNextRoomId(), special, special ? instruction.roomType : "");
                blueprint.AddPlacedRoom(room);
                var node = new PlacedNode(room, depth);
                blueprint.AddPlacedNode(node);

                placedRooms.Add(room);
                nodesByEntry[i] = node;
            }

            // No valid entry means nothing was added to the blueprint, so there is nothing to
            // undo.
            if (placedRooms.Count == 0)
            {
                return false;
            }

            foreach (LayoutConnection connection in layout.GetDoorConnections())
            {
                if (nodesByEntry.TryGetValue(connection.roomAIndex, out PlacedNode nodeA) && nodesByEntry.TryGetValue(connection.roomBIndex, out PlacedNode nodeB))
                {
                    PlacedConnection placed = blueprint.AddConnection(nodeA, nodeB, connection.doorAIndex, connection.doorBIndex);
                    // A connection AddConnection did not make gets no lock or key settings.
                    if (placed != null)
                    {
                        placed.IsLocked = connection.isLocked;
                        placed.NeedsKey = connection.needsKey;
                        placed.ApproachSide = connection.approachSide;
                    }
                }
            }

            var consumed = new List<OpenDoor>();
            var consumedSpawnDoors = new List<OpenDoor>();
            // Cleared before the outer doors are opened, so the list holds only this layout's new
            // doors.
            context.RecentlyOpenedDoors.Clear();
            for (int outerIndex = 0; outerIndex < doorMapping.Count; outerIndex++)
            {
                (int entryIndex, int doorIndex) = doorMapping[outerIndex];
                if (!nodesByEntry.TryGetValue(entryIndex, out PlacedNode node))
                {
                    continue;
                }

                OpenDoor partner = null;
                // The outer door matching the instruction's door index joins the source door. Loop
                // connections are also keyed by outer door index.
                if (outerIndex == instruction.doorAIndex)
                {
                    partner = instruction.sourceOpenDoor;
                }
                else if (instruction.loopConnections.TryGetValue(outerIndex, out (OpenDoor, int) loop))
                {
                    partner = loop.Item1;
                }

                // A partner that is no longer open is not joined. That outer door falls through
                // and is opened as a new door.
                if (partner != null && blueprint.openDoors.Contains(partner))
                {
                    blueprint.AddConnection(node, SourceNode(partner), doorIndex, partner.DoorIndex);
                    ConsumeOpenDoor(partner, consumed, consumedSpawnDoors);
                    continue;
                }

                // Looks up the door by its position in the Doors list. An out-of-range index gives
                // null, and that outer door is left unopened.
                DoorTemplate door = node.PlacedRoom.RoomTemplate.Doors.ElementAtOrDefault(doorIndex);
                if (door != null)
                {
                    OpenNewDoor(new OpenDoor(node.PlacedRoom, door, node));
                }
            }

            if (instruction.rule != null)
            {
                SpecialRoomManager.UpdateSpecialRoomPlacement(instruction.rule);
            }

            RoomPlacementRule rule = instruction.rule;
            // The undo removes every room of the layout, restores the consumed doors and lowers
            // the special-room count.
            postAction = () => UndoPlacement(placedRooms, consumed, consumedSpawnDoors, rule);
            return true;
        }

        #endregion

        #region Placement

        private bool ExecutePlacement(PlacementInstruction instruction, out Action undo)
        {
            // Layout templates go straight to the layout path. Other templates go through
            // ExecuteRoomPlacement, which also rejects instructions that have no source door.
            if (instruction.roomTemplate.LayoutRoom != null)
            {
                return ExecuteLayoutPlacement(instruction, out undo);
            }
            return ExecuteRoomPlacement(instruction, context, out undo);
        }

        private PlacementInstruction TryCreateInstruction(OpenDoor door)
        {
            // A special room is tried first at this door. If no special instruction fits, a normal
            // room is tried at the same door.
            RoomPlacementRule rule = SpecialRoomManager.TrySelectSpecialRoomRule(door);
            if (rule != null)
            {
                PlacementInstruction special = instructionFactory.TryCreateSingleSpecialRoomInstruction(door, rule);
                if (special != null)
                {
                    return special;
                }
            }

            return instructionFactory.TryCreateSingleNormalRoomInstruction(door);
        }

        private bool PlaceSingleRoom(PlacementInstruction instruction, DungeonGenerationContext generationContext, int depth, out Action undo)
        {
            bool special = instruction.rule != null;
            var room = new PlacedRoom(instruction.roomTemplate, instruction.position, NormalizeRotation(instruction.rotation),
                blueprint.GetNextRoomId(), special, special ? instruction.roomType : "");
            blueprint.AddPlacedRoom(room);
            var node = new PlacedNode(room, depth);
            blueprint.AddPlacedNode(node);

            var consumed = new List<OpenDoor>();
            var consumedSpawnDoors = new List<OpenDoor>();
            var connectedDoors = new HashSet<int>();

            OpenDoor source = instruction.sourceOpenDoor;
            // The source door is joined only while it is still open; instruction.doorAIndex is the
            // new room's door for that join.
            if (source != null && blueprint.openDoors.Contains(source))
            {
                blueprint.AddConnection(node, SourceNode(source), instruction.doorAIndex, source.DoorIndex);
                ConsumeOpenDoor(source, consumed, consumedSpawnDoors);
                connectedDoors.Add(instruction.doorAIndex);
            }

            // Loop links skip a door the source already uses and partners that are no longer open.
            foreach (KeyValuePair<int, (OpenDoor, int)> loop in instruction.loopConnections)
            {
                OpenDoor partner = loop.Value.Item1;
                if (connectedDoors.Contains(loop.Key) || !blueprint.openDoors.Contains(partner))
                {
                    continue;
                }

                blueprint.AddConnection(node, SourceNode(partner), loop.Key, partner.DoorIndex);
                ConsumeOpenDoor(partner, consumed, consumedSpawnDoors);
                connectedDoors.Add(loop.Key);
            }

            (generationContext ?? context).RecentlyOpenedDoors.Clear();
            // connectedDoors holds DoorIndex values, so a room door is opened only if neither the
            // source nor a loop used it.
            foreach (DoorTemplate door in room.RoomTemplate.Doors)
            {
                if (!connectedDoors.Contains(door.DoorIndex))
                {
                    OpenNewDoor(new OpenDoor(room, door, node), generationContext ?? context);
                }
            }

            if (instruction.rule != null)
            {
                SpecialRoomManager.UpdateSpecialRoomPlacement(instruction.rule);
            }

            RoomPlacementRule rule = instruction.rule;
            undo = () => UndoPlacement(new List<PlacedRoom> { room }, consumed, consumedSpawnDoors, rule);
            return true;
        }

        /// <summary>
        /// A new door leads on unless a room's wall stands right in front of it; then it stays a dead end.
        /// </summary>
        private void OpenNewDoor(OpenDoor door, DungeonGenerationContext generationContext = null)
        {
            // The door's target voxel cell is looked up in the blueprint's body grid. An occupied
            // cell makes the door a dead end instead of an open door.
            if (blueprint.bodyVoxelGrid.ContainsKey(DungeonBlueprint.CellKey(door.GetTargetVoxelPosition())))
            {
                blueprint.AddToDeadEndDoors(door);
                return;
            }

            blueprint.AddToOpenDoors(door);
            (generationContext ?? context).RecentlyOpenedDoors.Add(door);
        }

        private void ConsumeOpenDoor(OpenDoor door, List<OpenDoor> consumed, List<OpenDoor> consumedSpawnDoors)
        {
            blueprint.RemoveFromOpenDoors(door);
            // Every consumed door is recorded so the undo can reopen it.
            consumed.Add(door);
            // Spawn doors are recorded separately, so an undo can give them back their spawn-door
            // status.
            if (context.SpawnDoors.Remove(door))
            {
                consumedSpawnDoors.Add(door);
            }
        }

        private void UndoPlacement(List<PlacedRoom> rooms, List<OpenDoor> consumed, List<OpenDoor> consumedSpawnDoors, RoomPlacementRule rule)
        {
            foreach (PlacedRoom room in rooms)
            {
                blueprint.RemovePlacedRoom(room);
            }

            foreach (OpenDoor door in consumed)
            {
                // A consumed door is reopened only if its parent room still exists.
                if (blueprint.roomsById.ContainsKey(door.PlacedParentRoom.RoomId))
                {
                    blueprint.AddToOpenDoors(door);
                }
            }
            // Only spawn doors that are open again regain spawn-door status.
            context.SpawnDoors.AddRange(consumedSpawnDoors.Where(d => blueprint.openDoors.Contains(d)));

            if (rule != null)
            {
                SpecialRoomManager.DecrementSpecialRoomPlacement(rule);
            }

            // Doors that the removed rooms walled off lead somewhere again.
            foreach (OpenDoor deadEnd in blueprint.deadEndDoors.ToList())
            {
                // Loops over a copy because the loop body changes the list. A dead end reopens
                // once no room body fills its target cell.
                if (!blueprint.bodyVoxelGrid.ContainsKey(DungeonBlueprint.CellKey(deadEnd.GetTargetVoxelPosition())))
                {
                    blueprint.deadEndDoors.Remove(deadEnd);
                    blueprint.AddToOpenDoors(deadEnd);
                }
            }
        }

        /// <summary>
        /// Required special rooms that the growth did not place go on any open door within their distance limits.
        /// </summary>
        private void PlaceRequiredSpecialRooms()
        {
            var orderedDoors = new List<OpenDoor>();
            foreach (RoomPlacementRule rule in SpecialRoomManager.GetRequiredSpecialRoomRules())
            {
                // Repeats for each rule until its placed count reaches the rule's minimum.
                while (PlacedCount(rule) < rule.minCount)
                {
                    instructionFactory.GetOrderedDoors(orderedDoors);
                    if (orderedDoors.Count == 0)
                    {
                        // Falls back to every open door when the factory orders none.
                        orderedDoors.AddRange(blueprint.openDoors);
                    }

                    bool placed = false;
                    foreach (OpenDoor door in orderedDoors)
                    {
                        int doorDepth = door.ParentNode?.Depth ?? 0;
                        // Depth limits are inclusive, and -1 means no maximum. With limits of 3
                        // and 5, a door at depth 2 is skipped and one at depth 4 is tried.
                        if (doorDepth < rule.minDistanceFromSpawn || (rule.maxDistanceFromSpawn != -1 && doorDepth > rule.maxDistanceFromSpawn))
                        {
                            continue;
                        }

                        PlacementInstruction instruction = instructionFactory.TryCreateSingleSpecialRoomInstruction(door, rule);
                        if (instruction != null && ExecutePlacement(instruction, out Action undo))
                        {
                            placementHistory.Push(undo);
                            placed = true;
                            break;
                        }
                    }

                    // One rule that cannot be met is logged and given up. The remaining rules are
                    // still tried.
                    if (!placed)
                    {
                        DungeonDebug.LogWarning($"BaseDungeonLogic: No open door takes required room '{rule.roomPrefab.name}'");
                        break;
                    }
                }
            }
        }

        private int PlacedCount(RoomPlacementRule rule)
        {
            SpecialRoomManager.SpecialRoomState state = SpecialRoomManager.GetStateSnapshot();
            // A rule with a category counts every placement in that category, not only its own.
            if (!string.IsNullOrEmpty(rule.category))
            {
                return state.categoryCounts.TryGetValue(rule.category, out int categoryCount) ? categoryCount : 0;
            }
            return state.placementCounts.TryGetValue(rule, out int count) ? count : 0;
        }

        #endregion

        #region Helpers

        private int GeneratedRoomCount()
        {
            // Excludes the spawn room and never goes below zero. With 31 rooms placed this returns
            // 30, and with none it returns 0.
            return Mathf.Max(0, blueprint.PlacedRoomCount - 1);
        }

        private PlacedNode SourceNode(OpenDoor door)
        {
            // The blueprint's node for the room comes first; the door's own parent node is the
            // fallback.
            return blueprint.GetNodeForRoom(door.PlacedParentRoom) ?? door.ParentNode;
        }

        /// <summary>
        /// Rooms cut off from the spawn room (e.g. behind a removed bridge) are taken out.
        /// </summary>
        private int RemoveUnreachableRooms()
        {
            PlacedNode spawn = blueprint.GetSpawnNode();
            if (spawn == null)
            {
                return 0;
            }

            HashSet<PlacedNode> reached = CollectReachable(spawn);
            // A room with no node is unreachable too, since the reached set never contains null.
            // Rooms are removed in id order so that repeated runs remove them identically.
            List<PlacedRoom> unreachable = blueprint.roomsById.Values
                .Where(room => !reached.Contains(blueprint.GetNodeForRoom(room)))
                .OrderBy(room => room.RoomId)
                .ToList();

            foreach (PlacedRoom room in unreachable)
            {
                blueprint.RemovePlacedRoom(room);
            }

            if (unreachable.Count > 0)
            {
                DungeonDebug.Log($"BaseDungeonLogic: Removed {unreachable.Count} rooms cut off from the spawn room");
            }
            return unreachable.Count;
        }

        /// <summary>
        /// Doors left without a connection (the extra doors of cap rooms) get dead-end doors.
        /// </summary>
        private void SealUnconnectedDoors()
        {
            var usedDoors = new HashSet<(int, int)>();
            foreach (PlacedConnection connection in blueprint.connections)
            {
                usedDoors.Add((connection.NodeA.PlacedRoom.RoomId, connection.DoorAIndex));
                usedDoors.Add((connection.NodeB.PlacedRoom.RoomId, connection.DoorBIndex));
            }
            // Doors that are still open or already dead ends count as used, so they are not sealed
            // a second time.
            foreach (OpenDoor door in blueprint.openDoors.Concat(blueprint.deadEndDoors))
            {
                usedDoors.Add((door.PlacedParentRoom.RoomId, door.DoorIndex));
            }

            // Rooms are processed in id order so the dead-end list is built in a stable order.
            foreach (PlacedRoom room in blueprint.roomsById.Values.OrderBy(r => r.RoomId).ToList())
            {
                PlacedNode node = blueprint.GetNodeForRoom(room);
                foreach (DoorTemplate door in room.RoomTemplate.Doors)
                {
                    if (!usedDoors.Contains((room.RoomId, door.DoorIndex)))
                    {
                        blueprint.AddToDeadEndDoors(new OpenDoor(room, door, node));
                    }
                }
            }
        }

        private void RecalculateDepths()
        {
            PlacedNode spawn = blueprint.GetSpawnNode();
            if (spawn == null)
            {
                return;
            }

            // A breadth-first search makes each depth the fewest connections back to the spawn
            // room. Nodes it does not reach keep their previous depth.
            var visited = new HashSet<PlacedNode> { spawn };
            var queue = new Queue<PlacedNode>();
            spawn.Depth = 0;
            queue.Enqueue(spawn);
            while (queue.Count > 0)
            {
                PlacedNode current = queue.Dequeue();
                foreach (PlacedConnection connection in current.Connections)
                {
                    PlacedNode other = connection.Other(current);
                    if (other != null && visited.Add(other))
                    {
                        other.Depth = current.Depth + 1;
                        queue.Enqueue(other);
                    }
                }
            }
        }

        private static HashSet<PlacedNode> CollectReachable(PlacedNode start)
        {
            // The start node counts as reachable.
            var visited = new HashSet<PlacedNode> { start };
            var queue = new Queue<PlacedNode>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                PlacedNode current = queue.Dequeue();
                foreach (PlacedConnection connection in current.Connections)
                {
                    PlacedNode other = connection.Other(current);
                    if (other != null && visited.Add(other))
                    {
                        queue.Enqueue(other);
                    }
                }
            }
            return visited;
        }

        /// <summary>
        /// The lowest voxel corner of a layout, over its rooms' voxels and doors, as LayoutRoomData measures it.
        /// </summary>
        private static Vector3 GetLayoutVoxelMin(LayoutData layout)
        {
            bool any = false;
            Vector3 min = Vector3.zero;
            foreach (LayoutRoomEntry entry in layout.rooms)
            {
                RoomData roomData = entry != null && entry.IsValid() ? entry.GetRoomData() : null;
                if (roomData == null)
                {
                    continue;
                }

                // Both voxel and door positions are included. A door can lie outside the room's
                // voxels and still set the minimum.
                IEnumerable<Vector3> points = roomData.LocalVoxels.Select(v => v.position).Concat(roomData.Doors.Select(d => d.position));
                foreach (Vector3 point in points)
                {
                    // Rotated positions are rounded to whole cells. An entry at (2,0,0) with a
                    // rotated point of (-3,0,1) gives cell (-1,0,1).
                    Vector3 cell = Round(entry.voxelPosition + DungeonGeneratorUtils.RotateY(point, entry.rotation));
                    // The minimum is taken per component, so (-1,0,1) and (0,0,-2) give (-1,0,-2).
                    // A layout with no valid entry returns zero.
                    min = any ? Vector3.Min(min, cell) : cell;
                    any = true;
                }
            }
            return min;
        }

        private static Vector3 Round(Vector3 v)
        {
            return new Vector3(Mathf.Round(v.x), Mathf.Round(v.y), Mathf.Round(v.z));
        }

        private static float NormalizeRotation(float rotation)
        {
            return DungeonGeneratorUtils.RotationIndex(rotation) * 90f;
        }

        private IEnumerable<GameObject> SpawnPrefabs()
        {
            DungeonSet settings = blueprint.generatorSettings;
            IEnumerable<GameObject> rooms = settings.spawnRooms ?? new List<GameObject>();
            IEnumerable<GameObject> layouts = settings.spawnLayoutRooms ?? new List<GameObject>();
            // Null lists are treated as empty and null prefabs are skipped. Room prefabs come
            // before layout prefabs.
            return rooms.Concat(layouts).Where(p => p != null);
        }

        private void MarkStructuralTemplates()
        {
            DungeonSet settings = blueprint.generatorSettings;
            // Loop and dead-end templates, along with the spawn and dead-end prefabs below, are
            // all marked structural.
            foreach (RoomTemplate template in templateManager.GetLoopRoomTemplates().Concat(templateManager.GetDeadendRoomTemplates()))
            {
                template.IsStructural = true;
            }

            foreach (GameObject prefab in SpawnPrefabs().Concat(settings.deadendRooms ?? new List<GameObject>()))
            {
                RoomTemplate template = templateManager.GetOrCreateRoomTemplate(prefab);
                if (template != null)
                {
                    template.IsStructural = true;
                }
            }
        }

        /// <summary>
        /// Layout swaps are decided once per generation, from the generation's random numbers.
        /// </summary>
        private void ResetLayoutSwaps()
        {
            DungeonSet settings = blueprint.generatorSettings;
            var lists = new[] { settings.possibleRooms, settings.possibleLayoutRooms, settings.possibleLoopRooms, settings.deadendRooms, settings.spawnRooms, settings.spawnLayoutRooms };
            foreach (List<GameObject> list in lists)
            {
                if (list == null)
                {
                    continue;
                }

                foreach (GameObject prefab in list)
                {
                    // Only prefabs with a LayoutRoomData have their swap state reset; all other
                    // prefabs are left alone.
                    LayoutRoomData layoutRoom = prefab != null ? prefab.GetComponent<LayoutRoomData>() : null;
                    if (layoutRoom != null)
                    {
                        layoutRoom.ResetSwapState();
                    }
                }
            }
        }

        private void Fail(string reason)
        {
            // Fail does not throw. Callers return right after calling it, and the blueprint's
            // validity flag and message carry the reason onward.
            GenerationFailed = true;
            FailureReason = reason;
            blueprint.isValid = false;
            blueprint.validationMessage = reason;
            DungeonDebug.LogError($"BaseDungeonLogic: {reason}");
        }

        #endregion
    }
}
