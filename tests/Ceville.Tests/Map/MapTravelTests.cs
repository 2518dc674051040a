using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Ceville.GameObjects;
using Ceville.Menu;
using Mogre;
using Xunit;

namespace Ceville.Tests
{
	/// <summary>
	/// Map travel (ModeMap) from a new game in the castle: its signpost opens the map, a region
	/// travels to its location (the dwarves have data), Esc closes the map.
	/// </summary>
	public class MapTravelTests
	{
		/// <summary>
		/// A point of the map at 1024x768: the 800x600 map at (112, 84), 480 px for 819.2 map units.
		/// </summary>
		static Point At(float x, float y)
		{
			return new Point((int)(112 + x * 480 / 819.2f), (int)(84 + y * 480 / 819.2f));
		}

		// Inside a picking triangle of each region, and outside all of them.
		static readonly Point Dwarves = At(914.8f, 439.2f);
		static readonly Point Town = At(525.6f, 743.5f);
		static readonly Point Oasis = At(438f, 820.3f);
		static readonly Point Nowhere = At(50, 50);

		static object Field(object o, string name)
		{
			return Castle.Field(o, name);
		}

		static Mode CurrentMode
		{
			get { return Location.ActiveLocation.ModeSelector.CurrentMode; }
		}

		static string Where
		{
			get { return Location.ActiveLocation.Name + " " + CurrentMode.GetType().Name; }
		}

		/// <summary>
		/// The open map's regions: location name to its art's texture.
		/// </summary>
		static Dictionary<string, string> Regions()
		{
			Dictionary<string, string> regions = new Dictionary<string, string>();
			foreach (object region in (IEnumerable)Field(CurrentMode, "locations"))
				regions.Add((string)Field(region, "location"), Texture(Field(region, "map")));
			return regions;
		}

		static string Texture(object image)
		{
			return ((MaterialPtr)Field(image, "panelMaterial")).GetTechnique(0).GetPass(0).GetTextureUnitState("DecalTexture").TextureName;
		}

		/// <summary>
		/// The overview: the first image of the map's menu.
		/// </summary>
		static string Overview()
		{
			return Texture(((IList)Field(((LinkedList<MenuConfiguration>)Field(CurrentMode, "menuStack")).First.Value, "controls"))[0]);
		}

		/// <summary>
		/// The regions whose marker shows.
		/// </summary>
		static string Lit()
		{
			List<string> lit = new List<string>();
			foreach (object region in (IEnumerable)Field(CurrentMode, "locations"))
				if ((float)Field(Field(region, "staff"), "alpha") == 1.0f)
					lit.Add((string)Field(region, "location"));
			return string.Join(" ", lit);
		}

		static MeshFacet Protagonist
		{
			get { return Castle.Mesh("ceville"); }
		}

		/// <summary>
		/// The way in that the castle's signpost takes when used.
		/// </summary>
		static void OpenMap()
		{
			Python.Instance.Execute("OpenMap()");
		}

		static void Press(Castle castle, Point p)
		{
			castle.Game.Press(p);
			castle.Game.Release(p);
		}

		[Fact]
		public void TheSignpostOpensTheMapOverTheGameWithItsArtAndTheRegionsWhoseFlagsAreSet()
		{
			string overview = null;
			Dictionary<string, string> plain = null, flagged = null;
			using (Castle castle = new Castle())
			{
				castle.Click(() => castle.At(Castle.Mesh("a0_signpost").Position + new Vector3(0, 20, 0)))
					.Then(() => CurrentMode is ModeMap)
					.Then(() =>
					{
						Assert.Equal("a0_castle", Location.ActiveLocation.Name);
						overview = Overview();
						plain = Regions();
					})
					.Key(Keys.Escape)
					.Then(() =>
					{
						Python.Instance.Execute("globals.MapOasisEnabled = True; globals.MapGraveyardEnabled = True");
						OpenMap();
						flagged = Regions();
					})
					.Play();
			}
			Assert.Equal("map_overview.dds", overview);
			Assert.Equal(new Dictionary<string, string> { { "a2_dwarves", "map_dwarves.dds" }, { "a2_town", "map_town.dds" } }, plain);
			Assert.Equal(new Dictionary<string, string> { { "a2_dwarves", "map_dwarves.dds" }, { "a2_graveyard", "map_graveyard.dds" }, { "a2_oasis", "map_oasis.dds" }, { "a2_town", "map_town.dds" } }, flagged);
		}

