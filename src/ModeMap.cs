/*
 * Shows a clickable world map, lets the player pick a destination with the mouse, and then leaves
 * the map mode. Enter builds one menu: a cropped overview image, then a map overlay and a hidden
 * staff marker for each location that is switched on. Each location also gets triangles in
 * unscaled map space. Mouse moves and clicks turn the cursor into that space and test it against
 * the triangles, showing the staff of the location under the cursor. A left click on a location
 * switches to the game mode, and Leave or Dispose frees every menu this mode built.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using Mogre;
using Ceville.Menu;
using Ceville.GameObjects;

namespace Ceville
{
	/// <summary>
	/// Map mode with a stack of owned menus, the offset and scale of the map on screen, and the
	/// locations that can be picked.
	/// </summary>
	public class ModeMap : Mode, IDisposable
	{
		/// <summary>
		/// Base overlay z-order; the overview image sits at +1, location maps at +2 and staff
		/// markers at +3, so markers draw above the maps and maps above the overview.
		/// </summary>
		public const ushort ZORDER = 50;
		
		public static string BASE_MATERIAL = "Ceville/GUI/Inventory";
		
		private FontInfo fontMedium;
		
		/// <summary>
		/// Every menu built by MainMenu is added here, and DestroyMenu disposes and empties it.
		/// </summary>
		private LinkedList<MenuConfiguration> menuStack = new LinkedList<MenuConfiguration>();
		
		/// <summary>
		/// Pixel offsets that centre the 800x600 map in the configured framebuffer; with the
		/// default 1024x768 this gives left = 112 and top = 84.
		/// </summary>
		private int left;
		private int top;
		/// <summary>
		/// Factor from unscaled map coordinates to screen pixels, about 0.586; screen positions use
		/// left + scale * x, and picking divides by it to go back.
		/// </summary>
		private float scale;
		
		/// <summary>
		/// One picking triangle, its vertices in the same unscaled coordinates as the overlay
		/// offsets, for use with Mogre.Math.PointInTri2D.
		/// </summary>
		class Triangle {
			public Vector2 a, b, c;
			public Triangle(Vector2 a, Vector2 b, Vector2 c) {
				this.a = a;
				this.b = b;
				this.c = c;
			}
		}
		
		/// <summary>
		/// A pickable destination: its map overlay, the staff marker shown while it is hovered, the
		/// location name passed to MainClass.SwitchLocation, and its hit triangles.
		/// </summary>
		class MapLocation {
			public MenuImage map;
			public MenuImage staff;
			public string location;
			public List<Triangle> pickingTriangles;
			public MapLocation(MenuImage map, MenuImage staff, string location) {
				this.map = map;
				this.staff = staff;
				this.location = location;
				this.pickingTriangles = new List<Triangle>();
			}
		}
		
		/// <summary>
		/// Locations in the order MainMenu adds them; picking stops at the first hit, so where
		/// triangles overlap the earlier location wins.
		/// </summary>
		List<MapLocation> locations = new List<MapLocation>();
		
		/// <summary>
		/// Location under the cursor as of the last CheckActiveLocation call, or null; its staff is
		/// the only one made visible.
		/// </summary>
		MapLocation activeLocation = null;
		
		List<Vector2> build = new List<Vector2>();
		
		internal ModeMap(ModeSelector modeSelector, Location location) : base(modeSelector, location)
		{
			fontMedium = new FontInfo("MenuMedium", 26, 8);
		
			// Integer division; a screen smaller than 800x600 gives negative offsets and pushes
			// the map partly off screen.
			top = (Data.Config.Int["graphic", "height", 768] - 600) / 2;
			left = (Data.Config.Int["graphic", "width", 1024] - 800) / 2;
			
			// 480 / 819.2 = 0.5859375; for example a 512-unit overlay is drawn 300 pixels wide.
			scale = 480.0f / 819.2f;
		}
		
		/// <summary>
		/// Builds the map menu each time the mode is entered and switches the render window to
		/// black and white while the map is shown.
		/// </summary>
		internal override void Enter()
		{
			MainMenu();
			
			Ogre.Instance.RenderWindowManager.BlackAndWhite = true;
		}
		
		/// <summary>
		/// Turns black and white off and frees the menus before the base class finishes leaving.
		/// </summary>
		internal override void Leave()
		{
			Ogre.Instance.RenderWindowManager.BlackAndWhite = false;
			
			DestroyMenu();
		
			base.Leave();
		}
		
		/// <summary>
		/// Builds the map menu and fills locations; dwarves and town are always added, and the
		/// other locations only when Test finds their global flag true.
		/// </summary>
		private void MainMenu()
		{
			ushort zOrder = ZORDER;
			
			// Clears the locations first, so that entering the mode again leaves no picking
			// triangles behind for overlays that no longer exist.
			locations.Clear();
			activeLocation = null;
			
			MenuConfiguration menu = new MenuConfiguration();
			
			// The z-order is cast back to ushort because ushort + int gives an int.
			MenuImage image = new MenuImage((ushort) (zOrder + 1));
			image.SetTexture("map_overview.dds");
			image.SetPosition(GuiMetricsMode.GMM_PIXELS, left, top, 800f, 600f);
			// With an offset of 1/6 the U range runs from 1/6 to 5/6, so only the middle two
			// thirds of the texture width is stretched over the 800x600 area.
			float uvOffset = 1.0f / 6.0f;
			image.SetUV(uvOffset, 0.0f, 1.0f - uvOffset, 1.0f);
			menu.AddControl(image);
			
			// druid stuff
			
			if (Test("MapStandingstonesEnabled")) {
				
				// Overlay offsets and sizes are in unscaled map units; here x = 480 becomes left +
				// 281.25 pixels.
				MenuImage druids = new MenuImage((ushort) (zOrder + 2));
				druids.SetTexture("map_druids.dds");
				druids.SetPosition(GuiMetricsMode.GMM_PIXELS, left + scale * 480, top + scale * 271, scale * 512, scale * 256);
				menu.AddControl(druids);
				
				MenuImage staffDruids = new MenuImage((ushort) (zOrder + 3));
				staffDruids.SetTexture("staff_druids.dds");
				// Staff markers start fully transparent; CheckActiveLocation makes the hovered one
				// opaque and hides it again when the cursor moves off.
				staffDruids.SetAlpha(0.0f);
				staffDruids.SetPosition(GuiMetricsMode.GMM_PIXELS, left + scale * 615, top + scale * 129, scale * 256, scale * 256);
				menu.AddControl(staffDruids);
				
				// The name given here is what MouseUp passes to MainClass.SwitchLocation when this
				// location is clicked.
				MapLocation druidLoc = new MapLocation(druids, staffDruids, "a2_standingstones");
				locations.Add(druidLoc);
				// Picking triangles are in unscaled map units, the same space CheckActiveLocation
				// produces from the cursor position.
				druidLoc.pickingTriangles.Add(new Triangle(new Vector2(602.4533f, 337.92f),
					new Vector2(721.92f, 503.4667f),
					new Vector2(742.4f, 283.3067f)));
				druidLoc.pickingTriangles.Add(new Triangle(new Vector2(721.92f, 503.4667f),
					new Vector2(742.4f, 283.3067f),
					new Vector2(865.28f, 421.5467f)));
				druidLoc.pickingTriangles.Add(new Triangle(new Vector2(720.2133f, 505.1733f),
					new Vector2(605.8666f, 389.12f),
					new Vector2(619.52f, 336.2133f)));
			}
			
			// dwarf stuff
			
			MenuImage dwarves = new MenuImage((ushort) (zOrder + 2));
			// The dwarf overlay and its triangles are added without a flag check, so this location
			// can always be picked.
			dwarves.SetTexture("map_dwarves.dds");
			dwarves.SetPosition(GuiMetricsMode.GMM_PIXELS, left + scale * 680, top + scale * 128, scale * 512, scale * 512);
			menu.AddControl(dwarves);
			
			MenuImage staffDwarves = new MenuImage((ushort) (zOrder + 3));
			staffDwarves.SetTexture("staff_dwarves.dds");
			staffDwarves.SetAlpha(0.0f);
			staffDwarves.SetPosition(GuiMetricsMode.GMM_PIXELS, left + scale * 936, top + scale * 54, scale * 256, scale * 256);
			menu.AddControl(staffDwarves);
			
			MapLocation dwarfLoc = new MapLocation(dwarves, staffDwarves, "a2_dwarves");
			locations.Add(dwarfLoc);
			// A point counts as dwarves if it falls in any of these triangles; they may overlap,
			// as only a hit matters.
			dwarfLoc.pickingTriangles.Add(new Triangle(new Vector2(832.8533f, 448.8533f),
				new Vector2(947.2f, 380.5867f),
				new Vector2(964.2667f, 488.1067f)));
			
			dwarfLoc.pickingTriangles.Add(new Triangle(new Vector2(943.7867f, 597.3333f),
				new Vector2(1022.293f, 602.4533f),
				new Vector2(1030.827f, 488.1067f)));
			
			dwarfLoc.pickingTriangles.Add(new Triangle(new Vector2(979.6266f, 605.8666f),
				new Vector2(1085.44f, 489.8133f),
				new Vector2(926.72f, 409.6f)));
			
			dwarfLoc.pickingTriangles.Add(new Triangle(new Vector2(1063.253f, 508.5867f),
				new Vector2(959.1467f, 592.2133f),
				new Vector2(889.1733f, 291.84f)));
			
			dwarfLoc.pickingTriangles.Add(new Triangle(new Vector2(740.6934f, 274.7733f),
				new Vector2(935.2534f, 476.16f),
				new Vector2(1070.08f, 218.4533f)));
			
			dwarfLoc.pickingTriangles.Add(new Triangle(new Vector2(829.44f, 238.9333f),
				new Vector2(936.96f, 148.48f),
				new Vector2(1073.493f, 223.5733f)));
			
			dwarfLoc.pickingTriangles.Add(new Triangle(new Vector2(1076.907f, 220.16f),
				new Vector2(1138.347f, 320.8533f),
				new Vector2(1029.12f, 334.5067f)));
			
			dwarfLoc.pickingTriangles.Add(new Triangle(new Vector2(1066.667f, 216.7467f),
				new Vector2(1001.813f, 522.24f),
				new Vector2(773.12f, 285.0133f)));
			
			dwarfLoc.pickingTriangles.Add(new Triangle(new Vector2(733.8666f, 267.9467f),
				new Vector2(940.3734f, 158.72f),
				new Vector2(931.84f, 464.2133f)));
			
			dwarfLoc.pickingTriangles.Add(new Triangle(new Vector2(921.6f, 162.1333f),
				new Vector2(1075.2f, 226.9867f),
				new Vector2(865.28f, 447.1467f)));
			
			dwarfLoc.pickingTriangles.Add(new Triangle(new Vector2(1024f, 476.16f),
				new Vector2(1083.733f, 443.7333f),
				new Vector2(1088.853f, 527.36f)));
			
			// elven clearing stuff
			
			if (Test("MapElvenclearingEnabled")) {
				
				MenuImage elves = new MenuImage((ushort) (zOrder + 2));
				elves.SetTexture("map_elves.dds");
				// Negative offsets place part of this 1024-unit overlay left of and above the map
				// origin; picking still works, since the triangles lie within the visible map.
				elves.SetPosition(GuiMetricsMode.GMM_PIXELS, left + scale * -100, top + scale * -43, scale * 1024, scale * 1024);
				menu.AddControl(elves);
				
				MenuImage staffElves = new MenuImage((ushort) (zOrder + 3));
				staffElves.SetTexture("staff_elves.dds");
				staffElves.SetAlpha(0.0f);
				staffElves.SetPosition(GuiMetricsMode.GMM_PIXELS, left + scale * 245, top + scale * 183, scale * 256, scale * 256);
				menu.AddControl(staffElves);
				
				MapLocation elvesLoc = new MapLocation(elves, staffElves, "a2_elvenclearing");
				locations.Add(elvesLoc);
				
				// These triangles share some vertices with the druid and town areas; where they
				// overlap, list order decides, and druids come before elves.
				elvesLoc.pickingTriangles.Add(new Triangle(new Vector2(619.52f, 337.92f),
					new Vector2(469.3333f, 377.1733f),
					new Vector2(605.8666f, 389.12f)));
				
				elvesLoc.pickingTriangles.Add(new Triangle(new Vector2(605.8666f, 389.12f),
					new Vector2(740.6934f, 546.1334f),
					new Vector2(593.92f, 578.56f)));
				
				elvesLoc.pickingTriangles.Add(new Triangle(new Vector2(670.72f, 467.6267f),
					new Vector2(554.6667f, 629.76f),
					new Vector2(378.88f, 421.5467f)));
				
				elvesLoc.pickingTriangles.Add(new Triangle(new Vector2(588.8f, 692.9067f),
					new Vector2(558.08f, 626.3467f),
					new Vector2(413.0133f, 728.7466f)));
				
				elvesLoc.pickingTriangles.Add(new Triangle(new Vector2(413.0133f, 728.7466f),
					new Vector2(220.16f, 735.5733f),
					new Vector2(334.5067f, 430.08f)));
				
				elvesLoc.pickingTriangles.Add(new Triangle(new Vector2(93.86667f, 711.68f),
					new Vector2(211.6267f, 747.52f),
					new Vector2(389.12f, 464.2133f)));
				
				elvesLoc.pickingTriangles.Add(new Triangle(new Vector2(587.0933f, 696.32f),
					new Vector2(90.45333f, 708.2667f),
					new Vector2(112.64f, 363.52f)));
				
				elvesLoc.pickingTriangles.Add(new Triangle(new Vector2(237.2267f, 184.32f),
					new Vector2(145.0667f, 254.2933f),
					new Vector2(380.5867f, 269.6533f)));
				
				elvesLoc.pickingTriangles.Add(new Triangle(new Vector2(384f, 264.5333f),
					new Vector2(476.16f, 375.4667f),
					new Vector2(158.72f, 588.8f)));
				
				elvesLoc.pickingTriangles.Add(new Triangle(new Vector2(184.32f, 232.1067f),
					new Vector2(98.98666f, 698.0267f),
					new Vector2(585.3867f, 692.9067f)));
				
				elvesLoc.pickingTriangles.Add(new Triangle(new Vector2(585.3867f, 692.9067f),
					new Vector2(424.96f, 310.6133f),
					new Vector2(105.8133f, 435.2f)));
				
				elvesLoc.pickingTriangles.Add(new Triangle(new Vector2(556.3734f, 619.52f),
					new Vector2(669.0133f, 465.92f),
					new Vector2(476.16f, 378.88f)));
				
				elvesLoc.pickingTriangles.Add(new Triangle(new Vector2(117.76f, 387.4133f),
					new Vector2(612.6934f, 363.52f),
					new Vector2(643.4133f, 566.6133f)));
				
				elvesLoc.pickingTriangles.Add(new Triangle(new Vector2(244.0533f, 186.0267f),
					new Vector2(624.64f, 552.96f),
					new Vector2(92.16f, 626.3467f)));
				
				elvesLoc.pickingTriangles.Add(new Triangle(new Vector2(92.16f, 626.3467f),
					new Vector2(148.48f, 252.5867f),
					new Vector2(285.0133f, 221.8667f)));
			}
			
			// graveyard stuff
			
			if (Test("MapGraveyardEnabled")) {
				
				// The graveyard is added only when its global flag is true, like the druids and
				// elves.
				MenuImage graveyard = new MenuImage((ushort) (zOrder + 2));
				graveyard.SetTexture("map_graveyard.dds");
				graveyard.SetPosition(GuiMetricsMode.GMM_PIXELS, left + scale * 712, top + scale * 424, scale * 256, scale * 256);
				menu.AddControl(graveyard);
				
				MenuImage staffGraveyard = new MenuImage((ushort) (zOrder + 3));
				staffGraveyard.SetTexture("staff_graveyard.dds");
				staffGraveyard.SetAlpha(0.0f);
				staffGraveyard.SetPosition(GuiMetricsMode.GMM_PIXELS, left + scale * 766, top + scale * 280, scale * 256, scale * 256);
				menu.AddControl(staffGraveyard);
				
				MapLocation graveLoc = new MapLocation(graveyard, staffGraveyard, "a2_graveyard");
				locations.Add(graveLoc);
				
				graveLoc.pickingTriangles.Add(new Triangle(new Vector2(793.6f, 648.5333f),
					new Vector2(720.2133f, 505.1733f),
					new Vector2(952.32f, 575.1467f)));
				
				graveLoc.pickingTriangles.Add(new Triangle(new Vector2(711.68f, 500.0533f),
					new Vector2(856.7466f, 628.0533f),
					new Vector2(957.44f, 576.8533f)));
				
				graveLoc.pickingTriangles.Add(new Triangle(new Vector2(856.7466f, 628.0533f),
					new Vector2(957.44f, 576.8533f),
					new Vector2(957.44f, 576.8533f)));
				
				graveLoc.pickingTriangles.Add(new Triangle(new Vector2(957.44f, 576.8533f),
					new Vector2(957.44f, 576.8533f),
					new Vector2(718.5067f, 501.76f)));
				
				graveLoc.pickingTriangles.Add(new Triangle(new Vector2(957.44f, 576.8533f),
					new Vector2(718.5067f, 501.76f),
					new Vector2(839.68f, 452.2667f)));
				
				graveLoc.pickingTriangles.Add(new Triangle(new Vector2(718.5067f, 501.76f),
					new Vector2(839.68f, 452.2667f),
					new Vector2(839.68f, 452.2667f)));
				
				graveLoc.pickingTriangles.Add(new Triangle(new Vector2(839.68f, 452.2667f),
					new Vector2(839.68f, 452.2667f),
					new Vector2(952.32f, 590.5067f)));
				
				graveLoc.pickingTriangles.Add(new Triangle(new Vector2(839.68f, 452.2667f),
					new Vector2(952.32f, 590.5067f),
					new Vector2(923.3066f, 471.04f)));
			}
			
			// The oasis is added after the graveyard, so it is tested later during picking.
			if (Test("MapOasisEnabled")) {
			
				MenuImage oasis = new MenuImage((ushort) (zOrder + 2));
				oasis.SetTexture("map_oasis.dds");
				oasis.SetPosition(GuiMetricsMode.GMM_PIXELS, left + scale * 86, top + scale * 718, scale * 512, scale * 256);
				menu.AddControl(oasis);
				
				MenuImage staffOasis = new MenuImage((ushort) (zOrder + 3));
				staffOasis.SetTexture("staff_oasis.dds");
				staffOasis.SetAlpha(0.0f);
				staffOasis.SetPosition(GuiMetricsMode.GMM_PIXELS, left + scale * 117, top + scale * 625, scale * 256, scale * 256);
				menu.AddControl(staffOasis);
				
				MapLocation oasisLoc = new MapLocation(oasis, staffOasis, "a2_oasis");
				locations.Add(oasisLoc);
				
				oasisLoc.pickingTriangles.Add(new Triangle(new Vector2(573.44f, 882.3467f),
					new Vector2(534.1866f, 827.7333f),
					new Vector2(510.2933f, 897.7067f)));
				
				oasisLoc.pickingTriangles.Add(new Triangle(new Vector2(534.1866f, 896f),
					new Vector2(537.6f, 769.7067f),
					new Vector2(242.3467f, 795.3066f)));
				
				oasisLoc.pickingTriangles.Add(new Triangle(new Vector2(512f, 897.7067f),
					new Vector2(493.2267f, 778.24f),
					new Vector2(413.0133f, 733.8666f)));
				
				oasisLoc.pickingTriangles.Add(new Triangle(new Vector2(414.72f, 730.4533f),
					new Vector2(515.4133f, 897.7067f),
					new Vector2(218.4533f, 733.8666f)));
				
				oasisLoc.pickingTriangles.Add(new Triangle(new Vector2(225.28f, 732.16f),
					new Vector2(515.4133f, 894.2933f),
					new Vector2(104.1067f, 892.5867f)));
				
				oasisLoc.pickingTriangles.Add(new Triangle(new Vector2(110.9333f, 892.5867f),
					new Vector2(242.3467f, 952.32f),
					new Vector2(373.76f, 790.1866f)));
				
				oasisLoc.pickingTriangles.Add(new Triangle(new Vector2(223.5733f, 938.6667f),
					new Vector2(493.2267f, 919.8933f),
					new Vector2(334.5067f, 768f)));
				
				oasisLoc.pickingTriangles.Add(new Triangle(new Vector2(291.84f, 926.72f),
					new Vector2(494.9333f, 911.36f),
					new Vector2(354.9867f, 957.44f)));
				
				oasisLoc.pickingTriangles.Add(new Triangle(new Vector2(563.2f, 925.0133f),
					new Vector2(532.48f, 948.9067f),
					new Vector2(450.56f, 902.8267f)));
				
				oasisLoc.pickingTriangles.Add(new Triangle(new Vector2(452.2667f, 897.7067f),
					new Vector2(491.52f, 865.28f),
					new Vector2(556.3734f, 935.2534f)));
			}
			
			// town stuff
			
			MenuImage town = new MenuImage((ushort) (zOrder + 2));
			// The town is always added and comes last, so where areas overlap it is only chosen if
			// no earlier location matches the point.
			town.SetTexture("map_town.dds");
			town.SetPosition(GuiMetricsMode.GMM_PIXELS, left + scale * 369, top + scale * 473, scale * 512, scale * 512);
			menu.AddControl(town);
			
			MenuImage staffTown = new MenuImage((ushort) (zOrder + 3));
			staffTown.SetTexture("staff_town.dds");
			staffTown.SetAlpha(0.0f);
			staffTown.SetPosition(GuiMetricsMode.GMM_PIXELS, left + scale * 573, top + scale * 376, scale * 256, scale * 256);
			menu.AddControl(staffTown);
			
			MapLocation townLoc = new MapLocation(town, staffTown, "a2_town");
			locations.Add(townLoc);
			
			// Town triangles share vertices with the elf and oasis areas, so those locations are
			// found first where they touch.
			townLoc.pickingTriangles.Add(new Triangle(new Vector2(399.36f, 721.92f),
				new Vector2(587.0933f, 696.32f),
				new Vector2(590.5067f, 812.3734f)));
			
			townLoc.pickingTriangles.Add(new Triangle(new Vector2(568.32f, 880.64f),
				new Vector2(535.8933f, 834.56f),
				new Vector2(580.2667f, 703.1467f)));
			
			townLoc.pickingTriangles.Add(new Triangle(new Vector2(568.32f, 882.3467f),
				new Vector2(645.12f, 887.4667f),
				new Vector2(728.7466f, 817.4933f)));
			
			townLoc.pickingTriangles.Add(new Triangle(new Vector2(564.9067f, 877.2267f),
				new Vector2(592.2133f, 696.32f),
				new Vector2(795.3066f, 820.9067f)));
			
			townLoc.pickingTriangles.Add(new Triangle(new Vector2(556.3734f, 629.76f),
				new Vector2(590.5067f, 698.0267f),
				new Vector2(790.1866f, 689.4933f)));
			
			townLoc.pickingTriangles.Add(new Triangle(new Vector2(551.2534f, 624.64f),
				new Vector2(626.3467f, 568.32f),
				new Vector2(761.1733f, 617.8134f)));
			
			townLoc.pickingTriangles.Add(new Triangle(new Vector2(636.5867f, 568.32f),
				new Vector2(752.64f, 554.6667f),
				new Vector2(764.5867f, 619.52f)));
			
			townLoc.pickingTriangles.Add(new Triangle(new Vector2(757.76f, 616.1067f),
				new Vector2(798.72f, 670.72f),
				new Vector2(768f, 723.6266f)));
			
			townLoc.pickingTriangles.Add(new Triangle(new Vector2(749.2267f, 554.6667f),
				new Vector2(773.12f, 844.8f),
				new Vector2(556.3734f, 878.9333f)));
			
			townLoc.pickingTriangles.Add(new Triangle(new Vector2(561.4933f, 878.9333f),
				new Vector2(592.2133f, 575.1467f),
				new Vector2(752.64f, 556.3734f)));
			
			townLoc.pickingTriangles.Add(new Triangle(new Vector2(738.9867f, 769.7067f),
				new Vector2(759.4667f, 890.88f),
				new Vector2(829.44f, 880.64f)));
			
			townLoc.pickingTriangles.Add(new Triangle(new Vector2(829.44f, 880.64f),
				new Vector2(819.2f, 788.48f),
				new Vector2(701.44f, 786.7733f)));
			
			townLoc.pickingTriangles.Add(new Triangle(new Vector2(747.52f, 546.1334f),
				new Vector2(791.8933f, 709.9733f),
				new Vector2(588.8f, 660.48f)));
			
			// The finished menu is pushed so that DestroyMenu can dispose it on Leave or Dispose.
			menuStack.AddLast(menu);
		}
		
		/// <summary>
		/// Reads a boolean named "globals." + name through the Python bridge; any exception, such
		/// as an unknown name, is written to the console and treated as false.
		/// </summary>
		bool Test(string name)
		{
			try
			{
				var python_vars = Python.Instance.Evaluate<Boolean>("globals." + name);
				
				return python_vars;
			}
			catch (Exception e)
			{
				Console.WriteLine("Error : " + e.ToString());
			}
			
			return false;
		}

		/// <summary>
		/// Only a left click does anything; it picks again at the current cursor, so a click works
		/// even with no mouse move before it.
		/// </summary>
		internal override void MouseUp(MouseEventArgs e, IPickableFacet picked)
		{
			if ((e.Button & MouseButtons.Left) != MouseButtons.Left) return;
			
			// Refreshes activeLocation from the cursor instead of using an older hover result.
			CheckActiveLocation();
			
			if (activeLocation != null) {
				// With game data, switches to game mode and then loads the chosen location;
				// without it, only a console message is written.
				if (MainClass.HasGameData) {
					Location.ModeSelector.SetMode(typeof(ModeGame));
					
					MainClass.SwitchLocation(activeLocation.location, false);
				}
				else {
					Console.WriteLine("Fake switching to " + activeLocation.location);
				}
				
				// Runs for a hit location with or without game data; with no hit, a click does
				// nothing.
				Exit();
			}
		}
		
		/// <summary>
		/// Keeps the hover marker in step with the cursor on each move.
		/// </summary>
		internal override void MouseMove(MouseEventArgs e, int dX, int dY)
		{
			CheckActiveLocation();
		}
		
		/// <summary>
		/// Finds the first location with a triangle that holds the cursor, shows its staff, and
		/// hides the staff of the location hovered before if that changed.
		/// </summary>
		private void CheckActiveLocation()
		{
			// Framebuffer pixels, the same space as left, top and the overlay positions.
			Point p = MainClass.FramebufferCursorPosition;
			
			// un-scale
			Vector2 unscaled = new Vector2((p.X - left) / scale, (p.Y - top) / scale);
		
			// Keeps the old hover so its staff can be hidden once the loop has found the new one.
			MapLocation lastLocation = activeLocation;
			
			// Reset so that a cursor over no triangle ends with no active location.
			activeLocation = null;
			
			// For example, with defaults the cursor at (400, 300) maps to ((400 - 112) /
			// 0.5859375, (300 - 84) / 0.5859375) = (491.52, 368.64) before testing.
			foreach (var location in locations) {
				foreach (var triangle in location.pickingTriangles) {
					// The first triangle that holds the point picks this location; the inner break
					// stops testing its other triangles.
					if (Mogre.Math.PointInTri2D(unscaled, triangle.a, triangle.b, triangle.c)) {
						activeLocation = location;
						activeLocation.staff.SetAlpha(1.0f);
						break;
					}
				}
				
				// Stops the outer loop too, so later locations are not tested once a match is
				// found.
				if (activeLocation != null) break;
			}
			
			// Staying on the same location leaves its staff visible; moving to another one or to
			// empty space hides the old staff.
			if (activeLocation != lastLocation && lastLocation != null) {
				lastLocation.staff.SetAlpha(0.0f);
			}
		}
		
		internal override void KeyDown(KeyEventArgs e)
		{
		}
		
		/// <summary>
		/// Escape leaves the map in the same way as picking a location, without switching location.
		/// </summary>
		internal override void KeyUp(KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Escape) {
				Exit();
			}
		}
		
		/// <summary>
		/// Goes back to the game when game data exists, or else to the main menu mode.
		/// </summary>
		private void Exit()
		{
			if (MainClass.HasGameData)
				Location.ModeSelector.SetMode(typeof(ModeGame));
			else
				Location.ModeSelector.SetMode(typeof(ModeMenu2));
		}
		
		internal override void KeyPress(KeyPressEventArgs e)
		{
		}
		
		internal override void Update(float time)
		{
		}
		
		/// <summary>
		/// Disposes every menu built by this mode, then empties the stack so that a second call
		/// disposes nothing twice.
		/// </summary>
		private void DestroyMenu()
		{
			foreach (MenuConfiguration entry in menuStack) {
				entry.Dispose();	
			}
			
			menuStack.Clear();
		}
		
		/// <summary>
		/// Frees the menus in the same way Leave does, but does not reset the black and white
		/// setting.
		/// </summary>
		public override void Dispose ()
		{
			DestroyMenu();
		}
	}
}
