/*
 * Target of interest placed at the translation of a bone's initial anatomical-to-global transform,
 * recomputed on every GetGlobalPosition call.
 */
using Mogre;

namespace Ceville.WELTEREN
{
    public class BoneOfInterest : TargetOfInterest{

        public readonly BoneTransformation MBoneTransformation;

        public BoneOfInterest(BoneTransformation boneTransformation, Interest interest) : base(interest)
        {
            MBoneTransformation = boneTransformation;
        }

        public override Vector3 GetGlobalPosition()
        {
            Vector3 TargetWorldPosition = MBoneTransformation.GetInitialAnatomicalBoneToGlobalTransformation().GetTrans();

            return TargetWorldPosition;
        }
    }
}
