using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Ceville.GameObjects;
using Ceville.Menu;
using Ceville.Sound;
using Xunit;

// The game keeps its state in statics (Data.Config, Ogre.Instance, the sound managers, Location),
// so no two tests may run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ceville.Tests
{
	/// <summary>
	/// Runs the game in this process as MainClass joins it: Start (with data/ as the working
	/// directory), the main loop, the shutdown. Mono reads HOME once when the process starts, so
	/// the user's folder ~/Ceville cannot be moved by a test: one that exists is set aside for the
	/// session and put back after it.
	/// </summary>
	sealed class GameSession : IDisposable
	{
		const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static;
		const BindingFlags Instance = BindingFlags.NonPublic | BindingFlags.Instance;

		public static readonly string Personal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Ceville");
		public static readonly string English = "[generic]\nlanguage=en\n";

		readonly string kept = Personal + ".kept-" + Path.GetRandomFileName();
		readonly string oldDirectory = Environment.CurrentDirectory;
		readonly Queue<Action> steps = new Queue<Action>();
		bool exited;

		/// <param name="config">the user's config.cfg, or null for a first start</param>
		public GameSession(string config)
		{
			if (Directory.Exists(Personal))
				Directory.Move(Personal, kept);
			Directory.CreateDirectory(Personal);
			if (config != null)
				File.WriteAllText(ConfigFile, config);
			Environment.CurrentDirectory = DataFolder();

			// Ogre, the main loop, the settings (Data.init writes the settings it finds), the
			// running game and its scripts exist once per program; a session starts them afresh.
			Data.Config = null;
			typeof(Ogre).GetField("instance", Static).SetValue(null, null);
			typeof(MainClass).GetField("shutdown", Static).SetValue(null, false);
			typeof(MainClass).GetField("gameData", Static).SetValue(null, null);
			typeof(MainClass).GetField("pendingSwitch", Static).SetValue(null, null);
			MainClass.timeSinceLastSave = 0;
			typeof(Python).GetField("INSTANCE", Static).SetValue(null, null);
			try
			{
				Started = (bool)Call("Start");
			}
			catch
			{
				Dispose();
				throw;
			}
		}

		public bool Started { get; private set; }

		public static string ConfigFile
		{
			get { return Path.Combine(Personal, "config.cfg"); }
		}

		static string DataFolder()
		{
			string folder = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(Path.Combine(folder, "data"), "__main__.py")))
				folder = Path.GetDirectoryName(folder);
			return Path.Combine(folder, "data");
		}

		static object Call(string method)
		{
			try
			{
				return typeof(MainClass).GetMethod(method, Static).Invoke(null, null);
			}
			catch (TargetInvocationException e)
			{
				throw e.InnerException;
			}
		}

		public MainForm Form
		{
			get { return (MainForm)typeof(MainClass).GetField("form", Static).GetValue(null); }
		}

		public ModeMenu2 Menu
		{
			get { return Location.ActiveLocation.ModeSelector.CurrentMode as ModeMenu2; }
		}

		/// <summary>
		/// The menus stacked in the menu mode: the root menu, a page, a dialog.
		/// </summary>
		public int MenuDepth
		{
			get { return ((LinkedList<MenuConfiguration>)typeof(ModeMenu2).GetField("menuStack", Instance).GetValue(Menu)).Count; }
		}

		public static string Song
		{
			get
			{
				object playing = typeof(SongManager).GetField("playing", Static).GetValue(null);
				return playing == null ? null : (string)playing.GetType().GetProperty("Name").GetValue(playing, null);
			}
		}

		/// <summary>
		/// Whether the window's scene viewport shows the active location's scene.
		/// </summary>
		public static bool ViewportShowsTheLocation
		{
			get { return Ogre.Instance.RenderWindowManager.window.GetViewport(0).Camera.SceneManager == Location.ActiveLocation.SceneManager; }
		}

		/// <summary>
		/// A step for the main loop to take.
		/// </summary>
		public void Then(Action step)
		{
			steps.Enqueue(step);
		}

		/// <summary>
		/// Runs the main loop until the program is closed; each step runs in a frame of its own,
		/// where the window's input is handled. Returns false if the program was still running a
		/// few frames after the last step, and so was closed by the session.
		/// </summary>
		public bool Run(params Action[] lastSteps)
		{
			foreach (Action step in lastSteps)
				steps.Enqueue(step);
			typeof(MainClass).GetField("shutdown", Static).SetValue(null, false);
			int frames = 0;
			bool closedBySession = false, timedOut = false;
			Exception failure = null;
			Mogre.FrameListener.FrameStartedHandler frameStarted = delegate
			{
				if (steps.Count > 0)
				{
					Action step = steps.Dequeue();
					// A failed step ends the run; the failure is the test's.
					Form.BeginInvoke((Action)delegate
					{
						try
						{
							step();
						}
						catch (Exception e)
						{
							failure = e;
							steps.Clear();
							MainClass.Close();
						}
					});
				}
				else if (++frames > 3)
				{
					closedBySession = true;
					MainClass.Close();
				}
				return true;
			};
			Ogre.Instance.root.FrameStarted += frameStarted;
			// A video that is not skipped would play on; the shutdown ends it.
			using (new System.Threading.Timer(delegate { timedOut = true; MainClass.Close(); }, null, 20000, System.Threading.Timeout.Infinite))
			{
				try
				{
					Call("Run");
				}
				finally
				{
					Ogre.Instance.root.FrameStarted -= frameStarted;
				}
			}
			if (failure != null)
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
			Assert.False(timedOut, "The main loop ran for 20 s");
			Assert.Empty(steps);
			return !closedBySession;
		}

		/// <summary>
		/// Ends the program as MainClass does: sound, locations, renderer, window, config.
		/// </summary>
		public void Exit()
		{
			exited = true;
			Call("Exit");
		}

		public void Dispose()
		{
			if (!exited)
			{
				// The game objects go with their overlays, as when a location is left, before the
				// program ends; they would outlast it in this process.
				GameObject.Clear();
				Exit();
			}
			typeof(Ogre).GetField("instance", Static).SetValue(null, null);
			Environment.CurrentDirectory = oldDirectory;
			Directory.Delete(Personal, true);
			if (Directory.Exists(kept))
				Directory.Move(kept, Personal);
		}

		#region Input, as the window hands it to MainClass
		void Raise(string method, EventArgs e)
		{
			typeof(Control).GetMethod(method, Instance).Invoke(Form, new object[] { e });
		}

		/// <summary>
		/// Moves the mouse to a point of the window and presses the left button.
		/// </summary>
		public void Press(Point p)
		{
			Cursor.Position = Form.PointToScreen(p);
			Raise("OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, p.X, p.Y, 0));
			Raise("OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
		}

		public void Release(Point p)
		{
			Raise("OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
		}

		/// <summary>
		/// A click as two steps: press, then release in the next frame.
		/// </summary>
		public void Click(Point p)
		{
			Then(() => Press(p));
			Then(() => Release(p));
		}

		/// <summary>
		/// A click with Control held. Control.ModifierKeys follows the X server's keyboard, which a
		/// test cannot press, so the menu gets the click as MainClass hands it on with Control.
		/// </summary>
		public void ControlClick(Point p)
		{
			MenuConfiguration menu = ((LinkedList<MenuConfiguration>)typeof(ModeMenu2).GetField("menuStack", Instance).GetValue(Menu)).Last.Value;
			menu.MouseDown(p, Keys.Control);
			menu.MouseUp(p, Keys.Control);
		}

		public void Key(Keys keys)
		{
			Raise("OnKeyDown", new KeyEventArgs(keys));
			Raise("OnKeyUp", new KeyEventArgs(keys));
		}
		#endregion
	}

	/// <summary>
	/// Points of the main menu at 1024x768, the default resolution.
	/// </summary>
	static class MenuAt1024
	{
		public static readonly Point NewGame = new Point(511, 355);
		public static readonly Point Options = new Point(511, 496);
		public static readonly Point Quit = new Point(511, 543);
		public static readonly Point Credits = new Point(673, 621);

		// The options pages: tabs on the left, checkboxes and sliders in rows 60 px apart.
		public static readonly Point GraphicsTab = new Point(300, 215);
		public static readonly Point AudioTab = new Point(300, 245);
		public static readonly Point Ok = new Point(647, 616);

		public static readonly int Percentages = ModeMenu2.PERCENTAGES.Length;
		public static readonly int Contrasts = ModeMenu2.CONTRASTS.Length;

		public static Point Checkbox(int row)
		{
			return new Point(600, 200 + 60 * row);
		}

		/// <summary>
		/// The slider marker runs from x 556 to 868, its items spread evenly.
		/// </summary>
		public static Point Slider(int row, int index, int count)
		{
			return new Point(556 + (int)Math.Round(312f * index / (count - 1)), 205 + 60 * row);
		}
	}
}
