using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Ceville.GameObjects;
using Ceville.Menu;
using Ceville.Sound;
using IronPython.Runtime;
using Mogre;

namespace Ceville.Tests.Saves
{
	/// <summary>
	/// What the save tests share: the menu's points, the savegame folder, the game's state.
	/// </summary>
	static class Saving
	{
		public static readonly string SaveDir = Path.Combine(GameSession.Personal, "save");

		/// <summary>
		/// A point of the backbuffer (1024x768, where the menus are laid out) in the window.
		/// </summary>
		public static System.Drawing.Point At(int x, int y)
		{
			return new System.Drawing.Point((int)System.Math.Round(x * MainClass.WindowBackbufferRatioWidth), (int)System.Math.Round(y * MainClass.WindowBackbufferRatioHeight));
		}

		/// <summary>
		/// The boards of the main menu from the top: 1 continue or new game, 2 load, 3 save.
		/// </summary>
		public static System.Drawing.Point Board(int board)
		{
			return At(510, 355 + (board - 1) * 47);
		}

		/// <summary>
		/// A row of the load/save page's list, and its buttons.
		/// </summary>
		public static System.Drawing.Point Row(int row)
		{
			return At(280, 185 + row * 30);
		}

		/// <summary>
		/// Frames of 0.05 s as MainClass.Run makes them, with its pending location switch, on the
		/// test's thread: what a step changes is seen at once, and nothing runs in between.
		/// </summary>
		public static void Frames(int count)
		{
			for (int i = 0; i < count; i++)
			{
				MainClass.Pump();
				MainClass.Frame(0.05f);
			}
		}

		/// <summary>
		/// A click at a point of the window, then a frame.
		/// </summary>
		public static void Click(GameSession game, System.Drawing.Point p)
		{
			game.Press(p);
			game.Release(p);
			Frames(1);
		}

		/// <summary>
		/// Keys pressed and released, then a frame.
		/// </summary>
		public static void Keys(GameSession game, params System.Windows.Forms.Keys[] keys)
		{
			foreach (System.Windows.Forms.Keys key in keys)
				game.Key(key);
			Frames(1);
		}

		/// <summary>
		/// A new game from the menu's first board, confirmed with Enter.
		/// </summary>
		public static void NewGame(GameSession game)
		{
			Click(game, Board(1));
			Keys(game, System.Windows.Forms.Keys.Return);
			Frames(2);
		}

		public static string[] Savegames()
		{
			return Directory.Exists(SaveDir) ? Directory.GetDirectories(SaveDir) : new string[0];
		}

		public static string Title(string directory)
		{
			return GameData.MakeStub(directory, 0).Value.savegameTitle;
		}

		public static void Type(string text)
		{
			foreach (char c in text)
				Location.KeyPress(new KeyPressEventArgs(c));
		}

		public static PythonDictionary Status
		{
			get { return Python.Instance.Get<PythonDictionary>("status"); }
		}

		public static Mode CurrentMode
		{
			get { return Location.ActiveLocation.ModeSelector.CurrentMode; }
		}

		/// <summary>
		/// The MeshFacet of the current group's first protagonist.
		/// </summary>
		public static MeshFacet Hero
		{
			get { return GameObject.Get(Location.ActiveLocation.ProtagonistGroups.CurrentGroup.Protagonists[0]).GetFacet<MeshFacet>(); }
		}

		/// <summary>
		/// The page or dialog on top of the menu.
		/// </summary>
		public static MenuConfiguration Page
		{
			get { return ((LinkedList<MenuConfiguration>)typeof(ModeMenu2).GetField("menuStack", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(CurrentMode)).Last.Value; }
		}

		public static string Texture(MenuImage image)
		{
			PanelOverlayElement panel = (PanelOverlayElement)typeof(MenuImage).GetField("panel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(image);
			MaterialPtr material = (MaterialPtr)MaterialManager.Singleton.GetByName(panel.MaterialName);
			return material.GetTechnique(0).GetPass(0).GetTextureUnitState("DecalTexture").TextureName;
		}
	}
}
