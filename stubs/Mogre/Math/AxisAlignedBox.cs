// Stand-in for Mogre.AxisAlignedBox (the Mogre renderer, Ogre3D for .NET): a box given by its two extreme corners.
using System;
using System.Globalization;

namespace Mogre
{
    /// <summary>An axis-aligned box. It is a class: Scale and Transform change it in place, so whoever
    /// hands out a box it keeps must hand out a copy.</summary>
    [Serializable]
    public class AxisAlignedBox
    {
        /// <summary>Corners: far = -z, near = +z, left = -x, right = +x, bottom = -y, top = +y.</summary>
        public enum CornerEnum
        {
            FAR_LEFT_BOTTOM = 0,
            FAR_LEFT_TOP = 1,
            FAR_RIGHT_TOP = 2,
            FAR_RIGHT_BOTTOM = 3,
            NEAR_RIGHT_TOP = 4,
            NEAR_LEFT_TOP = 5,
            NEAR_LEFT_BOTTOM = 6,
            NEAR_RIGHT_BOTTOM = 7,
        }

        private Vector3 minimum;
        private Vector3 maximum;

        public AxisAlignedBox(float minX, float minY, float minZ, float maxX, float maxY, float maxZ)
        {
            minimum = new Vector3(minX, minY, minZ);
            maximum = new Vector3(maxX, maxY, maxZ);
        }

        public Vector3 Minimum
        {
            get { return minimum; }
        }

        public Vector3 Maximum
        {
            get { return maximum; }
        }

        public Vector3 Center
        {
            get { return (minimum + maximum) * 0.5f; }
        }

        public Vector3 HalfSize
        {
            get { return (maximum - minimum) * 0.5f; }
        }

        public Vector3 GetCorner(CornerEnum corner)
        {
            switch (corner)
            {
                case CornerEnum.FAR_LEFT_BOTTOM: return new Vector3(minimum.x, minimum.y, minimum.z);
                case CornerEnum.FAR_LEFT_TOP: return new Vector3(minimum.x, maximum.y, minimum.z);
                case CornerEnum.FAR_RIGHT_TOP: return new Vector3(maximum.x, maximum.y, minimum.z);
                case CornerEnum.FAR_RIGHT_BOTTOM: return new Vector3(maximum.x, minimum.y, minimum.z);
                case CornerEnum.NEAR_RIGHT_TOP: return new Vector3(maximum.x, maximum.y, maximum.z);
                case CornerEnum.NEAR_LEFT_TOP: return new Vector3(minimum.x, maximum.y, maximum.z);
                case CornerEnum.NEAR_LEFT_BOTTOM: return new Vector3(minimum.x, minimum.y, maximum.z);
                case CornerEnum.NEAR_RIGHT_BOTTOM: return new Vector3(maximum.x, minimum.y, maximum.z);
                default: throw new ArgumentOutOfRangeException("corner");
            }
        }

        /// <summary>Multiplies both corners component-wise by s (so it scales about the origin).</summary>
        public void Scale(Vector3 s)
        {
            minimum = new Vector3(minimum.x * s.x, minimum.y * s.y, minimum.z * s.z);
            maximum = new Vector3(maximum.x * s.x, maximum.y * s.y, maximum.z * s.z);
        }

        /// <summary>Replaces this box by the smallest axis-aligned box around its 8 transformed corners.</summary>
        public void Transform(Matrix4 matrix)
        {
            Vector3 newMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 newMax = new Vector3(-float.MaxValue, -float.MaxValue, -float.MaxValue);
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = matrix * GetCorner((CornerEnum)i);
                newMin = new Vector3(System.Math.Min(newMin.x, p.x), System.Math.Min(newMin.y, p.y), System.Math.Min(newMin.z, p.z));
                newMax = new Vector3(System.Math.Max(newMax.x, p.x), System.Math.Max(newMax.y, p.y), System.Math.Max(newMax.z, p.z));
            }
            minimum = newMin;
            maximum = newMax;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "AxisAlignedBox(min={0}, max={1})", minimum, maximum);
        }
    }
}
