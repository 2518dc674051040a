using System;
using System.Collections.Generic;
using Mogre;

namespace Ceville.WELTEREN {
	/// <summary>
	/// Controls the neck bone and its associated bones of an animated character so
	/// that it looks at targets which have interest on the character.
	/// </summary>
	public class NeckBoneController : IDisposable {
	    /// <summary>
	    /// Angular restrictions for neck bone in degrees.
	    /// </summary>
        public Vector2 MHeadEllipseDegree = new Vector2(74, 70);
	    /// <summary>
	    /// Angular restrictions for eyes bones in degrees.
	    /// Eyes can also move in other directions when necessary.
	    /// </summary>
        public Vector2 MEyesEllipseDegree = new Vector2(15, 15);
	    /// <summary>
	    /// Relative curiosity threshold of current interest. If a interest reaches this threshold
        /// it can be the new target of the neck bone as well.
	    /// </summary>
	    public float TriggerThreshold = 0.95f;

	    /// <summary>
	    /// Starts false so that SetActive(true) in the constructor is not ignored as "no change".
	    /// </summary>
	    private bool MActive = false;
		/// <summary>
		/// Indicates that the WELTEREN is deactivating itself. (Entity looks at idle point)
		/// </summary>
		protected bool MFinishing = false;

		protected BoneCalculator MHeadCalculator;
		protected BoneCalculator MLeftEyeCalculator;
		protected BoneCalculator MRightEyeCalculator;
		
		protected TargetOfInterest MTarget;
		/// <summary>
		/// List of available TargetOfInterest objects.
		/// </summary>
		public IEnumerable<TargetOfInterest> MTargets;

		protected readonly SceneManager MSceneManager;
		protected readonly string MEntityName;

		protected MathUtil math = new MathUtil();

		/// <summary>
		/// Creates a new WELTEREN for the character whose entityName is given.
		/// </summary>
		public NeckBoneController(SceneManager sceneManager, string entityName,
            Vector2? headDegrees, Vector2? eyeDegrees, float? threshold)
		{
			MSceneManager = sceneManager;
		    if (headDegrees != null) MHeadEllipseDegree = (Vector2)headDegrees;
		    if (eyeDegrees != null) MEyesEllipseDegree = (Vector2)eyeDegrees;
		    if (threshold != null) TriggerThreshold = (float)threshold;
			MEntityName = entityName;
			Entity entity = sceneManager.GetEntity(entityName);

			// Find neck and eye bones which are identified by simple names.
			Skeleton skeleton = entity.Skeleton;
			// Bone names are matched exactly. "bone_head" always takes the head slot and disposes
			// any calculator created earlier. "dummy_head" and "Bip01 Head" are used only while no
			// head calculator exists, so the first of those two in bone order wins.
			for(ushort i = 0; i < skeleton.NumBones ; ++i) {
				Bone bone = skeleton.GetBone(i);
				if(bone.Name == "bone_head") {
					if(MHeadCalculator != null)
						MHeadCalculator.Dispose();
					MHeadCalculator =
						new BoneCalculator(new HeadTransformation(entity, bone), new OrientationInterpolator(1f));
				}
				if(bone.Name == "bone_eyeL") {
					MLeftEyeCalculator =
						new BoneCalculator(new EyeTransformation(entity, bone), new OrientationInterpolator(1.5f));
				}
				if(bone.Name == "bone_eyeR") {
					MRightEyeCalculator =
						new BoneCalculator(new EyeTransformation(entity, bone), new OrientationInterpolator(1.5f));
				}

				// Some models are build circular - for them there is no original
				// ellipse around the head, but a reference bone to simulate one.
				if(bone.Name == "dummy_head" && MHeadCalculator == null) {
					if(MHeadCalculator != null)
						MHeadCalculator.Dispose();
					MHeadCalculator =
						new BoneCalculator(new HeadTransformation(entity, bone), new OrientationInterpolator(1f));
				}
				
				if(bone.Name == "Bip01 Head" && MHeadCalculator == null) {
					if(MHeadCalculator != null)
						MHeadCalculator.Dispose();
                    MHeadCalculator = new BoneCalculator(new EyeTransformation(entity, bone), new OrientationInterpolator(1f));
				}
			}

			// Every other member dereferences MHeadCalculator without a null check, so
			// construction must fail here.
			if(MHeadCalculator == null) {
				throw new Exception("Character " + entityName + " has no head bone!");
			}
			
			SetActive(true);
		}

		/// <summary>
		/// Removes all created objects.
		/// </summary>
		public void Dispose() {
			if(MHeadCalculator != null) {
				MHeadCalculator.Dispose();
				MHeadCalculator = null;
			}
			if(MLeftEyeCalculator != null) {
				MLeftEyeCalculator.Dispose();
				MLeftEyeCalculator = null;
			}
			if(MRightEyeCalculator != null) {
				MRightEyeCalculator.Dispose();
				MRightEyeCalculator = null;
			}
		}

