/*
 * Exposes camera control to callers as plain floats: angles are wrapped in Radian before they
 * reach the inherited camera calls, and the vertical field of view is read back in radians and
 * clamped when written.
 */
using System;
using Mogre;
using Math = System.Math;

namespace Ceville
{
    /*
     * CameraManual - This class wraps the Camera class with a few additional methods.
     */
    public class CameraManual : CameraAbstract
    {
        public CameraManual(Location location) : base(location) { }

        /// <summary>
        /// Both turn by the given angle in radians; the float is only wrapped, not converted from
        /// degrees.
        /// </summary>
        internal void Pitch(float radian) { base.Pitch(new Radian(radian)); }
        internal void Yaw(float radian) { base.Yaw(new Radian(radian)); }

        /*
         * MoveRelative() - Pull up the inherited MoveRelative method (arguments are x, y and z directions)
         */
        internal void MoveRelative(Vector3 v) { base.MoveRelative(v); }

        public float FOVy
        {
            get
            {
                return base.FOVy.ValueRadians;
            }
            set
            {
                // Clamps to the range 0 to 2.7 radians, so 3.0 is stored as 2.7 and -0.5 as 0.
                base.FOVy = new Radian(Math.Max(0, Math.Min(value, 2.7f)));
            }
        }

        public void Set(Vector3 position, Quaternion orientation, Radian fovY)
        {
            this.Position = position;
            this.Orientation = orientation;
            // Assigns the Radian straight to the inherited property, so the clamp in the FOVy
            // setter above does not apply here.
            base.FOVy = fovY;
        }

        public Vector3 Direction { get { return base.Direction; } }

        public Vector3 Position
        {
            get
            {
                return base.Position;
            }
            set
            {
                base.Position = value;
            }
        }

        public Quaternion Orientation
        {
            get
            {
                return base.Orientation;
            }
            set
            {
                base.Orientation = value;
            }
        }

        public Vector3 Up { get { return base.Up; } }

        public void ToggleWireframe()
        {
            // Any mode other than wireframe switches to wireframe; only wireframe switches back to
            // solid.
            this.PolygonMode = PolygonMode == PolygonMode.PM_WIREFRAME ? PolygonMode.PM_SOLID : PolygonMode.PM_WIREFRAME;
        }
    }

}
