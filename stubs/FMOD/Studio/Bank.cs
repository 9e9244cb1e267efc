// Stand-in for FMOD Studio's Bank (FMOD.Studio): valid while loaded; lists the buses looked up in it.
using System;

namespace FMOD.Studio
{
    public struct Bank
    {
        public IntPtr handle;

        public Bank(IntPtr ptr)
        {
            handle = ptr;
        }

        public bool isValid()
        {
            return Handles.TryGet(handle, out BankState _);
        }

        public RESULT getPath(out string path)
        {
            if (!Handles.TryGet(handle, out BankState state))
            {
                path = null;
                return RESULT.ERR_INVALID_HANDLE;
            }
            path = "bank:/" + state.Name;
            return RESULT.OK;
        }

        public RESULT getBusCount(out int count)
        {
            if (!Handles.TryGet(handle, out BankState state))
            {
                count = 0;
                return RESULT.ERR_INVALID_HANDLE;
            }
            count = state.Buses.Count;
            return RESULT.OK;
        }

        public RESULT getBusList(out Bus[] array)
        {
            if (!Handles.TryGet(handle, out BankState state))
            {
                array = null;
                return RESULT.ERR_INVALID_HANDLE;
            }
            array = new Bus[state.Buses.Count];
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = new Bus(state.Buses[i].Handle);
            }
            return RESULT.OK;
        }
    }
}
