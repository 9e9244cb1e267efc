using UnityEngine;

namespace DungeonGeneration
{
    /// <summary>
    /// One grid cell of a room, in the room's local voxel coordinates.
    /// </summary>
    [System.Serializable]
    public class Voxel
    {
        /// <summary>
        /// This is local to the room. VoxelGridManager rotates and offsets it before it goes into
        /// the world grid.
        /// </summary>
        public Vector3 position;

        public Voxel()
        {
        }

        public Voxel(Vector3 position)
        {
            this.position = position;
        }
    }
}
