/*
 * Voxel grid access: clearing, an occupancy test, reading and writing a voxel's state, and finding
 * the room at a position.
 */
using UnityEngine;

namespace DungeonGeneration
{
    public interface IVoxelManager
    {
        void Clear();
        bool IsVoxelOccupied(Vector3 worldPos);
        VoxelState GetVoxelState(Vector3 gridPos);
        void SetVoxelState(Vector3 pos, VoxelState state);
        RoomData GetRoomAtPosition(Vector3 worldPos);
    }
}
