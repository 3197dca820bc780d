// A stand-in for the game engine: Texture2D, a size and its pixels; nothing is drawn.
namespace UnityEngine
{
    /// <summary>A 2D image.</summary>
    public class Texture2D : Object
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }

        public int height { get; }
    }
}
