/*
 * Rotates a game object's world-position facet from its current orientation to a target
 * orientation over time, easing along a cubic angle curve. The public constructors and factory
 * methods only work out the target quaternion. It can come from a quaternion, a yaw in degrees, a
 * 3D or 2D direction, a point, the camera or another object. Each of them chains through the
 * private constructor, which resolves the animation, acceleration, facet and blender. Start
 * orientation, angle and duration are fixed lazily by initialize. Advance then walks the stage
 * field: it starts the animation once, slerps on each call and calls Break when the angle is
 * covered; stage 255 means ended or disabled.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

using IronPython.Runtime;
using PyDictionary = IronPython.Runtime.PythonDictionary;

using Mogre;

using Ceville.Animation;
using Ceville.GameObjects;

namespace Ceville.Actions
{
	/// <summary>
	/// Turns the id with given quaternion over the given time (0 = instantly)
	/// </summary>
	public class Turn : IAction
	{
		public const float EPSILON = 0.001f;
		/// <summary>
		/// Used only when neither the caller nor the per-character Python table supplies an
		/// acceleration.
		/// </summary>
		public const float DEFAULT_TURN_ACCELERATION = 25.132742f;
		public Quaternion EndQuaternion { get { return endQuaternion; }}
		
        static public readonly Mogre.Radian TOLERANCE = new Mogre.Radian(EPSILON);

		/// <summary>
		/// Replaces the target; after initialize has run, totalAngle and totalTime keep the values
		/// computed for the old target while Advance slerps towards the new one.
		/// </summary>
		public void SetEndQuaternionDONOTUSE(Quaternion quaternion)
		{
			endQuaternion = quaternion;
		}

		public Turn(string id, Quaternion orientation, [Optional] string animation, [Optional] float? acceleration)
			: this(id, animation, acceleration)
		{
			constructorParameters = new object[] { id,orientation,animation,acceleration };
			endQuaternion = orientation;
			endQuaternion.Normalise();
		}
		
		/// <summary>
		/// The angle is taken in degrees and turned into a yaw about world Y; for example 90 gives
		/// a quarter turn.
		/// </summary>
		public Turn(string id, float angle, [Optional] string animation, [Optional] float? acceleration)
			: this(id, new Quaternion(new Radian(new Degree(angle)), Vector3.UNIT_Y), animation, acceleration)
		{
			constructorParameters = new object[] { id,angle,animation,acceleration };
		}
		
		public Turn(string id, Vector3 direction, [Optional] string animation, [Optional] float? acceleration)
			: this(id,animation,acceleration)
		{
			constructorParameters = new object[] { id,direction,animation,acceleration };
			// The target is the rotation carrying the object's local +Z onto direction, with Y as
			// the fallback axis when the two point in opposite directions.
			endQuaternion = Vector3.UNIT_Z.GetRotationTo(direction, Vector3.UNIT_Y);
			endQuaternion.Normalise();
		}

		public Turn(string id, Vector2 direction, [Optional] Quaternion? front, [Optional] string animation, [Optional] float? acceleration)
			: this(id,animation,acceleration)
		{
			constructorParameters = new object[] { id,direction,animation,acceleration };
			// The private constructor returns early but this body still runs, so the target is
			// only computed when the object has a world-position facet.
			if (worldPosition == null){
				stage = 255; return;
			}
			endQuaternion = GetNormalizedLookatQuaternion(direction);
			
			// front is composed on the right, so it acts in the object's local frame before the
			// yaw.
			if (front.HasValue)
				endQuaternion *= front.Value;
		}

		public static Turn ToWorldPosition(string id, Vector3 position, [Optional] string animation, [Optional] float? acceleration)
		{
			Turn t = new Turn(id,animation,acceleration);
			t.constructorParameters = new object[] { id,position,animation,acceleration };
			if (t.worldPosition == null){
				t.stage = 255; return t;
			}

			t.SetQuaternionByPosition(position);
			return t;
		}
		
		public static Turn ToCamera(string id, [Optional] string animation, [Optional] float? acceleration)
		{
			Vector3 camPos;
			Quaternion camOri;
			Single aspectRatio;

			// There are three outcomes. Without a facet the turn is already ended. With a camera
			// it is a horizontal turn towards it. Without a camera it targets the current
			// orientation, which initialize then ends because the angle is zero.
			if (GameObject.Get(id).GetFacet<IWorldpositionFacet>() == null)
				return new Turn(id, animation, acceleration)
				{
					constructorParameters = new object[] {"ToCamera", id, animation, acceleration}
				};

			if (Ogre.Instance.RenderWindowManager.GetCurrentCamera(out camPos, out camOri, out aspectRatio))
			{
				Vector3 direction = camPos - GameObject.Get(id).GetFacet<IWorldpositionFacet>().Position;
				direction.y = 0; // only need the horizontal direction
				return new Turn(id, direction, animation, acceleration)
				{
					constructorParameters = new object[] {"ToCamera", id, direction}
				};
			}
			else
				return new Turn(id, GameObject.Get(id).GetFacet<IWorldpositionFacet>().Orientation, animation, acceleration)
				{
					constructorParameters = new object[] {"ToCamera", id, GameObject.Get(id).GetFacet<IWorldpositionFacet>().Orientation, animation, acceleration, "<noviewport!>"}
				};
		}
		
		public Turn(string id, string lookat, [Optional] Quaternion? front, [Optional] string animation, [Optional] float? acceleration)
			: this(id,animation,acceleration)
		{
			constructorParameters = new object[] { id,lookat,front,animation,acceleration };
			
			if (worldPosition == null){
				stage = 255; return;
			}
			
			// lookat is either the literal "camera" or the id of another object; a missing camera
			// or a target without a facet disables the turn.
			if (lookat == "camera") // turn to current camera position
			{
				Vector3 camPos;
				Quaternion camOri;
				Single aspectRatio;
				if (Ogre.Instance.RenderWindowManager.GetCurrentCamera(out camPos, out camOri, out aspectRatio))
				{
					Vector3 direction = camPos - GameObject.Get(id).GetFacet<IWorldpositionFacet>().Position;
					direction.y = 0; // only need the horizontal direction
					endQuaternion = Vector3.UNIT_Z.GetRotationTo(direction, Vector3.UNIT_Y);
					endQuaternion.Normalise();
					
					if (front.HasValue)
						endQuaternion *= front.Value;
				}
				else
					stage = 255;
			}
			else // turn to other object
			{
				IWorldpositionFacet wp = GameObject.Get(lookat).GetFacet<IWorldpositionFacet>();
				if (wp == null)
					stage = 255;
				else {
					// The target's LookAtPoint is aimed at, not its Position, and only its x and z
					// count.
					Vector3 lookatPosition = wp.LookAtPoint;
					
					SetQuaternionByPosition(lookatPosition);
					
					if (front.HasValue)
						endQuaternion *= front.Value;
				}
			}
		}
		
		//this constructor does most of the initialization common to all the other constructors
		private Turn(string id, string animation, float? acceleration)
		{
			constructorParameters = new object[] { id,animation,acceleration };
			
			this.id = id;
			// A null animation falls back to "walk"; only String.Empty suppresses blending in
			// Advance and Break.
			this.animation = animation ?? "walk";
			// Acceleration comes from the argument, else the per-character table, else the
			// default, and is floored at 0.1. For example an explicit 0 becomes 0.1, which keeps
			// totalTime in initialize from becoming 0/0.
			this.acceleration = System.Math.Max((acceleration ?? GetCharacterTurnAcceleration(id, this.animation)) ?? DEFAULT_TURN_ACCELERATION, 0.1f);
			
			var go = GameObject.Get(id);
			this.worldPosition = go.GetFacet<IWorldpositionFacet>();

			var af = go.GetFacet<AnimationFacet>();
			if (af != null)
				this.blender = af.AnimationBlender;
			
			if (this.worldPosition == null){
				stage = 255; return;
			}
		}
		
		private float? GetCharacterTurnAcceleration(string id, string animation)
		{
			// Looks up turnAccelerations[id][animation] on the Python side; a missing id or
			// animation yields null, so the caller's fallback applies.
			PyDictionary d1 = (PyDictionary)Python.Instance.Get<PyDictionary>("turnAccelerations", "Actions");
			PyDictionary d2 = (PyDictionary)d1.get(id, null);
			if (d2 == null)
				return null;
			object d3 = d2.get(animation, null);
			if (d3 == null)
				return null;
			return Python.AsFloat(d3);
		}
		
		void SetQuaternionByPosition(Vector3 lookatPosition)
		{
			// A y below -10000 marks a position that is not aimed at, and the turn is disabled
			// instead.
			if (lookatPosition.y < -10000)
				stage = 255; // disabled action
			else
				endQuaternion = CalculateOrientationByPosition(lookatPosition);
		}
		
		public Quaternion CalculateOrientationByPosition(Vector3 lookatPosition)
		{
			if (lookatPosition.y < -10000)
				return Quaternion.ZERO; // to be safe
			// Only the horizontal offset is used: world x maps to the vector's x and world z to
			// its y, so height differences never tilt the object.
			return GetNormalizedLookatQuaternion(new Vector2(
				lookatPosition.x - worldPosition.Position.x,
				lookatPosition.z - worldPosition.Position.z)
			);
		}

		public static Quaternion GetNormalizedLookatQuaternion(Vector2 direction)
		{
			if (direction == Vector2.ZERO)                                  // to prevent ACOS(0)
				direction = Vector2.UNIT_X;

			// The angle is measured from the vector's y, which stands for world +Z. acos only
			// yields 0..π, so the sign comes from x: (1,0) gives +π/2 and (-1,0) gives -π/2. A
			// zero vector, replaced by UNIT_X, gives +π/2.
			direction.Normalise();
			float cosAlpha = Vector2.UNIT_Y.DotProduct(direction);    // dot product == cos of angle between them
			Radian alpha = Mogre.Math.ACos(cosAlpha);

			if (direction.x < 0)
				alpha = -alpha.ValueRadians;
			
			Quaternion quaternion = new Quaternion(alpha, Vector3.UNIT_Y);
			quaternion.Normalise();
			return quaternion;
		}

		public float SecondsToEnd
		{
			get
			{
				// Reading this fixes the start orientation and duration early, exactly as the
				// first Advance would.
				if (stage == 0)
					initialize();
				
				return totalTime - usedTime;
			}
		}
		
		void initialize()
		{
			// Runs once; the stage check makes the later calls from SecondsToEnd or Advance do
			// nothing.
			if (stage > 0)
				return; 
			
			usedTime = 0;
			stage++;
				
			endQuaternion.Normalise();
			// The start orientation is read here, not in a constructor, so the turn begins from
			// wherever the object faces when it first runs.
			CalculateAngle(endQuaternion, out startQuaternion, out totalAngleCos, out totalAngle);

			// TurnAction with no rotation necessary or disabled -> stop it completly
			if (System.Math.Abs(totalAngle) < EPSILON) {
				stage = 255;
		    }

			// With angle(t) = jerk·t³/6 + acceleration·t²/2, these choices give totalTime =
			// sqrt(6·totalAngle / (acceleration·(3 − 1.45))), and angle(totalTime) equals
			// totalAngle exactly. For example acceleration 6 and totalAngle 1.55 give jerk −8.7
			// and totalTime 1, and angle(1) = −1.45 + 3 = 1.55.
			const float MULTIPLICATOR = 1.45f;
			
			//calculate jerk so that the total time depends only on acceleration
			jerk = -MULTIPLICATOR * acceleration * Mogre.Math.Sqrt((acceleration * (3 - MULTIPLICATOR)) / (6 * totalAngle)); 
			totalTime = ( -1 * MULTIPLICATOR * acceleration) / jerk;
		}

		public ActionResult Advance(ref float time)
		{
			// A zero time step is answered with -1 and makes no progress.
			if (time == 0){
				time = -1;
				return null;
			}
			
			if (stage == 0)
				initialize();
			
			// Stage 1 is passed through only once, so the animation is added only on the first
			// real step.
			if (stage == 1) {
				stage++;
			
				if (blender != null && animation != String.Empty) {
					blender.AddAnimation(animation);
				}
			}
			
			if (stage == 2) {
				// The step is clamped to what remains of the turn; the rest stays in time for the
				// caller.
				float usetime = System.Math.Min(time, totalTime - usedTime);
				usedTime += usetime;
				time -= usetime;

				float acc = (jerk * usedTime * usedTime * usedTime) / 6 + acceleration * usedTime * usedTime / 2;
				// The covered angle becomes a slerp fraction, capped at 1 so float error cannot
				// overshoot; the final true makes slerp take the shortest path.
				float frac = System.Math.Min(1,acc / totalAngle);
				
				worldPosition.Orientation = Quaternion.Slerp(frac, startQuaternion, endQuaternion, true);
				
				// time == 0 -> time == -1 -> end on next advance
				// if it became 0 (because the start orientation is equal to the end orientation), the action is done
				if (time == 0)
					time = -1;
				// Time left over means the turn finished inside this step, so stage 3 ends it in
				// the same call.
				if (time > 0){
					stage++;
				}
			}
			
			if (stage == 3)
				Break(true);
			
			return null;
		}
		
		public void Break(bool breakAnimation)
		{
			// The Move animation is removed only when stage has passed 1, that is after Advance
			// added the animation.
			if (blender != null && animation != String.Empty && stage > 1) {
				blender.RemoveAnimationByType(AnimationTypeSpecifier.Move,false);
			}
			stage = 255;
		}
		
		public bool Ended { get { return stage == 255; } }
		
		void CalculateAngle(Quaternion targetQuaternion, out Quaternion sourceQuaternion, out float cos, out float angle)
		{
			sourceQuaternion = worldPosition.Orientation;
			sourceQuaternion.Normalise();
			cos = sourceQuaternion.Dot(targetQuaternion); // multiplicative and additive identities (cos with 2 rotated vectors) -> angle between the vectors...
			
			// The timing angle is the angle between the local X axis as rotated by start and by
			// target. It is clamped to [-1, 1] because rounding can push the dot product just
			// outside acos's domain.
			float cosangle = (sourceQuaternion * Vector3.UNIT_X).DotProduct(targetQuaternion * Vector3.UNIT_X);
			if (cosangle > 1)
				cosangle =  1;
			if (cosangle <-1)
				cosangle = -1;
			angle  = (float) System.Math.Acos(cosangle);
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("Turn(");
			// Prints the arguments as recorded by whichever constructor or factory assigned them
			// last, followed by the stage.
			for (int i=0; i<constructorParameters.Length; i++){
				if (i>0)
					sb.Append(", ");
				sb.Append(constructorParameters[i]);
			}
			sb.Append(")\r\n");
			sb.Append("stage = ").Append(stage).Append("\r\n");
			sb.Append("\r\n");
			return sb.ToString();
		}
		
		string id;
		
		Quaternion endQuaternion;
		IWorldpositionFacet worldPosition;
		
		AnimationBlender blender;
		string animation;
		
		float acceleration;
		//calculated in initialize
		Quaternion startQuaternion;
		
		/// <summary>
		/// Radians to cover; a value below EPSILON makes initialize end the turn.
		/// </summary>
		float totalAngle;
		float totalAngleCos;
		/// <summary>
		/// Seconds for the whole turn; SecondsToEnd subtracts usedTime, the seconds already
		/// consumed by Advance.
		/// </summary>
		float totalTime;
		float usedTime;
		float jerk;
		
		//used for execution structure
		byte stage; // 0 initialisations fehlen noch, 1 initialisierungen fertig, 2 turning, 3 ???????, 255 ended
		
		//debugging info
		object[] constructorParameters;
	}

}
