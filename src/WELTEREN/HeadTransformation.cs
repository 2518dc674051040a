/*
 * Two bone controllers differ only in the parent anatomical frame they return. It is the inverse
 * of a frame built at the origin, with forward along +Z for the head or −Z for the eye, and up
 * along +X. The base class combines it with the parent-to-global and bone-to-parent matrices.
 */
using Mogre;

namespace Ceville.WELTEREN
{
    class HeadTransformation : BoneTransformation
    {
        private MathUtil math = new MathUtil();

        public HeadTransformation(Entity rootEntity, Bone headBone) : base(rootEntity, headBone)
        {}

        public override Matrix4 GetParentAnatomicalTransformation()
        {
            return math.GetUnitToSystemTransformation(Vector3.ZERO, new Vector3(0, 0, 1), new Vector3(1, 0, 0)).InverseAffine();
        }
    }

    class EyeTransformation : BoneTransformation
    {
        private MathUtil math = new MathUtil();

        public EyeTransformation(Entity rootEntity, Bone headBone) : base(rootEntity, headBone)
        {}

        public override Matrix4 GetParentAnatomicalTransformation()
        {
            return math.GetUnitToSystemTransformation(Vector3.ZERO, new Vector3(0, 0, -1), new Vector3(1, 0, 0)).InverseAffine();
        }
    }
}
