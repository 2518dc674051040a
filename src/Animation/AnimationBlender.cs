using System;
using System.Collections.Generic;
using System.Text;
using Mogre;

namespace Ceville.Animation
{
    /// <summary>
    /// Class for blending all sorts of Animations in one GameObject,
    /// mostly designed for meshes with a skeleton
    /// </summary>
    [Serializable]
    public class AnimationBlender : IDisposable, System.Runtime.Serialization.ISerializable
    {
        #region Datatype(s)
        /// <summary>
        /// The attributes needed for synced talking with Darkvoices.
        /// </summary>
        private struct PhonemeData
        {
            /// <summary>
            /// Times are kept in seconds; toString prints them back in milliseconds, so StartSec
            /// 0.129 shows as "129".
            /// </summary>
            public float StartSec;
            public float EndSec;
            public string PhonemeName;
            public string toString()
            {
                return PhonemeName + ":" + (1000.0*StartSec) + "-" + (1000.0*EndSec);
            }
        }
        #endregion

        #region Private member
        /// <summary>
        /// The Entity to animate
        /// </summary>
        private Entity mAssociatedEntity;
        /// <summary>
        /// Needed to create animations, if non exsists for specified associated entity
        /// </summary>
        private SceneManager mSceneManager;
        /// <summary>
        /// Global fading time for all animation
        /// </summary>
        private float mFadeTimeSec;
        /// <summary>
        /// Counter for generating unique animation ids if needed
        /// </summary>
        private int mAnimations2RemoveID;
        /// <summary>
        /// Property storage for the time in seconds to HAVE TO wait before the
        /// start of the next blinking animation
        /// </summary>
        private float mMinSecondsBetweenBlinks;
        private float mMaxSecondsBetweenBlinks;
        /// <summary>
        /// Time-counter for blinking, holds the time in seconds until it is time for the next blinking animation
        /// </summary>
        private float mTimeToNextBlinkAnimation;
        /// <summary>
        /// The associated entity has got a blinking animation
        /// </summary>
        private bool mHasBlinkAnimation;
        /// <summary>
        /// Is blinking enabled
        /// </summary>
        private bool mBlinkEnabled;
        /// <summary>
        /// The associated entity has got idle animations
        /// </summary>
        private bool mHasIdleAnimations;
        /// <summary>
        /// The context we are currenty in, for determining the idle animation to run
        /// </summary>
        private string mCurrentIdleContext;

        private float mIdleSpeed = 1f;
        /// <summary>
        /// Timeposition we are currently in the idle animation of the intended context
        /// </summary>
        private float? mLastIdleTimeposition;
        /// <summary>
        /// Property storage for the time in seconds to HAVE TO wait before the
        /// start of the next automatic gesture
        /// </summary>
        private float mMinSecondsBetweenGestures;
        private float mMaxSecondsBetweenGestures;
        /// <summary>
        /// Are automatic gestures enabled
        /// </summary>
        private bool mAutGesturesEnabled;
        /// <summary>
        /// TimeCounter for automatic gestures
        /// </summary>
        private float mTimeToNextGestureAnimation;
        /// <summary>
        /// The last index we used, so that we surely can change it
        /// </summary>
        private int mLastAutomaticGestureIndex;
        /// <summary>
        /// The automatic gestures to use. Is either a copy of mDefaultAutomaticGestures or the gestures from the queue (pGesture param).
        /// </summary>
        private IList<string> mAutomaticGestures;
        /// <summary>
        /// The automatic gestures to use, if the queue doesn't contain a gestures-morphing.
        /// </summary>
        private IList<string> mDefaultAutomaticGestures;
        /// <summary>
        /// The Animation additinionally added by using a expression.
        /// </summary>
        private AnimationWrapper mMoodRest, mMoodPhoneme, mMoodBlink;
        /// <summary>
        /// The current expression, if != neutral.
        /// </summary>
        string mMoodName;
        /// <summary>
        /// How is the mood to be blended in.
        /// </summary>
        float mMoodMaxWeight;
        /// <summary>
        /// Do we have any phoneme animations for talking.
        /// </summary>
        bool mHasAnyPhonems;
        /// <summary>
        /// How far has the talk gozne into time.
        /// </summary>
        float mTalkTimeSec;
        /// <summary>
        /// The Darkvoices-data for syncronisation.
        /// </summary>
        LinkedList<PhonemeData> mTalkList;
        /// <summary>
        /// The node we are currently at.
        /// </summary>
        LinkedListNode<PhonemeData> mLastTalkNode;
        #endregion

        #region Private helper methods
        /// <summary>
        /// Helper method to create a random number in the given range
        /// </summary>
        /// <param name="pMinValue"></param>
        /// <param name="pMaxValue"></param>
        /// <returns></returns>
        static Random RANDOM_GENERATOR = new Random();
        /// <summary>
        /// Returns a uniform value in [min, max). For example, min 2, max 6 and NextDouble 0.25
        /// give 3. If min equals max, that value is returned. An inverted range is logged and
        /// yields 0, so a countdown seeded from it fires on the next frame.
        /// </summary>
        private float _getRandomBetween(float pMinValue, float pMaxValue)
        {
            if (pMaxValue < pMinValue)
            {
                System.Console.WriteLine("ERROR AnimationBlender::_getRandomBetween pMaxValue<pMinValue");
                return 0f;
            }
            else if (pMaxValue == pMinValue)
            {
                return pMaxValue;
            }
            else
            {
                // Draws from the one static Random shared by all blenders, so callers on different
                // threads share its state.
                return (float)RANDOM_GENERATOR.NextDouble() * (pMaxValue - pMinValue) + pMinValue;
            }
        }
        /// <summary>
        /// Helper method to initialise all animations found in the skeleton
        /// </summary>
        /// <param name="pSceneManager"></param>
        /// <param name="pEntity"></param>
        private void _initialise(SceneManager pSceneManager, Entity pEntity)
        {
            //Set bonestates to "Accumulative"
            if (this.mAssociatedEntity.HasSkeleton)
            {
                // Cumulative mode adds the weighted poses instead of averaging them. Mood, blink
                // and phoneme layers depend on this to sit on top of an idle or gesture without
                // diluting it.
                this.mAssociatedEntity.Skeleton.BlendMode = SkeletonAnimationBlendMode.ANIMBLEND_CUMULATIVE;
            }
            //set how inter-key interpolation is to be computed
            Mogre.Animation.DefaultInterpolationMode = Mogre.Animation.InterpolationMode.IM_LINEAR;
            Mogre.Animation.DefaultRotationInterpolationMode = Mogre.Animation.RotationInterpolationMode.RIM_SPHERICAL;
            // With no animation states, the wrapper table stays empty and every "has" flag stays
            // false. Blinking, idles and talking then never start.
            if (this.mAssociatedEntity.AllAnimationStates == null)
            {
                System.Console.WriteLine("ERROR: " + pEntity.Name + " has no animation states - if it is a skeletal animation, is the link between the mesh file and the skeleton file correct?");
                return;
            }
            AnimationStateIterator asi = this.mAssociatedEntity.AllAnimationStates.GetAnimationStateIterator();
            while (asi.MoveNext())
            {
                AnimationState animationState = asi.Current;
                // The per-entity speed table falls back to 1 when it has no entry for this
                // animation.
                AnimationWrapper aw = new AnimationWrapper(this.mAssociatedEntity.Name, animationState, animationState.AnimationName, Data.AnimationSpeeds.Float[pEntity.Name, animationState.AnimationName, 1f]);
                this.mAnimationName2Wrapper.Add(animationState.AnimationName, aw);
                // Blend times are fractions of the global fade time. Idle animations get no
                // assignment and keep the blend times the wrapper starts with.
                if (aw.AnimationType == AnimationTypeSpecifier.MoodRest)
                {
                    aw.BlendTimeSecIn = aw.BlendTimeSecOut = AnimationBlenderConstants.DefaultMoodFadeTimeFactor * this.mFadeTimeSec;
                }
                else if (aw.AnimationType == AnimationTypeSpecifier.MoodMouth || aw.AnimationType == AnimationTypeSpecifier.Phoneme)
                {
                    aw.BlendTimeSecIn = aw.BlendTimeSecOut = AnimationBlenderConstants.DefaultPhonemeFadeTimeFactor * this.mFadeTimeSec;
                }
                else if (aw.AnimationType == AnimationTypeSpecifier.MoodEye)
                {
                    aw.BlendTimeSecIn = aw.BlendTimeSecOut = AnimationBlenderConstants.DefaultBlinkFadeTimeFactor * this.mFadeTimeSec;
                }
                else if (aw.AnimationType == AnimationTypeSpecifier.Blink)
                {
                    this.mHasBlinkAnimation = true;
                    aw.BlendTimeSecIn = aw.BlendTimeSecOut = AnimationBlenderConstants.DefaultBlinkFadeTimeFactor * this.mFadeTimeSec;
                }
                else if (aw.AnimationType == AnimationTypeSpecifier.Idle)
                {
                    this.mHasIdleAnimations = true;
                }
                else
                {
                    aw.BlendTimeSecIn = aw.BlendTimeSecOut = this.mFadeTimeSec;
                }
                // Talk(string) returns at once unless at least one Phoneme-typed animation exists.
                this.mHasAnyPhonems |= aw.AnimationType == AnimationTypeSpecifier.Phoneme;
            }
            System.Console.WriteLine("HardwareSkinning: " + pEntity.IsHardwareAnimationEnabled);
            if (pEntity.HasSkeleton)
                System.Console.WriteLine("Number Bones: " + pEntity.Skeleton.NumBones + "\n");
        }
        public override string ToString()
        {
            if (this.mAssociatedEntity == null)
                return "disposed";
            string resBlendIn = "";
            ushort resBlendInCount = 0;
            string resRunning = "";
            ushort resRunningCount = 0;
            string resBlendOut = "";
            ushort resBlendOutCount = 0;
            // Only the three listed blending states are counted; a wrapper in any other state is
            // left out of the text.
            foreach (AnimationWrapper ws in this.mCurrentAnimations)
            {
                if (ws.BlendingStatus == BlendingStatusSpecifier.Running)
                {
                    resRunningCount++;
                    resRunning += ws.ToString() + "\r\n";
                }
                else if (ws.BlendingStatus == BlendingStatusSpecifier.BlendedIn)
                {
                    resBlendInCount++;
                    resBlendIn += ws.ToString() + "\r\n";
                }
                else if (ws.BlendingStatus == BlendingStatusSpecifier.BlendedOut)
                {
                    resBlendOutCount++;
                    resBlendOut += ws.ToString() + "\r\n";
                }
            }
            string res = "BlendingIn (" + resBlendInCount + ") " + resBlendIn + "\r\n";
            res += "Running (" + resRunningCount + ") " + resRunning + "\r\n";
            res += "BlendingOut (" + resBlendOutCount + ") " + resBlendOut;
            return res;
        }
        /// <summary>
        /// Lists the names of all enabled animations, separated by '#' (for debugging).
        /// </summary>
        public string GetActiveAnimations()
        {
            if (this.mAssociatedEntity == null)
            {
                return "<disposed>";
            }
            // Reads the name table, not mCurrentAnimations. Temporary clones, which only live in
            // mCurrentAnimations, never appear here.
            Dictionary<string, AnimationWrapper>.KeyCollection keyCol = this.mAnimationName2Wrapper.Keys;
            Dictionary<string, AnimationWrapper>.KeyCollection.Enumerator it = keyCol.GetEnumerator();
            string fResVal = "";
            while (it.MoveNext())
            {
                string animationName = it.Current;
                if (this.mAnimationName2Wrapper[animationName].Enabled == true)
                {
                    fResVal += this.mAnimationName2Wrapper[animationName].AnimationName + "#";
                }
            }
            return fResVal;
        }
        #endregion

