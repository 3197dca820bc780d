// A stand-in for the game engine: ColorUtility, colour to hex text.
namespace UnityEngine
{
    /// <summary>
    /// Converts colours to HTML hex text.
    /// </summary>
    public static class ColorUtility
    {
        /// <summary>The colour as "RRGGBB" in upper-case hex (channels clamped and rounded to bytes).</summary>
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }
    }
}
