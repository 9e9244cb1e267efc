// Stand-in for FMOD's native handle table (FMOD): maps the IntPtr handles held by the API structs to their state.
using System;
using System.Collections.Generic;

namespace FMOD
{
    internal static class Handles
    {
        private static readonly Dictionary<IntPtr, object> _objects = new Dictionary<IntPtr, object>();
        private static long _next;

        public static IntPtr Add(object state)
        {
            var handle = new IntPtr(++_next);
            _objects[handle] = state;
            return handle;
        }

        public static bool TryGet<T>(IntPtr handle, out T state) where T : class
        {
            if (handle != IntPtr.Zero && _objects.TryGetValue(handle, out object found) && found is T typed)
            {
                state = typed;
                return true;
            }
            state = null;
            return false;
        }

        public static void Remove(IntPtr handle)
        {
            _objects.Remove(handle);
        }

        public static void Clear()
        {
            _objects.Clear();
        }
    }
}
