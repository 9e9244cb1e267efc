// Stand-in for FMOD Studio's VCA (FMOD.Studio): keeps its volume.
using System;

namespace FMOD.Studio
{
    public struct VCA
    {
        public IntPtr handle;

        public VCA(IntPtr ptr)
        {
            handle = ptr;
        }

        public bool isValid()
        {
            return Handles.TryGet(handle, out VCAState _);
        }

        public RESULT getPath(out string path)
        {
            if (!Handles.TryGet(handle, out VCAState state))
            {
                path = null;
                return RESULT.ERR_INVALID_HANDLE;
            }
            path = state.Path;
            return RESULT.OK;
        }

        public RESULT setVolume(float volume)
        {
            if (!Handles.TryGet(handle, out VCAState state))
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            if (float.IsNaN(volume) || volume < 0f)
            {
                return RESULT.ERR_INVALID_PARAM;
            }
            // Only the stored value changes here, whereas in FMOD Studio the volume scales the
            // output of everything the VCA controls.
            state.Volume = volume;
            return RESULT.OK;
        }

        public RESULT getVolume(out float volume)
        {
            if (!Handles.TryGet(handle, out VCAState state))
            {
                volume = 0f;
                return RESULT.ERR_INVALID_HANDLE;
            }
            volume = state.Volume;
            return RESULT.OK;
        }
    }
}
