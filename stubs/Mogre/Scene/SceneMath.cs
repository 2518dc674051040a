// Stand-in for the Mogre renderer (Ogre3D for .NET): small maths the scene side needs beyond the
// public math types (component-wise products, box merging, nlerp, ray/triangle tests).
using System;
using System.Globalization;
using System.Xml;

namespace Mogre
{
    internal static class SceneMath
    {
        internal static Vector3 Mul(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        }

        /// <summary>The quaternion scaled to unit length; a zero quaternion stays as it is.</summary>
        internal static Quaternion Normalised(Quaternion q)
        {
            if (q.Dot(q) > 0)
                q.Normalise();
            return q;
        }

        /// <summary>Normalised linear interpolation (Ogre's Quaternion::nlerp).</summary>
        internal static Quaternion Nlerp(float t, Quaternion p, Quaternion q, bool shortestPath)
        {
            if (shortestPath && p.Dot(q) < 0)
                q = new Quaternion(-q.w, -q.x, -q.y, -q.z);
            Quaternion r = new Quaternion(p.w + t * (q.w - p.w), p.x + t * (q.x - p.x), p.y + t * (q.y - p.y), p.z + t * (q.z - p.z));
            return Normalised(r);
        }

        /// <summary>The smallest box around both; either may be null.</summary>
        internal static AxisAlignedBox Merge(AxisAlignedBox a, AxisAlignedBox b)
        {
            if (a == null)
                return b;
            if (b == null)
                return a;
            Vector3 amin = a.Minimum, amax = a.Maximum, bmin = b.Minimum, bmax = b.Maximum;
            return new AxisAlignedBox(
                System.Math.Min(amin.x, bmin.x), System.Math.Min(amin.y, bmin.y), System.Math.Min(amin.z, bmin.z),
                System.Math.Max(amax.x, bmax.x), System.Math.Max(amax.y, bmax.y), System.Math.Max(amax.z, bmax.z));
        }

        internal static AxisAlignedBox Copy(AxisAlignedBox b)
        {
            if (b == null)
                return null;
            Vector3 min = b.Minimum, max = b.Maximum;
            return new AxisAlignedBox(min.x, min.y, min.z, max.x, max.y, max.z);
        }

        /// <summary>
        /// Möller-Trumbore, both faces. Gives the ray parameter of the hit (for a unit direction,
        /// the distance), or a negative value when the ray misses.
        /// </summary>
        internal static float RayTriangle(Vector3 origin, Vector3 dir, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 e1 = b - a;
            Vector3 e2 = c - a;
            Vector3 p = dir.CrossProduct(e2);
            float det = e1.DotProduct(p);
            if (System.Math.Abs(det) < 1e-12f)
                return -1;
            float inv = 1.0f / det;
            Vector3 s = origin - a;
            float u = s.DotProduct(p) * inv;
            if (u < 0 || u > 1)
                return -1;
            Vector3 q = s.CrossProduct(e1);
            float v = dir.DotProduct(q) * inv;
            if (v < 0 || u + v > 1)
                return -1;
            return e2.DotProduct(q) * inv;
        }

        internal static float Attr(XmlElement e, string name, float fallback)
        {
            string s = e.GetAttribute(name);
            if (string.IsNullOrEmpty(s))
                return fallback;
            return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        internal static Vector3 XYZ(XmlElement e, float fallback)
        {
            if (e == null)
                return new Vector3(fallback, fallback, fallback);
            return new Vector3(Attr(e, "x", fallback), Attr(e, "y", fallback), Attr(e, "z", fallback));
        }

        /// <summary>An XML scale: x/y/z attributes or a single "factor".</summary>
        internal static Vector3 XmlScale(XmlElement e)
        {
            if (e == null)
                return Vector3.UNIT_SCALE;
            if (e.HasAttribute("factor"))
            {
                float f = Attr(e, "factor", 1);
                return new Vector3(f, f, f);
            }
            return XYZ(e, 1);
        }

        /// <summary>An XML rotation: an "angle" attribute in radians and an "axis" child.</summary>
        internal static Quaternion XmlRotation(XmlElement e)
        {
            if (e == null)
                return Quaternion.IDENTITY;
            float angle = Attr(e, "angle", 0);
            Vector3 axis = XYZ(e["axis"], 0);
            if (axis.Normalise() < 1e-08f)
                return Quaternion.IDENTITY;
            return new Quaternion(new Radian(angle), axis);
        }

        internal static float Parse(string s)
        {
            return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }

    internal static class ScenePtr
    {
        static long next;

        internal static long Next()
        {
            return System.Threading.Interlocked.Increment(ref next);
        }
    }
}
