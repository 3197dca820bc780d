// A stand-in for the game engine: Plane, an infinite plane in 3D.
using System;

namespace UnityEngine
{
    /// <summary>
    /// An infinite plane: the points p with Dot(normal, p) + distance == 0.
    /// </summary>
    [Serializable]
    public struct Plane
    {
        [SerializeField]
        private Vector3 m_Normal;
        [SerializeField]
        private float m_Distance;

        /// <summary>The plane with the given normal (normalised) passing through inPoint.</summary>
        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            m_Normal = inNormal.normalized;
            m_Distance = -Vector3.Dot(m_Normal, inPoint);
        }

        /// <summary>The unit normal; points on its side are in front of the plane.</summary>
        public Vector3 normal
        {
            get { return m_Normal; }
        }

        /// <summary>The plane's distance from the origin along the normal, negated.</summary>
        public float distance
        {
            get { return m_Distance; }
        }

        /// <summary>The signed distance from the plane to the point (positive in front).</summary>
        public float GetDistanceToPoint(Vector3 point)
        {
            return Vector3.Dot(m_Normal, point) + m_Distance;
        }

        /// <summary>Formats as "(normal:(x, y, z), distance:d)".</summary>
        public override string ToString()
        {
            return "(normal:" + m_Normal + ", distance:" + m_Distance.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + ")";
        }
    }
}
