// Engine stand-in's Random.
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static System.Random generator = new System.Random();

        /// <summary>Restarts the sequence from a seed, so that a run can be repeated.</summary>
        public static void InitState(int seed)
        {
            generator = new System.Random(seed);
        }

        /// <summary>A number from 0 to 1, both included.</summary>
        public static float value => (float)(generator.Next() / (double)(int.MaxValue - 1));

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            return maxExclusive > minInclusive ? generator.Next(minInclusive, maxExclusive) : minInclusive;
        }

        /// <summary>A point inside the circle of radius 1, evenly spread.</summary>
        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = (float)(generator.NextDouble() * 2.0 * Math.PI);
                float radius = MathF.Sqrt(value);
                return new Vector2(radius * MathF.Cos(angle), radius * MathF.Sin(angle));
            }
        }

        /// <summary>A point on the sphere of radius 1, evenly spread.</summary>
        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f);
                float angle = (float)(generator.NextDouble() * 2.0 * Math.PI);
                float r = MathF.Sqrt(1f - z * z);
                return new Vector3(r * MathF.Cos(angle), r * MathF.Sin(angle), z);
            }
        }
    }
}
