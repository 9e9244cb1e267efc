using UnityEngine;

namespace DungeonGeneration
{
    /// <summary>
    /// A door of a room template, read from the room's RoomData.
    /// </summary>
    public class DoorTemplate : IDoor
    {
        public int DoorIndex { get; }
        public Vector3 LocalPosition { get; }
        public Vector3 LocalDirection { get; }
        public DoorType DoorType { get; }

        public DoorTemplate(int doorIndex, Vector3 localPosition, Vector3 localDirection, DoorType doorType)
        {
            DoorIndex = doorIndex;
            LocalPosition = localPosition;
            LocalDirection = localDirection;
            DoorType = doorType;
        }

        /// <summary>
        /// Rotates the local voxel position by the room's rotation, then adds the room's position.
        /// </summary>
        public Vector3 GetDoorWorldPosition(Vector3 roomPosition, float roomRotation)
        {
            return roomPosition + LocalPosition.GetVoxelWorldPos(roomRotation);
        }

        public Vector3 GetDoorWorldDirection(float roomRotation)
        {
            return LocalDirection.GetVoxelWorldDir(roomRotation);
        }

        /// <summary>
        /// The world position of the voxel in front of the door, where a connected room's door sits.
        /// </summary>
        public Vector3 GetDoorTargetPosition(Vector3 roomPosition, float roomRotation)
        {
            // Steps one voxel out along the door's world direction. For example, world position
            // (0,0,4), world direction (0,0,1) and VoxelScale 1 give (0,0,5).
            return GetDoorWorldPosition(roomPosition, roomRotation) + GetDoorWorldDirection(roomRotation) * DungeonGeneratorUtils.VoxelScale;
        }
    }
}
