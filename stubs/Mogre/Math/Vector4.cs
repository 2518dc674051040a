// Stand-in for Mogre.Vector4 (the Mogre renderer, Ogre3D for .NET): four floats, e.g. shader constants.
using System;
using System.Globalization;

namespace Mogre
{
    [Serializable]
    public struct Vector4 : IEquatable<Vector4>
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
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
                    case 3: return w;
                    default: throw new IndexOutOfRangeException();
                }
            }
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    case 3: w = value; break;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        public static bool operator ==(Vector4 a, Vector4 b)
        {
            return a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
        }

        public static bool operator !=(Vector4 a, Vector4 b)
        {
            return !(a == b);
        }

        public bool Equals(Vector4 other)
        {
            return this == other;
        }

        public override bool Equals(object obj)
        {
            return obj is Vector4 && this == (Vector4)obj;
        }

        public override int GetHashCode()
        {
            return x.GetHashCode() ^ (y.GetHashCode() * 397) ^ (z.GetHashCode() * 7919) ^ (w.GetHashCode() * 104729);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "Vector4({0}, {1}, {2}, {3})", x, y, z, w);
        }
    }
}
