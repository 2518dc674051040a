// Stand-in for the Mogre renderer (Ogre3D for .NET): a light. Nothing is lit; it holds what is set.
namespace Mogre
{
    public class Light : MovableObject
    {
        public enum LightTypes
        {
            LT_POINT = 0,
            LT_DIRECTIONAL = 1,
            LT_SPOTLIGHT = 2,
        }

        LightTypes type = LightTypes.LT_POINT;
        Vector3 position = Vector3.ZERO;
        Vector3 direction = Vector3.UNIT_Z;
        ColourValue diffuse = ColourValue.White;
        ColourValue specular = ColourValue.Black;

        internal Light(string name, SceneManager manager)
            : base(name, manager)
        {
        }

        public LightTypes Type
        {
            get { return type; }
            set { type = value; }
        }

        public Vector3 Position
        {
            get { return position; }
            set { position = value; }
        }

        public Vector3 Direction
        {
            get { return direction; }
            set { direction = value; }
        }

        public ColourValue DiffuseColour
        {
            get { return diffuse; }
            set { diffuse = value; }
        }

        public ColourValue SpecularColour
        {
            get { return specular; }
            set { specular = value; }
        }
    }
}
