using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using IronPython.Runtime;
using IronPython.Runtime.Operations;

using Ceville.GameObjects;
using Ceville.Sound;

namespace Ceville
{
	/// <summary>
	/// The program's start: brings up the window, the renderer, the sound and the menu, runs the
	/// main loop, forwards the window's input to the active location, and holds the running game
	/// (new, load, save, location switches) until the orderly shutdown.
	/// </summary>
	static class MainClass
	{
		#region Constants
		/// <summary>
		/// The location a new game starts in (chapter "a0_long").
		/// </summary>
		public const string START_LOCATION = "a0_castle";

		/// <summary>
		/// The location that holds the menu while no game runs. Location only loads its resource
		/// group, so it has no scene and no scripts; its ModeSelector has the map and the menu.
		/// </summary>
		const string MENU_LOCATION = "menu";

		/// <summary>
		/// Default song names for the menu (audio.music_menu), played from MUSIC_PATH.
		/// </summary>
		internal static readonly string[] MENU_MUSIC = new string[] { "menu" };

		/// <summary>
		/// The overlay holding the loading bar and text elements that LoadingInfo fills in.
		/// </summary>
		const string LOADING_OVERLAY = "Ceville/fGUI/loading";

		/// <summary>
		/// Sound folders, the same scheme as SoundManager's shared\sounds\fx and \music.
		/// </summary>
		static readonly string SOUNDS_PATH = Path.Combine("shared", "sounds");
		static readonly string MUSIC_PATH = Path.Combine(SOUNDS_PATH, "music");
		static readonly string AMBIENT_PATH = Path.Combine(SOUNDS_PATH, "ambient");
		static readonly string EFFECTS_PATH = Path.Combine(SOUNDS_PATH, "fx");

		/// <summary>
		/// Cursor files are "&lt;name&gt;.cur" in this folder.
		/// </summary>
		static readonly string CURSORS_PATH = Path.Combine("shared", "cursors");

		/// <summary>
		/// Videos named by PlayVideo are looked up in this folder, with their sync files.
		/// </summary>
		const string VIDEOS_PATH = "videos";
		#endregion

		#region Fields
		static MainForm form;
		static DevConsole console;
		static LoadingInfo loadingInfo;
		static bool loading = false;
		static Timer frameTimer;
		static bool shutdown = false;

		/// <summary>
		/// The menu mode of the menu location, whose background scene is dropped when the first
		/// game location takes over.
		/// </summary>
		static ModeMenu2 menuMode;

		/// <summary>
		/// The running game; null until a game is started or loaded.
		/// </summary>
		static GameData gameData;

		/// <summary>
		/// A new game, a loaded game or a location switch, run by the main loop after the frame,
		/// because the callers are input handlers and modes of the location that is replaced.
		/// </summary>
		static System.Action pendingSwitch;

		static Point cursorPosition;
		static Point lastMousePosition;

		static string cursorName = "windows";
		static bool cursorHidden = false;
		static Dictionary<string, Cursor> cursors = new Dictionary<string, Cursor>();

		/// <summary>
		/// While false, mouse and key events reach only MainForm's video handlers.
		/// </summary>
		internal static bool AcceptInput = true;

		/// <summary>
		/// Seconds since the last save; ModeGame autosaves above 300.
		/// </summary>
		internal static float timeSinceLastSave = 0;
		#endregion

		#region Start
		[STAThread]
		static void Main()
		{
			try
			{
				if (Start())
					Run();
			}
			catch (Exception e)
			{
				Console.WriteLine("Error: " + e.ToString());
			}
			finally
			{
				Exit();
			}
		}

