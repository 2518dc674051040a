/*
 * Moves an object along a spline through the given points at a speed that accelerates, cruises and
 * decelerates over time. The constructor builds the spline, then _calculatePathLength samples it
 * into a table of parameter/length entries, and then _setAccDecc derives phase boundaries from the
 * total length. Each Advance call adds elapsed time, turns it into distance via
 * _getVelocityIntegral, and looks that distance up in the table to get a spline parameter. When a
 * Graph is given, the height is pulled toward the nearest ground triangle at a limited rate, with
 * state kept between calls in mLastYValue.
 */
using System;
using System.Collections.Generic;
using Mogre;

namespace Ceville.Pathfinding
{
   /// <summary>
   /// Time only moves forward, and both mCurrentTimeSec and mCurrentPathLengthIndex only grow, so
   /// one instance plays its path once.
   /// </summary>
   public class AnimationAlongPath
   {
      
      /// <summary>
      /// Largest height change allowed per second of elapsed time when following the ground; at 0.1
      /// s per step that is 6 units.
      /// </summary>
      private const float MAX_Y_PER_SECOND = 60;
      /// <summary>
      /// Step in spline parameter used when sampling the curve, about 500 samples between 0 and 1.
      /// </summary>
      private const float PARAMETER_INC_PATHLENGTH = 0.002f;
      /// <summary>
      /// A sample only becomes a table entry once its straight-line distance from the last entry
      /// reaches this value.
      /// </summary>
      private const float MINIMUM_SEGMENT_LENGTH = 0.5f;
      //Variables for constructing the Path
      private class ParameterEntry
      {
         public float Parameter;                //Parameter on curve
         /// <summary>
         /// Sum of chord lengths between accepted samples, used as an approximation of arc length.
         /// </summary>
         public float SummedPathLength;         //Length of path (from 1st to i-th control point)
         public Vector3 SegmentTangent;         //Tangent for i-th -> (i+1)-th control point

         public ParameterEntry(float pParameter, float pSummedPathLength)
         {
            Parameter = pParameter;
            SummedPathLength = pSummedPathLength;
         }
      }

      /// <summary>
      /// Per-step result returned by Advance.
      /// </summary>
      public class PathDescriptor
      {
         public Vector3 Position;               //Next position
         public Vector3 LookDirection;          //Tangential look direction
         public float Velocity;                 //Relative velocity: 0 <= TS <= 1
         public float SecondsToEnd;             //time left to end of path
         /// <summary>
         /// Advance sets this to elapsed time minus mMaxTime, so it is negative while running and
         /// positive by the overshoot once the end is passed.
         /// </summary>
         public float TimeLeft;                 //time left if animation is not finished
         public WalkableGroundType GroundType;     //The GroundType of the current triangle
      }
      
      private const float DEFAULT_VELOCITY = 50;
      private const float DEFAULT_ACCELERATION_SEC = 0.5f;
      private const float DEFAULT_DECCELERATION_SEC = 0.5f;
      
      private Graph mGraph;
      private SimpleSpline mSplinePath;
      
      /// <summary>
      /// Elapsed time, clamped to mMaxTime in Advance.
      /// </summary>
      private float mCurrentTimeSec;
      /// <summary>
      /// Time at which acceleration ends.
      /// </summary>
      private float mStopAcc;
      /// <summary>
      /// Time at which deceleration begins; may lie beyond mMaxTime so that no deceleration
      /// happens.
      /// </summary>
      private float mStartDecc;
      private float mMaxTime;
      /// <summary>
      /// Height of the previous returned position, used as the starting height for the next ground
      /// lookup.
      /// </summary>
      private float mLastYValue;

      /// <summary>
      /// Entries are in increasing parameter and length order; the first is always (0, 0).
      /// </summary>
      private List<ParameterEntry> mPathLengthList;
      private int mCurrentPathLengthIndex;
      private float mPathLength;
      
      private float mVelocity;            //velocity (limited by path length)
      private float mAccelerationTime;    //AccelerationTime beginning at 0 when Velocity will be 0
      private float mDeccelerationTime;   //AccelerationTime ending at Velocity when Velocity will be 0

      
      
      public AnimationAlongPath(Graph pGraph, IList<Vector3> pPoints) : 
         this(pGraph, pPoints, DEFAULT_VELOCITY, DEFAULT_ACCELERATION_SEC, DEFAULT_DECCELERATION_SEC) {}

      public AnimationAlongPath(Graph pGraph, IList<Vector3> pPoints, float pVelocity) : 
         this(pGraph, pPoints, pVelocity, DEFAULT_ACCELERATION_SEC, DEFAULT_DECCELERATION_SEC) {}
      
