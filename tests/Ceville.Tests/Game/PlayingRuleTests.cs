/*
 * Each game test builds a Castle, queues steps and checks with Then, Click and Hover, runs them
 * with Play, and asserts afterwards on what the steps gathered. The script data the rules need is
 * added through Python.Instance.Execute before any interaction is scheduled. Because results are
 * collected inside the steps, the asserts only read local lists and the Python globals that remain
 * after play. The last two tests call CameraInterpolation and ScreenLineCoordinator directly,
 * without a running game.
 */
using System.Collections.Generic;
using System.Reflection;
using Ceville.Actions;
using Ceville.GameObjects;
using IronPython.Runtime;
using Mogre;
using Xunit;

namespace Ceville.Tests
{
	/// <summary>
	/// The rules the castle's jobs rest on, with boxes, combinations and triggers that the tests
	/// add to the castle's script.
	/// </summary>
	public class PlayingRuleTests
	{
		/// <summary>
		/// The manager is read from the active location on every access, so it follows a location
		/// switch.
		/// </summary>
		static InteractionManager Interactions
		{
			get { return Location.ActiveLocation.interactionManager; }
		}

		[Fact]
		public void GotosOfferTheOptionsWhoseConditionHoldsDropUsedOnesUnlessRepetitiveAndFollowASingleOne()
		{
			using (Castle castle = new Castle())
			{
				List<List<string>> offered = new List<List<string>>();
				string preview = null;
				castle.Then(() => Python.Instance.Execute(
					"boxes.update({" +
					"'t_hub': {'gotos': ('t_plain', {'box': 't_never', 'condition': 'False'}, {'box': 't_again', 'repetitive': True}, 't_end')}," +
					"'t_plain': {1: {'en': 'plain'}, 'gotos': 't_hub'}," +
					"'t_never': {1: {'en': 'never'}}," +
					"'t_again': {1: {'en': 'hidden', 'condition': 'False'}, 2: {'en': 'again'}, 'gotos': 't_hub'}," +
					"'t_end': {1: {'en': 'end'}}," +
					"'t_first': {'gotos': ({'box': 't_never', 'condition': 'False'}, '$FIRSTHIT$', 't_plain2', 't_end')}," +
					"'t_plain2': {1: {'en': 'plain2'}}})"))
					.Then(() => Castle.Mode.ScheduleSingleton(new Interaction(Castle.Mode, Interactions, "t_hub", false)));
				// Traced choices: the first menu picks t_plain, which says "plain" and goes back
				// to the hub, where t_plain is no longer offered. Index 0 is now t_again, which is
				// repetitive and picked twice. Index 1 is t_end, which ends the script.
				foreach (int choice in new[] { 0, 0, 0, 1 })
				{
					castle.Then(() => Castle.Options.Count > 0)
						.Then(() =>
						{
							// Options is stored once per menu, before SelectOption changes what is
							// shown.
							offered.Add(Castle.Options);
							if (preview == null)
								preview = ((Mogre.TextAreaOverlayElement)Castle.Field(((List<DialogOptionFacet>)Castle.Field(Castle.Mode, "currentOptionContainers"))[1], "text")).Caption.Trim();
							Castle.Mode.SelectOption(choice);
						});
				}
				// The script must have ended before t_first is scheduled. The final wait lets
				// t_first finish before Play returns.
				castle.Then(() => !Castle.Mode.Scripted)
					.Then(() => Castle.Mode.ScheduleSingleton(new Interaction(Castle.Mode, Interactions, "t_first", false)))
					.Then(() => !Castle.Mode.Scripted);
				castle.Play();
				Assert.Equal(new[] { "t_plain", "t_again", "t_end" }, offered[0]);
				Assert.Equal(new[] { "t_again", "t_end" }, offered[1]);
				Assert.Equal(new[] { "t_again", "t_end" }, offered[2]);
				Assert.Equal(new[] { "t_again", "t_end" }, offered[3]);
				// The preview is the lowest line whose condition holds.
				Assert.Equal("again", preview);
				// t_first skips t_never on its condition, and '$FIRSTHIT$' then follows only
				// t_plain2, so "end" is said only once, by the hub.
				Assert.Equal(new[] { "plain", "again", "again", "end", "plain2" }, castle.Lines.FindAll(l => l.StartsWith("plain") || l == "again" || l == "end"));
				Assert.DoesNotContain("never", castle.Lines);
			}
		}

