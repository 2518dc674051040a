/*
 * Runs the in-game play mode: it turns keyboard and mouse input into interactions, and each frame
 * it animates the on-screen panels, cameras and mouse-over labels. Clicks become Interaction or
 * Move objects, and Defer hands them to the script function "Defer". Whatever that call returns is
 * started through ScheduleSingleton and kept in currentIInteractions. Scripted mode is not a
 * stored flag: it is true whenever any running interaction is scripted. Update compares it with
 * oldScripted after advancing the scripts, and calls EnterScripted or LeaveScripted on each
 * change. The dialog box, inventory and letterbox each keep a current and a target blend factor in
 * 0..1; Update moves the current one toward the target and the Set*Blend methods apply it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Mogre;
using Ceville.GameObjects;
using Ceville.Actions;
using Ceville.Pathfinding;
using Ceville.Sound;

namespace Ceville {
	/// <summary>
	/// One instance exists per mode object; the constructor takes a new instanceId so that the
	/// overlay element names it creates do not clash with those of another ModeGame.
	/// </summary>
	public class ModeGame : Mode {
		
		/// <summary>
		/// A spoken line with no sound shows for CONST_DURATION plus DURATION_PER_CHARACTER per
		/// character, so a 20-character line lasts 0.8 + 20 * 0.045 = 1.7 seconds.
		/// </summary>
		const float CONST_DURATION = 0.8f;
		const float DURATION_PER_CHARACTER = 0.045f;
		/// <summary>
		/// Blend factors move by frame time times this speed, so a full 0 to 1 slide of the dialog
		/// box takes 1 / 4 = 0.25 seconds.
		/// </summary>
		const float DIALOG_PANEL_FULL_BLEND_SPEED = 4.0f;
		const float INVENTORY_FULL_BLEND_SPEED = 4.0f;
		/// <summary>
		/// Vertical pixel gap between dialog options; DisplayOptions also starts the first option
		/// ten margins (30 pixels) from the top of the box.
		/// </summary>
		const float DIALOG_OPTIONS_PIXEL_MARGIN = 3;
                /// <summary>
                /// Lower bound on how far the dialog box slides in, even when the options listed
                /// need less room.
                /// </summary>
                const float DIALOG_MIN_HEIGHT = 256;

                /// <summary>
                /// Label colours chosen by SetTextFacetColor; the plain variants have alpha 0.7 and
                /// the hover variants alpha 1, so the hovered object stands out.
                /// </summary>
                public static ColourValue COLOR_LOOKABLE = new ColourValue(0.7f, 0.7f, 0.7f, 0.7f); 
                public static ColourValue COLOR_USABLE = new ColourValue(1, 0.3f, 0.3f, 0.7f);
                public static ColourValue COLOR_COMBINABLE = new ColourValue(1, 0.5f, 0, 0.7f);
                public static ColourValue COLOR_LOOKABLE_HOVER = new ColourValue(0.8f, 0.8f, 0.8f, 1);
                public static ColourValue COLOR_USABLE_HOVER = new ColourValue(1, 0.3f, 0.3f, 1);
                public static ColourValue COLOR_COMBINABLE_HOVER = new ColourValue(1, 0.5f, 0, 1);

                /// <summary>
                /// Handed to ClampToViewportDistance for the hovered label only, while other labels
                /// get null; DIALOG_CLAMP_DISTANCE does the same for foreground dialog lines.
                /// </summary>
                public static float? FEEDBACK_SNOOP_CLAMP_DISTANCE = 0;
                public static float? DIALOG_CLAMP_DISTANCE = 0.1f;

                /// <summary>
                /// Game object id of the single spoken-line text; ShowLine destroys and recreates
                /// it for each foreground line, so only one subtitle is on screen at a time.
                /// </summary>
                const string DIALOG_ID = "dialog/line";


                #region Talk Colors

                /// <summary>
                /// Filled once from GetTalkColors when the class is first used; GetTalkColor looks
                /// speakers up here.
                /// </summary>
                private static Dictionary<string, ColourValue> TalkColors = ModeGame.GetTalkColors();

		/// <summary>
		/// Colors, as defined in the SFX, converted to RGB(0-255) and then /255
		/// </summary>
		public static Dictionary<string, ColourValue> GetTalkColors() {
			// Keys are the character ids that ShowLine receives as speaker; several ids share a
			// colour, and the three lilly variants share one assignment.
			Dictionary<string, ColourValue> talkColors = new Dictionary<string, ColourValue>();
			talkColors["ceville"] = MakeColour(255, 255, 255);
			talkColors["lilly"] = talkColors["lilly2"] = talkColors["lilly_no_broom"] = MakeColour(242, 149, 242);
			talkColors["ambrosius"] = MakeColour(150, 255, 255);
			talkColors["guard01"] = MakeColour(0, 255, 0);
			talkColors["guard02"] = MakeColour(255, 255, 0);
			talkColors["cook"] = MakeColour(0, 255, 0);
			talkColors["basilius"] = MakeColour(255, 0, 0);
			talkColors["bystander01"] = MakeColour(255, 255, 0);
			talkColors["bystander02"] = MakeColour(255, 255, 255);
			talkColors["prisoner"] = MakeColour(255, 255, 150);
			talkColors["chollo"] = MakeColour(150, 255, 150);
                        talkColors["fairy"] = MakeColour(255, 0, 120);
                        talkColors["demon"] = MakeColour(255, 0, 0);
			talkColors["zombie_pirate"] = MakeColour(0, 255, 0);
			talkColors["knight"] = MakeColour(0, 0, 255);
			talkColors["actress"] = MakeColour(120, 200, 255);
			talkColors["head_of_council"] = MakeColour(150, 255, 255);
			talkColors["grammophone"] = MakeColour(255, 255, 0);
			talkColors["elf"] = MakeColour(0, 255, 0);
			talkColors["druid"] = MakeColour(150, 150, 150);
			talkColors["djinn"] = MakeColour(132, 238, 217);
			talkColors["monkey"] = MakeColour(100, 255, 100);
			talkColors["mole"] = MakeColour(132, 238, 217);
			talkColors["dwarf_council"] = MakeColour(234, 176, 0);
			talkColors["assistant_dwarf"] = MakeColour(54, 76, 242);
			talkColors["troll"] = MakeColour(54, 242, 76);
                        talkColors["gwendolyn"] = MakeColour(222, 169, 222);

			return talkColors;
		}

		/// <summary>
		/// Scales 0..255 byte channels to the 0..1 floats ColourValue uses, e.g. 242 gives 242 /
		/// 255, about 0.949.
		/// </summary>
		private static ColourValue MakeColour(byte r, byte g, byte b) {
			return new ColourValue(r/255f, g/255f, b/255f);
		}

		/// <summary>
		/// Unknown speakers fall back to white; a null id makes Dictionary.TryGetValue throw
		/// ArgumentNullException.
		/// </summary>
		public static ColourValue GetTalkColor(string id) {
			ColourValue result;
			if (TalkColors.TryGetValue(id, out result))
				return result;
			
			return ColourValue.White;
		}

		#endregion
                

		/// <summary>
		/// Modifier keys from the latest KeyDown or KeyUp; IsRun and the Tab group cycling read the
		/// Shift bit from it.
		/// </summary>
		Keys modifier;
		/// <summary>
		/// True while Space is held; it turns on the labels of all visible interactables and the
		/// marking of combinable inventory items.
		/// </summary>
		bool highlightObjects;
		/// <summary>
		/// Id of the inventory item picked for "use with"; null when no combination is pending, and
		/// useWithPanel is shown only while it is set.
		/// </summary>
		public string useWith;
		/// <summary>
		/// Camera priority in ForceResetViewportSetup: cameraManual, then cameraSpline, then
		/// cameraDefault; splitscreenCamera is used only when the first two are null.
		/// </summary>
		public CameraManual cameraManual;
		public CameraSpline cameraSpline;
		public CameraAbstract splitscreenCamera;
		/// <summary>
		/// Set by FastForwardCamera so that Update skips one Advance of the camera spline after it
		/// has been jumped to its end.
		/// </summary>
		bool dontUpdateCameraSplineForAFrame = false;
		/// <summary>
		/// A run or walk flag queued by QueueExitCloseup; null means nothing is queued, and Update
		/// consumes it once no interaction is scripted.
		/// </summary>
		System.Nullable<bool> exitCloseup = null;


		/// <summary>
		/// Fallback camera: the active location's RailCam unless the GameCamera setter supplied
		/// another.
		/// </summary>
		CameraAbstract cameraDefault;

		OverlayContainer useWithPanel;

		/// <summary>
		/// Unique per instance, taken from the static counter and appended to every overlay element
		/// name created here.
		/// </summary>
		int instanceId;
		static int instanceCounter = 0;

		PanelOverlayElement letterboxTop;
		PanelOverlayElement letterboxBottom;
		GpuProgramParametersSharedPtr letterboxFPP;
		/// <summary>
		/// Current and target letterbox blend, both in 0..1; Update steps the current value toward
		/// the target and SetLetterboxBlend applies it.
		/// </summary>
		float letterboxBlendinFactor;
		float letterboxTargetBlendinFactor;

		/// <summary>
		/// Set by MouseDoubleClick and cleared by MouseDown, so MouseUp sees true only when it ends
		/// a double click.
		/// </summary>
		bool isDoubleClick;
		/// <summary>
		/// Cursor name passed to MainClass.LoadCursor by UpdateCursor; it becomes null in scripted
		/// mode when indicate_scripted_mode is "mouse".
		/// </summary>
		string mouseCursor = "default";

		PanelOverlayElement dialogBox;
		GpuProgramParametersSharedPtr dialogFPP;
		float dialogBlendinFactor;
		float dialogTargetBlendinFactor;

		/// <summary>
		/// Dialog slide geometry: the box rests at dialogTopBase and moves by dialogTopDirection
		/// times the slide height, which is at least DIALOG_MIN_HEIGHT.
		/// </summary>
		float dialogTopBase;
		float dialogTopDirection;
		float dialogMinHeight;

		float inventoryBlendinFactor;
		float inventoryTargetBlendinFactor;

		GameObjects.Button closeupExit;

		/// <summary>
		/// State from the last mouse-over pass in Update; the labels are rebuilt only when the
		/// hovered object or useWith differs from these values.
		/// </summary>
		GameObject oldObjectBelowMouse = null;
		string oldUseWith;
		string feedbackText = null;
		bool oldScripted;
		string oldCamContext, oldCamSubcontext;

		/// <summary>
		/// Shake state: ShakeCamera runs each frame while shakeCamera is true and clears it once
		/// shakeCameraCurrentTime reaches shakeCameraTotalTime.
		/// </summary>
		bool shakeCamera = false;
		float shakeCameraStrength;
		float shakeCameraTotalTime = 1.0f;
		float shakeCameraCurrentTime = 1.0f;
		float shakeCameraFrequency = 1.0f;
		float shakeCameraTurnFrequency = 1.0f;

		/// <summary>
		/// Sound of the foreground spoken line; ShowLine lowers it when a new foreground line
		/// starts, and HideLine clears it when that sound is stopped.
		/// </summary>
		SoundManager.Sound currentLineSound = null;
		List<SoundManager.Sound> registeredLineSounds = new List<SoundManager.Sound>();
		/// <summary>
		/// Interaction that owns the displayed dialog text; HideLine removes the text only for this
		/// owner, and ShowLine treats background lines as invisible while it is set.
		/// </summary>
		Interaction currentLineInteraction;

		public bool Scripted {
			get {
                                // Computed on every access by scanning the running interactions;
                                // an empty list means not scripted.
                                return currentIInteractions.Find(ia => ia.Scripted) != null;
                        }
		}

                /// <summary>
                /// Whether it is currently safe to autosave. Returns false while a move is unfinished or any interaction is scripted.
                /// </summary>
                public bool CanAutosave {
                        // With no running interactions the loop is empty and autosaving is
                        // allowed.
                        get {
                                foreach (IInteraction ia in currentIInteractions) {
                                        // an unfinished move is not savable
                                        if (ia is Move && !(ia as Move).Finished) {
                                                return false;
                                        }

                                        // unskippable... (scripted) cutscenes should not be autosavable
                                        if (ia.Scripted) {
                                                return false;
                                        }
                                }

                                return true;
                        }
                }

                /// <summary>
                /// An object is pickable if it is in the rail cam's "visible" list and the
                /// interaction manager marks it interactable, or if it carries an inventory,
                /// protagonist or GUI facet regardless of visibility.
                /// </summary>
                private GameObject.GameObjectTestDelegate pickPredicate = delegate(GameObject go) {
                        return (Location.ActiveLocation.RailCam.GetAggregatedParameter("visible").Contains(go.Id) && Location.ActiveLocation.interactionManager.IsInteractable(go.Id))
                                || go.GetFacet<NewInventoryFacet>() != null
                                || go.GetFacet<NewProtagonistFacet>() != null
                                || go.GetFacet<IGuiFacet>() != null;
                };

                internal override GameObject.GameObjectTestDelegate PickPredicate {
                        get {
                                // While the scripted state is on, null is returned in place of the
                                // filter.
                                if (oldScripted)
                                        return null;

                                return pickPredicate;
                        }
                }

                internal ModeGame(ModeSelector modeSelector, Location location)
				: base(modeSelector, location) {
			// Post-increment: the first instance gets 0 and the counter moves to 1.
			instanceId = instanceCounter++;

			//Inventar anlegen
			useWithPanel = (OverlayContainer) OverlayManager.Singleton.CreateOverlayElement("Panel", "MI3/MPU" + instanceId);
			// A 64 by 64 pixel panel that shows the picked item's material; Update moves it to the
			// cursor every frame while it is visible.
			useWithPanel.MetricsMode = GuiMetricsMode.GMM_PIXELS;
			useWithPanel.Width = 64;
			useWithPanel.Height = 64;
			useWithPanel.Top = 0;
			useWithPanel.Left = 4;
			useWithPanel.MaterialName = "Ceville/GUI/Inventory/Item/inv_dummy";
			OverlayFacet.AddToDefaultOverlay(useWithPanel, 240);
			
			useWithPanel.Hide();

			// The dialog box is a 1024 by 512 pixel panel; SetDialogBlend computes its position
			// and alpha from the blend factor.
			dialogBox = (PanelOverlayElement) OverlayManager.Singleton.CreateOverlayElement("Panel", "PG/I/D" + instanceId);
			dialogBox.MetricsMode = GuiMetricsMode.GMM_PIXELS;
			dialogBox.Height = 512;
			dialogBox.Width = 1024;
			dialogBox.Left = -22 - 14;

			dialogBox.MaterialName = "Ceville/fGUI/dialog";

			// With gui/is_top the box rests 512 pixels above the screen and slides down, and SetUV
			// flips its texture vertically; otherwise it rests at the screen height and slides up.
			if (Data.Config.Bool["gui", "is_top", (bool)false]) {
			    dialogTopBase = -512;
			    dialogTopDirection = 1;
			    dialogBox.SetUV(0, 1, 1, 0);
			}
			else {
			    dialogTopDirection = -1;
			    dialogTopBase = Data.Config.Int["graphic", "height", 768];
			}

			dialogBox.Top = dialogTopBase;

			dialogBox.Show();
			OverlayFacet.AddToDefaultOverlay(dialogBox, 70);
			dialogBox.Hide();

			// The box starts fully out; SetDialogBlend shows it the first time the factor rises
			// above 0.
			dialogBlendinFactor = 0;

                        // Starting at 0.99 against a target of 1 makes the first Update call
                        // SetInventoryBlend, because Update steps only when current and target
                        // differ; that first step places the inventory.
                        inventoryBlendinFactor = 1 - 0.01f;
			inventoryTargetBlendinFactor = 1;

			dialogFPP = Ogre.GetAlphaFPP(dialogBox.Name);

			//Letterbox-Layout...
			letterboxBlendinFactor = 0 + 0.01f;
			letterboxTargetBlendinFactor = 0;
			letterboxTop = (PanelOverlayElement) OverlayManager.Singleton.CreateOverlayElement("Panel", "MI3/LB/T" + instanceId);
			// The bars use relative metrics: the full width and 15% of the height each, with the
			// top bar starting fully above the screen.
			letterboxTop.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
			letterboxTop.Width = 1;
			letterboxTop.Height = LETTERBOX_RELATIVE_HEIGHT;
			letterboxTop.Top = -LETTERBOX_RELATIVE_HEIGHT;
			letterboxTop.Left = 0;
			letterboxTop.MaterialName = "Ceville/GUI/letterbox";
			letterboxTop.Hide();
			OverlayFacet.AddToDefaultOverlay(letterboxTop, 40);

			letterboxBottom = (PanelOverlayElement) OverlayManager.Singleton.CreateOverlayElement("Panel", "MI3/LB/B" + instanceId);
			letterboxBottom.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
			letterboxBottom.Width = 1;
			letterboxBottom.Height = LETTERBOX_RELATIVE_HEIGHT;
			// The bottom bar starts at Top = 1, i.e. just below the bottom edge.
			letterboxBottom.Top = 1;
			letterboxBottom.Left = 0;
			letterboxBottom.MaterialName = "Ceville/GUI/letterbox";
			letterboxBottom.Hide();
			OverlayFacet.AddToDefaultOverlay(letterboxBottom, 40);

			letterboxFPP = Ogre.GetAlphaFPP(letterboxBottom.Name);

			cameraDefault = Location.ActiveLocation.RailCam;

			// In-game button for leaving a closeup; its handler refuses the click, returning
			// false, when CanExitCloseup says no, and otherwise exits using the run or walk choice
			// from IsRun.
			closeupExit = new GameObjects.Button("closeup_exit", "Ceville/fGUI/exit/up", "Ceville/fGUI/exit/down");
			closeupExit.PositionSmart(-16, 16, 2);
			closeupExit.MouseUpHandler = delegate(MouseEventArgs e) {
				if (!this.CanExitCloseup())
					return false;

				ExitCloseup(this.IsRun());
				return true;
			};
			closeupExit.LeftOffset = 0;
			closeupExit.TopOffset = 0;
			closeupExit.WidthFactor = 1;
			closeupExit.HeightFactor = 1;
                }

                /// <summary>
                /// Write-only switch; showing and making pickable always go together, so a hidden
                /// button cannot be clicked. Update sets it every frame from CanExitCloseup.
                /// </summary>
                internal bool IsExitCloseupVisible {
                        set {
                                if (value) {
                                        closeupExit.Show();
                                        closeupExit.Pickable = true;
                                }
                                else {
                                        closeupExit.Hide();
                                        closeupExit.Pickable = false;
                                }
                        }
                }

                /// <summary>
                /// Eases 0..1 into 0..1 along half a cosine wave: 0 gives 0, 0.25 about 0.146, 0.5
                /// gives 0.5 and 1 gives 1, so panels start and stop slowly.
                /// </summary>
                float CosInterpolate(float value) {
                        return (float)(-0.5f * System.Math.Cos(value * System.Math.PI) + 0.5f);
                }

                float InterpolatedDialogBlendFactor {
                        get {
                                return CosInterpolate(dialogBlendinFactor);
                        }
                }

                float DialogTargetBlendinFactor {
                        get {
                                return dialogTargetBlendinFactor;
                        }
                        set {
                                dialogTargetBlendinFactor = value;
                        }
                }

                /// <summary>
                /// Applies a new dialog blend factor; Update passes it already clamped to 0..1.
                /// </summary>
                void SetDialogBlend(float blendFactor) {
                        if (blendFactor == dialogBlendinFactor) //No change
                                return;

                        // The box is made visible at the moment the factor first leaves 0; on
                        // windows narrower than 1024 pixels the inventory dialog is hidden at the
                        // same moment, since both would share the screen.
                        if (dialogBlendinFactor <= 0 && blendFactor > 0) {
                                dialogBox.Show();
                                if (Data.Config.Int["graphic", "width", 1024] < 1024) {
                                        Location.ActiveLocation.ProtagonistGroups.HideInventoryDialog = true;
                                }
                        }
                        else if (blendFactor < 0) {
                                dialogBox.Hide();
                                if (Data.Config.Int["graphic", "width", 1024] < 1024) {
                                        Location.ActiveLocation.ProtagonistGroups.HideInventoryDialog = false;
                                }
                        }

                        dialogBlendinFactor = blendFactor;
                        float interpolatedBlendin = InterpolatedDialogBlendFactor;

                        // Example with the default bottom layout, screen height 768 and no
                        // options: fully blended in, Top = 768 + 1 * -1 * max(0, 256) = 512, so
                        // 256 pixels of the box show; a 400 pixel option list would slide it 400
                        // pixels.
                        dialogBox.Top = dialogTopBase + interpolatedBlendin * dialogTopDirection * System.Math.Max(dialogMinHeight, DIALOG_MIN_HEIGHT);
                        // Example: at width 800, Left = -(1020 - 800) = -220; at 1024 or wider,
                        // Left stays 0.
                        dialogBox.Left = -(System.Math.Max(0, (1024 - 4) - Data.Config.Float["graphic", "width", 1024])); //ensure that the dialog box rests at the right screen border if the width is bigger than the box's
                        // The inventory position depends on the dialog blend through
                        // InterpolatedInventoryBlendFactor, so it is recomputed on every dialog
                        // change; the alpha follows the eased value.
                        Location.ActiveLocation.ProtagonistGroups.UpdateInventoryPosition();
                        Ogre.SetAlpha(dialogFPP, interpolatedBlendin);
                }

                internal float InterpolatedInventoryBlendFactor {
                        get {
                                // Takes whichever is larger, the inverted inventory factor or the
                                // dialog factor, so opening the dialog box moves the inventory
                                // just as lowering the inventory factor does; e.g. inventory 1 and
                                // dialog 0.5 give Cos(0.5) = 0.5.
                                return CosInterpolate(System.Math.Max(1 - inventoryBlendinFactor, dialogBlendinFactor));
                        }
                }

                float InventoryTargetBlendinFactor {
                        get {
                                return inventoryTargetBlendinFactor;
                        }
                        set {
                                inventoryTargetBlendinFactor = value;
                        }
                }

		/// <summary>
		/// Only stores the factor; all placement is done by
		/// ProtagonistGroups.UpdateInventoryPosition.
		/// </summary>
		void SetInventoryBlend(float blendFactor) {
			if (blendFactor == inventoryBlendinFactor) //No change
				return;

			inventoryBlendinFactor = blendFactor;
			Location.ActiveLocation.ProtagonistGroups.UpdateInventoryPosition();
		}

		public float LetterboxTargetBlendinFactor {
			get {
				return letterboxTargetBlendinFactor;
			}
			// Any target above 0.5 also hides the inventory dialog, and a target of 0.5 or less
			// brings it back; private code that writes the field directly skips this.
			set {
				letterboxTargetBlendinFactor = value;
				Location.ActiveLocation.ProtagonistGroups.HideInventoryDialog = value > 0.5f;
			}
		}

                /// <summary>
                /// Applies a new letterbox blend factor: the bars are shown the first time the
                /// factor leaves 0, then slid and faded by the eased value.
                /// </summary>
                void SetLetterboxBlend(float blendFactor) {
                        if (blendFactor == letterboxBlendinFactor) //No change
                                return;

                        if (letterboxBlendinFactor <= 0 && blendFactor > 0) {
                                letterboxTop.Show();
                                letterboxBottom.Show();
                        }
                        else if (blendFactor < 0) {
                                letterboxTop.Hide();
                                letterboxBottom.Hide();
                        }

                        letterboxBlendinFactor = blendFactor;
			float interpolatedBlendin = CosInterpolate(letterboxBlendinFactor);

			// Fully blended in (eased 1): the top bar sits at 0 and the bottom bar at 0.85, so
			// each covers 15% of the screen; at 0 both are just off screen.
			letterboxTop.Top = -LETTERBOX_RELATIVE_HEIGHT + interpolatedBlendin * LETTERBOX_RELATIVE_HEIGHT;
			letterboxTop.Height = LETTERBOX_RELATIVE_HEIGHT;

			letterboxBottom.Top = 1 - interpolatedBlendin * LETTERBOX_RELATIVE_HEIGHT;
			letterboxBottom.Height = LETTERBOX_RELATIVE_HEIGHT;

			Ogre.SetAlpha(letterboxFPP, interpolatedBlendin);
                }

                /// <summary>
                /// Mutable statics: changing the height affects later positioning of both bars, and
                /// the speed of 2 makes a full letterbox slide take 0.5 seconds.
                /// </summary>
                public static float LETTERBOX_RELATIVE_HEIGHT = 0.15f;
                public static float LETTERBOX_FULL_BLEND_SPEED = 2;

                /// <summary>
                /// Called on switching to this mode: it drops a leftover manual camera, restores
                /// scripted presentation if an interaction is already scripted, and rebinds the
                /// music and ambient managers to this location.
                /// </summary>
                internal override void Enter() {
                        if (cameraManual != null) {
                                cameraManual.Dispose();
                                cameraManual = null;
                                ForceResetViewportSetup();
                        }
			
		        // EnterScripted sets oldScripted, so Update will not run the transition a second
		        // time.
		        if (Scripted) {
                                EnterScripted();
			}

                        // Rebuilds the viewport only if none is set up; the forced reset above has
                        // already run when a manual camera was dropped.
                        ResetViewportSetup();
                        UpdateCursor();

                        // Providers are delegates, so they read Location.ActiveLocation when
                        // called, not when assigned.
                        SongManager.DefaultSongsProvider = delegate() { return Location.ActiveLocation.RailCam.GetAggregatedParameter("music"); };
                        SongManager.ForceFadeDefault();
                        AmbientManager.DefaultSongsProvider = delegate() { return Location.ActiveLocation.RailCam.GetAggregatedParameter("ambient"); };
                        AmbientManager.ObjectPositionProvider = this.PositionProvider;
                        AmbientManager.CameraPositionProvider = delegate() { return Ogre.Instance.RenderWindowManager.CurrentCameraPosition; };
                        AmbientManager.ForceFadeDefault();
			// Resumes the effects that Leave halted.
			EffectManager.ResumeHaltedEffects();
                        base.Enter();
                }

		/// <summary>
		/// Gives ambient sound sources their world position; an object without a world-position
		/// facet is reported 100000 units below the origin.
		/// </summary>
		private Mogre.Vector3 PositionProvider(string id) {
			IWorldpositionFacet wpf = GameObject.Get(id).GetFacet<IWorldpositionFacet>();
			if (wpf == null) {
				return new Mogre.Vector3(0, -100000, 0);
			}
			return wpf.Position;
		}

		/// <summary>
		/// Switches the presentation into a cutscene: it clears highlighting, hover text and any
		/// pending combination, then sets oldScripted.
		/// </summary>
		private void EnterScripted() {
			highlightObjects = false;
			oldObjectBelowMouse = null;
			useWith = null;
			useWithPanel.Hide();
			feedbackText = null;
			UpdateHighlightObjects();

			oldScripted = true;

                        // The default cursor is loaded first; if the config asks for "mouse", the
                        // null set afterwards takes effect at Update's next UpdateCursor call.
                        mouseCursor = "default";
                        UpdateCursor();
                        string ismode = Data.Config["generic", "indicate_scripted_mode", ""];
                        if (ismode == "mouse") {
                                mouseCursor = null;
                        }
                        else if (ismode == "inventory") {
                                // The "inventory" option slides the inventory away by setting its
                                // target; LeaveScripted sets it back to 1.
                                inventoryTargetBlendinFactor = 0;
                        }
		}

		/// <summary>
		/// Undoes the scripted state if it is active, then resets hover, combination and cursor
		/// state; the letterbox is snapped to 0 at once instead of animated, and running effects
		/// are halted until the next Enter.
		/// </summary>
		internal override void Leave() {
			if (Scripted) {
				LeaveScripted();
			}

			highlightObjects = false;
			oldObjectBelowMouse = null;
			useWith = null;
			useWithPanel.Hide();
			feedbackText = null;
			UpdateHighlightObjects();

			mouseCursor = "default";
			UpdateCursor();
			SetLetterboxBlend(0);
			EffectManager.HaltEffects();

                        base.Leave();
                }

                /// <summary>
                /// Reverses EnterScripted: the inventory slides back, a pending combination shows
                /// its panel again, and the letterbox target returns to 0 through the setter, which
                /// also unhides the inventory dialog.
                /// </summary>
                private void LeaveScripted() {
                        inventoryTargetBlendinFactor = 1;

                        if (useWith != null)
                                useWithPanel.Show();
                        LetterboxTargetBlendinFactor = 0;

			oldScripted = false;

			mouseCursor = "default";
			UpdateCursor();

			try {
				this.Location.BackgroundInteractions.UnMarkAll();
			}
			catch (Exception) {
				//probably 'cause of variable died by scene reload.
			}
                }

                /// <summary>
                /// Null restores the rail cam; either way the viewport is rebuilt at once because
                /// cameraDefault may be the camera in use.
                /// </summary>
                public CameraAbstract GameCamera {
                        set {
                                this.cameraDefault = (value == null) ? Location.ActiveLocation.RailCam : value;
                                this.ForceResetViewportSetup();
                        }
                }

                internal override void KeyDown(KeyEventArgs e) {
                        // Kept for IsRun and Tab, which test Shift.
                        modifier = e.Modifiers;
                        // S toggles subtitles in every state and marks the key handled, so no
                        // other branch sees it.
                        if (e.KeyCode == Keys.S) {
                                Data.Config.Bool["generic", "subtitles"] = !Data.Config.Bool["generic", "subtitles", false];
                                e.Handled = true;
                                return;
                        }
                        if (Scripted) {
                                // In scripted mode the digit keys pick a dialog option: 1 to 9
                                // give indices 0 to 8 and 0 gives 9; the period key skips ahead.
                                switch (e.KeyCode) {
                                case Keys.D1: SelectOption(0); break;
                                case Keys.D2: SelectOption(1); break;
                                case Keys.D3: SelectOption(2); break;
                                case Keys.D4: SelectOption(3); break;
                                case Keys.D5: SelectOption(4); break;
                                case Keys.D6: SelectOption(5); break;
                                case Keys.D7: SelectOption(6); break;
                                case Keys.D8: SelectOption(7); break;
                                case Keys.D9: SelectOption(8); break;
                                case Keys.D0: SelectOption(9); break;
                                case Keys.OemPeriod: BreakScripted(); break;
                                }
                        }
                        else {
                                switch (e.KeyCode) {
                                case Keys.Space:
                                        // Key repeat sends more KeyDown events while Space is
                                        // held; this guard rebuilds the labels only once.
                                        if (highlightObjects) {
                                                break;
                                        }
                                        highlightObjects = true;
                                        UpdateHighlightObjects();
                                        break;

                                case Keys.Tab:
                                        // Shift reverses the cycling direction, since the flag
                                        // passed is true only when Shift is not held; scripts are
                                        // broken first.
                                        ChangeProtagonistGroup(this.Location.ProtagonistGroups.GetCycledProtagonistGroup((modifier & Keys.Shift) == 0), true);
                                        break;

                                case Keys.F5:
                                        MainClass.QuickSave();
                                        break;

                                case Keys.I:
                                        ProtagonistGroups.HideManual = !ProtagonistGroups.hideManual;
                                        break;
                                }
                        }
                }

                private Interaction GetFirstInteraction() {
                        // First running Interaction, skipping other IInteraction kinds such as
                        // moves; null if there is none.
                        return (Interaction)currentIInteractions.Find(ia => ia is Interaction);
                }

                #region dialog options

                internal void SelectOption(int index) {
                        // Indices beyond the options shown are ignored, e.g. pressing 5 while
                        // three options are listed.
                        if (index < 0 || index >= currentOptionContainers.Count)
                                return;

                        currentOptionContainers[index].Click();
                }

                /// <summary>
                /// Options in display order, so index n matches digit key n + 1; filled by
                /// DisplayOptions and cleared by RemoveOptions.
                /// </summary>
                List<DialogOptionFacet> currentOptionContainers = new List<DialogOptionFacet>();

                /// <summary>
                /// Lists one selectable line per goto id; the character and text lists are read at
                /// the same index, and any exception is only logged.
                /// </summary>
                public void DisplayOptions(Interaction interaction, List<string> gotoIds, List<string> localizedLines, List<string> characters) {
                        try {
				mouseCursor = "default";
				UpdateCursor();

                                // Options still shown are removed first; that sets the dialog
                                // target to 0, which the next step sets back to 1.
                                if (currentOptionContainers.Count > 0) {
                                        Console.WriteLine("Uh oh, we still have options displayed?! Not good.");
                                        RemoveOptions();
                                }

                                DialogTargetBlendinFactor = 1;

                                int pos = 0;
                                // Layout trace: two options of 40 pixels get tops 30 and 73, and
                                // dialogMinHeight ends at 30 + 43 + 43 = 116, below 256, so the
                                // box slides the minimum 256 pixels.
                                dialogMinHeight = DIALOG_OPTIONS_PIXEL_MARGIN * 10;

                                foreach (string line in gotoIds) {
                                        string systext = "dialog/options/" + pos;
                                        // Option facets are reused by the id
                                        // "dialog/options/<pos>" and created under dialogBox only
                                        // when missing; RemoveOptions only hides them.
                                        DialogOptionFacet of = GameObject.Get(systext).GetFacet<DialogOptionFacet>();
                                        if (of == null) {
                                                of = new DialogOptionFacet(systext, dialogBox);
                                        }
                                        of.Init(characters[pos], localizedLines[pos], pos, 590, interaction, gotoIds[pos]);

                                        float height = of.Height;
                                        of.Top = dialogMinHeight;
                                        of.Left = 250;
                                        dialogMinHeight += height + DIALOG_OPTIONS_PIXEL_MARGIN;

                                        currentOptionContainers.Add(of);
                                        pos++;
                                }
                        }
                        catch (Exception e) {
                                System.Console.WriteLine("breakme" + e.ToString());
                        }
                }

                #endregion

                internal override void KeyUp(KeyEventArgs e) {
                        // P or Pause opens the pause mode from any state.
                        modifier = e.Modifiers;

                        if (e.KeyCode == Keys.P || e.KeyCode == Keys.Pause) {
                                this.Location.ModeSelector.SetMode(typeof(ModePause));
                                e.Handled = true;
                                return;
                        }

                        // Outside scripted mode, releasing Space ends highlighting and Escape
                        // opens the menu mode; in scripted mode Escape only skips ahead.
                        if (!Scripted) {
                                switch (e.KeyCode) {
                                case Keys.Space:
                                        highlightObjects = false;
                                        UpdateHighlightObjects();
                                        break;

                                case Keys.Escape:
                                        BreakScripted();
                                        this.Location.ModeSelector.SetMode(typeof(ModeMenu2));
                                        break;
                                }
                        }
                        else {
                                switch (e.KeyCode) {
                                case Keys.Escape:
                                        BreakScripted();
                                        break;
                                }
                        }
                }

                /// <summary>
                /// Rebuilds the labels of all interactables, then the inventory shadows. With
                /// highlighting on, each visible interactable is labelled; with it off, only
                /// objects that still carry text are visited, to clear them.
                /// </summary>
                public void UpdateHighlightObjects() {
                        var iMan = InteractionManager;

                        InteractionManager.Interactable useWithInteractable = (useWith == null) ? null : iMan.GetInteractable(useWith);

                        foreach (object go in iMan.GetInteractables()) {
                                try {
                                        string orgid = go as string;

                                        // While highlighting, objects the rail cam does not list
                                        // as visible are left alone.
                                        if (!Location.ActiveLocation.RailCam.GetAggregatedParameter("visible").Contains(orgid) && highlightObjects)
                                                continue;

                                        SceneTextFacet textFacet = GameObject.Get(orgid).GetFacet<SceneTextFacet>();

                                        // When not highlighting, an object without a label has
                                        // nothing to clear, so it is skipped and no text facet is
                                        // created for it.
                                        if (!highlightObjects && (textFacet == null || textFacet.Text == null || textFacet.Text.Length == 0))
                                                continue;

                                        if (textFacet == null) {
                                                textFacet = new SceneTextFacet(orgid, "");
                                        }

                                        bool isBelowMouse = oldObjectBelowMouse != null && orgid == oldObjectBelowMouse.Id; //Check the Old one, otherwise the new ones are not properly rendered

                                        // Only the hovered object's label is clamped to the
                                        // viewport; all others get null.
                                        textFacet.container.ClampToViewportDistance = isBelowMouse ? FEEDBACK_SNOOP_CLAMP_DISTANCE : null;

                                        InteractionManager.Interactable useInteractable = InteractionManager.GetInteractable(orgid);
                                        bool isInteractable = useInteractable.IsInteractable();

                                        // First text: the hovered object shows the current
                                        // feedback text, other interactables their "u"
                                        // description, and without highlighting every label
                                        // becomes empty.
                                        string myUse = isBelowMouse && highlightObjects ? feedbackText
                                                 : (highlightObjects && useInteractable != null && isInteractable) ? useInteractable.ToString("u")
                                                 : "";

                                        string cursor;
                                        string custext = (!highlightObjects || useInteractable == null || !isInteractable) ? ""
                                                 : isBelowMouse ? useInteractable.ToString("u")
                                                 : iMan.GetFeedback(orgid, useWith, "use", out cursor);

                                        // The second text is the "u" description for the hovered
                                        // object and the use feedback for the rest, empty when not
                                        // highlighting.
                                        textFacet.SetText(myUse, custext);

                                        SetTextFacetColor(orgid, useInteractable, useWithInteractable, textFacet, isBelowMouse);
                                }
                                catch (Exception ex) {
                                        Console.WriteLine("Error in UpdateHighlightObjects: " + ex.ToString());
                                }
                        }

                        //Highlighte alles mit Werthebedeutung... (Inventar)
                        if (useWith == null && highlightObjects) {
			    return;
			}

			try {
				var allInventary = GameObject.GetFacets<NewInventoryFacet>();
				foreach (var kvPair in allInventary) {
					NewInventoryFacet invMrk = kvPair.Value as NewInventoryFacet;

					if (invMrk.Visible) {
						// Reached while highlighting only when useWith is set: items that combine
						// with it get an orange shadow if show_combinations allows. Without
						// highlighting, every visible item gets a faint white shadow.
						if (highlightObjects) {
							bool markMrk = iMan.IsExplicitlyCombinable(invMrk.Id, iMan.GetInteractable(invMrk.Id), useWith, useWithInteractable);
							if (markMrk && Data.Config.Bool["generic", "show_combinations", true])
								invMrk.SetShadowColor(1, 0.5f, 0, 0.9f);
						}
						else {
							invMrk.SetShadowColor(1, 1, 1, 0.35f);
						}
					}
				}
			}
			catch (Exception ex) {
			    Console.WriteLine("Error in UpdateHighlightedObjects: " + ex.ToString());
			}

                }

                #region Interaction representation

		/// <summary>
		/// Colour priority: combinable with the pending item (when show_combinations is on) is
		/// orange, usable is red, and anything else is grey; each has a brighter hover variant. A
		/// null interactable leaves the colour unchanged.
		/// </summary>
		public void SetTextFacetColor(string id, InteractionManager.Interactable interactable, InteractionManager.Interactable useWithInteractable, SceneTextFacet textFacet, bool isBelowMouse) {
			if (interactable == null)
				return;

			bool combinable = useWith != null && InteractionManager.IsExplicitlyCombinable(id, interactable, useWith, useWithInteractable);
			bool failureProof;
			int priority;
			// An object counts as usable when GetUse returns something or reports failureProof.
			object use = interactable.GetUse(out failureProof, out priority);

			textFacet.Colour
				= (combinable && Data.Config.Bool["generic", "show_combinations", true])
					? (isBelowMouse ? COLOR_COMBINABLE_HOVER : COLOR_COMBINABLE)
				: ((use != null || failureProof)
					? (isBelowMouse ? COLOR_USABLE_HOVER : COLOR_USABLE)
				: (isBelowMouse ? COLOR_LOOKABLE_HOVER : COLOR_LOOKABLE))
				;
		}
                #endregion

                public void ResetViewportSetup() {
			// Rebuilds the viewport only when none is set up; ForceResetViewportSetup always
			// rebuilds.
			if (viewportSetup.Count == 0) {
				ForceResetViewportSetup();
			}
                }

                public void ForceResetViewportSetup() {
			// Advance(0) puts the spline camera at its current position before it is handed to the
			// viewport.
			if (cameraSpline != null) {
				cameraSpline.Advance(0);
			}

			// The split layout is used only when neither a manual nor a spline camera is active;
			// otherwise a single viewport takes the first non-null of manual, spline and default.
			if (splitscreenCamera != null && cameraManual == null && cameraSpline == null) {
				SetViewportSetup(0, 0, 1, 1, cameraDefault, 0, 0, 0.3f, 0.3f, splitscreenCamera);
			}
			else {
				SetViewportSetup(cameraManual ?? (CameraAbstract)cameraSpline ?? cameraDefault);
			}
		}

		/// <summary>
		/// Releases the cameras and the dialog and use-with overlay elements this instance created,
		/// nulling each field so that a second call does nothing for them.
		/// </summary>
		public override void Dispose() {
			if (dialogFPP != null)
				dialogFPP = null;

			if (cameraSpline != null) {
				cameraSpline.Dispose();
				cameraSpline = null;
			}
			if (splitscreenCamera != null) {
				splitscreenCamera.Dispose();
				splitscreenCamera = null;
			}
			if (cameraManual != null) {
                                cameraManual.Dispose();
                                cameraManual = null;
                        }

                        if (dialogBox != null) {
				OverlayFacet.RemoveFromParentOverlay(dialogBox);
				OverlayManager.Singleton.DestroyOverlayElement(dialogBox);
				dialogBox = null;
			}
			if (useWithPanel != null) {
				OverlayFacet.RemoveFromParentOverlay(useWithPanel);
				OverlayManager.Singleton.DestroyOverlayElement(useWithPanel);
				useWithPanel = null;
			}
		}

		internal override void MouseDown(MouseEventArgs e, IPickableFacet picked) {
			// Each new press clears the double-click flag; MouseDoubleClick sets it again before
			// the matching MouseUp.
			isDoubleClick = false;
		}

                public void ShowCameraShot(string cameraId) {
                        // Null or empty ends the current shot; a new id starts a new spline; the
                        // same id again does nothing, so a shot in progress is not restarted.
                        if (cameraId == null || cameraId.Length == 0) {
				if (this.cameraSpline != null) {
					this.cameraSpline = null;
					ForceResetViewportSetup();
				}
			}
			else {
				if (this.cameraSpline == null || this.cameraSpline.Id != cameraId) {
					this.cameraSpline = new CameraSpline(Location.ActiveLocation, cameraId);
					ForceResetViewportSetup();
				}
			}
		}

		/// <summary>
		/// Jumps the spline to its end; the flag makes Update skip one Advance, and the Advance
		/// after that reports the spline as done and removes it.
		/// </summary>
		internal void FastForwardCamera() {
			if (this.cameraSpline != null) {
				this.dontUpdateCameraSplineForAFrame = true;
				this.cameraSpline.Set(1);
			}
		}

		internal override void MouseDoubleClick(MouseEventArgs e, IPickableFacet picked) {
			isDoubleClick = true;
		}

		internal override void MouseUp(MouseEventArgs e, IPickableFacet picked) {
			bool run = IsRun();

			// A click within closeup_exit_tolerance pixels of the left or right window edge leaves
			// the closeup. With tolerance 20 and width 1024, x = 1010 qualifies since 1024 - 1010
			// = 14.
			if (CanExitCloseup()) {
				// determine horizontal distance from window left and right.
				int tolerance = Data.Config.Int["gui", "closeup_exit_tolerance", 0];
				int mousepos = MainClass.CursorPosition.X;
				int windowWidth = MainClass.Width;

				if (mousepos <= tolerance || windowWidth - mousepos <= tolerance) {
					ExitCloseup(run);
					return;
				}
			}

			// A double click during an ignored closeup's camera interpolation only cuts the
			// interpolation short.
			if (isDoubleClick && Location.ActiveLocation.RailCam.IsInterpolatingIgnoredCloseup) {
				Location.ActiveLocation.RailCam.SuppressCurrentInterpolation = true;
				return;
			}

			if (this.Location.ProtagonistGroups.CurrentGroup == null) {
				Console.WriteLine("Error, no protagonist group set.");
				return;
			}

			// A GUI facet that handles the release itself stops further processing.
			if (picked is IGuiFacet && (picked as IGuiFacet).MouseUp(e)) {
				// Overlay object handled this up by itself. Do nothing.
			}
			else if (Scripted) {
                                // In scripted mode a left click on a dialog option selects it
                                // through the running Interaction, using the option's text facet
                                // data; any other click skips ahead.
                                Interaction ia = GetFirstInteraction();

				if (picked != null && e.Button == MouseButtons.Left) {
					SceneTextFacet txtFacet;
					if ((txtFacet = GameObject.Get(picked.Id).GetFacet<SceneTextFacet>()) != null && picked.Id.StartsWith("dialog/options/")) {
						ia.SelectBox((string)txtFacet.Data);
						return;
					}
				}

                          BreakScripted();
			}
                        else {
				InteractionManager.Interactable interactable = null;
				if (picked != null) {
					interactable = this.InteractionManager.GetInteractable(picked.Id);
				}

				// Left on an interactable triggers its primary use, with "use_inv" for inventory
				// items. Left on empty space starts a ground pick at the cursor, given as
				// fractions of the window size, and ends in a walk or run.
				if (e.Button == MouseButtons.Left) {
					if (interactable != null) {
						ClickPrimary(picked, interactable, picked is NewInventoryFacet ? "use_inv" : "use", run);
					}
					else {
						Location.ActiveLocation.StartPick(run ? new Location.EndPickHandler(this.RunHandler) : new Location.EndPickHandler(this.WalkHandler),
							((float)MainClass.CursorPosition.X / (float)(MainClass.Width)), ((float)MainClass.CursorPosition.Y / (float)(MainClass.Height)));
					}
				}
				else if (e.Button == MouseButtons.Right && useWith != null) {
					useWith = null;
					useWithPanel.Hide();
				}
				else if (e.Button == MouseButtons.Right && interactable != null) {
					if (interactable != null) {
						Interaction ia = new Interaction(this, this.InteractionManager, picked.Id, interactable, "look", null, run);
						this.Defer("look", picked.Id, useWith, run, false, ia);
					}
				}
			}
		}

		/// <summary>
		/// Truth table, with Shift and double click as inputs: single click walks, double click
		/// runs, Shift with a single click runs, and Shift with a double click walks.
		/// </summary>
		private bool IsRun() {
			return ((modifier & Keys.Shift) == 0) ^ (!isDoubleClick); //Xor: Double Click interprets r/w wrong. Here.
		}

		private bool CanExitCloseup() {
			// Closeups can be left only outside scripted mode, when the rail cam is ignorable and
			// is also the default camera, i.e. no GameCamera override is set.
			return !Scripted && Location.ActiveLocation.RailCam.Ignorable && this.cameraDefault == Location.ActiveLocation.RailCam;
		}

		/// <summary>
		/// Queues a call of ExitCloseup(run) in the next frame.
		/// </summary>
		/// <param name="run">whether to run or walk out of the closeup</param>
		public void QueueExitCloseup(bool run) {
			// The queued value survives until Update finds no scripted interaction and runs
			// ExitCloseup.
			exitCloseup = run;
		}

                public void ExitCloseup(bool run) {
			// Clearing the queue first means a queued exit runs only once.
			exitCloseup = null;

                        Location.ActiveLocation.RailCam.IgnoreCloseup = true;
			Location.ActiveLocation.RailCam.AdvanceProtagonistCamera(0);


			// The closeup may name a "meeting place"; only a Vector3 is acted on, and the whole
			// team moves there as scripted moves that Defer accepts even in scripted mode.
			object meetingPlace = Location.ActiveLocation.RailCam.GetSubsetupParameter("meeting place");
			if (meetingPlace != null) {
				if (meetingPlace is Mogre.Vector3) {
					if (Data.Config.Bool["generic", "exit_closeup_letterbox", false])
						LetterboxTargetBlendinFactor = 1;

                                        IInteraction[] ia = this.GetTeamMove((Mogre.Vector3)meetingPlace, run, false, true);
					Defer("move", null, null, run, true, ia);
				}
				else System.Console.WriteLine("Meeting Place in rail cam is not a Vector3, but a " + meetingPlace.GetType());
			}
		}

		public void ScheduleSingleton(IInteraction interaction) {
			// Skippable interactions are broken and scripted ones fast-forwarded; if a scripted
			// one is still running afterwards, scheduling throws instead of running both.
			this.BreakScripted();
			if (Scripted) {
				throw new Exception("Defect script: when scheduling an interaction, the current interaction could not be broken. Don't schedule an interaction if you are not sure that the current one can be broken without, i.e. it has no checkpoints like a dialog has after every line");
			}

                        // The script side returns the player handle, which is stored on the
                        // interaction; BreakScripted later passes it to FastForward.
                        interaction.ActionPlayer = Python.Instance.Schedule("ActionPlayer", interaction);
			currentIInteractions.Add(interaction);
		}

		/// <summary>
		/// Same rules as the single version, for interactions started together such as the members
		/// of a team move.
		/// </summary>
		public void ScheduleSingleton(IEnumerable<IInteraction> interactions) {
			this.BreakScripted();
			if (Scripted) {
				throw new Exception("Defect script: when scheduling an interaction, the current interaction could not be broken. Don't schedule an interaction if you are not sure that the current one can be broken without, i.e. it has no checkpoints like a dialog has after every line");
			}

			foreach (IInteraction ia in interactions) {
				ia.ActionPlayer = Python.Instance.Schedule("ActionPlayer", ia);
			}
			
			currentIInteractions.AddRange(interactions);
		}

		public void InteractionFinished(Interaction interaction) {
			// Removing it may end scripted mode, which Update notices on its next pass; any camera
			// shot is dropped too.
			currentIInteractions.Remove(interaction);
			ShowCameraShot(null);
                }

                /// <summary>
                /// Builds the interaction for a primary click. A complete one is offered to Defer,
                /// and the pending combination is cleared if it runs; a click that starts a
                /// combination makes the item the pending one; a click with no interaction makes
                /// the team walk to the object.
                /// </summary>
                public void ClickPrimary(IPickableFacet picked, InteractionManager.Interactable interactable, string clickType, bool run) {
                        // Create simple interaction
                        Interaction simpleIa = new Interaction(this, this.InteractionManager, picked.Id, interactable, clickType, useWith, run);
                        if (simpleIa.HasInteraction && !simpleIa.combining) {
                                // so far so good, but the location may decide to override
                                if (Defer(simpleIa.ClickType, picked.Id, useWith, run, false, simpleIa)) {
                                        ClearUseWith();
                                }
                        }
                        else {
				// Picking a combinable item: its inventory material is shown next to the cursor,
				// with the dummy material if that lookup throws.
				if (simpleIa.combining) {
					useWith = picked.Id;

					try {
						Material mat = NewInventoryFacet.GetCreateItemMaterial(picked.Id, InteractionManager.GetStatus(picked.Id));
						useWithPanel.MaterialName = mat.Name;
					}
					catch (Exception ex) {
						Console.WriteLine("Material not found for inventory item " + picked.Id + "\r\n" + ex.ToString());
						useWithPanel.MaterialName = "Ceville/GUI/Inventory/Item/inv_dummy";
					}

                                        useWithPanel.Show();
                                        return;
                                }
                                
                                // No interaction was found for this combination, so it is only
                                // logged and the selection stays.
                                if (useWith != null) {
					Console.WriteLine("Missing interaction was found: " + clickType + " " + picked.Id + ", " + useWith);
				}
                                else {
					IWorldpositionFacet wpf = GameObject.Get(picked.Id).GetFacet<IWorldpositionFacet>();
					if (wpf != null) {
						WalkHandler(wpf.Position);
					}
				}
			}
		}

		/// <summary>
		/// Tries to get a location-provided interaction and defers it if possible, else deferral result is false.
		/// </summary>
		/// <returns>whether to defer the specified interaction</returns>
		private bool Defer(string clickType, string picked, string useWith, bool run, bool acceptInScriptedMode, params IInteraction[] interaction) {
			if (!acceptInScriptedMode && this.Scripted) {
				System.Console.WriteLine("Call to ModeGame.Defer while in Scripted mode!");
				return false;
			}

			// The script function decides; a null result means it declined, and nothing is
			// scheduled.
			object result = Python.Instance.TryCall("Defer", null, false, clickType, picked, useWith, interaction, this, run);

			if (result == null) {
				// don't defer
				return false;
			}

			if (!acceptInScriptedMode && this.Scripted) {
				System.Console.WriteLine("Call to ModeGame.Defer after python deferral while in Scripted mode!");
				return false;
			}

			// A single interaction is tested first, then any sequence (arrays included); any other
			// result type throws.
			if (result is IInteraction) {
				ScheduleSingleton(result as IInteraction);
			}
			else if (result is IEnumerable<IInteraction>) {
				ScheduleSingleton(result as IEnumerable<IInteraction>);
			}
			else {
				throw new Exception("Error when processing the result of the locations Defer(...) method: It returned a " + result.GetType() + ", " + result);
			}

			return true;
		}

                /// <summary>
                /// Ends a pending combination and hides its cursor panel.
                /// </summary>
                public void ClearUseWith() {
                        useWith = null;
                        useWithPanel.Hide();
                }

                /// <summary>
                /// Running interactions; Scripted and CanAutosave are derived from this list,
                /// ScheduleSingleton adds to it, and BreakScripted and InteractionFinished remove
                /// from it.
                /// </summary>
                private List<IInteraction> currentIInteractions = new List<IInteraction>();

                /// <summary>
                /// Per-frame step, in order: hover refresh, the script Update hook, panel blends,
                /// cameras, the use-with panel, the context hook, mouse-over labels, script
                /// advance, scripted transitions, closeup exit, camera shake and autosave.
                /// </summary>
                internal override void Update(float time) {
			this.Location.ModeSelector.UpdateObjectBeneathMouse(false);

                        Python.Instance.TryCall("Update", null, true, time);

                        if (dialogTargetBlendinFactor != dialogBlendinFactor) {
                                // Moves a fixed step toward the target, clamped to 0..1; e.g. from
                                // 0 toward 1 with a 0.1 second frame, 0 + 1 * 0.1 * 4 = 0.4.
                                SetDialogBlend(System.Math.Max(0, System.Math.Min(1, dialogBlendinFactor + System.Math.Sign(dialogTargetBlendinFactor - dialogBlendinFactor) * time * DIALOG_PANEL_FULL_BLEND_SPEED)));
                        }

                        if (inventoryTargetBlendinFactor != inventoryBlendinFactor) {
                                SetInventoryBlend(System.Math.Max(0, System.Math.Min(1, inventoryBlendinFactor + System.Math.Sign(inventoryTargetBlendinFactor - inventoryBlendinFactor) * time * INVENTORY_FULL_BLEND_SPEED)));
                        }

			if (LetterboxTargetBlendinFactor != letterboxBlendinFactor) {
				SetLetterboxBlend(System.Math.Max(0, System.Math.Min(1, letterboxBlendinFactor + System.Math.Sign(letterboxTargetBlendinFactor - letterboxBlendinFactor) * time * LETTERBOX_FULL_BLEND_SPEED)));
			}


                        if (cameraSpline != null) {
                                if (dontUpdateCameraSplineForAFrame) {
                                        //normally at the first frame after setting the camera spline, looking at the simulation results, the cspline is advanced
                                        //(because ModeGame.Enter is after Location.Update in MainClass, but breaks everything when CSpline.Set(1) is called.
                                        dontUpdateCameraSplineForAFrame = false;
                                }
                                else {
                                        float done = this.cameraSpline.Advance(time);

                                        // A positive result from Advance ends the shot, and the
                                        // viewport falls back to the next camera in priority.
                                        if (done > 0) {
                                                cameraSpline = null;
                                                ForceResetViewportSetup();
                                        }
                                }
                        }


                        // Only a spline splitscreen camera is advanced, and it is removed when
                        // done; errors are logged so that the frame goes on.
                        if (splitscreenCamera != null && splitscreenCamera is CameraSpline) {
                                try {
                                        CameraSpline cspline = splitscreenCamera as CameraSpline;

                                        float done = cspline.Advance(time);

                                        if (done > 0) {
                                                splitscreenCamera = null;
                                                ForceResetViewportSetup();
                                        }
                                }
                                catch (Exception e) {
                                        Console.WriteLine("Error when advancing the splitscreenCamera: " + e.ToString());
                                }
                        }


			if (useWithPanel.IsVisible) {
				// The cursor is in window pixels, and dividing by the window-to-backbuffer ratio
				// gives overlay pixels; e.g. x = 800 with ratio 1.25 places the panel at 640.
				float x = MainClass.CursorPosition.X / MainClass.WindowBackbufferRatioWidth;
				float y = MainClass.CursorPosition.Y / MainClass.WindowBackbufferRatioHeight;

				useWithPanel.Left = x;
				useWithPanel.Top = y;
			}

			{
				//Protagonistenkamera
                                Location.ActiveLocation.RailCam.AdvanceProtagonistCamera(time);
			}

			string context = Location.ActiveLocation.RailCam.Context;
			string subcontext = Location.ActiveLocation.RailCam.Subcontext;
                        // The script hook runs only when the rail cam's context or subcontext
                        // changes; its errors are swallowed and the new values are stored anyway,
                        // so a failing hook is not retried.
                        if ((oldCamContext != context) || (oldCamSubcontext != subcontext)) {
                                try {
                                        Python.Instance.TryCall("ContextHook", null, true, context, subcontext);
                                }
                                catch (Exception) { }
                                oldCamContext = context;
                                oldCamSubcontext = subcontext;

                        }

			// Mouse Over checking
                        if (!oldScripted)
                        {
			GameObject objectBeneathMouse;

				IPickableFacet picked = Location.ActiveLocation.ModeSelector.BelowMouse;
				objectBeneathMouse = (picked == null) ? null : GameObject.Get(picked.Id);

                                if (objectBeneathMouse != oldObjectBelowMouse || (useWith != oldUseWith)) {
					//Neues Objekt unter dem Mauszeiger
                                        InteractionManager iMan = Location.ActiveLocation.interactionManager;

					//Feedbackmaterial suchen...
                                        string oldFeedbackText = feedbackText;
                                        feedbackText = null;
					if (objectBeneathMouse != null) {
                                                // GetFeedback also picks the cursor through its out
                                                // parameter; the empty-string fallback keeps
                                                // feedbackText non-null for any hovered object, so
                                                // its label is always refreshed below. Inventory
                                                // items always keep the default cursor.
                                                feedbackText = iMan.GetFeedback(objectBeneathMouse.Id, useWith, picked is NewInventoryFacet ? "use_inv" : "use", out mouseCursor) ?? string.Empty;
						if (picked is NewInventoryFacet)
							mouseCursor = "default";
					}
					else {
						mouseCursor = "default";
					}
					UpdateCursor();

					// A non-null old text means an object was hovered before; its label returns to
					// the highlight description, or is cleared, and is recoloured as not hovered.
					if (oldFeedbackText != null) {
						SceneTextFacet old = oldObjectBelowMouse.GetFacet<SceneTextFacet>();
						InteractionManager.Interactable interactable = iMan.GetInteractable(oldObjectBelowMouse.Id);

						// old reference is gone by now. Multiple calls may set the oldFeedbackText to 'gone' (null), though. That's fine.
						if (old == null) System.Console.WriteLine("Fehler: STF ist null");
						else if (!highlightObjects || interactable == null)
							old.SetText("", null);
						else
							old.SetText(interactable.ToString("u"), old.Text);
						SetTextFacetColor(oldObjectBelowMouse.Id, interactable, useWith == null ? null : iMan.GetInteractable(useWith), old, false);
					}

					if (feedbackText != null) {
						// New one is set to show.
						SceneTextFacet tfNew = objectBeneathMouse.GetFacet<SceneTextFacet>();

						if (tfNew == null) {
							tfNew = new SceneTextFacet(objectBeneathMouse.Id, "");
						}

						// The hovered label is clamped to the viewport so its feedback stays
						// readable near the screen edges.
						tfNew.container.ClampToViewportDistance = FEEDBACK_SNOOP_CLAMP_DISTANCE;

						tfNew.SetText(feedbackText, tfNew.Text);
						SetTextFacetColor(objectBeneathMouse.Id, iMan.GetInteractable(objectBeneathMouse.Id), useWith == null ? null :iMan.GetInteractable(useWith), tfNew, true);
                                        }

					oldObjectBelowMouse = objectBeneathMouse;
					oldUseWith = useWith;
				}
                        }

			{
                                //Graue Schrift bei belegtem BelongsToInv
				var areTheyVisible = this.Location.RailCam.GetAggregatedParameter("oneliner");

                                this.Location.BackgroundInteractions._ActivateOnlyIds(areTheyVisible);
			}

                        // Runs every frame so that the edge "transit" cursor and the above-window
                        // cursor follow the mouse even without a hover change.
                        UpdateCursor();
			// Scripts are advanced before the scripted check, so an interaction started or
			// finished this frame changes the presentation in the same frame.
			Python.Instance.Advance(time);

			if (oldScripted != Scripted) {
				if (oldScripted) {
					LeaveScripted();
				} else {
					EnterScripted();
				}
			}

			IsExitCloseupVisible = CanExitCloseup();

			if (exitCloseup != null && !Scripted) {
				ExitCloseup(exitCloseup.Value);
                        }

			if (shakeCamera)
				ShakeCamera(time);

			// perform autosave
			MainClass.timeSinceLastSave += time;
			// After more than 300 accumulated seconds an autosave runs as soon as CanAutosave
			// allows; while it refuses, the test repeats every frame.
			if (MainClass.timeSinceLastSave > 300 && CanAutosave) {
				MainClass.Autosave(null, true);
			}
                }

                /// <summary>
                /// Restarts a shake: strength scales the offset, time is its total length,
                /// frequency sets how fast the offset swings and turnFrequency how fast its
                /// direction turns.
                /// </summary>
                public void SetShakeCamera(float strength, float time, float frequency, float turnFrequency) {
                        shakeCameraStrength = strength;
                        shakeCameraTotalTime = time;
                        shakeCameraFrequency = frequency;
                        shakeCameraTurnFrequency = turnFrequency;
                        shakeCamera = true;
                        shakeCameraCurrentTime = 0;
                }

                void ShakeCamera(float time) {
                        shakeCameraCurrentTime += time;

                        if (shakeCameraCurrentTime >= shakeCameraTotalTime) {
                                shakeCamera = false;
                                return;
                        }

                        // Envelope sin(2 pi t / T - pi / 2) / 2 + 0.5 rises from 0 to 1 at half
                        // time and falls back to 0; e.g. with T = 2 at t = 0.5 it gives 0.5.
                        float strength = Mogre.Math.Sin(shakeCameraCurrentTime / shakeCameraTotalTime * (float)(System.Math.PI * 2) - (float)(System.Math.PI / 2)) / 2 + 0.5f;

                        // A unit direction that turns turnFrequency times per second, scaled by a
                        // sine that swings frequency times per second between -1 and 1.
                        Mogre.Vector2 shake = new Mogre.Vector2(
                                Mogre.Math.Cos(shakeCameraCurrentTime * shakeCameraTurnFrequency * (float)(System.Math.PI * 2)),
                                Mogre.Math.Sin(shakeCameraCurrentTime * shakeCameraTurnFrequency * (float)(System.Math.PI * 2)));
                        float mul = Mogre.Math.Sin(shakeCameraCurrentTime * shakeCameraFrequency * (float)(System.Math.PI * 2));

                        Mogre.Vector2 shakeStr = shake * mul * strength * shakeCameraStrength;

                        Ogre.Instance.RenderWindowManager.ShakeCamera(shakeStr);
                }

                /// <summary>
                /// End handler of a ground pick; if a script started while the pick was in
                /// progress, the move is dropped.
                /// </summary>
                private void WalkHandler(Vector3 point) {
			if (this.Scripted)
			    return;
		    
                        this.MoveHandler(point, false, false);
                }

                private void RunHandler(Vector3 point) {
			if (this.Scripted)
			    return;
		
			this.MoveHandler(point, true, false);
                }

		private void MoveHandler(Vector3 point, bool run, bool forceAsScripted) {
			// Targets within distance 1 of the world origin are ignored.
			if (point.SquaredLength <= 1) //me am zero
				return;

			IInteraction[] ia = GetTeamMove(point, run, false, forceAsScripted);
			Defer("move", null, null, run, false, ia);
		}

		public IInteraction[] GetTeamMove(Mogre.Vector3 point, bool run, bool beam) {
			return GetTeamMove(point, run, beam, false);
		}

		/// <summary>
		/// Builds moves, or with beam set instant Beam placements at the path ends, for every
		/// member of the current group; any exception is logged and gives null.
		/// </summary>
		internal IInteraction[] GetTeamMove(Mogre.Vector3 point, bool run, bool beam, bool forceAsScripted) {
		    try {
			string modestr = run ? "run" : "walk";

			IList<string> groupMember = this.Location.ProtagonistGroups.CurrentGroup.Protagonists;

			// A lone protagonist gets a single move, or a beam to where that move would end.
			if (groupMember.Count == 1) {
				Move onlyOne = new Move(groupMember[0], point, modestr,
					null, true,
					null, null, true,
					null, true,
					null,
					null, null, null, null);
				onlyOne.scripted = forceAsScripted;

				return new IInteraction[] { beam ? (IInteraction) new Beam(
					groupMember[0], onlyOne.PathEndPosition, onlyOne.PathEndOrientation) : (IInteraction) onlyOne };
			}

			Move[] currentTeam = new Move[groupMember.Count];
			Move fastest = null;
			float min = float.PositiveInfinity;

			// Every member's move is planned first to find the one with the shortest time to
			// arrival.
			for (int i = 0; i < groupMember.Count; i++) {
				Move mrkGroupMemberMove_i = new Move(groupMember[i], point, modestr, null, true,
					null, null, true,
					null, true,
					null, null, null, null, null);

				mrkGroupMemberMove_i.scripted = forceAsScripted;

				currentTeam[i] = mrkGroupMemberMove_i;

				if (mrkGroupMemberMove_i.SecondsToEndOfMove < min) {
				    min = mrkGroupMemberMove_i.SecondsToEndOfMove;
				    fastest = mrkGroupMemberMove_i;
				}
			}

			//Share Move: All Members of the team that don't have the fastest way to the destination must not run but walk,
			//so they repeat the team order as if it was a request to them
			for (int i = 0; i < groupMember.Count; i++) {
				// The fastest member's move is put at index 0; every other member gets a new move
				// with different settings and a random initial delay, so followers do not all
				// start together.
				if (currentTeam[i] == fastest) {
				    currentTeam[i] = currentTeam[0];
				    currentTeam[0] = fastest;
				} else {
				    currentTeam[i] = new Move(groupMember[i], point, modestr, null, true,
					    40, true, true,
					    null, true,
					    null, null, null, null, null);
				    currentTeam[i].scripted = forceAsScripted;
				    currentTeam[i].SetRandomInitialDelay();
				}
			}

			if (!beam)
				return currentTeam; //ie, currentTeam is a Move[]

			else {
				//beam them to the destination
				Beam[] beams = new Beam[groupMember.Count];

				for (int i = 0; i < groupMember.Count; i++) {
					Move curmove = currentTeam[i];
					beams[i] = new Beam(groupMember[i], curmove.PathEndPosition, curmove.PathEndOrientation);
				}

				return beams;
			}
		    }
		    catch (Exception e) {
			Console.WriteLine("Error during GetTeamMove: " + e.ToString());
			return null;
		    }
		}

                /// <summary>
                /// Starts one spoken line and returns how long to show it: 0.1 seconds with
                /// skip_dialog, the sound length plus 0.2 seconds, or the per-character estimate,
                /// with 0 for empty text. Any exception gives 0 and no sound handle.
                /// </summary>
                public float ShowLine(Interaction interaction, string character, string text, string audioId, bool background, out object soundHandle) {
		    try {
			// A background line is invisible only while another line owns the dialog text; such a
			// line plays quietly and does not take over the text.
			bool invisible = (currentLineInteraction != null) ? background : false;

			soundHandle = null;
			if (audioId != null && audioId.Length > 0) {
				try {
                                        // A new foreground line lowers the previous foreground
                                        // sound to the silent background volume instead of
                                        // stopping it.
                                        if (currentLineSound != null && !invisible) {
                                                currentLineSound.Volume = Data.Config.Float["audio", "background_speech_silent", 0];
                                                currentLineSound = null;
                                        }

					// Audio path: the audio location, then audio, [@language] and <id>.ogg.
					string path = System.IO.Path.Combine(Data.GetAudioLocation(audioId), "audio", "[@" + Data.Config["generic", "language", "en"] + "]", audioId + ".ogg");
					if (Data.Config.Bool["generic", "play_dialog", true] && System.IO.File.Exists(path)) {
						// Volume: foreground lines use audio/speech; background lines use the
						// silent or loud background setting, depending on whether they are
						// invisible.
						soundHandle = SoundManager.Play(
							null,
							path,
							SoundManager.SoundType.Speech,
							false,
							background ? (invisible ? Data.Config.Float["audio", "background_speech_silent", 0] : Data.Config.Float["audio", "background_speech_loud", 0]) : Data.Config.Float["audio", "speech", 1]);

                                                if (!invisible) {
                                                        currentLineSound = (SoundManager.Sound)soundHandle;
                                                }
					}
					else {
						Console.WriteLine("soundfile " + audioId + ": not found");
					}
				}
				catch (Exception ex) {
					Console.WriteLine("Problem when starting the soundfile " + audioId + ": " + ex.Message);
				}
			}

                        // A visible line replaces the dialog text; text appears when there is no
                        // sound or when subtitles are on, in the speaker's colour, and background
                        // lines are not clamped.
                        if (!invisible) {
                                GameObject.Destroy(DIALOG_ID);
                                currentLineInteraction = interaction;

                                if (soundHandle == null || Data.Config.Bool["generic", "subtitles", false]) {
                                        SceneTextFacet textfacet = new SceneTextFacet(DIALOG_ID, text, new SceneTextContainer(DIALOG_ID, character, background ? null : DIALOG_CLAMP_DISTANCE, new SceneTextPositioning[] { SceneTextPositioning.H_FALL }));
					textfacet.Colour = GetTalkColor(character);
					textfacet.IsDialog = true;
                                }
                        }

			if (Data.Config.Bool["generic", "skip_dialog", false]) {
				return 0.1f;
			}
			if (currentLineSound != null)
				return (float)currentLineSound.Length + 0.2f;
			else
				return (text.Length == 0) ? 0 : CONST_DURATION + text.Length * DURATION_PER_CHARACTER;
		    }
		    catch (Exception) {
                        soundHandle = null;
			return 0;
		    }
		}

		/// <summary>
		/// Removes the text only if this interaction still owns it, but always stops and disposes
		/// the given sound; a handle that is not a SoundManager.Sound makes the cast throw, and
		/// that is only logged.
		/// </summary>
		public void HideLine(Interaction interaction, string character, object soundHandle) {
			try {
                                if (interaction == currentLineInteraction) {
                                        GameObject.Destroy(DIALOG_ID);
                                        currentLineInteraction = null;
                                }

                                SoundManager.Sound sound = (SoundManager.Sound) soundHandle;

				if (sound != null) {
					sound.Stop();
					sound.Dispose();
					if (sound == currentLineSound)
						currentLineSound = null;
				}
			}
			catch (Exception e) {
				System.Console.WriteLine("Exception! " + e.ToString());
			}
		}

		/// <summary>
		/// Breaks all non-scripted interactions and moves the script forward to finish the active interactions.
		/// </summary>
                private void BreakScripted() {
			// Captured before the loop, since breaking interactions can change Scripted.
			bool wasScripted = Scripted;

                        // Iterates backwards so that RemoveAt does not shift entries not yet
                        // visited; scripted entries stay in the list and are only fast-forwarded.
                        for (int i = currentIInteractions.Count - 1; i >= 0; i--) {
                                IInteraction ia = currentIInteractions[i];

                                if (!ia.Scripted) {
					ia.Break();
					currentIInteractions.RemoveAt(i);
                                }
				else {
                                        Python.Instance.FastForward(ia.ActionPlayer);
                                }
                        }
	   
			//wenn wir cutscene gewaltsam unterbrochen haben, dann wollen wir hier gerne sofort danach nicht weiter interpolieren
			if (wasScripted) {
				// After a cutscene is cut short, the rail cam's interpolation in progress is
				// suppressed.
				Location.ActiveLocation.RailCam.SuppressCurrentInterpolation = true;
			}
		}

                /// <summary>
                /// Slides the dialog box out and hides the option facets; the facets remain as game
                /// objects for DisplayOptions to reuse.
                /// </summary>
                public void RemoveOptions() {
                        if (Data.Config["generic", "indicate_scripted_mode", ""] == "mouse") {
                                mouseCursor = null;
                        }
                        DialogTargetBlendinFactor = 0;

                        if (currentOptionContainers.Count > 0) {
                                foreach (DialogOptionFacet of in currentOptionContainers) {
                                        of.Visible = false;
                                }
                                currentOptionContainers.Clear();
                        }
                }

                /// <summary>
                /// Passes the cursor to every GUI facet as fractions of the window size; e.g. x =
                /// 512 in a 1024 pixel window gives 0.5.
                /// </summary>
                internal override void MouseMove(MouseEventArgs e, int dX, int dY) {
			var guiMrkFacets = GameObject.GetFacets<IGuiFacet>();

			if (guiMrkFacets == null)
				return;

			float xPos, yPos;

			var cursorPoint = MainClass.CursorPosition;
			xPos = (float)(cursorPoint.X) / (float)(MainClass.Width);
			yPos = (float)(MainClass.CursorPosition.Y) / (float)(MainClass.Height);

			foreach (IGuiFacet guiMrkFacet in guiMrkFacets.Values) {
				guiMrkFacet.MouseMove(e, xPos, yPos);
			}
		}

		internal override void MouseDrag(MouseEventArgs e, int dX, int dY, GameObject draggedObject) {
			var guiMrkFacets = GameObject.GetFacets<IGuiFacet>();

			if (guiMrkFacets == null)
				return;

			float xPos, yPos;

			var cursorPoint = MainClass.CursorPosition;
			xPos = (float)(cursorPoint.X) / (float)(MainClass.Width);
			yPos = (float)(MainClass.CursorPosition.Y) / (float)(MainClass.Height);

			foreach (IGuiFacet guiFacet in guiMrkFacets.Values) {
				guiFacet.MouseDrag(e, xPos, yPos);
			}
		}

                #region players changing

                public void ChangeProtagonistGroup(ProtagonistGroup group, bool breakScripts) {
                        // Activating the group that is already current does nothing.
                        if (group == this.Location.ProtagonistGroups.CurrentGroup)
                                return;

                        if (breakScripts) {
				BreakScripted();
				if (Scripted) {
					//group changing is forbidden as long as a script cannot be broken, e.g. as long a cutscene is being played.
					return;
				}
			}

                        // A pending combination belongs to the old group's inventory, so it is
                        // cancelled before switching.
                        useWith = null;
                        useWithPanel.Hide();

			this.Location.ProtagonistGroups.ActivateGroup(group);
                        
                        // The script hook runs after the new group is active.
                        Python.Instance.TryCall("ChangeGroup", null, true, group);
		}

		#endregion

		/// <summary>
		/// Picks the cursor from mouseCursor, with two overrides: above the window (negative Y) it
		/// shows "windows", and within the closeup-exit tolerance of either side edge it shows
		/// "transit", which wins if both apply.
		/// </summary>
		private void UpdateCursor() {
			var cursorPoint = MainClass.CursorPosition;

			var cursorX = cursorPoint.X;
			var cursor = mouseCursor;

			if (MainClass.CursorPosition.Y < 0) {
				cursor = "windows";
			}

			if (Location.ActiveLocation.RailCam.Ignorable && this.cameraDefault == Location.ActiveLocation.RailCam) {
				int sizeLimit = Data.Config.Int["gui", "closeup_exit_tolerance", 0];
				int windowWidth = MainClass.Width;
				if (cursorX <= sizeLimit || (windowWidth - cursorX) <= sizeLimit) {
					cursor = "transit";
				}
			}

			MainClass.LoadCursor(cursor);
		}
	}
}
