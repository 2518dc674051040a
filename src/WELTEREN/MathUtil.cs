/*
 * Vector helpers that build a rotation or transform from a forward and a rough up direction, pull
 * the orientation out of a transform, measure the angle between two vectors, and convert
 * directions to and from a heading and elevation pair.
 */
using System;
using Mogre;
using Math=System.Math;

namespace Ceville.WELTEREN
{
	public class MathUtil
	{	
		public Quaternion GetUnitToSystemRotation(Vector3 forwardDir, Vector3 anyUpDir)
		{
			// The right axis is up crossed with forward, and up is then rebuilt as forward crossed
			// with right, so the axes are perpendicular even when anyUpDir is not; forwardDir is
			// used as given and is not normalised.
			Vector3 right = anyUpDir.CrossProduct(forwardDir);
			right.Normalise();
			Vector3 up = forwardDir.CrossProduct(right);
			up.Normalise();
			
			Quaternion result = new Quaternion(right, up, forwardDir);
			return result;
		}
		
		public Matrix4 GetUnitToSystemTransformation(Vector3 newOrigin, Vector3 forwardDir, Vector3 anyUpDir)
		{
			Vector3 right = anyUpDir.CrossProduct(forwardDir);
			right.Normalise();
			Vector3 up = forwardDir.CrossProduct(right);
			up.Normalise();
			
			Matrix4 result = new Matrix4();
			// The right, up and forward axes fill the first three columns, the origin fills the
			// last column, and the bottom row is 0 0 0 1.
			result[0,0] = right[0];
			result[1,0] = right[1];
			result[2,0] = right[2];
			result[3,0] = 0; 
			
			result[0,1] = up[0];
			result[1,1] = up[1];
			result[2,1] = up[2];
			result[3,1] = 0; 
			
			result[0,2] = forwardDir[0];
			result[1,2] = forwardDir[1];
			result[2,2] = forwardDir[2];
			result[3,2] = 0; 
			
			result[0,3] = newOrigin.x;
			result[1,3] = newOrigin.y;
			result[2,3] = newOrigin.z;
			result[3,3] = 1;
			
			return result;
		}
		
		public Quaternion GetOrientation(Matrix4 transformation)
		{
			Matrix3 mat = transformation.Extract3x3Matrix();
			// Orthonormalising first strips scale and shear from the 3x3 part so that it can be
			// turned into a rotation.
			mat.Orthonormalize();
			Quaternion result = new Quaternion();
			result.FromRotationMatrix(mat);
			
			return result;
		}
		
		public Vector3[] GetTransformationAxes(Matrix4 transformation)
		{
			Vector3[] result = new Vector3[3];
			GetOrientation(transformation).ToAxes(out result);
			
			return result;
		}
		
		//================================ ...Physics? No, Math!
		public float GetAngle(Vector3 v1, Vector3 v2)
		{
			v1.Normalise(); v2.Normalise();

			float a = v1.DotProduct(v2);
			// Rounding after normalising can push the dot product just above 1.
			if(a > 1) a = 1; //required to prevent domain fault of Math.Acos
			return (float)Math.Acos(a);
		}
		
		public Vector2 ToSphericalCoordinates(Vector3 v)
		{
			v.Normalise();
			Vector2 s = new Vector2();
			// s.x is the heading around y, measured from +z toward +x: v=(1,0,-1) gives
			// atan(1)=π/4, and because z is negative this becomes π-π/4=3π/4. s.y is the
			// elevation, so y=1 gives π/2.
			if (v.z >= 0.00001)
			{
				s.x = (float)Math.Atan(v.x/v.z);
			}
			else if (v.z <= -0.00001)
			{
				s.x = (float)Math.Atan(v.x/(-v.z));
				if (s.x >= 0)
					s.x = (float)Math.PI - s.x;
				else
					s.x = (float)Math.PI + s.x;
			}
			else
			{
				s.x = 10000000000; // I think this should be inf or undefined, but that generates errors
			}
			s.y = (float)Math.PI/2 - (float)Math.Acos(v.y);
			//NOW the vertical orientation (north/south)
			return s;
		}
		
		public Vector3 FromSphericalCoordinates(Vector2 s)
		{
			// Elevation is turned back into an angle from +y, so s=(0,0) gives (0,0,1).
			s.y = (float)Math.PI/2 - s.y;

			return new Vector3(
					(float)Math.Sin(s.x) * (float) Math.Sin(s.y), 
					(float)Math.Cos(s.y),
					(float)Math.Cos(s.x) * (float) Math.Sin(s.y)
					);
		}
	}
}
