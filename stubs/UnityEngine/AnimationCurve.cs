// A stand-in for the game engine: AnimationCurve and Keyframe, a curve of keys evaluated by Hermite interpolation.
using System;

namespace UnityEngine
{
    /// <summary>One key of a curve: a time, a value and the slopes arriving at and leaving it.</summary>
    [Serializable]
    public struct Keyframe
    {
        [SerializeField] internal float m_Time;
        [SerializeField] internal float m_Value;
        [SerializeField] internal float m_InTangent;
        [SerializeField] internal float m_OutTangent;

        /// <summary>A key at the time with the value and flat (zero) tangents.</summary>
        public Keyframe(float time, float value)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = 0f;
            m_OutTangent = 0f;
        }

        internal Keyframe(float time, float value, float inTangent, float outTangent)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = inTangent;
            m_OutTangent = outTangent;
        }
    }

    /// <summary>
    /// A curve through keys sorted by time. Between two keys it is the cubic Hermite spline given by their values
    /// and tangents; before the first key and after the last it holds their values.
    /// </summary>
    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] private Keyframe[] m_Curve = new Keyframe[0];

        private AnimationCurve()
        {
        }

        /// <summary>A curve through the keys (sorted by time).</summary>
        public AnimationCurve(params Keyframe[] keys)
        {
            m_Curve = keys == null ? new Keyframe[0] : (Keyframe[])keys.Clone();
            Array.Sort(m_Curve, (a, b) => a.m_Time.CompareTo(b.m_Time));
        }

        /// <summary>A straight line from (timeStart, valueStart) to (timeEnd, valueEnd).</summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        /// <summary>The curve's value at the time (0 for a curve without keys).</summary>
        public float Evaluate(float time)
        {
            Keyframe[] keys = m_Curve;
            if (keys == null || keys.Length == 0)
                return 0f;
            if (time <= keys[0].m_Time)
                return keys[0].m_Value;
            int last = keys.Length - 1;
            if (time >= keys[last].m_Time)
                return keys[last].m_Value;

            int i = 0;
            while (time >= keys[i + 1].m_Time)
                i++;
            Keyframe k0 = keys[i], k1 = keys[i + 1];
            float dt = k1.m_Time - k0.m_Time;
            if (dt <= 0f || float.IsInfinity(k0.m_OutTangent) || float.IsInfinity(k1.m_InTangent))
                return k0.m_Value;

            float s = (time - k0.m_Time) / dt;
            float s2 = s * s, s3 = s2 * s;
            float h00 = 2f * s3 - 3f * s2 + 1f;
            float h10 = s3 - 2f * s2 + s;
            float h01 = -2f * s3 + 3f * s2;
            float h11 = s3 - s2;
            return h00 * k0.m_Value + h10 * dt * k0.m_OutTangent + h01 * k1.m_Value + h11 * dt * k1.m_InTangent;
        }
    }
}
