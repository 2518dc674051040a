/*
 * Builds a navigation graph from an XML mesh file and answers walkability questions on it.
 * Vertices are merged by exact position into nodes, and edges and triangles are kept unique
 * through lookup dictionaries. Triangles count as adjacent when they share a node. The constructor
 * reads the mesh first and only then builds the Bins3D index over the finished triangle list,
 * which every nearest-triangle query goes through. Callers can splice a temporary node into a
 * triangle with AddTmpData and must undo it with RemoveTmpData. Redefine shortens a waypoint list
 * by keeping only points that can be joined by a straight, walkable XZ line.
 */
#region Using Directives

using System;
using System.Collections.Generic;

using Mogre;
using Math = System.Math;

using Ceville.Tools.MeshParser;

#endregion

namespace Ceville.Pathfinding {
    public class Graph {
        // internal tables for graph construction
        private int mNumberBinsPerDimension;
        // storage
        private List<GraphNode>     mNodes;
        private List<GraphEdge>     mEdges;
        private List<GraphTriangle> mTriangles;
        // enable/disable temporary data
        private List<int> mTmpNodeIndices;
        private List<int> mTmpEdgeIndices;
        // defines how far the graph-based algorithms go
        private int   mMaxRedefinementSections;
        /// <summary>
        /// Lower bound on a sampling section, so short segments are not sampled more densely than
        /// this.
        /// </summary>
        private float mMinRedefinementLength;
        // link structures and indices
        Dictionary<Vector3,   int> mPos2NodeIndex;
        /// <summary>
        /// Dictionary lookups use GraphEdge's Equals and GetHashCode, so a newly built edge finds
        /// the stored instance when those treat the two as the same.
        /// </summary>
        Dictionary<GraphEdge,     int> mEdge2EdgeIndex; // looked up while reading the mesh
        Dictionary<GraphTriangle,  int> mTriangle2TriangleIndex;
        // the bins
        Bins3D mBins;

        public int NumberBinsPerDimension {
            get { return mNumberBinsPerDimension; }
        }
        public int MaxRedefinementSections {
            get { return mMaxRedefinementSections; }
        }
        public float MinRedefinementLength {
            get { return mMinRedefinementLength; }
        }

        /// <summary>
        /// If the file is missing, only a console message is written and the bins are built over an
        /// empty triangle list.
        /// </summary>
        public Graph(string pContext, string pMeshFileName, int pNumberBinsPerDimension, int pMaxRedefinementSections, float pMinRedefinementLength) {
            LogManager.Singleton.LogMessage("started building graph (" + pContext + ") from file " + pMeshFileName + " ...");
            // initialise
            mNodes     = new List<GraphNode>();
            mEdges     = new List<GraphEdge>();
            mTriangles = new List<GraphTriangle>();
            mTmpNodeIndices = new List<int>();
            mTmpEdgeIndices = new List<int>();
            mNumberBinsPerDimension = pNumberBinsPerDimension;
            mMaxRedefinementSections = pMaxRedefinementSections;
            mMinRedefinementLength   = pMinRedefinementLength;
            mPos2NodeIndex     = new Dictionary<Vector3, int>();
            mEdge2EdgeIndex    = new Dictionary<GraphEdge, int>();
            mTriangle2TriangleIndex = new Dictionary<GraphTriangle,int>();
            // read mesh
            if (System.IO.File.Exists(pMeshFileName)) {                                    
                XmlSharedMesh xmlMesh = new XmlSharedMesh();
                xmlMesh.InitialiseFromFile(pMeshFileName);
                _buildGraphFromMesh(xmlMesh);
            } else {
                Console.WriteLine("Navigation mesh " + pMeshFileName + " not found");
            }
            // build the bins
            mBins = new Bins3D(pNumberBinsPerDimension);
            mBins.Initialise(mTriangles);
            // done
            LogManager.Singleton.LogMessage("graph (" + pContext + ") finished: " + this.NumberNodes + " nodes; " + this.NumberEdges + " edges; " + this.NumberTriangles + " triangles");
        }

