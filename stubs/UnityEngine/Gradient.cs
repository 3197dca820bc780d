// A stand-in for the game engine: Gradient, a colour and alpha ramp over 0..1, with its keys.
using System;
using System.Linq;

namespace UnityEngine
{
    /// <summary>A colour at a time of a gradient.</summary>
    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    /// <summary>An alpha at a time of a gradient.</summary>
    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    /// <summary>
    /// Colour keys and alpha keys over 0..1, blended linearly between keys and held before the first and
    /// after the last. A new gradient is white and opaque (two keys of each, at 0 and 1).
    /// </summary>
    [Serializable]
    public class Gradient
    {
        [SerializeField] private GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] private GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        /// <summary>The colour keys, sorted by time (a copy).</summary>
        public GradientColorKey[] colorKeys
        {
            get { return (GradientColorKey[])m_ColorKeys.Clone(); }
            set { m_ColorKeys = Sorted(value); }
        }

        /// <summary>Sets both sets of keys.</summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_ColorKeys = Sorted(colorKeys);
            m_AlphaKeys = Sorted(alphaKeys);
        }

        /// <summary>The colour at a time: r, g, b from the colour keys, a from the alpha keys.</summary>
        public Color Evaluate(float time)
        {
            Color c = Color.white;
            int n = m_ColorKeys.Length;
            if (n > 0) {
                int i = 0;
                while (i < n && m_ColorKeys[i].time < time)
                    i++;
                if (i == 0)
                    c = m_ColorKeys[0].color;
                else if (i == n)
                    c = m_ColorKeys[n - 1].color;
                else {
                    GradientColorKey a = m_ColorKeys[i - 1];
                    GradientColorKey b = m_ColorKeys[i];
                    c = Color.Lerp(a.color, b.color, Fraction(a.time, b.time, time));
                }
            }
            float alpha = 1f;
            int m = m_AlphaKeys.Length;
            if (m > 0) {
                int j = 0;
                while (j < m && m_AlphaKeys[j].time < time)
                    j++;
                if (j == 0)
                    alpha = m_AlphaKeys[0].alpha;
                else if (j == m)
                    alpha = m_AlphaKeys[m - 1].alpha;
                else {
                    GradientAlphaKey a = m_AlphaKeys[j - 1];
                    GradientAlphaKey b = m_AlphaKeys[j];
                    alpha = Mathf.Lerp(a.alpha, b.alpha, Fraction(a.time, b.time, time));
                }
            }
            return new Color(c.r, c.g, c.b, alpha);
        }

        private static float Fraction(float from, float to, float time)
        {
            return to > from ? (time - from) / (to - from) : 1f;
        }

        private static T[] Sorted<T>(T[] keys)
        {
            return keys == null ? new T[0] : keys.OrderBy(KeyTime).ToArray();
        }

        private static float KeyTime<T>(T key)
        {
            return key is GradientColorKey c ? c.time : ((GradientAlphaKey)(object)key).time;
        }
    }
}
