using UnityEngine;

namespace DungeonGeneration
{
    /// <summary>
    /// A door of a placed room that nothing is connected to yet.
    /// Two open doors are equal when they are the same door of the same placed room.
    /// </summary>
    public class OpenDoor : IDoor
    {
        public PlacedRoom PlacedParentRoom { get; }
        public DoorTemplate DoorTemplate { get; }
        public PlacedNode ParentNode { get; }

        public int DoorIndex => DoorTemplate.DoorIndex;
        public DoorType DoorType => DoorTemplate.DoorType;
        public Vector3 LocalPosition => DoorTemplate.LocalPosition;
        public Vector3 LocalDirection => DoorTemplate.LocalDirection;
        /// <summary>
        /// Worked out from the parent room's rotation on every read, so it follows any later change
        /// to that rotation.
        /// </summary>
        public Vector3 WorldDirection => DoorTemplate.GetDoorWorldDirection(PlacedParentRoom.Rotation);

        public OpenDoor(PlacedRoom placedParentRoom, DoorTemplate doorTemplate, PlacedNode parentNode)
        {
            PlacedParentRoom = placedParentRoom;
            DoorTemplate = doorTemplate;
            ParentNode = parentNode;
        }

        /// <summary>
        /// World position of the voxel the door sits in.
        /// </summary>
        public Vector3 GetWorldPosition()
        {
            return DoorTemplate.GetDoorWorldPosition(PlacedParentRoom.Position, PlacedParentRoom.Rotation);
        }

        /// <summary>
        /// World position of the voxel in front of the door.
        /// </summary>
        public Vector3 GetTargetVoxelPosition()
        {
            return DoorTemplate.GetDoorTargetPosition(PlacedParentRoom.Position, PlacedParentRoom.Rotation);
        }

        /// <summary>
        /// The door in world space, with the room moved by an offset and turned by an extra rotation.
        /// </summary>
        public DoorWorldInfo GetDoorWorldInfo(Vector3 offset, float extraRotation)
        {
            // The offset and extra rotation are only applied to this result; the room and the door
            // are left unchanged.
            Vector3 roomPosition = PlacedParentRoom.Position + offset;
            float rotation = PlacedParentRoom.Rotation + extraRotation;
            return new DoorWorldInfo(
                DoorTemplate.GetDoorWorldPosition(roomPosition, rotation),
                DoorTemplate.GetDoorWorldDirection(rotation),
                DoorTemplate.GetDoorTargetPosition(roomPosition, rotation));
        }

        public override bool Equals(object obj)
        {
            // The room is compared by reference, not by RoomId, and the template is not compared.
            // Two rooms that share an id stay distinct.
            return obj is OpenDoor other && ReferenceEquals(other.PlacedParentRoom, PlacedParentRoom) && other.DoorIndex == DoorIndex;
        }

        public override int GetHashCode()
        {
            // Equal doors share one room and so one RoomId, which keeps the hash consistent with
            // Equals. A null room hashes as id 0. Example: room 3, door 2 gives 3 * 397 = 1191,
            // and 1191 ^ 2 = 1189.
            return (PlacedParentRoom?.RoomId ?? 0) * 397 ^ DoorIndex;
        }

        public override string ToString()
        {
            return $"OpenDoor {DoorIndex} of room {PlacedParentRoom?.RoomId}";
        }
    }
}
