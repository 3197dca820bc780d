// A stand-in for the game engine: Screen, the size, safe area and orientation of a display the host chooses.
namespace UnityEngine
{
    /// <summary>How the display is turned.</summary>
    public enum ScreenOrientation
    {
        Portrait = 1,
        PortraitUpsideDown = 2,
        LandscapeLeft = 3,
        LandscapeRight = 4,
        AutoRotation = 5
    }

    /// <summary>The display: 1920 x 1080, the whole of it safe, unless the host sets otherwise.</summary>
    public static class Screen
    {
        private static Rect? safeAreaValue;

        /// <summary>The width in pixels.</summary>
        public static int width { get; private set; } = 1920;

        /// <summary>The height in pixels.</summary>
        public static int height { get; private set; } = 1080;

        /// <summary>The part of the screen free of notches and rounded corners, in pixels.</summary>
        public static Rect safeArea
        {
            get { return safeAreaValue ?? new Rect(0f, 0f, width, height); }
        }

        /// <summary>LandscapeLeft while the screen is at least as wide as it is tall, else Portrait.</summary>
        public static ScreenOrientation orientation
        {
            get { return width >= height ? ScreenOrientation.LandscapeLeft : ScreenOrientation.Portrait; }
        }

        /// <summary>Stand-in only, a host call: sets the screen size and its safe area (null for the whole screen).</summary>
        public static void SetStandIn(int width, int height, Rect? safeArea = null)
        {
            Screen.width = width;
            Screen.height = height;
            safeAreaValue = safeArea;
        }
    }
}
