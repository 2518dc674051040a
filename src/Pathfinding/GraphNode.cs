/*
 * A pathfinding graph vertex at a fixed position that keeps its incident edges, its adjacent
 * triangles and a list of neighbour wrappers, each without duplicates. Each wrapper pairs the node
 * at an edge's other end with that edge's distance and walkability. AddEdge and RemoveEdge keep
 * the edge list and the neighbour list in step. Node equality and hashing rest only on the vertex
 * coordinates, so a node is found by its position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mogre;

namespace Ceville.Pathfinding
{
    public class GraphNode
    {
        /// <summary>
        /// Pairs a neighbouring node with the connecting edge; Distance is taken from the edge when
        /// the wrapper is built, while IsWalkable is read from the edge on each access.
        /// </summary>
        public class NeighbourWrapper
        {
            public GraphNode Neighbour;
            public float Distance;

            GraphEdge mAssociatedEdge;
            public NeighbourWrapper(GraphNode pNeighbour, GraphEdge pEdge)
            {
                Neighbour = pNeighbour;
                mAssociatedEdge = pEdge;

                Distance = pEdge.Distance;
            }

            public bool IsWalkable
            {
                get { return mAssociatedEdge.IsWalkable; }
            }

            public override int GetHashCode()
            {
                return Neighbour.GetHashCode() + mAssociatedEdge.GetHashCode();
            }

            /// <summary>
            /// Two wrappers are equal when both the neighbour and the edge are equal; null or a
            /// non-wrapper argument makes the cast or member access fail, and that failure is
            /// rethrown as a general exception instead of returning false.
            /// </summary>
            public override bool Equals(Object obj)
            {
                try
                {
                    NeighbourWrapper rhs = (NeighbourWrapper)obj;

                    if (Neighbour.Equals(rhs.Neighbour) && mAssociatedEdge.Equals(rhs.mAssociatedEdge))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (System.Exception)
                {
                    throw new System.Exception("GraphEdge::Equals(): two objects of a different kind are compared!");
                }
            }
        }
        public GraphNode(Vector3 pAssociatedVertex)
        {
            mAssociatedVertex = pAssociatedVertex;
            mAssociatedEdges = new List<GraphEdge>();
            mNeighbours = new List<NeighbourWrapper>();
            mAdjacentTriangles = new List<GraphTriangle>();
        }

        private Vector3 mAssociatedVertex;
        private List<GraphEdge> mAssociatedEdges;
        private List<NeighbourWrapper> mNeighbours;
        private List<GraphTriangle> mAdjacentTriangles;

        public Vector3 AssociatedVertex
        {
            get { return mAssociatedVertex; }
        }

        public int NumberAdjacentEdges
        {
            get { return (int)mAssociatedEdges.Count; }
        }

        public GraphEdge this[int index]
        {
            get { return mAssociatedEdges[index]; }
        }

        public List<NeighbourWrapper> Neightbours
        {
            get { return mNeighbours; }
        }

        public int NumberAdjacentTriangles
        {
            get { return (int)mAdjacentTriangles.Count; }
        }

        public void AddEdge(GraphEdge pEdge)
        {
            // Duplicate edges are ignored, so each edge adds at most one neighbour entry.
            if (mAssociatedEdges.Contains(pEdge))
                return;

            mAssociatedEdges.Add(pEdge);

            // The neighbour is whichever end of the edge is not this node; an edge whose ends both
            // equal this node is still kept but adds no neighbour.
            GraphNode neighbour = pEdge[0];
            if (this.Equals(neighbour))
                neighbour = pEdge[1];

            if (this.Equals(neighbour))
                return;

            mNeighbours.Add(new NeighbourWrapper(neighbour, pEdge));
        }

        public void RemoveEdge(GraphEdge pEdge)
        {
            if (!mAssociatedEdges.Contains(pEdge))
                return;

            mAssociatedEdges.Remove(pEdge);

            GraphNode neighbour = pEdge[0];
            if (this.Equals(neighbour))
                neighbour = pEdge[1];

            if (this.Equals(neighbour))
                return;

            // Removing a freshly built wrapper works because wrapper equality compares the
            // neighbour and the edge, not the object reference.
            mNeighbours.Remove(new NeighbourWrapper(neighbour, pEdge));
        }

        public void AddTriangle(GraphTriangle pTriangle)
        {
            if (mAdjacentTriangles.Contains(pTriangle))
                return;

            mAdjacentTriangles.Add(pTriangle);
        }

        public GraphTriangle GetAdjacentTriangle(int index)
        {
            return mAdjacentTriangles[index];
        }

        public override string ToString()
        {
            return mAssociatedVertex.ToString();
        }

        public override int GetHashCode()
        {
            // Truncates a weighted sum of the coordinates, e.g. (1, 2, 3) gives 1 + 26 + 69 = 96;
            // equal vertices always give equal hashes, which matches Equals.
            return (int)(mAssociatedVertex.x + 13 * mAssociatedVertex.y + 23 * mAssociatedVertex.z);
        }

        public override bool Equals(Object obj)
        {
            try
            {
                GraphNode rhs = (GraphNode)obj;

                if (mAssociatedVertex.x == rhs.mAssociatedVertex.x && mAssociatedVertex.y == rhs.mAssociatedVertex.y && mAssociatedVertex.z == rhs.mAssociatedVertex.z)
                    return true;
                else
                {
                    return false;
                }
            }
            catch (System.Exception)
            {
                throw new System.Exception("GraphNode::Equals(): two objects of a different kind are compared!");
            }
        }
    }
}
