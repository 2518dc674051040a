/*
 * Tests the pathfinder on a small navigation mesh loaded from the Data/Pathfinding folder next to
 * the test assembly, and tests two helpers of GraphTriangle. A path across the ring is walked in
 * steps of 0.05 s. The path must end at the goal, never enter the hole and get past its middle. A
 * goal on the unconnected island gives null.
 */
using System;
using System.IO;
using Ceville.Pathfinding;
using Mogre;
using Xunit;

namespace Ceville.Tests
{
    public class PathfindingTests
    {
        // Data/Pathfinding: a 30 x 30 square with the hole x, z in 10..20, and an island at x 50..60
        static Pathfinder RingPathfinder()
        {
            return new Pathfinder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Pathfinding"), "navigation.ini");
        }

        [Fact]
        public void ShortestPathGoesAroundTheHole()
        {
            AnimationAlongPath path = RingPathfinder().GetShortestPath(10f, new Vector3(5, 0, 15), new Vector3(25, 0, 15), 0f, false, false, null);

            Assert.NotNull(path);
            Assert.True((path.GetEndPosition() - new Vector3(25, 0, 15)).Length < 0.01f);
            bool passedTheHole = false;
            // The cap of 1000 steps ends the walk if SecondsToEnd never reaches zero. Testing
            // 11..19 instead of 10..20 lets the path run along the hole's edges.
            for (int i = 0; i < 1000 && path.SecondsToEnd > 0; i++)
            {
                Vector3 position = path.Advance(0.05f).Position;
                Assert.False(position.x > 11 && position.x < 19 && position.z > 11 && position.z < 19, "inside the hole at " + position);
                passedTheHole |= position.x > 15;
            }
            Assert.True(passedTheHole);
        }

        [Fact]
        public void NoPathToAnUnconnectedIsland()
        {
            Assert.Null(RingPathfinder().GetShortestPath(10f, new Vector3(5, 0, 15), new Vector3(55, 0, 15), 0f, false, false, null));
        }

        [Fact]
        public void TriangleGivesTheHeightOfItsPlane()
        {
            // the plane y = 1 + 0.5 x + 0.25 z
            GraphTriangle triangle = new GraphTriangle(new GraphNode(new Vector3(0, 1, 0)), new GraphNode(new Vector3(10, 6, 0)),
                new GraphNode(new Vector3(0, 3.5f, 10)), WalkableGroundType.Unknown);

            // At x 4, z 2 the plane gives 1 + 0.5·4 + 0.25·2 = 3.5, and all three corners lie on
            // that plane.
            Assert.Equal(3.5f, triangle.InterpolateHeightInPlane(4, 2).Value, 4);
        }

        [Fact]
        public void GroundTypeComesFromTheMaterialName()
        {
            Assert.Equal(WalkableGroundType.Wood, GraphTriangle.GetWalkableGroundTypeFromString("ground_Wood"));
            Assert.Equal(WalkableGroundType.Unknown, GraphTriangle.GetWalkableGroundTypeFromString("ground_walkablemesh"));
        }
    }
}
