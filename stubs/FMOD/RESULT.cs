// Stand-in for FMOD's RESULT codes (FMOD).
namespace FMOD
{
    public enum RESULT
    {
        OK,
        ERR_INVALID_HANDLE,
        ERR_INVALID_PARAM,
        ERR_EVENT_NOTFOUND,
        ERR_NOTREADY
    }
}
