// Stand-in for FMOD Studio's PARAMETER_ID (FMOD.Studio).
namespace FMOD.Studio
{
    public struct PARAMETER_ID
    {
        public uint data1;
        public uint data2;
    }
}
