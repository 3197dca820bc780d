// A stand-in for the game engine: Color32, the byte RGBA colour.
using System;

namespace UnityEngine
{
    /// <summary>
    /// A colour with red, green, blue and alpha as bytes 0..255.
    /// </summary>
    [Serializable]
    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>Each channel clamped to 0..1, scaled to 255 and rounded.</summary>
        public static implicit operator Color32(Color c)
        {
            return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        }

        /// <summary>Each channel divided by 255.</summary>
        public static implicit operator Color(Color32 c)
        {
            return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        }

        /// <summary>Formats as "RGBA(r, g, b, a)".</summary>
        public override string ToString()
        {
            return "RGBA(" + r + ", " + g + ", " + b + ", " + a + ")";
        }

        private static byte ToByte(float v)
        {
            return (byte)Math.Round(Mathf.Clamp01(v) * 255f);
        }
    }
}
