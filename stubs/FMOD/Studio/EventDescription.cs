// Stand-in for FMOD Studio's EventDescription (FMOD.Studio).
using System;

namespace FMOD.Studio
{
    public struct EventDescription
    {
        public IntPtr handle;

        public EventDescription(IntPtr ptr)
        {
            handle = ptr;
        }

        public bool isValid()
        {
            return Handles.TryGet(handle, out EventDescriptionState _);
        }

        public RESULT getID(out GUID id)
        {
            if (!Handles.TryGet(handle, out EventDescriptionState state))
            {
                id = new GUID();
                return RESULT.ERR_INVALID_HANDLE;
            }
            id = state.Id;
            return RESULT.OK;
        }

        public RESULT getPath(out string path)
        {
            if (!Handles.TryGet(handle, out EventDescriptionState state))
            {
                path = null;
                return RESULT.ERR_INVALID_HANDLE;
            }
            path = state.Path;
            return path == null ? RESULT.ERR_EVENT_NOTFOUND : RESULT.OK;
        }

        public RESULT getLength(out int length)
        {
            if (!Handles.TryGet(handle, out EventDescriptionState state))
            {
                length = 0;
                return RESULT.ERR_INVALID_HANDLE;
            }
            // In this stub the length is always 0 and isOneshot always gives false. FMOD reports
            // the event's authored length and one-shot status.
            length = state.LengthMs;
            return RESULT.OK;
        }

        public RESULT isOneshot(out bool oneshot)
        {
            if (!Handles.TryGet(handle, out EventDescriptionState state))
            {
                oneshot = false;
                return RESULT.ERR_INVALID_HANDLE;
            }
            oneshot = state.IsOneshot;
            return RESULT.OK;
        }

        public RESULT getParameterDescriptionByName(string name, out PARAMETER_DESCRIPTION parameter)
        {
            parameter = new PARAMETER_DESCRIPTION();
            if (!Handles.TryGet(handle, out EventDescriptionState state))
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            if (string.IsNullOrEmpty(name))
            {
                return RESULT.ERR_INVALID_PARAM;
            }
            // Any non-empty name gets an id made up for this event, so an unknown parameter still
            // gives OK. FMOD returns ERR_EVENT_NOTFOUND for a name the event lacks.
            parameter.id = state.Parameter(name);
            return RESULT.OK;
        }

        public RESULT createInstance(out EventInstance instance)
        {
            if (!Handles.TryGet(handle, out EventDescriptionState state))
            {
                instance = new EventInstance();
                return RESULT.ERR_INVALID_HANDLE;
            }
            instance = new EventInstance(new EventInstanceState(state).Handle);
            return RESULT.OK;
        }
    }
}
