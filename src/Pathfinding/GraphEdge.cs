/*
 * Undirected edge between two graph nodes with its length cached at construction. An edge built
 * from a triangle can be walked only while one of its adjacent triangles is walkable. An edge
 * built directly from two nodes is always walkable. Equality ignores node order, and the hash is
 * symmetric to match.
 */
using System;
using System.Collections.Generic;
using Mogre;

namespace Ceville.Pathfinding
{
    public class GraphEdge
    {
        private GraphNode[] mAssociatedNodes;
        private List<GraphTriangle> mAdjacentTriangles;
        private float mDistance;
        private bool mAlwaysWalkableOverride;
        
        /// <summary>
        /// Takes its two nodes from the containing triangle by index and records that triangle as
        /// its first neighbour.
        /// </summary>
        public GraphEdge(GraphTriangle pContainingTriangle, int pNodeIndex1, int pNodeIndex2)
        {
            mAdjacentTriangles = new List<GraphTriangle>();
            mAdjacentTriangles.Add(pContainingTriangle);
            mAlwaysWalkableOverride = false;

            mAssociatedNodes = new GraphNode[2];
            mAssociatedNodes[0] = pContainingTriangle[pNodeIndex1];
            mAssociatedNodes[1] = pContainingTriangle[pNodeIndex2];
            // Euclidean length of the edge; nodes at (0,0,0) and (3,4,0) give 5.
            mDistance = (mAssociatedNodes[1].AssociatedVertex - mAssociatedNodes[0].AssociatedVertex).Length;
        }

        /// <summary>
        /// Has no triangles, so the override alone makes it walkable.
        /// </summary>
        public GraphEdge(GraphNode pNode1, GraphNode pNode2)
        {
            mAdjacentTriangles = new List<GraphTriangle>();
            mAlwaysWalkableOverride = true;

            mAssociatedNodes = new GraphNode[2];
            mAssociatedNodes[0] = pNode1;
            mAssociatedNodes[1] = pNode2;
            mDistance = (mAssociatedNodes[1].AssociatedVertex - mAssociatedNodes[0].AssociatedVertex).Length;
        }

        public GraphNode this[int index]
        {
            get { return mAssociatedNodes[index]; }
        }

        public bool IsWalkable
        {
            get
            {
                // The first walkable adjacent triangle decides the result; only when none is
                // walkable does the override count.
                for (int i = 0; i < mAdjacentTriangles.Count; i++)
                {
                    if (mAdjacentTriangles[i].IsWalkable) return true;
                }
                return mAlwaysWalkableOverride;
            }
        }
        public float Distance
        {
            get { return mDistance; }
        }

        public int NumberAdjacentTriangles
        {
            get { return mAdjacentTriangles.Count; }
        }

        public GraphTriangle AdjacentTriangle(int index)
        {
            return mAdjacentTriangles[index];
        }

        /// <summary>
        /// Adds a further triangle that shares this edge; duplicates are not checked.
        /// </summary>
        public void AddTriangle(GraphTriangle pTriangle)
        {
            mAdjacentTriangles.Add(pTriangle);
        }

        public override string ToString()
        {
            return "Edge[" + this[0].ToString() + "; " + this[1].ToString() + "]";
        }

        public override int GetHashCode()
        {
            // Addition gives the same value whichever order the nodes are in, consistent with
            // Equals.
            return mAssociatedNodes[0].GetHashCode() + mAssociatedNodes[1].GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // A null or non-edge argument makes the cast or the indexer fail, and that failure
            // surfaces as an Exception instead of a false result.
            try
            {
                GraphEdge toConvert = (GraphEdge)obj;
                if ((mAssociatedNodes[0].Equals(toConvert[0]) && mAssociatedNodes[1].Equals(toConvert[1]))
                 || (mAssociatedNodes[0].Equals(toConvert[1]) && mAssociatedNodes[1].Equals(toConvert[0])))
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                throw new Exception("GraphEdge::Equals(): two objects of a different kind are compared!");
            }
        }
    }
}