      /// <summary>
      /// pPoints must have at least one element because its first y is read; Advance returns null
      /// when the sampled path yields fewer than two entries.
      /// </summary>
      public AnimationAlongPath(Graph pGraph, IList<Vector3> pPoints, float pVelocity, float pAccelerationTime, float pDeccelerationTime)
      {
         mGraph = pGraph;
         
         mSplinePath = new SimpleSpline();
         // With auto-calculate off, tangents are computed once by RecalcTangents after all points
         // are added instead of after each AddPoint.
         mSplinePath.SetAutoCalculate(false);

         foreach (Vector3 point in pPoints)
         {
            mSplinePath.AddPoint(point);
         }
         mSplinePath.RecalcTangents();
         
         mCurrentTimeSec = 0;

         mVelocity = pVelocity;
         mAccelerationTime = pAccelerationTime;
         mDeccelerationTime = pDeccelerationTime;

         mLastYValue = pPoints[0].y;
         
         // _setAccDecc reads mPathLength, so the length must be calculated first.
         _calculatePathLength();
         _setAccDecc();
      }


      public bool Invalid { get{ return mPathLengthList.Count <= 1; } }

      /// <summary>
      /// Returns null when Invalid; otherwise it advances the clock by pTimeSec and returns the new
      /// position, direction, relative speed and remaining time.
      /// </summary>
      public PathDescriptor Advance(float pTimeSec)
      {
         if (Invalid)
             return null;
         PathDescriptor result = new PathDescriptor();
         result.TimeLeft = (-mMaxTime + mCurrentTimeSec + pTimeSec);
         mCurrentTimeSec += pTimeSec;
         if (mCurrentTimeSec > mMaxTime) { mCurrentTimeSec = mMaxTime; }

         // Distance travelled so far, capped at the path length so the lookup cannot run past the
         // last entry.
         float velInt = _getVelocityIntegral();

         if (velInt > mPathLength) { velInt = mPathLength; }
         // The search resumes from the previous index, which works because the distance never
         // decreases between calls.
         while (mCurrentPathLengthIndex < mPathLengthList.Count - 1 && 
                  mPathLengthList[mCurrentPathLengthIndex + 1].SummedPathLength < velInt)
         {
            ++mCurrentPathLengthIndex;
         }
         // Keeps index+1 valid, so the last segment is used when the distance lies at the very
         // end.
         if (mCurrentPathLengthIndex >= mPathLengthList.Count - 1) { mCurrentPathLengthIndex = mPathLengthList.Count - 2; }
         if (mCurrentPathLengthIndex < 0) { mCurrentPathLengthIndex = 0; }

         float prev = mPathLengthList[mCurrentPathLengthIndex].Parameter;
         float next = mPathLengthList[mCurrentPathLengthIndex + 1].Parameter;
         float segLength = mPathLengthList[mCurrentPathLengthIndex + 1].SummedPathLength -
                           mPathLengthList[mCurrentPathLengthIndex].SummedPathLength;
         float dist = 0;
         if (segLength > 0)
            dist = (velInt - mPathLengthList[mCurrentPathLengthIndex].SummedPathLength) / (segLength);
         if (dist < 0) { dist = 0; }
         if (dist > 1) { dist = 1; }
         // Linear blend of the bracketing parameters; e.g. entries at lengths 10 and 12 with
         // velInt 11 give dist 0.5 and the midpoint parameter.
         float interpolatedParameter = next * dist + (1-dist) * prev;
         Vector3 pos = mSplinePath.Interpolate(interpolatedParameter);
         GraphTriangle curTri;
         if (mGraph != null)
         {
            // Starting from the previous height makes the rate limit in _getCurrentY apply to the
            // change since the last frame. If no triangle is found, the height stays at this value
            // and GroundType keeps its default.
            pos.y = mLastYValue;
            curTri = mGraph.GetNearestTriangle(pos, false);
            if( curTri == null )
            {
               Console.WriteLine("EXCEPTION No nearest triangle in _getCurrentY");
            }
            else
            {
               pos.y = _getCurrentY(pos, pTimeSec, curTri);
               result.GroundType = curTri.GroundType;
            }
         }
         else 
         {
            result.GroundType = WalkableGroundType.Unknown;
         }
       
         result.Position = pos;
         
         // Blends the normalised tangents of the two bracketing entries; the result is not
         // renormalised.
         Vector3 dir = dist * mPathLengthList[mCurrentPathLengthIndex + 1].SegmentTangent + 
            (1 - dist) * mPathLengthList[mCurrentPathLengthIndex].SegmentTangent;
         result.LookDirection = dir;

         // Relative speed between 0 and 1 for the trapezoidal profile.
         result.Velocity = _getCurrentVelocity()/mVelocity;
         result.SecondsToEnd = mMaxTime - mCurrentTimeSec;
         return result;
      }

