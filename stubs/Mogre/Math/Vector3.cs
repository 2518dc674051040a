// Stand-in for Mogre.Vector3 (the Mogre renderer, Ogre3D for .NET): a 3D vector with Ogre's maths.
using System;
using System.Globalization;

namespace Mogre
{
    /// <summary>A 3D vector. Its only instance fields are x, y and z (callers assign them one by one on a fresh local).</summary>
    [Serializable]
    public struct Vector3 : IEquatable<Vector3>
    {
        public float x;
        public float y;
        public float z;

        public static readonly Vector3 ZERO = new Vector3(0, 0, 0);
        public static readonly Vector3 UNIT_X = new Vector3(1, 0, 0);
        public static readonly Vector3 UNIT_Y = new Vector3(0, 1, 0);
        public static readonly Vector3 UNIT_Z = new Vector3(0, 0, 1);
        public static readonly Vector3 UNIT_SCALE = new Vector3(1, 1, 1);

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return x;
                    case 1: return y;
                    case 2: return z;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        public float Length
        {
            get { return (float)System.Math.Sqrt(x * x + y * y + z * z); }
        }

        public float SquaredLength
        {
            get { return x * x + y * y + z * z; }
        }

        public float DotProduct(Vector3 v)
        {
            return x * v.x + y * v.y + z * v.z;
        }

        public Vector3 CrossProduct(Vector3 v)
        {
            return new Vector3(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x);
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
                z *= inv;
            }
            return length;
        }

        /// <summary>The shortest-arc rotation that turns this direction into dest. When the two point
        /// in opposite directions, the result is a half turn about fallbackAxis.</summary>
        public Quaternion GetRotationTo(Vector3 dest, Vector3 fallbackAxis)
        {
            Vector3 from = this;
            Vector3 to = dest;
            from.Normalise();
            to.Normalise();
            float cos = from.DotProduct(to);
            if (cos >= 1.0f)
                return Quaternion.IDENTITY;
            if (cos < 1e-6f - 1.0f)
                return new Quaternion(new Radian(Math.PI), fallbackAxis);
            // Half-angle form: w = cos(a/2), (x,y,z) = axis * sin(a/2), with |from x to| = sin(a).
            float s = (float)System.Math.Sqrt((1 + cos) * 2);
            Vector3 axis = from.CrossProduct(to) / s;
            Quaternion q = new Quaternion(s * 0.5f, axis.x, axis.y, axis.z);
            q.Normalise();
            return q;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator -(Vector3 v)
        {
            return new Vector3(-v.x, -v.y, -v.z);
        }

        public static Vector3 operator *(Vector3 v, float f)
        {
            return new Vector3(v.x * f, v.y * f, v.z * f);
        }

        public static Vector3 operator *(float f, Vector3 v)
        {
            return new Vector3(v.x * f, v.y * f, v.z * f);
        }

        public static Vector3 operator /(Vector3 v, float f)
        {
            float inv = 1.0f / f;
            return new Vector3(v.x * inv, v.y * inv, v.z * inv);
        }

        public static bool operator ==(Vector3 a, Vector3 b)
        {
            return a.x == b.x && a.y == b.y && a.z == b.z;
        }

        public static bool operator !=(Vector3 a, Vector3 b)
        {
            return !(a == b);
        }

        public bool Equals(Vector3 other)
        {
            return this == other;
        }

        public override bool Equals(object obj)
        {
            return obj is Vector3 && this == (Vector3)obj;
        }

        public override int GetHashCode()
        {
            return x.GetHashCode() ^ (y.GetHashCode() * 397) ^ (z.GetHashCode() * 7919);
        }

        /// <summary>Mogre's form, e.g. "Vector3(1, 2.5, -3)"; the game writes it into Python source.</summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "Vector3({0}, {1}, {2})", x, y, z);
        }
    }
}