		/// <summary>
		/// Returns false when the language selector was closed without a choice.
		/// </summary>
		static bool Start()
		{
			Data.init();

			// Data.init unsets the language when no language file matches it.
			if (!Data.Config.Has("generic", "language"))
			{
				LanguageSelector languageSelector = new LanguageSelector();
				Application.Run(languageSelector);
				if (languageSelector.language == null)
					return false;
				Data.Config["generic", "language"] = languageSelector.language;
				Data.initLanguage();
			}

			SplashScreen splashScreen = new SplashScreen();
			splashScreen.Show();
			splashScreen.Refresh();

			// The console redirects the script output, so it has to exist before Python starts.
			console = DevConsole.Instance;

			form = new MainForm();
			form.InitWindow();
			form.MouseDown += OnMouseDown;
			form.MouseUp += OnMouseUp;
			form.MouseClick += OnMouseClick;
			form.MouseDoubleClick += OnMouseDoubleClick;
			form.MouseMove += OnMouseMove;
			form.MouseWheel += OnMouseWheel;
			form.KeyDown += OnKeyDown;
			form.KeyPress += OnKeyPress;
			form.KeyUp += OnKeyUp;

			Ogre.InitInstance(form.Handle);
			// The splash goes first: the form minimises itself in full screen when it loses the
			// focus.
			splashScreen.Close();
			// The render window is created on the form's handle, so the form is shown first.
			form.Show();
			Ogre.Instance.FinishInit();

			SoundManager.Init(form);
			// Cross-fade times in seconds.
			SongManager.Initialize(MUSIC_PATH, 2.0f);
			AmbientManager.Initialize(AMBIENT_PATH, 2.0f, null, null, null);
			EffectManager.Initialize(EFFECTS_PATH, 0.5f);

			// The loading screen's overlay comes with the shared resources. They are loaded once
			// here, and the "shared" location loaded by the menu skips them.
			Ogre.Instance.PreLoadResourceGroup("shared");
			loadingInfo = new LoadingInfo(Ogre.Instance.RenderWindowManager);

			StartLoading();
			try
			{
				Location menuLocation = Location.Load(MENU_LOCATION, true, false, false, null).Activate(true);
				menuMode = menuLocation.ModeSelector.GetMode<ModeMenu2>();
				menuMode.LoadBackgroundScene();
				menuLocation.ModeSelector.SetMode(typeof(ModeMenu2));
				// ModeMenu2.Enter does not publish its viewports; this shows the scene's camera.
				menuMode.ShowBackgroundScene();
			}
			finally
			{
				FinishLoading();
			}
			return true;
		}
		#endregion

		#region Main loop
		static void Run()
		{
			frameTimer = new Timer();
			while (!shutdown)
			{
				Pump();
				if (shutdown)
					break;

				int sleepMs = Data.Config.Int["generic", "sleep_ms", 0];
				if (sleepMs > 0)
				{
					// Give more CPU usage time to other apps
					Thread.Sleep(sleepMs);
				}

				float time = frameTimer.GetElapsed();
				// At most frame_limit frames per second: a short frame waits for the rest of its
				// share, e.g. 150 gives at least 6.7 ms per frame.
				int frameLimit = Data.Config.Int["generic", "frame_limit", 0];
				if (frameLimit > 0 && time < 1.0f / frameLimit)
				{
					Thread.Sleep((int)((1.0f / frameLimit - time) * 1000));
					time += frameTimer.GetElapsed();
				}

				cursorPosition = form.PointToClient(Cursor.Position);

				Frame(time);
			}
		}

		/// <summary>
		/// One frame: the game advances by time and is rendered; a location switch asked for in it
		/// happens at its end.
		/// </summary>
		internal static void Frame(float time)
		{
			Location.Update(time);
			GameObject.AdvanceFacets(time);
			Ogre.Instance.RenderWindowManager.Advance(time);
			SongManager.Update(time);
			AmbientManager.Update(time);
			EffectManager.Update(time);

			Ogre.Instance.RenderOneFrame();
			// The picker's render pass has run with this frame, so a pending pick completes.
			Location.EndPick();

			console.ExecutePending();

			if (pendingSwitch != null)
			{
				System.Action locationSwitch = pendingSwitch;
				pendingSwitch = null;
				locationSwitch();
			}

			Location.UnloadUnusedLocations();
		}

		/// <summary>
		/// Handles the pending window messages, and with them the input, so the window stays alive
		/// during long loads and videos. Nothing of the game is updated or rendered here.
		/// </summary>
		internal static void Pump()
		{
			Application.DoEvents();
		}

		/// <summary>
		/// The next frame does not get the time spent since the last one (a video, a load).
		/// </summary>
		internal static void ClearElapsedTime()
		{
			if (frameTimer != null)
				frameTimer.GetElapsed();
		}

		/// <summary>
		/// Ends the main loop, and with it the program. The form is closed by the shutdown after
		/// Ogre has released the window, so this only sets the flag; the form's OnClosing calls it
		/// as well.
		/// </summary>
		internal static void Close()
		{
			shutdown = true;
		}

		internal static bool Shutdown
		{
			get { return shutdown; }
		}

