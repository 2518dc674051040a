using System;
using System.Collections.Generic;
using System.Linq;
using Mogre;

namespace Ceville.Pathfinding
{
    /// <summary>
    /// A* search over graph nodes. The estimate is the straight-line distance to the goal.
    /// </summary>
    class AStarPathfinder
    {
        private class NodeValue
        {
            public GraphNode AssociatedNode;
            public NodeValue PreviousNodeInPath;
            public float DistanceFromS;
            public float EstimatedDistanceToZ;
            public float EstimatedPathLength;
        }

        private Dictionary<GraphNode, NodeValue> mAllNodes;

        private Dictionary<GraphNode, NodeValue> mToDoTable;

        private Dictionary<GraphNode, NodeValue> mFinishedTable;

        private Graph mGraph;


        public AStarPathfinder(Graph pGraph)
        {
            mGraph = pGraph;
            mToDoTable = new Dictionary<GraphNode, NodeValue>();
            mFinishedTable = new Dictionary<GraphNode, NodeValue>();
            mAllNodes = new Dictionary<GraphNode, NodeValue>();
        }

        /// <summary>
        /// Start and end are swapped because the path is read back through predecessors from the
        /// end node. Searching from the requested end makes that walk list vertices from the
        /// requested start to the requested end. Returns null when no route exists, and one vertex
        /// when start equals end.
        /// </summary>
        public List<Vector3> GetShortestPath(GraphNode pStartNode, GraphNode pEndNode)
        {
            // Swap variables hehe :D
            GraphNode tmp = pStartNode;
            pStartNode = pEndNode;
            pEndNode = tmp;

            mToDoTable.Clear();
            mFinishedTable.Clear();
            mAllNodes.Clear();

            // 1.) Create P = {initial node}, P-table of all visited nodes in
            //     shortest path, containing nodes, path lengths to these nodes,
            //     and a pointer to the node's preceding node on the shortest
            //     path from D to the node.
            // Not necessaray in our solution, since pointers into our tree are
            // part of the node itself.
            // Persistent, because it is also used for checking which nodes have
            // already been visited.
            
            // Insert all points into a Table and set them to undefined
            for (int i = 0; i < mGraph.NumberNodes; i++)
            {
                // Every node starts unreached. If the start node is not in mGraph, nothing is
                // opened and the result is null.
                NodeValue nV = new NodeValue();
                nV.AssociatedNode = mGraph[i];
                nV.DistanceFromS = float.MaxValue;
                nV.EstimatedDistanceToZ = (pEndNode.AssociatedVertex - nV.AssociatedNode.AssociatedVertex).Length;
                nV.EstimatedPathLength = float.MaxValue;
                nV.PreviousNodeInPath = null;
                mAllNodes.Add(nV.AssociatedNode, nV);

                if (nV.AssociatedNode.Equals(pStartNode))
                {
                    // Set the startNode's path length to zero
                    nV.DistanceFromS = 0;
                    nV.EstimatedPathLength = nV.EstimatedDistanceToZ;
                    // Only the start node is open at first.
                    mToDoTable.Add(nV.AssociatedNode, nV);
                }
            }

            // 2.) Create set Q1, initially containing edges of initial node.
            //     Not implemented in our solution. Since no edges exist in
            //     SceneGraph the nodes themselfes are used here.

            // 3.) Select the node that is connected to Q with the shortest
            //     connection. Add it to P and deltete it from Q, update Q
            //     appropriately by considering the new pathlengths of succeeding
            //     nodes. The nodes in P have their path length finalized. Notice
            //     that one of Qs requirements is, that the shortest unfinalized
            //     path length is smaller or equal to the one of any other node in
            //     Q.
            // Check points in uExpX table, select the one with the shortest
            // distance, delete it from here, and add it to exX dictionary.
            Dictionary<GraphNode, NodeValue>.KeyCollection uncomittedNodes = mToDoTable.Keys;
            bool foundDestination = false;

            while (uncomittedNodes.Count > 0 && !foundDestination)
            {
                // Find undone node with shortest path to start node
                GraphNode shortestNode = null;
                NodeValue shortestValue = null;
                float shortestLength = float.PositiveInfinity;

                // Linear scan of the open set on each pass. On equal estimates the first node
                // found wins.
                foreach (GraphNode curNode in uncomittedNodes)
                {
                    if (mAllNodes[curNode].EstimatedPathLength < shortestLength)
                    {
                        shortestNode = curNode;
                        shortestValue = mAllNodes[curNode];
                        shortestLength = shortestValue.EstimatedPathLength;
                    }
                }

                // Commit the found value
                mToDoTable.Remove(shortestNode);
                // Check if the goal was reached
                if (!shortestNode.Equals(pEndNode))
                {
                    // Go through all points and check distance values
                    /* "Neighbourghs" of our node // connected nodes */
                    for (int i = 0; i < shortestNode.Neightbours.Count; i++)
                    {
                        // Skips edges whose adjacent triangles are all unwalkable.
                        if (!shortestNode.Neightbours[i].IsWalkable)
                            continue;

                        GraphNode curNode = shortestNode.Neightbours[i].Neighbour;
                        NodeValue curValue = mAllNodes[curNode];

                        // Check if the path leading up to it is shorter because of the new node
                        if (shortestValue.DistanceFromS + shortestNode.Neightbours[i].Distance < curValue.DistanceFromS
                            || (!mFinishedTable.ContainsKey(curNode)
                            && !mToDoTable.ContainsKey(curNode)))
                        {
                            // Mark path forward from node as updated
                            curValue.DistanceFromS = shortestValue.DistanceFromS + shortestNode.Neightbours[i].Distance;
                            curValue.EstimatedPathLength = curValue.DistanceFromS + curValue.EstimatedDistanceToZ;
                            curValue.PreviousNodeInPath = shortestValue;

                            // Firstly remove the node from our finished dictionary if it was already done
                            // Since the old path has been revised (and wasn't the best way to go)
                            if (mFinishedTable.ContainsKey(curNode))
                            {
                                mFinishedTable.Remove(curNode);
                            }

                            if (!mToDoTable.ContainsKey(curNode))
                            {
                                // Mark it as something that still needs to be explored
                                mToDoTable.Add(curNode, curValue);
                            }
                        }
                    }
                }
                else
                {
                    foundDestination = true;
                }

                mFinishedTable.Add(shortestNode, shortestValue);
            }

            if (!foundDestination) // might happen if graph is not connected to start node
            {
                // Nope. Can't find a way to the destination :(
                return null;
            }

            // Otherwise return nice path :D
            List<Vector3> resultList = new List<Vector3>();
            
            // Get the stored endpoint
            NodeValue nextNode;
            // The start node's predecessor is null, which ends the walk.
            mAllNodes.TryGetValue(pEndNode, out nextNode);
            while (nextNode != null)
            {
                resultList.Add(nextNode.AssociatedNode.AssociatedVertex);
                nextNode = nextNode.PreviousNodeInPath;
            }

            return resultList;
        }
    }
}
