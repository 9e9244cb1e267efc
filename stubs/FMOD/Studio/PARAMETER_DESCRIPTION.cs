// Stand-in for FMOD Studio's PARAMETER_DESCRIPTION (FMOD.Studio).
namespace FMOD.Studio
{
    public struct PARAMETER_DESCRIPTION
    {
        public PARAMETER_ID id;
    }
}