		[Fact]
		public void HoverShowsTheMarkerAClickTravelsFromTheMainLoop()
		{
			string lit = null, afterClick = null, arrived = null;
			bool shown = false;
			using (Castle castle = new Castle())
			{
				castle.Then(() =>
					{
						Protagonist.Position = new Vector3(50, 0, -50);
						OpenMap();
						castle.Hover(Dwarves);
						lit = Lit();
						Press(castle, Dwarves);
						// The switch waits for the main loop; the map has closed to the game.
						afterClick = Where;
					})
					.Then(() => Location.ActiveLocation.Name == "a2_dwarves")
					.Then(() =>
					{
						arrived = Where;
						shown = GameSession.ViewportShowsTheLocation;
					})
					.Play();
			}
			Assert.Equal("a2_dwarves", lit);
			Assert.Equal("a0_castle ModeGame", afterClick);
			Assert.Equal("a2_dwarves ModeGame", arrived);
			Assert.True(shown);
		}

		[Fact]
		public void EscClosesTheMapToTheMenuWithoutAGameAndToTheGameWithOne()
		{
			List<string> seen = new List<string>();
			using (GameSession game = new GameSession(GameSession.English))
			{
				game.Run(() =>
				{
					// The menu location's map (the developer key F12 opens it there).
					Location.ActiveLocation.ModeSelector.SetMode(typeof(ModeMap));
					game.Key(Keys.Escape);
					seen.Add(Where);
					// Without a game a region only names its location, and the map closes.
					Location.ActiveLocation.ModeSelector.SetMode(typeof(ModeMap));
					game.Press(Town);
					game.Release(Town);
					seen.Add(Where);
				});
			}
			using (Castle castle = new Castle())
			{
				castle.Then(() => OpenMap())
					.Key(Keys.Escape)
					.Then(() => seen.Add(Where))
					.Play();
			}
			Assert.Equal(new[] { "menu ModeMenu2", "menu ModeMenu2", "a0_castle ModeGame" }, seen);
		}

		[Fact]
		public void TheRegionUnderTheCursorIsTheFirstWhoseTrianglesHoldItAndOnlyItsMarkerShows()
		{
			List<string> lit = new List<string>();
			using (Castle castle = new Castle())
			{
				castle.Then(() =>
					{
						OpenMap();
						// The oasis is off: its spot is nowhere.
						foreach (Point p in new[] { Nowhere, Town, Oasis, Dwarves })
						{
							castle.Hover(p);
							lit.Add(Lit());
						}
					})
					.Key(Keys.Escape)
					.Then(() =>
					{
						Python.Instance.Execute("globals.MapOasisEnabled = True");
						OpenMap();
						foreach (Point p in new[] { Oasis, Town, Nowhere })
						{
							castle.Hover(p);
							lit.Add(Lit());
						}
					})
					.Play();
			}
			Assert.Equal(new[] { "", "a2_town", "", "a2_dwarves", "a2_oasis", "a2_town", "" }, lit);
		}

		[Fact]
		public void EachLocationIsKeptAsLeftAndTheGlobalsGoAlong()
		{
			List<string> seen = new List<string>();
			System.Action look = () => seen.Add(Location.ActiveLocation.Name + " " + Location.ActiveLocation.Context + " "
				+ Protagonist.Position + " " + Python.Instance.Evaluate<bool>("globals.MapOasisEnabled"));
			using (Castle castle = new Castle())
			{
				castle.Then(() =>
					{
						Location.ActiveLocation.Context = "hall";
						Protagonist.Position = new Vector3(50, 0, -50);
						Python.Instance.Execute("globals.MapOasisEnabled = True");
						MainClass.SwitchLocation("a2_dwarves", false);
					})
					.Then(() => Location.ActiveLocation.Name == "a2_dwarves")
					.Then(() =>
					{
						look();
						Protagonist.Position = new Vector3(-60, 0, 30);
						// Into the location it is in: left and entered again.
						MainClass.SwitchLocation("a2_dwarves", false);
					})
					.Then(() => Location.ActiveLocation.Name == "a2_dwarves")
					.Then(() =>
					{
						look();
						MainClass.SwitchLocation("a0_castle", false);
					})
					.Then(() => Location.ActiveLocation.Name == "a0_castle")
					.Then(look)
					.Play();
			}
			Assert.Equal(new[] {
				"a2_dwarves dwarves Vector3(0, 0, 100) True",
				"a2_dwarves dwarves Vector3(-60, 0, 30) True",
				"a0_castle hall Vector3(50, 0, -50) True" }, seen);
		}
	}
}
