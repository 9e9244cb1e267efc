/*
 * Two states a voxel cell can take: air or obstacle.
 */
namespace DungeonGeneration
{
    public enum VoxelState
    {
        Air,
        Obstacle
    }
}
