/*
 * Keeps every input mode object in a registry keyed by its concrete type, plus a stack whose top
 * is the active mode, and forwards update, mouse and keyboard calls to that top mode. Modes are
 * built once in the constructor, and SetMode swaps the active one by leaving all stacked modes
 * before entering the new one. On the mouse side it tracks the pickable object under the cursor,
 * sending Leave and Enter to all of its pickable facets when that object changes. It also turns a
 * press followed by enough movement into a drag. The forwarding methods need a mode to have been
 * set first, because CurrentMode is null while the stack is empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Mogre;

namespace Ceville
{
	/// <summary>
	/// This class contains a stack of the current input modes. The current
	/// input mode is at the top of the stack.
	/// </summary>
	public class ModeSelector: IDisposable
	{
		Stack<Mode> modeStack = new Stack<Mode>();
		/// <summary>
		/// Keyed by each mode's exact runtime type, so a lookup needs the concrete class, and
		/// registering two modes of the same type throws.
		/// </summary>
		Dictionary<Type, Mode> modes = new Dictionary<Type, Mode>();

		internal ModeSelector(Location location, bool menuOnly)
		{
			// With menuOnly set, only the map and menu modes exist, so asking GetMode or SetMode
			// for any other mode type throws KeyNotFoundException.
			if (!menuOnly)
			{
				AddMode(new ModeGame(this, location));
				AddMode(new ModePause(this, location));
				AddMode(new ModeEdit(this, location));
				AddMode(new ModeEditRailcam(this, location));
			}
			AddMode(new ModeMap(this, location));
			AddMode(new ModeMenu2(this, location));
		}

		#region Data

		/// <summary>
		/// Static, so it is shared by all selectors; when false, KeyDown skips every F-key mode
		/// switch and passes those keys on to the current mode.
		/// </summary>
		public static bool modeSwitchingKeysEnabled = false;

		Ray dummyRay = new Ray();
		
		// Last mouse object entered, left to detect the 'leave' events
		Ceville.GameObjects.IPickableFacet pickableBelowMouse;
		#endregion
		
		#region Using
		public void SetMode(Type modeType)
		{
			// Returning early when the requested mode is already on top keeps its Leave and Enter
			// from running again.
			if (modeStack.Count > 0 && modeStack.Peek() == GetMode(modeType))
				return;

			Console.WriteLine("== MODE SET ==");
			// Modes are left from the top of the stack down, and all of them are left before the
			// new mode's Enter runs.
			while (modeStack.Count > 0)
			{
				Console.WriteLine("Leaving " + modeStack.Peek().GetType());
				modeStack.Pop().Leave();
			}
			Mode newMode = GetMode(modeType);
			modeStack.Push(newMode);
			Console.WriteLine("Entering " + newMode.GetType());
			Console.WriteLine("==============");
			newMode.Enter();
		}

		public Mode CurrentMode
		{
			get
			{
				if (modeStack.Count == 0)
					return null;
				return modeStack.Peek();
			}
		}
		#endregion
		#region Managing
		private void AddMode(Mode mode)
		{
			modes.Add(mode.GetType(), mode);
		}
		
		public Mode GetMode(Type modeType)
		{
			return modes[modeType];
		}
		
		/// <summary>
		/// A shorter version of .GetMode() given a type argument.
		/// </summary>
		/// <returns>
		/// The mode.
		/// </returns>
		public T GetMode<T>() where T : Mode
		{
			// Going through object lets the stored Mode be cast to the type parameter T.
			return (T)(object)modes[typeof(T)];
		}
		#endregion
		#region MouseControlManager stuff
		
		/// <summary>A pickable object that is currently under the cursor.</summary>
		public Ceville.GameObjects.IPickableFacet BelowMouse
		{
			get { return pickableBelowMouse; }
		}
		#endregion
		#region System inputs

		internal void Update(float time)
		{
			CurrentMode.Update(time);
		}

		internal void UpdateObjectBeneathMouse(bool useDummyRay)
		{
			float mouseX, mouseY;
			// The cursor is normalised to the window size, so a cursor at (512, 384) in a 1024x768
			// window gives (0.5, 0.5).
			mouseX = (float) MainClass.CursorPosition.X/MainClass.Width;
			mouseY = (float) MainClass.CursorPosition.Y/MainClass.Height;
			
			Ray? ray;
			ray = Ogre.Instance.RenderWindowManager.MouseRay(mouseX, mouseY);

			// With no ray, the previous object stays recorded as below the mouse and gets no
			// Leave.
			if (ray == null)
				return;
			Ceville.GameObjects.IPickableFacet newObject = Ceville.GameObjects.GameObject.PickNearest(ray.Value, mouseX, mouseY, CurrentMode.PickPredicate);
			
			if (pickableBelowMouse != newObject)
			{
				// The facets are fetched again through GameObject.Get by Id, so every pickable
				// facet of the old object gets Leave, not just the one that was picked, and all of
				// them are left before any facet of the new object is entered.
				if (pickableBelowMouse != null)
					foreach (GameObjects.IPickableFacet part in GameObjects.GameObject.Get(pickableBelowMouse.Id).GetMultiFacets<Ceville.GameObjects.IPickableFacet>())
						part.Leave();
					
				pickableBelowMouse = newObject;
				
				if (pickableBelowMouse != null)
					foreach (GameObjects.IPickableFacet part in GameObjects.GameObject.Get(pickableBelowMouse.Id).GetMultiFacets<Ceville.GameObjects.IPickableFacet>())
						part.Enter();
			}
		}
		
		bool potentialDragStarted = false;
		bool dragging = false;
		MouseButtons dragButton;
		GameObjects.GameObject dragObject;
		Point dragStart;

		internal void MouseDown(MouseEventArgs e)
		{
			// Only the first press records the drag button, start point and object, and further
			// presses during a potential or active drag keep those values.
			if (!potentialDragStarted && !dragging)
			{
				potentialDragStarted = true;
				dragButton = e.Button;
				dragStart = e.Location;
				dragObject = pickableBelowMouse == null ? null : GameObjects.GameObject.Get(pickableBelowMouse.Id);
			}
			
			CurrentMode.MouseDown(e, pickableBelowMouse);
		}
		
		internal void MouseClick(MouseEventArgs e)
		{
			CurrentMode.MouseClick(e, pickableBelowMouse);
		}
		
		internal void MouseDoubleClick(MouseEventArgs e)
		{
			CurrentMode.MouseDoubleClick(e, pickableBelowMouse);
		}
		
		internal void MouseUp(MouseEventArgs e)
		{
			potentialDragStarted = false;
			// A release that ends a drag goes to EndDrag with the object taken at press time
			// instead of going to MouseUp.
			if (dragging)
			{
				dragging = false;
				CurrentMode.EndDrag(e, dragObject);
			}
			else
			{
				CurrentMode.MouseUp(e, pickableBelowMouse);
			}
		}
		
		internal void MouseMove(MouseEventArgs e, int dX, int dY)
		{
			if (dragging)
			{
				CurrentMode.MouseDrag(e, dX, dY, dragObject);
			}
			else if (potentialDragStarted)
			{
				Size dragSize = System.Windows.Forms.SystemInformation.DragSize;
				// A drag starts once the cursor leaves a DragSize box centred on the press point:
				// with a 4x4 box and a press at (100,100), moving to x=103 passes the test because
				// 100+2 < 103.
				dragging = (dragStart.X - dragSize.Width/2 > e.X) || (dragStart.X + dragSize.Width/2 < e.X) || (dragStart.Y - dragSize.Height/2 > e.Y) || (dragStart.Y + dragSize.Height/2 < e.Y);
				
				if (dragging)
				{
					potentialDragStarted = false;
					// The mode can decline the drag; potentialDragStarted is already cleared, so
					// no new drag is tried until the next press.
					dragging = CurrentMode.StartDrag(new MouseEventArgs(dragButton, 1, dragStart.X, dragStart.Y, 0), dragObject);
				}
				
				if (dragging)
				{
					// HACK: This is mixing dX, dY from the MouseEvent.Move, we need to keep e, but it modifies dX & dY. We temporarily undo the modification by adding instead
					CurrentMode.MouseMove(e, dragStart.X - e.X + dX, dragStart.Y - e.Y + dY);
					// On this first drag call the deltas are measured from the press point, so
					// movement made before the threshold was crossed is not lost.
					CurrentMode.MouseDrag(e, e.X - dragStart.X, e.Y - dragStart.Y, dragObject);
				}
				else
				{
					CurrentMode.MouseMove(e, dX, dY);
				}
			}
			else
			{
				CurrentMode.MouseMove(e, dX, dY);
			}
		}
		
		internal void MouseWheel(MouseEventArgs e)
		{
			CurrentMode.MouseWheel(e);
		}
		
		internal void KeyDown(KeyEventArgs e)
		{
			// Hack for F4 when the window does not have focus
			if (e.KeyData == (Keys.Alt | Keys.F4))
			{
				// Alt+F4 is checked before the mode-switch keys and the current mode, so it closes
				// the program even when those are disabled.
				Mogre.LogManager.Singleton.LogMessage("ModeSelector.KeyDown: Shutdown requested.");
				Console.WriteLine("ModeSelector.KeyDown: Shutdown requested.");
				MainClass.Close();
				e.Handled = true;
				return;
			}
			
			if (ModeSelector.modeSwitchingKeysEnabled)
			{
				if (e.KeyData == Keys.F11)
				{
					SetMode(typeof(ModeEdit));
					e.Handled = true;
					return;
				}

				if (e.KeyData == Keys.F12)
				{
					SetMode(typeof(ModeMap));
					e.Handled = true;
					return;
				}
				
				if (e.KeyData == Keys.F6)
				{
					SetMode(typeof(ModeMenu2));
					e.Handled = true;
					return;
				}
				
				if (e.KeyData == Keys.F9)
				{
					SetMode(typeof(ModeEditRailcam));
					e.Handled = true;
					return;
				}
				
				if (e.KeyData == Keys.F8)
				{
					SetMode(typeof(ModeGame));
					e.Handled = true;
					return;
				}
				
				if (e.KeyData == Keys.F7)
				{
					Vector3 position;
					Quaternion orientation;
					float fovY;
					// The camera is read before the switch and applied to a new manual camera
					// afterwards; if reading it fails, ModeGame is entered with its own camera.
					bool captured = Ogre.Instance.RenderWindowManager.GetCurrentCamera(out position, out orientation, out fovY);
					
					SetMode(typeof(ModeGame));
					
					if (captured)
					{
						GetMode<ModeGame>().cameraManual = new CameraManual(Location.ActiveLocation);
						GetMode<ModeGame>().cameraManual.Set(position, orientation, new Radian(fovY));
						GetMode<ModeGame>().ForceResetViewportSetup();
					}
					e.Handled = true;
					return;
				}
			}
			
			CurrentMode.KeyDown(e);
		}
		
		internal void KeyPress(KeyPressEventArgs e)
		{
			CurrentMode.KeyPress(e);
		}

		internal void KeyUp(KeyEventArgs e)
		{
			CurrentMode.KeyUp(e);
		}
		#endregion
		#region IDisposable
		public void Dispose()
		{
			if (modes != null)
			{
				// Each registered mode is disposed, including the one on the stack, without Leave
				// being called on it.
				foreach (Mode mode in modes.Values)
					mode.Dispose();
				modes = null;
			}
			if (modeStack != null)
				modeStack = null;
		}
		#endregion
	}
}
