// Stand-in for Mogre.Ray (the Mogre renderer, Ogre3D for .NET): a half-line from an origin along a direction.
namespace Mogre
{
    public struct Ray
    {
        private Vector3 origin;
        private Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction;
        }

        public Vector3 Origin
        {
            get { return origin; }
        }

        public Vector3 Direction
        {
            get { return direction; }
        }

        /// <summary>Slab test. first: whether the ray meets the box; second: the ray parameter t of the
        /// first hit (the point is Origin + t * Direction), 0 when the origin is inside the box.</summary>
        public Pair<bool, float> Intersects(AxisAlignedBox box)
        {
            Vector3 min = box.Minimum;
            Vector3 max = box.Maximum;
            float tNear = 0;
            float tFar = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = origin[axis];
                float d = direction[axis];
                if (System.Math.Abs(d) < 1e-12f)
                {
                    if (o < min[axis] || o > max[axis])
                        return new Pair<bool, float>(false, 0);
                    continue;
                }
                float t1 = (min[axis] - o) / d;
                float t2 = (max[axis] - o) / d;
                if (t1 > t2)
                {
                    float t = t1;
                    t1 = t2;
                    t2 = t;
                }
                if (t1 > tNear)
                    tNear = t1;
                if (t2 < tFar)
                    tFar = t2;
                if (tNear > tFar)
                    return new Pair<bool, float>(false, 0);
            }
            return new Pair<bool, float>(true, tNear);
        }
    }
}