		/// <summary>
		/// Sets the value of "active".
		/// A false value causes the WELTEREN to deactivate itself in a smooth way.
		/// </summary>
		public void SetActive(bool active) {
			// During finishing MActive is still true, so SetActive(true) returns here and the
			// finishing is not cancelled.
			if(active == MActive)  // no changes
				return;
			
			if(active) {
				SetImmediatelyActive(true);
			} else {
				// Deactivation is deferred. AddTime turns the bones back and calls
				// SetImmediatelyActive(false) once the head is within 2 degrees of its initial
				// orientation.
				MFinishing = true;
			}
		}

		protected void SetImmediatelyActive(bool active) {
			MActive = active;
			SetBoneControl(active);
		}

		private bool bonesControlled = false;
		
		protected void SetBoneControl(bool active) {
			if(bonesControlled == active)
				return;
			bonesControlled = active;
			
			if(MHeadCalculator != null)
				MHeadCalculator.MBoneTransformation.MBone.SetManuallyControlled(active);
			if(MLeftEyeCalculator != null)
				MLeftEyeCalculator.MBoneTransformation.MBone.SetManuallyControlled(active);
			if(MRightEyeCalculator != null)
				MRightEyeCalculator.MBoneTransformation.MBone.SetManuallyControlled(active);
		}
		
		/// <summary>
		/// Vector between eyes and head center.
		/// If eyes can't be found, head position is used.
		/// </summary>
		protected Vector3 GetEyesToHeadVector() {
			Vector3 headPos = MHeadCalculator.GetPosition();
			Vector3 eyesPos = Vector3.ZERO;
			int eyesCount = 0;
			if(MLeftEyeCalculator != null) {
				eyesPos += MLeftEyeCalculator.GetPosition();
				++eyesCount;
			}
			if(MRightEyeCalculator != null) {
				eyesPos += MRightEyeCalculator.GetPosition();
				++eyesCount;
			}
			if(eyesCount == 0) {  // no eyes were found
				return Vector3.ZERO;
			} else {
				return headPos - eyesPos / (float)eyesCount;
			}
		}

		/// <summary>
		/// Normalized point-to-point vector between center of the character's eyes and
		/// the target's head position.
		/// </summary>
		protected Vector3 GetTargetDir(TargetOfInterest target) {
			// Head position cancels out, leaving target minus eye centre. Eyes at (0,1.7,0) and
			// target at (0,1.7,5) give (0,0,1).
			Vector3 dir = target.GetGlobalPosition() + GetEyesToHeadVector() - MHeadCalculator.GetPosition();
			dir.Normalise();
			return dir;
		}

