// Stand-in for Mogre.Matrix4 (the Mogre renderer, Ogre3D for .NET): a 4x4 transform with Ogre's conventions.
namespace Mogre
{
    /// <summary>A 4x4 matrix acting on column vectors, indexed [row, column]; the translation is in
    /// column 3. new Matrix4() is all zeros.</summary>
    public class Matrix4
    {
        private readonly float[,] m = new float[4, 4];

        public float this[int row, int col]
        {
            get { return m[row, col]; }
            set { m[row, col] = value; }
        }

        /// <summary>a * b applies b first, then a.</summary>
        public static Matrix4 operator *(Matrix4 a, Matrix4 b)
        {
            Matrix4 result = new Matrix4();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    result.m[r, c] = a.m[r, 0] * b.m[0, c] + a.m[r, 1] * b.m[1, c] + a.m[r, 2] * b.m[2, c] + a.m[r, 3] * b.m[3, c];
            return result;
        }

        /// <summary>Transforms the point v (w = 1) and divides by the resulting w.</summary>
        public static Vector3 operator *(Matrix4 mat, Vector3 v)
        {
            float[,] m = mat.m;
            float invW = 1.0f / (m[3, 0] * v.x + m[3, 1] * v.y + m[3, 2] * v.z + m[3, 3]);
            return new Vector3(
                (m[0, 0] * v.x + m[0, 1] * v.y + m[0, 2] * v.z + m[0, 3]) * invW,
                (m[1, 0] * v.x + m[1, 1] * v.y + m[1, 2] * v.z + m[1, 3]) * invW,
                (m[2, 0] * v.x + m[2, 1] * v.y + m[2, 2] * v.z + m[2, 3]) * invW);
        }

        /// <summary>The general inverse (Gauss-Jordan elimination with partial pivoting).
        /// A singular matrix gives non-finite entries.</summary>
        public Matrix4 Inverse()
        {
            // Unlike Ogre, which inverts by cofactor expansion in float, this stub runs
            // Gauss-Jordan elimination in double and rounds each entry to float at the end, so its
            // results can differ from Ogre's in the last bits.
            double[,] a = new double[4, 8];
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                    a[r, c] = m[r, c];
                a[r, 4 + r] = 1;
            }

            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 4; r++)
                    if (System.Math.Abs(a[r, col]) > System.Math.Abs(a[pivot, col]))
                        pivot = r;
                if (pivot != col)
                {
                    for (int c = 0; c < 8; c++)
                    {
                        double t = a[col, c];
                        a[col, c] = a[pivot, c];
                        a[pivot, c] = t;
                    }
                }

                double inv = 1.0 / a[col, col];
                for (int c = 0; c < 8; c++)
                    a[col, c] *= inv;
                for (int r = 0; r < 4; r++)
                {
                    if (r == col)
                        continue;
                    double f = a[r, col];
                    if (f == 0)
                        continue;
                    for (int c = 0; c < 8; c++)
                        a[r, c] -= f * a[col, c];
                }
            }

            Matrix4 result = new Matrix4();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    result.m[r, c] = (float)a[r, 4 + c];
            return result;
        }

        /// <summary>The inverse of an affine matrix (last row 0, 0, 0, 1): inverts the 3x3 part and
        /// maps the translation back through it.</summary>
        public Matrix4 InverseAffine()
        {
            // Inverse of the 3x3 part = adjugate / determinant.
            float m00 = m[0, 0], m01 = m[0, 1], m02 = m[0, 2];
            float m10 = m[1, 0], m11 = m[1, 1], m12 = m[1, 2];
            float m20 = m[2, 0], m21 = m[2, 1], m22 = m[2, 2];

            float c00 = m11 * m22 - m12 * m21;
            float c10 = m12 * m20 - m10 * m22;
            float c20 = m10 * m21 - m11 * m20;
            float invDet = 1.0f / (m00 * c00 + m01 * c10 + m02 * c20);

            Matrix4 result = new Matrix4();
            float[,] r = result.m;
            r[0, 0] = c00 * invDet;
            r[0, 1] = (m02 * m21 - m01 * m22) * invDet;
            r[0, 2] = (m01 * m12 - m02 * m11) * invDet;
            r[1, 0] = c10 * invDet;
            r[1, 1] = (m00 * m22 - m02 * m20) * invDet;
            r[1, 2] = (m02 * m10 - m00 * m12) * invDet;
            r[2, 0] = c20 * invDet;
            r[2, 1] = (m01 * m20 - m00 * m21) * invDet;
            r[2, 2] = (m00 * m11 - m01 * m10) * invDet;

            float t0 = m[0, 3], t1 = m[1, 3], t2 = m[2, 3];
            for (int row = 0; row < 3; row++)
                r[row, 3] = -(r[row, 0] * t0 + r[row, 1] * t1 + r[row, 2] * t2);
            r[3, 3] = 1;
            return result;
        }

        /// <summary>Sets this matrix to translate * rotate * scale (scale applied first).</summary>
        public void MakeTransform(Vector3 position, Vector3 scale, Quaternion orientation)
        {
            Matrix3 rot = orientation.ToRotationMatrix();
            for (int r = 0; r < 3; r++)
            {
                m[r, 0] = rot[r, 0] * scale.x;
                m[r, 1] = rot[r, 1] * scale.y;
                m[r, 2] = rot[r, 2] * scale.z;
                m[r, 3] = position[r];
            }
            m[3, 0] = 0;
            m[3, 1] = 0;
            m[3, 2] = 0;
            m[3, 3] = 1;
        }

        public Vector3 GetTrans()
        {
            return new Vector3(m[0, 3], m[1, 3], m[2, 3]);
        }

        /// <summary>A pure translation matrix.</summary>
        public static Matrix4 GetTrans(Vector3 v)
        {
            Matrix4 result = new Matrix4();
            for (int i = 0; i < 4; i++)
                result.m[i, i] = 1;
            result.m[0, 3] = v.x;
            result.m[1, 3] = v.y;
            result.m[2, 3] = v.z;
            return result;
        }

        public Matrix3 Extract3x3Matrix()
        {
            Matrix3 result = new Matrix3();
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    result[r, c] = m[r, c];
            return result;
        }
    }
}
