/*
 * Drives where a game object's head and eyes look, and can turn its whole body toward what it
 * looks at. String ids are turned into targets through the Python instance and kept in two lists,
 * fixations and general interests. Whichever list was set last is handed to the NeckBoneController
 * as its targets. When turns are allowed, a Turn rotates the body toward the first fixation, and
 * Advance keeps that Turn aimed at the fixation's current position each frame before adding time
 * to the controller. Serialization stores the controller's angle settings, both lists and the
 * controller's current targets, and rebuilds the controller from them on load.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

using Mogre;

using Ceville.WELTEREN;
using Ceville.Animation;
using Ceville.Actions;


namespace Ceville.GameObjects {
    [Serializable]
    public class LookatFacet : BaseFacet, IAdvancingFacet, ISerializable {
        /// <summary>
        /// The location is used only for its SceneManager when the neck bone controller is built.
        /// </summary>
        private readonly Location location;
        private readonly MeshFacet posFac;
        private readonly AnimationBlender blender;
        private readonly NeckBoneController welteren;
        private bool allowTurns;
        /// <summary>
        /// The body turn in progress toward the first fixation, or null when none is running.
        /// </summary>
        private Turn turn;

        /// <summary>
        /// The orientation at the end of the previous Advance. A difference means something else
        /// rotated the object since then.
        /// </summary>
        private Quaternion myLastOrientation;
        /// <summary>
        /// Every SetInterests call sets this, so SetGeneralInterests resets it to false even while
        /// a fixation is held.
        /// </summary>
        private bool turnTowardsFixation;

        public LookatFacet(string id) : this(id,true) {}
        public LookatFacet(string id, bool allowTurns) : this(id, allowTurns, null, null, null) {}

        /// <summary>
        /// Null angle or threshold arguments are passed on unchanged to NeckBoneController.
        /// myLastOrientation starts at the current orientation, so the first Advance does not see a
        /// change.
        /// </summary>
        public LookatFacet(string id,bool allowTurns, Vector2? headDegrees, Vector2? eyeDegrees, float? threshold) : base(id) {
            this.location = Location.ActiveLocation;
            GameObject go = GameObject.Get(id);
            posFac = go.GetFacet<MeshFacet>();
            blender = go.GetFacet<AnimationFacet>().AnimationBlender;
            myLastOrientation = posFac.Orientation;
            try {
                welteren = new NeckBoneController(location.SceneManager,id,headDegrees,eyeDegrees,threshold);
                // This shares the list instance with welteren. Field initializers have already run, so
                // it is never null here.
                welteren.MTargets = generalInterests;
            }
            catch (Exception) {
                Console.WriteLine("Error when creating neckbone controller for " + id);
                // On failure the facet removes itself and welteren stays null. Dispose checks for that.
                GameObject.Get(id).RemoveFacet(this,typeof(IAdvancingFacet));
            }
            // This is assigned even when the controller could not be created.
            this.allowTurns = allowTurns;
        }

        public NeckBoneController Welteren {
            get { return welteren; }
        }

        public bool AllowTurns {
            get { return allowTurns; }
            // Switching turns off breaks a running turn, and any real change drops the turn
            // reference.
            set {
                if (allowTurns == value)
                    return;
                if (turn != null && !value)
                    turn.Break(true);
                turn = null;
                allowTurns = value;
            }
        }


        private bool active = true;
        public bool Active {
            get {
                return active;
            }
            set {
                // ClearFixation runs before active becomes false, because it returns early once
                // the facet is inactive.
                if (value == false)
                    ClearFixation();
                active = value;
                welteren.SetActive(active);
                if (active == false) {
                    // Setting Active back to true does not restore targets; they stay empty until
                    // SetFixation or SetGeneralInterests is called.
                    welteren.MTargets = new TargetOfInterest[0];
                    welteren.LooseCurrentInterest();
                }
            }
        }

        /// <summary>
        /// Only the first fixation is used for turning and in Advance.
        /// </summary>
        private IList<TargetOfInterest> fixations = new List<TargetOfInterest>();
        private IList<TargetOfInterest> generalInterests = new List<TargetOfInterest>();

        public void SetFixation(bool turnTowardsFixation, bool forceInitialTurn, params String[] interests) {
            // An array implements IList, so the params array can be passed straight on.
            SetFixation(turnTowardsFixation, forceInitialTurn, (IList<String>) interests);
        }

        public void SetFixation(bool turnTowardsFixation, bool forceInitialTurn, IList<String> newFixations) {
            if (!Active)
                return;
            // This breaks any running turn and resets the controller to the general interests
            // before the new fixations replace them.
            ClearFixation();
            SetInterests(ref fixations, turnTowardsFixation, forceInitialTurn, ConvertAll<String, TargetOfInterest>(newFixations, CreateFixation));
        }

        public void SetGeneralInterests(params String[] interests) {
            SetGeneralInterests((IList<String>) interests);
        }

        public void SetGeneralInterests(IList<String> newGeneralInterests) {
            if (!Active)
                return;
            // The old instance is emptied and then replaced by the converted list in SetInterests.
            generalInterests.Clear();
            SetInterests(ref generalInterests, false, false, ConvertAll<String, TargetOfInterest>(newGeneralInterests, CreateCasualInterest));
        }

        public void ClearFixation() {
            if (!Active)
                return;
            fixations.Clear();
            welteren.MTargets = generalInterests;
            welteren.LooseCurrentInterest();
            if (turn != null)
                turn.Break(true);
            turn = null;
        }

        private static TargetOfInterest CreateFixation(String id) {
            return (TargetOfInterest) Python.Instance.Call("Fixation",null,id);
        }
        private static TargetOfInterest CreateCasualInterest(String id) {
            return (TargetOfInterest) Python.Instance.Call("CasualInterest", null, id);
        }

        /// <summary>
        /// A null source gives an empty list. Null entries, and null results from the converter,
        /// are skipped, so the result may be shorter than the source.
        /// </summary>
        private static IList<T> ConvertAll<S,T>(IList<S> source, Converter<S,T> converter) {
            if (source == null)
                return new List<T>();
            List<T> result = new List<T>(source.Count);
            foreach (S instance in source) {
                if (instance != null) {
                    T newInstance = converter(instance);
                    if (newInstance != null)
                        result.Add(newInstance);
                }
            }
            return result;
        }

        /// <summary>
        /// Conflicting or unsupported arguments are only logged, and processing continues. For
        /// example, turnTowardsInterests with two targets logs the warning and still aims at
        /// newList[0].
        /// </summary>
        private void SetInterests(ref IList<TargetOfInterest> targetList, bool turnTowardsInterests, bool forceInitialTurn, IList<TargetOfInterest> newList) {
            if (turnTowardsInterests == false) {
                if (forceInitialTurn)
                    Console.WriteLine("LookatFacet(" + Id + ").SetInterests: Conflicting parameters given");
            }
            this.turnTowardsFixation = turnTowardsInterests;
            targetList = newList;
            // Whichever list was set last becomes welteren's targets. Setting general interests while a
            // fixation is held makes welteren follow the casual ones.
            welteren.MTargets = newList;
            if (turnTowardsInterests && newList.Count > 1)
                Console.WriteLine("LookatFacet(" + Id + ").SetInterests: turnTowardsInterests was set, but more than one interest was delivered - that doesn't work ATM.");
            if (allowTurns) {
                if (turnTowardsInterests && newList.Count > 0) {
                    // A turn starts only if it is forced or the first target is out of view. A
                    // target already in view gets only head and eye movement.
                    if (forceInitialTurn || !welteren.IsInView(newList[0])) {
                        turn = Turn.ToWorldPosition(Id, newList[0].GetGlobalPosition());
                    }
                }
            }
        }

        public void Advance(float time) {
            // While invisible, nothing advances, including welteren's time.
            if (!posFac.Visible)
                return;
            // On every visible frame the controller's active flag is set from the blender's
            // suppression flag.
            welteren.SetActive(!blender.SuppressWelteren);
            // Without a scene node there is no orientation to use, so the controller gets no time
            // this frame.
            if (posFac.SceneNodeInt == null)
                return;
            bool orientationChanged = posFac.Orientation != myLastOrientation;
            // When the object was rotated from outside this frame, the fixation turn neither
            // advances nor starts.
            if (!orientationChanged && fixations.Count > 0) {
                if (turn != null) {
                    Vector3 fixationPos = fixations[0].GetGlobalPosition();
                    Quaternion newQuaternion = turn.CalculateOrientationByPosition(fixationPos);
                    // The end orientation is recomputed from the fixation's position each frame,
                    // so the turn follows a moving target.
                    if (newQuaternion != turn.EndQuaternion)
                        turn.SetEndQuaternionDONOTUSE(newQuaternion);
                    // Turn.Advance takes the time by ref, so it gets a copy. welteren.AddTime below
                    // still receives the full frame time.
                    float tempTime = time;
                    ActionResult res = turn.Advance(ref tempTime);
                    if (res != null) {
                        Console.WriteLine("ERROR in LookatFacet.Advance: internal Turn yielded a sub action, which we aren't prepared to process!");
                    }
                    // Once the turn ends, the next frame may start a new one if the fixation has
                    // left the view.
                    if (turn.Ended) {
                        turn = null;
                    }
                }
                else if (!orientationChanged && turnTowardsFixation && allowTurns && !welteren.IsInView(fixations[0])) {
                    turn = Turn.ToWorldPosition(Id,fixations[0].GetGlobalPosition());
                }
            }
            welteren.AddTime(time);
            // This is recorded after the turn has advanced, so the turn's own rotation is not
            // taken for an outside change next frame.
            myLastOrientation = posFac.Orientation;
        }

        /// <summary>
        /// Returns false only when the object has no LookatFacet. It returns true even when
        /// SetFixation does nothing because the facet is inactive.
        /// </summary>
        public static bool TrySetFixation(string id,bool turnTowardsFixation, bool forceInitialTurn, IList<String> fixations) {
            LookatFacet facet = GameObject.Get(id).GetFacet<LookatFacet>();
            if (facet == null)
                return false;
            facet.SetFixation(turnTowardsFixation, forceInitialTurn, fixations);
            return true;
        }

        #region IDisposable Members

        public override void Dispose() {
            if (welteren != null)
                welteren.Dispose();
        }

        #endregion

        #region ISerializable Members

        /// <summary>
        /// Field initializers run first here too, so if an exception stops restoration, fixations
        /// and generalInterests stay empty lists. The exception is logged and not rethrown. The
        /// location comes from the one being loaded.
        /// </summary>
        protected LookatFacet(SerializationInfo info, StreamingContext context) : base(info.GetString("id")) {
            try {
                location = Location.CurrentlyLoadingLocation;
                GameObject go = GameObject.Get(Id);
                posFac = go.GetFacet<MeshFacet>();
                blender = go.GetFacet<AnimationFacet>().AnimationBlender;
                // Without a scene node, myLastOrientation keeps its default value.
                if (posFac.SceneNodeInt != null)
                    myLastOrientation = posFac.Orientation;
                allowTurns = info.GetBoolean("allowTurns");
                turnTowardsFixation = info.GetBoolean("turnTowardsFixation");
                welteren = new NeckBoneController(location.SceneManager, Id,
                                             (Vector2)info.GetValue("headDegrees", typeof(Vector2)),
                                             (Vector2)info.GetValue("eyeDegrees", typeof(Vector2)),
                                             info.GetSingle("threshold"));
                fixations = (IList<TargetOfInterest>) info.GetValue("fixations", typeof (IList<TargetOfInterest>));
                generalInterests = (IList<TargetOfInterest>) info.GetValue("generalInterests", typeof (IList<TargetOfInterest>));

                welteren.MTargets = (IEnumerable<TargetOfInterest>) info.GetValue("welterenTargets", typeof (IEnumerable<TargetOfInterest>));
                // A running turn is not saved, so after loading a body turn starts again only
                // through Advance or a new fixation.
                turn = null;

                // Active is assigned last because its setter calls into welteren. When false, it
                // replaces welteren's targets with an empty array, so it must follow the restored
                // targets.
                Active = info.GetBoolean("active");
            }
            catch (Exception exc) {
                Console.WriteLine("Error during deserialization of LookAtFacet: " + exc.ToString());
            }
        }

        /// <summary>
        /// Every key written here must match a key read by the deserialization constructor.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context) {
            info.AddValue("id", Id);
            info.AddValue("allowTurns", allowTurns);
            info.AddValue("turnTowardsFixation", turnTowardsFixation);
            info.AddValue("headDegrees", welteren.MHeadEllipseDegree);
            info.AddValue("eyeDegrees", welteren.MEyesEllipseDegree);
            info.AddValue("threshold", welteren.TriggerThreshold);
            info.AddValue("fixations", fixations);
            info.AddValue("generalInterests", generalInterests);
            // The controller's targets are saved on their own, because they may be either list or
            // the empty array set on deactivation.
            info.AddValue("welterenTargets", welteren.MTargets);
            info.AddValue("active", active);
        }

        #endregion
    }
}