		static void Exit()
		{
			Console.WriteLine("Shutting down");
			try
			{
				if (gameData != null)
					Python.Instance.Dispose();
			}
			catch (Exception e)
			{
				Console.WriteLine("Error when shutting down Python: " + e.ToString());
			}

			try
			{
				SongManager.Exit();
				AmbientManager.Exit();
				EffectManager.Exit();
				SoundManager.KillAllSounds();
				SoundManager.Exit();
			}
			catch (Exception e)
			{
				Console.WriteLine("Error when shutting down the sound: " + e.ToString());
			}

			if (Ogre.Instance != null)
			{
				try
				{
					if (Location.ActiveLocation != null)
						Location.ActiveLocation.Deactivate();
					Location.UnloadUnusedLocations(true, null);
				}
				catch (Exception e)
				{
					Console.WriteLine("Error when unloading the locations: " + e.ToString());
				}
				Ogre.Instance.Dispose();
			}

			if (form != null)
				form.Dispose();

			if (Data.Config != null)
				Data.Config.WriteToDisk();
		}
		#endregion

		#region Loading screen
		/// <summary>
		/// Puts the loading screen up; SetLoadingText and SetLoadingState act only while it is.
		/// </summary>
		static void StartLoading()
		{
			loadingInfo.Start();
			Mogre.Overlay overlay = Mogre.OverlayManager.Singleton.GetByName(LOADING_OVERLAY);
			if (overlay != null)
				overlay.Show();
			else
				Console.WriteLine("Overlay " + LOADING_OVERLAY + " not found");
			loading = true;
		}

		static void FinishLoading()
		{
			loading = false;
			loadingInfo.Finish();
			Mogre.Overlay overlay = Mogre.OverlayManager.Singleton.GetByName(LOADING_OVERLAY);
			if (overlay != null)
				overlay.Hide();
		}

		/// <summary>
		/// Shows the text on the loading screen, which renders a frame. Called for every mesh and
		/// script file, also during the game, when no loading screen is up and nothing happens.
		/// </summary>
		internal static void SetLoadingText(string text)
		{
			if (loading)
				loadingInfo.Text = text;
		}

		internal static void SetLoadingState(LoadingInfo.State state)
		{
			if (loading)
				loadingInfo.SetState(state);
		}
		#endregion

		#region Games
		internal static bool HasGameData
		{
			get { return gameData != null; }
		}

		/// <summary>
		/// Starts a new game in START_LOCATION, from the main loop.
		/// </summary>
		internal static void NewGame()
		{
			pendingSwitch = delegate()
			{
				gameData = new GameData(START_LOCATION);
				timeSinceLastSave = 0;
				EnterLocation(START_LOCATION, false);
			};
		}

		/// <summary>
		/// Reads the savegame now and switches to its location from the main loop. A savegame
		/// that cannot be read (e.g. of another version) is only logged.
		/// </summary>
		internal static void LoadGame(int savegameId)
		{
			GameData loadedGameData;
			try
			{
				loadedGameData = new GameData(savegameId);
			}
			catch (Exception e)
			{
				Console.WriteLine("Could not load savegame " + savegameId + ": " + e.ToString());
				return;
			}

			pendingSwitch = delegate()
			{
				gameData = loadedGameData;
				timeSinceLastSave = 0;
				EnterLocation(gameData.location, false);
			};
		}

		/// <param name="savegameId">-1 for a new savegame</param>
		internal static void SaveGame(int savegameId, string title)
		{
			if (savegameId == -1)
				savegameId = GameData.GetFreeSavegameId();

			timeSinceLastSave = 0;
			try
			{
				StoreActiveLocation();
				gameData.Save(savegameId, title, true);
			}
			catch (Exception e)
			{
				Console.WriteLine("Error when saving game " + savegameId + ": " + e.ToString());
			}
		}

		/// <summary>
		/// Saves without asking, into the autosave slots.
		/// </summary>
		internal static void QuickSave()
		{
			Autosave(null, true);
		}

		/// <summary>
		/// Saves into the oldest (or a free) autosave slot.
		/// </summary>
		/// <param name="dontUseThisId">an autosave slot to leave alone</param>
		/// <param name="makeAScreenshot">stores a thumbnail if generic.screenshot_on_autosave is set</param>
		internal static void Autosave(int? dontUseThisId, bool makeAScreenshot)
		{
			// Reset even when saving fails, otherwise the next frame tries again.
			timeSinceLastSave = 0;
			try
			{
				StoreActiveLocation();
				gameData.AutoSave(dontUseThisId, makeAScreenshot);
			}
			catch (Exception e)
			{
				Console.WriteLine("Error during autosave: " + e.ToString());
			}
		}

