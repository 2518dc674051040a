/*
 * Lets the user edit railcam views in-game with a free camera driven by keys, right-drag rotation
 * and the wheel for field of view. Clicking a camera marker loads its stored view and selects it,
 * and Return writes the free camera's current view back into that camera's dictionary. Dragging a
 * marker moves it and patches the triggers of sub-context cameras that share its coordinates.
 * Clicking or dragging on empty space picks a ground point and moves the railcam there. On screens
 * wider than 4:3, two half-transparent panels cover the area outside 4:3.
 */
using System;

using Mogre;
using System.Windows.Forms;

namespace Ceville
{
	/// <summary>
	/// Mode for editing the views of the railcam (ingame only)
	/// </summary>
	class ModeEditRailcam : Mode
	{
		// Multiplies the arguments to Rotate and Pitch:
		internal const float ROTATE_SPEED = 0.01f;

		// Used for fine adjustments:
		internal const float SLOWDOWN_FACTOR = 0.05f;

		// Multiplies the movement vector:
		internal const float MOVE_SPEED = 1000.0f;

		// Multiplies the drag vector:
		internal const float DRAG_SPEED = 0.06f;

		/// <summary>
		/// Camera this mode renders through; created in the constructor, disposed and nulled in
		/// Dispose.
		/// </summary>
		CameraManual cameraManual;

		/// <summary>
		/// Per-axis direction of -1, 0 or +1. KeyDown sets it, KeyUp clears it, and Update turns it
		/// into a relative move each frame.
		/// </summary>
		Vector3 translate = Vector3.ZERO;

		/// <summary>
		/// Modifiers from the latest key event. Shift here changes both Update speed and drag
		/// speed.
		/// </summary>
		Keys modifier;

		/// <summary>
		/// Both panels stay null when the aspect ratio is 4:3 or narrower. Code that uses them only
		/// tests panel1, since both are always created together.
		/// </summary>
		PanelOverlayElement panel1;
		PanelOverlayElement panel2;
		/// <summary>
		/// Lets Leave restore the indicator's visibility from before Enter.
		/// </summary>
		bool widescreenIndicatorWasShownOnEnter;

		/// <summary>
		/// True while Control is held; a marker drag then moves vertically instead of over the
		/// ground.
		/// </summary>
		bool translateZ;

		/// <summary>
		/// Camera dictionary chosen by a left or right click. Return writes into it, and its label
		/// is shown red while selected.
		/// </summary>
		IronPython.Runtime.PythonDictionary selectedCameraNode;