        #region Private Types
        /// <summary>
        /// Flat copy of one wrapper's state for binary serialization. The field names are part of
        /// the stored data, so renaming one stops older saves from restoring that field.
        /// </summary>
        [Serializable]
        protected struct AnimationWrapperSerialization
        {
            public string animationName;
            public float targetWeight;
            public float speed;
            public AnimationTypeSpecifier animationType;
            public bool currentlyAnimated;
            public float blendTimeSecIn;
            public float blendTimeSecOut;
            public bool isAutomaticallyRemoved;
            public bool ignore;
            public bool loop;
            public float timePosition;
            public float weight;
            public bool enabled;
        }
        #endregion

        #region Private member
        /// <summary>
        /// What animations are currently have effect and should be blended
        /// </summary>
        private List<AnimationWrapper> mCurrentAnimations;
        /// <summary>
        /// Dictionary to quickly access the AnimationWrapper of an Animationstate by its name
        /// </summary>
        private Dictionary<string, AnimationWrapper> mAnimationName2Wrapper;
        #endregion

        #region Properties
        /// <summary>
        /// Direct access to underlying animation wrapper
        /// </summary>
        /// <param name="animationName"></param>
        /// <returns></returns>
        public AnimationWrapper this[string animationName]
        {
            // Throws KeyNotFoundException for an unknown name; the Try-based methods below log or
            // ignore instead.
            get
            {
                return this.mAnimationName2Wrapper[animationName];
            }
        }
        /// <summary>
        /// The associated entity for management purpose
        /// </summary>
        public Entity Entity
        {
            get
            {
                return this.mAssociatedEntity;
            }
        }
        /// <summary>
        /// The current active animations
        /// </summary>
        public List<string> CurrentAnimations
        {
            get
            {
                if (this.mAssociatedEntity == null)
                    return new List<string>(0);
                // Builds a new list on every call, so changing it has no effect on the blender.
                List<string> animations = new List<string>(this.mCurrentAnimations.Count);
                foreach (AnimationWrapper wrapper in this.mCurrentAnimations)
                {
                    animations.Add(wrapper.AnimationName);
                }
                return animations;
            }
        }
        /// <summary>
        /// IsBlinking / IsBlinkingEnabled
        /// </summary>
        public bool BlinkEnabled
        {
            get
            {
                return this.mBlinkEnabled;
            }
            set
            {
                this.mBlinkEnabled = value;
            }
        }
        /// <summary>
        /// Property storage for the time in seconds to HAVE TO wait before the
        /// start of the next automatic gesture
        /// </summary>
        public float MinSecondsBetweenGestures
        {
            get
            {
                return this.mMinSecondsBetweenGestures;
            }
            set
            {
                this.mMinSecondsBetweenGestures = value;
            }
        }
        /// <summary>
        /// Property storage for the time in seconds to HAVE TO wait before the
        /// start of the next automatic gesture
        /// </summary>
        public float MaxSecondsBetweenGestures
        {
            get
            {
                return this.mMaxSecondsBetweenGestures;
            }
            set
            {
                this.mMaxSecondsBetweenGestures = value;
            }
        }
        /// <summary>
        /// Provides the key collection from which every static and moving animation can be removed
        /// </summary>
        public Dictionary<string, AnimationWrapper>.KeyCollection AvailableAnimations
        {
            get
            {
                // A live view of the table's keys; it reflects later changes and cannot be
                // enumerated while the table is modified.
                return this.mAnimationName2Wrapper.Keys;
            }
        }
        /// <summary>
        /// For determining the idle animation to be run
        /// </summary>
        public string Context
        {
            set
            {
                if (this.mAssociatedEntity == null)
                {
                    return;
                }
                // Assigning the current context again does nothing, so the idle keeps its time
                // position. Assigning null while null still runs the reset below.
                if (this.mCurrentIdleContext == null || this.mCurrentIdleContext.Equals(value) == false)
                {
                    // A new context starts its idle at a fresh random position and forward at
                    // speed 1, whatever reverse or speed was set before.
                    this.mLastIdleTimeposition = null;
                    this.mIdleSpeed = 1f;
                    this.mCurrentIdleContext = value;
                    // The old idle only fades out; it stays in mCurrentAnimations until Advance
                    // drops it at weight zero.
                    this.RemoveAnimationByType(AnimationTypeSpecifier.Idle, false);
                    mHasIdleAnimations = false;
                    foreach (AnimationWrapper aw in this.mAnimationName2Wrapper.Values)
                    {
                        this.mHasIdleAnimations |= aw.AnimationType == AnimationTypeSpecifier.Idle;
                    }
                    // Idles count as available only when some Idle-typed animation exists and the
                    // context itself names an animation. For example, "idle_sit" with no animation
                    // of that name disables idles.
                    if (this.mCurrentIdleContext != null && this.mAnimationName2Wrapper.ContainsKey(this.mCurrentIdleContext) == false)
                    {
                        this.mHasIdleAnimations = false;
                    }
                    if (this.mHasIdleAnimations == false && this.mCurrentIdleContext != null)
                    {
                        System.Console.WriteLine(this.mAssociatedEntity.Name + " has no idle animation '" + value + "'");
                    }
                }
            }
            get
            {
                return this.mCurrentIdleContext;
            }
        }

        /// <summary>
        /// Determines if the current cycle of idle phase animation is running forward or backward
        /// </summary>
        public bool ReverseIdle
        {
            get { return mIdleSpeed < 0; }
            // Setting this discards any magnitude: after IdleSpeed = 0.5, ReverseIdle = true
            // leaves the speed at -1.
            set { mIdleSpeed = value ? -1 : 1; }
        }

        /// <summary>
        /// Set directional speed of the current cycle of idle phase animation
        /// </summary>
        public float IdleSpeed
        {
            get { return mIdleSpeed; }
            // Applied as the speed the next time the idle is started. It is also the divisor for
            // the random start position in _checkIdleAnimation.
            set { mIdleSpeed = value; }
        }

