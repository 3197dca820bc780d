// A stand-in for the game engine: Random, the shared random number source.
using System;

namespace UnityEngine
{
    /// <summary>
    /// The engine's shared random numbers, drawn from one System.Random with a fixed seed so runs repeat exactly.
    /// </summary>
    public static class Random
    {
        private static readonly System.Random Source = new System.Random(12345);

        /// <summary>A float between min and max, both inclusive.</summary>
        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * Value01();
        }

        /// <summary>An int from min (inclusive) to max (exclusive); min when they are equal.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive < maxExclusive)
            {
                return (int)(minInclusive + Source.NextInt64((long)maxExclusive - minInclusive));
            }
            if (minInclusive > maxExclusive)
            {
                // The engine swaps the roles: above max, up to and including min.
                return (int)(minInclusive - Source.NextInt64((long)minInclusive - maxExclusive));
            }
            return minInclusive;
        }

        /// <summary>A random point inside (or on) a sphere of radius 1.</summary>
        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 p = new Vector3(Value01() * 2f - 1f, Value01() * 2f - 1f, Value01() * 2f - 1f);
                    if (p.sqrMagnitude <= 1f)
                    {
                        return p;
                    }
                }
            }
        }

        private static float Value01()
        {
            // 0..1 with both ends reachable.
            const int steps = 1 << 24;
            return Source.Next(steps + 1) / (float)steps;
        }
    }
}
