using System;
using System.Collections.Generic;
using Mogre;

namespace Ceville.Pathfinding
{
    /// <summary>
    /// A face of the navigation mesh. Equality and hashing go by its three nodes in any order, so
    /// a face read twice (or with the other winding) counts as the same triangle.
    /// </summary>
    public class GraphTriangle
    {
        /// <summary>
        /// A triangle counts as beneath a point when its nearest point lies at most this far above
        /// or below it (Bins3D.GetNearestTriangle with pOnlyConsiderTrianglesBeneath).
        /// </summary>
        private const float BENEATH_HEIGHT_RANGE = 1.0f;

        private GraphNode[] mNodes;
        private List<GraphTriangle> mAdjacentTriangles;
        private Vector3 mNormal;
        private WalkableGroundType mGroundType;

        public GraphTriangle(GraphNode pNode1, GraphNode pNode2, GraphNode pNode3, WalkableGroundType pGroundType)
        {
            mNodes = new GraphNode[] { pNode1, pNode2, pNode3 };
            mAdjacentTriangles = new List<GraphTriangle>();
            mGroundType = pGroundType;

            // Unit normal of the winding 1-2-3; a vertical face has y == 0, a degenerate one stays
            // zero.
            Vector3 v0 = pNode1.AssociatedVertex;
            mNormal = (pNode2.AssociatedVertex - v0).CrossProduct(pNode3.AssociatedVertex - v0);
            mNormal.Normalise();
        }

        /// <summary>
        /// The ground type whose name the material name contains, ignoring case, e.g.
        /// "ground_Wood" gives Wood. Any other name, or none, gives Unknown.
        /// </summary>
        public static WalkableGroundType GetWalkableGroundTypeFromString(string pMaterialName)
        {
            if (pMaterialName == null)
                return WalkableGroundType.Unknown;

            string name = pMaterialName.ToLowerInvariant();
            foreach (WalkableGroundType type in Enum.GetValues(typeof(WalkableGroundType)))
            {
                if (type != WalkableGroundType.Unknown && name.Contains(type.ToString().ToLowerInvariant()))
                    return type;
            }
            return WalkableGroundType.Unknown;
        }

        public GraphNode this[int index]
        {
            get { return mNodes[index]; }
        }

        public Vector3 Normal
        {
            get { return mNormal; }
        }

        public WalkableGroundType GroundType
        {
            get { return mGroundType; }
        }

        /// <summary>
        /// Every face of the navigation mesh is walkable ground, vertical ones too: they join
        /// floors at steps (see Graph._buildGraphFromMesh).
        /// </summary>
        public bool IsWalkable
        {
            get { return true; }
        }

        public int NumberAdjacentTriangles
        {
            get { return mAdjacentTriangles.Count; }
        }

        public GraphTriangle GetAdjacentTriangle(int index)
        {
            return mAdjacentTriangles[index];
        }

        /// <summary>
        /// Graph links every pair of triangles at a shared node, so a pair sharing an edge comes
        /// twice: it is kept once, and a triangle is never its own neighbour.
        /// </summary>
        public void AddAdjacentTriangle(GraphTriangle pTriangle)
        {
            if (this.Equals(pTriangle) || mAdjacentTriangles.Contains(pTriangle))
                return;

            mAdjacentTriangles.Add(pTriangle);
        }

        public bool IsAdjacent(GraphTriangle pTriangle)
        {
            return mAdjacentTriangles.Contains(pTriangle);
        }

        /// <summary>
        /// The height of the triangle's plane at (x, z); null for a vertical triangle, whose
        /// plane has no single height there.
        /// </summary>
        public float? InterpolateHeightInPlane(float pX, float pZ)
        {
            if (mNormal.y == 0f)
                return null;

            Vector3 v0 = mNodes[0].AssociatedVertex;
            return v0.y - (mNormal.x * (pX - v0.x) + mNormal.z * (pZ - v0.z)) / mNormal.y;
        }

