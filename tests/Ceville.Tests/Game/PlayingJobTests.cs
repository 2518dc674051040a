/*
 * Each test starts a fresh Castle session, queues steps that drive the game through simulated
 * window input or read its state by reflection, runs them with Play, and then asserts on values
 * the steps captured in local variables. A step that returns false is retried in the next frame,
 * so a waiting condition holds the queue until it comes true. The using block matters: Castle's
 * Dispose clears the game's static state, which lets the next test build a new session in the same
 * process. The static helpers read private state of the sound manager, the background interactions
 * and the ambient manager.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Ceville.Actions;
using Ceville.GameObjects;
using Ceville.Sound;
using Mogre;
using Xunit;

namespace Ceville.Tests
{
	/// <summary>
	/// Playing the castle, the new game's start location, each job from the start command.
	/// </summary>
	public class PlayingJobTests
	{
		/// <summary>
		/// The sounds the sound manager has made.
		/// </summary>
		static List<SoundManager.Sound> Sounds
		{
			// The private static list is read by reflection each time; it holds every sound the
			// manager has made so far, not only the ones playing now.
			get { return (List<SoundManager.Sound>)typeof(SoundManager).GetField("sounds", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null); }
		}

		/// <summary>
		/// True once any sound's filename contains "walk_sounds", the platform's path separator and
		/// then the ground name with an underscore. For example, "wood" matches a file under
		/// walk_sounds whose name starts with "wood_".
		/// </summary>
		static bool Footstep(string ground)
		{
			// The whole list is scanned, so a footstep from earlier in the same test still counts.
			foreach (SoundManager.Sound sound in Sounds)
				if (((string)Castle.Field(sound, "filename")).Contains(Path.Combine("walk_sounds", ground + "_")))
					return true;
			return false;
		}

		static bool BystandersChat
		{
			get
			{
				// The entry's type is only known here as object, so its Active property is read by
				// reflection as well.
				object chat = ((System.Collections.IDictionary)Castle.Field(Location.ActiveLocation.BackgroundInteractions, "interactions"))["a0_bystanders_chat"];
				return (bool)chat.GetType().GetProperty("Active").GetValue(chat, null);
			}
		}

		[Fact]
		public void NewGameGivesTheCastlesObjectsLiveEntitiesInItsScene()
		{
			using (Castle castle = new Castle())
			{
				List<string> meshes = null, dead = null;
				// This step runs after the constructor's steps, once the castle's script has set
				// up its objects.
				castle.Then(() =>
				{
					// Only ids with a MeshFacet are kept; dead lists those whose entity was
					// disposed, which the test expects to be none.
					meshes = new List<string>(GameObject.Ids).FindAll(id => Castle.Mesh(id) != null);
					dead = meshes.FindAll(id => Castle.Mesh(id).Entity.IsDisposed);
				});
				castle.Play();
				Assert.Contains("bystander01", meshes);
				Assert.Contains("a0_signpost", meshes);
				Assert.Empty(dead);
			}
		}

		[Fact]
		public void ClicksOnTheGroundWalkOrRunTheTeamWithFootstepsAndOffTheWalkableGroundToItsEdgeOrNowhere()
		{
			using (Castle castle = new Castle())
			{
				Move walk = null, follower = null, run = null, edge = null;
				int moves = 0;
				float velocity = 0, speed = 0;
				// Walk, double click to run, then a click beyond the walkable ground, then a click
				// at the window's top edge.
				castle.Click(new Vector3(0, 0, -40))
					.Then(() => (walk = Castle.MoveOf("ceville")) != null)
					// Accelerating, the walk plays at the speed's share of its full speed.
					.Then(() => (velocity = (float)Castle.Field(walk, "previousVelocity")) > 0 && velocity < 1
						&& (speed = ((Animation.AnimationBlender)Castle.Field(walk, "blender"))["walk"].Speed) > 0)
					.Then(() => follower = Castle.MoveOf("ambrosius"))
					.Then(() => Castle.Mesh("ceville").Position.z < 80 && Footstep("stone"))
					.Click(new Vector3(-200, 0, -40), twice: true)
					.Then(() => (run = Castle.MoveOf("ceville")) != null && Castle.Field(run, "animationName").Equals("run"))
					.Then(() => Footstep("wood"))
					.Click(new Vector3(-350, 0, 0))
					.Then(() => (edge = (Move)Castle.Running.Find(ia => ia is Move && !((Move)ia).Finished && ((Move)ia).KeepDistance == 0 && ((Move)ia).Destination.x < -340)) != null)
					.Then(() => moves = Castle.Running.Count)
					.Click(() => new Point(castle.Game.Form.ClientSize.Width / 2, 2))
					.Then(() => { });
				castle.Play();
				Assert.True(GameSession.ViewportShowsTheLocation);
				Assert.Equal("walk", Castle.Field(walk, "animationName"));
				Assert.Equal(velocity * Data.AnimationSpeeds.Float["ceville", "walk", 1f], speed, 4);
				Assert.InRange(walk.Destination.z, -45, -35);
				Assert.Equal(40, follower.KeepDistance);
				// The path ends at x = -300, the edge of the walkable ground, rather than at the
				// clicked -350.
				Assert.Equal(-300, edge.PathEndPosition.x, 1);
				// An unchanged count means the click at the top edge started no interaction.
				Assert.Equal(moves, Castle.Running.Count);
			}
		}

		[Fact]
		public void RightClickLooksLeftClickUsesAndOnAPersonTalksAfterWalkingThere()
		{
			using (Castle castle = new Castle())
			{
				Quaternion before = Quaternion.IDENTITY;
				// The orientation is captured first so that the final assert proves the
				// right-click turned Ceville toward the lever.
				castle.Then(() => before = Castle.Mesh("ceville").Orientation)
					.Click(new Vector3(120, 15, 0), MouseButtons.Right)
					.Then(() => castle.Lines.Contains("An old lever in the wall.") && !Castle.Mode.Scripted)
					.Then(() => Castle.PutTeam(100, 25))
					.Click(new Vector3(120, 15, 0))
					.Then(() => castle.Lines.Contains("The light has changed!") && !Castle.Mode.Scripted)
					.Then(() => Castle.PutTeam(-125, -115))
					.Click(new Vector3(-150, 30, -150))
					.Then(() => Castle.Options.Count > 0);
				castle.Play();
				Assert.NotEqual(before, Castle.Mesh("ceville").Orientation);
				// Ceville ends at (-130, 0, -120) and not at the (-125, -115) he was put at, so he
				// walked to the guard before talking.
				Assert.Equal(new Vector3(-130, 0, -120), Castle.Mesh("ceville").Position);
				// Drops lines containing "eather" and the lines "Is it?" and "No.". Lines like
				// these can appear without any input (the bystander test waits for "Is it?" with
				// no clicks), so leaving them in would make the order depend on timing.
				Assert.Equal(new[] { "An old lever in the wall.", "Let's see what this lever does.", "The light has changed!", "Good day!", "What do you want?" },
					castle.Lines.FindAll(l => !l.Contains("eather") && l != "Is it?" && l != "No."));
			}
		}

		[Fact]
		public void OptionsAreChosenByKeyOrClickUsedOnesAreRememberedAndLinesAreSkipped()
		{
			using (Castle castle = new Castle())
			{
				List<string> first = null, second = null;
				string skippedBy = "";
				// Presses and releases in one step. The line is then read in that same frame, so
				// only a skip that takes effect at once records "." or "Esc"; anything else
				// records "?".
				System.Action<Keys> skip = key =>
				{
					castle.KeyDown(key);
					castle.KeyUp(key);
				};
				castle.Then(() => Castle.PutTeam(-130, -120))
					.Click(new Vector3(-150, 30, -150))
					.Then(() => Castle.OptionsShown)
					.Then(() => first = Castle.Options)
					.Key(Keys.D1)
					.Then(() => Castle.OptionsShown)
					.Then(() => second = Castle.Options)
					.Click(() => castle.Gui(320, 557))
					.Then(() => Castle.Line == "Nice weather, isn't it?")
					.Then(() => { skip(Keys.OemPeriod); skippedBy += Castle.Line == null ? "." : "?"; })
					.Then(() => Castle.Line == "I wouldn't know. I stand guard indoors.")
					.Then(() => { skip(Keys.Escape); skippedBy += Castle.Line == null ? "Esc" : "?"; })
					.Then(() => Castle.Line == "Goodbye.")
					.Then(() => !Castle.Mode.Scripted)
					.Click(new Vector3(-150, 30, -150))
					.Then(() => Castle.Line == "Good day!")
					.Click(new Vector3(0, 0, 0))
					.Then(() => Castle.Line == "What do you want?")
					.Then(() => !Castle.Mode.Scripted);
				castle.Play();
				Assert.Equal(new[] { "a0_guard_castle", "a0_guard_weather", "a0_guard_bye" }, first);
				Assert.Equal(new[] { "a0_guard_weather", "a0_guard_bye" }, second);
				Assert.Equal(".Esc", skippedBy);
				// The second talk offered Goodbye alone, which follows at once.
				Assert.Equal(2, castle.Lines.FindAll(l => l == "Goodbye.").Count);
				// The used options for this dialog are the castle and weather options; Goodbye is
				// not kept among them.
				Assert.Equal(new object[] { "a0_guard_castle", "a0_guard_weather" }, (IEnumerable<object>)Location.ActiveLocation.interactionManager.usedOptions["a0c#b#a0_guard_options#"]);
			}
		}

		[Fact]
		public void ATakenItemIsCombinedWithAnObjectAndAnItemDroppedAndPagedThrough()
		{
			using (Castle castle = new Castle())
			{
				string name = null, portrait = null, hover = null, held = null, dropped = "";
				int page = -1;
				// The team is placed next to the key so picking it up needs no long walk.
				castle.Then(() => Castle.PutTeam(-40, -20))
					.Click(new Vector3(-40, 2, -40))
					.Then(() => Castle.Inventory.Contains("a0_key") && !Castle.Mode.Scripted)
					.Then(() => page = Castle.Inventory.Page)
					.Then(() => castle.Hover(castle.Slot(9)))
					.Then(() =>
					{
						name = ((TextAreaOverlayElement)Castle.Field(GameObject.Get("a0_key").GetFacet<NewInventoryFacet>(), "name")).Caption;
						portrait = Castle.Inventory.portrait.MaterialName;
					})
					.Click(() => castle.Slot(9))
					.Then(() => held = Castle.Mode.useWith)
					.Then(() => Castle.PutTeam(225, -145))
					.Then(() => castle.Hover(castle.At(new Vector3(230, 10, -230))))
					.Then(() => (hover = Castle.Text("a0_chest")) != null)
					.Click(new Vector3(230, 10, -230))
					.Then(() => castle.Lines.Contains("The key fits! But the chest is empty.") && !Castle.Mode.Scripted)
					.Click(() => castle.Slot(9))
					.Click(() => castle.Slot(0))
					.Then(() => Castle.Inventory.Page == 0)
					.Click(() => castle.Slot(0))
					.Then(() => castle.Lines.Contains("Now the key hangs on a string.") && !Castle.Mode.Scripted)
					.Click(() => castle.Slot(0))
					.Then(() => dropped += Castle.Mode.useWith)
					.Click(() => new Point(500, 300), MouseButtons.Right)
					.Then(() => dropped += Castle.Mode.useWith ?? "-");
				castle.Play();
				Assert.False(Castle.Mesh("a0_key").Visible);
				Assert.Equal(1, page);
				Assert.Equal("The key", name);
				Assert.Equal("Ceville/GUI/Inventory/Item/inv_key", portrait);
				Assert.Equal("a0_key", held);
				Assert.Equal("Use the key with the chest", hover);
				// The string is gone from the inventory after the combination.
				Assert.False(Castle.Inventory.Contains("a0_string"));
				Assert.Equal("a0_pebble1-", dropped);
			}
		}

		[Fact]
		public void KeysHighlightSwitchGroupsHideTheGuiToggleSubtitlesPauseAndOpenTheMenu()
		{
			using (Castle castle = new Castle())
			{
				string highlighted = null, afterSpace = null, group = null, team = null;
				bool lillyShown = false, cevilleShown = true, portraitShown = false, hidden = true, subtitles = false;
				List<string> modes = new List<string>();
				System.Action mode = () => modes.Add(Location.ActiveLocation.ModeSelector.CurrentMode.GetType().Name);
				// Space is held across a step so the labels can be read while the highlight is on;
				// once Space is released the lever's label is an empty string, not null.
				castle.Then(() => castle.KeyDown(Keys.Space))
					.Then(() => highlighted = Castle.Text("a0_lever") + ", " + Castle.Text("guard01"))
					.Then(() => castle.KeyUp(Keys.Space))
					.Then(() => afterSpace = Castle.Text("a0_lever"))
					.Key(Keys.Tab)
					.Then(() =>
					{
						group = Location.ActiveLocation.ProtagonistGroups.CurrentGroup.Name;
						team = Python.Instance.Get<string>("team");
						lillyShown = Castle.Inventory.bar.IsVisible;
						cevilleShown = Python.Instance.Get<Inventory>("ceville_inventory").bar.IsVisible;
						portraitShown = (int)Castle.Field(GameObject.Get("portrait_ceville").GetFacet<NewProtagonistFacet>(), "currentIndex") == 0;
					})
					.Key(Keys.Tab | Keys.Shift)
					.Key(Keys.I)
					.Then(() => { hidden = Castle.Inventory.bar.IsVisible; })
					.Key(Keys.I)
					.Key(Keys.S)
					.Then(() => { subtitles = Data.Config.Bool["generic", "subtitles", false]; })
					.Key(Keys.P)
					.Then(mode)
					.Key(Keys.X)
					.Then(mode)
					.Key(Keys.Escape)
					.Then(mode)
					.Click(() => MenuAt1024.NewGame)
					.Then(() => Location.ActiveLocation.ModeSelector.CurrentMode is ModeGame)
					.Then(mode);
				castle.Play();
				Assert.Equal("The lever, The guard", highlighted);
				Assert.Equal("", afterSpace);
				Assert.Equal("lilly lilly", group + " " + team);
				Assert.True(lillyShown && !cevilleShown && portraitShown);
				Assert.Equal("ceville", Location.ActiveLocation.ProtagonistGroups.CurrentGroup.Name);
				Assert.False(hidden);
				Assert.True(Castle.Inventory.bar.IsVisible);
				Assert.True(subtitles);
				Assert.Equal(new[] { "ModePause", "ModeGame", "ModeMenu2", "ModeGame" }, modes);
			}
		}

		[Fact]
		public void TheRailCameraFollowsScriptsShowShotsShakeAndLetterboxAndTheCloseupIsLeftByEdgeOrButton()
		{
			using (Castle castle = new Castle())
			{
				string shot = null, closeup = null, afterEdge = null;
				bool shake = false;
				float letterbox = 0;
				Vector3 meeting = Vector3.ZERO;
				// The first wait holds until the rail camera has followed the team past x = 25.
				castle.Then(() => Castle.PutTeam(100, 25))
					.Then(() => Location.ActiveLocation.RailCam.Position.x > 25)
					.Click(new Vector3(120, 15, 0))
					.Then(() => Castle.Mode.cameraSpline != null)
					.Then(() =>
					{
						shot = Castle.Mode.cameraSpline.Id;
						shake = (bool)Castle.Field(Castle.Mode, "shakeCamera");
						letterbox = Castle.Mode.LetterboxTargetBlendinFactor;
					})
					.Then(() => !Castle.Mode.Scripted)
					.Then(() => { Castle.Put("ceville", 230, -200); Castle.Put("ambrosius", 250, -200); })
					.Then(() => (closeup = Location.ActiveLocation.RailCam.Subcontext) == "chest")
					.Click(() => new Point(0, 300))
					.Then(() => afterEdge = Location.ActiveLocation.RailCam.Subcontext)
					.Then(() => Castle.Mode.Scripted)
					// The walk out is scripted: Esc takes it to its end.
					.Key(Keys.Escape)
					.Then(() => !Location.ActiveLocation.RailCam.IgnoreCloseup && !Castle.Mode.Scripted)
					.Then(() => { Castle.Put("ceville", 230, -200); Castle.Put("ambrosius", 250, -200); })
					.Then(() => Location.ActiveLocation.RailCam.Subcontext == "chest")
					.Click(() => castle.CloseupExit)
					.Then(() =>
					{
						Move move = Castle.MoveOf("ceville") ?? Castle.MoveOf("ambrosius");
						if (move != null)
							meeting = move.Destination;
						return move != null;
					});
				castle.Play();
				Assert.Equal("lever", shot);
				Assert.True(shake);
				Assert.Equal(1, letterbox);
				Assert.Equal("hall", Location.ActiveLocation.Context);
				Assert.Equal("chest", closeup);
				Assert.Equal("hall", afterEdge);
				Assert.Equal(new Vector3(100, 0, -50), meeting);
				Assert.True(Location.ActiveLocation.RailCam.IgnoreCloseup);
			}
		}

		[Fact]
		public void TheBystandersChatInViewAndPauseForATalkAndTheSoundsFollowTheRailCamera()
		{
			using (Castle castle = new Castle())
			{
				string song = null, ambient = null, closeupAmbient = null;
				bool chatting = false, duringTalk = true, afterTalk = false, inCloseup = true;
				// Waits, with no input, until the bystanders' chat has shown "Is it?".
				castle.Then(() => castle.Lines.Contains("Is it?"))
					.Then(() =>
					{
						chatting = BystandersChat;
						song = GameSession.Song;
						ambient = Ambients();
					})
					.Then(() => Castle.PutTeam(180, 92))
					.Click(new Vector3(180, 30, 120))
					.Then(() => Castle.Mode.Scripted)
					.Then(() => { duringTalk = BystandersChat; })
					.Then(() => !Castle.Mode.Scripted)
					.Then(() => { afterTalk = BystandersChat; })
					.Then(() => { Castle.Put("ceville", 230, -200); Castle.Put("ambrosius", 250, -200); })
					.Then(() => Location.ActiveLocation.RailCam.Subcontext == "chest")
					.Then(() =>
					{
						inCloseup = BystandersChat;
						closeupAmbient = Ambients();
					});
				castle.Play();
				Assert.True(chatting);
				Assert.Equal("castle", song);
				Assert.Equal("wind", ambient);
				Assert.Contains("Not now, we are talking.", castle.Lines);
				Assert.False(duringTalk);
				Assert.True(afterTalk);
				Assert.False(inCloseup);
				Assert.Equal("", closeupAmbient);
			}
		}

		[Fact]
		public void ALineWithASpeechFilePlaysItLastsItsLengthAndTalksWithItsLipSyncData()
		{
			using (Castle castle = new Castle())
			{
				string file = Path.Combine("a0_castle", "audio", "[@en]", "a0c#b#a0_bystander_talk#1.ogg");
				float length = 0;
				System.DateTime start = System.DateTime.MinValue, end = start;
				bool playing = false;
				int phonemes = 0;
				// skip_dialog is switched off here, so the line lasts as long as its speech file
				// instead of 0.1 s.
				castle.Then(() => { Data.Config["generic", "skip_dialog"] = "False"; Castle.PutTeam(180, 92); })
					.Click(new Vector3(180, 30, 120))
					.Then(() =>
					{
						// start is set in the frame that first finds the speech sound; until it is
						// found, the step fails and is retried.
						start = System.DateTime.Now;
						SoundManager.Sound speech = Sounds.Find(s => (string)Castle.Field(s, "filename") == file);
						if (speech == null)
							return false;
						playing = speech.IsPlaying;
						length = speech.Length;
						return true;
					})
					.Then(() => phonemes = ((System.Collections.ICollection)Castle.Field(GameObject.Get("ceville").GetFacet<AnimationFacet>().AnimationBlender, "mTalkList")).Count)
					.Then(() => { end = System.DateTime.Now; return Castle.Line == "Not now, we are talking."; });
				castle.Play();
				Assert.True(playing);
				// Past the speech's length, which is longer than a line's text-based time; twice it only guards against a hang.
				Assert.InRange((end - start).TotalSeconds, length + 0.1, 2 * length);
				// The talking animation's list holds 9 entries from the lip-sync data.
				Assert.Equal(9, phonemes);
			}
		}

		/// <summary>
		/// How much more a character's head bone looks at another than its bind pose does (the
		/// cosines' difference).
		/// </summary>
		static float HeadTurnedTo(string id, string other)
		{
			Vector3 to = Castle.Mesh(other).Position - Castle.Mesh(id).Position;
			to.Normalise();
			// _getFullTransform includes the parent bones, so the result is the head's look in the
			// mesh's own space before the mesh orientation is applied.
			Vector3 look = Castle.Mesh(id).Orientation * (Castle.Mesh(id).Entity.Skeleton.GetBone("bone_head")._getFullTransform().Extract3x3Matrix() * Vector3.UNIT_Z);
			return look.DotProduct(to) - (Castle.Mesh(id).Orientation * Vector3.UNIT_Z).DotProduct(to);
		}

		[Fact]
		public void TalkTurnsTheListenersHeadToTheSpeakerAndLetsItGoAfterAndTheCastleStillSaves()
		{
			using (Castle castle = new Castle())
			{
				Bone head = null;
				float turned = 0;
				string save = Path.Combine(GameSession.Personal, "save", "0", GameData.SAVEGAME_FILENAME);
				// The team is placed away from the bystander so that the click makes Ceville walk
				// and the talk turns the bystander's head toward him.
				castle.Then(() => { head = Castle.Mesh("bystander01").Entity.Skeleton.GetBone("bone_head"); Castle.PutTeam(250, 180); })
					.Click(new Vector3(180, 30, 120))
					.Then(() => Castle.Mode.Scripted)
					.Then(() => { turned = System.Math.Max(turned, HeadTurnedTo("bystander01", "ceville")); return !Castle.Mode.Scripted; })
					.Then(() => !(bool)Castle.Field(head, "_manuallyControlled") && head.Orientation == head.InitialOrientation)
					.Key(Keys.F5)
					.Then(() => File.Exists(save));
				castle.Play();
				Assert.Contains("Not now, we are talking.", castle.Lines);
				Assert.InRange(turned, 0.1f, 1);
			}
		}

		[Fact]
		public void TheCastlesParticleSystemEmitsAsFramesAreRendered()
		{
			using (Castle castle = new Castle())
			{
				// Waits until the smoke's particle system has at least one particle.
				castle.Then(() => GameObject.Get("a0_smoke").GetFacet<ParticleFacet>().ParticleSystemInt.NumParticles > 0);
				castle.Play();
			}
		}

		[Fact]
		public void TheChestsReflectionCameraTakesTheGameCamerasViewMirroredByTheLid()
		{
			using (Castle castle = new Castle())
			{
				Plane lid = new Plane();
				castle.Then(() =>
				{
					Camera mirror = (Camera)Castle.Field(GameObject.Get("a0_chest").GetFacet<ReflectionFacet>(), "mReflectionCamera");
					Camera view = Ogre.Instance.RenderWindowManager.window.GetViewport(0).Camera;
					lid = (Plane)Castle.Field(mirror, "reflectPlane");
					// The mirror camera must match the viewport camera's position, direction and
					// vertical field of view.
					return (mirror.Position - view.Position).Length < 0.01f && mirror.Direction.DotProduct(view.Direction) > 0.9999f
						&& System.Math.Abs(mirror.FOVy.ValueRadians - view.FOVy.ValueRadians) < 0.0001f;
				});
				castle.Play();
				// The lid's reflection plane has d = -20.
				Assert.Equal(-20, lid.d);
				Assert.Equal("a0_chest", ((MaterialPtr)MaterialManager.Singleton.GetByName(Castle.Mesh("a0_chest").Entity.GetSubEntity(0).MaterialName))
					.GetTechnique("reflection_technique").GetPass("reflection_pass").GetTextureUnitState(0).TextureName);
			}
		}

		[Fact]
		public void UsingTheLeverFadesItsMaterialThroughItsColourModulation()
		{
			using (Castle castle = new Castle())
			{
				castle.Then(() => Castle.PutTeam(100, 25))
					.Click(new Vector3(120, 15, 0))
					.Then(() => castle.Lines.Contains("The light has changed!") && !Castle.Mode.Scripted);
				castle.Play();
				MaterialPtr material = (MaterialPtr)MaterialManager.Singleton.GetByName(Castle.Mesh("a0_lever").Entity.GetSubEntity(0).MaterialName);
				Assert.Equal(0.5f, material.GetTechnique(0).GetPass(0).GetTextureUnitState("alphablend").AlphaBlendMode.alphaArg1);
				// Colour component 3 of the modulation is 0.5, and so is the alpha blend argument
				// of the texture unit named "alphablend".
				Assert.Equal(0.5f, GameObject.Get("a0_lever").GetFacet<ColourModulationFacet>().GetColour(3));
			}
		}

		[Fact]
		public void TheCastlesAlphaMaterialsGetTheirBlendingWhenItsResourcesLoad()
		{
			using (Castle castle = new Castle())
			{
				// No steps beyond the constructor's: the materials are checked once the castle has
				// loaded.
				castle.Play();
				Pass hard = ((MaterialPtr)MaterialManager.Singleton.GetByName("a0_castle/chest_alpha")).GetTechnique(0).GetPass(0);
				Pass soft = ((MaterialPtr)MaterialManager.Singleton.GetByName("a0_castle/lever_alpha4")).GetTechnique(0).GetPass(0);
				// The hard-edged material rejects fragments below alpha 128; the soft one blends
				// transparently without writing depth.
				Assert.Equal(CompareFunction.CMPF_GREATER_EQUAL, Castle.Field(hard, "_alphaRejectFunction"));
				Assert.Equal((byte)128, Castle.Field(hard, "_alphaRejectValue"));
				Assert.Equal(SceneBlendType.SBT_TRANSPARENT_ALPHA, Castle.Field(soft, "_sceneBlend"));
				Assert.False(soft.DepthWriteEnabled);
			}
		}

		/// <summary>
		/// Names of the ambients playing, joined with commas; empty when none play.
		/// </summary>
		static string Ambients()
		{
			List<string> names = new List<string>();
			foreach (object wrapper in (System.Collections.IList)typeof(AmbientManager).GetField("playing", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null))
				names.Add((string)wrapper.GetType().GetProperty("Name").GetValue(wrapper, null));
			return string.Join(",", names);
		}
	}
}
