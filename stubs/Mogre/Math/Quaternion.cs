// Stand-in for Mogre.Quaternion (the Mogre renderer, Ogre3D for .NET): a rotation, w first, with Ogre's maths.
using System;
using System.Globalization;

namespace Mogre
{
    /// <summary>A rotation quaternion. new Quaternion() is all zeros; IDENTITY is (1, 0, 0, 0).</summary>
    [Serializable]
    public struct Quaternion : IEquatable<Quaternion>
    {
        public float w;
        public float x;
        public float y;
        public float z;

        public static readonly Quaternion IDENTITY = new Quaternion(1, 0, 0, 0);
        public static readonly Quaternion ZERO = new Quaternion(0, 0, 0, 0);

        public Quaternion(float w, float x, float y, float z)
        {
            this.w = w;
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>Rotation by angle about axis (axis should be unit length).</summary>
        public Quaternion(Radian angle, Vector3 axis)
        {
            float half = 0.5f * angle.ValueRadians;
            float sin = (float)System.Math.Sin(half);
            w = (float)System.Math.Cos(half);
            x = sin * axis.x;
            y = sin * axis.y;
            z = sin * axis.z;
        }

        /// <summary>The rotation whose local X, Y and Z axes are the given (orthonormal) vectors.</summary>
        public Quaternion(Vector3 xAxis, Vector3 yAxis, Vector3 zAxis)
        {
            Matrix3 rot = new Matrix3();
            for (int r = 0; r < 3; r++)
            {
                rot[r, 0] = xAxis[r];
                rot[r, 1] = yAxis[r];
                rot[r, 2] = zAxis[r];
            }
            w = x = y = z = 0;
            FromRotationMatrix(rot);
        }

        public float Dot(Quaternion q)
        {
            return w * q.w + x * q.x + y * q.y + z * q.z;
        }

        /// <summary>Scales to unit length and returns the squared length it had before (as Ogre does).</summary>
        public float Normalise()
        {
            float norm = Dot(this);
            float factor = 1.0f / (float)System.Math.Sqrt(norm);
            w *= factor;
            x *= factor;
            y *= factor;
            z *= factor;
            return norm;
        }

        /// <summary>The inverse rotation (conjugate over squared length); ZERO for a zero quaternion.</summary>
        public Quaternion Inverse()
        {
            float norm = Dot(this);
            if (norm > 0.0f)
            {
                float inv = 1.0f / norm;
                return new Quaternion(w * inv, -x * inv, -y * inv, -z * inv);
            }
            return ZERO;
        }

        public Matrix3 ToRotationMatrix()
        {
            float tx = x + x, ty = y + y, tz = z + z;
            float twx = tx * w, twy = ty * w, twz = tz * w;
            float txx = tx * x, txy = ty * x, txz = tz * x;
            float tyy = ty * y, tyz = tz * y, tzz = tz * z;

            Matrix3 rot = new Matrix3();
            rot[0, 0] = 1.0f - (tyy + tzz);
            rot[0, 1] = txy - twz;
            rot[0, 2] = txz + twy;
            rot[1, 0] = txy + twz;
            rot[1, 1] = 1.0f - (txx + tzz);
            rot[1, 2] = tyz - twx;
            rot[2, 0] = txz - twy;
            rot[2, 1] = tyz + twx;
            rot[2, 2] = 1.0f - (txx + tyy);
            return rot;
        }

        /// <summary>Sets this quaternion from a rotation matrix.</summary>
        public void FromRotationMatrix(Matrix3 rot)
        {
            float trace = rot[0, 0] + rot[1, 1] + rot[2, 2];
            if (trace > 0.0f)
            {
                float root = (float)System.Math.Sqrt(trace + 1.0f);   // 2w
                w = 0.5f * root;
                root = 0.5f / root;                                     // 1/(4w)
                x = (rot[2, 1] - rot[1, 2]) * root;
                y = (rot[0, 2] - rot[2, 0]) * root;
                z = (rot[1, 0] - rot[0, 1]) * root;
                return;
            }

            // w is small: start from the largest diagonal element for precision.
            int i = 0;
            if (rot[1, 1] > rot[0, 0])
                i = 1;
            if (rot[2, 2] > rot[i, i])
                i = 2;
            int j = (i + 1) % 3;
            int k = (j + 1) % 3;

            float r = (float)System.Math.Sqrt(rot[i, i] - rot[j, j] - rot[k, k] + 1.0f);
            float[] v = new float[3];
            v[i] = 0.5f * r;
            r = 0.5f / r;
            w = (rot[k, j] - rot[j, k]) * r;
            v[j] = (rot[j, i] + rot[i, j]) * r;
            v[k] = (rot[k, i] + rot[i, k]) * r;
            x = v[0];
            y = v[1];
            z = v[2];
        }

        /// <summary>The local X, Y and Z axes of this rotation (the columns of its rotation matrix).</summary>
        public void ToAxes(out Vector3[] axes)
        {
            Matrix3 rot = ToRotationMatrix();
            axes = new Vector3[3];
            for (int c = 0; c < 3; c++)
                axes[c] = new Vector3(rot[0, c], rot[1, c], rot[2, c]);
        }

        /// <summary>Spherical linear interpolation from p (t = 0) to q (t = 1). With shortestPath, q is
        /// negated when that turns the shorter way. Nearly equal rotations are blended linearly.</summary>
        public static Quaternion Slerp(float t, Quaternion p, Quaternion q, bool shortestPath)
        {
            float cos = p.Dot(q);
            if (cos < 0.0f && shortestPath)
            {
                cos = -cos;
                q = new Quaternion(-q.w, -q.x, -q.y, -q.z);
            }

            float c0, c1;
            if (System.Math.Abs(cos) < 1 - 1e-03f)
            {
                float sin = (float)System.Math.Sqrt(1 - cos * cos);
                float angle = (float)System.Math.Atan2(sin, cos);
                c0 = (float)System.Math.Sin((1.0f - t) * angle) / sin;
                c1 = (float)System.Math.Sin(t * angle) / sin;
                return Blend(c0, p, c1, q);
            }

            Quaternion result = Blend(1.0f - t, p, t, q);
            result.Normalise();
            return result;
        }

        private static Quaternion Blend(float a, Quaternion p, float b, Quaternion q)
        {
            return new Quaternion(a * p.w + b * q.w, a * p.x + b * q.x, a * p.y + b * q.y, a * p.z + b * q.z);
        }

        /// <summary>Hamilton product: a * b applies b first, then a.</summary>
        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z,
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x);
        }

        /// <summary>Rotates v by this (unit) quaternion.</summary>
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + 2w (u x v) + 2 u x (u x v), with u the vector part.
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 uv = u.CrossProduct(v);
            Vector3 uuv = u.CrossProduct(uv);
            return v + uv * (2.0f * q.w) + uuv * 2.0f;
        }

        public static bool operator ==(Quaternion a, Quaternion b)
        {
            return a.w == b.w && a.x == b.x && a.y == b.y && a.z == b.z;
        }

        public static bool operator !=(Quaternion a, Quaternion b)
        {
            return !(a == b);
        }

        public bool Equals(Quaternion other)
        {
            return this == other;
        }

        public override bool Equals(object obj)
        {
            return obj is Quaternion && this == (Quaternion)obj;
        }

        public override int GetHashCode()
        {
            return w.GetHashCode() ^ (x.GetHashCode() * 397) ^ (y.GetHashCode() * 7919) ^ (z.GetHashCode() * 104729);
        }

        /// <summary>Mogre's form, w first, e.g. "Quaternion(1, 0, 0, 0)"; the game writes it into Python source.</summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "Quaternion({0}, {1}, {2}, {3})", w, x, y, z);
        }
    }
}
