/*
 * Tests that a camera spline built from a location's named shot moves through its nodes over time.
 * They also check that Advance hands back the time left over once the shot has ended, and that Set
 * jumps to a node.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Mogre;
using Xunit;

namespace Ceville.Tests
{
    public class CameraSplineTests
    {
        class Probe : CameraSpline
        {
            public Probe(Location location, string shotName) : base(location, shotName) { }
            /// <summary>
            /// Gives the tests the spline's current Position.
            /// </summary>
            public Vector3 At { get { return Position; } }
        }

        static CameraSpline.CameraNode Node(float panningTime, float x)
        {
            CameraSpline.CameraNode node = new CameraSpline.CameraNode();
            node.PanningTime = panningTime;
            node.Position = new Vector3(x, 0, 0);
            node.Orientation = Quaternion.IDENTITY;
            node.FOVy = new Radian(0.8f);
            return node;
        }

        // A location with one shot: hold 1 s at x 0, then 2 s to x 10.
        static Probe Shot()
        {
            // GetUninitializedObject skips Location's constructor, so CameraShots is the only
            // thing set on it.
            Location location = (Location)FormatterServices.GetUninitializedObject(typeof(Location));
            location.CameraShots = new Dictionary<string, List<CameraSpline.CameraNode>>();
            location.CameraShots["shot"] = new List<CameraSpline.CameraNode> { Node(1, 0), Node(2, 10) };
            return new Probe(location, "shot");
        }

        [Fact]
        public void AdvanceGivesTheLeftOverTimeOnceTheShotHasEnded()
        {
            Probe spline = Shot();

            Assert.Equal("shot", spline.Id);
            Assert.Equal(3f, spline.TotalTime());
            Assert.Equal(0f, spline.Advance(1f));
            Assert.Equal(0f, spline.At.x, 3);
            Assert.Equal(0f, spline.Advance(1f));
            Assert.Equal(5f, spline.At.x, 3);
            // 1 + 1 + 1.25 = 3.25 s against a 3 s shot, so 0.25 s is left over and the camera
            // rests on the last node.
            Assert.Equal(0.25f, spline.Advance(1.25f), 4);
            Assert.Equal(10f, spline.At.x, 3);
        }

        [Fact]
        public void SetJumpsWithinTheShot()
        {
            Probe spline = Shot();

            spline.Set(1);
            Assert.Equal(10f, spline.At.x, 3);
            // After Set(1) the spline is already at the last node, so all of the 0.5 s comes back.
            Assert.Equal(0.5f, spline.Advance(0.5f), 4);
            spline.Set(0);
            Assert.Equal(0f, spline.At.x, 3);
        }
    }
}
