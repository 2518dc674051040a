using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Mogre;

namespace Ceville.Pathfinding
{
    /// <summary>
    /// Finds walking paths over a location's navigation meshes, one Graph per navigation context.
    /// The contexts come from &lt;location&gt;/navigation.ini, the first one listed being the
    /// starting context. Each has a section naming its Ogre XML mesh (relative to the location
    /// folder), the bins per dimension for nearest-triangle lookups, and Graph's
    /// MaxRedefinementSections and MinRedefinementLength:
    /// <code>
    /// [navigation]
    /// contexts = ground, roof
    /// [ground]
    /// mesh = ground.mesh.xml
    /// bins = 10
    /// redefinition_sections = 20
    /// redefinition_length = 1.0
    /// </code>
    /// </summary>
    public class Pathfinder
    {
        /// <summary>
        /// Tolerance of the graph code: for a squared distance from a triangle (Graph) and for
        /// distances counting as equal (Bins3D).
        /// </summary>
        public const float EPS = 0.001f;

        private const string NAVIGATION_SECTION = "navigation";
        private const int DEFAULT_BINS = 10;
        private const int DEFAULT_REDEFINITION_SECTIONS = 20;
        private const float DEFAULT_REDEFINITION_LENGTH = 1.0f;

        private class NavigationContext
        {
            public string MeshFileName;
            public Graph Graph;
            public AStarPathfinder AStar;
        }

        private string mLocationName;
        private IniFile mIni;
        private Dictionary<string, NavigationContext> mContexts;
        private string mContext;

        public Pathfinder(string pLocationName, string pIniFile)
        {
            mLocationName = pLocationName;
            mIni = new IniFile(Path.Combine(pLocationName, pIniFile));
            mContexts = new Dictionary<string, NavigationContext>();
            string[] contextNames = mIni.StringArray[NAVIGATION_SECTION, "contexts", new string[0]];
            foreach (string name in contextNames)
            {
                _buildContext(name, mIni[name, "mesh", null]);
            }
            mContext = contextNames.Length > 0 ? contextNames[0] : null;
        }

        /// <summary>
        /// The navigation context used by GetShortestPath when it is given none.
        /// </summary>
        public string Context
        {
            get { return mContext; }
            set { mContext = value; }
        }

        /// <summary>
        /// Each context with the mesh file its graph is built from. Setting it rebuilds the graph
        /// of every listed context whose mesh file differs.
        /// </summary>
        public List<KeyValuePair<string, string>> CurrentContextConfiguration
        {
            get
            {
                List<KeyValuePair<string, string>> configuration = new List<KeyValuePair<string, string>>();
                foreach (KeyValuePair<string, NavigationContext> context in mContexts)
                {
                    configuration.Add(new KeyValuePair<string, string>(context.Key, context.Value.MeshFileName));
                }
                return configuration;
            }
            set
            {
                foreach (KeyValuePair<string, string> entry in value)
                {
                    NavigationContext context;
                    if (!mContexts.TryGetValue(entry.Key, out context) || context.MeshFileName != entry.Value)
                    {
                        _buildContext(entry.Key, entry.Value);
                    }
                }
            }
        }

        private void _buildContext(string pName, string pMeshFileName)
        {
            if (pMeshFileName == null)
            {
                Console.WriteLine("navigation.ini of " + mLocationName + ": no mesh for context " + pName);
                return;
            }
            float minRedefinitionLength;
            if (!float.TryParse(mIni[pName, "redefinition_length", null], NumberStyles.Float, CultureInfo.InvariantCulture, out minRedefinitionLength))
            {
                minRedefinitionLength = DEFAULT_REDEFINITION_LENGTH;
            }
            NavigationContext context = new NavigationContext();
            context.MeshFileName = pMeshFileName;
            context.Graph = new Graph(pName, Path.Combine(mLocationName, pMeshFileName),
                mIni.Int[pName, "bins", DEFAULT_BINS],
                mIni.Int[pName, "redefinition_sections", DEFAULT_REDEFINITION_SECTIONS],
                minRedefinitionLength);
            context.AStar = new AStarPathfinder(context.Graph);
            mContexts[pName] = context;
        }

