// Stand-in for Mogre.SimpleSpline (the Mogre renderer, Ogre3D for .NET): a Catmull-Rom spline through points.
using System.Collections.Generic;

namespace Mogre
{
    /// <summary>A cubic Hermite spline through the added points with Catmull-Rom tangents. The
    /// parameter of Interpolate(t) runs from 0 (first point) to 1 (last point), each segment taking an
    /// equal share regardless of its length.</summary>
    public class SimpleSpline
    {
        private readonly List<Vector3> points = new List<Vector3>();
        private readonly List<Vector3> tangents = new List<Vector3>();
        private bool autoCalculate = true;

        public ushort NumPoints
        {
            get { return (ushort)points.Count; }
        }

        public void AddPoint(Vector3 p)
        {
            points.Add(p);
            if (autoCalculate)
                RecalcTangents();
        }

        public Vector3 GetPoint(ushort index)
        {
            return points[index];
        }

        /// <summary>Whether AddPoint recalculates the tangents; when off, call RecalcTangents yourself.</summary>
        public void SetAutoCalculate(bool autoCalc)
        {
            autoCalculate = autoCalc;
        }

        /// <summary>Catmull-Rom tangents: half the difference of the neighbouring points. At the ends
        /// the one neighbour is used; a closed spline (first point == last point) wraps around.</summary>
        public void RecalcTangents()
        {
            int n = points.Count;
            tangents.Clear();
            if (n < 2)
                return;

            bool closed = points[0] == points[n - 1];
            for (int i = 0; i < n; i++)
            {
                Vector3 prev, next;
                if (i == 0)
                {
                    prev = closed ? points[n - 2] : points[0];
                    next = points[1];
                }
                else if (i == n - 1)
                {
                    prev = points[n - 2];
                    next = closed ? points[1] : points[n - 1];
                }
                else
                {
                    prev = points[i - 1];
                    next = points[i + 1];
                }
                tangents.Add(0.5f * (next - prev));
            }
        }

        /// <summary>The point at t (0..1) along the whole spline.</summary>
        public Vector3 Interpolate(float t)
        {
            float segment = t * (points.Count - 1);
            int index = (int)segment;
            return Interpolate(index, segment - index);
        }

        /// <summary>The point at t (0..1) on the segment from point index to point index + 1.</summary>
        private Vector3 Interpolate(int index, float t)
        {
            if (index + 1 >= points.Count)
                return points[index];
            if (t == 0.0f)
                return points[index];
            if (t == 1.0f)
                return points[index + 1];

            float t2 = t * t;
            float t3 = t2 * t;
            float h1 = 2 * t3 - 3 * t2 + 1;
            float h2 = -2 * t3 + 3 * t2;
            float h3 = t3 - 2 * t2 + t;
            float h4 = t3 - t2;
            return h1 * points[index] + h2 * points[index + 1] + h3 * tangents[index] + h4 * tangents[index + 1];
        }
    }
}