		/// <summary>
		/// Constructor
		/// </summary>
		internal ModeEditRailcam(ModeSelector modeSelector, Location location) : base(modeSelector, location)
		{
			// Create the Camera:
			cameraManual = new CameraManual(Location.ActiveLocation);

			// Display overlays indicating the 4:3 area if the aspect ratio is wider than 4:3.
			if (Ogre.Instance.FramebufferAspectRatio > 1.3333334f)
			{
				// Width example: at 1920 wide and aspect 16/9, 0.6666667 / 1.7778 = 0.375, so the
				// width is 1920 * (0.5 - 0.375) = 240 px. That is the strip left of a centred 1440
				// px 4:3 area.
				panel1 = (PanelOverlayElement)OverlayManager.Singleton.CreateOverlayElement("Panel", "MER/P1");
				panel1.MetricsMode = GuiMetricsMode.GMM_PIXELS;
				// ( 1024x768 * (0.5 - (0.666667 / self.container.aspectRatio)) , 1024x768 * 0.5 - 1/2. * (1024x768 / (16/9)) )
				panel1.SetDimensions(Data.Config.Int["graphic", "width", 1024] * (0.5f - 0.6666667f / Ogre.Instance.FramebufferAspectRatio), Data.Config.Int["graphic", "height", 768]);
				panel1.SetPosition(0f, 0f);
				panel1.MaterialName = "dev_widescreen_indicator";
				panel1.Hide();
				GameObjects.OverlayFacet.AddToDefaultOverlay(panel1, 210);

				panel2 = (PanelOverlayElement)OverlayManager.Singleton.CreateOverlayElement("Panel", "MER/P2");
				panel2.MetricsMode = GuiMetricsMode.GMM_PIXELS;
				// ( 1024x768 * (0.5 - (0.666667 / self.container.aspectRatio)) , 1024x768 * 0.5 - 1/2. * (1024x768 / (16/9)) )
				panel2.SetDimensions(Data.Config.Int["graphic", "width", 1024] * (0.5f - 0.6666667f / Ogre.Instance.FramebufferAspectRatio), Data.Config.Int["graphic", "height", 768]);
				// Starts at width * (0.5 + 0.375), which is 1680 for 1920, the right edge of the
				// 4:3 area.
				panel2.SetPosition(Data.Config.Int["graphic", "width", 1024] * (0.5f + 0.6666667f / Ogre.Instance.FramebufferAspectRatio), 0f);
				panel2.MaterialName = "dev_widescreen_indicator";
				panel2.Hide();
				GameObjects.OverlayFacet.AddToDefaultOverlay(panel2, 210);

				// Both panels share this material, so one alpha call sets both to half
				// transparency.
				Ogre.SetAlpha((MaterialPtr)MaterialManager.Singleton.GetByName("dev_widescreen_indicator"), 0.5f);
			}
		}

		/// <summary>
		/// Starts editing from the view currently on screen. If GetCurrentCamera returns false, the
		/// manual camera keeps its previous pose.
		/// </summary>
		internal override void Enter()
		{
			if (panel1 != null)
			{
				// Records the visibility before showing the panels, so Leave can undo only its own
				// change.
				widescreenIndicatorWasShownOnEnter = panel1.IsVisible;
				panel1.Show();
				panel2.Show();
			}

			Vector3 pos;
			Quaternion quat;
			float prefov;
			if (Ogre.Instance.RenderWindowManager.GetCurrentCamera(out pos, out quat, out prefov))
			{
				cameraManual.Set(pos, quat, prefov);
			}
			
			// Makes cameraManual the camera the viewport renders through.
			ResetViewportSetup();

			Location.ActiveLocation.RailCam.Visualize = true;

			base.Enter();
		}

		internal override void Leave()
		{
			Location.ActiveLocation.RailCam.Visualize = false;

			base.Leave();
			if (!widescreenIndicatorWasShownOnEnter && panel1 != null)
			{
				panel1.Hide();
				panel2.Hide();
			}
		}

		/// <summary>
		/// Opposite keys write the same axis, so the last one pressed wins. Any exception is
		/// written to the console and not passed on.
		/// </summary>
		internal override void KeyDown(KeyEventArgs e)
		{
			try {
				modifier = e.Modifiers;
				switch (e.KeyCode)
				{
					case Keys.W:
						translate.z = -1;
						break;
					case Keys.S:
						translate.z = +1;
						break;
					case Keys.A:
						translate.x = -1;
						break;
					case Keys.D:
						translate.x = +1;
						break;
					case Keys.Q:
						translate.y = +1;
						break;
					case Keys.Y:
						translate.y = -1;
						break;
					case Keys.ControlKey:
						translateZ = true;
						break;
					case Keys.R:
						cameraManual.ToggleWireframe();
						break;
					case Keys.D0:
						Location.ActiveLocation.RailCam.WriteCameraDefinition();
						break;

					case Keys.Return:
						if (selectedCameraNode != null)
						{
							Console.WriteLine("Have: " + selectedCameraNode["fov"] + ", " + selectedCameraNode["pos"] + ", " + selectedCameraNode["quat"]);
							Console.WriteLine("set: " + cameraManual.FOVy + ", " + cameraManual.Position + ", " + cameraManual.Orientation);
							// Copies FOV, position and orientation into the selected node, then
							// turns its label white to show it was set. The node itself stays
							// selected.
							selectedCameraNode["fov"] = cameraManual.FOVy;
							selectedCameraNode["pos"] = cameraManual.Position;
							selectedCameraNode["quat"] = cameraManual.Orientation;
							Console.WriteLine("Camera " + ((selectedCameraNode["mesh"] as GameObjects.MeshFacet).Id) + " set.");
							GameObjects.GameObject.Get((selectedCameraNode["mesh"] as GameObjects.MeshFacet).Id).GetFacet<GameObjects.SceneTextFacet>().Colour = ColourValue.White;
						}
						break;
				}
			}
			catch (Exception ex) {
			    Console.WriteLine("Error om ModeEditRailCam.KeyDown: " + ex.ToString());
			}
		}

