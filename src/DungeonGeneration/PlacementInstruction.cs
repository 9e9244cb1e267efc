using System.Collections.Generic;
using UnityEngine;

namespace DungeonGeneration
{
    /// <summary>
    /// A room ready to be placed: where, turned how, which of its doors meets the source open door,
    /// and which of its other doors meet other open doors (loop connections).
    /// </summary>
    public class PlacementInstruction
    {
        public RoomTemplate roomTemplate;
        public Vector3 position;
        public float rotation;
        public int doorAIndex;
        public int doorBIndex;
        public string roomType;
        public RoomPlacementRule rule;
        public int depth;
        public OpenDoor sourceOpenDoor;
        public int sourceOpenDoorIndex;

        // New room door index -> (the open door it meets, that door's index in its own room)
        public Dictionary<int, (OpenDoor, int)> loopConnections = new Dictionary<int, (OpenDoor, int)>();

        public PlacementInstruction(RoomTemplate roomTemplate, Vector3 position, float rotation, int doorAIndex, int doorBIndex,
            string roomType, RoomPlacementRule rule, int depth, OpenDoor sourceOpenDoor, int sourceOpenDoorIndex)
        {
            this.roomTemplate = roomTemplate;
            this.position = position;
            this.rotation = rotation;
            this.doorAIndex = doorAIndex;
            // A negative doorBIndex falls back to the source door's index, or -1 when there is no
            // source door.
            this.doorBIndex = doorBIndex >= 0 ? doorBIndex : sourceOpenDoor?.DoorIndex ?? -1;
            // A null or empty roomType takes the template's type, and "" when there is no
            // template.
            this.roomType = string.IsNullOrEmpty(roomType) ? roomTemplate?.RoomType ?? "" : roomType;
            this.rule = rule;
            // Depth 0 or less is derived as the source room's depth + 1. A parent at depth 3 gives
            // 4, and no source node gives 0.
            this.depth = depth > 0 ? depth : (sourceOpenDoor?.ParentNode?.Depth ?? -1) + 1;
            this.sourceOpenDoor = sourceOpenDoor;
            this.sourceOpenDoorIndex = sourceOpenDoorIndex;
        }
    }
}
