// Stand-in for Mogre.Radian (the Mogre renderer, Ogre3D for .NET): an angle in radians.
namespace Mogre
{
    /// <summary>An angle in radians. A float converts to it implicitly.</summary>
    public struct Radian
    {
        private float value;

        public Radian(float radians)
        {
            value = radians;
        }

        public Radian(Degree degrees)
        {
            value = degrees.ValueDegrees * (Math.PI / 180.0f);
        }

        public float ValueRadians
        {
            get { return value; }
        }

        public static implicit operator Radian(float radians)
        {
            return new Radian(radians);
        }

        public static bool operator ==(Radian a, Radian b)
        {
            return a.value == b.value;
        }

        public static bool operator !=(Radian a, Radian b)
        {
            return a.value != b.value;
        }

        public override bool Equals(object obj)
        {
            return obj is Radian && this == (Radian)obj;
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }
    }
}