		/// <summary>
		/// Releasing either key of a pair zeroes that axis, even if the opposite key is still held.
		/// </summary>
		internal override void KeyUp(KeyEventArgs e)
		{
			modifier = e.Modifiers;
			switch (e.KeyCode)
			{
				case Keys.W:
				case Keys.S:
					translate.z = 0;
					break;
				case Keys.A:
				case Keys.D:
					translate.x = 0;
					break;
				case Keys.Q:
				case Keys.Y:
					translate.y = 0;
					break;
				case Keys.ControlKey:
					translateZ = false;
					break;
			}
		}

		internal override void MouseMove(MouseEventArgs e, int dX, int dY)
		{
			// With the right button held, mouse deltas rotate the camera; for example dX = 100
			// gives a yaw of -1.
			if ((e.Button & MouseButtons.Right) != 0)
			{
				cameraManual.Yaw(-dX * ROTATE_SPEED);
				cameraManual.Pitch(-dY * ROTATE_SPEED);
			}
		}

		internal override bool StartDrag(MouseEventArgs e, GameObjects.GameObject draggedObject)
		{
			// A drag starts only with the left button, and only on empty space or on an object
			// whose id starts with "$c".
			return (e.Button == MouseButtons.Left) && ((draggedObject == null) || (draggedObject.Id.StartsWith("$c")));
		}

