// Stand-in for FMOD Studio's PLAYBACK_STATE (FMOD.Studio).
namespace FMOD.Studio
{
    public enum PLAYBACK_STATE
    {
        PLAYING,
        SUSTAINING,
        STOPPED,
        STARTING,
        STOPPING
    }
}
