// Stand-in for Unity's Application (UnityEngine): data paths live in a folder the host sets.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        WebGLPlayer = 17
    }

    public static class Application
    {
        private static string _dataFolder = Path.Combine(Path.GetTempPath(), "unity-standin-data");

        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;

        // Stand-in only: the folder that holds persistentDataPath, temporaryCachePath and PlayerPrefs
        // (default: a folder in the system temp folder).
        public static void SetDataFolder(string folder)
        {
            _dataFolder = folder;
            PlayerPrefs.Reload();
        }

        internal static string DataFolder
        {
            get
            {
                Directory.CreateDirectory(_dataFolder);
                return _dataFolder;
            }
        }

        public static string streamingAssetsPath => Path.Combine(DataFolder, "StreamingAssets");

        public static string persistentDataPath
        {
            get
            {
                string p = Path.Combine(DataFolder, "persistent");
                Directory.CreateDirectory(p);
                return p;
            }
        }

        public static bool isPlaying => true;
        public static bool isFocused { get; internal set; } = true;
        /// <summary>
        /// These are fixed in this stub, whatever the host runs on: platform is always LinuxPlayer
        /// and systemLanguage is always English. Unity reports the real ones.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string version { get; set; } = "1.0";
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        /// <summary>
        /// This stub only stores the value. Unity paces frames to it, where -1 means the platform
        /// default.
        /// </summary>
        public static int targetFrameRate { get; set; } = -1;

        // Stand-in only: true once Application.Quit was called; the host ends its loop when it sees it.
        public static bool QuitRequested { get; private set; }

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null)
            {
                foreach (Func<bool> f in wantsToQuit.GetInvocationList())
                {
                    if (!f())
                    {
                        return;
                    }
                }
            }
            QuitRequested = true;
            quitting?.Invoke();
        }

        internal static void RaiseLog(string message, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(message, stackTrace, type);
        }

        internal static void RaiseFocus(bool focus)
        {
            isFocused = focus;
            focusChanged?.Invoke(focus);
        }
    }

    public enum SystemLanguage
    {
        Afrikaans = 0,
        Arabic = 1,
        Basque = 2,
        Belarusian = 3,
        Bulgarian = 4,
        Catalan = 5,
        Chinese = 6,
        Czech = 7,
        Danish = 8,
        Dutch = 9,
        English = 10,
        Estonian = 11,
        Faroese = 12,
        Finnish = 13,
        French = 14,
        German = 15,
        Greek = 16,
        Hebrew = 17,
        Hungarian = 18,
        Icelandic = 19,
        Indonesian = 20,
        Italian = 21,
        Japanese = 22,
        Korean = 23,
        Latvian = 24,
        Lithuanian = 25,
        Norwegian = 26,
        Polish = 27,
        Portuguese = 28,
        Romanian = 29,
        Russian = 30,
        SerboCroatian = 31,
        Slovak = 32,
        Slovenian = 33,
        Spanish = 34,
        Swedish = 35,
        Thai = 36,
        Turkish = 37,
        Ukrainian = 38,
        Vietnamese = 39,
        ChineseSimplified = 40,
        ChineseTraditional = 41,
        Hindi = 42,
        Unknown = 43
    }
}
