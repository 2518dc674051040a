/*
 * Moves one character along a path as a staged action: a constructor resolves defaults and builds
 * the path through Prepare, then each call to Advance spends the frame's time across a start
 * delay, a turn toward the path, walking along it, an optional end turn and teardown. The stage
 * byte carries progress between calls, and time is passed by reference so time a stage does not
 * use flows into the next stage within the same call. While walking, the character's position and
 * orientation are written to its world-position facet, footstep sounds play at two points of each
 * animation cycle, and Python-defined trigger areas can remove themselves or interrupt the move. A
 * static table shared by all moves remembers a character's move type once a move changes it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;

using Ceville.Pathfinding;
using Ceville.GameObjects;
using Ceville.Animation;
using System.Runtime.InteropServices;
using Ceville.Sound;
using IronPython.Runtime.Operations;
using IronPython.Runtime;
using Mogre;

namespace Ceville.Actions
{
    /// <summary>
    /// Both a path-following action and an interaction; Break can end it at any stage, after which
    /// Finished reads true.
    /// </summary>
    public class Move : IAction, IInteraction
    {
        /// <summary>
        /// Ends with a directory separator so a file name can be appended directly, as in the Stone
        /// case below.
        /// </summary>
        private static readonly string SoundFXBasePath = System.IO.Path.Combine("shared", "sounds", "fx", "walk_sounds") + System.IO.Path.DirectorySeparatorChar;

        #region Misc. Static Value

        /// <summary>
        /// Random object used for determining the walking sound of a given character.
        /// </summary>
        private static Random RAND = new Random();

        /// <summary>
        /// The move type of each character that a move changed at its end (e.g. limping). A move
        /// given no animation uses it, or "walk".
        /// </summary>
        private static Dictionary<string, string> moveTypes = new Dictionary<string, string>();

        /// <summary>
        /// Given a walkable ground, this method will return the filename of the file to play for the walking sound for a given character.
        /// </summary>
        /// <param name="pWalkableType">The type of ground the character is walking on.</param>
        /// <param name="pCharacterId">The id of the character that is walking.</param>
        /// <returns>Returns the filename of the file to play for the walking sound.</returns>
        public static string GetWalkSoundFilenameFromGroundType(WalkableGroundType pWalkableType, string pCharacterId)
        {
            string result = SoundFXBasePath;
            switch (pWalkableType)
            {
                case WalkableGroundType.Stone:
                    // The upper bound of Next is exclusive, so this picks stone_1 to stone_5,
                    // giving for example shared/sounds/fx/walk_sounds/stone_3.wav.
                    result += "stone_" + RAND.Next(1, 6);
                    break;
                case WalkableGroundType.Wood:
                    result += "wood_" + RAND.Next(1, 7);
                    break;
                case WalkableGroundType.Carpet:
                    result += "carpet_" + RAND.Next(1, 6);
                    break;
                case WalkableGroundType.Sand:
                    result += "sand_" + RAND.Next(1, 8);
                    break;
                case WalkableGroundType.Pebbles:
                    result += "pebbles_" + RAND.Next(1, 9);
                    break;
                case WalkableGroundType.Straw:
                    result += "straw_" + RAND.Next(1, 8);
                    break;
                case WalkableGroundType.Grass:
                    result += "straw_" + RAND.Next(1, 6);
                    break;
                case WalkableGroundType.Mud:
                    result += "straw_" + RAND.Next(1, 6);
                    break;
                // Unknown ground gives null instead of a file name, and Advance then plays no
                // footstep; any value not listed here throws.
                case WalkableGroundType.Unknown:
                    return null;
                default:
                    throw new Exception("GetWalkSoundFilenameFromGroundType:: wrong walkable type provided: " + pWalkableType);
            }
            result += ".wav";

            return result;
        }

        #endregion

        /// <summary>
        /// Fallback speed when neither the caller nor the Python moveSpeeds table gives one.
        /// </summary>
        public const float DEFAULT_MOVE_SPEED = 40;

        /// <summary>
        /// Added to the target's radius by the approach constructor, so the character stops this
        /// far outside the target.
        /// </summary>
        const float DEFAULT_APPROACH_DISTANCE = 3f;

        private string id;
        private Vector3 destination;
        private Vector3[] points;
        private string animationName;
        private float? animationSpeed;

        /// <summary>
        /// Animation time position seen in the previous walking step; comparing it with the current
        /// one detects when the cycle crosses a footstep point.
        /// </summary>
        private float mWalkSoundLastTimeposition = 0;

        #region Per-move-plan data

        // nominal data
        private float characterSpeed;
        /// <summary>
        /// Passed to the pathfinder inverted.
        /// </summary>
        private bool respectWalkableBounds;
        /// <summary>
        /// When set, this wins over endLookat when the end turn is set up.
        /// </summary>
        private Quaternion? endOrientation;
        private string endLookat;
        /// <summary>
        /// Distance to stop short of the destination, passed to the pathfinder; zero by default.
        /// </summary>
        private float keepDistance;
        private bool distanceIsToActualPath;
        private bool fadeOutAnimation;
        private bool respectTriggerAreas;
        private string pathfinderContext;
        /// <summary>
        /// Multiplied after the look-at rotation onto every orientation this move writes and onto
        /// PathEndOrientation; identity by default.
        /// </summary>
        private Quaternion front;
        /// <summary>
        /// When not null, overrides the ground type the path reports for footstep sounds.
        /// </summary>
        private WalkableGroundType? groundType;
        /// <summary>
        /// Stored into moveTypes at teardown.
        /// </summary>
        private string movetypeAfter;

        // object references
        private IWorldpositionFacet posFac;
        private AnimationBlender blender;

        // data access helpers
        internal bool scripted;
        private bool interrupted;
        /// <summary>
        /// Read only by ToString.
        /// </summary>
        private Object[] constructorParameters;

        #endregion

        #region Per-move-execution data

        // volative data
        private AnimationAlongPath path;
        /// <summary>
        /// 0 waits out initialDelay, 1 runs the initial turn, 2 starts the move animation, 3
        /// follows the path, 4 sets up the end turn, 5 runs it, 6 tears down; Break sets 255, which
        /// matches no stage.
        /// </summary>
        private byte stage;
        private Vector3 origin;
        /// <summary>
        /// Zero unless a SetInitialDelay method is called, in which case the first Advance ends the
        /// delay at once and passes its whole time on.
        /// </summary>
        private float initialDelay;

        // action references
        private Turn initialTurn, exitialTurn;
        /// <summary>
        /// Read from the Python Actions module in Prepare; entries are deleted from it in place
        /// when their function asks.
        /// </summary>
        private PythonList triggerAreas;
        private PythonGenerator actionPlayer;

        #endregion

        #region Constructors

        internal bool Interrupted
        {
            get { return interrupted; }
        }

        /// <summary>
        /// Walks to the named object's look-at point, stops its radius plus
        /// DEFAULT_APPROACH_DISTANCE away (radius 2 gives 5), and through endLookat turns to face
        /// it at the end.
        /// </summary>
        public Move(string id, string approach)
            : this(id, GameObject.Get(approach).GetFacet<IWorldpositionFacet>().LookAtPoint, null, null, null, GameObject.Get(approach).GetFacet<IWorldpositionFacet>().Radius + DEFAULT_APPROACH_DISTANCE, null, null, null, respectTriggerAreas: null, null, null, null, null, null)
        {
            constructorParameters = new object[] { id, approach };

            // Set after the chained constructor has already run Prepare, which does not read
            // endLookat.
            this.endLookat = approach;
        }

        /// <summary>
        /// Walks to a point with every other setting at its default: speed from the tables, no end
        /// orientation, trigger areas ignored.
        /// </summary>
        public Move(string id, Vector3 pos)
            : this(id, pos, null, null, null, null, null, null, null, respectTriggerAreas: null, null, null, null, null, null)
        {
            constructorParameters = new object[] { id, pos };
        }

        public Move(string id, Vector3 pos, Quaternion quat)
            : this(id, pos, null, null, null, null, null, null, quat, respectTriggerAreas: null, null, null, null, null, null)
        {
            constructorParameters = new object[] { id, pos, quat };
        }

        /// <summary>
        /// Forwards every setting except respectTriggerAreas, which stays off here, then keeps
        /// movetypeAfter for teardown.
        /// </summary>
        public Move(string id, Vector3 pos, [Optional] string animation, [Optional] float? speed, [Optional] bool? respectBounds, [Optional] float? keepDistance, [Optional] bool? distanceIsToActualPath, [Optional] bool? fadeOut, [Optional] Quaternion? quat, [Optional] string context, [Optional] Quaternion? front, [Optional] float? angle, [Optional] float? animationSpeed, [Optional] WalkableGroundType? groundType, [Optional] string movetypeAfter)
            : this(id, pos, animation, speed, respectBounds, keepDistance, distanceIsToActualPath, fadeOut, quat, null, context, front, angle, animationSpeed, groundType)
        {
            // Replaces the list recorded by the chained constructor so ToString shows the
            // arguments given here.
            constructorParameters = new object[] { id, pos, animation, speed, respectBounds, keepDistance, distanceIsToActualPath, fadeOut, quat, context, front, angle, animationSpeed, groundType };
            this.movetypeAfter = movetypeAfter;
        }

        /// <summary>
        /// Starts at -1 so the first path descriptor sends its velocity to the blender.
        /// </summary>
        private float previousVelocity = -1;

        internal Move(string id, Vector3 pos, String animation, float? speed, bool? respectBounds, float? keepDistance, bool? distanceIsToActualPath, bool? fadeOut, Quaternion? quat, bool? respectTriggerAreas, string context, Quaternion? front, float? angle, float? animationSpeed, WalkableGroundType? groundType)
        {
            constructorParameters = new object[] { id, pos, animation, speed, respectBounds, keepDistance, distanceIsToActualPath, fadeOut, quat, respectTriggerAreas, context, front, angle, groundType };
            this.id = id;
            destination = pos;
            points = null;

            // 1. Set Parameters to a default value
            respectWalkableBounds = respectBounds ?? false;
            // An explicit quaternion wins; otherwise angle is read as degrees about the Y axis,
            // e.g. 90 gives a quarter turn; with neither, no end orientation is set.
            endOrientation = quat ?? (angle == null ? null : (Quaternion?)new Quaternion(new Radian(new Degree(angle.Value)), Vector3.UNIT_Y));
            this.keepDistance = keepDistance ?? 0f;
            this.distanceIsToActualPath = distanceIsToActualPath ?? false;
            // Without an animation the character's stored move type is used, or "walk".
            this.animationName = animation ?? GetMoveType(id);
            // Speed comes from the argument, then moveSpeeds for this character and animation,
            // then DEFAULT_MOVE_SPEED; the lookup needs animationName, so that is set first.
            this.characterSpeed = speed ?? this.GetCharacterMoveSpeed(id, this.animationName) ?? DEFAULT_MOVE_SPEED;
            this.fadeOutAnimation = fadeOut ?? true;
            this.respectTriggerAreas = respectTriggerAreas ?? false;
            this.pathfinderContext = context;
            this.front = front ?? Quaternion.IDENTITY;
            this.animationSpeed = animationSpeed;
            this.groundType = groundType;
            GameObject go = GameObject.Get(id);
            posFac = go.GetFacet<IWorldpositionFacet>();
            AnimationFacet af = go.GetFacet<AnimationFacet>();
            // Without an animation facet blender stays null and every animation and footstep step
            // in Advance is skipped.
            blender = af == null ? null : af.AnimationBlender;
            
            // Prepare reads posFac, destination and characterSpeed, all set above.
            Prepare();
        }

        public Move(string id, [Optional] string animation, [Optional] float? speed, bool? fadeOut, [Optional] Quaternion? quat, Quaternion? front, params Vector3[] points)
            : this(id, animation, speed, fadeOut, quat, front, null, points)
        {
        }

        /// <summary>
        /// Follows the given points in order instead of asking the pathfinder; the last point is
        /// the destination, so an empty array throws at its index.
        /// </summary>
        public Move(string id, [Optional] string animation, [Optional] float? speed, bool? fadeOut, [Optional] Quaternion? quat, Quaternion? front, WalkableGroundType? groundType, params Vector3[] points)
        {
            // Slots six onward hold the points, after the six fixed arguments.
            constructorParameters = new object[6 + points.Length];
            constructorParameters[0] = id;
            constructorParameters[1] = animation;
            constructorParameters[2] = speed;
            constructorParameters[3] = fadeOut;
            constructorParameters[4] = quat;
            constructorParameters[5] = front;
            for (int i = 0; i < points.Length; i++)
            {
                constructorParameters[i + 6] = points[i];
            }

            this.respectWalkableBounds = false;
            this.keepDistance = 0;
            this.distanceIsToActualPath = false;
            this.respectTriggerAreas = false;
            this.pathfinderContext = null;
            this.groundType = groundType;

            this.id = id;
            destination = points[points.Length - 1];

            this.points = points;
            this.endOrientation = quat;
            this.animationName = animation ?? GetMoveType(id);
            this.characterSpeed = speed ?? this.GetCharacterMoveSpeed(id, this.animationName) ?? DEFAULT_MOVE_SPEED;
            this.fadeOutAnimation = fadeOut ?? true;
            this.front = front ?? Quaternion.IDENTITY;
            GameObject go = GameObject.Get(id);
            posFac = go.GetFacet<IWorldpositionFacet>();
            AnimationFacet af = go.GetFacet<AnimationFacet>();
            blender = af == null ? null : af.AnimationBlender;

            Prepare();
        }

        /// <summary>
        /// Stores the start position and either ends early at stage 4 or builds the path and an
        /// initial turn toward the path's start tangent.
        /// </summary>
        private void Prepare()
        {
            origin = posFac.Position;
            // A squared distance under 0.1 is a distance under about 0.32, e.g. from (0,0,0) to
            // (0.3,0,0) gives 0.09, so stage 4 skips delay, turn and walking and only an end turn
            // can remain.
            if ((destination - origin).SquaredLength < 0.1f)
            {
                stage = 4;
                return;
            }

            PreparePath();
            if (path == null)
            {
                // Same shortcut when no path was built.
                Console.WriteLine("No path!");
                stage = 4;
                return;
            }

            triggerAreas = Python.Instance.Get<PythonList>("triggerAreas", "Actions");
            Vector3 startTangent = path.GetStartTangent();
            // Only the tangent's x and z are used, so the turn is about the vertical axis.
            initialTurn = new Turn(id, new Vector2(startTangent.x, startTangent.z), front, animationName);
        }

        /// <summary>
        /// Called from Prepare and again from Advance when the character moved during the delay; a
        /// point list bypasses the pathfinder.
        /// </summary>
        private void PreparePath()
        {
            if (points == null)
                path = Location.ActiveLocation.Pathfinder.GetShortestPath(characterSpeed, origin, destination, keepDistance, distanceIsToActualPath, !respectWalkableBounds, pathfinderContext);
            else
                path = new AnimationAlongPath(null, points, characterSpeed, 0, 0);
        }

        #endregion


        public float SecondsToEndOfMove
        {
            // Counts remaining path time while stage is at most 3 and the initial turn's time
            // while at most 1; delay and end turn are left out. Example: stage 1 with 2 s of path
            // and 0.5 s of turn gives 2.5.
            get { return (stage <= (byte)3 && path != null ? path.SecondsToEnd : 0) + (stage <= (byte)1 && initialTurn != null ? initialTurn.SecondsToEnd : 0); }
        }

        public string Character { get { return id; } }
        public Vector3 Destination { get { return destination; } }
        public float KeepDistance { get { return keepDistance; } }
        public string EndLookat { set { endLookat = value; } }

        public Vector3 PathEndPosition
        {
            // Falls back to where the character stands when there is no usable path.
            get { return path == null || path.Invalid ? posFac.Position : path.GetEndPosition(); }
        }

        public Quaternion PathEndOrientation
        {
            get
            { 
                if (path == null || path.Invalid)
                    return posFac.Orientation;
                Vector3 tangent = path.GetEndTangent();
                // Same rule Advance uses while walking: look along the end tangent in XZ, then
                // apply front.
                return Turn.GetNormalizedLookatQuaternion(new Vector2(tangent.x, tangent.z)) * front;
            }
        }

        private static string GetMoveType(string id)
        {
            string moveType;
            // The table is static, so a move type set by one move's movetypeAfter carries over to
            // later moves of the same character.
            return moveTypes.TryGetValue(id, out moveType) ? moveType : "walk";
        }

        private float? GetCharacterMoveSpeed(string id, string animation)
        {
            // Looks up moveSpeeds[id][animation]; a missing character or animation gives null so
            // the caller falls back.
            PythonDictionary speeds = Python.Instance.Get<PythonDictionary>("moveSpeeds", "Actions");
            PythonDictionary sceneSpeeds = (PythonDictionary)speeds.get(id, null);
            if (sceneSpeeds == null)
                return null;
            object value = sceneSpeeds.get(animation, null);
            if(value == null)
                return null;
            return Python.AsFloat(value);
        }

        /// <summary>
        /// Runs as many stages as the given time allows in one call; each stage leaves in time what
        /// it did not use, and a non-positive time on return means the frame was spent. A non-null
        /// result from a turn is handed straight back.
        /// </summary>
        public ActionResult Advance(ref float time)
        {
            try
            {
                // A zero step is answered with -1 and no work.
                if (time == 0)
                {
                    time = -1;
                    return null;
                }
                // initial delay
                if (stage == 0)
                {
                    // Example: a delay of 0.25 and a step of 0.1 leave 0.15 to wait and time
                    // -0.15, so the call returns; a next step of 0.2 leaves -0.05, so time becomes
                    // 0.05 and the rest of this call uses it.
                    initialDelay -= time;
                    time = -initialDelay;
                    if (initialDelay < 0)
                    {
                        // If the character was moved by more than about 0.32 during the delay, the
                        // path is rebuilt from where it now stands.
                        if ((posFac.Position - origin).SquaredLength > 0.1)
                        {
                            // re-calculate new path
                            origin = posFac.Position;
                            PreparePath();
                            if (path == null)
                            {
                                Console.WriteLine("No path anymore!");
                                // Stage 3 plus the increment below gives stage 4, skipping the
                                // turn and walking.
                                stage = 3;
                            }                            
                        }
                        stage++;
                    }
                    else
                    {
                        return null;
                    }
                }

                // initial turn
                if (stage == 1)
                {
                    ActionResult rs1 = initialTurn.Advance(ref time);
                    // Stops while the turn still needs time or reports a result, resuming at stage
                    // 1 on the next call.
                    if (time <= 0 || rs1 != null)
                    {
                        return rs1;
                    }
                    stage++;
                }

                // keep in ready state for one frame
                if (stage == 2)
                {
                    // An empty animation name turns off all blender work in this move.
                    if (blender != null && animationName != string.Empty) blender.AddAnimation(animationName, this.animationSpeed, false);
                    stage++;
                }

                // Do the movement
                if (stage == 3)
                {
                    // The descriptor gives the new position, look direction, velocity, ground type
                    // and the time this step did not need.
                    AnimationAlongPath.PathDescriptor desc = path.Advance(time);
                    if (desc != null)
                    {
                        // The blender is updated only when velocity changes; the third argument is
                        // velocity times 1.7 capped at 1, e.g. 0.4 gives 0.68 and 0.8 gives 1.
                        if (blender != null && animationName != string.Empty && fadeOutAnimation && previousVelocity != desc.Velocity)
                        {
                            previousVelocity = desc.Velocity;
                            blender.SetStatus(animationName, previousVelocity, global::System.Math.Min(1, previousVelocity * 1.7f));
                        }

                        if (blender != null && animationName != String.Empty)
                        {
                            // A footstep sounds when the animation's time position has passed 10%
                            // or 60% of its length since the last step, e.g. with length 1.0 going
                            // from 0.55 to 0.62 crosses 0.60 and plays one sound.
                            if ((blender[animationName].TimePosition >= 0.10 * blender[animationName].Length &&
                                mWalkSoundLastTimeposition < 0.10 * blender[animationName].Length) ||
                                (blender[animationName].TimePosition >= 0.60 * blender[animationName].Length &&
                                mWalkSoundLastTimeposition < 0.60 * blender[animationName].Length))
                            {
                                // The move's own ground type overrides the one the path reports.
                                string soundFilename = Move.GetWalkSoundFilenameFromGroundType((groundType ?? desc.GroundType), this.id);
                                if (soundFilename != null) SoundManager.Play(null, soundFilename, SoundManager.SoundType.Footsteps, false, 1.0f);
                            }
                            mWalkSoundLastTimeposition = blender[animationName].TimePosition;
                        }

                        if (respectTriggerAreas)
                        {
                            // Check script trigger areas for our character
                            float charX = desc.Position.x, 
                                charZ = desc.Position.z;

                            // CHECK #1: Our X,Z Position intersects with the world compass?
                            int num = triggerAreas.__len__();
                            // Walks the list from the end so deleting entry num leaves the indices
                            // of entries still to visit unchanged.
                            while (num > 0)
                            {
                                num -= 1;
                                PythonList triggerConfiguration = (PythonList)triggerAreas[num];

                                // Check Walk Map
                                if (triggerConfiguration[0] is string)
                                {
                                    // Retrieve the Walk Planes for the Given scene.
                                    string sceneId = triggerConfiguration[0] as string;
                                    // A scene entry's area is the square from -10 to 10 in its
                                    // local X and Z, carried into world space by its node's full
                                    // transform and tested as two triangles.
                                    Mogre.Matrix4 transforma = GameObject.Get(sceneId).GetFacet<MeshFacet>().SceneNodeInt._getFullTransform();
                                    Vector3 p1 = transforma * new Vector3(10, 0, 10), p2 = transforma * new Vector3(10, 0, -10),
                                        p3 = transforma * new Vector3(-10, 0, -10), p4 = transforma * new Vector3(-10, 0, 10);

                                    // Check The XZ Plane

                                    if (!Mogre.Math.PointInTri2D(new Vector2(charX, charZ), new Vector2(p1.x, p1.z), new Vector2(p2.x, p2.z), new Vector2(p3.x, p3.z)) &&
                                        !Mogre.Math.PointInTri2D(new Vector2(charX, charZ), new Vector2(p1.x, p1.z), new Vector2(p3.x, p3.z), new Vector2(p4.x, p4.z)))
                                        continue;
                                }
                                // CHECK #2: Our X, Z Position is INSIDE the bounding box.
                                else if (!((Python.AsFloat(triggerConfiguration[0]) < charX) && (charX < Python.AsFloat(triggerConfiguration[1])) &&
                                    (Python.AsFloat(triggerConfiguration[2]) < charZ) && (charZ < Python.AsFloat(triggerConfiguration[3]))))
                                    continue;

                                // The index at which the function to trigger is: index 1
                                // for the walk map, index 4 for the bounding box.
                                int numIndex = (triggerConfiguration[0] is string ? 1 : 4);

                                // Execute Script Function
                                if (triggerConfiguration[numIndex] is string)
                                {
                                    PythonFunction fun = Python.Instance.Get<PythonFunction>(triggerConfiguration[numIndex] as string);
                                    // Called with no arguments; the returned tuple's first item
                                    // removes this area and its second interrupts the move.
                                    object returnData = fun.__call__(Python.CODE_CONTEXT);
                                    PythonTuple triggerResult = (PythonTuple)returnData;
                                    if ((bool)triggerResult[0])
                                        triggerAreas.__delitem__(num);
                                    if ((bool)triggerResult[1])
                                    {
                                        // Break clears posFac, so the move ends before this step's
                                        // position is written.
                                        this.Break();
                                        interrupted = true;
                                        return null;
                                    }
                                }
                                else if (triggerConfiguration[numIndex] is PythonFunction)
                                    throw new Exception("Using the python function as a trigger has been deprecated. Please use the name of the python function instead.");
                                else
                                    throw new Exception("Invalid trigger area function object: " + triggerConfiguration[numIndex]);

                                continue;                                
                            }
                        }

                        // movement speed milestone passed, do the substep
                        posFac.Orientation = Turn.GetNormalizedLookatQuaternion(new Vector2(desc.LookDirection.x, desc.LookDirection.z)) * front;
                        // Trigger checks above use this step's new position before it is stored on
                        // the facet.
                        posFac.Position = desc.Position;
                        // TimeLeft above zero means the path ended within this step, so the
                        // remainder flows into the end-turn stages.
                        time = desc.TimeLeft;

                        // time milestone passed, break up current action for now to return control flow
                        if (time <= 0)
                        {
                            return null;
                        }
                    }
                    else
                    {
                        // A missing descriptor still moves on to stage 4, leaving the character
                        // where the last step put it.
                        Console.WriteLine("Invalid path could not be advanced!");
                    }

                    stage++;
                }

                // setup exitial turn
                if (stage == 4)
                {
                    // endOrientation wins over endLookat; with neither, stage rises twice, 4 to 5
                    // to 6, so the end turn is skipped.
                    if (endOrientation != null)
                    {
                        exitialTurn = new Turn(id, endOrientation.Value, animationName);
                    }
                    else if (endLookat != null)
                    {
                        exitialTurn = new Turn(id, endLookat, front, animationName);
                    }
                    else
                    {
                        stage++;
                    }
                    stage++;
                }

                // exitial turn
                if (stage == 5)
                {
                    ActionResult rs2 = exitialTurn.Advance(ref time);
                    // Unlike the initial turn, a time of exactly zero lets the move go on to
                    // teardown in the same call.
                    if (time < 0 || rs2 != null)
                    {
                        return rs2;
                    }
                    stage++;
                }

                // tear down
                if (stage == 6)
                {
                    // Later moves of this character that give no animation will use this move
                    // type.
                    if (movetypeAfter != null)
                        moveTypes[id] = movetypeAfter;
                    this.Break();
                }

                return null;
            }
            catch (Exception e)
            {
                // Throws whatever the interaction logger returns for the caught exception.
                throw Interaction.LogThrowException(e);
            }
        }
        

        /// <summary>
        /// True only while the move is unfinished.
        /// </summary>
        public bool Scripted { get { return scripted && stage < 6; } }
        public bool Finished { get { return stage >= (byte)6; } }
        
        public void Break()
        {
            // 255 is past every stage, so later Advance calls do nothing and Finished reads true.
            stage = 255;
            if(blender != null && animationName != string.Empty)
                blender.RemoveAnimationByType(AnimationTypeSpecifier.Move, false);
            path = null;
            points = null;
            blender = null;
            posFac = null;
        }

        public PythonGenerator ActionPlayer
        {
            get { return actionPlayer; }
            set
            {
                // Can be set only once; a second set throws even with the same value.
                if (actionPlayer != null)
                    throw new Exception("ActionPlayer was already set!");
                actionPlayer = value;
            }
        }

        public void SetRandomInitialDelay()
        {
            SetRandomInitialDelay(0);
        }

        public void SetRandomInitialDelay(float baseDelay)
        {
            // Negative base delays count as zero; a base of 1 gives a delay between 1.2 and 1.3.
            SetInitialDelay(global::System.Math.Max(0, baseDelay) + Mogre.Math.RangeRandom(0.2f, 0.3f));
        }

        public void SetInitialDelay(float time)
        {
            // Only warns: the delay is still stored, though Advance reads it only at stage 0.
            if (stage > 0 && stage < 4)
                Console.WriteLine("Setting initialDelay although stage is not zero!");
            initialDelay = time;
        }

        public override string ToString()
        {
            // Lists the recorded constructor arguments, then stage and interrupted, each on its
            // own CRLF-ended line.
            StringBuilder builder = new StringBuilder();
            builder.Append("Move(");
            for (int i = 0; i < this.constructorParameters.Length; i++)
            {
                if (i > 0)
                    builder.Append(", ");
                builder.Append(this.constructorParameters[i]);
            }
            builder.Append(")\r\n");
            builder.Append("stage = ").Append(this.stage).Append("\r\n");
            builder.Append("interrupted = ").Append(this.interrupted).Append("\r\n");
            builder.Append("\r\n");

            return builder.ToString();
        }
    }
}
