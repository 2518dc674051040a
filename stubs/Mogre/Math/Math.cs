// Stand-in for Mogre.Math (the Mogre renderer, Ogre3D for .NET): float maths helpers, static members only.
namespace Mogre
{
    public static class Math
    {
        public const float PI = 3.14159265358979323846f;

        private static readonly System.Random random = new System.Random();

        public static float Sin(float radians)
        {
            return (float)System.Math.Sin(radians);
        }

        public static float Cos(float radians)
        {
            return (float)System.Math.Cos(radians);
        }

        public static float Sqrt(float value)
        {
            return (float)System.Math.Sqrt(value);
        }

        /// <summary>Arc cosine; the argument is clamped to [-1, 1], so the result is in [0, PI].</summary>
        public static Radian ACos(float value)
        {
            if (value <= -1.0f)
                return new Radian(PI);
            if (value >= 1.0f)
                return new Radian(0);
            return new Radian((float)System.Math.Acos(value));
        }

        public static float Ceil(float value)
        {
            return (float)System.Math.Ceiling(value);
        }

        /// <summary>A uniformly random value between low and high.</summary>
        public static float RangeRandom(float low, float high)
        {
            return (high - low) * (float)random.NextDouble() + low;
        }

        /// <summary>Whether p lies in the triangle a, b, c (either winding). Points on an edge, within a
        /// small tolerance, count as inside.</summary>
        public static bool PointInTri2D(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            // The side of p relative to each edge is the sign of the 2D cross product; p is inside
            // when no two edges see it on opposite sides (near-zero values are ignored).
            int sides = EdgeSide(a, b, p) | EdgeSide(b, c, p) | EdgeSide(c, a, p);
            return sides != 3;
        }

        // 1: left of from->to, 2: right of it, 0: (nearly) on its line.
        private static int EdgeSide(Vector2 from, Vector2 to, Vector2 p)
        {
            float cross = (to.x - from.x) * (p.y - from.y) - (to.y - from.y) * (p.x - from.x);
            if (System.Math.Abs(cross) <= 1e-3f)
                return 0;
            return cross > 0 ? 1 : 2;
        }
    }
}
