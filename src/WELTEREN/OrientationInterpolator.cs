using System;

using Mogre;

namespace Ceville.WELTEREN
{
    public class OrientationInterpolator
    {
        public Quaternion MCurrentOrientation = Quaternion.IDENTITY;
        protected float MCurrentSpeed;
        protected float MAverageAcceleration;

        private MathUtil math = new MathUtil();

        public OrientationInterpolator(float averageAcceleration)
        {
            // The argument is scaled by 1000, e.g. 0.09 becomes 90. With angles in degrees and
            // dSeconds in seconds, this is degrees per second squared.
            MAverageAcceleration = averageAcceleration * 1000;
        }


        public float GetAngleDegreeToTarget(Quaternion toOrientation)
        {
            Vector3[] fromAxes = new Vector3[3];
            Vector3[] toAxes = new Vector3[3];

            MCurrentOrientation.ToAxes(out fromAxes);
            toOrientation.ToAxes(out toAxes);

            // Only the z axes are compared, so roll about that axis is ignored.
            return math.GetAngle(fromAxes[2], toAxes[2]) * 180 / (float)System.Math.PI;
        }
        
        /// <summary>
        /// takes the time that has passed and the new waypoint orientation.
        /// Accelerates fast in the beginning and slows down before it reaches
        /// the target 
        /// </summary>
        /// <param name="dSeconds"></param>
        /// <param name="toOrientation"></param>
        /// <returns></returns>
        public Quaternion CalculateOrientation(float dSeconds, Quaternion toOrientation)
        {
            // A near-zero time step returns the target directly.
            if(dSeconds < 0.000001)
                return toOrientation;

            // angle span from the current orientation to the next waypoint
            float angle = GetAngleDegreeToTarget(toOrientation);

            // avoid division by zero
            if (System.Math.Abs(angle) < 0.000001f)
                angle = 0.000001f;            

            // This is the time to stop at the current speed. The next line turns it into the
            // braking angle v²/(2a); e.g. speed 90 and acceleration 90 give 1 s and 45 degrees.
            float distance2Target = MCurrentSpeed / (MAverageAcceleration + 0.000001f);
            float distanceBreaking = 0.5f * MAverageAcceleration * distance2Target * distance2Target;

            float speedOnCircle, accelerationOnCircle;
            // Braking starts once the remaining angle is inside the braking angle.
            if (angle < distanceBreaking)
            {
                // slow down time = speed / acceleration
                // distance for stop = 1/2 * acceleration * t^2

                // angle = a * t^2
                // speed = a * t
                // 2 * angle / t = speed
                speedOnCircle = 2.0f * angle / MCurrentSpeed;
                accelerationOnCircle = -2.0f * angle / speedOnCircle / speedOnCircle;

                MCurrentSpeed = MCurrentSpeed + accelerationOnCircle * dSeconds;
                if (MCurrentSpeed < 0f)
                {
                    // we reached our target waypoint
                    MCurrentSpeed = 0f;
                }
            }
            else
            {
                // keep accelerating till we reach break point
                MCurrentSpeed += MAverageAcceleration * dSeconds;
            }

            // The share of the remaining angle covered in this step, e.g. speed 90 over 0.1 s with
            // 30 degrees left gives 0.3.
            float fraction = System.Math.Abs(MCurrentSpeed * dSeconds / angle);
            
            // we have reached our target waypoint
            if (fraction >= 1)
            {
                MCurrentOrientation = toOrientation;
                return toOrientation;
            }
            else if (fraction <= 0)
            {
                // we will stay at the same spot
                return MCurrentOrientation;
            }
            else
            {
                // Slerp takes the shortest arc, and normalising keeps rounding errors from pulling
                // the quaternion off unit length.
                MCurrentOrientation = Quaternion.Slerp(fraction, MCurrentOrientation, toOrientation, true);
                MCurrentOrientation.Normalise();

                return MCurrentOrientation;
            }
        }
    }
}
