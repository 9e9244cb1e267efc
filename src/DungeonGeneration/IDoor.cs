/*
 * Exposes a door only through its DoorType.
 */
namespace DungeonGeneration
{
    public interface IDoor
    {
        DoorType DoorType { get; }
    }
}