		/// <summary>
		/// Leaves the active location for another one, from the main loop; the state of the left
		/// location is kept in the game data and restored when it is entered again.
		/// </summary>
		/// <param name="persistant">the location stays loaded when left</param>
		internal static void SwitchLocation(string locationName, bool persistant)
		{
			pendingSwitch = delegate()
			{
				StoreActiveLocation();
				EnterLocation(locationName, persistant);
			};
		}

		/// <summary>
		/// Writes the state of the active location, the script's status and globals into the game
		/// data.
		/// </summary>
		static void StoreActiveLocation()
		{
			Location location = Location.ActiveLocation;
			gameData.actData[location.Name] = location.SaveLocationState();
			gameData.location = location.Name;
			gameData.status = Python.Instance.Get<PythonDictionary>("status");
			gameData.globals = PythonGlobals;
		}

		/// <summary>
		/// Loads and activates a location of the game in ModeGame, from its kept state if it has
		/// one, then unloads what the old location leaves behind.
		/// </summary>
		static void EnterLocation(string locationName, bool persistant)
		{
			locationName = locationName.ToLower();
			StartLoading();
			try
			{
				Location oldLocation = Location.ActiveLocation;
				// Deactivating disposes the modes without leaving them, so the current one leaves
				// first, as on a change of modes (the menu and the map turn black and white off).
				if (oldLocation != null && oldLocation.ModeSelector.CurrentMode != null)
					oldLocation.ModeSelector.CurrentMode.Leave();

				// Location.Load hands out a loaded location again, and the scripts have one scope
				// for all; a location entered anew is therefore dropped first, in the same order
				// as a change of locations: objects, modes, scene.
				if (oldLocation != null && oldLocation.Name == locationName)
				{
					GameObject.Clear();
					oldLocation.Deactivate();
					Location.Unload(locationName, false);
				}

				// The entered location's scene gets viewports of its own, not the old scene's camera.
				Ogre.Instance.RenderWindowManager.suppressViewportCreationHack = true;
				byte[] locationState;
				if (gameData.actData.TryGetValue(locationName, out locationState))
				{
					// LoadLocationState finds the location loaded; its groups and facets come from
					// the state.
					Location.Load(locationName, persistant, false, false, gameData.status);
					RestoreGlobals();
					Location.LoadLocationState(locationState, gameData.status);
				}
				else
				{
					Location location = Location.Load(locationName, persistant, true, HasParticles(locationName), gameData.status);
					RestoreGlobals();
					location.Activate(false).ModeSelector.SetMode(typeof(ModeGame));
				}
				Ogre.Instance.RenderWindowManager.suppressViewportCreationHack = false;
				gameData.location = locationName;

				// The game's viewports have replaced the menu's, so its scene can go.
				if (menuMode != null)
				{
					menuMode.UnloadBackgroundScene();
					menuMode = null;
				}
				Location.UnloadUnusedLocations();
				Ogre.Instance.UnloadUnusedResources();
			}
			finally
			{
				FinishLoading();
			}
			ClearElapsedTime();
		}

		static bool HasParticles(string locationName)
		{
			string particles = Path.Combine(locationName, "particles");
			return File.Exists(particles + ".py") || File.Exists(particles + ".som");
		}

		/// <summary>
		/// The attributes of the script's "globals" object, or null if the scripts have none.
		/// </summary>
		static PythonDictionary PythonGlobals
		{
			get
			{
				object globals;
				if (!Python.Instance.scope.TryGetVariable("globals", out globals))
					return null;
				return PythonOps.GetBoundAttr(Python.CODE_CONTEXT, globals, "__dict__") as PythonDictionary;
			}
		}

		/// <summary>
		/// Puts the kept globals back into the freshly loaded scripts.
		/// </summary>
		static void RestoreGlobals()
		{
			if (gameData.globals == null)
				return;
			PythonDictionary globals = PythonGlobals;
			if (globals == null)
				return;
			foreach (KeyValuePair<object, object> entry in (IDictionary<object, object>)gameData.globals)
				globals[entry.Key] = entry.Value;
		}

		/// <summary>
		/// Writes the last rendered frame, the savegame's thumbnail.
		/// </summary>
		internal static void SaveScreenshot(string fileName)
		{
			Ogre.Instance.RenderWindowManager.window.WriteContentsToFile(fileName);
		}
		#endregion

		#region Media
		/// <summary>
		/// Plays a video from VIDEOS_PATH and returns when it has ended or was skipped.
		/// </summary>
		internal static void PlayVideo(string fileName)
		{
			// Letterboxed, so nothing of the picture (e.g. the credits) is cut off.
			form.Play(Path.Combine(VIDEOS_PATH, fileName), false);
		}