        public GraphTriangle GetNearestTriangle(Vector3 pWorldPosition, bool pOnlyConsiderTrianglesBeneath) {
            return mBins.GetNearestTriangle(pWorldPosition, pOnlyConsiderTrianglesBeneath);
        }

        /// <summary>
        /// If a node already sits at this exact position, that node is returned and nothing is
        /// recorded as temporary. Otherwise a new node is appended and linked to the triangle's
        /// three corners.
        /// </summary>
        public GraphNode AddTmpData(GraphTriangle pEncompasingTriangle, Vector3 pTmpNodePosition) {
            GraphNode tmpNode = new GraphNode(pTmpNodePosition);
            if (this.mPos2NodeIndex.ContainsKey(pTmpNodePosition)) {
                return this.mNodes[this.mPos2NodeIndex[pTmpNodePosition]];
            }
            this.mNodes.Add(tmpNode);
            this.mPos2NodeIndex.Add(pTmpNodePosition, this.mNodes.Count - 1);
            this.mTmpNodeIndices.Add(this.mNodes.Count - 1);
            // An edge that already exists is skipped, so each temporary edge is recorded and
            // attached to its endpoints only once.
            for (int e = 0; e < 3; ++e) {
                GraphEdge tmpEdge = new GraphEdge(tmpNode, pEncompasingTriangle[e]);
                if (!this.mEdge2EdgeIndex.ContainsKey(tmpEdge)) {
                    this.mEdges.Add(tmpEdge);
                    this.mEdge2EdgeIndex.Add(tmpEdge, this.mEdges.Count - 1);
                    this.mTmpEdgeIndices.Add(this.mEdges.Count - 1);
                    tmpEdge[0].AddEdge(tmpEdge);
                    tmpEdge[1].AddEdge(tmpEdge);
                }
            }
            // done
            return tmpNode;
        }

        /// <summary>
        /// Edges are removed before nodes, and both lists are walked from the last recorded index
        /// down, so each RemoveAt leaves the lower indices still to be removed pointing at the
        /// right items.
        /// </summary>
        public void RemoveTmpData() {
            for (int i = this.mTmpEdgeIndices.Count - 1; i >= 0; --i) {
                GraphEdge tmpEdge = this.mEdges[this.mTmpEdgeIndices[i]];
                tmpEdge[0].RemoveEdge(tmpEdge);
                tmpEdge[1].RemoveEdge(tmpEdge);
                this.mEdge2EdgeIndex.Remove(tmpEdge);
                this.mEdges.RemoveAt(this.mTmpEdgeIndices[i]);
            }
            this.mTmpEdgeIndices.Clear();
            for (int i = this.mTmpNodeIndices.Count - 1; i >= 0; --i) {
                GraphNode tmpNode = this.mNodes[this.mTmpNodeIndices[i]];
                this.mPos2NodeIndex.Remove(tmpNode.AssociatedVertex);
                this.mNodes.RemoveAt(this.mTmpNodeIndices[i]);
            }
            this.mTmpNodeIndices.Clear();
        }

        /// <summary>
        /// Runs the greedy shortening in both directions because it can keep different points each
        /// way. The shorter result wins by the sum of squared segment lengths, and a tie keeps the
        /// forward result. pInputPath is reversed in place and is still reversed on return.
        /// </summary>
        public List<Vector3> Redefine(List<Vector3> pInputPath) {
            // Redefining the path in the given order
            List<Vector3> result1 = this._redefine(pInputPath);
            float sq1 = this._getSquaredPathLength(result1);
            // in the reverse order
            pInputPath.Reverse();
            List<Vector3> result2 = this._redefine(pInputPath);
            float sq2 = this._getSquaredPathLength(result2);
            // return the better result
            if (sq1 <= sq2) {
                return result1;
            }
            // The second result was built from the reversed input, so it is flipped back to run
            // from the original start to the original end.
            result2.Reverse();
            return result2;
        }

