/*
 * Enumerates six kinds of room piece, from wall to window.
 */
namespace DungeonGeneration
{
    public enum PieceType
    {
        Wall,
        Floor,
        Ceiling,
        Door,
        Pillar,
        Window
    }
}
