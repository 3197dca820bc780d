// A stand-in for the game engine: Mathf, the float maths helpers.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Float maths helpers, following the engine's documented behaviour.
    /// </summary>
    public static class Mathf
    {
        /// <summary>The number pi.</summary>
        public const float PI = (float)Math.PI;

        /// <summary>Multiply degrees by this to get radians.</summary>
        public const float Deg2Rad = PI * 2f / 360f;

        /// <summary>Multiply radians by this to get degrees.</summary>
        public const float Rad2Deg = 1f / Deg2Rad;

        /// <summary>The smallest positive float (float.Epsilon).</summary>
        public static readonly float Epsilon = float.Epsilon;

        public static float Sin(float f)
        {
            return (float)Math.Sin(f);
        }

        public static float Cos(float f)
        {
            return (float)Math.Cos(f);
        }

        public static float Asin(float f)
        {
            return (float)Math.Asin(f);
        }

        public static float Atan2(float y, float x)
        {
            return (float)Math.Atan2(y, x);
        }

        public static float Sqrt(float f)
        {
            return (float)Math.Sqrt(f);
        }

        public static float Pow(float f, float p)
        {
            return (float)Math.Pow(f, p);
        }

        public static float Exp(float power)
        {
            return (float)Math.Exp(power);
        }

        /// <summary>1 for zero and positive values, -1 for negative ones.</summary>
        public static float Sign(float f)
        {
            return f >= 0f ? 1f : -1f;
        }

        public static float Abs(float f)
        {
            return Math.Abs(f);
        }

        public static float Min(float a, float b)
        {
            return a < b ? a : b;
        }

        public static int Min(int a, int b)
        {
            return a < b ? a : b;
        }

        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        /// <summary>The largest of the values, or 0 when none are given.</summary>
        public static float Max(params float[] values)
        {
            if (values.Length == 0)
            {
                return 0f;
            }
            float m = values[0];
            for (int i = 1; i < values.Length; i++)
            {
                if (values[i] > m)
                {
                    m = values[i];
                }
            }
            return m;
        }

        public static int Max(int a, int b)
        {
            return a > b ? a : b;
        }

        /// <summary>Rounds to the nearest integer; halves go to the even integer.</summary>
        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f);
        }

        public static int FloorToInt(float f)
        {
            return (int)Math.Floor(f);
        }

        public static int CeilToInt(float f)
        {
            return (int)Math.Ceiling(f);
        }

        /// <summary>The smallest power of two at or above the value (0 for 0).</summary>
        public static int NextPowerOfTwo(int value)
        {
            value -= 1;
            value |= value >> 16;
            value |= value >> 8;
            value |= value >> 4;
            value |= value >> 2;
            value |= value >> 1;
            return value + 1;
        }

        public static float Clamp(float value, float min, float max)
        {
            if (value < min)
            {
                value = min;
            }
            else if (value > max)
            {
                value = max;
            }
            return value;
        }

        public static int Clamp(int value, int min, int max)
        {
            if (value < min)
            {
                value = min;
            }
            else if (value > max)
            {
                value = max;
            }
            return value;
        }

        public static float Clamp01(float value)
        {
            if (value < 0f)
            {
                return 0f;
            }
            return value > 1f ? 1f : value;
        }

        /// <summary>Interpolates from a to b, with t clamped to 0..1.</summary>
        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * Clamp01(t);
        }

        /// <summary>Where value lies between a and b, clamped to 0..1 (0 when a equals b).</summary>
        public static float InverseLerp(float a, float b, float value)
        {
            if (a != b)
            {
                return Clamp01((value - a) / (b - a));
            }
            return 0f;
        }

        /// <summary>Moves current towards target by at most maxDelta.</summary>
        public static float MoveTowards(float current, float target, float maxDelta)
        {
            if (Math.Abs(target - current) <= maxDelta)
            {
                return target;
            }
            return current + (target >= current ? 1f : -1f) * maxDelta;
        }

        /// <summary>Bounces t back and forth between 0 and length.</summary>
        public static float PingPong(float t, float length)
        {
            float twice = length * 2f;
            t = Clamp(t - (float)Math.Floor(t / twice) * twice, 0f, twice);
            return length - Math.Abs(t - length);
        }

        /// <summary>
        /// True when the two floats differ by less than a millionth of the larger magnitude
        /// (or by less than eight times the smallest float).
        /// </summary>
        public static bool Approximately(float a, float b)
        {
            return Math.Abs(b - a) < Math.Max(0.000001f * Math.Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8f);
        }

        /// <summary>
        /// Two-dimensional gradient noise, continuous and mostly within 0..1 (0.5 on whole-number points).
        /// </summary>
        public static float PerlinNoise(float x, float y)
        {
            int[] p = Permutation;
            double fx = Math.Floor(x);
            double fy = Math.Floor(y);
            int xi = (int)((long)fx & 255);
            int yi = (int)((long)fy & 255);
            double xf = x - fx;
            double yf = y - fy;
            double u = Fade(xf);
            double v = Fade(yf);
            int aa = p[p[xi] + yi];
            int ab = p[p[xi] + yi + 1];
            int ba = p[p[xi + 1] + yi];
            int bb = p[p[xi + 1] + yi + 1];
            double x1 = Lerp(Grad(aa, xf, yf), Grad(ba, xf - 1, yf), u);
            double x2 = Lerp(Grad(ab, xf, yf - 1), Grad(bb, xf - 1, yf - 1), u);
            double n = Lerp(x1, x2, v);
            return (float)((n + 1.0) * 0.5);
        }

        private static readonly int[] Permutation = BuildPermutation();

        private static int[] BuildPermutation()
        {
            // A fixed shuffle of 0..255 (its own small generator, so the noise never changes), doubled to skip wrapping.
            int[] table = new int[256];
            for (int i = 0; i < 256; i++)
            {
                table[i] = i;
            }
            uint state = 0x2545F491u;
            for (int i = 255; i > 0; i--)
            {
                state = state * 1664525u + 1013904223u;
                int j = (int)((state >> 8) % (uint)(i + 1));
                int swap = table[i];
                table[i] = table[j];
                table[j] = swap;
            }
            int[] p = new int[512];
            for (int i = 0; i < 512; i++)
            {
                p[i] = table[i & 255];
            }
            return p;
        }

        private static double Fade(double t)
        {
            return t * t * t * (t * (t * 6 - 15) + 10);
        }

        private static double Lerp(double a, double b, double t)
        {
            return a + t * (b - a);
        }

        private static double Grad(int hash, double x, double y)
        {
            // Eight unit-ish gradient directions; the result stays within -1..1 in two dimensions.
            switch (hash & 7)
            {
                case 0: return x + y;
                case 1: return -x + y;
                case 2: return x - y;
                case 3: return -x - y;
                case 4: return x;
                case 5: return -x;
                case 6: return y;
                default: return -y;
            }
        }
    }
}
