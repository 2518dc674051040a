// Stand-in for Mogre.Matrix3 (the Mogre renderer, Ogre3D for .NET): a 3x3 matrix (rotation part of a transform).
namespace Mogre
{
    /// <summary>A 3x3 matrix acting on column vectors, indexed [row, column].</summary>
    public class Matrix3
    {
        private readonly float[,] m = new float[3, 3];

        public float this[int row, int col]
        {
            get { return m[row, col]; }
            set { m[row, col] = value; }
        }

        public static Vector3 operator *(Matrix3 mat, Vector3 v)
        {
            return new Vector3(
                mat.m[0, 0] * v.x + mat.m[0, 1] * v.y + mat.m[0, 2] * v.z,
                mat.m[1, 0] * v.x + mat.m[1, 1] * v.y + mat.m[1, 2] * v.z,
                mat.m[2, 0] * v.x + mat.m[2, 1] * v.y + mat.m[2, 2] * v.z);
        }

        /// <summary>Makes the columns orthonormal in place (Gram-Schmidt: column 0 keeps its direction,
        /// column 1 loses its part along column 0, column 2 its parts along columns 0 and 1).</summary>
        public void Orthonormalize()
        {
            for (int c = 0; c < 3; c++)
            {
                for (int prev = 0; prev < c; prev++)
                {
                    float dot = m[0, prev] * m[0, c] + m[1, prev] * m[1, c] + m[2, prev] * m[2, c];
                    for (int r = 0; r < 3; r++)
                        m[r, c] -= dot * m[r, prev];
                }
                float inv = 1.0f / (float)System.Math.Sqrt(m[0, c] * m[0, c] + m[1, c] * m[1, c] + m[2, c] * m[2, c]);
                for (int r = 0; r < 3; r++)
                    m[r, c] *= inv;
            }
        }
    }
}
