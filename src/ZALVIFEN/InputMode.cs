/*
 * The two input modes: keyboard and mouse, or gamepad.
 */
namespace ZALVIFEN
{
    public enum InputMode
    {
        KBM,
        Gamepad
    }
}
