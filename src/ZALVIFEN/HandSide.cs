/*
 * Which hand: left or right.
 */
namespace ZALVIFEN
{
    public enum HandSide
    {
        Left,
        Right
    }
}
