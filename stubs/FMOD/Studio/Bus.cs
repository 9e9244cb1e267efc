// Stand-in for FMOD Studio's Bus (FMOD.Studio): keeps volume, mute and paused.
using System;

namespace FMOD.Studio
{
    public struct Bus
    {
        public IntPtr handle;

        public Bus(IntPtr ptr)
        {
            handle = ptr;
        }

        public bool isValid()
        {
            return Handles.TryGet(handle, out BusState _);
        }

        public RESULT getPath(out string path)
        {
            if (!Handles.TryGet(handle, out BusState state))
            {
                path = null;
                return RESULT.ERR_INVALID_HANDLE;
            }
            path = state.Path;
            return RESULT.OK;
        }

        /// <summary>
        /// Setters only store the value here. Pausing, muting or changing the volume of this bus
        /// affects no event, whereas FMOD applies these to every event routed through the bus.
        /// </summary>
        public RESULT setVolume(float volume)
        {
            if (!Handles.TryGet(handle, out BusState state))
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            if (float.IsNaN(volume) || volume < 0f)
            {
                return RESULT.ERR_INVALID_PARAM;
            }
            state.Volume = volume;
            return RESULT.OK;
        }

        public RESULT getVolume(out float volume)
        {
            if (!Handles.TryGet(handle, out BusState state))
            {
                volume = 0f;
                return RESULT.ERR_INVALID_HANDLE;
            }
            volume = state.Volume;
            return RESULT.OK;
        }

        public RESULT setMute(bool mute)
        {
            if (!Handles.TryGet(handle, out BusState state))
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.Mute = mute;
            return RESULT.OK;
        }

        public RESULT getMute(out bool mute)
        {
            if (!Handles.TryGet(handle, out BusState state))
            {
                mute = false;
                return RESULT.ERR_INVALID_HANDLE;
            }
            mute = state.Mute;
            return RESULT.OK;
        }

        public RESULT setPaused(bool paused)
        {
            if (!Handles.TryGet(handle, out BusState state))
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.Paused = paused;
            return RESULT.OK;
        }

        public RESULT getPaused(out bool paused)
        {
            if (!Handles.TryGet(handle, out BusState state))
            {
                paused = false;
                return RESULT.ERR_INVALID_HANDLE;
            }
            paused = state.Paused;
            return RESULT.OK;
        }
    }
}