		internal override void MouseDrag(MouseEventArgs e, int dX, int dY, GameObjects.GameObject draggedObject)
		{
			if ((draggedObject != null) && (draggedObject.Id.StartsWith("$c"))) {
			    // Shift scales drags by 0.05 for fine placement.
			    float s = (modifier & Keys.Shift) != 0 ? SLOWDOWN_FACTOR : 1f;
			    
			    var o = draggedObject.GetFacet<GameObjects.IWorldpositionFacet>();
			    var cam = cameraManual.Direction;
			    // Up is +Y, or -Y when the camera is upside down, so drag directions follow the
			    // screen.
			    var up = Vector3.UNIT_Y * (cameraManual.Up.y >= 0 ? 1 : -1);
			    
			    Vector3 translation;
			    if (translateZ) {
			        translation = new Vector3(0, dY, 0) * (up.y >= 0 ? -1 : 1);
			    } else {
			        // Projects the view direction onto the ground plane. When looking straight
			        // down the projection is zero, so the X axis is used rather than normalising a
			        // zero vector.
			        var dirH = cam;
			        dirH.y = 0;
			        if (dirH == Vector3.ZERO)
			            dirH = Vector3.UNIT_X;
			        else
			            dirH.Normalise();
			        // Horizontal axis perpendicular to both up and the ground direction, used for
			        // sideways drags.
			        var hGrad = up.CrossProduct(dirH);
			        
			        translation = dY * dirH * (cameraManual.Up.y >= 0 ? -1 : 1) + dX * hGrad * -1;
			    }
			    // Example: dX = 10 without Shift gives 1 * 10 * 0.06 = 0.6 per pixel, so the
			    // marker moves 6 units along -hGrad.
			    o.Translate(s * 10.0f * DRAG_SPEED * translation);
			    
			    // Patch the camera definition with new coordinates:
			    var cameraNode = Location.ActiveLocation.RailCam.GetCamera(o.Id);
			    if (cameraNode != null) {
			        // The old trigger is read before the loop. Cameras whose trigger x or y lies
			        // within 0.01 of it follow the marker, taking x from Position.x and y from
			        // Position.z. The dragged camera's own mesh is skipped because it has already
			        // moved. Vector2 is a struct, so the changed trigger must be stored back into
			        // the dictionary.
			        var prevTrigger = (Vector2)cameraNode["trigger"];
    			    foreach (IronPython.Runtime.PythonDictionary c in Location.ActiveLocation.RailCam.GetSubContextCameras(o.Id).values()) {
    			        var trigger = (Vector2)c["trigger"];
    			        var mesh = c["mesh"] as GameObjects.MeshFacet;
    			        if (System.Math.Abs(trigger.x - prevTrigger.x) < +0.01) {
    			            trigger.x = o.Position.x;
    			            if (c != cameraNode) {
    			                mesh.Position = new Vector3(o.Position.x, mesh.Position.y, mesh.Position.z);
    			            }
    			        }
    			        if (System.Math.Abs(trigger.y - prevTrigger.y) < +0.01) {
    			            trigger.y = o.Position.z;
    			            if (c != cameraNode) {
    			                mesh.Position = new Vector3(mesh.Position.x, mesh.Position.y, o.Position.z);
    			            }
    			        }
    			        c["trigger"] = trigger;
    			    }
    			    // The marker's world Y is stored under the key "z".
    			    cameraNode["z"] = o.Position.y;
    			}

			} else {
			    // A drag on empty space picks a ground point at the normalised cursor position;
			    // TestHandler then receives the hit point.
			    Console.WriteLine(System.Windows.Forms.Cursor.Position + " => " + Ceville.MainClass.CursorPosition);
			    Console.WriteLine(Ceville.MainClass.CursorPosition + " => " + (float)Ceville.MainClass.CursorPosition.X / (float)Ceville.MainClass.Width + ", " + (float)Ceville.MainClass.CursorPosition.Y / (float)Ceville.MainClass.Height);

			    Location.EndPickHandler endPickDeleg;
			    endPickDeleg = new Location.EndPickHandler(TestHandler);
			    Location.ActiveLocation.StartPick(endPickDeleg, (float)Ceville.MainClass.CursorPosition.X / (float)Ceville.MainClass.Width, (float)Ceville.MainClass.CursorPosition.Y / (float)Ceville.MainClass.Height);
			}
		}

		internal override void MouseWheel(MouseEventArgs e)
		{
			// Each wheel step multiplies or divides the FOV by 1.05 whatever the delta's size, for
			// example 45 becomes 47.25. A delta of 0 leaves it unchanged.
			cameraManual.FOVy = (float)(cameraManual.FOVy * System.Math.Pow(1.05, System.Math.Sign(e.Delta)));
		}
		
		public void ResetViewportSetup()
		{
			SetViewportSetup(cameraManual);
		}

		/// <summary>
		/// Each resource is nulled after release, so calling Dispose again does nothing.
		/// </summary>
		public override void Dispose()
		{
			if (cameraManual != null)
			{
				cameraManual.Dispose();
				cameraManual = null;
			}
			if (panel1 != null)
			{
				GameObjects.OverlayFacet.RemoveFromParentOverlay(panel1);
				OverlayManager.Singleton.DestroyOverlayElement(panel1);
				panel1 = null;
			}
			if (panel2 != null)
			{
				GameObjects.OverlayFacet.RemoveFromParentOverlay(panel2);
				OverlayManager.Singleton.DestroyOverlayElement(panel2);
				panel2 = null;
			}
		}

