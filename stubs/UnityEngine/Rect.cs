// A stand-in for the game engine: Rect, the 2D rectangle.
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// A 2D rectangle given by its minimum corner (x, y) and its width and height.
    /// </summary>
    [Serializable]
    public struct Rect : IEquatable<Rect>
    {
        [SerializeField]
        private float m_XMin;
        [SerializeField]
        private float m_YMin;
        [SerializeField]
        private float m_Width;
        [SerializeField]
        private float m_Height;

        public Rect(float x, float y, float width, float height)
        {
            m_XMin = x;
            m_YMin = y;
            m_Width = width;
            m_Height = height;
        }

        /// <summary>The rectangle at the origin with no size.</summary>
        public static Rect zero { get { return new Rect(0f, 0f, 0f, 0f); } }

        public float x
        {
            get { return m_XMin; }
        }

        public float y
        {
            get { return m_YMin; }
        }

        public float width
        {
            get { return m_Width; }
        }

        public float height
        {
            get { return m_Height; }
        }

        /// <summary>The left edge (x).</summary>
        public float xMin
        {
            get { return m_XMin; }
        }

        /// <summary>The bottom edge (y).</summary>
        public float yMin
        {
            get { return m_YMin; }
        }

        /// <summary>The right edge (x + width).</summary>
        public float xMax
        {
            get { return m_XMin + m_Width; }
        }

        /// <summary>The top edge (y + height).</summary>
        public float yMax
        {
            get { return m_YMin + m_Height; }
        }

        /// <summary>The width and height.</summary>
        public Vector2 size
        {
            get { return new Vector2(m_Width, m_Height); }
        }

        /// <summary>Exact equality of position and size.</summary>
        public static bool operator ==(Rect lhs, Rect rhs)
        {
            return lhs.m_XMin == rhs.m_XMin && lhs.m_YMin == rhs.m_YMin && lhs.m_Width == rhs.m_Width && lhs.m_Height == rhs.m_Height;
        }

        public static bool operator !=(Rect lhs, Rect rhs)
        {
            return !(lhs == rhs);
        }

        public bool Equals(Rect other)
        {
            return m_XMin.Equals(other.m_XMin) && m_YMin.Equals(other.m_YMin) && m_Width.Equals(other.m_Width) && m_Height.Equals(other.m_Height);
        }

        public override bool Equals(object other)
        {
            return other is Rect r && Equals(r);
        }

        public override int GetHashCode()
        {
            return m_XMin.GetHashCode() ^ (m_Width.GetHashCode() << 2) ^ (m_YMin.GetHashCode() >> 2) ^ (m_Height.GetHashCode() >> 1);
        }

        /// <summary>Formats as "(x:0.00, y:0.00, width:0.00, height:0.00)".</summary>
        public override string ToString()
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return "(x:" + m_XMin.ToString("F2", c) + ", y:" + m_YMin.ToString("F2", c) + ", width:" + m_Width.ToString("F2", c) + ", height:" + m_Height.ToString("F2", c) + ")";
        }
    }
}
