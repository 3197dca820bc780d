// A stand-in for the game engine: Bounds, the axis-aligned box.
using System;

namespace UnityEngine
{
    /// <summary>
    /// An axis-aligned box given by its centre and its extents (half its size).
    /// </summary>
    [Serializable]
    public struct Bounds : IEquatable<Bounds>
    {
        [SerializeField]
        private Vector3 m_Center;
        [SerializeField]
        private Vector3 m_Extents;

        /// <summary>A box around center with the whole size given.</summary>
        public Bounds(Vector3 center, Vector3 size)
        {
            m_Center = center;
            m_Extents = size * 0.5f;
        }

        public Vector3 center
        {
            get { return m_Center; }
        }

        /// <summary>The whole size of the box (twice the extents).</summary>
        public Vector3 size
        {
            get { return m_Extents * 2f; }
        }

        /// <summary>Half the size of the box.</summary>
        public Vector3 extents
        {
            get { return m_Extents; }
        }

        /// <summary>The minimal corner (center - extents).</summary>
        public Vector3 min
        {
            get { return m_Center - m_Extents; }
        }

        /// <summary>The maximal corner (center + extents).</summary>
        public Vector3 max
        {
            get { return m_Center + m_Extents; }
        }

        private void SetMinMax(Vector3 min, Vector3 max)
        {
            m_Extents = (max - min) * 0.5f;
            m_Center = min + m_Extents;
        }

        /// <summary>Grows the box to include the point.</summary>
        public void Encapsulate(Vector3 point)
        {
            SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
        }

        /// <summary>Grows the box to include the other box.</summary>
        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.center - bounds.extents);
            Encapsulate(bounds.center + bounds.extents);
        }

        /// <summary>Whether two boxes overlap (touching counts).</summary>
        public bool Intersects(Bounds bounds)
        {
            return min.x <= bounds.max.x && max.x >= bounds.min.x && min.y <= bounds.max.y && max.y >= bounds.min.y && min.z <= bounds.max.z && max.z >= bounds.min.z;
        }

        public bool Equals(Bounds other)
        {
            return m_Center.Equals(other.m_Center) && m_Extents.Equals(other.m_Extents);
        }

        public override bool Equals(object other)
        {
            return other is Bounds b && Equals(b);
        }

        public override int GetHashCode()
        {
            return m_Center.GetHashCode() ^ (m_Extents.GetHashCode() << 2);
        }

        /// <summary>Formats as "Center: (x, y, z), Extents: (x, y, z)".</summary>
        public override string ToString()
        {
            return "Center: " + m_Center + ", Extents: " + m_Extents;
        }
    }
}