        public void ResetIdleTimePosition()
        {
            ResetIdleTimePosition(0);
        }
        public void ResetIdleTimePosition(int timePosition)
        {
            if (this.mAssociatedEntity == null)
                return;
            // Also stored as the remembered position, so an idle restarted later in this context
            // resumes here instead of at a random point.
            mLastIdleTimeposition = timePosition;
            if (mCurrentIdleContext != null)
                this[mCurrentIdleContext].TimePosition = timePosition;
        }
        /// <summary>
        /// The current expression.
        /// </summary>
        public string Mood
        {
            get
            {
                return this.mMoodName;
            }
            set
            {
                if (this.mAssociatedEntity == null)
                {
                    return;
                }
                string animationName = value;
                // A null mood is treated as "neutral", which is then looked up like any other mood
                // name.
                if (animationName == null) { animationName = "neutral"; }
                if (this.mMoodName == null || this.mMoodName.Equals(animationName) == false)
                {
                    // Remove en old mood:
                    this.mMoodName = animationName;
                    // The old mood parts only get a target of zero and fade out through Advance;
                    // dropping the references below does not cut them off.
                    if(this.mMoodRest != null)
                        this.mMoodRest.TargetWeight = 0f;
                    if(this.mMoodPhoneme != null)
                        this.mMoodPhoneme.TargetWeight = 0f;
                    if(this.mMoodBlink != null)
                        this.mMoodBlink.TargetWeight = 0f;
                    // Add new mood:
                    this.mMoodRest = null;
                    this.mMoodPhoneme = null;
                    this.mMoodBlink = null;
                    // Each mood is three optional animations named mood_rest_, mood_ph_ and
                    // mood_blink_ plus the mood name. A missing part is logged and stays null, and
                    // _checkMoods then skips that part.
                    try
                    {
                        this.mMoodRest = this.mAnimationName2Wrapper["mood_rest_" + this.mMoodName];
                    }
                    catch (KeyNotFoundException) { System.Console.WriteLine("ERROR AnimationBlender mood not found: mood_rest_" + this.mMoodName); }
                    try
                    {
                        this.mMoodPhoneme = this.mAnimationName2Wrapper["mood_ph_" + this.mMoodName];
                    }
                    catch (KeyNotFoundException) { System.Console.WriteLine("ERROR AnimationBlender mood not found: mood_ph_" + this.mMoodName); }
                    try
                    {
                        this.mMoodBlink = this.mAnimationName2Wrapper["mood_blink_" + this.mMoodName];
                    }
                    catch (KeyNotFoundException) { System.Console.WriteLine("ERROR AnimationBlender mood not found: mood_blink_" + this.mMoodName); }
                }
            }
        }
        /// <summary>
        /// How is the mood to be blended in.
        /// </summary>
        public float MoodWeight
        {
            get { return this.mMoodMaxWeight; }
            // Read by _checkMoods every frame and written into the target weight of each active
            // mood part. A change therefore takes effect on the next Advance.
            set { this.mMoodMaxWeight = value; }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Sets the blend time for the specified animation.
        /// </summary>
        /// <param name="animationName">Name of the animation without resource path.</param>
        /// <param name="blendTime">New blendTime. If less than zero, DefaultFadeTimeSec is taken</param>
        public void SetBlendTime(string animationName, float blendTime)
        {
            // Zero is kept as given. Advance divides the frame time by the blend time, and float
            // division by zero yields infinity rather than throwing.
            if (blendTime < 0f)
            {
                blendTime = AnimationBlenderConstants.DefaultFadeTimeSec;
            }
            this.mAnimationName2Wrapper[animationName].BlendTimeSecIn = blendTime;
            this.mAnimationName2Wrapper[animationName].BlendTimeSecOut = blendTime;
        }
        /// <summary>
        /// Needs to be called periodically to enable the blending, between the animations, using
        /// time as reference
        /// </summary>
        /// <param name="pTimeOffsetSec">The time slice since the last call</param>
        /// <returns>The time the animation would like to be told next</returns>
        public float Advance(float pTimeOffsetSec)
        {
            // Returns float.MinValue in every case except the disposed case, which echoes the time
            // slice. Any exception is logged and swallowed, so one bad frame does not stop the
            // caller.
            try
            {
                // Exactly float.Epsilon is treated as a request to do nothing this frame.
                if (pTimeOffsetSec == float.Epsilon)
                {
                    return float.MinValue;
                }
                if (this.mAssociatedEntity == null)
                {
                    return pTimeOffsetSec; // something is terribly wrong, hopefully it fixes itself...
                }
                // The automatic checks run before weights are stepped, so an animation they add
                // already gets this frame's time and weight step.
                this._checkBlinkAnimation(pTimeOffsetSec);
                this._checkIdleAnimation(pTimeOffsetSec);
                this._checkMoods();
                this._checkTalk(pTimeOffsetSec);
                AnimationWrapper ws;
                // The index only advances when nothing was removed, because RemoveAt shifts the
                // next wrapper into slot i.
                for (int i = 0; i < this.mCurrentAnimations.Count; )
                {
                    ws = this.mCurrentAnimations[i];
                    ws.AddTime(pTimeOffsetSec);
                    if (ws.Weight < ws.TargetWeight)
                    {
                        // Weight moves by frame time over blend time. For example, 0.02 s per
                        // frame with a blend time of 0.5 s steps 0.04, so 0 to 1 takes 25 frames.
                        ws.AddWeight(pTimeOffsetSec / ws.BlendTimeSecIn);
                    }
                    else if (ws.Weight > ws.TargetWeight)
                    {
                        ws.DeductWeight(pTimeOffsetSec / ws.BlendTimeSecOut);
                    }
                    // Remembered so that a later restart of the idle, after a gesture or move,
                    // continues where it left off.
                    if (ws.AnimationType == AnimationTypeSpecifier.Idle)
                    {
                        // remember the idle time position for its context
                        this.mLastIdleTimeposition = ws.TimePosition;
                    }
                    // Removal needs an exact zero for both weight and target, so only wrappers
                    // fully faded out to a target of 0 leave the list.
                    if (ws.TargetWeight == ws.Weight && ws.Weight == 0f)
                    {
                        // remove existing animation from list
                        ws.Enabled = false;
                        ws.CurrentlyAnimated = false;
                        this.mCurrentAnimations.RemoveAt(i);
                        // Temporary clones own their skeleton animation and state, so both are
                        // destroyed here once the clone has faded out.
                        if (ws.AnimationName.StartsWith(TEMPORARY_ANIMATION_PREFIX))
                        {
                            this.mAssociatedEntity.Skeleton.RemoveAnimation(ws.AnimationName);
                            this.mAssociatedEntity.AllAnimationStates.RemoveAnimationState(ws.AnimationName);
                        }
                    }
                    else
                    {
                        i++;
                    }
                }
                // observe loop:
                foreach (AnimationWrapper ws2 in this.mCurrentAnimations)
                {
                    // Moods and phonemes are exempt from auto-removal; _checkMoods and _checkTalk
                    // manage their weights.
                    if (ws2.Loop == false && ws2.AnimationType != AnimationTypeSpecifier.MoodRest && ws2.AnimationType != AnimationTypeSpecifier.MoodEye && ws2.AnimationType != AnimationTypeSpecifier.MoodMouth && ws2.AnimationType != AnimationTypeSpecifier.Phoneme)
                    {
                        // The fade-out starts early enough to end at the clip boundary. Blend time
                        // is in seconds and TimePosition in animation time, so it is scaled by
                        // speed. For example, length 3, blend-out 0.5 and speed 2 start fading at
                        // 2.0. At speed -2 the threshold is 1.0.
                        if ((ws2.Speed > 0f && ws2.TimePosition >= (ws2.Length - ws2.BlendTimeSecOut * ws2.Speed)) || (ws2.Speed < 0f && ws2.TimePosition <= (0 - ws2.BlendTimeSecOut * ws2.Speed)))
                        {
                            if (ws2.IsAutomaticallyRemoved == true)
                            {
                                ws2.TargetWeight = 0f;
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                System.Console.WriteLine("Error during " + this.mAssociatedEntity.Name + "'s AnimationBlender.Advance:\r\n" + exc.ToString());
            }
            return float.MinValue;
        }

        /// <summary>
        /// Ends an animation at once and moves the game object to where the root bone has carried
        /// the character, so that the pose does not jump back when the animation stops.
        /// </summary>
        public void ForceRemoveAndBeam(string pAnimationName)
        {
            if (this.mAssociatedEntity == null)
            {
                return;
            }
            AnimationWrapper ws;
            if (this.mAnimationName2Wrapper.TryGetValue(pAnimationName, out ws) == false)
            {
                System.Console.WriteLine("ERROR AnimationBlender.ForceRemoveAndBeam - animation not found: " + pAnimationName);
                return;
            }
            // Cleared first so that the forced removal below cannot be skipped because of the
            // flag.
            ws.Ignore = false;
            this.RemoveAnimation(pAnimationName, true);
            // The animation has already been removed at this point, even when the position
            // transfer is then abandoned.
            if (this.mAssociatedEntity.Skeleton == null)
            {
                System.Console.WriteLine("ERROR AnimationBlender.ForceRemoveAndBeam('" + pAnimationName + "') called on a non-skeleton-animated entity: " + this.mAssociatedEntity.Name);
                return;
            }
            // be nice to poolparty...
            Ceville.GameObjects.IWorldpositionFacet worldpositionFacet = Ceville.GameObjects.GameObject.Get(this.mAssociatedEntity.Name).GetFacet<Ceville.GameObjects.IWorldpositionFacet>();
            // The game object must share the entity's name and carry a world position facet.
            Quaternion forPoolParty;
            if (ws.TimePosition < ws.Length)
            {
                System.Console.WriteLine("Note: ForceRemoveAndBeam was called while not at the end of the animation!");
                // Mid-animation, the root bone's current pose is used. The new orientation is the
                // world orientation times the root's rotation relative to its initial orientation.
                // The position moves by the root's offset minus the initial position seen under
                // the new orientation.
                forPoolParty = worldpositionFacet.Orientation * this.mAssociatedEntity.Skeleton.RootBone.Orientation * this.mAssociatedEntity.Skeleton.RootBone.InitialOrientation.Inverse();
                worldpositionFacet.Position += worldpositionFacet.Orientation * this.mAssociatedEntity.Skeleton.RootBone.Position - forPoolParty * this.mAssociatedEntity.Skeleton.RootBone.InitialPosition;
                worldpositionFacet.Orientation = forPoolParty;
            }
            else
            {
                // At or past the end, the last keyframe of the root bone's track gives the final
                // displacement, independent of the bone's current interpolated pose.
                Mogre.Animation anim = this.mAssociatedEntity.Skeleton.GetAnimation(pAnimationName);
                NodeAnimationTrack nat = anim.GetNodeTrack(this.mAssociatedEntity.Skeleton.RootBone.Handle);
                TransformKeyFrame lastFrame = nat.GetNodeKeyFrame((ushort)(nat.NumKeyFrames - 1));
                forPoolParty = worldpositionFacet.Orientation * this.mAssociatedEntity.Skeleton.RootBone.InitialOrientation * lastFrame.Rotation * this.mAssociatedEntity.Skeleton.RootBone.InitialOrientation.Inverse();
                worldpositionFacet.Position += worldpositionFacet.Orientation * (this.mAssociatedEntity.Skeleton.RootBone.InitialPosition + lastFrame.Translate) - forPoolParty * this.mAssociatedEntity.Skeleton.RootBone.InitialPosition;
                worldpositionFacet.Orientation = forPoolParty;
            }
        }
        #endregion

        #region AddAnimation
        /// <summary>
        /// Private method for adding an animation to the current blending states.
        /// </summary>
        /// <param name="pAnimationName">The animation to be added</param>
        /// <param name="pSpeed">Desired speed of the animation</param>
        /// <param name="pTimePosition">Desired position to start the animation with</param>
        /// <param name="pMaxWeight">How hard is this animation supposed to be applied</param>
        /// <param name="pForce">Forces animation. No fading is taking place if true</param>
        /// <returns>Time to end of the animation in seconds</returns>
        private float _addAnimation(string pAnimationName, float? pSpeed, float? pTimePosition, float pMaxWeight, bool pForce)
        {
            // Starts or retargets one non-mood animation. Other animations of the same group are
            // faded or forced out first (see _updateCurrentAnimations). Returns the wrapper's time
            // to end, or 0 when the name is unknown.
            AnimationWrapper ws;
            if (this.mAnimationName2Wrapper.TryGetValue(pAnimationName, out ws) == false)
            {
                System.Console.WriteLine("ERROR AnimationBlender('" + mAssociatedEntity.Name + "')._addAnimation: animation not found: " + pAnimationName);
                return 0f;
            }
            // Determine speed:
            float speed = pSpeed ?? Data.AnimationSpeeds.Float[this.mAssociatedEntity.Name, pAnimationName, 1f];
            // Determine position:
            if (!pTimePosition.HasValue)
            {
                // With no position given, forward playback starts at 0 and backward playback at
                // the clip length.
                pTimePosition = speed > 0 ? 0f : ws.Length; // reset
            }
            // Check if this animation can be used almost directly:
            if (ws.AnimationType == AnimationTypeSpecifier.MoodRest || ws.AnimationType == AnimationTypeSpecifier.MoodEye || ws.AnimationType == AnimationTypeSpecifier.MoodMouth)
            {
                // Moods are refused because their weights are driven every frame by _checkMoods
                // from the Mood and MoodWeight properties.
                throw new Exception("Can't add a mood using this method. Use the Mood-property instead.");
            }
            // The speed is stored before any branch, so a speed set with ChangeSpeed is always
            // overwritten here.
            ws.Speed = speed;
            // An animation already running or fading in only gets its new target weight. Its time
            // position is kept.
            if (ws.BlendingStatus == BlendingStatusSpecifier.Running) // reset
            {
                ws.TargetWeight = pMaxWeight;
                if (pForce)
                {
                    ws.Weight = ws.TargetWeight;
                }
                return ws.GetTimeToEnd();
            }
            else if (ws.BlendingStatus == BlendingStatusSpecifier.BlendedIn) // reset
            {
                ws.TargetWeight = pMaxWeight;
                if (pForce)
                {
                    ws.Weight = ws.TargetWeight;
                }
                return ws.GetTimeToEnd();
            }
            else if (ws.BlendingStatus == BlendingStatusSpecifier.BlendedOut)
            {
                // Looping, mood and phoneme animations that are fading out are simply retargeted,
                // so they fade back in from their current weight and position.
                if (ws.Loop || ws.AnimationType == AnimationTypeSpecifier.MoodRest || ws.AnimationType == AnimationTypeSpecifier.MoodEye || ws.AnimationType == AnimationTypeSpecifier.MoodMouth || ws.AnimationType == AnimationTypeSpecifier.Phoneme)
                {
                    // With pForce, this group removal also takes ws itself out of the list, which
                    // is why it is added back below.
                    this._updateCurrentAnimations(ws, pForce);
                    ws.TargetWeight = pMaxWeight;
                    if (pForce)
                    {
                        ws.Weight = ws.TargetWeight;
                    }
                    if (pForce && this.mCurrentAnimations.Contains(ws) == false)
                    {
                        this.mCurrentAnimations.Add(ws);
                        ws.CurrentlyAnimated = true;
                        ws.Enabled = true;
                    }
                    return ws.GetTimeToEnd(); // return the estimated time it takes to complete the loop, so that it can be called again
                }
                else
                {
                    // wistle up a helper snake
                    Mogre.AnimationState new_as = this._cloneAnimation(ws.AnimationName);
                    // A non-looping animation that is fading out is copied to a temporary
                    // animation. The copy takes over the current weight, target and position and
                    // finishes the fade-out, while the original restarts from the requested
                    // position. Without a skeleton no copy is made, and the original simply
                    // restarts.
                    if (new_as != null)
                    {
                        AnimationWrapper new_ws = new AnimationWrapper(this.mAssociatedEntity.Name, new_as, new_as.AnimationName, ws.Speed);
                        new_ws.TimePosition = ws.TimePosition;
                        new_ws.TargetWeight = ws.TargetWeight;
                        new_ws.Weight = ws.Weight;
                        new_ws.CurrentlyAnimated = true;
                        new_ws.Enabled = true;
                        this.mCurrentAnimations.Add(new_ws);
                    }
                    this._updateCurrentAnimations(ws, pForce);
                    ws.TargetWeight = pMaxWeight;
                    // Without pForce, the restarted original fades in from zero alongside the
                    // fading copy.
                    ws.Weight = pForce ? ws.TargetWeight : 0f;
                    ws.TimePosition = pTimePosition.Value;
                    if (pForce && this.mCurrentAnimations.Contains(ws) == false)
                    {
                        this.mCurrentAnimations.Add(ws);
                        ws.CurrentlyAnimated = true;
                        ws.Enabled = true;
                    }
                    return ws.GetTimeToEnd(); // return the estimated time it takes to complete the loop, so that it can be called again
                }
            }
            else
            {
                // An animation not yet active is added once here, after its group has been
                // cleared.
                this._updateCurrentAnimations(ws, pForce);
                ws.TargetWeight = pMaxWeight;
                ws.Weight = pForce ? ws.TargetWeight : 0f;
                ws.TimePosition = pTimePosition.Value;
                ws.CurrentlyAnimated = true;
                ws.Enabled = true;
                this.mCurrentAnimations.Add(ws);
            }
            return ws.GetTimeToEnd(); // return the estimated time it takes to complete the loop, so that it can be called again
        }
        /// <summary>
        /// Property which sets the current queue animation which is supposed to be applied
        /// to the entity
        /// </summary>
        /// <param name="pAnimationName">The animation to be added</param>
        /// <param name="pForce">Forces animation. No fading is taking place if true</param>
        /// <returns>Time to end of the animation in seconds</returns>
        public float AddAnimation(string pAnimationName, float? pSpeed, float? pTimePosition, float pMaxWeight, bool pForce)
        {
            return this._addAnimation(pAnimationName, pSpeed, pTimePosition, pMaxWeight, pForce);
        }
        /// <summary>
        /// Property which sets the current queue animation which is supposed to be applied
        /// to the entity
        /// </summary>
        /// <param name="pAnimationName">The animation to be added</param>
        /// <param name="pForce">Forces animation. No fading is taking place if true</param>
        /// <returns>Time to end of the animation in seconds</returns>
        public float AddAnimation(string pAnimationName, float? pSpeed, float? pTimePosition, bool pForce)
        {
            // Uses full weight.
            return this._addAnimation(pAnimationName, pSpeed, pTimePosition, 1f, pForce);
        }
        /// <summary>
        /// Property which sets the current queue animation which is supposed to be applied
        /// to the entity
        /// </summary>
        /// <param name="pAnimationName">The animation to be added</param>
        /// <param name="pForce">Forces animation. No fading is taking place if true</param>
        /// <returns>Time to end of the animation in seconds</returns>
        public float AddAnimation(string pAnimationName, float? pSpeed, bool pForce)
        {
            // Uses full weight, and the start position follows from the direction of pSpeed.
            return this._addAnimation(pAnimationName, pSpeed, null, 1f, pForce);
        }
        /// <summary>
        /// Property which sets the current queue animation which is supposed to be applied
        /// to the entity
        /// </summary>
        /// <param name="pAnimationName">The animation to be added</param>
        /// <param name="pForce">Forces animation. No fading is taking place if true</param>
        /// <returns>Time to end of the animation in seconds</returns>
        public float AddAnimation(string pAnimationName, bool pForce)
        {
            // Takes the speed from the per-entity speed table and fades in to full weight.
            return this._addAnimation(pAnimationName, null, null, 1f, pForce);
        }
        /// <summary>
        /// Property which sets the current queue animation which is supposed to be applied
        /// to the entity
        /// </summary>
        /// <param name="pAnimationName">The animation to be added</param>
        /// <returns>Time to end of the animation in seconds</returns>
        public float AddAnimation(string pAnimationName)
        {
            return this._addAnimation(pAnimationName, null, null, 1f, false);
        }
        #endregion

        /// <summary>
        /// Retrieves the estimated time that is needed for the animation to finish its cicle.
        /// </summary>
        /// <param name="pAnimationName">The animationName of the animation to use</param>
        /// <returns>The estimated time to wait in seconds</returns>
        public float GetTimeToEnd(string pAnimationName)
        {
            // Returns 0 both when disposed and for an unknown name, so it cannot be told apart
            // from a finished animation.
            if (this.mAssociatedEntity == null)
            {
                return 0f;
            }
            AnimationWrapper pAnimationWrapper;
            if (this.mAnimationName2Wrapper.TryGetValue(pAnimationName, out pAnimationWrapper) == false)
            {
                System.Console.WriteLine("No such animation: " + pAnimationName);
                return 0f;
            }
            return pAnimationWrapper.GetTimeToEnd();
        }
        /// <summary>
        /// Sets the timeposition for the specified animation
        /// </summary>
        /// <param name="pAnimationName">Name of the animation without resource path</param>
        /// <param name="pTimeposition">new timeposition</param>
        public void SetTime(string pAnimationName, float pTimeposition)
        {
            if (this.mAssociatedEntity == null)
            {
                return;
            }
            AnimationWrapper pAnimationWrapper;
            if (this.mAnimationName2Wrapper.TryGetValue(pAnimationName, out pAnimationWrapper) == false)
                return;
            // Only animations currently in use are repositioned; others keep their position until
            // _addAnimation sets one.
            if (pAnimationWrapper.CurrentlyAnimated == false)
                return;
            pAnimationWrapper.TimePosition = pTimeposition;
        }
        /// <summary>
        /// Sets the parameters from outside, good for manipulating the current progress of the queue
        /// </summary>
        /// <param name="pAnimationName">Name of the animation without resource path</param>
        /// <param name="pSpeedFactor">new speed factor</param>
        /// <param name="pMaxWeight">new weight</param>
        public void SetStatus(string pAnimationName, float pSpeedFactor, float pMaxWeight)
        {
            SetStatus(pAnimationName, pSpeedFactor, null, pMaxWeight);
        }
        /// <summary>
        /// Ignored unless the animation is currently animated. The speed becomes pSpeedFactor times
        /// pBaseSpeed or, when that is null, times the entry from the speed table.
        /// </summary>
        public void SetStatus(string pAnimationName, float pSpeedFactor, float? pBaseSpeed, float pMaxWeight)
        {
            if (this.mAssociatedEntity == null)
            {
                return;
            }
            AnimationWrapper pAnimationWrapper;
            if (this.mAnimationName2Wrapper.TryGetValue(pAnimationName, out pAnimationWrapper) == false)
                return;
            if (pAnimationWrapper.CurrentlyAnimated == false)
                return;
            pAnimationWrapper.Speed = pSpeedFactor * (pBaseSpeed ?? Data.AnimationSpeeds.Float[this.mAssociatedEntity.Name, pAnimationName, 1f]);
            pAnimationWrapper.TargetWeight = pMaxWeight;
        }
        /// <summary>
        /// Property which sets the speed an animation is to be played back with.
        /// It is advisable to use SetStatus() instead when wanting to change the speed
        /// and weight of an animation.
        /// </summary>
        /// <param name="pAnimationName">Name of the animation without resource path</param>
        /// <param name="pNewSpeed">new speed</param>
        public void ChangeSpeed(string pAnimationName, float pNewSpeed)
        {
            if (this.mAssociatedEntity == null)
            {
                return;
            }
            AnimationWrapper pAnimationWrapper;
            if (this.mAnimationName2Wrapper.TryGetValue(pAnimationName, out pAnimationWrapper) == false)
            {
                return;
            }
            // Applies even to an inactive animation, but the next _addAnimation call replaces the
            // speed.
            pAnimationWrapper.Speed = pNewSpeed;
        }
        /// <summary>
        /// When an animation is set as automatically removable, it is faded out on its own
        /// shortly before its end.
        /// </summary>
        /// <param name="pAnimationName">The name of the animation to change</param>
        /// <param name="pCanAutomaticallyBeRemoved">True = canBeAdded, False=cannotBeAdded</param>
        public void ChangeRemovalFlag(string pAnimationName, bool pCanAutomaticallyBeRemoved)
        {
            if (this.mAssociatedEntity == null)
            {
                return;
            }
            AnimationWrapper pAnimationWrapper = null;
            if (this.mAnimationName2Wrapper.TryGetValue(pAnimationName, out pAnimationWrapper) == false)
            {
                System.Console.WriteLine("ERROR AnimationBlender::ChangeRemovalFlag() animation not found: " + pAnimationName);
                return;
            }
            // Advance consults this only for non-looping animations that are not moods or
            // phonemes.
            pAnimationWrapper.IsAutomaticallyRemoved = pCanAutomaticallyBeRemoved;
        }
        /// <summary>
        /// When an animation is set to ignore, it will not be removed by the remove methods
        /// </summary>
        /// <param name="pAnimationName">The name of the animation to change</param>
        /// <param name="pIgnore">True = canBeAdded, False=cannotBeAdded</param>
        public void ChangeIgnoreFlag(string pAnimationName, bool pIgnore)
        {
            if (this.mAssociatedEntity == null)
            {
                return;
            }
            AnimationWrapper pAnimationWrapper = null;
            if (this.mAnimationName2Wrapper.TryGetValue(pAnimationName, out pAnimationWrapper) == false)
            {
                System.Console.WriteLine("ERROR AnimationBlender::ChangeIgnoreFlag() animation not found: " + pAnimationName);
                return;
            }
            // Ignored wrappers survive RemoveAnimation, RemoveAllAnimations and
            // RemoveAnimationByType, including the group clearing when another animation starts.
            // They also do not hold back idles in _checkIdleAnimation. ForceRemoveAndBeam clears
            // this flag.
            pAnimationWrapper.Ignore = pIgnore;
        }


        #region AutomaticGestures
        /// <summary>
        /// Start automatic gestures with the specified gestures (if not null) - otherwise use the default
        /// </summary>
        /// <param name="automaticGestures"></param>
        public void StartAutomaticGestures(IList<string> automaticGestures)
        {
            if (this.mAssociatedEntity == null)
            {
                return;
            }
            // The list is stored as given, not copied, so later changes to it by the caller change
            // the gestures in use.
            this.mAutomaticGestures = automaticGestures ?? this.mDefaultAutomaticGestures;
            // Only the exact context "idle_default" enables gestures. In any other context the
            // list is still replaced, but gestures stay in their current on or off state.
            if (this.mCurrentIdleContext != "idle_default")
            {
                return;
            }
            // The countdown restarts on every call, so calling this repeatedly postpones the next
            // gesture.
            this.mTimeToNextGestureAnimation = this._getRandomBetween(this.mMinSecondsBetweenGestures, this.mMaxSecondsBetweenGestures);
            this.mAutGesturesEnabled = true;
        }
        /// <summary>
        /// Stops all further automatic gestures, but all active gestures are played as usual
        /// </summary>
        public void StopAutomaticGestures()
        {
            // The countdown is left as it is, so a later start resets it anyway.
            this.mAutGesturesEnabled = false;
        }
        #endregion

        #region Specifications for Computer-based Animation
        /// <summary> Sets the automatic gestures to use from now on </summary>
        /// <param name="pGestureNames"></param>
        public void SetAutomaticGestures(params string[] pGestureNames)
        {
            this.SetAutomaticGestures((IEnumerable<string>)pGestureNames);
        }
        /// <summary> Sets the automatic gestures to use from now on </summary>
        /// <param name="pGestureNames"></param>
        public void SetAutomaticGestures(IEnumerable<string> pGestureNames)
        {
            // Copied into a new list. Gestures already started keep using their old list until
            // StartAutomaticGestures is called again.
            this.mDefaultAutomaticGestures = new List<string>(pGestureNames);
        }
        #endregion

        #region Remove Animations
        /// <summary>
        /// Fades or forces a single animation to disappear. It is removed from the list of currently animation (mCurrentAnimations)
        /// </summary>
        /// <param name="pAnimationName">The animation to be removed</param>
        /// <param name="pForce">Force or fade</param>
        public void RemoveAnimation(string pAnimationName, bool pForce)
        {
            // Does nothing for animations that are not currently animated or that have Ignore set.
            if (this.mAssociatedEntity == null)
            {
                return;
            }
            AnimationWrapper ws = null;
            if (this.mAnimationName2Wrapper.TryGetValue(pAnimationName, out ws) == false)
            {
                System.Console.WriteLine("ERROR AnimationBlender::RemoveAnimation: animation not found: " + pAnimationName);
                return;
            }
            if (ws.CurrentlyAnimated == false)
                return;
            if (ws.Ignore == true)
                return;
            // Forced removal takes the wrapper out immediately and leaves its weight untouched.
            if (pForce == true)
            {
                ws.CurrentlyAnimated = false;
                ws.Enabled = false;
                this.mCurrentAnimations.Remove(ws);
            }
            else
            {
                // A wrapper already fading out keeps its current target.
                if (ws.BlendingStatus != BlendingStatusSpecifier.BlendedOut) // check to prevent deadlock
                    ws.TargetWeight = 0f;
            }
        }
        /// <summary>
        /// Fade out or force remove all active animations for a gameObject
        /// </summary>
        /// <param name="pForce"></param>
        public void RemoveAllAnimations(bool pForce)
        {
            if (this.mAssociatedEntity == null)
            {
                return;
            }
            // Mood parts get a target of zero here as well. _checkMoods raises them again on the
            // next frame while a mood is set, so moods need RemoveAllMoods to stay off.
            if (pForce == false)
            {
                foreach (AnimationWrapper ws in this.mCurrentAnimations)
                {
                    if (ws.Ignore == false)
                        ws.TargetWeight = 0f;
                }
            }
            else
            {
                // The index only advances past kept wrappers, because RemoveAt shifts the next one
                // into slot i.
                for (int i = 0; i < this.mCurrentAnimations.Count; )
                {
                    AnimationWrapper ws = this.mCurrentAnimations[i];
                    if (ws.Ignore == true)
                        i++;
                    else
                    {
                        ws.CurrentlyAnimated = false;
                        ws.Enabled = false;
                        this.mCurrentAnimations.RemoveAt(i);
                    }
                }
            }
        }
        /// <summary>
        /// Fade out or force remove all active animations of the given type (i.e. AnimationTypeSpecifier.MoodMouth) for a gameObject
        /// </summary>
        /// <param name="pAnimationType"></param>
        /// <param name="pForce"></param>
        public void RemoveAnimationByType(AnimationTypeSpecifier pAnimationType, bool pForce)
        {
            if (this.mAssociatedEntity == null)
            {
                return;
            }
            if (pForce == true)
            {
                for (int i = 0; i < this.mCurrentAnimations.Count; )
                {
                    AnimationWrapper ws = this.mCurrentAnimations[i];
                    if (ws.Ignore == true)
                        i++;
                    else if (ws.AnimationType == pAnimationType)
                    {
                        ws.CurrentlyAnimated = false;
                        ws.Enabled = false;
                        this.mCurrentAnimations.RemoveAt(i);
                    }
                    else
                        i++;
                }
            }
            else
            {
                // Wrappers already fading out keep their target, and Ignore protects a wrapper
                // here just as in forced mode.
                foreach (AnimationWrapper ws in this.mCurrentAnimations)
                {
                    if (ws.BlendingStatus != BlendingStatusSpecifier.BlendedOut && ws.Ignore == false && ws.AnimationType == pAnimationType)
                    {
                        // not jet blended out - blend it out:
                        ws.TargetWeight = 0f;
                    }
                }
            }
        }
        /// <summary>
        /// Fade out or force remove all active mood animations for a gameObject
        /// </summary>
        /// <param name="pForce"></param>
        public void RemoveAllMoods(bool pForce)
        {
            // The three mood types are removed before the mood references are cleared.
            this.RemoveAnimationByType(AnimationTypeSpecifier.MoodEye, pForce);
            this.RemoveAnimationByType(AnimationTypeSpecifier.MoodMouth, pForce);
            this.RemoveAnimationByType(AnimationTypeSpecifier.MoodRest, pForce);
            // Clearing the name stops _checkMoods from restarting the parts. It also makes the
            // next Mood assignment apply even if it repeats the old mood.
            this.mMoodName = null;
            this.mMoodBlink = null;
            this.mMoodPhoneme = null;
            this.mMoodRest = null;
        }
        #endregion
        #region Darkvoice lipsync's.
        /// <summary>
        /// Invokes talking according to a standard sentence.
        /// </summary>
        public void Talk()
        {
            #region Standard phoneme sequence
            this.Talk("phn 0 129 75 IY phn 129 688 75 x phn 688 832 75 t phn 832 976 75 IY phn 976 1237 75 x phn 1237 1429 75 EY phn 1429 1525 75 z phn 1525 1601 75 d phn 1601 1753 75 OW phn 1753 1879 75 l phn 1879 1955 75 z phn 1955 2155 75 x phn 2155 2257 75 k phn 2257 2428 75 l phn 2428 2530 75 IH phn 2530 2632 75 f phn 2632 2634 75 x phn 2634 2711 75 k phn 2711 2867 75 AO phn 2867 2945 75 n phn 2945 3023 75 t phn 3023 3101 75 IY phn 3101 3153 75 k phn 3153 3239 75 l phn 3239 3290 75 IH phn 3290 3342 75 n phn 3342 3393 75 t phn 3393 3479 75 AH phn 3479 3530 75 n phn 3530 3612 75 AE phn 3612 3661 75 n phn 3661 3709 75 d phn 3709 3711 75 x phn 3711 3810 75 k phn 3810 4010 75 OW phn 4010 4110 75 CH phn 4110 4192 75 f phn 4192 4358 75 ER phn 4358 4360 75 x phn 4360 4430 75 DH phn 4430 4548 75 AH phn 4548 4599 75 p phn 4599 4683 75 r phn 4683 4767 75 EH phn 4767 4817 75 z phn 4817 4901 75 AH phn 4901 4951 75 d phn 4951 5035 75 AH phn 5035 5086 75 n phn 5086 5136 75 t phn 5136 5186 75 s phn 5186 5487 75 x phn 5487 5550 75 AH phn 5550 5588 75 n phn 5588 5625 75 d phn 5625 5627 75 x phn 5627 5696 75 f phn 5696 5813 75 AH phn 5813 5882 75 n phn 5882 5999 75 EH phn 5999 6068 75 t phn 6068 6185 75 AH phn 6185 6254 75 k phn 6254 6344 75 n phn 6344 6524 75 AO phn 6524 6613 75 t phn 6613 6703 75 s phn 6703 6793 75 IY phn 6793 6922 75 IY phn 6922 7481 75 x phn 7481 7625 75 t phn 7625 7769 75 IY phn 7769 8030 75 x phn 8030 8222 75 EY phn 8222 8318 75 z phn 8318 8394 75 d phn 8394 8546 75 OW phn 8546 8672 75 l phn 8672 8748 75 z phn 8748 8948 75 x phn 8948 9050 75 k phn 9050 9221 75 l phn 9221 9323 75 IH phn 9323 9425 75 f phn 9425 9427 75 x phn 9427 9504 75 k phn 9504 9660 75 AO phn 9660 9738 75 n phn 9738 9816 75 t phn 9816 9894 75 IY phn 9894 9946 75 k phn 9946 10032 75 l phn 10032 10083 75 IH phn 10083 10135 75 n phn 10135 10186 75 t phn 10186 10272 75 AH phn 10272 10323 75 n phn 10323 10405 75 AE phn 10405 10454 75 n phn 10454 10502 75 d phn 10502 10504 75 x phn 10504 10603 75 k phn 10603 10803 75 OW phn 10803 10903 75 CH phn 10903 10985 75 f phn 10985 11151 75 ER phn 11151 11153 75 x phn 11153 11223 75 DH phn 11223 11341 75 AH phn 11341 11392 75 p phn 11392 11476 75 r phn 11476 11560 75 EH phn 11560 11610 75 z phn 11610 11694 75 AH phn 11694 11744 75 d phn 11744 11828 75 AH phn 11828 11879 75 n phn 11879 11929 75 t phn 11929 11979 75 s phn 11979 12280 75 x phn 12280 12343 75 AH phn 12343 12381 75 n phn 12381 12418 75 d phn 12418 12420 75 x phn 12420 12489 75 f phn 12489 12606 75 AH phn 12606 12675 75 n phn 12675 12792 75 EH phn 12792 12861 75 t phn 12861 12978 75 AH phn 12978 13047 75 k phn 13047 13137 75 n phn 13137 13317 75 AO phn 13317 13406 75 t phn 13406 13496 75 s phn 13496 13586 75 IY phn 13586 13715 75 IY phn 13715 14274 75 x phn 14274 14418 75 t phn 14418 14562 75 IY phn 14562 14823 75 x phn 14823 15015 75 EY phn 15015 15111 75 z phn 15111 15187 75 d phn 15187 15339 75 OW phn 15339 15465 75 l phn 15465 15541 75 z phn 15541 15741 75 x phn 15741 15843 75 k phn 15843 16014 75 l phn 16014 16116 75 IH phn 16116 16218 75 f phn 16218 16220 75 x phn 16220 16297 75 k phn 16297 16453 75 AO phn 16453 16531 75 n phn 16531 16609 75 t phn 16609 16687 75 IY phn 16687 16739 75 k phn 16739 16825 75 l phn 16825 16876 75 IH phn 16876 16928 75 n phn 16928 16979 75 t phn 16979 17065 75 AH phn 17065 17116 75 n phn 17116 17198 75 AE phn 17198 17247 75 n phn 17247 17295 75 d phn 17295 17297 75 x phn 17297 17396 75 k phn 17396 17596 75 OW phn 17596 17696 75 CH phn 17696 17778 75 f phn 17778 17944 75 ER phn 17944 17946 75 x phn 17946 18016 75 DH phn 18016 18134 75 AH phn 18134 18185 75 p phn 18185 18269 75 r phn 18269 18353 75 EH phn 18353 18403 75 z phn 18403 18487 75 AH phn 18487 18537 75 d phn 18537 18621 75 AH phn 18621 18672 75 n phn 18672 18722 75 t phn 18722 18772 75 s phn 18772 19073 75 x phn 19073 19136 75 AH phn 19136 19174 75 n phn 19174 19211 75 d phn 19211 19213 75 x phn 19213 19282 75 f phn 19282 19399 75 AH phn 19399 19468 75 n phn 19468 19585 75 EH phn 19585 19654 75 t phn 19654 19771 75 AH phn 19771 19840 75 k phn 19840 19930 75 n phn 19930 20110 75 AO phn 20110 20199 75 t phn 20199 20289 75 s phn 20289 20379 75 IY phn 20379 20508 75 IY phn 20508 21067 75 x phn 21067 21211 75 t phn 21211 21355 75 IY phn 21355 21616 75 x phn 21616 21808 75 EY phn 21808 21904 75 z phn 21904 21980 75 d phn 21980 22132 75 OW phn 22132 22258 75 l phn 22258 22334 75 z phn 22334 22534 75 x phn 22534 22636 75 k phn 22636 22807 75 l phn 22807 22909 75 IH phn 22909 23011 75 f phn 23011 23013 75 x phn 23013 23090 75 k phn 23090 23246 75 AO phn 23246 23324 75 n phn 23324 23402 75 t phn 23402 23480 75 IY phn 23480 23532 75 k phn 23532 23618 75 l phn 23618 23669 75 IH phn 23669 23721 75 n phn 23721 23772 75 t phn 23772 23858 75 AH phn 23858 23909 75 n phn 23909 23991 75 AE phn 23991 24040 75 n phn 24040 24088 75 d phn 24088 24090 75 x phn 24090 24189 75 k phn 24189 24389 75 OW phn 24389 24489 75 CH phn 24489 24571 75 f phn 24571 24737 75 ER phn 24737 24739 75 x phn 24739 24809 75 DH phn 24809 24927 75 AH phn 24927 24978 75 p phn 24978 25062 75 r phn 25062 25146 75 EH phn 25146 25196 75 z phn 25196 25280 75 AH phn 25280 25330 75 d phn 25330 25414 75 AH phn 25414 25465 75 n phn 25465 25515 75 t phn 25515 25565 75 s phn 25565 25866 75 x phn 25866 25929 75 AH phn 25929 25967 75 n phn 25967 26004 75 d phn 26004 26006 75 x phn 26006 26075 75 f phn 26075 26192 75 AH phn 26192 26261 75 n phn 26261 26378 75 EH phn 26378 26447 75 t phn 26447 26564 75 AH phn 26564 26633 75 k phn 26633 26723 75 n phn 26723 26903 75 AO phn 26903 26992 75 t phn 26992 27082 75 s phn 27082 27172 75 IY");
            #endregion
        }
        public void Talk(string mDarkvoicesInput)
        {
            // Does nothing without phoneme animations, so the previous talk also keeps running in
            // that case.
            if ((this.mAssociatedEntity == null) || (!mHasAnyPhonems)) { return; }
            // Any earlier sentence is discarded and its mouth shapes fade out before the new one
            // is parsed.
            EndTalk();
            // Parse Darkvoices-Output:
            int startIndex = mDarkvoicesInput.IndexOf("phn");
            // Input without a single "phn" marker leaves the talk list empty.
            if (startIndex < 0) { return; }
            mDarkvoicesInput = mDarkvoicesInput.Substring(startIndex);
            // now split it:
            string[] mSplits = mDarkvoicesInput.Split(new string[] { "phn", " ", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            // Entries are groups of four: start in milliseconds, end in milliseconds, an unused
            // value, and the phoneme token. Only spaces and CRLF separate tokens, so tabs or a
            // lone newline stay attached to a token. A trailing incomplete group is logged and
            // dropped.
            if ((mSplits.Length % 4) != 0)
            {
                System.Console.WriteLine("ERROR AnimationBlender::Talk parsing error:\n" + mDarkvoicesInput);
            }
            // Entries are kept in input order. _checkTalk walks them forward and expects start
            // times in ascending order.
            for (int i = 0; i < mSplits.Length / 4; i++)
            {
                PhonemeData currentPhoneme = new PhonemeData();
                // For example, "phn 100 250 75 AH2" gives StartSec 0.1, EndSec 0.25 and the token
                // "ah".
                currentPhoneme.StartSec = float.Parse(mSplits[i * 4]) / 1000.0f;
                currentPhoneme.EndSec = float.Parse(mSplits[(i * 4) + 1]) / 1000.0f;
                string ptmp = mSplits[(i * 4) + 3];
                int cutO = 0;
                // Only the leading letters of the token are kept and then lower-cased, so trailing
                // digits or marks are cut off.
                while ((cutO < ptmp.Length) && (char.IsLetter(ptmp[cutO]))) { cutO++; }
                ptmp = ptmp.Substring(0, cutO).ToLower();
                currentPhoneme.PhonemeName = AnimationBlenderConstants.GetPhonemeAnimationName(ptmp);

                mTalkList.AddLast(currentPhoneme);
            }
        }
        // Finish the current talking sequence, returning to the mood's mouth shape.
        public void EndTalk()
        {
            // Phonemes fade out rather than stop, so the mood's mouth shape can fade back in
            // through _checkMoods.
            this.RemoveAnimationByType(AnimationTypeSpecifier.Phoneme, false);
            this.mTalkTimeSec = 0f;
            mTalkList = new LinkedList<PhonemeData>();
            mLastTalkNode = null;
        }
        #endregion

        /// <summary>
        /// Counts down to the next blink and starts the animation named "blink" when the countdown
        /// expires. mHasBlinkAnimation only says that some Blink-typed animation exists.
        /// </summary>
        private void _checkBlinkAnimation(float pTimeOffset)
        {
            if (this.mHasBlinkAnimation == false)
            {
                return;
            }
            if (this.mBlinkEnabled == false)
            {
                return;
            }
            // While the mood forbids blinking, the countdown is paused, not reset.
            if (this.mMoodName != null && AnimationBlenderConstants.IsBlinkAllowedInMood(this.mMoodName) == false)
            {
                return;
            }
            this.mTimeToNextBlinkAnimation -= pTimeOffset;
            // If the previous blink is still active, the countdown stays at or below zero and the
            // next blink starts as soon as the previous one ends.
            if (this.mTimeToNextBlinkAnimation <= 0f && (this.mAnimationName2Wrapper["blink"].CurrentlyAnimated == false))
            {
                this.AddAnimation("blink", AnimationBlenderConstants.DefaultBlinkSpeed, false);
                this.mTimeToNextBlinkAnimation = this._getRandomBetween(this.mMinSecondsBetweenBlinks, this.mMaxSecondsBetweenBlinks);
            }
        }
        /// <summary>
        /// Checks if the idle animation is running or has to be started, and of an automatic gestures is needed
        /// </summary>
        /// <param name="pTimeOffsetSec"></param>
        private void _checkIdleAnimation(float pTimeOffsetSec)
        {
            // Either keeps the context's idle running or, once the gesture countdown has expired,
            // starts one random gesture.
            if (this.mAutGesturesEnabled == false && this.mHasIdleAnimations == false)
            {
                return;
            }
            // Idles that are fading out do not count, so a new idle may start while the old one
            // fades.
            bool hasIdleAnimation = false;
            foreach (AnimationWrapper ws in this.mCurrentAnimations)
            {
                if (ws.BlendingStatus != BlendingStatusSpecifier.BlendedOut)
                {
                    if (ws.AnimationType == AnimationTypeSpecifier.Idle)
                    {
                        hasIdleAnimation = true;
                    }
                    // A visible Move or Standard animation that is not ignored blocks both the
                    // idle restart and the gesture countdown. As soon as it starts fading out, it
                    // no longer blocks.
                    if (ws.Ignore == false && (ws.AnimationType == AnimationTypeSpecifier.Move || ws.AnimationType == AnimationTypeSpecifier.Standard))
                    {
                        // do not start a new animation above these animations, if they are visible
                        return;
                    }
                }
            }
            // Idle branch: taken while gestures are off, there is no list, the list is empty, or
            // the countdown is still running.
            if (this.mAutGesturesEnabled == false || this.mAutomaticGestures == null || this.mAutomaticGestures.Count == 0 || this.mTimeToNextGestureAnimation > 0f)
            {
                if (this.mCurrentIdleContext == null || this.mAnimationName2Wrapper.ContainsKey(this.mCurrentIdleContext) == false)
                {
                    return;
                }
                if (this.mLastIdleTimeposition == null)
                {
                    // A random start spreads characters sharing an idle out of sync. For example,
                    // length 4, speed 2 and NextDouble 0.5 give 1.0.
                    this.mLastIdleTimeposition = (float)RANDOM_GENERATOR.NextDouble() * this[this.mCurrentIdleContext].Length / this.mIdleSpeed;
                }
                // Starts the idle at the remembered position so that it resumes after a gesture or
                // move instead of restarting.
                if (hasIdleAnimation == false && this.mHasIdleAnimations)
                {
                    this._addAnimation(this.mCurrentIdleContext, this.mIdleSpeed, this.mLastIdleTimeposition, 1f, false);
                }
                // The countdown only runs in this branch, so time spent blocked by Move or
                // Standard animations does not count toward the next gesture.
                if (this.mAutGesturesEnabled)
                {
                    this.mTimeToNextGestureAnimation -= pTimeOffsetSec;
                }
            }
            else
            {
                // Gesture branch: the countdown is reloaded first so that exactly one gesture
                // starts per expiry.
                this.mTimeToNextGestureAnimation = this._getRandomBetween(this.mMinSecondsBetweenGestures, this.mMaxSecondsBetweenGestures);

                int index = RANDOM_GENERATOR.Next(0, this.mAutomaticGestures.Count);
                // Up to three rerolls avoid repeating the last gesture. mLastAutomaticGestureIndex
                // starts at -1, so the first pick never collides.
                for (int i = 0; i < 3 && index == this.mLastAutomaticGestureIndex && this.mAutomaticGestures.Count > 1; i++)
                {
                    index = RANDOM_GENERATOR.Next(0, this.mAutomaticGestures.Count);
                }
                // If the rolls keep hitting the last index, it is shifted deterministically. For
                // example, with three gestures and last index 2 it becomes 1, and last index 0
                // becomes 1. A single-gesture list always repeats index 0.
                if (index == this.mLastAutomaticGestureIndex && this.mAutomaticGestures.Count > 1)
                {
                    if (index == 0)
                    {
                        index = 1;
                    }
                    else
                    {
                        index--;
                    }
                }
                if (index >= 0)
                {
                    if (Entity.Name == "fortune_teller")
                        System.Console.WriteLine("ALEX WAR HIER! HEHEHEHE");
                    if (this.mAutomaticGestures.Count > index)
                    {
                        // Added with default fade and full weight. Through
                        // _updateCurrentAnimations this fades out the idle, which returns once the
                        // gesture is no longer visible.
                        this.AddAnimation(this.mAutomaticGestures[index]);
                    }
                    else
                    {
                        System.Console.WriteLine("Error in automatic gestures: Have " + this.mAutomaticGestures.Count + ", want index " + index);
                    }
                }

                // Remembered even when the index was out of range, so the next pick avoids it as
                // well.
                this.mLastAutomaticGestureIndex = index;
            }
        }

        /// <summary>
        /// Handle mood animations.
        /// </summary>
        private void _checkMoods()
        {
            // Keeps the current mood's parts at MoodWeight every frame. The eye and mouth parts
            // give way while a blink or a spoken phoneme is visible.
            if (this.mMoodName == null) { return; }
            if (this.mMoodBlink != null)
            {
                // The mood's eye part yields while a real blink is running or fading in.
                bool allowStuffing = true;
                foreach (AnimationWrapper mCanim in this.mCurrentAnimations)
                {
                    if (mCanim.AnimationType == AnimationTypeSpecifier.Blink)
                    {
                        if ((mCanim.BlendingStatus == BlendingStatusSpecifier.Running) || (mCanim.BlendingStatus == BlendingStatusSpecifier.BlendedIn))
                        { allowStuffing = false; }
                    }
                }
                if ((allowStuffing) && (!mMoodBlink.CurrentlyAnimated))
                {
                    this._startMood(mMoodBlink);
                }
                // A yielding part fades to zero. Advance then removes it, and it restarts from
                // weight and time zero once it is allowed again.
                if ((!allowStuffing) && (mMoodBlink.CurrentlyAnimated))
                {
                    mMoodBlink.TargetWeight = 0f;
                }
                // While still fading out, a part that is allowed again is only retargeted, so it
                // fades back in without restarting.
                if ((allowStuffing) && (mMoodMaxWeight != mMoodBlink.TargetWeight))
                {
                    mMoodBlink.TargetWeight = mMoodMaxWeight;
                }
            }
            if (this.mMoodPhoneme != null)
            {
                // The mood phoneme is stuffed in unless a phoneme animation other than "ph_rest" is running:
                bool allowStuffing = true;
                // Phonemes that are only fading out do not block, so the mood mouth can fade in
                // while the last phoneme fades out.
                foreach (AnimationWrapper aw in this.mCurrentAnimations)
                {
                    if ((aw.AnimationType == AnimationTypeSpecifier.Phoneme) && (aw.AnimationName != "ph_rest"))
                    {
                        if ((aw.BlendingStatus == BlendingStatusSpecifier.Running) || (aw.BlendingStatus == BlendingStatusSpecifier.BlendedIn))
                        { allowStuffing = false; }
                    }
                }
                // Start/fade out the mood phoneme, depending on whether stuffing or not:
                if ((allowStuffing) && (!this.mMoodPhoneme.CurrentlyAnimated))
                {
                    this._startMood(mMoodPhoneme);
                }
                if ((!allowStuffing) && (this.mMoodPhoneme.CurrentlyAnimated))
                {
                    this.mMoodPhoneme.TargetWeight = 0f;
                }
                if ((allowStuffing) && (mMoodMaxWeight != mMoodPhoneme.TargetWeight))
                {
                    mMoodPhoneme.TargetWeight = mMoodMaxWeight;
                }
            }
            // The rest part never yields and is restarted whenever Advance has removed it.
            if (this.mMoodRest != null)
            {
                if (!mMoodRest.CurrentlyAnimated)
                    this._startMood(mMoodRest);
                if (mMoodMaxWeight != this.mMoodRest.TargetWeight)
                    this.mMoodRest.TargetWeight = mMoodMaxWeight;
            }
        }

        /// <summary>
        /// Advances the talk clock and switches to the newest phoneme whose start time has passed.
        /// </summary>
        private void _checkTalk(float pTimeOffsetSec)
        {
            if ((mTalkList == null) || (mTalkList.Count == 0))
            { return; }
            // The clock only runs while a sentence is loaded. EndTalk sets it back to zero.
            mTalkTimeSec += pTimeOffsetSec;
            // The talk ends once the last entry's end time has passed, which removes phonemes and
            // empties the list.
            if ((mLastTalkNode != null) && (mLastTalkNode.Next == null) && (mLastTalkNode.Value.EndSec <= mTalkTimeSec))
            {
                this.EndTalk();
                return;
            }
            LinkedListNode<PhonemeData> it = mLastTalkNode;
            // The first entry is taken without checking its start time, so it shows from the first
            // frame.
            if (it == null) { it = mTalkList.First; }
            if (it == null) { return; }
            // A long frame may skip several entries. Only the newest one that has started is
            // shown.
            while ((it.Next != null) && (it.Next.Value.StartSec <= mTalkTimeSec))
            {
                it = it.Next;
            }
            // A rest phoneme fades out all phonemes. A repeat of the same name keeps the running
            // animation instead of restarting it.
            if (it != mLastTalkNode)
            {
                // Okay, we have to change the mouth form.
                if (it.Value.PhonemeName == "ph_rest")
                { this.RemoveAnimationByType(AnimationTypeSpecifier.Phoneme, false); }
                else if ((mLastTalkNode == null) || (it.Value.PhonemeName != mLastTalkNode.Value.PhonemeName))
                { this.AddAnimation(it.Value.PhonemeName); }
                mLastTalkNode = it;
            }
        }
        /// <summary>
        /// Begins to fade in a mood's part.
        /// </summary>
        /// <param name="pWrapper"></param>
        private void _startMood(AnimationWrapper pWrapper)
        {
            // A mood part always restarts from time zero and weight zero and fades in toward
            // MoodWeight. It is added to the list only once.
            pWrapper.CurrentlyAnimated = true;
            pWrapper.Enabled = true;
            pWrapper.TimePosition = 0f;
            pWrapper.Weight = 0f;
            pWrapper.TargetWeight = mMoodMaxWeight;
            if (this.mCurrentAnimations.Contains(pWrapper) == false)
                this.mCurrentAnimations.Add(pWrapper);
        }
        /// <summary>
        /// Removes animation from mCurrentAnimations of the same type as pAnimationType without setting the
        /// actual animation weight. Thus animations do not instantly vanish.
        /// </summary>
        /// <param name="pWrapper">If the animation about to be started</param>
        /// <param name="pForce">Fading / Forced removal</param>
        private void _updateCurrentAnimations(AnimationWrapper pWrapper, bool pForce)
        {
            // Mood parts never displace anything. Blinks replace blinks and phonemes replace
            // phonemes. Every other type clears the Idle, Move and Standard group, so gestures and
            // idles exclude each other. Ignored wrappers survive in all cases.
            if (pWrapper.AnimationType == AnimationTypeSpecifier.MoodRest || pWrapper.AnimationType == AnimationTypeSpecifier.MoodEye || pWrapper.AnimationType == AnimationTypeSpecifier.MoodMouth)
            {
                return;
            }
            else if (pWrapper.AnimationType == AnimationTypeSpecifier.Blink)
            {
                this.RemoveAnimationByType(AnimationTypeSpecifier.Blink, pForce);
                return;
            }
            else if (pWrapper.AnimationType == AnimationTypeSpecifier.Phoneme)
            {
                this.RemoveAnimationByType(AnimationTypeSpecifier.Phoneme, pForce);
                return;
            }
            this.RemoveAnimationByType(AnimationTypeSpecifier.Idle, pForce);
            this.RemoveAnimationByType(AnimationTypeSpecifier.Move, pForce);
            this.RemoveAnimationByType(AnimationTypeSpecifier.Standard, pForce);
        }

        /// <summary>
        /// Allows all animations to put the orientation and position of their referenced game objects in
        /// the next draw iteration according to the animation's state.
        /// </summary>
        public void ResetIsSuppressingWelteren()
        {
            // Walks the name table only, so temporary clones are not reset.
            if (this.mAssociatedEntity == null)
                return;
            foreach (AnimationWrapper aw in mAnimationName2Wrapper.Values)
            {
                aw.SetIsSuppressingWelteren();
            }
        }
        /// <summary>
        /// True while any active, visible animation suppresses. Once disposed this always reports
        /// true.
        /// </summary>
        public bool SuppressWelteren
        {
            get
            {
                if (this.mAssociatedEntity == null)
                    return true;
                foreach (AnimationWrapper aw in this.mCurrentAnimations)
                {
                    if (aw.IsSuppressingWelteren && aw.BlendingStatus != BlendingStatusSpecifier.BlendedOut)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Only drops the entity. Every public member then becomes a no-op or returns a
        /// placeholder, and Advance echoes its time slice.
        /// </summary>
        public void Dispose()
        {
            this.mAssociatedEntity = null;
        }

        /// <summary>
        /// Clone names run from temp_0 to temp_10000; after the name temp_10000 the counter returns
        /// to 0, so a name is reused after 10001 clones.
        /// </summary>
        private static string TEMPORARY_ANIMATION_PREFIX = "temp_";
        /// <summary>
        /// Creates a temporary copy of an animation to enable stable blending between the animations
        /// </summary>
        /// <param name="pAnimationName"></param>
        private Mogre.AnimationState _cloneAnimation(string pAnimationName)
        {
            // Deep-copies every node track and keyframe into a new skeleton animation, so the copy
            // can play at its own weight and position beside the original.
            System.Console.WriteLine("WARNING _cloneAnimation() called for animation: " + pAnimationName + " potential lag...");
            if (this.mAssociatedEntity.Skeleton == null)
            {
                return null;
            }
            Mogre.Animation old_a = this.mAssociatedEntity.Skeleton.GetAnimation(pAnimationName);
            string newAnimationName = TEMPORARY_ANIMATION_PREFIX + this.mAnimations2RemoveID;
            this.mAnimations2RemoveID++;
            if (this.mAnimations2RemoveID > 10000)
            {
                this.mAnimations2RemoveID = 0;
            }
            // The copy keeps the original length, so positions and time to end carry over
            // unchanged.
            Mogre.Animation new_a = this.mAssociatedEntity.Skeleton.CreateAnimation(newAnimationName, old_a.Length);
            Mogre.Animation.NodeTrackIterator it = old_a.GetNodeTrackIterator();
            while (it.MoveNext())
            {
                Mogre.NodeAnimationTrack oldNodeTrack = it.Current;
                Mogre.NodeAnimationTrack newNodeTrack = new_a.CreateNodeTrack(oldNodeTrack.Handle);
                newNodeTrack.AssociatedNode = oldNodeTrack.AssociatedNode;
                newNodeTrack.UseShortestRotationPath = oldNodeTrack.UseShortestRotationPath;
                for (ushort j = 0; j < oldNodeTrack.NumKeyFrames; ++j)
                {
                    Mogre.TransformKeyFrame oldKeyFrame = oldNodeTrack.GetNodeKeyFrame(j);
                    Mogre.TransformKeyFrame newKeyFrame = newNodeTrack.CreateNodeKeyFrame(oldKeyFrame.Time);
                    newKeyFrame.Rotation = new Mogre.Quaternion(oldKeyFrame.Rotation.w, oldKeyFrame.Rotation.x, oldKeyFrame.Rotation.y, oldKeyFrame.Rotation.z);
                    newKeyFrame.Translate = new Mogre.Vector3(oldKeyFrame.Translate.x, oldKeyFrame.Translate.y, oldKeyFrame.Translate.z);
                    newKeyFrame.Scale = new Mogre.Vector3(oldKeyFrame.Scale.x, oldKeyFrame.Scale.y, oldKeyFrame.Scale.z);
                }
            }
            // The new state starts at time zero over the full length; the caller sets the real
            // position afterwards.
            AnimationState anim_state = this.mAssociatedEntity.AllAnimationStates.CreateAnimationState(newAnimationName, 0f, new_a.Length);
            return anim_state;
        }

        /// <summary>
        /// Blink timing and fade time come from the constants, and the gesture pause bounds from
        /// the "animation" config section.
        /// </summary>
        public AnimationBlender(SceneManager pSceneManager, Entity pEntity)
            : this(pSceneManager, pEntity, AnimationBlenderConstants.DefaultBlinkMinSec, AnimationBlenderConstants.DefaultBlinkMaxSec, Data.Config.Float["animation", "gesturePauseMin", 0f], Data.Config.Float["animation", "gesturePauseMax", 1.5f], AnimationBlenderConstants.DefaultFadeTimeSec)
        {
        }
        /// <summary>
        /// Any exception is logged and swallowed, so a failed build leaves a partly set up blender
        /// instead of throwing.
        /// </summary>
        public AnimationBlender(SceneManager pSceneManager, Entity pEntity, float pBlinkMinSec, float pBlinkMaxSec, float pAutGestureMinSec, float pAutGestureMaxSec, float pFadeTimeSec)
        {
            try
            {
                long start = System.DateTime.Now.Ticks;
                // Ticks are units of 100 ns, so dividing by 10000 gives milliseconds. For example,
                // 250000 ticks print as 25 ms.
                System.Console.WriteLine("[+" + (System.DateTime.Now.Ticks - start) / 10000 + " ms.] Start building AnimationBlender for Entity " + pEntity.Name);
                this.mCurrentAnimations = new List<AnimationWrapper>();
                this.mAnimationName2Wrapper = new Dictionary<string, AnimationWrapper>();
                this.mAssociatedEntity = pEntity;
                this.mSceneManager = pSceneManager;
                mMoodName = null;
                mMoodRest = null;
                mMoodPhoneme = null;
                mMoodBlink = null;
                this.mMoodMaxWeight = 1f;
                this.mAnimations2RemoveID = 0;
                // Must be set before _initialise, which derives every wrapper's blend times from
                // it.
                this.mFadeTimeSec = pFadeTimeSec;
                this.mHasBlinkAnimation = false;
                this.mBlinkEnabled = true;
                this.mMinSecondsBetweenBlinks = pBlinkMinSec;
                this.mMaxSecondsBetweenBlinks = pBlinkMaxSec;
                // Both countdowns start at random values so that characters created together do
                // not blink or gesture in step.
                this.mTimeToNextBlinkAnimation = this._getRandomBetween(this.mMinSecondsBetweenBlinks, this.mMaxSecondsBetweenBlinks);
                this.mMinSecondsBetweenGestures = pAutGestureMinSec;
                this.mMaxSecondsBetweenGestures = pAutGestureMaxSec;
                this.mAutGesturesEnabled = false;
                this.mLastAutomaticGestureIndex = -1;
                this.mTimeToNextGestureAnimation = this._getRandomBetween(this.mMinSecondsBetweenGestures, this.mMaxSecondsBetweenGestures);
                this.mDefaultAutomaticGestures = new List<string>();
                mTalkTimeSec = 0f;
                mTalkList = new LinkedList<PhonemeData>();
                mLastTalkNode = null;
                // The collections above must exist before this call, because _initialise fills the
                // table and sets the blink and phoneme flags.
                this._initialise(pSceneManager, pEntity);
                this.mLastIdleTimeposition = null;
                this.mIdleSpeed = 1f;
                // The initial context is assigned directly, bypassing the Context setter. Idles
                // are then enabled only if an animation named "idle_default" exists.
                this.mCurrentIdleContext = "idle_default";
                this.mHasIdleAnimations = false;
                foreach (AnimationWrapper aw in this.mAnimationName2Wrapper.Values)
                {
                    this.mHasIdleAnimations |= aw.AnimationType == AnimationTypeSpecifier.Idle;
                }
                if (!this.mAnimationName2Wrapper.ContainsKey(this.mCurrentIdleContext))
                {
                    this.mHasIdleAnimations = false;
                }
                System.Console.WriteLine("[+" + (System.DateTime.Now.Ticks - start) / 10000 + " ms.] AnimationBlender for Entity " + pEntity.Name + " built.");
            }
            catch (Exception exc)
            {
                System.Console.WriteLine("Error when creating AnimationBlender: " + exc.ToString());
            }
        }

        // Serialisierung für Animationsablage:
        protected AnimationBlender(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : this(Location.ActiveLocation.SceneManager, Location.ActiveLocation.SceneManager.GetEntity(info.GetString("id")))
        {
            // A fresh blender is first built for the entity with the saved "id" in the active
            // location's scene manager, and the saved values then overwrite its defaults. Mood,
            // talk and the active gesture list are not stored, so a restored blender starts
            // without a mood, silent, and without gestures until StartAutomaticGestures is called.
            try
            {
                this.mBlinkEnabled = info.GetBoolean("mBlinkEnabled");
                this.mCurrentIdleContext = info.GetString("mCurrentIdleContext");
                this.mLastIdleTimeposition = (float?)info.GetValue("mLastIdleTimeposition", typeof(float?));
                this.mIdleSpeed = info.GetSingle("mIdleSpeed");
                this.mHasIdleAnimations = info.GetBoolean("mHasIdleAnimations");
                this.mDefaultAutomaticGestures = (IList<string>)info.GetValue("mDefaultAutomaticGestures", typeof(IList<string>));
                this.mMinSecondsBetweenGestures = info.GetSingle("mMinSecondsBetweenGestures");
                this.mMaxSecondsBetweenGestures = info.GetSingle("mMaxSecondsBetweenGestures");
                this.mAutGesturesEnabled = info.GetBoolean("mAutGesturesEnabled");

                // The base constructor leaves mCurrentAnimations empty, so re-adding enabled
                // wrappers cannot create duplicates.
                List<AnimationWrapperSerialization> mA = (List<AnimationWrapperSerialization>)info.GetValue("wrappers", typeof(List<AnimationWrapperSerialization>));
                foreach (AnimationWrapperSerialization awS in mA)
                {
                    try
                    {
                        // A saved name the entity no longer has throws here. It is logged, and
                        // only that wrapper is skipped.
                        AnimationWrapper aw = this[awS.animationName];
                        aw.TargetWeight = awS.targetWeight;
                        aw.Speed = awS.speed;
                        aw.AnimationType = awS.animationType;
                        aw.CurrentlyAnimated = awS.currentlyAnimated;
                        aw.BlendTimeSecIn = awS.blendTimeSecIn;
                        aw.BlendTimeSecOut = awS.blendTimeSecOut;
                        aw.IsAutomaticallyRemoved = awS.isAutomaticallyRemoved;
                        aw.Ignore = awS.ignore;
                        aw.Loop = awS.loop;
                        aw.TimePosition = awS.timePosition;
                        aw.Weight = awS.weight;
                        aw.Enabled = awS.enabled;
                        if (awS.enabled)
                            this.mCurrentAnimations.Add(aw);
                    }
                    catch (Exception exc)
                    {
                        System.Console.WriteLine("Error when loading AnimationWrapper " + awS.animationName + ": " + exc.ToString());
                    }
                }
            }
            catch (Exception exc)
            {
                System.Console.WriteLine("Error when loading AnimationBlender: " + exc.ToString());
            }
        }
        /// <summary>
        /// The keys written here must match the ones the serialization constructor reads.
        /// </summary>
        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            info.AddValue("id", this.mAssociatedEntity.Name);
            info.AddValue("mBlinkEnabled", this.mBlinkEnabled);
            info.AddValue("mCurrentIdleContext", this.mCurrentIdleContext);
            info.AddValue("mLastIdleTimeposition", this.mLastIdleTimeposition);
            info.AddValue("mIdleSpeed", this.mIdleSpeed);
            info.AddValue("mHasIdleAnimations", this.mHasIdleAnimations);
            info.AddValue("mDefaultAutomaticGestures", this.mDefaultAutomaticGestures);
            info.AddValue("mMinSecondsBetweenGestures", this.mMinSecondsBetweenGestures);
            info.AddValue("mMaxSecondsBetweenGestures", this.mMaxSecondsBetweenGestures);
            info.AddValue("mAutGesturesEnabled", this.mAutGesturesEnabled);
            List<AnimationWrapperSerialization> mL = new List<AnimationWrapperSerialization>(mAnimationName2Wrapper.Count);
            foreach (KeyValuePair<string, AnimationWrapper> aw in this.mAnimationName2Wrapper)
            {
                // Temporary clones are skipped because their skeleton animations do not exist
                // after a restore.
                if (!aw.Key.StartsWith(TEMPORARY_ANIMATION_PREFIX))
                {
                    AnimationWrapper mAw = aw.Value;
                    AnimationWrapperSerialization mSerAnW = new AnimationWrapperSerialization();
                    mSerAnW.animationName = aw.Key;
                    mSerAnW.targetWeight = mAw.TargetWeight;
                    mSerAnW.speed = mAw.Speed;
                    mSerAnW.animationType = mAw.AnimationType;
                    mSerAnW.currentlyAnimated = mAw.CurrentlyAnimated;
                    mSerAnW.blendTimeSecIn = mAw.BlendTimeSecIn;
                    mSerAnW.blendTimeSecOut = mAw.BlendTimeSecOut;
                    mSerAnW.isAutomaticallyRemoved = mAw.IsAutomaticallyRemoved;
                    mSerAnW.ignore = mAw.Ignore;
                    mSerAnW.loop = mAw.Loop;
                    mSerAnW.timePosition = mAw.TimePosition;
                    mSerAnW.weight = mAw.Weight;
                    mSerAnW.enabled = mAw.Enabled;
                    mL.Add(mSerAnW);
                }
            }
            info.AddValue("wrappers", mL);
        }
    }
}
