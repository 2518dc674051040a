/*
 * Interest target at a fixed world position: GetGlobalPosition returns the point passed to the
 * constructor, which never changes.
 */
using Mogre;

namespace Ceville.WELTEREN
{
    public class PointOfInterest : TargetOfInterest
    {
        public readonly Vector3 MPosition;

        public PointOfInterest(Vector3 position, Interest interest)
            : base(interest)
        {
            MPosition = position;
        }

        public override Vector3 GetGlobalPosition()
        {
            return MPosition;
        }
    }
}
