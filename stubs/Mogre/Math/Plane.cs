// Stand-in for Mogre.Plane (the Mogre renderer, Ogre3D for .NET): the plane normal . p + d = 0.
namespace Mogre
{
    public struct Plane
    {
        public Vector3 normal;
        public float d;
    }
}
