// A stand-in for the game engine: Texture and Texture2D, a size and its pixels; nothing is drawn.
using System;

namespace UnityEngine
{
    /// <summary>How a texture's pixels are stored.</summary>
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    /// <summary>How a texture is sampled outside 0..1.</summary>
    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    /// <summary>The base of every texture.</summary>
    public class Texture : Object
    {
        /// <summary>How the texture is sampled outside 0..1 (Repeat by default).</summary>
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>A 2D image whose pixels scripts can write.</summary>
    public class Texture2D : Texture
    {
        private Color32[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        /// <summary>A texture of the given size and format, with or without mipmaps.</summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height)
        {
        }

        public int width { get; }

        public int height { get; }

        /// <summary>Sets every pixel, row by row from the bottom-left; the array must hold width x height colours.</summary>
        public void SetPixels32(Color32[] colors)
        {
            if (pixels == null)
                throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
            if (colors == null || colors.Length != pixels.Length)
                throw new ArgumentException("Texture2D.SetPixels32: the array must hold width x height colours.");
            Array.Copy(colors, pixels, pixels.Length);
        }

        /// <summary>Uploads the pixels; makeNoLongerReadable drops the script-side copy, so they can no longer be written.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (pixels == null)
                throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
            if (makeNoLongerReadable)
                pixels = null;
        }
    }
}
