using System.Collections.Generic;
using UnityEngine;

namespace DungeonGeneration
{
    /// <summary>
    /// Checks placements against the blueprint's grids: a new room may not fill a cell of another room, nor the cell
    /// in front of another room's door unless one of its own doors meets that door there (a loop connection).
    /// </summary>
    public class OverlapDetector
    {
        private readonly DungeonBlueprint blueprint;

        public OverlapDetector(DungeonBlueprint blueprint)
        {
            this.blueprint = blueprint;
        }

        /// <summary>
        /// Untyped doors fit any door; typed doors fit the same type, and a top door fits a bottom door.
        /// </summary>
        public bool AreDoorsCompatible(IDoor targetDoor, DoorTemplate newDoor)
        {
            // A null door or a null type counts as untyped and fits anything.
            DoorType a = targetDoor?.DoorType;
            DoorType b = newDoor?.DoorType;
            if (a == null || b == null)
            {
                return true;
            }

            // Top and bottom fit in either order, so a vertical link matches whichever side is the
            // target.
            return a == b || (a.isTop && b.isBottom) || (a.isBottom && b.isTop);
        }

        /// <summary>
        /// Checks the instruction's room against the grids and fills its loop connections.
        /// </summary>
        public OverlapResult CheckRoomOverlaps(PlacementInstruction instruction, DungeonGenerationContext context)
        {
            if (context != null)
            {
                // The count is only kept when a context is given; a null context is allowed.
                context.OverlapChecks++;
            }

            // Cleared first, so a rechecked instruction keeps no loop connections from an earlier
            // position or rotation.
            instruction.loopConnections.Clear();
            RoomTemplate template = instruction.roomTemplate;
            Vector3 position = instruction.position;
            float rotation = instruction.rotation;

            // With no source door, this sentinel cell stands in so the skip below does not match
            // an ordinary cell.
            Vector3Int sourceTargetCell = instruction.sourceOpenDoor != null
                ? DungeonBlueprint.CellKey(instruction.sourceOpenDoor.GetTargetVoxelPosition())
                : new Vector3Int(int.MinValue, int.MinValue, int.MinValue);

            foreach (Vector3 offset in template.GetVoxelWorldOffsets(rotation))
            {
                Vector3Int cell = DungeonBlueprint.CellKey(position + offset);
                // A shared body cell rejects at once, even when that cell also holds a door.
                if (blueprint.bodyVoxelGrid.ContainsKey(cell))
                {
                    return Reject(context, OverlapResult.BodyOverlap);
                }

                // The cell in front of the source door is where the new room is meant to stand, so
                // it may fill it.
                if (cell == sourceTargetCell || !blueprint.doorGrid.ContainsKey(cell))
                {
                    continue;
                }

                // Any other door cell is allowed only when one of the new room's other doors meets
                // that open door face to face.
                if (!TryMatchOpenDoor(template, position, rotation, cell, instruction.doorAIndex, instruction.sourceOpenDoor, out int newDoorIndex, out OpenDoor match))
                {
                    return Reject(context, OverlapResult.BlocksExistingDoor);
                }

                // A second match for the same new door replaces the first.
                instruction.loopConnections[newDoorIndex] = (match, match.DoorIndex);
            }

            return OverlapResult.None;
        }

        /// <summary>
        /// True when a cap room placed on the door at doorCenterVoxelPos would overlap a room or block another door.
        /// </summary>
        public bool CheckRoomOverlapsForCapping(RoomTemplate room, float rotation, Vector3 position, int doorIndex, Vector3 doorCenterVoxelPos)
        {
            Vector3Int cappedCell = DungeonBlueprint.CellKey(doorCenterVoxelPos);
            // An index outside the door list skips the alignment check, and only the overlap
            // checks below run.
            if (doorIndex >= 0 && doorIndex < room.Doors.Count)
            {
                // The cap's door must sit on the capped cell and face back into the capped door's room.
                DoorTemplate capDoor = room.Doors[doorIndex];
                if (DungeonBlueprint.CellKey(capDoor.GetDoorWorldPosition(position, rotation)) != cappedCell
                    || !blueprint.bodyVoxelGrid.ContainsKey(DungeonBlueprint.CellKey(capDoor.GetDoorTargetPosition(position, rotation))))
                {
                    return true;
                }
            }

            foreach (Vector3 offset in room.GetVoxelWorldOffsets(rotation))
            {
                Vector3Int cell = DungeonBlueprint.CellKey(position + offset);
                if (blueprint.bodyVoxelGrid.ContainsKey(cell))
                {
                    return true;
                }

                // The capped cell is where the cap's door stands, so filling it is expected.
                if (cell != cappedCell && blueprint.doorGrid.ContainsKey(cell))
                {
                    return true;
                }
            }

            return false;
        }

        private static OverlapResult Reject(DungeonGenerationContext context, OverlapResult result)
        {
            if (context != null)
            {
                context.PlacementsRejected++;
            }
            return result;
        }

        private bool TryMatchOpenDoor(RoomTemplate template, Vector3 position, float rotation, Vector3Int cell, int mainDoorIndex,
            OpenDoor sourceDoor, out int newDoorIndex, out OpenDoor match)
        {
            newDoorIndex = -1;
            match = null;

            List<DoorTemplate> doors = template.Doors;
            for (int i = 0; i < doors.Count; i++)
            {
                // The main door meets the source door and is handled by the caller, so it is never
                // used for a loop.
                if (i == mainDoorIndex || DungeonBlueprint.CellKey(doors[i].GetDoorWorldPosition(position, rotation)) != cell)
                {
                    continue;
                }

                Vector3Int newTargetCell = DungeonBlueprint.CellKey(doors[i].GetDoorTargetPosition(position, rotation));
                foreach (OpenDoor openDoor in blueprint.openDoors)
                {
                    // A match must face the new door exactly. The open door's target cell is this
                    // cell, and the new door's target cell is the open door's own cell. The source
                    // door never counts.
                    if (openDoor.Equals(sourceDoor)
                        || DungeonBlueprint.CellKey(openDoor.GetTargetVoxelPosition()) != cell
                        || DungeonBlueprint.CellKey(openDoor.GetWorldPosition()) != newTargetCell
                        || !AreDoorsCompatible(openDoor, doors[i]))
                    {
                        continue;
                    }

                    newDoorIndex = i;
                    match = openDoor;
                    return true;
                }
            }

            return false;
        }
    }
}
