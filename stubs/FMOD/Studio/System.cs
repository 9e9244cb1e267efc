// Stand-in for FMOD Studio's System (FMOD.Studio): global parameters and the list of loaded banks.
using System;

namespace FMOD.Studio
{
    public struct System
    {
        public IntPtr handle;

        public System(IntPtr ptr)
        {
            handle = ptr;
        }

        public bool isValid()
        {
            return handle != IntPtr.Zero && handle == StudioState.SystemHandle;
        }

        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false)
        {
            if (!isValid())
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            if (string.IsNullOrEmpty(name) || float.IsNaN(value))
            {
                return RESULT.ERR_INVALID_PARAM;
            }
            // Any name is stored and ignoreseekspeed is ignored, whereas FMOD Studio returns an
            // error for a name that is not a defined global parameter.
            StudioState.GlobalParameters[name] = value;
            return RESULT.OK;
        }

        public RESULT getParameterByName(string name, out float value)
        {
            value = 0f;
            if (!isValid())
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            if (string.IsNullOrEmpty(name))
            {
                return RESULT.ERR_INVALID_PARAM;
            }
            // A name that was never set gives OK and 0 here, where FMOD Studio returns an error.
            StudioState.GlobalParameters.TryGetValue(name, out value);
            return RESULT.OK;
        }

        public RESULT getBankCount(out int count)
        {
            if (!isValid())
            {
                count = 0;
                return RESULT.ERR_INVALID_HANDLE;
            }
            count = StudioState.Banks.Count;
            return RESULT.OK;
        }

        public RESULT getBankList(out Bank[] array)
        {
            if (!isValid())
            {
                array = null;
                return RESULT.ERR_INVALID_HANDLE;
            }
            array = new Bank[StudioState.Banks.Count];
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = new Bank(StudioState.Banks[i].Handle);
            }
            return RESULT.OK;
        }
    }
}