        /// <summary>
        /// The distance in the XZ plane from pPoint to this triangle: 0 when pPoint lies above or
        /// below it. pClosest receives the triangle's point nearest in XZ (its height is the
        /// triangle's there). pIsBeneath tells whether that point lies within 1.0 above or below
        /// pPoint; its value on entry is not read (Bins3D passes the previous triangle's result).
        /// </summary>
        public float ZXDistanceTo(Vector3 pPoint, ref Vector3 pClosest, ref bool pIsBeneath)
        {
            Vector3 a = mNodes[0].AssociatedVertex;
            Vector3 b = mNodes[1].AssociatedVertex;
            Vector3 c = mNodes[2].AssociatedVertex;
            float distanceSquare;

            // inside the XZ projection: the same side of all three edges
            float s1 = _side(pPoint, a, b);
            float s2 = _side(pPoint, b, c);
            float s3 = _side(pPoint, c, a);
            bool inside = !((s1 < 0f || s2 < 0f || s3 < 0f) && (s1 > 0f || s2 > 0f || s3 > 0f));
            if (inside && mNormal.y != 0f)
            {
                pClosest = new Vector3(pPoint.x, InterpolateHeightInPlane(pPoint.x, pPoint.z).Value, pPoint.z);
                distanceSquare = 0f;
            }
            else
            {
                // outside: the nearest point on the nearest edge
                pClosest = _closestOnEdge(pPoint, a, b);
                distanceSquare = _zxDistanceSquare(pPoint, pClosest);
                Vector3 other = _closestOnEdge(pPoint, b, c);
                float otherSquare = _zxDistanceSquare(pPoint, other);
                if (otherSquare < distanceSquare)
                {
                    pClosest = other;
                    distanceSquare = otherSquare;
                }
                other = _closestOnEdge(pPoint, c, a);
                otherSquare = _zxDistanceSquare(pPoint, other);
                if (otherSquare < distanceSquare)
                {
                    pClosest = other;
                    distanceSquare = otherSquare;
                }
            }
            pIsBeneath = System.Math.Abs(pClosest.y - pPoint.y) <= BENEATH_HEIGHT_RANGE;
            return (float)System.Math.Sqrt(distanceSquare);
        }

        // which side of the XZ line from pFrom to pTo the point is on (the sign of the 2D cross product)
        private static float _side(Vector3 pPoint, Vector3 pFrom, Vector3 pTo)
        {
            return (pTo.x - pFrom.x) * (pPoint.z - pFrom.z) - (pTo.z - pFrom.z) * (pPoint.x - pFrom.x);
        }

        // the point of the edge pFrom-pTo nearest to pPoint in XZ, with the edge's height there
        private static Vector3 _closestOnEdge(Vector3 pPoint, Vector3 pFrom, Vector3 pTo)
        {
            float dx = pTo.x - pFrom.x;
            float dz = pTo.z - pFrom.z;
            float lengthSquare = dx * dx + dz * dz;
            float t = 0f;
            if (lengthSquare > 0f)
            {
                t = ((pPoint.x - pFrom.x) * dx + (pPoint.z - pFrom.z) * dz) / lengthSquare;
                if (t < 0f) t = 0f;
                if (t > 1f) t = 1f;
            }
            return pFrom + (pTo - pFrom) * t;
        }

        private static float _zxDistanceSquare(Vector3 pA, Vector3 pB)
        {
            float dx = pA.x - pB.x;
            float dz = pA.z - pB.z;
            return dx * dx + dz * dz;
        }

        public override int GetHashCode()
        {
            // A sum, so the node order does not matter, as in Equals.
            return mNodes[0].GetHashCode() + mNodes[1].GetHashCode() + mNodes[2].GetHashCode();
        }

        public override bool Equals(object obj)
        {
            GraphTriangle rhs = obj as GraphTriangle;
            if (rhs == null)
                return false;

            for (int i = 0; i < 3; ++i)
            {
                if (!mNodes[i].Equals(rhs.mNodes[0]) && !mNodes[i].Equals(rhs.mNodes[1]) && !mNodes[i].Equals(rhs.mNodes[2]))
                    return false;
            }
            return true;
        }
    }
}