        /// <summary>
        /// From the current kept point, bisects the later input points for the furthest one
        /// reachable by a straight check. With 5 points: check(0,4) succeeds, so point 4 is kept
        /// and the loop ends. If that fails, end becomes 4 and middle 2. If check(0,2) succeeds,
        /// start becomes 2 and middle 3. If check(0,3) then fails, end becomes 3, start 2 meets
        /// end-1, so point 2 is kept and the search restarts from it.
        /// </summary>
        private List<Vector3> _redefine(List<Vector3> pInputPath) {
            List<Vector3> result = new List<Vector3>();
            if (pInputPath==null) return null;
            if (pInputPath.Count == 0) return result;

            result.Add(pInputPath[0]);

            // A single-point input skips the loop and returns just that point.
            int currentInputIndex   = 0; // is always the last element of result
            int inputCheckStartPos  = 1;
            int inputCheckEndPos    = pInputPath.Count;
            int inputCheckMiddlePos = pInputPath.Count - 1;
            while (currentInputIndex < (pInputPath.Count - 1)) {
                bool b = this._checkPath(pInputPath[currentInputIndex], pInputPath[inputCheckMiddlePos]);
                if (b) {
                    if (inputCheckMiddlePos >= (inputCheckEndPos - 1)) {
                        result.Add(pInputPath[inputCheckMiddlePos]);
                        currentInputIndex = inputCheckMiddlePos;
                        inputCheckStartPos = currentInputIndex + 1;
                        // The -1 marks that no later point remains. Since currentInputIndex is now
                        // the last index, the loop exits.
                        if (inputCheckStartPos >= pInputPath.Count) inputCheckStartPos = -1;
                        inputCheckMiddlePos = pInputPath.Count - 1;
                        inputCheckEndPos = pInputPath.Count;
                    }
                    else {
                        // try with the larger part not yet covered                        
                        inputCheckStartPos = inputCheckMiddlePos;
                        inputCheckMiddlePos = (int)Math.Floor((float)(inputCheckEndPos-inputCheckStartPos)/2f) + inputCheckStartPos;
                    }
                }
                else {
                    // try with the smaller part of the first part
                    inputCheckEndPos = inputCheckMiddlePos;                    
                    inputCheckMiddlePos = (int)Math.Floor((float)(inputCheckEndPos - inputCheckStartPos) / 2f) + inputCheckStartPos;
                }
                // The window has shrunk to one point. The next input point is kept even when its
                // own check failed, so consecutive input points are treated as connected.
                if (inputCheckStartPos >= (inputCheckEndPos-1)) {
                    result.Add(pInputPath[inputCheckStartPos]);
                    currentInputIndex = inputCheckStartPos;
                    inputCheckStartPos = currentInputIndex + 1;
                    inputCheckMiddlePos = pInputPath.Count - 1;
                    inputCheckEndPos = pInputPath.Count;
                }
            }
            // done            
            return result;
        }

