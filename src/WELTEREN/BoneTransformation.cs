using Mogre;

namespace Ceville.WELTEREN
{
    /// <summary>
    /// Base class for bone transformation calculations used by WELTEREN. Additional
    /// functions are added or overriden by the derived classes that use 'Forward'
    /// and 'Up' vectors for procedural rotation.
    /// </summary>
    public abstract class BoneTransformation
    {
        public readonly Entity MEntity;
        public readonly Bone MBone;

        /// <summary>
        /// Subclasses (proceduarl controllers) must implement this function.
        /// </summary>
        /// <returns></returns>
        public abstract Matrix4 GetParentAnatomicalTransformation();

        private MathUtil math = new MathUtil();

        public BoneTransformation(Entity entity, Bone bone)
        {
            this.MEntity = entity; 
            this.MBone = bone;
        }

        /// <summary>
        /// Returns the matrix that maps the parent bone's space into world space.
        /// </summary>
        public Matrix4 GetParentToGlobalTransformation()
        {
            //if we are a root bone then we parent transform is the skeletons (object) transformation
            if (MBone.Parent == null) return MEntity.ParentSceneNode._getFullTransform();

            // Composed right to left: the parent bone's full transform, then the entity's scene
            // node.
            Matrix4 mat = MEntity.ParentSceneNode._getFullTransform() * MBone.Parent._getFullTransform();

            return mat;
        }

        /// <summary>
        /// Built from the bind-pose position, scale and orientation, ignoring any animation applied
        /// since.
        /// </summary>
        public Matrix4 GetInitialBoneToParentTransformation()
        {
            Matrix4 mat = new Matrix4();
            mat.MakeTransform(MBone.InitialPosition, MBone.InitialScale, MBone.InitialOrientation);

            return mat;
        }

        public Matrix4 GetCurrentBoneToParentTransformation()
        {
            Matrix4 mat = new Matrix4();
            // Uses the current position and orientation but keeps the initial scale.
            mat.MakeTransform(MBone.Position, MBone.InitialScale, MBone.Orientation);

            return mat;
        }

        public Matrix4 GetInitialAnatomicalBoneToGlobalTransformation()
        {
            // The subclass's anatomical frame sits between the parent-to-world and bone-to-parent
            // matrices, so the bone's axes are read in anatomical terms.
            Matrix4 mat = GetParentToGlobalTransformation() *
                          GetParentAnatomicalTransformation() *
                          GetInitialBoneToParentTransformation();
            return mat;
        }

        public Matrix4 GetCurrentAnatomicalBoneToGlobalTransformation()
        {
            Matrix4 mat = GetParentToGlobalTransformation() *
                          GetParentAnatomicalTransformation() *
                          GetCurrentBoneToParentTransformation();
            return mat;
        }

        /// <summary>
        /// Performs the rotation of the bone.
        /// </summary>
        /// <param name="globalAnatomicalForwardDir">Target 'forward' direction of bone in world coordinates</param>
        /// <param name="anyGlobalAnatomicalUpDir">Target 'up' direction of bone in world coordinates</param>
        /// <returns>A new bone-to-parent transformation matrix</returns>
        public Matrix4 GetBoneTransformation(Vector3 globalAnatomicalForwardDir, Vector3 anyGlobalAnatomicalUpDir)
        {
            //Get the current x,y,z axis for the anatomical bone
            Vector3[] currentAnatomicalBoneAxes = math.GetTransformationAxes(GetInitialAnatomicalBoneToGlobalTransformation());

            // Axis 2 is taken as forward and axis 1 as up, in the same argument order as the
            // target frame below. The inverse maps that frame back onto the unit axes.
            Matrix4 invCurrentAnatBoneToGlobal = math.GetUnitToSystemTransformation(Vector3.ZERO, currentAnatomicalBoneAxes[2], currentAnatomicalBoneAxes[1]).Inverse();

            Matrix4 targetLocalAnatBoneToGlobal = math.GetUnitToSystemTransformation(Vector3.ZERO, globalAnatomicalForwardDir, anyGlobalAnatomicalUpDir);

            // Read right to left: bind-pose bone to world, undo the bone's initial anatomical
            // frame, apply the target frame, then return to parent space. Both frames have zero
            // origin, so only rotation changes.
            Matrix4 targetBoneToParentTransformation = GetParentToGlobalTransformation().InverseAffine() *
                                                       targetLocalAnatBoneToGlobal *
                                                       invCurrentAnatBoneToGlobal *
                                                       GetParentToGlobalTransformation() *
                                                       GetInitialBoneToParentTransformation();
            return targetBoneToParentTransformation;
        }
    }
}
