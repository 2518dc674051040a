/*
 * Wraps one animation state of an entity, sorts the animation into an AnimationTypeSpecifier by
 * its name, and decides whether it loops. Weight, time position, loop and enabled flags are read
 * and written straight through to the wrapped state. Speed, target weight and blend times live on
 * the wrapper itself. Blending code moves Weight toward TargetWeight with AddWeight and
 * DeductWeight, advances playback with AddTime, and reads BlendingStatus and GetTimeToEnd to
 * decide what to do next. The suppression flag is computed once, at the end of construction, from
 * a script call keyed by entity and animation name.
 */
using System;
using Mogre;

namespace Ceville.Animation
{
    public class AnimationWrapper
    {
        /// <summary>
        /// Playback rate factor, multiplied into every AddTime step and divided out in
        /// GetTimeToEnd; negative values run the animation backwards.
        /// </summary>
        private float speed;

        /// <summary>
        /// Backing state for the Weight, TimePosition, Loop, Enabled, Length and AnimationName
        /// accessors.
        /// </summary>
        private AnimationState AssociatedAnimationState;
        public AnimationTypeSpecifier AnimationType;
        /// <summary>
        /// Weight the blender is heading for: AddWeight never rises above it and DeductWeight never
        /// falls below it.
        /// </summary>
        public float TargetWeight;
        public bool CurrentlyAnimated;
        public float BlendTimeSecIn;
        public float BlendTimeSecOut;
        public bool IsAutomaticallyRemoved;
        public bool Ignore;

        private bool isSuppressingWelteren;
        private string entityName;

        /// <summary>
        /// Starts disabled, at weight and time zero, with both blend times at the default fade. Any
        /// exception is logged rather than rethrown, so a failed build leaves a wrapper whose later
        /// fields keep their default values.
        /// </summary>
        public AnimationWrapper(string entityName, AnimationState pAnimationState, string pAnimationName, float speed)
        {
            try
            {
                AssociatedAnimationState = pAnimationState;
                AssociatedAnimationState.Enabled = false;
                TargetWeight = 0;
                this.entityName = entityName;
                this.speed = speed;

                Weight = 0;
                TimePosition = 0;
                CurrentlyAnimated = false;
                IsAutomaticallyRemoved = true;
                Ignore = false;


                BlendTimeSecIn = AnimationBlenderConstants.DefaultFadeTimeSec;
                BlendTimeSecOut = AnimationBlenderConstants.DefaultFadeTimeSec;

                // Loop defaults to off, and only the Idle and Move branches turn it on. The checks
                // run in order, so "walk_idle" hits the "_idle" test and becomes a looping Idle
                // before the Move test is reached, while "hero_walk_fast" falls through to Move.
                AssociatedAnimationState.Loop = false;
                if (pAnimationName.StartsWith("ph_"))
                {
                    AnimationType = AnimationTypeSpecifier.Phoneme;
                }
                else if (pAnimationName.StartsWith("mood_rest_"))
                {
                    AnimationType = AnimationTypeSpecifier.MoodRest;
                }
                else if (pAnimationName.StartsWith("mood_blink_"))
                {
                    AnimationType = AnimationTypeSpecifier.MoodEye;
                }
                else if (pAnimationName.StartsWith("mood_ph_"))
                {
                    AnimationType = AnimationTypeSpecifier.MoodMouth;
                }
                else if (pAnimationName.StartsWith("idle_"))
                {
                    AnimationType = AnimationTypeSpecifier.Idle;
                    AssociatedAnimationState.Loop = true;
                }
                else if (pAnimationName.Contains("_idle"))
                {
                    AnimationType = AnimationTypeSpecifier.Idle;
                    AssociatedAnimationState.Loop = true;
                }
                else if (pAnimationName.Equals("walk")
                    || pAnimationName.Equals("walk")
                    || pAnimationName.Equals("run")
                    || pAnimationName.Equals("fly")
                    || pAnimationName.Contains("_walk_")
                    )
                {
                    AnimationType = AnimationTypeSpecifier.Move;
                    AssociatedAnimationState.Loop = true;
                }
                else if (pAnimationName.StartsWith("blink"))
                {
                    AnimationType = AnimationTypeSpecifier.Blink;
                }
                else
                {
                    AnimationType = AnimationTypeSpecifier.Standard;
                }

                // Runs last because it reads EntityName and AnimationName, which need entityName
                // and the state to be set already.
                SetIsSuppressingWelteren();
            }
            catch (Exception e)
            {
                Console.WriteLine("Error when building AnimationWrapper for " + entityName + "/" + pAnimationName + ": " + e.ToString());
            }
        }

        public string AnimationName
        {
            get { return AssociatedAnimationState.AnimationName; }
        }

        public bool IsSuppressingWelteren
        {
            get { return isSuppressingWelteren; }
        }

        public string EntityName
        {
            get
            {
                return entityName;
            }
        }