        /// <summary>
        /// Works in the XZ plane. The segment is cut into sections of totalLength /
        /// mMaxRedefinementSections, but no shorter than mMinRedefinementLength. For example,
        /// length 10, 4 sections and a minimum of 3 give a section of 3 and samples at 3, 6 and 9.
        /// The end point is sampled only when the length is an exact multiple of the section.
        /// </summary>
        private bool _checkPath(Vector3 pStart, Vector3 pEnd) {
            // get the path info
            Vector2 totalInput = new Vector2(pStart.x, pStart.z);
            Vector2 totalTarget = new Vector2(pEnd.x, pEnd.z);
            Vector2 oneStep = totalTarget - totalInput;
            float totalLength = oneStep.Normalise();
            float oneSectionLength = totalLength / this.mMaxRedefinementSections;
            if (oneSectionLength < this.mMinRedefinementLength) {
                oneSectionLength = this.mMinRedefinementLength;
            }
            int numberSteps = (int)Math.Floor(totalLength / oneSectionLength);
            // now check
            Vector3 path = new Vector3(pStart.x, pStart.y, pStart.z);
            // The start must lie near some triangle, because the adjacency test below compares
            // each sample's triangle against the previous one.
            GraphTriangle pathT = this.mBins.GetNearestTriangle(path,false);
            if (pathT == null) {
                System.Console.WriteLine("Error in _checkPath - no nearest triangle");
                return false;
            }
            Vector3 pathTIntersect = new Vector3();
            bool onlyConsiderXZPlane = true;
            for (int s = 0; s < numberSteps; ++s) {
                path.x = pStart.x + (s + 1) * oneSectionLength * oneStep.x;
                path.z = pStart.z + (s + 1) * oneSectionLength * oneStep.y;
                GraphTriangle pathTNext = this.mBins.GetNearestTriangle(path,false);
                if (pathTNext == null) {
                    System.Console.WriteLine("Error in _checkPath - no nearest triangle while stepping through the path");
                    return false;
                }
                // The sample takes the height of its nearest triangle's plane, so it sits on the
                // mesh before the distance test.
                path.y = (float)pathTNext.InterpolateHeightInPlane(path.x, path.z).Value;
                pathTNext.ZXDistanceTo(path, ref pathTIntersect, ref onlyConsiderXZPlane);
                // A squared distance above Pathfinder.EPS means the sample lies outside even its
                // nearest triangle, so the straight line leaves the mesh.
                if ((pathTIntersect - path).SquaredLength > Pathfinder.EPS) {
                    return false;
                }
                // When the sample moves onto another triangle, that triangle must be in the
                // previous one's adjacency list. Otherwise the line crosses a gap.
                if (!pathTNext.Equals(pathT)) {
                    if (!pathT.IsAdjacent(pathTNext)) {
                        return false;
                    }
                    pathT = pathTNext;
                }
            }
            // done
            return true;
        }

        /// <summary>
        /// Sums squared segment lengths rather than true lengths: segments of 3 and 4 give 25.
        /// Empty and one-point paths give 0. The value is only used to compare results in Redefine.
        /// </summary>
        private float _getSquaredPathLength(List<Vector3> pPath) {
            float sum = 0f;
            for (int i = 0; i < pPath.Count - 1; ++i) {
                sum += (pPath[i + 1] - pPath[i]).SquaredLength;
            }
            return sum;
        }

        public int NumberNodes {
            get {
                return this.mNodes.Count;
            }
        }
        public int NumberEdges {
            get {
                return this.mEdges.Count;
            }
        }
        public int NumberTriangles {
            get {
                return this.mTriangles.Count;
            }
        }

        /// <summary>
        /// Indexes nodes by their position in mNodes, the same index stored in mPos2NodeIndex.
        /// </summary>
        public GraphNode this[int index] {
            get {
                return this.mNodes[index];
            }
        }

        public GraphEdge GetEdge(int index) {
            return this.mEdges[index];
        }

        public GraphTriangle GetTriangle(int index) {
            return this.mTriangles[index];
        }