		/// <summary>
		/// Shows the cursor "&lt;name&gt;.cur" from CURSORS_PATH. Null hides the cursor and "windows"
		/// is the system's. Called every frame, so it acts only on a change, and each cursor is
		/// read once.
		/// </summary>
		internal static void LoadCursor(string name)
		{
			if (name == cursorName)
				return;
			cursorName = name;

			// Cursor.Hide and Show are counted, so they are kept in pairs.
			if (name == null)
			{
				if (!cursorHidden)
					Cursor.Hide();
				cursorHidden = true;
				return;
			}
			if (cursorHidden)
				Cursor.Show();
			cursorHidden = false;

			Cursor cursor;
			if (!cursors.TryGetValue(name, out cursor))
			{
				cursor = Cursors.Default;
				if (name != "windows")
				{
					string file = Path.Combine(CURSORS_PATH, name + ".cur");
					try
					{
						cursor = new Cursor(file);
					}
					catch (Exception e)
					{
						Console.WriteLine("Could not load cursor " + file + ": " + e.Message);
					}
				}
				cursors.Add(name, cursor);
			}
			form.Cursor = cursor;
		}
		#endregion

		#region Input
		/// <summary>
		/// The mouse position in pixels of the window's client area; Y is negative above it.
		/// </summary>
		internal static Point CursorPosition
		{
			get { return cursorPosition; }
		}

		/// <summary>
		/// The mouse position in pixels of the backbuffer (graphic.width x graphic.height), in
		/// which the menus and the map are laid out.
		/// </summary>
		internal static Point FramebufferCursorPosition
		{
			get
			{
				return new Point((int)(cursorPosition.X / WindowBackbufferRatioWidth), (int)(cursorPosition.Y / WindowBackbufferRatioHeight));
			}
		}

		/// <summary>
		/// Size of the window's client area.
		/// </summary>
		internal static int Width
		{
			get { return form.ClientSize.Width; }
		}

		internal static int Height
		{
			get { return form.ClientSize.Height; }
		}

		internal static float WindowBackbufferRatioWidth
		{
			get { return (float)Width / Data.Config.Int["graphic", "width", 1024]; }
		}

		internal static float WindowBackbufferRatioHeight
		{
			get { return (float)Height / Data.Config.Int["graphic", "height", 768]; }
		}

		/// <summary>
		/// The modifier keys held now.
		/// </summary>
		internal static Keys Modifier
		{
			get { return Control.ModifierKeys; }
		}

		/// <summary>
		/// Input goes to the location only outside videos and loads; during a load Pump would
		/// hand it to modes that are being replaced.
		/// </summary>
		static bool ForwardInput
		{
			get { return AcceptInput && !loading; }
		}

		static void OnMouseDown(object sender, MouseEventArgs e)
		{
			cursorPosition = e.Location;
			form.MouseDownHandler(e);
			if (ForwardInput)
				Location.MouseDown(e);
		}

		static void OnMouseUp(object sender, MouseEventArgs e)
		{
			cursorPosition = e.Location;
			form.MouseUpHandler(e);
			if (ForwardInput)
				Location.MouseUp(e);
		}

		static void OnMouseClick(object sender, MouseEventArgs e)
		{
			cursorPosition = e.Location;
			if (ForwardInput)
				Location.MouseClick(e);
		}

		static void OnMouseDoubleClick(object sender, MouseEventArgs e)
		{
			cursorPosition = e.Location;
			if (ForwardInput)
				Location.MouseDoubleClick(e);
		}

		/// <summary>
		/// dX and dY are the movement since the last move event: moving up 10 px gives dY = -10.
		/// </summary>
		static void OnMouseMove(object sender, MouseEventArgs e)
		{
			int dX = e.X - lastMousePosition.X;
			int dY = e.Y - lastMousePosition.Y;
			lastMousePosition = e.Location;
			cursorPosition = e.Location;
			if (ForwardInput)
				Location.MouseMove(e, dX, dY);
		}

		static void OnMouseWheel(object sender, MouseEventArgs e)
		{
			if (ForwardInput)
				Location.MouseWheel(e);
		}

		static void OnKeyDown(object sender, KeyEventArgs e)
		{
			if (ForwardInput)
				Location.KeyDown(e);
		}

		static void OnKeyPress(object sender, KeyPressEventArgs e)
		{
			if (ForwardInput)
				Location.KeyPress(e);
		}

		static void OnKeyUp(object sender, KeyEventArgs e)
		{
			form.KeyUpHandler(e);
			if (ForwardInput)
				Location.KeyUp(e);
		}
		#endregion
	}
}