		/// <summary>
		/// With no camera under the cursor, a left click starts the same ground pick as MouseDrag.
		/// On a camera, left and middle load its view, while left and right select it, so middle
		/// only previews.
		/// </summary>
		internal override void MouseUp(MouseEventArgs e, GameObjects.IPickableFacet picked)
		{
			IronPython.Runtime.PythonDictionary camera = null;
			if (picked != null) {
				camera = Location.ActiveLocation.RailCam.GetCamera(picked.Id);
			}

			if (camera == null)
			{
			    if (e.Button == MouseButtons.Left) {
    				Console.WriteLine(System.Windows.Forms.Cursor.Position + " => " + Ceville.MainClass.CursorPosition);
    				Console.WriteLine(Ceville.MainClass.CursorPosition + " => " + (float)Ceville.MainClass.CursorPosition.X / (float)Ceville.MainClass.Width + ", " + (float)Ceville.MainClass.CursorPosition.Y / (float)Ceville.MainClass.Height);
    			    Location.EndPickHandler endPickDeleg;
    			    endPickDeleg = new Location.EndPickHandler(TestHandler);
    			    Location.ActiveLocation.StartPick(endPickDeleg, (float)Ceville.MainClass.CursorPosition.X / (float)Ceville.MainClass.Width, (float)Ceville.MainClass.CursorPosition.Y / (float)Ceville.MainClass.Height);
			    }
			    return;
			}
			
			if (camera != null)
			{
			    if (e.Button == MouseButtons.Left || e.Button == MouseButtons.Middle)
			    {
    			    cameraManual.Position = (Vector3)camera["pos"];
    			    cameraManual.Orientation = (Quaternion)camera["quat"];
    			    cameraManual.FOVy = Python.AsFloat(camera["fov"]);
    			}
    			if (e.Button != MouseButtons.Middle)
    			{
    			    if (selectedCameraNode != null)
    			    {
    			        try {
    			            // Errors while resetting the previous label are ignored so the new
    			            // selection still goes ahead.
    			            GameObjects.GameObject.Get((selectedCameraNode["mesh"] as GameObjects.MeshFacet).Id).GetFacet<GameObjects.SceneTextFacet>().Colour = ColourValue.White;
    			        } catch (Exception) {}
    			    }
	                selectedCameraNode = camera;
	                GameObjects.GameObject.Get((selectedCameraNode["mesh"] as GameObjects.MeshFacet).Id).GetFacet<GameObjects.SceneTextFacet>().Colour = ColourValue.Red;
			        Console.WriteLine("Setting " + ((selectedCameraNode["mesh"] as GameObjects.MeshFacet).Id) + " (press return to fill in the current camera angle) ...");
			    }
			}
		}

		internal override void  Update(float time)
		{
			Location.ModeSelector.UpdateObjectBeneathMouse(false);
			if (translate != Vector3.ZERO)
			{
				// Shift gives full speed here, otherwise SLOWDOWN_FACTOR applies. For example,
				// time 0.016 without Shift moves 0.05 * 1000 * 0.016 = 0.8 units per axis.
				cameraManual.MoveRelative(((modifier & Keys.Shift) != 0 ? 1 : SLOWDOWN_FACTOR) * MOVE_SPEED * time * translate);
			}
		}

		/// <summary>
		/// Advances the railcam to the picked ground x and z, then copies its resulting position,
		/// orientation and FOV into the manual camera.
		/// </summary>
		private void TestHandler(Vector3 point) {
			GameObjects.GameObject.Get("ceville").GetFacet<GameObjects.IWorldpositionFacet>();
			Console.WriteLine("Picked: " + point);
			Location.ActiveLocation.RailCam.Advance(0, point.x, point.z);
			cameraManual.Position = Location.ActiveLocation.RailCam.Position;
			cameraManual.Orientation = Location.ActiveLocation.RailCam.Orientation;
			cameraManual.FOVy = Location.ActiveLocation.RailCam.FOVy;
		}
	}
}
