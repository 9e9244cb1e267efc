// Stand-in for Unity's Screen (UnityEngine): keeps the values set on it.
namespace UnityEngine
{
    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }

        public override string ToString() => width + " x " + height;
    }

    public static class Screen
    {
        private static int _width = 1920;
        private static int _height = 1080;

        public static int width => _width;
        public static int height => _height;
        public static bool fullScreen { get; set; } = true;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        // The one display mode there is: the current screen size.
        public static Resolution[] resolutions => new[] { new Resolution { width = _width, height = _height } };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            _width = width;
            _height = height;
            fullScreenMode = fullscreenMode;
            fullScreen = fullscreenMode != FullScreenMode.Windowed;
        }

        /// <summary>
        /// fullScreenMode is left unchanged here, unlike Unity, where this overload switches
        /// between FullScreenWindow and Windowed.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            _width = width;
            _height = height;
            fullScreen = fullscreen;
        }
    }
}
