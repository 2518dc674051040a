/*
 * Runs a first start with no language configured and checks what the user then sees. The language
 * picker comes up while the GameSession constructor runs. A handler on Application.Idle finds the
 * picker among the open forms, records the configured language at that moment, and clicks its
 * English flag through Control's protected mouse handlers. Once the constructor returns, the test
 * checks the chosen language, the window and its title, the menu location, the loading overlay and
 * flag, and the menu song.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Mogre;
using Xunit;

namespace Ceville.Tests
{
	public class FirstStartTests
	{
		/// <summary>
		/// Clicks the English flag of the language picker once it waits for the user.
		/// </summary>
		sealed class PickEnglish
		{
			public bool Shown;
			/// <summary>
			/// The "?" default tells "never recorded" apart from a null read, and the test expects
			/// the null.
			/// </summary>
			public string LanguageWhenShown = "?";

			public void OnIdle(object sender, EventArgs e)
			{
				foreach (Form form in Application.OpenForms)
				{
					LanguageSelector selector = form as LanguageSelector;
					// Idle fires again and again, so Shown limits the click to the first time a
					// picker is found.
					if (selector == null || Shown)
						continue;
					Shown = true;
					LanguageWhenShown = Data.Config["generic", "language", null];
					Control flag = (Control)typeof(LanguageSelector).GetField("flagEn", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(selector);
					MethodInfo press = typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance);
					MethodInfo release = typeof(Control).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance);
					// OnMouseDown and OnMouseUp are protected members of Control, so they are
					// reached by reflection. A press and a release are both sent at client point
					// (20, 20).
					press.Invoke(flag, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 20, 20, 0) });
					release.Invoke(flag, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 20, 20, 0) });
					return;
				}
			}
		}

		[Fact]
		public void WithoutALanguageThePickerSetsItAndTheMenuComesUpWithItsMusic()
		{
			PickEnglish picker = new PickEnglish();
			Application.Idle += picker.OnIdle;
			try
			{
				using (GameSession game = new GameSession(null))
				{
					// The handler is unhooked as soon as construction ends, so idle events during
					// the assertions never reach it. The finally unhooks again in case the
					// constructor throws; removing a handler that is already gone does nothing.
					Application.Idle -= picker.OnIdle;
					Assert.True(picker.Shown);
					// Null shows that no language was set when the picker appeared.
					Assert.Null(picker.LanguageWhenShown);
					Assert.True(game.Started);
					Assert.Equal("en", Data.Config["generic", "language", null]);

					Assert.True(game.Form.Visible);
					Assert.Equal(Data.Lang("window_title"), game.Form.Text);
					Assert.Equal("menu", Location.ActiveLocation.Name);
					Assert.NotNull(game.Menu);
					// The loading screen's overlay came with the shared resources, and loading is over.
					Assert.NotNull(OverlayManager.Singleton.GetByName("Ceville/fGUI/loading"));
					Assert.False((bool)typeof(MainClass).GetField("loading", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
					Assert.Equal("menu", GameSession.Song);
				}
			}
			finally
			{
				Application.Idle -= picker.OnIdle;
			}
		}
	}
}
