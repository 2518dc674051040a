/*
 * Drives the developer tools inside a running game through the Castle helper. Each test queues
 * steps with Then, Key, Click or Hover, and Play runs them in order. The assertions afterwards
 * read the values the steps captured, often from private fields by reflection. Mouse input is
 * raised by invoking Control's protected handlers on the game form. Tests that write data files
 * run inside Keep, which puts the file's text back and removes its .bak. Tests that need mode keys
 * set the static modeSwitchingKeysEnabled and clear it again in a finally, because the flag
 * outlives each game.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Ceville.GameObjects;
using Ceville.Tools.MeshParser;
using IronPython.Runtime;
using Mogre;
using Xunit;

namespace Ceville.Tests
{
	/// <summary>
	/// The developer tools, each job in a new game in the castle, from the start command: the
	/// console, the mode keys, the scene editor, the rail-camera editor and the script-side tools.
	/// </summary>
	public class ToolJobTests
	{
		/// <summary>
		/// This flag set covers public and non-public, instance and static members, so one lookup
		/// finds a member of any kind.
		/// </summary>
		const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

		/// <summary>The rail camera's view of the castle, as its cameras have it.</summary>
		static readonly Quaternion Down = new Quaternion(0.97325f, -0.22975f, 0, 0);

		static ModeSelector Modes
		{
			get { return Location.ActiveLocation.ModeSelector; }
		}

		static void Raise(Castle castle, string method, EventArgs e)
		{
			// The handler is looked up on Control, which declares it, and is invoked on the game
			// form.
			typeof(Control).GetMethod(method, Any).Invoke(castle.Game.Form, new object[] { e });
		}

		static Point Centre(Castle castle)
		{
			// The centre is in client coordinates with integer division; a client area of 801 by
			// 600 gives (400, 300).
			return new Point(castle.Game.Form.ClientSize.Width / 2, castle.Game.Form.ClientSize.Height / 2);
		}

		/// <summary>
		/// A left drag from the middle of the window, where the mouse goes a frame before.
		/// </summary>
		static Castle Drag(Castle castle, int dX, int dY)
		{
			// The lambdas capture p, and the first step sets it, so all three mouse events use the
			// centre as it is when the steps run, not when Drag is called.
			Point p = Point.Empty;
			// The move and the release are offset by dX and dY. For example, Drag(castle, 10, 20)
			// from (400, 300) ends at (410, 320).
			return castle.Then(() => castle.Hover(p = Centre(castle)))
				.Then(() => Raise(castle, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0)))
				.Then(() => Raise(castle, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, p.X + dX, p.Y + dY, 0)))
				.Then(() => Raise(castle, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, p.X + dX, p.Y + dY, 0)));
		}

		static Castle Press(Castle castle, params Keys[] keys)
		{
			// Each key is queued as its own step, in the order given.
			foreach (Keys key in keys)
				castle.Key(key);
			return castle;
		}

		static string DataFile(string location, string file)
		{
			string folder = AppDomain.CurrentDomain.BaseDirectory;
			// The search climbs from the test binaries until a folder holds data/__main__.py. If
			// none does, GetDirectoryName reaches null at the root and Path.Combine throws.
			while (!File.Exists(Path.Combine(folder, "data", "__main__.py")))
				folder = Path.GetDirectoryName(folder);
			return Path.Combine(folder, "data", location, file);
		}

		/// <summary>
		/// The file as it was, when the test is over.
		/// </summary>
		static void Keep(string path, Action test)
		{
			// The text is read before the test runs, so a missing file fails before any step.
			string text = File.ReadAllText(path);
			try
			{
				test();
			}
			finally
			{
				File.WriteAllText(path, text);
				// File.Delete does not throw when no backup was written.
				File.Delete(path + ".bak");
			}
		}

		[Fact]
		public void TheConsoleRunsLinesAndBlocksWithPromptAndIndentPrintsErrorsAndSchedulesAGeneratorLeftInTheResult()
		{
			DevConsole console = DevConsole.Instance;
			// The prompts and errors go to the console's writer, the scripts' output to its stream.
			FieldInfo output = typeof(DevConsole).GetField("In"), stream = typeof(DevConsole).GetField("InStream");
			// The console is one shared instance, so its original writer and stream are kept for
			// the finally to put back.
			object standardOutput = output.GetValue(console), standardStream = stream.GetValue(console);
			StringWriter written = new StringWriter();
			MemoryStream printed = new MemoryStream();
			output.SetValue(console, written);
			stream.SetValue(console, printed);
			try
			{
				using (Castle castle = new Castle())
				{
					Queue<string> lines = (Queue<string>)typeof(DevConsole).GetField("lines", Any).GetValue(console);
					castle.Then(() =>
					{
						// All twelve lines go in under the queue's lock. The empty lines close the
						// loop and the function. The loop sums 0+1+2+3 to 6, "1/0" raises an
						// error, and "steps()" leaves a generator as the result.
						lock (lines)
							foreach (string line in new[] { "total = 0", "for i in range(4):", "total += i", "", "print('total', total)", "1/0",
									"def steps():", "global stepped", "stepped = 1", "yield None", "", "steps()" })
								lines.Enqueue(line);
					})
						.Then(() => Python.Instance.scope.ContainsVariable("stepped"));
					castle.Play();
				}
			}
			finally
			{
				output.SetValue(console, standardOutput);
				stream.SetValue(console, standardStream);
			}
			// The writer text and the printed bytes are joined, so each assertion can find its
			// text in either one.
			string text = written + System.Text.Encoding.UTF8.GetString(printed.ToArray());
			Assert.Contains(">>> ...   ...   ", text);
			Assert.Contains("total 6", text);
			Assert.Contains("ZeroDivisionError", text);
			Assert.Contains("Autoexecuting generator", text);
		}

		[Fact]
		public void TheModeKeysSwitchModesOnceEnabled()
		{
			List<Type> modes = new List<Type>();
			Action seen = () => modes.Add(Modes.CurrentMode.GetType());
			ModeSelector.modeSwitchingKeysEnabled = true;
			try
			{
				using (Castle castle = new Castle())
				{
					// Each key is followed by a step that records the current mode's type; the
					// list at the end expects the six types in this same order.
					foreach (Keys key in new[] { Keys.F6, Keys.F8, Keys.F9, Keys.F11, Keys.F12, Keys.F7 })
						castle.Key(key).Then(seen);
					castle.Play();
					Assert.NotNull(Castle.Mode.cameraManual);
				}
			}
			finally
			{
				ModeSelector.modeSwitchingKeysEnabled = false;
			}
			Assert.Equal(new[] { typeof(ModeMenu2), typeof(ModeGame), typeof(ModeEditRailcam), typeof(ModeEdit), typeof(ModeMap), typeof(ModeGame) }, modes);
		}

		[Fact]
		public void TheSceneEditorFliesDragsUndoesFreezesAndTakesTheViewIntoACameraShot()
		{
			// Keep restores camera_shots.txt, which the Save click below writes.
			Keep(DataFile("a0_castle", "camera_shots.txt"), () =>
			{
				ModeSelector.modeSwitchingKeysEnabled = true;
				try
				{
					using (Castle castle = new Castle())
					{
						ModeEdit edit = null;
						MeshFacet chest = null;
						Vector3 dragged = Vector3.ZERO, flown = Vector3.ZERO;
						int nodes = 0;
						// A script handler records every key code that edit mode passes on, for
						// the assertions at the end.
						castle.Then(() => Python.Instance.Execute("edit_keys = []\ndef KeyDownModeEdit(e, modifier):\n    edit_keys.append(str(e.KeyCode))\n"));
						castle.Key(Keys.F11)
							.Then(() =>
							{
								edit = Modes.GetMode<ModeEdit>();
								chest = Castle.Mesh("a0_chest");
								// The editor camera gets a fixed pose, so the W movement, the drag
								// and the saved shot all start from a known view.
								edit.cameraManual.Set(new Vector3(230, 60, -130), Down, new Radian(0.8f));
								castle.KeyDown(Keys.W);
							})
							.Then(() => edit.cameraManual.Position.z < -131)
							.Then(() =>
							{
								// W is released and the pose set again, so the drag starts from
								// the same view as the W movement did.
								castle.KeyUp(Keys.W);
								edit.cameraManual.Set(new Vector3(230, 60, -130), Down, new Radian(0.8f));
							});
						// The chest's position is captured right after the drag as (236, 0, -218).
						// After Ctrl+Z and the later keys, the chest must be back at (230, 0,
						// -230).
						Drag(castle, 10, 20).Then(() => dragged = chest.Position);
						castle.Key(Keys.Z | Keys.Control);
						// The node count and camera position are read before Enter. After the
						// shots are reloaded, "lever" must have one more node placed at that
						// position.
						Press(castle, Keys.R, Keys.Back, Keys.F4)
							.Then(() => { nodes = Location.ActiveLocation.CameraShots["lever"].Count; flown = edit.cameraManual.Position; })
							.Key(Keys.Enter)
							.Then(() =>
							{
								// The Save button is found by its text and clicked through
								// PerformClick.
								foreach (Control control in edit.cameraEditForm.Controls)
									if (control.Text == "Save")
										((System.Windows.Forms.Button)control).PerformClick();
							})
							.Key(Keys.F4);
						castle.Play();

						Assert.Equal(new Vector3(236, 0, -218), dragged);
						Assert.Equal(new Vector3(230, 0, -230), chest.Position);
						Assert.Equal(PolygonMode.PM_WIREFRAME, ((Camera)typeof(CameraAbstract).GetField("cameraThatDoesntBelongToMe", Any).GetValue(edit.cameraManual)).PolygonMode);
						Assert.False((bool)Castle.Field(edit, "runActions"));
						Assert.False(edit.cameraEditForm.Visible);
						Location.ActiveLocation.ResetCameraShots();
						List<CameraSpline.CameraNode> shot = Location.ActiveLocation.CameraShots["lever"];
						// For example, with 3 nodes before, the reloaded shot has 4, and shot[3]
						// is at the flown position.
						Assert.Equal(nodes + 1, shot.Count);
						Assert.Equal(flown, shot[nodes].Position);
						// Every key reaches the script too; Enter and Return are one key.
						List<object> keys = new List<object>(Python.Instance.Get<PythonList>("edit_keys"));
						Assert.Contains("R", keys);
						Assert.Contains("Back", keys);
						Assert.True(keys.Contains("Enter") || keys.Contains("Return"));
					}
				}
				finally
				{
					ModeSelector.modeSwitchingKeysEnabled = false;
				}
			});
		}

		[Fact]
		public void TheRailCameraEditorSelectsAMarkerStoresTheViewMovesItsTriggerAndRewritesTheCameraBlocks()
		{
			string railCamera = DataFile("a0_castle", "rail_camera.py");
			// The text is read before Keep runs, so it can be compared with the .bak file the
			// editor leaves.
			string before = File.ReadAllText(railCamera);
			Keep(railCamera, () =>
			{
				ModeSelector.modeSwitchingKeysEnabled = true;
				try
				{
					using (Castle castle = new Castle())
					{
						CameraManual free = null;
						MeshFacet marker = null;
						PythonDictionary camera = null;
						Vector2 trigger = Vector2.ZERO;
						Vector3 pose = new Vector3(11, 22, 33);
						// Places the free camera 25 above the marker and 50 further along z, with
						// the fixed Down orientation.
						Action closeToMarker = () =>
						{
							Vector3 at = marker.Position;
							free.Set(new Vector3(at.x, at.y + 25, at.z + 50), Down, new Radian(0.8f));
						};
						castle.Key(Keys.F9)
							.Then(() =>
							{
								free = (CameraManual)Castle.Field(Modes.GetMode<ModeEditRailcam>(), "cameraManual");
								// Takes the first id, in the order GameObject.Ids gives, that
								// starts with "$c" and ends with "_4".
								foreach (string id in GameObject.Ids)
									if (marker == null && id.StartsWith("$c") && id.EndsWith("_4"))
										marker = GameObject.Get(id).GetFacet<MeshFacet>();
								closeToMarker();
							})
							.Click(() => Centre(castle))
							.Then(() =>
							{
								camera = (PythonDictionary)Castle.Field(Modes.GetMode<ModeEditRailcam>(), "selectedCameraNode");
								// Clicking the marker selects its camera node, whose stored pos
								// must equal the free camera's position at that moment.
								Assert.Equal((Vector3)camera["pos"], free.Position);
								free.Set(pose, Down, new Radian(0.5f));
							})
							.Key(Keys.Return)
							.Then(() => { closeToMarker(); trigger = (Vector2)camera["trigger"]; });
						Drag(castle, 10, 20).Key(Keys.D0);
						castle.Play();

						// The label: the subsetup's name, cut to three letters, and the camera's key.
						Assert.Equal(marker.Id.Split('_')[1].Substring(0, 3) + "4", GameObject.Get(marker.Id).GetFacet<SceneTextFacet>().Text);
						Assert.Equal(pose, (Vector3)camera["pos"]);
						Assert.Equal(new Vector2(trigger.x + 6, trigger.y + 12), (Vector2)camera["trigger"]);
						Assert.Equal(before, File.ReadAllText(railCamera + ".bak"));
						string after = File.ReadAllText(railCamera);
						Assert.Contains("'pos':Mogre.Vector3(11, 22, 33),", after);
						Assert.Contains("'trigger':Mogre." + (Vector2)camera["trigger"] + ",", after);
						// Only the blocks between the markers are new.
						Assert.Equal(before.Substring(0, before.IndexOf("#CAMERAS")), after.Substring(0, after.IndexOf("#CAMERAS")));
						Assert.Equal(before.Substring(before.LastIndexOf("#/CAMERAS")), after.Substring(after.LastIndexOf("#/CAMERAS")));
					}
				}
				finally
				{
					ModeSelector.modeSwitchingKeysEnabled = false;
				}
			});
		}

		[Fact]
		public void TheScriptSideToolsSplitMeshesEncodeScriptsAndPrintCompositorSettings()
		{
			// A new Guid-named folder keeps this test's files apart from other runs, and the
			// finally deletes it with its contents.
			string folder = Path.Combine(Path.GetTempPath(), "ceville-tools-" + Guid.NewGuid());
			Directory.CreateDirectory(folder);
			StringWriter printed = new StringWriter();
			TextWriter standardOutput = Console.Out;
			try
			{
				using (Castle castle = new Castle())
				{
					object loaded = null;
					castle.Then(() =>
					{
						File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Tools", "two.mesh.xml"), Path.Combine(folder, "two.mesh.xml"));
						// The mesh is copied first, so the splitter writes its opaque and glass
						// files into the temporary folder rather than next to the test data.
						new AlphaMaterialSplitter(Path.Combine(folder, "two.mesh.xml"), "opaque.mesh.xml", new[] { "glass.mesh.xml" }, new[] { "glass" });

						string script = Path.Combine(folder, "tool.py");
						File.WriteAllText(script, "tool_loaded = 42\n");
						// The .py source is deleted before the .som is loaded, so the value 42 can
						// only come from the encoded file.
						Python.ProcessSource(script);
						File.Delete(script);
						Python.Instance.Load(Path.Combine(folder, "tool.som"));
						loaded = Python.Instance.Get<object>("tool_loaded");

						// The output is captured only around SetComp, and the finally restores it
						// again in case SetComp throws.
						Console.SetOut(printed);
						Location.ActiveLocation.SetComp(1.2f, 150f, null, null);
						Console.SetOut(standardOutput);
					});
					castle.Play();

					Assert.Equal(42, loaded);
				}
				Assert.Contains("material=\"glass\"", File.ReadAllText(Path.Combine(folder, "glass.mesh.xml")));
				Assert.DoesNotContain("material=\"glass\"", File.ReadAllText(Path.Combine(folder, "opaque.mesh.xml")));
				Assert.Contains("SetCompositorParameters(wrapper, 1.2f, 150f, null, ", printed.ToString());
			}
			finally
			{
				Console.SetOut(standardOutput);
				Directory.Delete(folder, true);
			}
		}
	}
}
