// Stand-in for Mogre.Degree (the Mogre renderer, Ogre3D for .NET): an angle in degrees.
namespace Mogre
{
    /// <summary>An angle in degrees; the game only turns it into a Radian.</summary>
    public struct Degree
    {
        private float value;

        public Degree(float degrees)
        {
            value = degrees;
        }

        public float ValueDegrees
        {
            get { return value; }
        }
    }
}
