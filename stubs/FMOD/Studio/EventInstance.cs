// Stand-in for FMOD Studio's EventInstance (FMOD.Studio): keeps playback state, parameters, 3D attributes, volume, pitch and timeline; makes no sound.
using System;

namespace FMOD.Studio
{
    public struct EventInstance
    {
        public IntPtr handle;

        public EventInstance(IntPtr ptr)
        {
            handle = ptr;
        }

        public bool isValid()
        {
            return Handles.TryGet(handle, out EventInstanceState _);
        }

        public void clearHandle()
        {
            handle = IntPtr.Zero;
        }

        public RESULT start()
        {
            if (!Handles.TryGet(handle, out EventInstanceState state))
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.Start();
            return RESULT.OK;
        }

        public RESULT stop(STOP_MODE mode)
        {
            if (!Handles.TryGet(handle, out EventInstanceState state))
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            // The mode is ignored and the instance stops at once. FMOD lets ALLOWFADEOUT pass
            // through the STOPPING state while the fade-out plays.
            state.Stop();
            return RESULT.OK;
        }

        public RESULT release()
        {
            if (!Handles.TryGet(handle, out EventInstanceState state))
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.Release();
            return RESULT.OK;
        }

        public RESULT getPlaybackState(out PLAYBACK_STATE state)
        {
            if (!Handles.TryGet(handle, out EventInstanceState instance))
            {
                state = PLAYBACK_STATE.STOPPED;
                return RESULT.ERR_INVALID_HANDLE;
            }
            // In this stub the state changes only through start and stop. An instance never ends
            // by itself and shows no STARTING or STOPPING step, unlike FMOD, which moves through
            // these on update.
            state = instance.State;
            return RESULT.OK;
        }

        public RESULT getDescription(out EventDescription description)
        {
            if (!Handles.TryGet(handle, out EventInstanceState state))
            {
                description = new EventDescription();
                return RESULT.ERR_INVALID_HANDLE;
            }
            description = new EventDescription(state.Description.Handle);
            return RESULT.OK;
        }

        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false)
        {
            if (!Handles.TryGet(handle, out EventInstanceState state))
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            if (string.IsNullOrEmpty(name) || float.IsNaN(value))
            {
                return RESULT.ERR_INVALID_PARAM;
            }
            // Any name is accepted and given an id, and the value is stored without clamping. FMOD
            // rejects names the event does not have and clamps values to the parameter's range.
            state.Description.Parameter(name);
            state.Parameters[name] = value;
            return RESULT.OK;
        }

        public RESULT getParameterByName(string name, out float value)
        {
            return getParameterByName(name, out value, out float _);
        }

        public RESULT getParameterByName(string name, out float value, out float finalvalue)
        {
            value = 0f;
            finalvalue = 0f;
            if (!Handles.TryGet(handle, out EventInstanceState state))
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            if (string.IsNullOrEmpty(name))
            {
                return RESULT.ERR_INVALID_PARAM;
            }
            state.Parameters.TryGetValue(name, out value);
            // The final value just copies the stored value, and seek speed is ignored. In FMOD the
            // final value also reflects seek speed, automation and modulation.
            finalvalue = value;
            return RESULT.OK;
        }

        public RESULT setParameterByID(PARAMETER_ID id, float value, bool ignoreseekspeed = false)
        {
            if (!Handles.TryGet(handle, out EventInstanceState state))
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            string name = state.Description.ParameterName(id);
            if (name == null || float.IsNaN(value))
            {
                return RESULT.ERR_INVALID_PARAM;
            }
            state.Parameters[name] = value;
            return RESULT.OK;
        }

        public RESULT getParameterByID(PARAMETER_ID id, out float value)
        {
            return getParameterByID(id, out value, out float _);
        }

        public RESULT getParameterByID(PARAMETER_ID id, out float value, out float finalvalue)
        {
            value = 0f;
            finalvalue = 0f;
            if (!Handles.TryGet(handle, out EventInstanceState state))
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            string name = state.Description.ParameterName(id);
            if (name == null)
            {
                return RESULT.ERR_INVALID_PARAM;
            }
            state.Parameters.TryGetValue(name, out value);
            finalvalue = value;
            return RESULT.OK;
        }

        public RESULT set3DAttributes(ATTRIBUTES_3D attributes)
        {
            if (!Handles.TryGet(handle, out EventInstanceState state))
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.Attributes = attributes;
            return RESULT.OK;
        }

        public RESULT get3DAttributes(out ATTRIBUTES_3D attributes)
        {
            if (!Handles.TryGet(handle, out EventInstanceState state))
            {
                attributes = new ATTRIBUTES_3D();
                return RESULT.ERR_INVALID_HANDLE;
            }
            attributes = state.Attributes;
            return RESULT.OK;
        }

        public RESULT setVolume(float volume)
        {
            if (!Handles.TryGet(handle, out EventInstanceState state))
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
            if (!Handles.TryGet(handle, out EventInstanceState state))
            {
                volume = 0f;
                return RESULT.ERR_INVALID_HANDLE;
            }
            volume = state.Volume;
            return RESULT.OK;
        }

        public RESULT setPitch(float pitch)
        {
            if (!Handles.TryGet(handle, out EventInstanceState state))
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            if (float.IsNaN(pitch) || pitch < 0f)
            {
                return RESULT.ERR_INVALID_PARAM;
            }
            state.SetPitch(pitch);
            return RESULT.OK;
        }

        public RESULT getPitch(out float pitch)
        {
            if (!Handles.TryGet(handle, out EventInstanceState state))
            {
                pitch = 0f;
                return RESULT.ERR_INVALID_HANDLE;
            }
            pitch = state.Pitch;
            return RESULT.OK;
        }

        public RESULT setPaused(bool paused)
        {
            if (!Handles.TryGet(handle, out EventInstanceState state))
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.SetPaused(paused);
            return RESULT.OK;
        }

        public RESULT getPaused(out bool paused)
        {
            if (!Handles.TryGet(handle, out EventInstanceState state))
            {
                paused = false;
                return RESULT.ERR_INVALID_HANDLE;
            }
            paused = state.Paused;
            return RESULT.OK;
        }

        public RESULT setTimelinePosition(int position)
        {
            if (!Handles.TryGet(handle, out EventInstanceState state))
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            if (position < 0)
            {
                return RESULT.ERR_INVALID_PARAM;
            }
            state.SetTimelinePosition(position);
            return RESULT.OK;
        }

        public RESULT getTimelinePosition(out int position)
        {
            if (!Handles.TryGet(handle, out EventInstanceState state))
            {
                position = 0;
                return RESULT.ERR_INVALID_HANDLE;
            }
            position = state.TimelinePosition;
            return RESULT.OK;
        }
    }
}
