// Stand-in for Unity's Time (UnityEngine). Advanced only by PlayerLoop.Step, never by the wall clock.
namespace UnityEngine
{
    public static class Time
    {
        private static float _timeScale = 1f;
        private static float _fixedDeltaTime = 0.02f;
        internal static bool InFixedStep;
        internal static double TimeD;
        internal static double UnscaledTimeD;
        internal static double FixedTimeD;
        internal static double RealtimeD;
        internal static float FrameDelta;
        internal static float UnscaledFrameDelta;

        public static float time => InFixedStep ? (float)FixedTimeD : (float)TimeD;
        public static double timeAsDouble => InFixedStep ? FixedTimeD : TimeD;
        public static float unscaledTime => (float)UnscaledTimeD;
        public static double unscaledTimeAsDouble => UnscaledTimeD;
        public static float fixedTime => (float)FixedTimeD;
        public static float realtimeSinceStartup => (float)RealtimeD;
        public static float timeSinceLevelLoad => (float)(TimeD - LevelLoadTime);
        public static float deltaTime => InFixedStep ? _fixedDeltaTime * 1f : FrameDelta;
        public static float unscaledDeltaTime => UnscaledFrameDelta;
        public static int frameCount { get; internal set; }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        internal static double LevelLoadTime;

        public static float fixedDeltaTime
        {
            get => _fixedDeltaTime;
            set => _fixedDeltaTime = value > 0.0001f ? value : 0.0001f;
        }

        public static float timeScale
        {
            get => _timeScale;
            set => _timeScale = value < 0f ? 0f : value;
        }

        internal static void ResetAll()
        {
            _timeScale = 1f;
            _fixedDeltaTime = 0.02f;
            InFixedStep = false;
            TimeD = 0.0;
            UnscaledTimeD = 0.0;
            FixedTimeD = 0.0;
            RealtimeD = 0.0;
            FrameDelta = 0f;
            UnscaledFrameDelta = 0f;
            LevelLoadTime = 0.0;
            frameCount = 0;
        }
    }
}
