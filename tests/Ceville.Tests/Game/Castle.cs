using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Ceville.Actions;
using Ceville.GameObjects;
using Mogre;
using Xunit;

namespace Ceville.Tests
{
	/// <summary>
	/// A new game in the castle (the start location), played through the window's input as
	/// MainClass hands it on. Each step waits, a frame at a time, until it returns true.
	/// Dialog lines last 0.1 s (generic.skip_dialog), so dialogs do not hold a test up.
	/// </summary>
	sealed class Castle : IDisposable
	{
		const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

		public readonly GameSession Game;
		readonly Queue<Func<bool>> steps = new Queue<Func<bool>>();

		/// <summary>
		/// Every dialog line shown, in order, as the steps saw them.
		/// </summary>
		public readonly List<string> Lines = new List<string>();

		public Castle()
		{
			ForgetOverlayManagers();
			Game = new GameSession(GameSession.English + "skip_dialog=True\n");
			Then(() => { Game.ControlClick(MenuAt1024.NewGame); return true; });
			// The castle's script sets up its objects, groups and inventories in the castle's first frame.
			Then(() => Location.ActiveLocation != null && Location.ActiveLocation.Name == "a0_castle"
				&& Location.ActiveLocation.ProtagonistGroups.CurrentGroup != null
				&& Location.ActiveLocation.ProtagonistGroups.CurrentGroup.Inventory != null);
		}

		/// <summary>
		/// The overlay managers of an earlier start in this process are never disposed (the
		/// process would end), and still listen for new scene texts: they would make labels
		/// again, under names that exist.
		/// </summary>
		static void ForgetOverlayManagers()
		{
			foreach (string name in new[] { "facetCreationCallbacks", "facetDestructionCallbacks" })
				((System.Collections.IDictionary)typeof(GameObject).GetField(name, Any).GetValue(null)).Clear();
		}

		public void Dispose()
		{
			Game.Dispose();
			ForgetOverlayManagers();
			typeof(MainClass).GetField("gameData", Any).SetValue(null, null);
			typeof(Python).GetField("INSTANCE", Any).SetValue(null, null);
		}

		public Castle Then(Func<bool> step)
		{
			steps.Enqueue(step);
			return this;
		}

		public Castle Then(Action step)
		{
			return Then(() => { step(); return true; });
		}

		/// <summary>
		/// Plays the steps from the start command; fails if one does not come true within 15 s.
		/// The loading screen renders frames without handling the window's messages, so the
		/// session is kept 60 frames ahead (they run out once the steps are done); each frame acts
		/// once.
		/// </summary>
		public void Play()
		{
			DateTime end = DateTime.Now.AddSeconds(15);
			string last = null;
			int frameNumber = 0, acted = -1;
			Mogre.FrameListener.FrameStartedHandler count = delegate { frameNumber++; return true; };
			Action frame = null;
			frame = delegate
			{
				if (steps.Count == 0 || DateTime.Now > end)
					return;
				Game.Then(frame);
				if (frameNumber == acted || (bool)typeof(MainClass).GetField("loading", Any).GetValue(null))
					return;
				acted = frameNumber;
				string line = Line;
				if (line != null && line != last)
					Lines.Add(line);
				last = line;
				if (steps.Peek()())
					steps.Dequeue();
			};
			for (int i = 0; i < 60; i++)
				Game.Then(frame);
			Ogre.Instance.root.FrameStarted += count;
			try
			{
				Game.Run();
			}
			finally
			{
				Ogre.Instance.root.FrameStarted -= count;
			}
			Assert.Empty(steps);
		}

		#region The game's state
		public static ModeGame Mode
		{
			get { return Location.ActiveLocation.ModeSelector.GetMode<ModeGame>(); }
		}

		public static MeshFacet Mesh(string id)
		{
			return GameObject.Get(id).GetFacet<MeshFacet>();
		}

		public static Inventory Inventory
		{
			get { return Location.ActiveLocation.ProtagonistGroups.CurrentGroup.Inventory; }
		}

		/// <summary>
		/// The dialog line on screen, or null.
		/// </summary>
		public static string Line
		{
			get { return Text("dialog/line"); }
		}

		/// <summary>
		/// The label of an object (its hover or highlight text), or null.
		/// </summary>
		public static string Text(string id)
		{
			SceneTextFacet text = GameObject.Get(id).GetFacet<SceneTextFacet>();
			return text == null ? null : text.Text;
		}

		public static List<IInteraction> Running
		{
			get { return (List<IInteraction>)Field(Mode, "currentIInteractions"); }
		}

