// Stand-in for Mogre.Pair (the Mogre renderer, Ogre3D for .NET): two values, e.g. the result of Ray.Intersects.
namespace Mogre
{
    public struct Pair<T1, T2>
    {
        public T1 first;
        public T2 second;

        public Pair(T1 first, T2 second)
        {
            this.first = first;
            this.second = second;
        }
    }
}
