// Stand-in for FMOD Studio's STOP_MODE (FMOD.Studio).
namespace FMOD.Studio
{
    public enum STOP_MODE
    {
        ALLOWFADEOUT,
        IMMEDIATE
    }
}
