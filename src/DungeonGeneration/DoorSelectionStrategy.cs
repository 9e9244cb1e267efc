/*
 * Names four door selection strategies: a shuffle, two depth orders, distance.
 */
namespace DungeonGeneration
{
    public enum DoorSelectionStrategy
    {
        Shuffle,
        LowDepthFirst,
        HighDepthFirst,
        LowDistanceFirst
    }
}
