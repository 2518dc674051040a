/*
 * Drives the main menu through a GameSession's queue of steps. Each Click or Then becomes a step
 * the main loop runs in a frame of its own, and Run adds the last steps and runs until the program
 * closes. The first test checks that New Game and Quit ask first, with Escape dismissing and
 * Return accepting, while a Control click acts at once. The second changes options and reads back
 * the config.cfg they write.
 */
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using M = Ceville.Tests.MenuAt1024;

namespace Ceville.Tests
{
	public class MenuRuleTests
	{
		static readonly FieldInfo pendingSwitch = typeof(MainClass).GetField("pendingSwitch", BindingFlags.NonPublic | BindingFlags.Static);

		/// <summary>
		/// Whether a new game was asked for; the request is dropped, so no game location loads.
		/// </summary>
		static bool TakeNewGame()
		{
			bool asked = pendingSwitch.GetValue(null) != null;
			pendingSwitch.SetValue(null, null);
			return asked;
		}

		[Fact]
		public void NewGameAndQuitAskFirstUnlessControlIsHeld()
		{
			using (GameSession game = new GameSession(GameSession.English))
			{
				game.Click(M.NewGame);
				game.Then(() => { Assert.Equal(2, game.MenuDepth); game.Key(Keys.Escape); });
				game.Then(() => { Assert.Equal(1, game.MenuDepth); Assert.False(TakeNewGame()); });
				game.Click(M.NewGame);
				game.Then(() => { game.Key(Keys.Return); Assert.True(TakeNewGame()); });
				game.Then(() => { game.ControlClick(M.NewGame); Assert.True(TakeNewGame()); });
				game.Then(() => Assert.Equal(1, game.MenuDepth));
				game.Click(M.Quit);
				game.Then(() => { game.Key(Keys.Escape); Assert.False(MainClass.Shutdown); });
				// Run returns true only when the program closed itself, here through the Control
				// click on Quit, before the session had to close it.
				Assert.True(game.Run(() => game.ControlClick(M.Quit)));
			}
		}

		[Fact]
		public void AudioSlidersSetTheirCompanionsAndWithNothingPendingOkClosesThePage()
		{
			using (GameSession game = new GameSession(GameSession.English))
			{
				string written = null;
				game.Click(M.Options);
				game.Click(M.Checkbox(1)); // show_combinations, on by default
				game.Click(M.AudioTab);
				// Slider turns index 10 of the percentage list into an x between 556 and 868,
				// where the marker sits for 50%.
				game.Click(M.Slider(2, 10, M.Percentages)); // speech 50%
				game.Click(M.Slider(3, 4, M.Percentages)); // effects 20%
				game.Run(
					() => game.Key(Keys.Return),
					() =>
					{
						Assert.Equal(1, game.MenuDepth);
						written = File.ReadAllText(GameSession.ConfigFile).Replace("\r", "");
					});

				Assert.Contains("show_combinations=False\n", written);
				Assert.Contains("speech=0.5\n", written);
				Assert.Contains("background_speech_loud=0.4\n", written);
				Assert.Contains("effects=0.2\n", written);
				Assert.Contains("footsteps=0.2\n", written);
			}
		}
	}
}
