/*
 * Outcome of a placement overlap check: clear, room collision, or blocked door.
 */
namespace DungeonGeneration
{
    public enum OverlapResult
    {
        None,
        BodyOverlap,
        BlocksExistingDoor
    }
}