        /// <summary>
        /// A path from pOrigin to pDestination over the context's mesh (pContext, or Context when
        /// null), shortened to straight stretches where the mesh allows. Unless
        /// pIgnoreWalkableBounds, the destination is first moved onto the mesh. pKeepDistance
        /// ends the path that much earlier: along the path, or by straight distance in the XZ
        /// plane to pDestination. Null when no path exists or the origin is already within that
        /// distance.
        /// </summary>
        public AnimationAlongPath GetShortestPath(float pSpeed, Vector3 pOrigin, Vector3 pDestination, float pKeepDistance, bool pDistanceIsToActualPath, bool pIgnoreWalkableBounds, string pContext)
        {
            string contextName = pContext ?? mContext;
            NavigationContext context;
            if (contextName == null || !mContexts.TryGetValue(contextName, out context))
            {
                Console.WriteLine("Pathfinder: unknown navigation context " + contextName);
                return null;
            }
            Graph graph = context.Graph;
            if (graph.NumberTriangles == 0)
                return null;

            GraphTriangle startTriangle = _getNearestTriangle(graph, pOrigin);
            GraphTriangle goalTriangle = _getNearestTriangle(graph, pDestination);
            Vector3 goal = pDestination;
            if (!pIgnoreWalkableBounds)
            {
                bool beneath = false;
                goalTriangle.ZXDistanceTo(pDestination, ref goal, ref beneath);
            }

            GraphNode startNode = graph.AddTmpData(startTriangle, pOrigin);
            GraphNode goalNode = graph.AddTmpData(goalTriangle, goal);
            List<Vector3> points = context.AStar.GetShortestPath(startNode, goalNode);
            if (points != null)
            {
                points = graph.Redefine(points);
            }
            graph.RemoveTmpData();
            if (points == null)
                return null;

            if (pKeepDistance > 0f)
            {
                points = pDistanceIsToActualPath ? _shortenAlongPath(points, pKeepDistance) : _shortenToDistance(points, pDestination, pKeepDistance);
            }
            if (points == null || points.Count < 2)
                return null;
            return new AnimationAlongPath(graph, points, pSpeed);
        }

        // preferably a triangle beneath the position, else the nearest one
        private static GraphTriangle _getNearestTriangle(Graph pGraph, Vector3 pPosition)
        {
            return pGraph.GetNearestTriangle(pPosition, true) ?? pGraph.GetNearestTriangle(pPosition, false);
        }

        // the path without its last pDistance of length; null when it is not longer than that
        private static List<Vector3> _shortenAlongPath(List<Vector3> pPoints, float pDistance)
        {
            float left = pDistance;
            for (int i = pPoints.Count - 1; i > 0; --i)
            {
                float segment = (pPoints[i] - pPoints[i - 1]).Length;
                if (segment > left)
                {
                    List<Vector3> result = pPoints.GetRange(0, i);
                    result.Add(pPoints[i] + (pPoints[i - 1] - pPoints[i]) * (left / segment));
                    return result;
                }
                left -= segment;
            }
            return null;
        }

        // the path up to where it first comes within pDistance of pTarget in the XZ plane; null when it starts there
        private static List<Vector3> _shortenToDistance(List<Vector3> pPoints, Vector3 pTarget, float pDistance)
        {
            float distanceSquare = pDistance * pDistance;
            if (_zxDistanceSquare(pPoints[0], pTarget) <= distanceSquare)
                return null;

            for (int i = 1; i < pPoints.Count; ++i)
            {
                if (_zxDistanceSquare(pPoints[i], pTarget) <= distanceSquare)
                {
                    // Solve |from + t * (to - from) - target|^2 = distance^2 in XZ for the
                    // smaller t; from lies outside the circle, to inside.
                    Vector3 from = pPoints[i - 1];
                    Vector3 step = pPoints[i] - from;
                    float fx = from.x - pTarget.x;
                    float fz = from.z - pTarget.z;
                    float a = step.x * step.x + step.z * step.z;
                    float b = 2f * (fx * step.x + fz * step.z);
                    float c = fx * fx + fz * fz - distanceSquare;
                    float t = (-b - (float)System.Math.Sqrt(System.Math.Max(0f, b * b - 4f * a * c))) / (2f * a);
                    List<Vector3> result = pPoints.GetRange(0, i);
                    result.Add(from + step * t);
                    return result;
                }
            }
            return pPoints;
        }

        private static float _zxDistanceSquare(Vector3 pA, Vector3 pB)
        {
            float dx = pA.x - pB.x;
            float dz = pA.z - pB.z;
            return dx * dx + dz * dz;
        }
    }
}