		/// <summary>
		/// Let the WELTEREN advance in time.
		/// </summary>
		public void AddTime(float dSeconds) {
		    // While inactive, interest timers do not advance either.
		    if (!MActive)
		        return;

			if(MTargets == null) {
				Console.WriteLine("Error: WELTEREN of " + MEntityName + " has no list of targets.");
				return;
			}

			// Any exception is logged and swallowed, so AddTime never throws past this point.
			try {

			// Update cached values.
			if(MHeadCalculator != null)
				MHeadCalculator.Update();
			if(MLeftEyeCalculator != null)
				MLeftEyeCalculator.Update();
			if(MRightEyeCalculator != null)
				MRightEyeCalculator.Update();

			// While finishing, interest timers stop and MTarget is kept.
			if(MFinishing) {  // WELTEREN ends it's work
				MHeadCalculator.ResetBoneOrientation(dSeconds);
				if(MLeftEyeCalculator != null)
					MLeftEyeCalculator.ResetBoneOrientation(dSeconds);
				if(MRightEyeCalculator != null)
					MRightEyeCalculator.ResetBoneOrientation(dSeconds);
				//if the initial orientation is reached, the WELTEREN is deactivated
				if(MHeadCalculator.MInterpolator.GetAngleDegreeToTarget((MHeadCalculator.MBoneTransformation.MBone as Node).InitialOrientation) < 2f) {
					MFinishing = false;
					SetImmediatelyActive(false);
				}
				return;
			}
			
			// Interest update.
			if(MTarget != null) {
				// The current target is advanced on its own so its timer runs even if MTargets no
				// longer contains it. The loop below skips it so no target is advanced twice.
				MTarget.MInterest.AddTime(dSeconds);
			}
			foreach(TargetOfInterest target in MTargets) {
				if(MTarget != target) {
					target.MInterest.AddTime(dSeconds);
				}
			}
			// Current target lost interest?
			if(MTarget != null && !MTarget.MInterest.Interesting) {
				LooseCurrentInterest();
			}
			
			// Choose new target.
			if(MTarget != null) {
				Vector3 dir = GetTargetDir(MTarget);
				// A held target is dropped only when it leaves the full head ellipse.
				if(!MHeadCalculator.IsVectorInRestriction(dir, MHeadEllipseDegree)) {
					LooseCurrentInterest();
				}
			}
			if(MTarget == null) {
				float max = float.NegativeInfinity;
				TargetOfInterest candidate = null;
				foreach(TargetOfInterest target in MTargets) {
					Vector3 dir = GetTargetDir(target);
					// New targets must lie inside the ellipse scaled by TriggerThreshold, for
					// example 74x70 * 0.95 = 70.3x66.5 degrees. A target near the border is
					// therefore not picked and dropped on alternate frames. Every target in range
					// qualifies because max starts at negative infinity. On equal curiosity the
					// first one enumerated wins.
					if(MHeadCalculator.IsVectorInRestriction(dir, MHeadEllipseDegree * TriggerThreshold) &&
                        target.MInterest.Curiosity > max) {
						candidate = target;
						max = target.MInterest.Curiosity;
					}
				}
				if(candidate != null) {
					MTarget = candidate;
					MTarget.MInterest.StartInterest();
					// Control may have been released by the idle branch below.
					if(!bonesControlled)
						SetBoneControl(true);
				}
			}
			
			// Orient neck- and eye bones
			if(MActive && MTarget != null && !MTarget.MInterest.InWarmup) {
				// Orient bones.
				Vector3 current = math.GetTransformationAxes(MHeadCalculator.MBoneTransformation.GetCurrentAnatomicalBoneToGlobalTransformation())[2];
				Vector3 dir = GetTargetDir(MTarget);
				// The head turns only when the target is more than half the smaller eye limit off
				// its axis, for example min(15,15) * 0.5 = 7.5 degrees = 0.131 rad. Inside that
				// angle only the eyes follow.
				if(math.GetAngle(current, dir) > System.Math.Min(MEyesEllipseDegree.x, MEyesEllipseDegree.y) * 0.5 * (float)System.Math.PI / 180) {
					Vector3 extendedDir = MHeadCalculator.GetExtendedVector(dir, -MEyesEllipseDegree);
					MHeadCalculator.SetBoneOrientation(extendedDir, dSeconds);
				}
				
				Vector3[] axes = math.GetTransformationAxes(MHeadCalculator.MBoneTransformation.GetCurrentAnatomicalBoneToGlobalTransformation());
				Vector3 extendedCurrent = MHeadCalculator.GetExtendedVector(axes[2], MEyesEllipseDegree);
				// If the target is nearer than the extended head direction in either spherical
				// component, the eyes aim straight at the target.
				if(System.Math.Abs(math.ToSphericalCoordinates(dir).x) < System.Math.Abs(math.ToSphericalCoordinates(extendedCurrent).x) ||
                   System.Math.Abs(math.ToSphericalCoordinates(dir).y) < System.Math.Abs(math.ToSphericalCoordinates(extendedCurrent).y))
				{
					extendedCurrent = dir;
				}
				if(MLeftEyeCalculator != null)
					MLeftEyeCalculator.SetBoneOrientation(extendedCurrent, dSeconds);
				if(MRightEyeCalculator != null)
					MRightEyeCalculator.SetBoneOrientation(extendedCurrent, dSeconds);
			} else if(bonesControlled) {
				// Let pose to idle.
				MHeadCalculator.ResetBoneOrientation(dSeconds);
				if(MLeftEyeCalculator != null)
					MLeftEyeCalculator.ResetBoneOrientation(dSeconds);
				if(MRightEyeCalculator != null)
					MRightEyeCalculator.ResetBoneOrientation(dSeconds);
				// Within 2 degrees of the initial orientation, manual control is released so
				// animation drives the bones again.
				if(MHeadCalculator.MInterpolator.GetAngleDegreeToTarget((MHeadCalculator.MBoneTransformation.MBone as Node).InitialOrientation) < 2f) {
					// Idle pose reached - can stop controlling.
					SetBoneControl(false);
				}
			}
			
			} catch(Exception e) {
				Console.WriteLine("Error during " + MEntityName + "'s WELTEREN.AddTime(): " + e.ToString());
			}
			
		}

		/// <summary>
		/// Ends the WELTEREN's interest in the last target.
		/// </summary>
		public void LooseCurrentInterest() {
			if(MTarget == null)
				return;
			
			MTarget.MInterest.LooseInterest();
			MTarget = null;
		}

		/// <summary>
		/// Checks if the given target can be viewed.
		/// </summary>
		public bool IsInView(TargetOfInterest target) {
			// Uses the full head ellipse, not the threshold-scaled one used for picking targets.
			Vector3 dir = GetTargetDir(target);
			return MHeadCalculator.IsVectorInRestriction(dir, MHeadEllipseDegree);
		}
	}
}
