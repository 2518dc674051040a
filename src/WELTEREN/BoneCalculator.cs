/*
 * Steers one skeleton bone toward a target direction and checks or widens directions against an
 * elliptical cone around it. Update caches the bone's initial anatomical-to-global transform and
 * its axes. The other methods depend on that cache. SetBoneOrientation asks BoneTransformation for
 * the orientation that faces the target, and the OrientationInterpolator smooths the change over
 * dSeconds. The restriction methods move a direction into the bone's local frame, turn degree
 * limits into an ellipse bound, and compare spherical coordinates from MathUtil. Dispose gives the
 * bone back to Ogre's animation.
 */
using System;
using Mogre;

namespace Ceville.WELTEREN
{
    public class BoneCalculator : IDisposable
    {
        public BoneTransformation MBoneTransformation;
        public readonly OrientationInterpolator MInterpolator;

        /// <summary>
        /// Axes of the cached initial transform; index 1 is used as the up hint when orienting the
        /// bone.
        /// </summary>
        public Vector3[] MInitialGlobalAnatomicalAxes;
        public Matrix4 MInitialAnatomicalBoneToGlobal;

        // Needed for calculations that depend only on the bone and not the calculator
        protected MathUtil math = new MathUtil();

        /// <summary>
        /// Seeds the interpolator with the bone's initial orientation relative to its parent, so
        /// smoothing starts from the rest pose. It then fills the cache that every other method
        /// needs.
        /// </summary>
        public BoneCalculator(BoneTransformation boneTransformation, OrientationInterpolator interpolator)
        {
            MBoneTransformation = boneTransformation;

            MInterpolator = interpolator;
            MInterpolator.MCurrentOrientation = math.GetOrientation(MBoneTransformation.GetInitialBoneToParentTransformation());

            Update();
        }

        /// <summary>
        /// Turning manual control off lets Ogre's animation drive the bone again. Once
        /// MBoneTransformation is null, every other method fails.
        /// </summary>
        public void Dispose()
        {
            if (MBoneTransformation != null && MBoneTransformation.MBone != null && MBoneTransformation.MBone.NativePtr != IntPtr.Zero){
                // Give the bone back to Ogre
                MBoneTransformation.MBone.SetManuallyControlled(false);
            }
            MBoneTransformation = null;
        }

        /// <summary>
        /// Must be called again whenever the bone's initial anatomical transform changes, since all
        /// later calculations use these cached values.
        /// </summary>
        public void Update()
        {
            MInitialAnatomicalBoneToGlobal = MBoneTransformation.GetInitialAnatomicalBoneToGlobalTransformation();
            MInitialGlobalAnatomicalAxes = math.GetTransformationAxes(MInitialAnatomicalBoneToGlobal);
        }

        /// <summary>
        /// Translation part of the cached transform, so it reflects the last Update, not the
        /// current pose.
        /// </summary>
        public Vector3 GetPosition()
        {
            return MInitialAnatomicalBoneToGlobal.GetTrans();
        }

        protected Quaternion GetBoneOrientation(Vector3 globalAnatomicalForwardDir, Vector3 anyGlobalAnatomicalUpDir)
        {
            Matrix4 anatomicalBoneTransformation = MBoneTransformation.GetBoneTransformation(globalAnatomicalForwardDir, anyGlobalAnatomicalUpDir);
            return math.GetOrientation(anatomicalBoneTransformation);
        }


        public void SetBoneOrientation(Vector3 globalTargetDir, float dSeconds)
        {
            // The target alone gives the forward axis; the cached up axis fixes the twist around
            // it.
            Quaternion boneOrientationRelativeToParent = GetBoneOrientation(globalTargetDir, MInitialGlobalAnatomicalAxes[1]);
            MBoneTransformation.MBone.Orientation = MInterpolator.CalculateOrientation(dSeconds, boneOrientationRelativeToParent);
        }

        /// <summary>
        /// Eases the bone back toward its InitialOrientation through the same interpolator.
        /// </summary>
        public void ResetBoneOrientation(float dSeconds)
        {
            Quaternion boneOrientationRelativeToParent = MBoneTransformation.MBone.InitialOrientation;
            MBoneTransformation.MBone.Orientation = MInterpolator.CalculateOrientation(dSeconds, boneOrientationRelativeToParent);
        }

