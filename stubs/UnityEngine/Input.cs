// Stand-in for Unity's legacy Input and KeyCode (UnityEngine): key states come from the host.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Clear = 12,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        Delete = 127,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325
    }

    public static class Input
    {
        private static readonly Dictionary<KeyCode, int> _downFrame = new Dictionary<KeyCode, int>();
        private static readonly Dictionary<KeyCode, int> _upFrame = new Dictionary<KeyCode, int>();
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();

        private static int ChangeFrame => PlayerLoop.InFrame ? Time.frameCount : Time.frameCount + 1;

        // Stand-in only: the host presses (true) or releases (false) a key; GetKeyDown/GetKeyUp see the change
        // during the frame it happens in (or the next frame, if set between frames).
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed && _held.Add(key))
            {
                _downFrame[key] = ChangeFrame;
            }
            else if (!pressed && _held.Remove(key))
            {
                _upFrame[key] = ChangeFrame;
            }
        }

        public static bool GetKey(KeyCode key) => _held.Contains(key);

        /// <summary>
        /// A key pressed and released between two frames never reports down here, because it is no
        /// longer held; Unity reports both GetKeyDown and GetKeyUp for that frame.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => _held.Contains(key) && _downFrame.TryGetValue(key, out int f) && f == Time.frameCount;

        public static bool GetKeyUp(KeyCode key) => !_held.Contains(key) && _upFrame.TryGetValue(key, out int f) && f == Time.frameCount;

        public static bool anyKey => _held.Count > 0;

        public static bool anyKeyDown
        {
            get
            {
                foreach (KeyCode k in _held)
                {
                    if (_downFrame.TryGetValue(k, out int f) && f == Time.frameCount)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        internal static void Reset()
        {
            _downFrame.Clear();
            _upFrame.Clear();
            _held.Clear();
        }
    }
}
