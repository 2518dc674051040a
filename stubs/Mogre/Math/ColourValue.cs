// Stand-in for Mogre.ColourValue (the Mogre renderer, Ogre3D for .NET): an RGBA colour.
using System.Globalization;

namespace Mogre
{
    public struct ColourValue
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public static readonly ColourValue White = new ColourValue(1, 1, 1);
        public static readonly ColourValue Black = new ColourValue(0, 0, 0);
        public static readonly ColourValue Red = new ColourValue(1, 0, 0);
        public static readonly ColourValue Blue = new ColourValue(0, 0, 1);

        /// <summary>An opaque colour (alpha 1).</summary>
        public ColourValue(float r, float g, float b)
            : this(r, g, b, 1.0f)
        {
        }

        public ColourValue(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>Scales all four channels, alpha included.</summary>
        public static ColourValue operator *(ColourValue c, float f)
        {
            return new ColourValue(c.r * f, c.g * f, c.b * f, c.a * f);
        }

        public static ColourValue operator +(ColourValue c1, ColourValue c2)
        {
            return new ColourValue(c1.r + c2.r, c1.g + c2.g, c1.b + c2.b, c1.a + c2.a);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "ColourValue({0}, {1}, {2}, {3})", r, g, b, a);
        }
    }
}