        /// <summary>
        /// Converts the degree limits to radians and scales each by how far the target points along
        /// that local axis. For example, limits of (30°, 60°) and a projected direction of (0.6,
        /// 0.8) give about (0.314, 0.838).
        /// </summary>
        protected Vector2 GetRestrictionOnEllipse(Vector3 targetDir, Vector2 restrictionDegree)
        {
            Vector2 restriction;
            restriction.x = restrictionDegree.x * (float)System.Math.PI / 180;
            restriction.y = restrictionDegree.y * (float)System.Math.PI / 180;

            // The inverse 3x3 part maps a global direction into the bone's local anatomical frame.
            Vector3 localAnatomicalTargetDir = MInitialAnatomicalBoneToGlobal.InverseAffine().Extract3x3Matrix() * targetDir;

            localAnatomicalTargetDir.Normalise();

            // Set Z = 0 to get the vector perpendicular to the normal vector defined by z
            Vector3 ellipseTargetDir = localAnatomicalTargetDir;
            // Dropping z projects the direction onto the local x-y plane before it is
            // renormalised.
            ellipseTargetDir.z = 0;
            ellipseTargetDir.Normalise();

            return new Vector2()
            {
                x = restriction.x * (float)System.Math.Abs(ellipseTargetDir.x),
                y = restriction.y * (float)System.Math.Abs(ellipseTargetDir.y)
            };
        }

        public bool IsVectorInRestriction(Vector3 targetDir, Vector2 restrictionDegree)
        {
            Vector3 localAnatomicalTargetDir = MInitialAnatomicalBoneToGlobal.InverseAffine().Extract3x3Matrix() * targetDir;
            localAnatomicalTargetDir.Normalise();

            Vector2 restrictionOnEllipse = GetRestrictionOnEllipse(targetDir, restrictionDegree);
            Vector2 targetSphericalCoordinates = math.ToSphericalCoordinates(localAnatomicalTargetDir);

            // Inside only when both spherical components are strictly below the bounds; a value
            // equal to a bound counts as outside.
            if (System.Math.Abs(targetSphericalCoordinates.x) < System.Math.Abs(restrictionOnEllipse.x) &&
                System.Math.Abs(targetSphericalCoordinates.y) < System.Math.Abs(restrictionOnEllipse.y))
                return true;
            return false;
        }

        /// <summary>
        /// Directions inside the ellipse only make the round trip through spherical coordinates.
        /// Outside ones have each component pushed further from zero by the ellipse border, keeping
        /// its sign, and are then rotated back into global space and normalised.
        /// </summary>
        public Vector3 GetExtendedVector(Vector3 targetDir, Vector2 extensionDegree)
        {
            Vector3 localAnatomicalTargetDir = MInitialAnatomicalBoneToGlobal.InverseAffine().Extract3x3Matrix() * targetDir;
            localAnatomicalTargetDir.Normalise();

            Vector2 extensionBorderOnEllipse = GetRestrictionOnEllipse(targetDir, extensionDegree);
            Vector2 targetSphericalCoordinates = math.ToSphericalCoordinates(localAnatomicalTargetDir);

            //if outside of ellipse keep same ratio and outer direction
            if (!IsVectorInRestriction(targetDir, extensionDegree))
            {
                targetSphericalCoordinates.x += System.Math.Sign(targetSphericalCoordinates.x) * extensionBorderOnEllipse.x;
                targetSphericalCoordinates.y += System.Math.Sign(targetSphericalCoordinates.y) * extensionBorderOnEllipse.y;
            }

            Vector3 LocalExtendedTargetDir = math.FromSphericalCoordinates(targetSphericalCoordinates);

            Vector3 anatomicalExtendedTargetDir = MInitialAnatomicalBoneToGlobal.Extract3x3Matrix() * LocalExtendedTargetDir;

            anatomicalExtendedTargetDir.Normalise();
            return anatomicalExtendedTargetDir;
        }
    }
}
