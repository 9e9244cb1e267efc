/*
 * The three states a prop can be in, stored as a byte.
 */
namespace ZALVIFEN
{
    public enum PropState : byte
    {
        Idle,
        BeingHeld,
        InInventory
    }
}