		[Fact]
		public void CombinationsAreLookedUpIdsFirstThenTypesEachPairBothWays()
		{
			using (Castle castle = new Castle())
			{
				List<string> found = new List<string>();
				List<bool> explicitly = new List<bool>();
				string[] removals = {
					"del items['a0_lever']['a0_key']",
					"del items['a0_key']['a0_lever']",
					"del items['item']['a0_key']",
					"del items['a0_lever']['item']",
					"del items['item']['item']" };
				castle.Then(() => Python.Instance.Execute(
					"items = combinations.items; items.clear(); items.update({" +
					"'a0_lever': {'a0_key': {'feedback': {'en': 'id id'}}, 'item': {'feedback': {'en': 'id type'}}}," +
					"'a0_key': {'a0_lever': {'feedback': {'en': 'id id, turned'}}}," +
					"'item': {'a0_key': {'feedback': {'en': 'type id'}}, 'item': {'feedback': {'en': 'type type'}}}})"))
					.Then(() =>
					{
						InteractionManager.Interactable lever = Interactions.GetInteractable("a0_lever");
						InteractionManager.Interactable key = Interactions.GetInteractable("a0_key");
						foreach (string removal in removals)
						{
							bool reversed;
							// Each round removes the entry the previous lookup found, so the five
							// rounds show the lookup order. That order is id with id, the reversed
							// id pair, type with id, id with type, and type with type.
							InteractionManager.Interactable combination = Interactions.GetCombinable("a0_lever", "a0_key", lever.Type, key, out reversed);
							found.Add(combination == null ? null : combination.FeedbackString);
							// The check runs before the removal. In the fifth round only the
							// 'item' with 'item' pair is left, which is the one false result.
							explicitly.Add(Interactions.IsExplicitlyCombinable("a0_lever", lever, "a0_key", key));
							Python.Instance.Execute(removal);
						}
					});
				castle.Play();
				Assert.Equal(new[] { "id id", "id id, turned", "type id", "id type", "type type" }, found);
				Assert.Equal(new[] { true, true, true, true, false }, explicitly);
			}
		}

		[Fact]
		public void TriggerAreasOfTheWalkingPlayerCallTheirFunctionWhichMayStopTheWalkAndRemoveTheArea()
		{
			using (Castle castle = new Castle())
			{
				Vector3 stopped = Vector3.ZERO;
				castle.Then(() =>
				{
					// InTheHall returns (True, True) and AtTheKey returns (False, False). Per the
					// test, the hall's call ends the walk and drops its area, while the key's area
					// stays and lets the walk go on.
					Python.Instance.Execute(
						"triggered = []\n" +
						"def InTheHall():\n    triggered.append('hall')\n    return (True, True)\n" +
						"def AtTheKey():\n    triggered.append('key')\n    return (False, False)\n" +
						"Actions.triggerAreas.append([-60, -20, -60, -20, 'InTheHall'])\n" +
						"Actions.triggerAreas.append(['a0_key', 'AtTheKey'])");
					// The first walk goes from z 0 towards -100 at x -40 and enters the hall's x
					// and z range of -60 to -20 at z -20, hence the stop asserted between -21 and
					// -19.
					Castle.Put("ceville", -40, 0);
					Castle.Put("ambrosius", -40, 100);
				})
					.Click(new Vector3(-40, 0, -100))
					.Then(() => Python.Instance.Evaluate<int>("len(triggered)") > 0 && Castle.MoveOf("ceville") == null)
					.Then(() => stopped = Castle.Mesh("ceville").Position)
					.Then(() => { Castle.Put("ceville", -40, -10); Castle.Put("ambrosius", -40, 100); })
					.Click(new Vector3(-40, 0, -60))
					.Then(() => Castle.MoveOf("ceville") == null && Castle.Mesh("ceville").Position.z < -55);
				castle.Play();
				Assert.InRange(stopped.z, -21, -19);
				Assert.Equal("hall", Python.Instance.Evaluate<string>("triggered[0]"));
				// The key's area (its local 20x20 square, scaled with it) is run through, call by
				// call; the hall's area is gone.
				Assert.True(Python.Instance.Evaluate<bool>("triggered.count('key') > 0 and triggered.count('hall') == 1"));
				// Only the key's area remains, since the hall's was removed on its first call.
				Assert.Equal(1, Python.Instance.Evaluate<int>("len(Actions.triggerAreas)"));
			}
		}

