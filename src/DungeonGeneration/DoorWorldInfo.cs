using UnityEngine;

namespace DungeonGeneration
{
    /// <summary>
    /// A door of a placed room in world space: the voxel it sits in, the way it faces and the voxel in front of it.
    /// </summary>
    public struct DoorWorldInfo
    {
        public Vector3 WorldPosition;
        public Vector3 WorldDirection;
        public Vector3 TargetPosition;

        /// <summary>
        /// Stores the three values as given; TargetPosition is not derived from the other two here.
        /// </summary>
        public DoorWorldInfo(Vector3 worldPosition, Vector3 worldDirection, Vector3 targetPosition)
        {
            WorldPosition = worldPosition;
            WorldDirection = worldDirection;
            TargetPosition = targetPosition;
        }
    }
}