      ///Get start tangent
      public Vector3 GetStartTangent()
      {
         if (mPathLengthList != null && mPathLengthList.Count > 0)
         {
            return mPathLengthList[0].SegmentTangent;
         }
         else return new Vector3(0,0,1);
      }

      ///Get end tangent
      public Vector3 GetEndTangent()
      {
         if (mPathLengthList != null && mPathLengthList.Count > 0)
         {
            return mPathLengthList[mPathLengthList.Count - 1].SegmentTangent;
         }
         else return new Vector3(0, 0, 1);
      }

      ///Get end position
      public Vector3 GetEndPosition() { return mSplinePath.GetPoint((ushort)(mSplinePath.NumPoints - 1)); }

      /// <summary>
      /// Changing Velocity or the acceleration times after construction does not recompute
      /// mStopAcc, mStartDecc or mMaxTime.
      /// </summary>
      public float Velocity
      {
         get { return mVelocity; }
         set { mVelocity = value; }
      }
      public float AccelerationTimeSec
      {
         get { return mAccelerationTime; }
         set { mAccelerationTime = value; }
      }
      public float DeccelerationTimeSec
      {
         get { return mDeccelerationTime; }
         set { mDeccelerationTime = value; }
      }

      ///Get the time left, if animation is finished, 0 is returned
      public float SecondsToEnd { get { return mMaxTime - mCurrentTimeSec; } }

      ///Get start position
      public Vector3 Origin { get { return mSplinePath.Interpolate(0); } }

      /// <summary>
      /// Walks the spline parameter from 0 in steps of 0.002 and only accepts a sample once it is
      /// at least 0.5 away from the last accepted one, so table entries are roughly evenly spaced
      /// in distance.
      /// </summary>
      private void _calculatePathLength()
      {
         float para = PARAMETER_INC_PATHLENGTH;
         Vector3 current = mSplinePath.Interpolate(0);
         Vector3 old = mSplinePath.Interpolate(0);
         mPathLengthList = new List<ParameterEntry>();
         mPathLengthList.Add(new ParameterEntry(0, 0));
         mPathLength = 0;
         bool end = false;
         float diff = 0;
         while (!end) 
         {
            if (para >= 1) 
            {
               end = true;
            }
            else 
            {
               current = mSplinePath.Interpolate(para);  
               Vector3 ve = current - old;
               diff = ve.Length;
               if( diff < MINIMUM_SEGMENT_LENGTH )
               {
                  para += PARAMETER_INC_PATHLENGTH;
                  continue;
               }
               else
               {
                  old = current;
                  mPathLength += diff;
                  mPathLengthList.Add(new ParameterEntry(para, mPathLength));
                  para += PARAMETER_INC_PATHLENGTH;
               }
               
            }
         }
         /// End part of spline
         current = mSplinePath.Interpolate(1);
         // The remaining piece from the last entry to parameter 1. If it is shorter than the
         // minimum, it is merged into the last entry, which moves to parameter 1; otherwise a new
         // final entry is added.
         old = mSplinePath.Interpolate(mPathLengthList[mPathLengthList.Count - 1].Parameter);
         diff = (current - old).Length;
         mPathLength += diff;
         if (diff < MINIMUM_SEGMENT_LENGTH)
         {
            mPathLengthList[mPathLengthList.Count - 1].Parameter = 1;
            mPathLengthList[mPathLengthList.Count - 1].SummedPathLength += diff;
         }
         else
            mPathLengthList.Add(new ParameterEntry(1, mPathLengthList[mPathLengthList.Count -1].SummedPathLength + diff));
         
         //build tangents for segments
         for( int i = 0; i< mPathLengthList.Count-1; ++i)
         {
            // Each entry's tangent is the chord to the next entry; the last entry copies the
            // tangent of the one before it.
            mPathLengthList[i].SegmentTangent = 
               mSplinePath.Interpolate(mPathLengthList[i+1].Parameter)- mSplinePath.Interpolate(mPathLengthList[i].Parameter);
         }
         if (mPathLengthList.Count > 1)
         {
            mPathLengthList[mPathLengthList.Count - 1].SegmentTangent = mPathLengthList[mPathLengthList.Count - 2].SegmentTangent;
         }
         for (int i = 0; i < mPathLengthList.Count; ++i )
         {
            // Normalise changes the stored vector in place because ParameterEntry is a class and
            // the list returns a reference to it.
            mPathLengthList[i].SegmentTangent.Normalise();
         }
         mCurrentPathLengthIndex = 0;
      }

