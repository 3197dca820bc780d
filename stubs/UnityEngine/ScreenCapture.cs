// A stand-in for the game engine: ScreenCapture; nothing is rendered, so there is no picture to write.
namespace UnityEngine
{
    /// <summary>Takes screenshots; the stand-in renders nothing, so no file is written.</summary>
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename)
        {
        }
    }
}
