/*
 * Plain enum numbered from zero, so the default value is Listening.
 */
namespace ZALVIFEN
{
    public enum XiLanHuaActivatedSubState
    {
        Listening,
        Processing,
        Cooldown
    }
}