      /// <summary>
      /// Picks one of three velocity profiles from the path length. Example with V=50, Ta=Td=0.5,
      /// where accelerating to full speed covers 12.5: for a length of 100, the third case gives
      /// rest 1.5, stopAcc 0.5, startDecc 2.0 and maxTime 2.5.
      /// </summary>
      private void _setAccDecc()
      {
         // The path ends during acceleration: a length of 10 gives A=100, maxTime=sqrt(0.2)≈0.447,
         // and no deceleration.
         if (mPathLength <= 0.5f * mAccelerationTime * mVelocity)
         {
            float A = mVelocity / mAccelerationTime;
            mMaxTime = (float)System.Math.Sqrt(2 * mPathLength / A);
            mStopAcc = mMaxTime;
            mStartDecc = mMaxTime + 1;   //make sure it's bigger
            return;
         }
         // The object reaches full speed and then decelerates at once, stopping when the length is
         // used up. For a length of 20 it solves the remaining 7.5: D=1000, x≈0.184, so
         // maxTime≈0.684.
         if (mPathLength <= 0.5f * mVelocity * (mAccelerationTime + mDeccelerationTime))
         {
            //straight quadratic form Ax^2 + Bx + C
            float A = (-mVelocity / mDeccelerationTime);
            float B = mVelocity;
            float C = -1*(mPathLength - 0.5f * mAccelerationTime * mVelocity);
            float D = B * B - 2 * A * C;
            if (D < 0)
            {
               mMaxTime = mAccelerationTime + mDeccelerationTime;
               
            }
            else
            {
               mMaxTime = mAccelerationTime + (-B + (float)System.Math.Sqrt(D))/A;
            }
            mStopAcc = mAccelerationTime;
            mStartDecc = mAccelerationTime;
            return;
         }
         // Cruise time left after the distance covered by acceleration and deceleration (each half
         // of V times its duration).
         float rest = mPathLength/mVelocity - 0.5f*mAccelerationTime - 0.5f * mDeccelerationTime;
         mStopAcc = mAccelerationTime;
         mStartDecc = mStopAcc + rest;
         mMaxTime = mStartDecc + mDeccelerationTime;
      }
      
      /// <summary>
      /// Distance travelled at mCurrentTimeSec, computed as the area under the piecewise velocity
      /// curve. With the 100-length example at t=1.0 it gives 12.5 + 0.5·50 = 37.5.
      /// </summary>
      private float _getVelocityIntegral()
      {
         float r = 0;
         if (mCurrentTimeSec <= mStopAcc)
         {
            return 0.5f * mCurrentTimeSec * mCurrentTimeSec * (mVelocity / mAccelerationTime);
         }
         r += 0.5f * mStopAcc * mVelocity;
         if (mCurrentTimeSec <= mStartDecc)
         {
            return r + (mCurrentTimeSec - mStopAcc) * mVelocity;
         }
         r += (mStartDecc - mStopAcc) * mVelocity;
         // Velocity at the current time during deceleration; the two lines below add a rectangle
         // of that height plus the triangle above it.
         float A = -mVelocity / mDeccelerationTime * (mCurrentTimeSec - mStartDecc) + mVelocity;
         r += A * (mCurrentTimeSec - mStartDecc);
         r += 0.5f * (mVelocity - A) * (mCurrentTimeSec - mStartDecc);
         return r;
      }

      /// <summary>
      /// Linear ramp up to mVelocity until mStopAcc and linear ramp down after mStartDecc, matching
      /// _getVelocityIntegral.
      /// </summary>
      private float _getCurrentVelocity()
      {
         if (mCurrentTimeSec < mStopAcc)
         {
            return mCurrentTimeSec / mAccelerationTime * mVelocity;
         }
         if (mCurrentTimeSec > mStartDecc)
         {
            return mVelocity - (mCurrentTimeSec - mStartDecc) * (mVelocity / mDeccelerationTime);
         }
         return mVelocity;

      }

      /// <summary>
      /// Moves the height toward the triangle's plane height at (x, z), by at most
      /// MAX_Y_PER_SECOND·pTimeSec, and stores the result for the next call.
      /// </summary>
      private float _getCurrentY(Vector3 pPos, float pTimeSec, GraphTriangle pTriangle) 
      {
         if (mGraph == null) { return pPos.y; }
         if (pTriangle == null) { return pPos.y; }
         
         float nextY = (float)pTriangle.InterpolateHeightInPlane(pPos.x, pPos.z);
         float diff = nextY - pPos.y;
         if (System.Math.Abs(diff) > MAX_Y_PER_SECOND * pTimeSec)
         {
            diff = MAX_Y_PER_SECOND * pTimeSec * System.Math.Sign(diff);
         }
         pPos.y += diff;
         mLastYValue = pPos.y;
         return pPos.y;
      }

      

      /// <summary>
      /// Lists the spline's control points, each prefixed by " =&gt; ".
      /// </summary>
      public override string ToString()
      {
         string r = "";
         for (int i = 0; i < mSplinePath.NumPoints; ++i)
         {
            r += (" => " + mSplinePath.GetPoint((ushort)i));
         }
         return r;
      }
   }
}
