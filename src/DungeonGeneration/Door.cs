using UnityEngine;

namespace DungeonGeneration
{
    /// <summary>
    /// A door of a room, in the room's local voxel coordinates: the voxel it sits in and the direction it leads out to.
    /// </summary>
    [System.Serializable]
    public class Door : IDoor
    {
        public Vector3 position;
        public Vector3 direction;
        public RoomData parent;
        public DoorType doorType;

        [Tooltip("Optional transform whose position is used to place the spawned door")]
        public Transform referenceTransform;

        [Tooltip("Local offset applied to the spawned door")]
        public Vector3 spawnLocalOffset;

        /// <summary>
        /// Not serialized, so it is only set at runtime. The builder fills it when a prefab is
        /// spawned for this door, and FindBestMatchingDoor skips doors that already have one.
        /// </summary>
        [System.NonSerialized] public GameObject spawnedDoor;

        public DoorType DoorType => doorType;
        public Vector3 LocalPosition => position;
        public Vector3 LocalDirection => direction;

        public Door()
        {
        }

        public Door(Vector3 position, Vector3 direction, RoomData parent, DoorType doorType)
        {
            this.position = position;
            this.direction = direction;
            this.parent = parent;
            this.doorType = doorType;
        }
    }
}
