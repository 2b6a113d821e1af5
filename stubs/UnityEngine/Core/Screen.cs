// Stand-in for UnityEngine.Screen and Cursor: a fixed display, state kept for the code to read back.
namespace UnityEngine
{
    public enum CursorLockMode { None, Locked, Confined }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        public override string ToString() => width + " x " + height;
    }

    public static class Screen
    {
        /// <summary>
        /// Starts at 1920 by 1080 at 60 Hz whatever the display, where Unity reports the real one.
        /// </summary>
        private static Resolution current = new Resolution { width = 1920, height = 1080, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
        public static int width => current.width;
        public static int height => current.height;
        /// <summary>
        /// Fixed at 96, where Unity reads the display.
        /// </summary>
        public static float dpi => 96f;
        public static Resolution currentResolution => current;
        public static Resolution[] resolutions { get; } =
        {
            new Resolution { width = 1280, height = 720, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } },
            new Resolution { width = 1920, height = 1080, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } },
        };
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static bool fullScreen { get => fullScreenMode != FullScreenMode.Windowed; set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        /// <summary>
        /// Applies at once; Unity applies it at the next frame.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode mode)
        {
            current = new Resolution { width = width, height = height, refreshRateRatio = current.refreshRateRatio };
            fullScreenMode = mode;
        }
        public static void SetResolution(int width, int height, bool fullscreen) => SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