		public static Move MoveOf(string character)
		{
			return (Move)Running.Find(ia => ia is Move && ((Move)ia).Character == character && !((Move)ia).Finished);
		}

		/// <summary>
		/// The box ids of the dialog options on screen.
		/// </summary>
		public static List<string> Options
		{
			get
			{
				List<string> options = new List<string>();
				foreach (DialogOptionFacet option in (List<DialogOptionFacet>)Field(Mode, "currentOptionContainers"))
					options.Add(option.BoxId);
				return options;
			}
		}

		public static object Field(object o, string name)
		{
			return o.GetType().GetField(name, Any).GetValue(o);
		}
		#endregion

		#region Input
		/// <summary>
		/// Where a point of the world is in the window, as the rail camera shows it.
		/// </summary>
		public Point At(Vector3 world)
		{
			Camera camera = (Camera)typeof(CameraAbstract).GetField("cameraThatDoesntBelongToMe", Any).GetValue(Location.ActiveLocation.RailCam);
			Vector3 p = camera.ProjectionMatrix * (camera.ViewMatrix * world);
			Size size = Game.Form.ClientSize;
			return new Point((int)((p.x + 1) / 2 * size.Width), (int)((1 - p.y) / 2 * size.Height));
		}

		/// <summary>
		/// Where a point of the GUI (1024x768 pixels) is in the window.
		/// </summary>
		public Point Gui(float x, float y)
		{
			Size size = Game.Form.ClientSize;
			return new Point((int)(x * size.Width / 1024), (int)(y * size.Height / 768));
		}

		void Raise(string method, EventArgs e)
		{
			typeof(Control).GetMethod(method, Any).Invoke(Game.Form, new object[] { e });
		}

		public void Hover(Point p)
		{
			Cursor.Position = Game.Form.PointToScreen(p);
			Raise("OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, p.X, p.Y, 0));
		}

		/// <summary>
		/// A click: the mouse goes there in one frame (the game finds what is beneath it), the
		/// button goes down and up in the next ones. Two clicks make a double click.
		/// </summary>
		public Castle Click(Func<Point> where, MouseButtons button = MouseButtons.Left, bool twice = false)
		{
			Point p = Point.Empty;
			Then(() => Hover(p = where()));
			Then(() => Raise("OnMouseDown", new MouseEventArgs(button, 1, p.X, p.Y, 0)));
			Then(() => Raise("OnMouseUp", new MouseEventArgs(button, 1, p.X, p.Y, 0)));
			if (twice)
			{
				Then(() => Raise("OnMouseDown", new MouseEventArgs(button, 2, p.X, p.Y, 0)));
				Then(() => Raise("OnMouseDoubleClick", new MouseEventArgs(button, 2, p.X, p.Y, 0)));
				Then(() => Raise("OnMouseUp", new MouseEventArgs(button, 2, p.X, p.Y, 0)));
			}
			return this;
		}

		public Castle Click(Vector3 world, MouseButtons button = MouseButtons.Left, bool twice = false)
		{
			return Click(() => At(world), button, twice);
		}

		public void KeyDown(Keys keys)
		{
			Raise("OnKeyDown", new KeyEventArgs(keys));
		}

		public void KeyUp(Keys keys)
		{
			Raise("OnKeyUp", new KeyEventArgs(keys));
		}

		public Castle Key(Keys keys)
		{
			return Then(() => { KeyDown(keys); KeyUp(keys); });
		}
		#endregion

		#region Where things are
		/// <summary>
		/// An inventory slot at 1024 px (10 slots, the rightmost 0), while the bar is fully in.
		/// </summary>
		public Point Slot(int slot)
		{
			return Gui(922 - slot * 81, 684);
		}

		/// <summary>
		/// The button that leaves a close-up, at the top right.
		/// </summary>
		public Point CloseupExit
		{
			get { return Gui(976, 48); }
		}

		/// <summary>
		/// Puts a protagonist where a walk would take too long for a test.
		/// </summary>
		public static void Put(string id, float x, float z)
		{
			Mesh(id).Position = new Vector3(x, 0, z);
		}

		/// <summary>
		/// Puts Ceville there and Ambrosius, who follows him, close enough not to follow.
		/// </summary>
		public static void PutTeam(float x, float z)
		{
			Put("ceville", x, z);
			Put("ambrosius", x + 15, z);
		}

		/// <summary>
		/// The dialog options are on screen, and the dialog box has slid in.
		/// </summary>
		public static bool OptionsShown
		{
			get { return Options.Count > 0 && (float)Field(Mode, "dialogBlendinFactor") == 1; }
		}
		#endregion
	}
}
