/*
 * Drives a GameSession through the main menu's jobs with clicks, keys and steps handed to Then and
 * Run, then checks what the jobs leave behind: the config file, the menu depth, the song playing
 * and the screenshot files. Values that are only known during a step are stored in locals from
 * inside that step and asserted after Run returns. Menu points come from MenuAt1024.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using M = Ceville.Tests.MenuAt1024;

namespace Ceville.Tests
{
	/// <summary>
	/// The jobs of the main menu, each from a start of the game to its end.
	/// </summary>
	public class MenuJobTests
	{
		[Fact]
		public void OptionsPagesWriteTheConfigAndAPendingResolutionShowsTheRestartNotice()
		{
			using (GameSession game = new GameSession(GameSession.English))
			{
				// The resolution slider offers the render system's video modes.
				int[] mode = Ogre.Instance.videoModes[1];
				string written = null;
				// Read inside the step right after Ok, before Return closes the notice and the
				// depth falls back to 1.
				int depthAfterOk = 0;
				game.Click(M.Options);
				game.Click(M.Checkbox(0)); // subtitles
				game.Click(M.GraphicsTab);
				game.Click(M.Slider(0, 1, Ogre.Instance.videoModes.Count));
				game.Click(M.Slider(4, 6, M.Contrasts)); // contrast 1.1
				game.Click(M.AudioTab);
				game.Click(M.Slider(0, 10, M.Percentages)); // master 50%
				game.Then(() => game.Press(M.Ok));
				game.Run(
					() =>
					{
						game.Release(M.Ok);
						// Stripping carriage returns lets the "\n" checks below pass whether the
						// file was written with CRLF or LF line ends.
						written = File.ReadAllText(GameSession.ConfigFile).Replace("\r", "");
						depthAfterOk = game.MenuDepth;
					},
					() => game.Key(Keys.Return),
					() => Assert.Equal(1, game.MenuDepth));

				Assert.Contains("subtitles=True\n", written);
				Assert.Contains("master=0.5\n", written);
				Assert.Contains("gamma_exponent=0.9\n", written);
				// Index 1 of the video modes is the one picked by the slider click on the graphics
				// tab, written as width, height and colour depth.
				Assert.Contains("width=" + mode[0] + "\nheight=" + mode[1] + "\ncolor_depth=" + mode[2] + "\n", written);
				// The resolution waits for a restart: the notice is over the options page.
				Assert.Equal(3, depthAfterOk);
				// The tabs and pages closed took their images (Men/MI…) out of the overlays.
				var inOverlays = (Dictionary<Mogre.OverlayElement, Mogre.Overlay>)typeof(GameObjects.OverlayFacet).GetField("parentOverlays", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
				Assert.DoesNotContain(inOverlays.Keys, e => e.IsDisposed && e.Name.StartsWith("Men/MI"));
			}
		}

		[Fact]
		public void QuitByTheBoardTheWindowOrAltF4EndsTheProgramAndWritesTheConfig()
		{
			using (GameSession game = new GameSession(GameSession.English))
			{
				game.Click(M.Quit);
				// Run is asserted true for each way out: Enter on the quit dialog, Alt+F4, and
				// closing the form.
				Assert.True(game.Run(() => game.Key(Keys.Return)));
				Assert.True(game.Run(() => game.Key(Keys.Alt | Keys.F4)));
				Assert.True(game.Run(() => game.Form.Close()));
				game.Exit();

				// Data.init's settings reach the file only through the shutdown.
				Assert.Contains("frame_limit=150", File.ReadAllText(GameSession.ConfigFile));
			}
		}

		[Fact]
		public void CreditsPlayWithTheirSongUntilSkippedAndTheMenuComesBack()
		{
			using (GameSession game = new GameSession(GameSession.English))
			{
				List<string> seen = new List<string>();
				// Posted before the video starts, so it runs in the video's loop.
				Action<Action> whilePlaying = skip => game.Form.BeginInvoke((Action)delegate
				{
					// While the video plays, input is off and the song is the credits', so every
					// entry should read "video credits".
					seen.Add((MainClass.AcceptInput ? "menu " : "video ") + GameSession.Song);
					skip();
				});
				Point elsewhere = new Point(100, 100);
				// The first run starts with Ctrl+C and is skipped with Escape; the board's Credits
				// then runs three times, skipped with Space, Return and a mouse press.
				game.Then(() => { whilePlaying(() => game.Key(Keys.Escape)); game.Key(Keys.Control | Keys.C); });
				game.Then(() => game.Press(M.Credits));
				game.Then(() => { whilePlaying(() => game.Key(Keys.Space)); game.Release(M.Credits); });
				game.Then(() => game.Press(M.Credits));
				game.Then(() => { whilePlaying(() => game.Key(Keys.Return)); game.Release(M.Credits); });
				game.Then(() => game.Press(M.Credits));
				game.Then(() => { whilePlaying(() => game.Press(elsewhere)); game.Release(M.Credits); });
				// The last skip's press is released here, ending the run back in the menu.
				game.Run(() => game.Release(elsewhere));

				Assert.Equal(new[] { "video credits", "video credits", "video credits", "video credits" }, seen);
				Assert.True(MainClass.AcceptInput);
				Assert.Equal(1, game.MenuDepth);
				Assert.Equal("menu", GameSession.Song);
			}
		}

		[Fact]
		public void PrintScreenWritesTheScreenshotAfterTheHighestNumber()
		{
			string folder = Path.Combine(GameSession.Personal, "screenshots");
			using (GameSession game = new GameSession(GameSession.English))
			{
				Directory.CreateDirectory(folder);
				// Screenshot007 is the highest counted, so two presses give 008 and 009;
				// Screenshot12 and Screenshotxyz do not raise the count.
				foreach (string name in new[] { "Screenshot000.png", "Screenshot007.png", "Screenshot12.png", "Screenshotxyz.png" })
					File.WriteAllText(Path.Combine(folder, name), "");
				// The key-up of Print Screen as the window gets it.
				Message keyUp = Message.Create(game.Form.Handle, 0x0101, (IntPtr)0x2C, IntPtr.Zero);
				// WndProc is not public, so the message is handed to it by reflection.
				MethodInfo wndProc = typeof(MainForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
				Action printScreen = () => wndProc.Invoke(game.Form, new object[] { keyUp });
				game.Run(printScreen, printScreen);

				Assert.True(new FileInfo(Path.Combine(folder, "Screenshot008.png")).Length > 0);
				Assert.True(new FileInfo(Path.Combine(folder, "Screenshot009.png")).Length > 0);
				// The four files made above plus the two screenshots; no other file is written.
				Assert.Equal(6, Directory.GetFiles(folder).Length);
			}
		}
	}
}
