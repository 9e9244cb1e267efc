// Stand-in for FMOD's VECTOR (FMOD).
namespace FMOD
{
    public struct VECTOR
    {
        public float x;
        public float y;
        public float z;
    }
}