        /// <summary>
        /// Checked in order: not animated gives Undefined, a zero target gives BlendedOut, a weight
        /// still below a nonzero target gives BlendedIn, and anything else gives Running. Example:
        /// weight 0.3 with target 1 reports BlendedIn, and weight 1 with target 1 reports Running.
        /// </summary>
        public BlendingStatusSpecifier BlendingStatus
        {
            get
            {
                if (!CurrentlyAnimated)
                {
                    return BlendingStatusSpecifier.Undefined;
                }
                if (TargetWeight == 0)
                {
                    return BlendingStatusSpecifier.BlendedOut;
                }
                if (Weight < TargetWeight)
                {
                    return BlendingStatusSpecifier.BlendedIn;
                }
                return BlendingStatusSpecifier.Running;
            }
        }

        public float Weight
        {
            get { return AssociatedAnimationState.Weight; }
            set { AssociatedAnimationState.Weight = value; }
        }

        public bool Loop
        {
            get { return AssociatedAnimationState.Loop; }
            set { AssociatedAnimationState.Loop = value; }
        }

        internal bool Enabled
        {
            get { return AssociatedAnimationState.Enabled; }
            set { AssociatedAnimationState.Enabled = value; }
        }

        public float Speed
        {
            get { return speed; }
            set { speed = value; }
        }

        /// <summary>
        /// Raises the weight by the offset but caps it at TargetWeight, and writes the state only
        /// when the value changes. Example: weight 0.8, target 1 and offset 0.5 give 1.3, which is
        /// capped to 1. A weight already above the target is pulled down to it.
        /// </summary>
        public void AddWeight(float pWeightOffset)
        {
            float tmp = AssociatedAnimationState.Weight + pWeightOffset;
            if (tmp > TargetWeight)
                tmp = TargetWeight;

            if (tmp != AssociatedAnimationState.Weight)
                AssociatedAnimationState.Weight = tmp;
        }

        /// <summary>
        /// Mirror of AddWeight with TargetWeight as the floor. Example: weight 0.5, target 0 and
        /// offset 0.2 give 0.3; a later offset of 0.4 stops at 0.
        /// </summary>
        public void DeductWeight(float pWeightOffset)
        {
            float tmp = AssociatedAnimationState.Weight - pWeightOffset;
            if (tmp < TargetWeight)
                tmp = TargetWeight;
            if (tmp != AssociatedAnimationState.Weight)
                AssociatedAnimationState.Weight = tmp;
        }

        public float TimePosition
        {
            get { return AssociatedAnimationState.TimePosition; }
            set { AssociatedAnimationState.TimePosition = value; }
        }

        public float Length
        {
            get { return AssociatedAnimationState.Length; }
        }

        /// <summary>
        /// Scales the elapsed time by speed before advancing, so speed 2 moves the time position
        /// twice as far per step and a negative speed moves it back.
        /// </summary>
        public void AddTime(float pTimeOffset)
        {
            AssociatedAnimationState.AddTime(speed * pTimeOffset);
        }

        /// <summary>
        /// Seconds left until a non-looping animation reaches its end in the playing direction: 0
        /// when disabled, infinity when looped. Example: length 5, position 2 and speed 2 give 1.5
        /// s; position 2 with speed -0.5 gives 4 s back to the start. With speed 0, float division
        /// yields infinity, or NaN when the position is exactly at the end.
        /// </summary>
        public float GetTimeToEnd()
        {
            if (!AssociatedAnimationState.Enabled)
            {
                return 0f;
            }
            if (AssociatedAnimationState.Loop)
            {
                return float.PositiveInfinity;
            }
            if (speed < 0)
            {
                return AssociatedAnimationState.TimePosition / -speed;
            }
            return (AssociatedAnimationState.Length - AssociatedAnimationState.TimePosition) / speed;
        }

        /// <summary>
        /// Semicolon-separated debug line: upper-cased name, weight, target, time, then type,
        /// status, loop, enabled and both blend times.
        /// </summary>
        public override string ToString()
        {
            return "" +
                AssociatedAnimationState.AnimationName.ToUpper() +
                "; " +
                AssociatedAnimationState.Weight.ToString("0.0000") +
                "; " +
                TargetWeight +
                "; " +
                AssociatedAnimationState.TimePosition.ToString("0.0000") +
                ";  type: " +
                AnimationType +
                ";  blending-status: " +
                BlendingStatus +
                ";  looped: " +
                AssociatedAnimationState.Loop +
                ";  enabled: " +
                AssociatedAnimationState.Enabled +
                "; blend time in: " +
                BlendTimeSecIn +
                "; blend time out: " +
                BlendTimeSecOut
                ;
        }

        /// <summary>
        /// Equality rests only on the animation name, so wrappers for same-named animations on
        /// different entities compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            AnimationWrapper other = (AnimationWrapper)obj;
            return AssociatedAnimationState.AnimationName.Equals(other.AssociatedAnimationState.AnimationName);
        }

        public override int GetHashCode()
        {
            return AssociatedAnimationState.GetHashCode();
        }

        /// <summary>
        /// Asks the scripting side through Python.Instance.TryCall with this entity and animation
        /// name. A bool true or a nonzero int counts as suppressing; any other result, including
        /// null after a logged exception, leaves the flag false.
        /// </summary>
        public void SetIsSuppressingWelteren()
        {
            Object result = null;
            try
            {
                result = Python.Instance.TryCall("IsSuppressingWelteren", null, true, EntityName, AnimationName);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error in IsSuppressingWelteren(...): " + e.ToString());
            }
            isSuppressingWelteren = result is bool && (bool)result || result is int && (int)result != 0;
        }
    }
}