		[Fact]
		public void HoverTextsNameWhatAClickDoesWithItsCursor()
		{
			using (Castle castle = new Castle())
			{
				List<string> texts = new List<string>();
				string hovered = null;
				castle.Then(() =>
				{
					Python.Instance.Execute(
						"interactions['t_box'] = {'name': {0: {'en': 'the closed box'}, 1: {'en': 'the open box'}}, 'look': {1: {'en': 'A box.'}}}\n" +
						"status['t_box'] = 1");
					// Each entry is a hovered object, an item in hand or null, and a cursor kind.
					// GetFeedback returns the text and gives the cursor through its out parameter.
					foreach (string[] hover in new[] {
						new[] { "guard01", null, "use" }, new[] { "a0_key", null, "use" }, new[] { "a0_lever", null, "use" },
						new[] { "t_box", null, "use" }, new[] { "a0_chest", "a0_key", "use" }, new[] { "a0_key", null, "use_inv" },
						new[] { "no_such_thing", null, "use" } })
					{
						string cursor;
						string text = Interactions.GetFeedback(hover[0], hover[1], hover[2], out cursor);
						// With status 1, t_box takes its name 1 and its look action. An unknown id
						// gives empty text and the default cursor.
						texts.Add(text + " / " + cursor);
					}
				})
					.Then(() => castle.Hover(castle.At(new Vector3(120, 15, 0))))
					.Then(() => (hovered = Castle.Text("a0_lever")) != null);
				castle.Play();
				Assert.Equal(new[] {
					"Talk to the guard / talk", "Take the key / take", "Use the lever / use",
					"Look at the open box / look", "Use the key with the chest / default", "The key / take",
					" / default" }, texts);
				Assert.Equal("Use the lever", hovered);
			}
		}

		[Fact]
		public void TheRailCamerasBlendWeightsAreThePointsPlaceInItsQuad()
		{
			// Corners 1 to 4 at (1,1), (0,1), (0,0) and (1,0): f runs along x and e along y.
			PythonDictionary[] nodes = new PythonDictionary[4];
			float[,] corners = { { 1, 1 }, { 0, 1 }, { 0, 0 }, { 1, 0 } };
			for (int i = 0; i < 4; i++)
			{
				nodes[i] = new PythonDictionary();
				nodes[i]["trigger"] = new Vector2(corners[i, 0], corners[i, 1]);
			}
			// The last two slots receive the out results. Invoke writes them back into args, which
			// is why they are read from the array afterwards.
			object[] args = { new Vector2(0.25f, 0.75f), nodes, 0, 0f, 0f };
			// The method is non-public and static, so it is reached by reflection with a null
			// target.
			typeof(CameraInterpolation).GetMethod("CalcParameters", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
			Assert.Equal(0.25, (float)args[3], 3);
			Assert.Equal(0.75, (float)args[4], 3);
		}

		[Fact]
		public void ALabelThatDoesNotFitMovesToFreeBandsAndStartsAtTheTopOne()
		{
			// Bands are 30 px high. The first label takes band 10 and its margin, band 11; a two
			// band label at the same place goes up to bands 8 and 9.
			ScreenLineCoordinator lines = new ScreenLineCoordinator(30, 1024, 768);
			// 300 / 30 puts the label in band 10. A 60 px label there would need bands 10 and 11,
			// which are taken, so it goes up to y 240, that is bands 8 and 9.
			Assert.Equal(new Vector2(100, 300), lines.Coordinate(100, 300, 200, 30, false));
			Assert.Equal(new Vector2(100, 240), lines.Coordinate(100, 300, 200, 60, false));

			// Bands 9-10 and 11-12 taken: a label at band 10 goes two up, to band 8.
			lines = new ScreenLineCoordinator(30, 1024, 768);
			// y 270 is band 9 and y 330 is band 11; each label also holds the band below it as
			// margin.
			lines.Coordinate(100, 270, 200, 30, false);
			lines.Coordinate(100, 330, 200, 30, false);
			Assert.Equal(new Vector2(100, 240), lines.Coordinate(100, 300, 200, 30, false));
		}
	}
}
