using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Ceville.GameObjects;
using IronPython.Runtime;
using Xunit;
using S = Ceville.Tests.Saves.Saving;

namespace Ceville.Tests.Saves
{
	/// <summary>
	/// The rules the save jobs rest on: where a savegame id lives, which autosave slot is used, what
	/// a savegame file holds, and how a location's state is kept and restored.
	/// </summary>
	public class SavegameRuleTests
	{
		static GameData Game()
		{
			GameData data = new GameData("a0_castle");
			data.actData["a0_castle"] = new byte[] { 1, 2, 3 };
			data.status = new PythonDictionary();
			data.status["a0_lever"] = 2;
			data.globals = new PythonDictionary();
			return data;
		}

		[Fact]
		public void IdsPathsAndTheList()
		{
			using (new GameSession(GameSession.English))
			{
				// 0-9 (autosaves) and above 300 are the user's, 10-300 are in the game's folder.
				Assert.Equal(Path.Combine(S.SaveDir, "9"), GameData.GetSavegamePath(9));
				Assert.Equal(Path.Combine("save", "10"), GameData.GetSavegamePath(10));
				Assert.Equal(Path.Combine("save", "300"), GameData.GetSavegamePath(300));
				Assert.Equal(Path.Combine(S.SaveDir, "301"), GameData.GetSavegamePath(301));
				Assert.Equal(301, GameData.GetFreeSavegameId());

				GameData data = Game();
				data.Save(0, "auto", false);
				data.Save(305, "older", false);
				data.Save(306, "newer", false);
				Directory.CreateDirectory(Path.Combine(S.SaveDir, "notanid"));
				Assert.Equal(307, GameData.GetFreeSavegameId());

				List<GameData.Stub> load = GameData.GetAllSavegameStubs(true);
				Assert.Equal(new[] { 306, 305, 0 }, load.ConvertAll(s => s.id).ToArray());
				Assert.Equal("a0_castle", load[0].location);
				List<GameData.Stub> save = GameData.GetAllSavegameStubs(false);
				Assert.Equal(-1, save[0].id);
				Assert.Equal(Data.Lang("menu_save_title_new_game"), save[0].savegameTitle);
				Assert.Equal(4, save.Count);
			}
		}

		static DateTime Time(int id)
		{
			return GameData.MakeStub(GameData.GetSavegamePath(id), id).Value.savegameTime;
		}

		[Fact]
		public void AutosaveTakesAnEmptySlotElseTheOldest()
		{
			using (new GameSession(GameSession.English))
			{
								GameData data = Game();
				for (int i = 0; i < 10; i++)
					data.AutoSave(null, false);
				Assert.Equal(10, S.Savegames().Length);

				// All ten are taken: the oldest (0) goes; a slot to spare (then the oldest) is
				// passed over for the next oldest.
				data.AutoSave(null, false);
				DateTime one = Time(1);
				Assert.True(Time(0) > Time(9));
				data.AutoSave(1, false);
				Assert.Equal(one, Time(1));
				Assert.True(Time(2) > Time(0));

				// An emptied slot is filled first, with a thumbnail only if screenshot_on_autosave.
				GameData.Delete(7);
				Data.Config.Bool["generic", "screenshot_on_autosave"] = true;
				data.AutoSave(null, true);
				Data.Config.Unset("generic", "screenshot_on_autosave");
				Assert.True(File.Exists(Path.Combine(GameData.GetSavegamePath(7), GameData.SAVEGAME_SCREENSHOT_FILENAME)));
				data.AutoSave(null, true);
				Assert.True(Time(1) > one);
				Assert.False(File.Exists(Path.Combine(GameData.GetSavegamePath(1), GameData.SAVEGAME_SCREENSHOT_FILENAME)));
			}
		}

		/// <summary>
		/// A savegame file of the given slots, one after the other.
		/// </summary>
		static void Write(int id, params object[] slots)
		{
			Directory.CreateDirectory(GameData.GetSavegamePath(id));
			using (FileStream f = File.Create(Path.Combine(GameData.GetSavegamePath(id), GameData.SAVEGAME_FILENAME)))
			{
				BinaryFormatter formatter = new BinaryFormatter();
				foreach (object slot in slots)
					formatter.Serialize(f, slot);
			}
		}

		[Fact]
		public void FileRoundTripAndVersionCheck()
		{
			using (new GameSession(GameSession.English))
			{
								GameData data = Game();
				data.secondsPlayed = 120;
				data.Save(301, "title", false);

				GameData read = new GameData(301);
				Assert.Equal("title", read.savegameTitle);
				Assert.Equal("a0_castle", read.location);
				Assert.Equal(new byte[] { 1, 2, 3 }, read.actData["a0_castle"]);
				Assert.Equal(2, read.status["a0_lever"]);
				Assert.True(read.secondsPlayed >= 120);

				// Another version is neither listed nor loaded.
				Write(302, GameData.CURRENT_VERSION + 1, "future");
				Assert.Null(GameData.MakeStub(GameData.GetSavegamePath(302), 302));
				Assert.Throws<Exception>(() => new GameData(302));

				// A type that no game saves is refused while the file is read, not cast after it.
				Write(303, GameData.CURRENT_VERSION, new Version(1, 0));
				Assert.Throws<SerializationException>(() => new GameData(303));
				Assert.Single(GameData.GetAllSavegameStubs(true));

				GameData.Delete(301);
				Assert.False(Directory.Exists(GameData.GetSavegamePath(301)));
			}
		}
	}
}
