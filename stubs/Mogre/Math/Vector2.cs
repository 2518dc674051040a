// Stand-in for Mogre.Vector2 (the Mogre renderer, Ogre3D for .NET): a 2D vector with Ogre's maths.
using System;
using System.Globalization;

namespace Mogre
{
    [Serializable]
    public struct Vector2 : IEquatable<Vector2>
    {
        public float x;
        public float y;

        public static readonly Vector2 ZERO = new Vector2(0, 0);
        public static readonly Vector2 UNIT_X = new Vector2(1, 0);
        public static readonly Vector2 UNIT_Y = new Vector2(0, 1);

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float Length
        {
            get { return (float)System.Math.Sqrt(x * x + y * y); }
        }

        public float DotProduct(Vector2 v)
        {
            return x * v.x + y * v.y;
        }

        /// <summary>Scales this vector to unit length (a zero vector stays zero) and returns its former length.</summary>
        public float Normalise()
        {
            float length = Length;
            if (length > 1e-08f)
            {
                float inv = 1.0f / length;
                x *= inv;
                y *= inv;
            }
            return length;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x + b.x, a.y + b.y);
        }

        public static Vector2 operator -(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x - b.x, a.y - b.y);
        }

        public static Vector2 operator -(Vector2 v)
        {
            return new Vector2(-v.x, -v.y);
        }

        public static Vector2 operator *(Vector2 v, float f)
        {
            return new Vector2(v.x * f, v.y * f);
        }

        public static Vector2 operator *(float f, Vector2 v)
        {
            return new Vector2(v.x * f, v.y * f);
        }

        public static Vector2 operator /(Vector2 v, float f)
        {
            float inv = 1.0f / f;
            return new Vector2(v.x * inv, v.y * inv);
        }

        public static bool operator ==(Vector2 a, Vector2 b)
        {
            return a.x == b.x && a.y == b.y;
        }

        public static bool operator !=(Vector2 a, Vector2 b)
        {
            return !(a == b);
        }

        public bool Equals(Vector2 other)
        {
            return this == other;
        }

        public override bool Equals(object obj)
        {
            return obj is Vector2 && this == (Vector2)obj;
        }

        public override int GetHashCode()
        {
            return x.GetHashCode() ^ (y.GetHashCode() * 397);
        }

        /// <summary>Mogre's form, e.g. "Vector2(1, 2.5)"; the game writes it into Python source.</summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "Vector2({0}, {1})", x, y);
        }
    }
}
