/*
 * Runs one scripted interaction as a phase-numbered state machine. Its data is a chain of Python
 * dictionaries ("boxes") fetched from an InteractionManager. The constructors choose the starting
 * box from the click type, falling back from use_run to use to look, and build the id prefix used
 * for chosen-option records and default audio ids. PrepareInteraction then loads the box's
 * speaker, moods, lines and look-at groups, following any precall chain. Each Advance call moves
 * the interaction on: pre-interaction moves, suspending background actions, the box script, one
 * Python generator per dialog line, and then the gotos. Gotos either jump to the next box or show
 * options and wait for SelectBox; afterwards characters turn back and the interaction cleans up.
 * The public line methods take the same positional line index that Advance hands to
 * PlayDialogLineNew.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using IronPython.Runtime;
using Ceville.GameObjects;
using Ceville.Pathfinding;
using Ceville.Sound;
using Mogre;

namespace Ceville.Actions
{
	/// <summary>
	/// An interaction as placed in the location dynamics panel.
	/// Contain the scripting part of interactions published in the interactable list.
	/// Processed using a state machine.
	/// </summary>
	public class Interaction : IAction, IInteraction {
		/// <summary>
		/// Click type names compared against clickType. The constructor accepts only look, use and
		/// use_inv; any other value throws there. use_run is only ever used as the box key looked
		/// up for a use click made while running.
		/// </summary>
		public const string TYPE_LOOK = "look";
		public const string TYPE_USE = "use";
		public const string TYPE_USE_INV = "use_inv";
		public const string TYPE_USE_RUN = "use_run";

		/// <summary>
		/// The characters CleanId turns into '+': every invalid file name character plus space, dot
		/// and backslash. Cleaned ids go into interactionBaseId, which also prefixes the default
		/// audio id used to build the lipsync file name.
		/// </summary>
		private static readonly char[] forbiddenCharacters = new List<char>(Path.GetInvalidFileNameChars()) {' ', '.', '\\' }.ToArray();

		#region variables
		private string id;
		private string useWith;
		private string clickType;

		/// <summary>
		/// Phase values: 0 builds pre-interaction moves, 1 runs them, 2 suspends background
		/// actions, 3 runs the box script, 4 hands out dialog lines, 5 runs the postscript and
		/// resolves gotos, 6 waits for an option choice, 7 runs the turn-back turns, and 255 means
		/// ended. PrepareInteraction always sets it to 2.
		/// </summary>
		private byte phase;
		/// <summary>
		/// Position in preInteractionMoves during phase 1 or in postInteractionTurns during phase
		/// 7. It is reset to 0 whenever a pass over the list leaves entries unfinished.
		/// </summary>
		private int moveIndex;
		/// <summary>
		/// Number of lines of the current box already handed out in phase 4; the next line to play
		/// is lines.Values[lineindex].
		/// </summary>
		private int lineindex;
		/// <summary>
		/// Turns that restore characters' saved orientations, built by
		/// ReleaseCharacterFixations(false) once the last box ends. It is null when turning back is
		/// suppressed.
		/// </summary>
		private List<Turn> postInteractionTurns;

		/// <summary>
		/// Lines of the current box, sorted by their integer key. The public methods address a line
		/// by its position, not its key. For example, keys 10, 20 and 35 are positions 0, 1 and 2,
		/// so position 1 has line id 20.
		/// </summary>
		private readonly SortedList<int, PythonDictionary> lines = new SortedList<int, PythonDictionary>();
		/// <summary>
		/// Orientation each character had when it was first fixated during this interaction. Later
		/// fixations do not overwrite it, so turning back restores the pre-interaction facing.
		/// </summary>
		private readonly Dictionary<string, Quaternion> preInteractionOrientations = new Dictionary<string, Quaternion>();

		private InteractionManager interactionManager;
		/// <summary>
		/// The box currently running. It is replaced by precalls, gotos and SelectBox, and is null
		/// when no box was found.
		/// </summary>
		private PythonDictionary interaction;
		private InteractionManager.Interactable interactable;
		/// <summary>
		/// Default speaker of the current box, used for lines without their own "character".
		/// </summary>
		private string character;

		private readonly List<IAction> preInteractionMoves = new List<IAction>();
		/// <summary>
		/// Time budget passed by ref into the current move or turn. A value below zero is replaced
		/// by the Advance call's time before the next move runs. After a move advances, a positive
		/// remainder means the move finished.
		/// </summary>
		private float currentMoveTimeLeft = -1f;

		/// <summary>
		/// Whether moves and turns created here use the "run" move type; it also selects the
		/// use_run box for use clicks.
		/// </summary>
		private bool run;
		/// <summary>
		/// Set by GetInteraction. When true, the constructor returns before PrepareInteraction, so
		/// character stays null and Advance throws if it reaches phase 0 setup.
		/// </summary>
		public bool combining;

		private readonly List<Ceville.Sound.SoundManager.Sound> lineSounds = new List<Ceville.Sound.SoundManager.Sound>();

		/// <summary>
		/// Camera name per speaker id, plus the key "options" for option display. Boxes and lines
		/// merge into it through TrySetDefaultCameras, so entries carry over from box to box until
		/// a "default_cameras" of None clears them.
		/// </summary>
		private readonly Dictionary<string, string> characterCameras = new Dictionary<string, string>();
		/// <summary>
		/// Mood name and weight per character. Each box rebuilds it in PrepareInteraction, and each
		/// line's "mood" overwrites entries in PlayDialogLine.
		/// </summary>
		private readonly Dictionary<string, KeyValuePair<string, float>> characterMoods = new Dictionary<string, KeyValuePair<string, float>>();

		/// <summary>
		/// Background interactions are paused while their location's mode is not the current one.
		/// They skip camera shots and may follow only one goto, and they are passed through to
		/// magic variable replacement.
		/// </summary>
		private bool isBackgroundInteraction;
		public bool IsBackgroundInteraction {
			get { return isBackgroundInteraction; }
			set { isBackgroundInteraction = value; }
		}
		/// <summary>
		/// Background action ids that this interaction deactivated. They are reactivated when it
		/// cleans up or breaks; the field is null when there are none.
		/// </summary>
		private HashSet<string> deactivatedBackgroundActions;

		/// <summary>
		/// Second look-at group, facing the current protagonists. A box without "npcs" keeps the
		/// previous box's list.
		/// </summary>
		private IList<string> lookatNpcs;
		/// <summary>
		/// Raw Python value of "lookat_no_auto_turnback". A list names characters that are not
		/// turned back; any other non-null value except a string suppresses all turning back. A
		/// string is rejected and reset to null in PrepareInteraction.
		/// </summary>
		private object lookatAtNoAutoTurnback;


		/// <summary>
		/// Id prefix: "&lt;location short name&gt;#&lt;type char&gt;&lt;click char&gt;#&lt;id&gt;#"
		/// with an optional second id and order index, or "&lt;location short name&gt;#b#&lt;box
		/// id&gt;#" for a known box. It keys usedOptions and, with the line key appended, forms the
		/// default audio id.
		/// </summary>
		private string interactionBaseId;
		/// <summary>
		/// Box ids to return to, most recent first, once a precalled box ends without gotos.
		/// </summary>
		private Stack<String> preCallStack = null;
		private ModeGame modeGame;
		/// <summary>
		/// Kept only so ToString can show how the interaction was created.
		/// </summary>
		private object[] constructorParameters;

		//accessed from python interface: whether events for this interaction advancement (sounds atm) will confiscate the backload
		public bool HasImplicitLineCheckpoints {
			get { return hasImplicitLineCheckpoints; }
			set { hasImplicitLineCheckpoints = value; }
		}
		/// <summary>
		/// True means a line without a "checkpoint" entry counts as a checkpoint. BreakSoft refuses
		/// to run while this is true.
		/// </summary>
		private bool hasImplicitLineCheckpoints = true;
		#endregion variables

		/// <summary>
		/// Looks up the interactable for id and delegates to the full constructor. It then replaces
		/// the parameter record so that ToString shows run instead of the interactable.
		/// </summary>
		public Interaction(ModeGame modeGame, InteractionManager interactionManager, string id, string clickType, string useWith, bool run)
			: this(modeGame, interactionManager, id, interactionManager.GetInteractable(id), clickType, useWith, run) {
			constructorParameters = new object[] {
				modeGame,
				interactionManager,
				id,
				clickType,
				useWith,
				run
			};

		}

		/// <summary>
		/// Create an Interaction instance.
		/// </summary>
		public Interaction(ModeGame modeGame, InteractionManager interactionManager, string id, InteractionManager.Interactable interactable, string clickType, string useWith, bool run) {
			// Recorded first so that ToString works even when one of the early returns below
			// leaves the interaction without a box.
			constructorParameters = new object[] {
				modeGame,
				interactionManager,
				id,
				interactable,
				clickType,
				useWith
			};


			this.id = id;
			this.clickType = clickType;
			this.useWith = useWith;
			this.interactionManager = interactionManager;
			this.modeGame = modeGame;
			this.run = run;

			// interactionTypeChar is 'i' for a single object and 'c' for a combination;
			// clickTypeChar is 'u', 'l', 'i' or 'r'. Together they form the second segment of the
			// base id. For example, a run use on "door" in a location named "hall" gives
			// "hall#ir#door#" when a use_run box exists.
			char interactionTypeChar = 'i';
			bool swapped = false;
			int orderIndex = -1;

			//self was clicked with useWith
			if (useWith != null) {
				// GetCombinable may return the pair in swapped order; swapped is recorded so that
				// the base id lists the two ids in the order the combination was found.
				var useWithInteractable = interactionManager.GetInteractable(useWith);

				if (useWithInteractable != null) {
					interactable = interactionManager.GetCombinable(id, useWith, interactable.Type, useWithInteractable, out swapped);
				}
				// Without a combination box, the interaction stays at phase 0 with a null box, and
				// the first Advance call just cleans up.
				if (interactable == null) {
					System.Console.WriteLine("no fallback found for object combination - shouldn't happen");
					return;
				}

				// Any combination is handled as a use click, whatever click type was passed in.
				this.clickType = TYPE_USE;
				interactionTypeChar = 'c';
			}
			this.interactable = interactable;

			string interactionBoxId;
			// GetInteraction also reports whether the box is a combination, its order index (or a
			// negative value), and the id of a saved box to go to directly (or null).
			this.interaction = interactable.GetInteraction(
				this.clickType == TYPE_USE && run ? TYPE_USE_RUN : this.clickType //only use use_run if the interaction was actually "use"-triggered
				, out combining, out orderIndex, out interactionBoxId);

			// The click type is validated only here, after the box lookup, so an unknown type
			// throws even if a box matched.
			char clickTypeChar;
			if (this.clickType == TYPE_USE) {
				clickTypeChar = 'u';
			} else if (this.clickType == TYPE_LOOK) {
				clickTypeChar = 'l';
			} else if (this.clickType == TYPE_USE_INV) {
				clickTypeChar = 'i';
			} else {
				throw new Exception("Invalid clickType in Interaction");
			}

			//check if we are "run"?
			if (this.clickType == TYPE_USE && run && this.interaction != null)  {
				// 'r' is used only when a use_run box was actually found; the fallback to a plain
				// use box switches back to 'u'.
				clickTypeChar = 'r';
			}

			// Combination boxes are not prepared at all, and interactionBaseId stays null.
			if (combining) {
				return;
			}

			//If we have an empty use_run box, continue with use.
			if (this.interaction == null && this.clickType == TYPE_USE) {
				// Only a run click tried use_run first, so only then is the plain use box looked
				// up again.
				if (run) {
					this.interaction = interactable.GetInteraction(this.clickType, out combining, out orderIndex, out interactionBoxId);
					clickTypeChar = 'u';
					if (combining) {
						return;
					}
				}
			}

			// A use or inventory click without a box, and not a combination, falls back to the
			// look box. clickType becomes look, so later steps (domove, camera suppression,
			// fixations) treat it as a look.
			if (this.interaction == null && useWith == null && this.clickType != TYPE_LOOK) {
				this.interaction = interactable.GetInteraction(TYPE_LOOK, out combining, out orderIndex, out interactionBoxId);
				clickTypeChar = 'l';
				
				this.clickType = TYPE_LOOK; //if there was no use interaction and no explicit use action in the ring: interpret as look!
			} else if (this.interaction == null && useWith == null) {
				System.Console.WriteLine("No Look interaction defined for " + id + " - every interactable should have a defined Look interaction");
			}

			// Example: a use of "old door" with "key" in "hall", not swapped, with order index 2,
			// gives "hall#cu#old+door#key#2#".
			if (interactionBoxId == null) { //if we're not directly going to a saved interaction box (we could get here via a precall), gather info and construct an id
				interactionBaseId = interactionManager.Location.ShortName + "#" + interactionTypeChar + clickTypeChar + "#";
				if (useWith == null) {
					interactionBaseId += CleanId(id) + "#";
				} else {
					if (!swapped) {
						interactionBaseId += CleanId(id) + "#" + CleanId(useWith) + "#";
					} else {
						interactionBaseId += CleanId(useWith) + "#" + CleanId(id) + "#";
					}
				}

				// A negative order index means none, and no segment is added.
				if (orderIndex >= 0) {
					interactionBaseId += orderIndex + "#";
				}
			} else {
				// When GetInteraction named a saved box, the base id is derived from that box, the
				// same way PrepareInteraction does for goto targets.
				interactionBaseId = interactionManager.Location.ShortName + "#b#" + CleanId(interactionBoxId) + "#";
			}
			// With no box, phase stays 0 and Advance cleans up on its first call.
			if (this.interaction == null) {
				return;
			}

			// PrepareInteraction leaves phase at 2; resetting it to 0 makes Advance build and run
			// pre-interaction moves first.
			PrepareInteraction(null, false);
			phase = 0;
		}

		//constructor used when automatically triggering magic dialogs
		public Interaction(ModeGame modeGame, InteractionManager interactionManager, string dialogId, bool run) {
			constructorParameters = new object[] {
				modeGame,
				interactionManager,
				dialogId
			};

			id = null;
			useWith = null;
			this.interactionManager = interactionManager;
			this.modeGame = modeGame;
			this.interactable = null;
			this.run = run;
			this.interaction = interactionManager.GetBox(dialogId);

			if (this.interaction == null) {
				System.Console.WriteLine("No such dialog id: " + dialogId);
				return;
			}

			PrepareInteraction(dialogId, false);
		}

		#region prepare
		//Called for each box. Called for EACH BOX IN A PRE-CALL. Must therefore not have side effects stuff
		private void PrepareInteraction(string dialogBoxId, bool ignorePrecall) {
			//check precalls
			if (!ignorePrecall) {
				// Follows precall chains: for each hop, the box we came from is pushed and the
				// precalled box replaces it. Example: A precalls B and B precalls C, so the stack
				// holds A then B, and C runs first. When C ends without gotos, B is popped and
				// prepared with ignorePrecall set, so its precall is not followed again; then A
				// is.
				object oPrecall = interaction.get("precall", null);
				while (oPrecall != null) {
					if (!(oPrecall is string)) {
						System.Console.WriteLine("Precall id in " + dialogBoxId + " is no string, but a " + oPrecall.GetType());
						break;
					}
					string precallDataId = oPrecall as string;
					PythonDictionary dataPrecall = interactionManager.GetBox(precallDataId);
					if (dataPrecall == null) {
						System.Console.WriteLine("No such precall box id: " + precallDataId);
						break;
					}
					if (preCallStack == null) {
						preCallStack = new Stack<string>();
					}
					preCallStack.Push(dialogBoxId);
					interaction = dataPrecall;
					dialogBoxId = precallDataId;
					oPrecall = interaction.get("precall", null);
				}
			}

			// The base id follows the box actually being run, so usedOptions entries and default
			// audio ids belong to that box.
			if (dialogBoxId != null) {
				interactionBaseId = interactionManager.Location.ShortName + "#b#" + CleanId(dialogBoxId) + "#";
			}

			// Setting phase 2 here means a box reached by goto, precall return or SelectBox skips
			// pre-interaction moves and starts by suspending background actions.
			phase = 2;

			//prepare interaction
			character = (string)interaction.get("character") ?? (interactable == null ? null : interactable.Character) ?? interactionManager.Location.ProtagonistGroups.CurrentGroup.Protagonists[0];
			// The speaker comes from the box's "character", then the interactable's character,
			// then the first current protagonist. A background interaction that reaches the
			// protagonist fallback only gets a warning.
			if (isBackgroundInteraction) {
				if (((string)interaction.get("character") ?? (interactable == null ? null : interactable.Character)) == null) {
					System.Console.WriteLine("Warning: background interaction " + interactionBaseId + " does not have a character defined. Please do so, or it might disrupt the lookats of our protagonists.");
				}
			}

			// Merges or clears camera defaults; a box without "default_cameras" leaves the
			// previous ones in place.
			TrySetDefaultCameras(interaction);

			// Moods are rebuilt for every box; moods from the previous box are dropped here. The
			// animation blenders are not reset until phase 5.
			characterMoods.Clear();
			{
				//moods
				object oMood = interaction.get("mood");
				// A tuple such as ("sad", 0.5) sets the mood of this box's speaker. A dictionary
				// maps character ids to such tuples. Duplicate ids cannot occur because the
				// dictionary was just cleared and keys are unique.
				if (oMood is IronPython.Runtime.PythonTuple) {
					characterMoods.Add(character, new KeyValuePair<string, float>((string)(oMood as IronPython.Runtime.PythonTuple)[0], Python.AsFloat((oMood as IronPython.Runtime.PythonTuple)[1])));
				} else if (oMood is IronPython.Runtime.PythonDictionary) {
					foreach (string cid in (oMood as IronPython.Runtime.PythonDictionary).keys()) {
						var moodTuple = (IronPython.Runtime.PythonTuple)((oMood as IronPython.Runtime.PythonDictionary).get(cid));
						characterMoods.Add(cid, new KeyValuePair<string, float>((string)moodTuple[0], Python.AsFloat(moodTuple[1])));
					}
				}
			}

			//reset line index
			lineindex = 0;
			{
				//reset line list
				var lines = (PythonDictionary)interaction.get("lines");
				// A box without a "lines" dictionary keeps its lines under integer keys on the box
				// itself. Its other, string-keyed entries ("script", "character", ...) are then
				// skipped. An entry whose value is not a dictionary is reported and left out.
				bool isLines = true;
				if (lines == null) {
					lines = interaction;
					isLines = false;
				}
				this.lines.Clear();
				foreach (KeyValuePair<object, object> p in lines) {
					if (isLines || p.Key is int) {
						if (!(p.Value is PythonDictionary)) {
							System.Console.WriteLine("Invalid line value in " + interactionBaseId + ": Not a python dictionary, but a " + (p.Value == null ? null : p.Value.GetType()) + "\r\n" + p.Key + " : " + p.Value);
							continue;
						}
						PythonDictionary linedata = (PythonDictionary)p.Value;
						this.lines.Add((int)p.Key, linedata);
					}
				}
			}

			// The previous list is kept so that fixations are refreshed only when this box
			// actually set a new group.
			var prevLookatNPCs = lookatNpcs;
			{
				var oLookatPersons = interaction.get("npcs");
				// A string gives a one-member group and a tuple gives a list. Any other type is
				// reported and the previous group is kept.
				if (oLookatPersons != null) {
					if (oLookatPersons is string) {
						lookatNpcs = new string[] { oLookatPersons as string };
					} else if (oLookatPersons is IronPython.Runtime.PythonTuple) {
						lookatNpcs = new List<string>((oLookatPersons as IronPython.Runtime.PythonTuple).__len__());
						try {
							foreach (string s in oLookatPersons as IronPython.Runtime.PythonTuple) {
								lookatNpcs.Add(s);
							}
						} catch (Exception) {
							System.Console.WriteLine("npcs in box " + interactionBaseId + " contained a non-string.");
						}
					} else if (oLookatPersons == null) {
						lookatNpcs = new string[0];
					} else {
						System.Console.WriteLine("npcs set in " + interactionBaseId + " has an invalid type: " + oLookatPersons.GetType());
					}
				} else if (lookatNpcs == null && id != null && useWith != null) {
					lookatNpcs = new string[] { id, useWith };
				} else if (lookatNpcs == null && id != null) {
					lookatNpcs = new string[] { id };
				} else if (lookatNpcs == null) {
					lookatNpcs = new string[0];
				}

				//release and reset looked at fixations
				if (prevLookatNPCs != lookatNpcs) {
					foreach (string s in interactionManager.Location.ProtagonistGroups.CurrentGroup.Protagonists) {
						SetFixation(s, false, false, lookatNpcs);
					}
					if (oLookatPersons != null || clickType != TYPE_LOOK) {
						foreach (string s in lookatNpcs) {
							SetFixation(s, false, false, interactionManager.Location.ProtagonistGroups.CurrentGroup.Protagonists);
						}
					}
				}

				// The previous value is kept when the box has no "lookat_no_auto_turnback" entry.
				this.lookatAtNoAutoTurnback = interaction.get("lookat_no_auto_turnback", this.lookatAtNoAutoTurnback);
				if (lookatAtNoAutoTurnback is string) {
					System.Console.WriteLine("Error in " + interactionBaseId + ": 'lookat_no_auto_turnback' was set to '" + lookatAtNoAutoTurnback + "', a string, which is not allowed. If you didn't just forget to also extempt the protagonists, convert the value into a list. Don't forget the comma in the tuple.");
					lookatAtNoAutoTurnback = null;
				}
			}
		}

		/// <summary>
		/// Replaces each forbidden character with '+' and keeps the length; for example "old
		/// door.png" becomes "old+door+png".
		/// </summary>
		private static String CleanId(String id) {
			StringBuilder sb = new StringBuilder(id.Length);
			foreach (char c in id) {
				if (Array.IndexOf(forbiddenCharacters, c) >= 0) {
					sb.Append('+');
				} else {
					sb.Append(c);
				}
			}
			return sb.ToString();
		}

		//adjust default cameras
		private void TrySetDefaultCameras(PythonDictionary dictionary) {
			// A box or line without the key keeps the existing defaults. An explicit None clears
			// them all. A dictionary adds or overwrites entries per speaker.
			if (!dictionary.__contains__("default_cameras")) {
				return;
			}
			var p = (PythonDictionary)dictionary.get("default_cameras", null);
			if (p == null) {
				characterCameras.Clear();
				return;
			}
			foreach (string k in p.keys()) {
				characterCameras[k] = (string)p[k];
			}
		}
		#endregion prepare

		/// <summary>
		/// True when at least one line of the current box counts as a checkpoint under
		/// HasCheckpoint's rules.
		/// </summary>
		public bool HasAnyLineCheckpoint {
			get {
				for (int i = 0; i < lines.Count; i++) {
					if (HasCheckpoint(i)) {
						return true;
					}
				}
				return false;
			}
		}

		#region interface

		public bool HasInteraction {
			get { return interaction != null; }
		}

		public string ClickType {
			get {
				return clickType;
			}
		}

		/// <summary>
		/// Each call resumes at the current phase and may pass through several phases in one call.
		/// It returns a line generator, a CHECKPOINT, or null. Through time it reports -1 when the
		/// frame was spent waiting, and -0.1 while a background interaction is paused. A time of
		/// positive infinity skips the pause check and enables camera fast-forwarding and
		/// checkpoint results.
		/// </summary>
		public ActionResult Advance(ref float time) {
			try {
			// Target of the goto after gotos are resolved, so a new box (or the turn-back phase)
			// starts within the same call.
			NextBatch:
				if (time < Single.PositiveInfinity
				    && isBackgroundInteraction && modeGame != interactionManager.Location.ModeSelector.CurrentMode) {
					//interactions of nonactive locations have to be paused
					time = -.1f;
					return null;
				}
				// Phase 0 decides how the active character approaches the object before the box
				// runs.
				if (phase == 0) {
					// The character walking or turning is the interactable's character or, failing
					// that, the first current protagonist.
					var activeCharacter = interactable == null || interactable.Character == null ? interactionManager.Location.ProtagonistGroups.CurrentGroup.Protagonists[0] : interactable.Character;
					if (!HasInteraction) {
						CleanUp();
						return null;
					}
					// character is null only when the constructor returned before
					// PrepareInteraction, which happens for combination boxes.
					if (character == null) {
						throw new Exception("Should never advance an interaction that is 'Combining'!");
					}
					phase++;

					// A "domove" of "look", or a look click without "domove", turns toward the
					// object. "none" adds no move. "move", or any non-look click not set to
					// "none", walks to interactable.Position.
					object oname = interaction.get("domove");
					string domove = oname as string;
					if (domove == TYPE_LOOK || (clickType == TYPE_LOOK && domove == null)) {
						var lFacet = GameObject.Get(activeCharacter).GetFacet<LookatFacet>();
						if (id != null && (lFacet == null || lFacet.AllowTurns)) {
							//turn towards our look target? these PIC are priority 0, so they run first
							preInteractionMoves.Add(new Turn(activeCharacter, id, null, run ? "run" : null));
						}
					} else if ((interactable != null &&
							(clickType != TYPE_LOOK && domove != "none" || domove == "move" || (clickType == TYPE_LOOK && domove == "move")))
						) {
						// foundPos is set only for a plain Vector3 position. Tuples and
						// dictionaries are handled below. Other types except strings are reported.
						System.Nullable<Vector3> foundPos = null;

						float walkNear = 0f;
						var position = interactable.Position;
						if (position is Mogre.Vector3) {
							foundPos = (Mogre.Vector3)position;
						} else if (!(position is String) && !(position is PythonTuple) && !(position is PythonDictionary) && position != null) {
							System.Console.WriteLine("Invalid position value for interaction id " + id + ": " + position);
						}
						if (position is PythonTuple || position is PythonDictionary) {
							#region Move(s) defined via magic field

							//"destination" might be a dict of multiple individual moves
							if (position is PythonDictionary) {
								// Each key is a character id and each value a destination in any
								// form GetPreInteractionMove accepts. A null result is still added
								// and dropped in phase 1.
								var pc = position as PythonDictionary;
								foreach (string s in pc.keys()) {
									position = pc.get(s);
									preInteractionMoves.Add(GetPreInteractionMove(s, position));
								}
							} else {
								var destinationTuple = position as PythonTuple;
								// The tuple (position, None) moves the whole team to that point
								// through GetTeamMove.
								if (destinationTuple.__len__() == 2 && destinationTuple[0] is Vector3 && destinationTuple[1] == null) {
									//walk the team form the magic variable destination position
									var move = interactionManager.Location.ModeSelector.GetMode<ModeGame>()
										.GetTeamMove((Vector3)destinationTuple[0], run, false, false);
									foreach (IInteraction iMove in move) {
										preInteractionMoves.Add(iMove as IAction);
									}
								} else {
									// Any other tuple describes the active character's own
									// destination, end orientation and move type.
									preInteractionMoves.Add(GetPreInteractionMove(activeCharacter, position));
								}
							}

							#endregion Move(s) defined via magic field

						} else if (foundPos != null) {
							#region Single Move defined normally

							// By default the walker looks at the clicked object at the end. A
							// string orientation names another look-at target. A Quaternion fixes
							// the final orientation and disables the end look-at.
							var key = id;

							//turn towards orientation at end of move
							var orientation = interactable.Orientation;
							Quaternion? fixedOrientation = null;
							if (orientation is Quaternion) {
								fixedOrientation = (Quaternion)orientation;
							} else if (orientation is string) {
								key = (string)orientation;
							} else if (orientation != null) {
								System.Console.WriteLine("Invalid orientation value for interaction id " + id + ": " + orientation);
							}
							var move = new Move(activeCharacter, (Vector3)foundPos, run ? "run" : null, null, true, walkNear, false, true, fixedOrientation);
							if (fixedOrientation == null) {
								move.EndLookat = key;
							}
							preInteractionMoves.Add(move);

							#endregion Single Move defined normally
						}
						
					} else {
						if (domove != "none") {
							System.Console.WriteLine("unknown preinteraction move case in " + interactionBaseId);
						}
					}

					//merge moves (approach at same position)
					if (preInteractionMoves.Count == 0) {
						phase ++;
					} else {
						// Every Move gets a random start delay except the one with the shortest
						// remaining time, which starts at once. The first protagonist move found
						// sets the common destination and keep distance. The latest protagonist
						// arrival time is tracked for the followers below.
						Move last = null;
						float maxMove = float.PositiveInfinity;
						float longestMove = float.NegativeInfinity;
						List<string> protags = new List<string>(interactionManager.Location.ProtagonistGroups.CurrentGroup.Protagonists);
						Vector3? commonDest = null;
						float walkNear = 0;
						foreach (IAction a in preInteractionMoves) {
							if (a is Move) {
								Move pim = a as Move;
								var tToM = pim.SecondsToEndOfMove;
								pim.SetRandomInitialDelay();
								if (tToM < maxMove) {
									last = pim;
									maxMove = tToM;
								}
								if (protags.Remove(pim.Character)) { //if the protagonist gets its own move, include it in the merge
									if (commonDest == null) {
										commonDest = pim.Destination;
										walkNear = pim.KeepDistance;
									}
									if (tToM > longestMove) {
										longestMove = tToM;
									}
								}
							}
						}
						if (last != null) {
							last.SetInitialDelay(0f);
						}
						// Each protagonist without its own move follows to the common destination,
						// keeping 20 more units of distance. Its delay argument is the longest
						// protagonist move minus its own duration. For example, a 4 s longest move
						// and a 2.5 s follower move give 1.5 s.
						if (commonDest != null) {
							//the remaining protagonists have to sync with the last one to stop
							foreach (string s in protags) {
								Move move = new Move(s, commonDest.Value, run ? "run" : null, null, true, walkNear + 20f, false, true);
								move.SetRandomInitialDelay(longestMove - move.SecondsToEndOfMove);
								preInteractionMoves.Add(move);
							}
						}
					}

					// When the interactable asks for it, the rail camera ignores close-ups from
					// the approach onward.
					if (interactable.PreinteractionExitCloseup) {
						interactionManager.Location.RailCam.IgnoreCloseup = true;
					}
				}

				#region execute preInteractionMoves
				// Phase 1: on every call each remaining move is given the call's time. Finished
				// moves are removed. A move returning an ActionResult ends the call, and the same
				// move resumes on the next call. If any Move is interrupted, all moves and turns
				// are broken and the interaction ends.
				if (phase == 1) {
					while (moveIndex < preInteractionMoves.Count) {
						// Unusable destinations produce null entries; removing them keeps
						// moveIndex on the next entry.
						if (preInteractionMoves[moveIndex] == null) {
							preInteractionMoves.RemoveAt(moveIndex);
						} else {
							if (currentMoveTimeLeft < 0f) {
								currentMoveTimeLeft = time;
							}
							var pick = preInteractionMoves[moveIndex].Advance(ref currentMoveTimeLeft);

							if (preInteractionMoves[moveIndex] is Move && ((Move)preInteractionMoves[moveIndex]).Interrupted) {
								foreach (IAction a in preInteractionMoves) {
									if (a is Move) {
										((Move)a).Break();
									} else if (a is Turn) {
										((Turn)a).Break(true);
									}
								}
								CleanUp();
								return null;
							}
							if (pick != null) {
								return pick;
							}
							// A positive remainder means the move finished within this call's
							// time, so it is removed and the next move starts from the full time
							// again. Otherwise the move used up its time and stays in the list.
							if (currentMoveTimeLeft > 0f) {
								currentMoveTimeLeft = -1f;
								preInteractionMoves.RemoveAt(moveIndex);
							} else {
								moveIndex++;
							}
						}
					}
					// Unfinished moves remain, so the frame's time is marked spent and the next
					// call restarts at the first move.
					if (preInteractionMoves.Count > 0) {
						time = -1f;
						moveIndex = 0;
						return null;
					} else {
						phase++;
					}
				}
				#endregion execute preInteractionMoves

				#region suspend_background_actions

				// Phase 2 runs again for every new box, so each box can suspend its own background
				// actions. Suspended ids are collected for reactivation when the interaction ends.
				if (phase == 2) {
					phase++;
					bool requestRestart = false;

					//deactivate specified background actions
					object suspendActions = interaction.get("suspend_background_actions");
					// "suspend_background_actions" may be one id or a tuple of ids; tuple entries
					// that are not strings are reported and skipped.
					if (suspendActions is string) {
						requestRestart |= DeactivateBackgroundAction(suspendActions as string);
					} else if (suspendActions is PythonTuple) {
						foreach (object o in suspendActions as PythonTuple) {
							if (!(o is string)) {
								System.Console.WriteLine("Error in suspend_background_actions of box " + interactionBaseId + ": " + o + " is not a string");
								continue;
							}
							requestRestart |= DeactivateBackgroundAction(o as string);
						}
					} else {
						if (suspendActions != null) {
							System.Console.WriteLine("Error in suspend_background_actions of box " + interactionBaseId + ": " + suspendActions + " is neither string nor tuple");
						}
					}

					//deactivate background actions targeting us
					if (!isBackgroundInteraction) { //only deactivate for non-background interactions
						//deactivate background actions targeting the interactable, or the interaction box, or the lines
						if (interactable != null && interactable.Character != null) {
							requestRestart |= DeactivateBackgroundAction(interactable.Character);
						}
						if (interaction != null) {
							requestRestart |= DeactivateBackgroundAction((string)interaction.get("character"));
						}
						foreach (PythonDictionary p in lines.Values) {
							requestRestart |= DeactivateBackgroundAction((string)p.get("character"));
						}
					}
				}
				#endregion

				//execute the box script
				if (phase == 3) {
					// Phase 3 applies this box's moods and runs the box script after magic
					// variable replacement. Script errors are logged and the interaction
					// continues.
					foreach (string character in characterMoods.Keys) {
						SetMood(character);
					}

					// A missing script defaults to empty and is skipped.
					var boxScript = ((string)interaction.get("script", string.Empty)).Trim();
					if (boxScript.Length > 0) {
						try {
							Python.Instance.Execute((string)InteractionManager.Interactable.ReplaceMagicVariables(boxScript, true, id, useWith, isBackgroundInteraction, null));
						} catch (Exception e) {
							System.Console.WriteLine("Error when executing box script of " + clickType
							                         + " interaction of object " + id);
							System.Console.WriteLine(Python.FormatException(e));
						}
					}

					//letterbox
					SetLetterbox(interaction);

					phase++;
				}

				if (phase == 4) {
					#region line logic

					// Only on a call with infinite time: a camera_ensure_fast_foward flag on the
					// line just handed out fast-forwards the camera. A checkpoint before the next
					// line is returned without advancing lineindex, so that line is handed out
					// only on a call with finite time.
					if (float.IsPositiveInfinity(time)) {
						//handle forced_adjust_end_time case
						if (lineindex > 0) {
							PythonDictionary line = lines.Values[lineindex-1];
							object oForcedAdjust = line.get("camera_ensure_fast_foward");
							if (oForcedAdjust is bool && (bool)oForcedAdjust == true) {
								modeGame.FastForwardCamera();
							}
						}

						//display checkpoint
						if (lineindex < lines.Count && HasCheckpoint(lineindex)) {
							return ActionResult.CHECKPOINT;
						}
					}

					//display more lines?
					if (lineindex < lines.Count) {
						lineindex++;
						return new ActionResult((PythonGenerator)Python.Instance.Call("PlayDialogLineNew", this, lineindex - 1));
					}

					//dialog is over
					phase++;

					#endregion line logic
				}

				// Phase 5 removes the moods set on the box's characters and runs the postscript.
				// Unlike the box script, the postscript runs without magic variable replacement.
				// It then works out the next box.
				if (phase == 5) {
					#region post interaction release stuff
					foreach (KeyValuePair<string, KeyValuePair<string, float>> p in characterMoods) {
						AnimationFacet aFacet = GameObject.Get(p.Key).GetFacet<AnimationFacet>();
						if (aFacet != null) {
							aFacet.AnimationBlender.RemoveAllMoods(false);
						}
					}

					var postBoxScript = ((string)interaction.get("postscript", string.Empty)).Trim();
					if (postBoxScript.Length > 0) {
						try {
							Python.Instance.Execute(postBoxScript);
						} catch (Exception e) {
							System.Console.WriteLine("Error when executing box postscript of " + clickType
							                         + " interaction of object " + id);
							System.Console.WriteLine(Python.FormatException(e));
						}
					}

					phase++;

					// "gotos" may be a box id, a dictionary with "box", "condition" and
					// "repetitive", or a tuple of those. If the marker "$FIRSTHIT$" appears
					// anywhere in the tuple, only the first valid candidate is kept.
					var oNewbox = interaction.get("gotos");
					var newBoxIds = new List<string>();

					if (oNewbox != null) {
						IList<object> newBoxCandidates;

						if (oNewbox is PythonTuple) {
							newBoxCandidates = (PythonTuple)oNewbox;
						} else if (oNewbox is PythonDictionary || oNewbox is string) {
							newBoxCandidates = new object[] { oNewbox };
						} else {
							System.Console.WriteLine("Error in goto list of " + interactionBaseId + ": Neither a tuple nor a dictionary not a string!");
							newBoxCandidates = new string[0];
						}

						bool acceptFirstHit = false;
						foreach (object o in newBoxCandidates) {
							if (acceptFirstHit && newBoxIds.Count >= 1) {
								break;
							}
							if (o is string && (o as string) == "$FIRSTHIT$") {
								acceptFirstHit = true;
							} else {
								// Boxes already chosen from this base id through SelectBox are
								// skipped. Dictionary candidates marked "repetitive" may repeat,
								// and their condition is evaluated after magic variable
								// replacement.
								var usedBoxes = (PythonList)interactionManager.usedOptions.get(interactionBaseId);
								if (o is string) {
									if ((usedBoxes == null || !usedBoxes.__contains__(o))) {
										newBoxIds.Add(o as string);
									}
								} else {
									var conditionalOption = o as PythonDictionary;
									string boxId = (string)conditionalOption.get("box");
									if (usedBoxes == null || !usedBoxes.__contains__(boxId) || (bool)conditionalOption.get("repetitive", false)) {
										string condition = (string)conditionalOption.get("condition");
										if (condition != null && condition.Trim().Length > 0) {
											if (!Python.Instance.EvaluateCached<bool>(InteractionManager.Interactable.ReplaceMagicVariables(condition, true, id, useWith, isBackgroundInteraction, null) as string)) {
												continue;
											}
										}
										newBoxIds.Add(boxId);
									}

								}
							}
						}
						if (acceptFirstHit && newBoxIds.Count > 1) {
							newBoxIds.RemoveRange(1, newBoxIds.Count - 1);
						}
					}

					// With no goto left, the interaction returns to the box that made the precall.
					// ignorePrecall is set so that box's precall is not followed again.
					bool calldepthIsThere = false;
					if (newBoxIds.Count == 0 && preCallStack != null && preCallStack.Count > 0) {
						newBoxIds.Add(preCallStack.Pop());
						calldepthIsThere = true;
					}

					// Nothing follows, so fixations are released into turn-back turns and the
					// interaction jumps to phase 7. On an infinite-time call it first returns a
					// checkpoint when turns exist; phase is already 7 then.
					if (newBoxIds.Count == 0) {
						postInteractionTurns = ReleaseCharacterFixations(false);
						moveIndex = 0;
						currentMoveTimeLeft = -1;
						phase++;
						if (postInteractionTurns != null && postInteractionTurns.Count > 0 && time == Single.PositiveInfinity) {
							return ActionResult.CHECKPOINT;
						}
						goto NextBatch;
					} else {
						// A background interaction cannot show options, so it keeps only the first
						// valid goto.
						if (isBackgroundInteraction && newBoxIds.Count > 1) {
							System.Console.WriteLine("Error: background action " + interactionBaseId + " had more than one valid goto: ");
							foreach(string s in newBoxIds) {
								System.Console.WriteLine("  " + s);
							}
							System.Console.WriteLine("I choose the first");
							newBoxIds.RemoveRange(1, newBoxIds.Count - 1);
						}

						// A single target is followed directly. PrepareInteraction sets phase 2,
						// and the jump runs that box's suspend, script and first line within this
						// same call.
						if (newBoxIds.Count == 1) {
							interaction = interactionManager.GetBox(newBoxIds[0]);
							if (interaction == null) {
								System.Console.WriteLine("Interaction:Advance: Could not find interaction "
								                         + newBoxIds[0]);
							}
							PrepareInteraction(newBoxIds[0], calldepthIsThere);
							goto NextBatch;
						}
						//present options
						List<string> options = new List<string>(newBoxIds.Count);
						List<string> speaker = new List<string>(newBoxIds.Count);

						foreach (string boxId in newBoxIds) {
							PythonDictionary option = interactionManager.GetBox(boxId);

							//find the lowest atm.pc-checked-out line for the preview
							int minIndex = Int32.MaxValue;
							PythonDictionary minLine = null;
							// Like PrepareInteraction, a box without "lines" keeps its lines under
							// integer keys on itself. The preview is the lowest-keyed line whose
							// condition holds, evaluated without magic variables.
							PythonDictionary lines = (PythonDictionary)option.get("lines", option);

							foreach (object k in lines.keys()) {
								if (k is int) {
									int index = (int)k;
									if (index > minIndex) {
										continue;
									}
									PythonDictionary line = (PythonDictionary)lines[k];

									if (CheckLineConditions(line)) {
										minLine = line;
										minIndex = index;
									}
								}
							}
							if (minLine == null) {
								System.Console.WriteLine("Found no minimal line in the goto-box " + boxId + " that checks out!");
								options.Add("[...]");
								speaker.Add(option.get("character") as string ?? character);
							} else {
								// Preview text is bracket-stripped by cleanText: "Hello [pause]
								// there" becomes "Hello there". The speaker is the line's, then
								// the box's, then this box's default.
								string text = (string)GetLocalizedLineData(minLine, "text", boxId);
								if (text == null) {
									text = "[...]";
									System.Console.WriteLine("No text in minimal line " + minIndex + " of "
									                         + interactionBaseId + " found.");
									if (minLine.__contains__("text")) {
										System.Console.WriteLine("However, there was a text entry - you probably are missing the locale info (de, en, ...)");
									}
								} else {
									text = cleanText.Replace(text," ").Trim();
								}
								options.Add(text);

								speaker.Add(minLine.get("character") as string ?? option.get("character") as string ?? character);
							}
						}

						string options_camera;
						// The options camera comes from the "options" entry of the default
						// cameras, or null when none was set.
						if (!characterCameras.TryGetValue("options", out options_camera)) {
							options_camera = null;
						}

						if (!isBackgroundInteraction) {
							//in inventory browsing, dialog option camera shots are VERY unwanted
							if (clickType != TYPE_LOOK || !interactionManager.Location.ProtagonistGroups.CurrentGroup.Inventory.Contains(id)) {
								modeGame.ShowCameraShot(options_camera);
							}
						}

						modeGame.DisplayOptions(this, newBoxIds, options, speaker);

						// After the options are shown, protagonists and the look-at group fixate
						// on each other again.
						foreach (string s in interactionManager.Location.ProtagonistGroups.CurrentGroup.Protagonists) {
							SetFixation(s, false, false, lookatNpcs);
						}
						foreach (string s in lookatNpcs) {
							SetFixation(s, false, false, interactionManager.Location.ProtagonistGroups.CurrentGroup.Protagonists);
						}
					}
					#endregion
				}

				// Phase 6 waits for SelectBox; each call spends its time and reports a checkpoint.
				if (phase == 6) {
					time = -1;
					return ActionResult.CHECKPOINT;
				}

				// Phase 7 advances the turn-back turns like the phase 1 moves, then ends the
				// interaction. With no turns it ends at once.
				if (phase == 7) {
					if (postInteractionTurns != null) {
						while (moveIndex < postInteractionTurns.Count) {
							if (currentMoveTimeLeft < 0f) {
								currentMoveTimeLeft = time;
							}
							var pick = postInteractionTurns[moveIndex].Advance(ref currentMoveTimeLeft);
							if (pick != null) {
								return pick;
							}
							if (currentMoveTimeLeft > 0f) {
								currentMoveTimeLeft = -1f;
								postInteractionTurns.RemoveAt(moveIndex);
							} else {
								moveIndex++;
							}
						}
						if (postInteractionTurns.Count > 0) {
							time = -1f;
							moveIndex = 0;
							return null;
						}
					}
					CleanUp();
					return null;
				}
			} catch (Exception e) {
				// On any error the interaction is ended, characters snap back to their saved
				// orientations, and the exception is logged and rethrown.
				CleanUp();
				ReleaseCharacterFixations(true);
				throw LogThrowException(e);
			}
			// Reached only when phase matches none of the cases above, such as 255 after the
			// interaction ended.
			return null;
		}

		/// <summary>
		/// Returns false for a null id or when Deactivate reports nothing. Otherwise the returned
		/// entries are added to the set that is later reactivated; the set ignores duplicates.
		/// </summary>
		private bool DeactivateBackgroundAction(string id) {
			if (id == null) {
				return false;
			}
			var suspendedEntries = modeGame.Location.BackgroundInteractions.Deactivate(id);
			if (suspendedEntries == null) {
				return false;
			}
			if (deactivatedBackgroundActions == null) {
				deactivatedBackgroundActions = new HashSet<string>();
			}
			foreach (string s in suspendedEntries) {
				deactivatedBackgroundActions.Add(s);
			}
			return true;
		}

		/// <summary>
		/// A missing or None "checkpoint" falls back to hasImplicitLineCheckpoints. A bool is used
		/// as is, and an int counts when non-zero. Any other type throws.
		/// </summary>
		private bool HasCheckpoint(int lineindex) {
			var checkPoint = lines.Values[lineindex].get("checkpoint", null);
			if (checkPoint == null) {
				return hasImplicitLineCheckpoints;
			}
			if (checkPoint is bool) {
				return (bool)checkPoint;
			} else if (checkPoint is int) {
				return (int)checkPoint != 0;
			}
			throw new Exception("checkpoint of " + interactionBaseId + " line " + lineindex + " had an invalid value");
		}

		/// <summary>
		/// Uses the object's world-position look-at point. A point whose y is below -10000 counts
		/// as no position. The keep distance is 20 whenever a position is found.
		/// </summary>
		private static bool GetPosition(string positionId, out Vector3? position, out float dist) {
			dist = 20;
			var wFacet = GameObject.Get(positionId).GetFacet<IWorldpositionFacet>();
			if (wFacet != null) {
				position = wFacet.LookAtPoint;
			} else {
				position = null;
				return false;
			}
			if (position.Value.y < -10000f) {
				position = null;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Turns a destination into a Move or a Turn. The destination may be an object id (walk to
		/// its look-at point, keeping 20 units), a Vector3 (walk exactly there), or a tuple
		/// (destination, end orientation or look-at id, move type after the walk). Unusable input
		/// returns null, which phase 1 drops.
		/// </summary>
		private IAction GetPreInteractionMove(string characterId, object positionObj) {
			//attempt and find a walkable position in our magic field
			System.Nullable<Vector3> foundPos;
			foundPos = null;
			float walkNear = 0;
			if (positionObj is String) {
				if (!GetPosition(positionObj as string, out foundPos, out walkNear)) {
					return null;
				}
				return new Move(characterId, foundPos.Value, run ? "run" : null, null, true, walkNear, false, true);
			}
			if (positionObj is Mogre.Vector3) {
				walkNear = 0;
				return new Move(characterId, (Mogre.Vector3)positionObj, run ? "run" : null, null, true, walkNear, false, true);
			}
			if (positionObj is PythonTuple) {
				var subtuple = positionObj as PythonTuple;
				int count = subtuple.__len__();
				if (count == 0) {
					return null;
				}
				// More than three entries is an error and no move is made; an empty tuple also
				// yields nothing.
				if (count > 3) {
					System.Console.WriteLine("Error during Preinteraction Move for " + characterId + ": Tuple had more than three entries. " + subtuple);
					return null;
				}

				//first element is a walkable point - id, Vector3, or None
				positionObj = subtuple[0];
				if (positionObj is String) {
					if (!GetPosition(positionObj as string, out foundPos, out walkNear)) {
						System.Console.WriteLine("Error during Preinteraction Move for " + characterId + ": Destination id "
						                         + positionObj + " had no position facet");
					}
				} else if (positionObj is Mogre.Vector3) {
					walkNear = 0;
					foundPos = (Mogre.Vector3)positionObj;
				} else if (positionObj != null) {
					System.Console.WriteLine("Error during Preinteraction Move for " + characterId + ": Object of type "
					                         + positionObj.GetType() + " could not be processed. " + subtuple);
				}

				//second element is either a key, or a quaternion denoting the orientation at the end of the walk. Is NOT optional, else the logic would have been far more complicated
				string turnAtEnd = null;
				Quaternion? fixedOrientation = null;
				if (subtuple.__len__() >= 2) {
					object o = subtuple[1];
					if (o is Mogre.Quaternion) {
						fixedOrientation = (Mogre.Quaternion)o;
					} else if (o is String) {
						turnAtEnd = o as string;
					}
				}

				//third element is the move type - hardcoded tools (like limping) provide mechanisms to change the move type at the end of the move
				string fixedMoveType = null;
				if (subtuple.__len__() >= 3) {
					fixedMoveType = subtuple[2] as string;
				}

				// Example: ("chair", "table") walks to the chair's point and then looks at the
				// table. (None, "table") only turns toward the table. (None, None) yields nothing.
				if (foundPos != null) { //create a move only if we have a position to move to
					var move = new Move(characterId, foundPos.Value, run ? "run" : null, null, true, walkNear, false, true, fixedOrientation, movetypeAfter: fixedMoveType);

					if (fixedOrientation == null) {
						move.EndLookat = turnAtEnd;
					}

					return move;
				} else if (fixedOrientation != null) {
					return new Turn(characterId, fixedOrientation.Value, run ? "run" : null);
				} else if (turnAtEnd != null) {
					return new Turn(characterId, turnAtEnd, null, run ? "run" : null);
				}
				return null;
			}

			System.Console.WriteLine("Error during Preinteraction Move for " + characterId + ": Object of type " + positionObj.GetType() + " could not be processed. " + positionObj);
			return null;
		}

		/// <summary>
		/// Normal end: the mode game is told the interaction finished, phase becomes 255, and
		/// suspended background actions are reactivated.
		/// </summary>
		private void CleanUp() {
			modeGame.InteractionFinished(this);
			phase = 255;
			ContinueDeactivatedBackgroundActions();
		}

		/// <summary>
		/// True from phase 2 until the end: the scripted part has started and the interaction is
		/// not yet over.
		/// </summary>
		public bool Scripted {
			get {
				return phase > 1
					&& phase < 255;
			}
		}

		/// <summary>
		/// True only while dialog lines are being handed out.
		/// </summary>
		public bool InDialog {
			get {
				return phase == 4;
			}
		}

		public bool Ended {
			get { return phase == 255; }
		}

		/// <summary>
		/// Only allowed during pre-interaction (phases 0 and 1); an already ended interaction only
		/// logs. It then ends at once through _Break.
		/// </summary>
		public void Break() {
			try {
				if (phase == 255) {
					System.Console.WriteLine(
						"Interaction was already cleaned up when Interaction.Break was called!");
					return;
				}
				if (phase > 1 & phase < 255) {
					throw new Exception("Break was called on an interaction that was not in the preinteraction phase!");
				}
				_Break();
			} catch (Exception e) {
				throw LogThrowException(e);
			}
		}

		/// <summary>
		/// Quickly handles everything until the first checkpoint == post-first-interaction-dialog-line,
		/// so both the dialog and npc actions are queued in python. Just hoping for no corrupt rail camera states :(
		/// </summary>
		public void BreakSoft() {
			// Requires explicit checkpoints and an ActionPlayer generator set from Python, which
			// FastForward runs ahead.
			if (phase == 255) {
				System.Console.WriteLine(
					"Interaction was already cleaned up when Interaction.BreakHard was called!");
				return;
			}
			if (hasImplicitLineCheckpoints) {
				throw new Exception("Sorry: Only interactions with explicit checkpoints may be broken hard. This method is not supposed for every day use, it has far to many side effects if one isn't careful");
			}
			Python.Instance.FastForward(actionPlayer);
		}

		/// <summary>
		/// Fast-forwards the Python side and then ends immediately, without Break's phase
		/// restriction.
		/// </summary>
		public void BreakHard() {
			BreakSoft();
			_Break();
		}

		private void _Break() {
			// Marks the interaction ended, reactivates background actions, and snaps fixated
			// characters back to their saved orientations. It also breaks any remaining
			// pre-interaction moves; entries of other types throw.
			phase = 255;
			ContinueDeactivatedBackgroundActions();
			ReleaseCharacterFixations(true);
			foreach (var iA in preInteractionMoves) {
				if (iA is Move) {
					((Move)iA).Break();
				} else if (iA is Turn) {
					((Turn)iA).Break(true);
				} else {
					throw new Exception("The preinteraction move was neither Move nor Turn, but " + iA.GetType());
				}
			}
		}

		/// <summary>
		/// Reactivate any background interactions this interaction deactivated.
		/// </summary>
		private void ContinueDeactivatedBackgroundActions() {
			// ActivateIf is given the rail camera's aggregated "oneliner" parameter. The set is
			// cleared so actions are not reactivated twice. A foreground interaction also unmarks
			// all background interactions.
			if (deactivatedBackgroundActions == null) {
				return;
			}
			foreach (string s in deactivatedBackgroundActions) {
				//if we can't activate, it is a longterm deactivated interaction, which shouldn't change its state until the condition is met
				modeGame.Location.BackgroundInteractions.ActivateIf(s, interactionManager.Location.RailCam.GetAggregatedParameter("oneliner"));
			}
			deactivatedBackgroundActions = null;
			if (!isBackgroundInteraction) {
				//when this interaction ended, everything else is also over and done with!
				modeGame.Location.BackgroundInteractions.UnMarkAll();
			}
		}

		#endregion interface


		#region helper functions

		private void SetFixation(string pc, bool turnTowardsFixation, bool forceInitialTurn, params string[] fixations) {
			// Lets callers pass one or more fixation targets directly.
			SetFixation(pc, turnTowardsFixation, forceInitialTurn, (IList<string>) fixations);
		}

		private void SetFixation(string pc, bool turnTowardsFixation, bool forceInitialTurn, IList<string> fixations) {
			// The orientation is saved only when the fixation was actually set, only for the first
			// fixation of that character in this interaction, and only if it has a world position.
			if (!LookatFacet.TrySetFixation(pc, turnTowardsFixation, forceInitialTurn, fixations)) {
				return;
			}
			if (preInteractionOrientations.ContainsKey(pc)) {
				return;
			}
			var facet = GameObject.Get(pc).GetFacet<IWorldpositionFacet>();
			if (facet == null) {
				return;
			}
			preInteractionOrientations.Add(pc, facet.Orientation);
		}

		private List<Turn> ReleaseCharacterFixations(bool hard) {
			// Clears every recorded character's fixation. With hard set, orientations are restored
			// directly; otherwise Turns are returned. Nothing is restored when no orientations
			// were saved or when lookat_no_auto_turnback is a non-list value. When it is null,
			// protagonists keep their facing and only others turn back. When it is a list,
			// everyone not listed turns back, protagonists included.
			var lookatExceptions = lookatAtNoAutoTurnback as IList;
			bool orientationSuppressed
				= 0 == preInteractionOrientations.Count
				|| lookatAtNoAutoTurnback != null && lookatExceptions == null;

			var postInteractionTurns
				= hard || orientationSuppressed
				? null
				: new List<Turn>();
			foreach (string s in preInteractionOrientations.Keys) {
				var gameObject = GameObject.Get(s);
				var lookatFacet = gameObject.GetFacet<LookatFacet>();
				if (lookatFacet == null) {
					continue;
				}

				lookatFacet.ClearFixation();

				//reset protagonists to their original position

				//but not when the interaction is handled by an individual, out of context character
				if (orientationSuppressed
				|| (lookatAtNoAutoTurnback == null && interactionManager.Location.ProtagonistGroups.CurrentGroup.Protagonists.Contains(s))) {
					continue;
				}
				if (lookatExceptions != null && lookatExceptions.Contains(s)) {
					continue;
				}
				// Characters whose look-at facet forbids turning keep their current orientation.
				if (lookatFacet.AllowTurns) {
					if (hard) {
						gameObject.GetFacet<IWorldpositionFacet>().Orientation = preInteractionOrientations[s];
					} else {
						postInteractionTurns.Add(new Turn(s, preInteractionOrientations[s], run ? "run" : null));
					}
				}
			}
			return postInteractionTurns;
		}

		// returns NULL if there is no applicable localization
		private static object GetLocalizedOrGlobalLineData(PythonDictionary line, string key, string boxId) {
			// Falls back to the line's own entry for key when the current language gives none.
			object result = GetLocalizedLineData(line, key, boxId);
			if (result != null) {
				return result;
			}
			return line.get(key, null);
		}

		// returns NULL if not localized
		private static object GetLocalizedLineData(PythonDictionary line, string key, string interactionBaseId) {
			// The language comes from the "generic"/"language" setting, defaulting to "en". A
			// string locale entry is the text itself. A dictionary entry missing "text" yields the
			// placeholder "[...]", not null.
			object locales = line.get(Data.Config["generic", "language", "en"], null);
			if (locales == null) {
				return null;
			}
			if (locales is string) {
				if (key == "text") {
					return locales;
				}
				return null;
			}
			object result = ((PythonDictionary)locales).get(key, null);
			if (result == null && key == "text") {
				System.Console.WriteLine(
					"Found no text in localization " + Data.Config["generic", "language", "en"] + " in line id " + line + " of " + interactionBaseId + "!");
				return "[...]";
			}
			return result;
		}

		private bool CheckLineConditions(PythonDictionary line) {
			// A missing or blank condition passes; conditions are evaluated as written, without
			// magic variable replacement.
			string condition = (string)line.get("condition");
			if (condition != null && condition.Trim().Length > 0 && !Python.Instance.EvaluateCached<bool>(condition)) {
				return false;
			}
			return true;
		}

		#endregion


		#region python interface

		public void SelectBox(string boxId) {
			// Records the choice under the current base id, before PrepareInteraction changes it,
			// so that goto won't be offered again. It then removes the options and prepares the
			// chosen box, leaving phase at 2 so the next Advance runs it.
			var usedBoxes = (PythonList)interactionManager.usedOptions.get(interactionBaseId);
			if (usedBoxes == null) {
				interactionManager.usedOptions[interactionBaseId] = usedBoxes = new PythonList();
			}
			if (!usedBoxes.__contains__(boxId)) {
				usedBoxes.append(boxId);
			}
			modeGame.RemoveOptions();
			interaction = interactionManager.GetBox(boxId);
			PrepareInteraction(boxId, false);
		}

		/// <summary>
		/// Get generators and non-final(!) camera, for the line.
		/// </summary>
		public void CheckLineGetImmediateData(int lineindex, out bool conditionMatch, out PythonGenerator[] generators, out float preTextWait, out List<object[]> sounds) {
			try {
				// Sounds registered during the previous line are forgotten here without being
				// stopped.
				lineSounds.Clear();
				preTextWait = 0f;
				var line = lines.Values[lineindex];
				var lineid = lines.Keys[lineindex];
				object oCondition = line.get("condition");
				string pyCondition = (string)oCondition;
				object silent = line.get("silent");
				bool isSilent = silent is bool && (bool)silent;
				// A line whose condition is false, or which is marked silent, is skipped entirely.
				// Its wait, generators, camera, script, letterbox and sounds are not processed.
				if ((pyCondition != null && pyCondition.Trim().Length > 0 && !Python.Instance.EvaluateCached<bool>(
					InteractionManager.Interactable.ReplaceMagicVariables(
						pyCondition,
						true,
						id,
						useWith,
						isBackgroundInteraction,
						lineid) as string)
				  )
				  || isSilent) {
					conditionMatch = false;
					generators = null;
					sounds = null;
				} else {
					conditionMatch = true;

					//pre text wait
					var oWait = line.get("wait");
					// "wait" delays the text; values that are not numbers leave it at 0.
					if (oWait != null) {
						var waitValue = Python.TryAsFloat(oWait);
						if (waitValue != null) {
							preTextWait = waitValue.Value;
						}
					}

					//generator
					var oGenerator = line.get("generators");
					// "generators" is a generator function name or a tuple of names and (name,
					// args...) tuples whose arguments get magic variable replacement. A generator
					// that fails to be created leaves a null slot, and later entries keep their
					// positions.
					generators = null;
					if (oGenerator != null && oGenerator is string) {
						try {
							generators = new PythonGenerator[] { (PythonGenerator)Python.Instance.Call(oGenerator as string) };
						} catch (Exception e) {
							System.Console.WriteLine("Error when creating generator " + oGenerator + "\r\n" + e.ToString());
						}
					} else if (oGenerator != null && oGenerator is PythonTuple) {
						var tG = oGenerator as PythonTuple;

						generators = new PythonGenerator[tG.__len__()];
						int i = 0;
						foreach (object o in tG) {
							string generatorname;
							object[] parameters;
							if (o is PythonTuple) {
								var pT = o as PythonTuple;
								generatorname = (string)pT[0];

								parameters = new object[pT.__len__() - 1];
								for (int j = 0; j < parameters.Length; j++) {
									parameters[j] = InteractionManager.Interactable.ReplaceMagicVariables(pT[j + 1], false, id, useWith, isBackgroundInteraction, lineid);
								}
							} else {
								generatorname = (string)o;
								parameters = new object[0];
							}
							try {
								generators[i++] = (PythonGenerator)Python.Instance.Call(generatorname, parameters);
							} catch (Exception e) {
								System.Console.WriteLine("Error when creating generator " + generatorname + "\r\n" + e.ToString());
							}
						}
					}
					//co-speaker cam
					string characterWithCam = (string)line.get("character") ?? character;
					// The line may first update the camera defaults. A "camera" entry, even None,
					// wins; otherwise the default for the line's speaker is used.
					TrySetDefaultCameras(line);
					string lineCamera;
					if (line.__contains__("camera")) {
						lineCamera = (string)line.get("camera");
					} else if (!characterCameras.TryGetValue(characterWithCam, out lineCamera)) {
						lineCamera = null;
					}
					if (!isBackgroundInteraction) {
						//in inventory browsing, dialog option camera shots are VERY unwanted
						if (clickType != TYPE_LOOK || !interactionManager.Location.ProtagonistGroups.CurrentGroup.Inventory.Contains(id)) {
							modeGame.ShowCameraShot(lineCamera);
						}
					}

					//line script
					var lineScript = ((string)line.get("script", string.Empty)).Trim();
					// Line scripts get magic variable replacement with this line's key; their
					// errors are logged and the line continues.
					if (lineScript.Length > 0) {
						try {
							Python.Instance.Execute((string)InteractionManager.Interactable.ReplaceMagicVariables(lineScript, true, id, useWith, isBackgroundInteraction, lineid));
						} catch (Exception e) {
							System.Console.WriteLine("Error when executing line script of " + clickType
							                         + " interaction of object " + id
							                         + ", line " + lineid);
							System.Console.WriteLine(Python.FormatException(e));
						}
					}

					//letterbox
					SetLetterbox(line);

					//preprocess sound
					sounds = PrepareSounds(line, lineid);
				}
			} catch (Exception e) {
				throw LogThrowException(e);
			}
		} //end CheckLineGetImmediateData

		public float PlayDialogLine(int lineindex, out PythonDictionary timedGestures, out string speaker, out object soundHandle) {
			try {
				// Produces the spoken part of a line and returns its display length (0 when the
				// line has no text). It also reports the speaker, any localized timed gestures and
				// the sound handle from ShowLine.
				var line = lines.Values[lineindex];
				var lineid = lines.Keys[lineindex];
				soundHandle = null;
				timedGestures = null;

				speaker = (string)line.get("character") ?? character;
				// A line with a "text" entry but no entry for the current language plays no text.
				string oText = (string)GetLocalizedLineData(line, "text", interactionBaseId);
				if (oText == null && line.__contains__("text")) {
					System.Console.WriteLine("Line " + lineid + " of " + interactionBaseId + " has a text, but no locale information!");
				}
			
				//display text
				float lineLength;
				object oLocalizedAudioId;
				soundHandle = null;
				if (oText != null) {
					oText = cleanText.Replace(oText, " ").Trim();

					//localized audio versions of a line
					oLocalizedAudioId = GetLocalizedOrGlobalLineData(line, "audio", interactionBaseId);
					// Without a localized or line-level "audio" entry, the audio id is the base id
					// plus the line key, e.g. "hall#iu#door#" and 20 give "hall#iu#door#20".
					if (oLocalizedAudioId == null) {
						oLocalizedAudioId = interactionBaseId + lineid;
					}

					//see whether a talk can be started
					try {
						var o = GameObject.Get(speaker);

						AnimationFacet aFacet = o.GetFacet<AnimationFacet>();
						if (aFacet != null) {
							var lipsyncId = oLocalizedAudioId as string;
							if (lipsyncId != null && lipsyncId.Length > 0) {
								// The lipsync file sits under the audio location in
								// "audio/[@<language>]/<audio id>.lipsync". It is read as ASCII
								// and fed to Talk; without it, Talk runs without lipsync data.
								var localizedLipsyncDataPath
									= Path.Combine(Data.GetAudioLocation(lipsyncId),
									"audio", "[@" + Data.Config["generic", "language", "en"] + "]",
									lipsyncId + ".lipsync");

								if (File.Exists(localizedLipsyncDataPath)) {
									string lipsyncdata;
									using (var reader = new StreamReader(localizedLipsyncDataPath, Encoding.ASCII)) {
										lipsyncdata = reader.ReadToEnd();
									}
									aFacet.AnimationBlender.Talk(lipsyncdata);
								} else {
									aFacet.AnimationBlender.Talk();
								}
							} else {
								aFacet.AnimationBlender.Talk();
							}

							var mGestures = GetLocalizedLineData(line, "gestures", interactionBaseId);
							if (mGestures != null) {
								if (mGestures is PythonDictionary) {
									timedGestures = (PythonDictionary)mGestures;
								} else {
									System.Console.WriteLine("Invalid timed gestures in localization '" + Data.Config["generic", "language", "en"] + "' of line " + lineid + " of box " + interactionBaseId + ": Type " + mGestures.GetType() + " not supported here.");
								}
							}
						}
						SetGestures(speaker, line.get("gestures"), true, lineid);
					} catch (Exception e) {
						// A failure to start talking or gestures is only logged; the line is still
						// shown.
						System.Console.WriteLine("Can not start talk. " + e.Message);
					}

					lineLength = modeGame.ShowLine(this, speaker, oText, 
						(string)oLocalizedAudioId,
						isBackgroundInteraction,
						out soundHandle
					);
				} else {
					lineLength = 0;
				}

				//face whoever we are supposed to
				try {
					// "lookat" maps an observee to one observer or a tuple of observers, and each
					// observer fixates on and turns toward the observee. Observer names get magic
					// variable replacement, and the observee name only in the tuple form.
					var observee = (PythonDictionary)line.get("lookat");
					if (observee != null) {
						foreach (string s in observee.keys()) {
							var observerOrObservers = observee.get(s);
							if (observerOrObservers is string) {
								SetFixation((string)InteractionManager.Interactable.ReplaceMagicVariables(observerOrObservers, false, id, useWith, isBackgroundInteraction, lineid), true, false, s);
							} else if (observerOrObservers is PythonTuple) {
								foreach (string ss in observerOrObservers as PythonTuple) {
									var sss = (string)InteractionManager.Interactable.ReplaceMagicVariables(ss, false, id, useWith, isBackgroundInteraction, lineid);
									var ssss = (string)InteractionManager.Interactable.ReplaceMagicVariables(s, false, id, useWith, isBackgroundInteraction, lineid);
									SetFixation(sss, true, false, ssss);
								}
							} else {
								System.Console.WriteLine("Invalid list of observers in " + interactionBaseId + " line " + lineid + ", observee " + s + ": " + observerOrObservers);
							}
						}
					} else {
						//auto lookat other group: the members of the other group face the speaker
						//groups: A: current group protags, B: lookat_npcs
						var groups = new IList<string>[] { interactionManager.Location.ProtagonistGroups.CurrentGroup.Protagonists, lookatNpcs };
						// Without "lookat", the group containing the speaker is found
						// (protagonists first). Every member of the other group faces the speaker.
						// A speaker in neither group changes nothing.
						int groupIndex = -1;
						for (int i = 0; i < groups.Length; i++) {
							if (groups[i].Contains(speaker)) {
								groupIndex = i;
								break;
							}
						}
						if (groupIndex >= 0) {
							//everyone not in the speaker's group gets to face the speaker
							for (int i = 0; i < groups.Length; i++) {
								if (i != groupIndex) {
									foreach (string s in groups[i]) {
										SetFixation(s, false, false, speaker);
									}
								}
							}
						}
					}
				} catch (Exception e) {
					System.Console.WriteLine("Error during lookats in in " + interactionBaseId + " line " + lineid + ":\r\n" + e.ToString());
				}

				//new mood?
				object oMood = line.get("mood");
				// A line's mood overwrites the stored mood and is applied at once, unlike box
				// moods, which wait for phase 3.
				if (oMood is IronPython.Runtime.PythonTuple) {
					characterMoods[speaker] = new KeyValuePair<string, float>((string)(oMood as IronPython.Runtime.PythonTuple)[0], Python.AsFloat((oMood as IronPython.Runtime.PythonTuple)[1]));
					SetMood(speaker);
				} else if (oMood is IronPython.Runtime.PythonDictionary) {
					foreach (string cid in (oMood as IronPython.Runtime.PythonDictionary).keys()) {
						var moodTuple = (IronPython.Runtime.PythonTuple)((oMood as IronPython.Runtime.PythonDictionary).get(cid));
						characterMoods[cid] = new KeyValuePair<string, float>((string)moodTuple[0], Python.AsFloat(moodTuple[1]));
						SetMood(cid);
					}
				}

				return lineLength;
			} catch (Exception e) {
				throw LogThrowException(e);
			}
		} //end PlayDialogLine

		private List<object[]> PrepareSounds(PythonDictionary line, int lineIdentifier) {
			//minimum scann
			var playSounds = new List<object[]>();
			var mSound = line.get("sound");
			if (mSound != null) {
				// A single string plays at once at full volume.
				if (mSound is string) {
					playSounds.Add(new object[] { 0f, 1f, mSound });
				} else if (mSound is PythonTuple) {
					float volume = 1;
					float delay = 0;
					int contentPointer = 0;
					// Example: (0.5, 0.8, "a", "b", 2, "c") gives a at 0.5 s and volume 0.8, b at
					// 0 s and volume 1, and c at 2 s and volume 1. Sorting by delay orders them b,
					// a, c.
					foreach (object o in mSound as PythonTuple) {
						if (o is string) {
							//a string finishes one sound entry with the delay and volume given before it
							playSounds.Add(new object[] { delay, volume, o });
							volume = 1;
							delay = 0;
							contentPointer = 0;
						} else {
							// A third number before a name is reported and ignored.
							if (contentPointer >= 2) {
								System.Console.WriteLine("Invalid sounds in " + interactionBaseId + " line " + lineIdentifier + ": Expected soundfile name, got " + o + " instead.");
								continue;
							}
							contentPointer++;

							if (o != null) {
								try {
									float n = Python.AsFloat(o);
									if (contentPointer == 1) {
										delay = n;
									} else {
										volume = n;
									}
								} catch (Exception) {
									System.Console.WriteLine("Invalid sound parameter in " + interactionBaseId + " line " + lineIdentifier + ": " + o + "(" + o.GetType() + ") is neither string nor numeric");
								}
							}
						}
					}
					playSounds.Sort(soundComparison);
				} else {
					System.Console.WriteLine("Invalid sounds in " + interactionBaseId + " line " + lineIdentifier + ", sounds:" + mSound);
				}
			}
			return playSounds;
		}

		private static readonly Comparison<object[]> soundComparison = delegate(object[] o1, object[] o2) {
			// Orders sound entries by their delay, the first element.
			return ((float)o1[0]).CompareTo((float)o2[0]);
		};

		private void SetLetterbox(PythonDictionary dictionary) {
			// A missing entry leaves the letterbox alone. "auto" shows it only when the
			// "exit_closeup_letterbox" setting is on. A bool shows or hides it; anything else is
			// reported.
			object oLetterbox = dictionary.get("letterbox");
			if (oLetterbox == null) {
				return;
			}
			if (oLetterbox is string && oLetterbox.Equals("auto")) {
				if (Data.Config.Bool["generic", "exit_closeup_letterbox", false]) {
					modeGame.LetterboxTargetBlendinFactor = 1;
				}
				return;
			}
			if (!(oLetterbox is bool)) {
				System.Console.WriteLine("Error in letterbox data of " + clickType + " interaction of object " + id
				                         + " - not a bool, and not 'auto'");
				return;
			}
			modeGame.LetterboxTargetBlendinFactor = (bool)oLetterbox ? 1 : 0;
		}

		private void SetGestures(string lineSpeaker, object oRawGestures, bool show, int lineIdentifier) {
			if (oRawGestures is PythonDictionary) {
				PythonDictionary dict = (oRawGestures as PythonDictionary);
				object oCharacter;
				foreach (KeyValuePair<object, object> p in dict) {
					oCharacter = p.Key;
					if (!(oCharacter is string)) {
						System.Console.WriteLine("Error in line " + lineIdentifier + " of box " + interactionBaseId + ": gesturer is not a string, but " + oCharacter);
					}
				}
			} else {
				// A non-dictionary value, including null, goes to the line's speaker through
				// SetCharacterGestures.
				SetCharacterGestures(lineSpeaker, oRawGestures, true, lineIdentifier);
			}
		}

		private void SetCharacterGestures(string character, object oGestures, bool show, int lineIdentifier) {
			// One name or any sequence of names becomes the gesture list; a null or unsupported
			// value passes null to StartAutomaticGestures.
			IList<string> gestures = null;
			if (oGestures != null) {
				if (oGestures is string) {
					gestures = new string[] { oGestures as string };
				} else if (oGestures is IEnumerable) {
					gestures = new List<string>();
					foreach (string s in oGestures as IEnumerable) {
						gestures.Add(s);
					}
				} else {
					System.Console.WriteLine("Invalid gestures in line " + lineIdentifier + " of box " + interactionBaseId + ": Type " + oGestures.GetType() + " not supported here.");
				}
			}
			var aFacet = GameObject.Get(character).GetFacet<AnimationFacet>();
			if (aFacet != null) {
				aFacet.AnimationBlender.StartAutomaticGestures(gestures);
			}
		}

		private void SetMood(string character) {
			KeyValuePair<string, float> mood;
			// Characters without a stored mood are left alone; unanimated characters are reported.
			if (!characterMoods.TryGetValue(character, out mood)) {
				return;
			}
			var aFacet = GameObject.Get(character).GetFacet<AnimationFacet>();
			if (aFacet == null) {
				System.Console.WriteLine("Can not set mood of " + character + ": Is not Animated");
				return;
			}
			var aFacetAnimBlnder = aFacet.AnimationBlender;
			aFacetAnimBlnder.Mood = mood.Key;
			aFacetAnimBlnder.MoodWeight = mood.Value;
		}

		#endregion python interface

		public static Exception LogThrowException(Exception e) {
			// Never returns normally: it writes the exception and then throws it, so a caller's
			// own throw around it is not reached.
			try {
				System.Console.WriteLine("\r\n\r\n" + e.ToString() + "\r\n");
			} catch (Exception ee) {
				System.Console.WriteLine(ee.ToString());
			}
			throw e;
		}


		#region line sound management
		public void RegisterLineSound(Ceville.Sound.SoundManager.Sound sound) {
			// Collected sounds are stopped by StopLineSounds and polled by LineSoundsPlaying.
			lineSounds.Add(sound);
		}

		public void StopDialogLine(int lineindex, object soundHandle) {
			try {
				// Ends a line: hides it, stops the speaker's talking and gestures, and applies
				// "set_status" as (status name with magic variables, integer value). Errors while
				// ending the talk are only logged.
				var line = lines.Values[lineindex];
				var lineid = lines.Keys[lineindex];

				string speaker = (string)line.get("character") ?? character;
				modeGame.HideLine(this, speaker, soundHandle);

				try {
					AnimationFacet aFacet = GameObject.Get(speaker).GetFacet<AnimationFacet>();
					if (aFacet != null) {
						aFacet.AnimationBlender.EndTalk();
						aFacet.AnimationBlender.StopAutomaticGestures();
					}
				} catch (Exception e) {
					System.Console.WriteLine("Can not end talk. " + e.Message);
				}

				//set a status value?
				var oStatus = line.get("set_status");
				if (oStatus != null) {
					var arrayStatus = (PythonTuple)oStatus;
					interactionManager.SetStatus((string)InteractionManager.Interactable.ReplaceMagicVariables(arrayStatus[0], false, id, useWith, isBackgroundInteraction, lineid), (int)arrayStatus[1]);
				}
			} catch (Exception e) {
				throw LogThrowException(e);
			}
		} //END StopDialogLine

		public void StopLineSounds() {
			try {
				// The list is cleared even when stopping fails; the sounds after the failing one
				// are then neither stopped nor disposed.
				try {
					foreach (Ceville.Sound.SoundManager.Sound sound in lineSounds) {
						sound.Stop();
						sound.Dispose();
					}
				} catch (Exception e) {
					System.Console.WriteLine("Can not end line sound: " + e.ToString());
				}
			} finally {
				lineSounds.Clear();
			}
		}

		public bool LineSoundsPlaying {
			get {
				// Checks from the end, disposing and removing finished sounds until one is still
				// playing. For [a playing, b done], b is removed and true is returned; earlier
				// entries are left unchecked.
				while (lineSounds.Count > 0) {
					int i = lineSounds.Count - 1;
					if (lineSounds[i].IsPlaying) {
						return true;
					}
					lineSounds[i].Dispose();
					lineSounds.RemoveAt(i);
				}
				return false;
			}
		}
		#endregion sound management


		#region python updown truncking
		/// <summary>
		/// Python generator that BreakSoft fast-forwards; it can be set only once per interaction.
		/// </summary>
		private PythonGenerator actionPlayer;
		public PythonGenerator ActionPlayer {
			get { return actionPlayer; }
			set {
				if (actionPlayer != null) {
					throw new Exception("ActionPlayer was already set!");
				}
				actionPlayer = value;
			}
		}
		#endregion python updown truncking


		public override string ToString() {
			// Lists the recorded constructor arguments and the main state fields for log output.
			var result = new StringBuilder();
			result.Append("Interaction(");
			for (int i = 0; i < constructorParameters.Length; i++) {
				if (i > 0) {
					result.Append(", ");
				}
				result.Append(constructorParameters[i]);
			}
			result.Append(")\r\n");
			result.Append("phase = ").Append(phase).Append("\r\n");
			result.Append("interactionBaseId = ").Append(interactionBaseId).Append("\r\n");
			result.Append("clickType = ").Append(clickType).Append("\r\n");
			result.Append("isBackgroundInteraction = ").Append(isBackgroundInteraction).Append("\r\n");
			result.Append("hasImplicitLineCheckpoints = ").Append(hasImplicitLineCheckpoints).Append("\r\n");
			result.Append("\r\n");
			return result.ToString();
		}

		/// <summary>
		/// Matches a bracketed section and the whitespace around it; replacing it with one space
		/// and trimming removes stage directions from displayed text.
		/// </summary>
		static private Regex cleanText = new Regex(@"\s*\[[^\]]*\]\s*", RegexOptions.Compiled);
	}
}
