/*
 * Enumerates one neutral option and four direction preferences by name.
 */
namespace DungeonGeneration
{
    public enum PathfindingBias
    {
        None,
        PreferVertical,
        PreferHorizontal,
        AvoidVertical,
        PreferDiagonal
    }
}
