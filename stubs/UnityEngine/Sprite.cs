// A stand-in for the game engine: Sprite, a part of a texture used by the UI.
namespace UnityEngine
{
    /// <summary>A rectangle of a texture with a pivot; nothing is drawn.</summary>
    public sealed class Sprite : Object
    {
        private Sprite() { }

        /// <summary>The texture the sprite is cut from.</summary>
        public Texture2D texture { get; private set; }

        /// <summary>A sprite over the given rectangle of a texture (pivot normalized); the stand-in keeps the texture.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture };
        }
    }
}
