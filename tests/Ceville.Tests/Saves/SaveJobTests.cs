/*
 * Plays save and load jobs from a fresh start of the game, with one GameSession each. The Saving
 * helpers follow each click or key with a frame run on the test's thread, so each result is
 * checked at once rather than in the queued main loop. The tests then inspect the savegame
 * folders, the menu stack, the Python state and the active location.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Ceville.Menu;
using IronPython.Runtime;
using Mogre;
using Xunit;
using S = Ceville.Tests.Saves.Saving;

namespace Ceville.Tests.Saves
{
	/// <summary>
	/// Saving and loading, each job from a start of the game, driven through the menu and the
	/// game's keys as a player drives them.
	/// </summary>
	public class SaveJobTests
	{
		[Fact]
		public void SaveFromTheSavePage()
		{
			using (GameSession game = new GameSession(GameSession.English))
			{
				S.NewGame(game);
				S.Keys(game, Keys.Escape);
				S.Click(game, S.Board(3));
				// "new savegame" is the first row: Enter asks for the title, Esc cancels.
				S.Keys(game, Keys.Return, Keys.Escape);
				// Cancelling the title prompt writes nothing.
				Assert.Empty(S.Savegames());
				S.Keys(game, Keys.Return);
				S.Type("Before the lever");
				S.Keys(game, Keys.Return);

				// Assert.Single checks that exactly one folder was written and returns it.
				string saved = Assert.Single(S.Savegames());
				Assert.True(File.Exists(Path.Combine(saved, GameData.SAVEGAME_FILENAME)));
				Assert.True(File.Exists(Path.Combine(saved, GameData.SAVEGAME_SCREENSHOT_FILENAME)));
				Assert.Equal("Before the lever", S.Title(saved));
				Assert.IsType<ModeGame>(S.CurrentMode);

				// An existing savegame (the second row) is saved over, its title offered again.
				S.Keys(game, Keys.Escape);
				S.Click(game, S.Board(3));
				// Each listed savegame shows its title followed by its save time, and row 0 is the
				// new-savegame entry.
				Assert.Matches(@"^Before the lever \d{4}-\d\d-\d\d \d\d:\d\d$", ((List<MenuTextButton>)S.Page["stub_buttons"])[1].Text);
				S.Click(game, S.Row(1));
				// One Return opens the title prompt and the next keeps the title, so the same
				// folder is written again.
				S.Keys(game, Keys.Return, Keys.Return);
				Assert.Equal(saved, Assert.Single(S.Savegames()));
				Assert.Equal("Before the lever", S.Title(saved));
				Assert.IsType<ModeGame>(S.CurrentMode);
			}
		}

		[Fact]
		public void LoadFromTheLoadPageBringsTheGameBack()
		{
			using (GameSession game = new GameSession(GameSession.English))
			{
				S.NewGame(game);
				// Every piece of state gets one value before the save and another after it. The
				// load must then bring back the hero's position, the status, the Python globals,
				// the triggers and the used dialogue options.
				S.Hero.Position = new Vector3(50, 0, 60);
				S.Status["a0_lever"] = 2;
				Python.Instance.Execute("data.act = 1\nActions.triggers['t'] = 5");
				PythonList used = new PythonList();
				used.append("a0_guard_castle");
				Location.ActiveLocation.interactionManager.usedOptions["guard01"] = used;
				// The id -1 is the one the save page's new-savegame row carries.
				MainClass.SaveGame(-1, "saved");

				S.Hero.Position = new Vector3(-5, 0, -6);
				S.Status["a0_lever"] = 9;
				Python.Instance.Execute("data.act = 2\nActions.triggers['t'] = 6");
				Location.ActiveLocation.interactionManager.usedOptions["guard01"] = new PythonList();
				S.Keys(game, Keys.Escape);
				S.Click(game, S.Board(2));
				MenuConfiguration page = S.Page;
				Assert.Equal("saved", ((MenuLabel)page["name"]).Text);
				Assert.Equal(Data.Lang("menu_load_label_chapter") + " " + Data.Lang("a0_long"), ((MenuLabel)page["chapter"]).Text);
				Assert.StartsWith(Data.Lang("menu_load_label_timetotal"), ((MenuLabel)page["timetotal"]).Text);
				// The load page's image shows the savegame's screenshot, read through the material
				// of the image's panel.
				Assert.Equal(GameData.SAVEGAME_SCREENSHOT_FILENAME, S.Texture((MenuImage)page["image"]));
				S.Keys(game, Keys.Return);

				Assert.Equal("a0_castle", Location.ActiveLocation.Name);
				Assert.IsType<ModeGame>(S.CurrentMode);
				Assert.True(GameSession.ViewportShowsTheLocation);
				Assert.Equal(new Vector3(50, 0, 60), S.Hero.Position);
				Assert.Equal(2, S.Status["a0_lever"]);
				Assert.Equal(1, Python.Instance.Evaluate<int>("data.act"));
				Assert.Equal(5, Python.Instance.Evaluate<int>("Actions.triggers['t']"));
				Assert.Equal("a0_guard_castle", ((PythonList)Location.ActiveLocation.interactionManager.usedOptions["guard01"])[0]);
				// Loading starts the autosave clock again.
				Assert.True(MainClass.timeSinceLastSave < 1);
			}
		}

		[Fact]
		public void DeleteAsksFirstCtrlDeleteDoesNot()
		{
			using (GameSession game = new GameSession(GameSession.English))
			{
				S.NewGame(game);
				MainClass.SaveGame(-1, "one");
				MainClass.SaveGame(-1, "two");
				S.Keys(game, Keys.Escape);
				S.Click(game, S.Board(2));
				// Delete asks first. Escape dismisses the question and both savegames remain,
				// while Return accepts it and removes "two", leaving "one".
				S.Keys(game, Keys.Delete, Keys.Escape);
				Assert.Equal(2, S.Savegames().Length);
				S.Keys(game, Keys.Delete, Keys.Return);
				Assert.Equal("one", S.Title(Assert.Single(S.Savegames())));
				// Control with Delete removes the last savegame without asking.
				S.Keys(game, Keys.Delete | Keys.Control);
				Assert.Empty(S.Savegames());
			}
		}

		[Fact]
		public void QuickSaveAndAutosaveStartTheClockAgain()
		{
			using (GameSession game = new GameSession(GameSession.English))
			{
				string slot0 = Path.Combine(S.SaveDir, "0"), slot1 = Path.Combine(S.SaveDir, "1");
				S.NewGame(game);
				MainClass.timeSinceLastSave = 100;
				// F5 saves into slot 0, without a screenshot, and resets the clock.
				game.Key(Keys.F5);
				Assert.Equal(0, MainClass.timeSinceLastSave);
				Assert.True(File.Exists(Path.Combine(slot0, GameData.SAVEGAME_FILENAME)));
				Assert.False(File.Exists(Path.Combine(slot0, GameData.SAVEGAME_SCREENSHOT_FILENAME)));

				MainClass.timeSinceLastSave = 299;
				// A frame of 0.05 s takes the clock to 299.05, and no autosave is written.
				S.Frames(1);
				Assert.False(Directory.Exists(slot1));
				MainClass.timeSinceLastSave = 301;
				// From 301, one frame writes an autosave into slot 1.
				S.Frames(1);
				Assert.Equal(Data.Lang("autosave"), S.Title(slot1));
				Assert.True(MainClass.timeSinceLastSave < 1);
			}
		}

		[Fact]
		public void ContinueAndSaveOnlyWithAGame()
		{
			using (GameSession game = new GameSession(GameSession.English))
			{
				// Without a game the save board is missing and Esc stays in the menu.
				S.Click(game, S.Board(3));
				Assert.Equal(1, game.MenuDepth);
				S.Keys(game, Keys.Escape);
				Assert.IsType<ModeMenu2>(S.CurrentMode);

				S.NewGame(game);
				S.Status["a0_lever"] = 4;
				S.Keys(game, Keys.Escape);
				Assert.IsType<ModeMenu2>(S.CurrentMode);
				// Board 1 now continues the running game, so the status set before Escape is kept.
				S.Click(game, S.Board(1));
				Assert.IsType<ModeGame>(S.CurrentMode);
				Assert.Equal(4, S.Status["a0_lever"]);
			}
		}

		[Fact]
		public void ASaveBeforeALocationSwitchLoadsIntoItsLocation()
		{
			using (GameSession game = new GameSession(GameSession.English))
			{
				S.NewGame(game);
				MainClass.SaveGame(-1, "castle");
				// The switch is only made pending, and the next frame carries it out.
				MainClass.SwitchLocation("a2_dwarves", false);
				S.Frames(1);
				Assert.Equal("a2_dwarves", Location.ActiveLocation.Name);

				// The castle save is the only savegame, so it is index 0.
				MainClass.LoadGame(GameData.GetAllSavegameStubs(true)[0].id);
				S.Frames(1);
				Assert.Equal("a0_castle", Location.ActiveLocation.Name);
				Assert.IsType<ModeGame>(S.CurrentMode);
			}
		}
	}
}