        /// <summary>
        /// For each face, maps its three vertex positions to nodes, creates a triangle whose ground
        /// type comes from the submesh's material name, and registers edges (0,1), (0,2) and (1,2).
        /// It then derives triangle adjacency.
        /// </summary>
        private void _buildGraphFromMesh(XmlSharedMesh pMesh) {            
            // for all submeshes
            for (int s = 0; s < pMesh.NumberSubmeshes; ++s) {
                // get the material
                string materialName = pMesh[s].MaterialName;
                // for all faces
                for (int f = 0; f < pMesh[s].Faces.Count; ++f) {
                    XmlFace meshFace = pMesh[s].Faces[f];
                    // handle the nodes
                    GraphNode[] faceNodes = new GraphNode[3];
                    for (int v = 0; v < 3; ++v) {
                        Vector3 meshVertex = pMesh.GetVertex(meshFace.VertexIndices[v]).Position;
                        if (mPos2NodeIndex.ContainsKey(meshVertex)) { // node already in graph
                            faceNodes[v] = mNodes[mPos2NodeIndex[meshVertex]];
                        }
                        else {
                            faceNodes[v] = new GraphNode(meshVertex);
                            mNodes.Add(faceNodes[v]);                            
                            mPos2NodeIndex.Add(meshVertex, mNodes.Count - 1);
                        }
                    }
                    // handle the triangle
                    GraphTriangle graphTriangle = new GraphTriangle(faceNodes[0], faceNodes[1], faceNodes[2], GraphTriangle.GetWalkableGroundTypeFromString(materialName));
                    // A duplicate triangle is not stored again, but the next loop hands this new
                    // instance to its nodes whether it was stored or not.
                    if (!mTriangle2TriangleIndex.ContainsKey(graphTriangle)) {
                        mTriangles.Add(graphTriangle);
                        mTriangle2TriangleIndex.Add(graphTriangle, mTriangles.Count - 1);
                    }
                    for (int n = 0; n < 3; ++n) {
                        faceNodes[n].AddTriangle(graphTriangle);
                    }
                    // handle the edges
                    GraphEdge[] faceEdges = new GraphEdge[3];
                    faceEdges[0] = new GraphEdge(graphTriangle, 0, 1);
                    faceEdges[1] = new GraphEdge(graphTriangle, 0, 2);
                    faceEdges[2] = new GraphEdge(graphTriangle, 1, 2);
                    for (int e = 0; e < 3; ++e) {
                        // A shared edge keeps its stored instance and gains this triangle, so an
                        // edge between two faces lists both triangles.
                        if (mEdge2EdgeIndex.ContainsKey(faceEdges[e])) {
                            faceEdges[e] = mEdges[mEdge2EdgeIndex[faceEdges[e]]];
                            faceEdges[e].AddTriangle(graphTriangle);
                        }
                        else {
                            mEdges.Add(faceEdges[e]);
                            mEdge2EdgeIndex.Add(faceEdges[e], mEdges.Count - 1);
                        }
                        faceEdges[e][0].AddEdge(faceEdges[e]);
                        faceEdges[e][1].AddEdge(faceEdges[e]);
                    }
                }
            }
            // finalise        
            for (int i = 0; i < mNodes.Count; ++i) {
                GraphNode node = mNodes[i];
                for (int j = 0; j < node.NumberAdjacentTriangles-1; ++j) {
                    GraphTriangle outer = node.GetAdjacentTriangle(j);
                    for (int k = j + 1; k < node.NumberAdjacentTriangles; ++k) {
                        GraphTriangle triangle = node.GetAdjacentTriangle(k);
                        outer.AddAdjacentTriangle(triangle);
                        triangle.AddAdjacentTriangle(outer);
                    }
                }
            }
            // For triangles whose normal has a y of exactly 0 (vertical faces), all their
            // neighbours are linked to each other. NumberAdjacentTriangles is re-read on every
            // pass, so links added for one vertical triangle are visible when later ones are
            // processed.
            for (int i = 0; i < mTriangles.Count; ++i) {
                GraphTriangle triangle = mTriangles[i];
                if (triangle.Normal.y == 0f) {
                    for (int j = 0; j < triangle.NumberAdjacentTriangles - 1; ++j) {
                        GraphTriangle outer = triangle.GetAdjacentTriangle(j);
                        for (int k = j + 1; k < triangle.NumberAdjacentTriangles; ++k) {
                            GraphTriangle innner = triangle.GetAdjacentTriangle(k);
                            outer.AddAdjacentTriangle(innner);
                            innner.AddAdjacentTriangle(outer);
                        }
                    }
                }
            }
            // done
        }
    }
}
