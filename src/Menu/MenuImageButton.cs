/*
 * Draws a menu button as three stacked overlay panels for the normal, over and pushed images, each
 * with its own cloned material, and cross-fades them by setting a shader alpha parameter on each
 * panel. Mouse events set targetFactor (0 normal, 1 over, 2 pushed). Update moves currentFactor
 * toward it over FULL_BLEND_TIME seconds, and SetTransparency turns the two factors into alphas. A
 * click fires on MouseUp inside the mouse range and runs one registered action chosen by modifier
 * keys. Position, size and mouse range are set separately, and Dispose returns the materials and
 * destroys the overlay elements.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Mogre;
using Ceville.GameObjects;

namespace Ceville.Menu {
	/// <summary>
	/// Generic button that uses three image backgrounds and has some support for text on top of the background.
	/// By default, the behaviour is to simulate normal/over/pushed images, material resources are reused.
	/// </summary>
	class MenuImageButton : IMenuControl, System.IDisposable {
        /// <summary>
        /// Seconds for currentFactor to move by one whole step, e.g. from normal (0) to over (1).
        /// </summary>
        public static float FULL_BLEND_TIME = 0.1f;

		protected PanelOverlayElement panel1;
		protected PanelOverlayElement panel2;
		protected PanelOverlayElement panel3;
		protected TextAreaOverlayElement text;
        private MaterialPtr panelMaterial1;
        private MaterialPtr panelMaterial2;
        private MaterialPtr panelMaterial3;
        private GpuProgramParametersSharedPtr panelMaterialFpp1;
        private GpuProgramParametersSharedPtr panelMaterialFpp2;
        private GpuProgramParametersSharedPtr panelMaterialFpp3;

		protected bool clicked;
		/// <summary>
		/// Blend state: 0 shows the normal image, 1 the over image and 2 the pushed image;
		/// currentFactor trails targetFactor until Update catches up.
		/// </summary>
		private float currentFactor;
		private float targetFactor;
		private float px, py, pwidth, pheight;
		/// <summary>
		/// Shared by all instances so each button's overlay element names differ, since Ogre's
		/// overlay manager rejects a duplicate name.
		/// </summary>
		private static int instanceCounter = 0;
		protected int instanceId;
		private ushort zorder;
		private List<KeyValuePair<Keys, System.Action>> actions = new List<KeyValuePair<Keys, System.Action>>();

        public MenuImageButton(string textureShortName, ushort zorder) {
			instanceId = instanceCounter++;
			this.zorder = zorder;
			MakePanel(textureShortName + "_normal.dds", 1, zorder, out panel1, out panelMaterial1, out panelMaterialFpp1);
			// The over panel sits one z-order above the other two so it can fade in on top of the
			// normal image.
			MakePanel(textureShortName + "_over.dds", 2, (ushort)(zorder+1), out panel2, out panelMaterial2, out panelMaterialFpp2);
			MakePanel(textureShortName + "_push.dds", 3, zorder, out panel3, out panelMaterial3, out panelMaterialFpp3);
			SetTransparency();
		}
		
		public void SetText(string caption, FontInfo font, ColourValue color) {
			// Text is created at most once and only while panel1 exists; later calls are ignored.
			if (text != null || panel1 == null) {
				return;
			}
			text = (TextAreaOverlayElement)OverlayManager.Singleton.CreateOverlayElement("TextArea", "Men/MIBT" + instanceId);
			text.Colour = color;
			text.Caption = caption;
			text.SetAlignment(TextAreaOverlayElement.Alignment.Center);
			text.MetricsMode = GuiMetricsMode.GMM_PIXELS;
			text.FontName = font.Name;
			text.CharHeight = font.CharHeight;
			text.Height = font.CharHeight;
			text.SpaceWidth = font.SpaceWidth;
			// With centre alignment, Left marks the middle of the text, so this puts it at the
			// panel's horizontal centre.
			text.Left = panel1.Left + panel1.Width / 2;
			// Centred vertically, then raised 5 pixels: a 40-pixel panel at top 100 with 20-pixel
			// characters gives 100 + 10 - 5 = 105. The text is placed from the panel's current
			// position, and SetPosition does not move it later.
			text.Top = panel1.Top + (panel1.Height - font.CharHeight) / 2 - 5;
			text.Width = panel1.Width;
			text.Height = panel1.Height;
			OverlayFacet.AddToDefaultOverlay(text, (ushort)(zorder+1));
			text.Show();
		}
		
		private void SetTransparency() {
			// While pushed, only the push panel shows. Otherwise the normal panel is opaque and
			// the over panel's alpha peaks at factor 1 and falls to 0 at both 0 and 2, e.g. factor
			// 0.5 gives alpha 0.5.
			if (targetFactor > 1) {
                Ogre.SetAlpha(panelMaterialFpp1, 0);
				Ogre.SetAlpha(panelMaterialFpp2, 0);
                Ogre.SetAlpha(panelMaterialFpp3, 1);
			} else {
                Ogre.SetAlpha(panelMaterialFpp1, 1);
				Ogre.SetAlpha(panelMaterialFpp2, 1 - System.Math.Abs(1 - currentFactor));
                Ogre.SetAlpha(panelMaterialFpp3, 0);
			}
		}

		private void MakePanel(string texture, int uid, ushort zorder, out PanelOverlayElement panel, out MaterialPtr material, out GpuProgramParametersSharedPtr fpp) {
			panel = (PanelOverlayElement)OverlayManager.Singleton.CreateOverlayElement("Panel", "Men/MIB" + uid + "P" + instanceId);
			panel.MetricsMode = GuiMetricsMode.GMM_PIXELS;
			panel.Show();
			OverlayFacet.AddToDefaultOverlay(panel, zorder);
            // Each panel gets its own clone of the base material so its texture and alpha can
            // differ; the clone is handed back to MogreMaterialTrustee in Dispose.
            material = MogreMaterialTrustee.ClonedMaterial(ModeMenu2.BASE_MATERIAL);
            material.GetTechnique(0).GetPass(0).GetTextureUnitState("DecalTexture").SetTextureName(texture);
            fpp = Ogre.GetMaterialAlphaFPP(material.Name);
			panel.MaterialName = material.Name;
		}

		public virtual void Dispose() {
			try {
                // Fields are nulled after release, so a second Dispose skips them; an exception is
                // only logged and ends the remaining releases.
                if (panel1 != null) {
                    OverlayFacet.RemoveFromParentOverlay(panel1);
                    OverlayManager.Singleton.DestroyOverlayElement(panel1);
                    panel1.Dispose();
                    panel1 = null;
                    MogreMaterialTrustee.ReturnMaterial(panelMaterial1);
                    panelMaterial1 = null;
                    panelMaterialFpp1 = null;
                }
                if (panel2 != null) {
                    OverlayFacet.RemoveFromParentOverlay(panel2);
                    OverlayManager.Singleton.DestroyOverlayElement(panel2);
                    panel2.Dispose();
                    panel2 = null;
                    MogreMaterialTrustee.ReturnMaterial(panelMaterial2);
                    panelMaterial2 = null;
                    panelMaterialFpp2 = null;
                }
                if (panel3 != null) {
                    OverlayFacet.RemoveFromParentOverlay(panel3);
                    OverlayManager.Singleton.DestroyOverlayElement(panel3);
                    panel3.Dispose();
                    panel3 = null;
                    MogreMaterialTrustee.ReturnMaterial(panelMaterial3);
                    panelMaterial3 = null;
                    panelMaterialFpp3 = null;
                }
                if (text != null) {
                    OverlayFacet.RemoveFromParentOverlay(text);
                    OverlayManager.Singleton.DestroyOverlayElement(text);
                    text.Dispose();
                    text = null;
                }
            } catch (System.Exception e) {
				System.Console.WriteLine("Exception during MenuImageButton.Dispose: " + e.ToString());
			}
		}
		
		public void SetPosition(int x, int y) {
			panel1.Left = x;
			panel1.Top = y;
			panel2.Left = x;
			panel2.Top = y;
			panel3.Left = x;
			panel3.Top = y;
		}

		public void SetDimensions(int width, int height) {
			panel1.Width = width;
			panel1.Height = height;
			panel2.Width = width;
			panel2.Height = height;
			panel3.Width = width;
			panel3.Height = height;
		}

		public void SetPosition(int x, int y, int width, int height) {
			SetPosition(x, y);
			SetDimensions(width, height);
		}

		public void SetMouseRange(float x, float y, float width, float height) {
			// Values are truncated to whole pixels. This range, not the panel size, decides Pick,
			// and SetPosition does not update it.
			px = (int)x;
			py = (int)y;
			pwidth = (int)width;
			pheight = (int)height;
		}

		public void AddAction(Keys modifier, System.Action action) {
			actions.Add(new KeyValuePair<Keys, System.Action>(modifier, action));
		}
		
		public virtual void Update(float time, System.Drawing.Point position, Keys modifier, bool mayReactToMouse) {
			// Steps currentFactor toward targetFactor by time / FULL_BLEND_TIME, kept within 0..2
			// and not above the target: with 0.05 s frames, going from 0 to 1 gives 0.5 and then
			// 1.
			currentFactor = System.Math.Max(0, System.Math.Min(2, System.Math.Min(targetFactor, 
				currentFactor + System.Math.Sign(targetFactor - currentFactor) * time / FULL_BLEND_TIME
				)));
			SetTransparency();
		}
		public virtual void MouseDown(System.Drawing.Point position, Keys modifier) {
			clicked = true;
			targetFactor = 2;
		}

		public virtual void MouseUp(System.Drawing.Point position, Keys modifier) {
			clicked = false;
			bool picked = Pick(position);
			targetFactor = picked ? 1 : 2;
			// The action runs only when the button is released inside its mouse range.
			if (!picked) {
				return;
			}
			// .Key is modifier, .Value is delegate
			System.Action picked_action = null;
			Keys picked_modifier = Keys.None;
			foreach (KeyValuePair<Keys, System.Action> kvp in actions) {
				// An action matches when all its modifier keys are held. Among matches, a smaller
				// Keys value replaces the one picked so far: holding Shift and Control, a Shift
				// action (0x10000) beats a Shift|Control one (0x30000).
				if ((modifier & kvp.Key) == kvp.Key) {
					if (kvp.Key < picked_modifier || picked_modifier == Keys.None) {
						picked_modifier = kvp.Key;
						picked_action = kvp.Value;
					}
				}
			}
			if (picked_action != null) {
				picked_action();
			}
		}

		public virtual void MouseMove(System.Drawing.Point position, Keys modifier, bool mayReactToMouse) {
			MouseMoveWorker(position, modifier, mayReactToMouse);
		}

		public virtual void KeyDown(Keys key, Keys modifier) {
		}

		public virtual void KeyPress(KeyPressEventArgs args, Keys modifier) {
		}

		protected bool MouseMoveWorker(System.Drawing.Point position, Keys modifier, bool mayReactToMouse) {
			if (!mayReactToMouse) {
				// When mouse reaction is not allowed, or the pointer is outside the range, the
				// button fades back to normal. The return value tells subclasses whether the
				// pointer is over the button.
				targetFactor = 0;
				return false;
			}
			bool picked = Pick(position);
			if (!picked) {
				targetFactor = 0;
				return false;
			}
			targetFactor = clicked ? 2 : 1;
			return true;
		}

		public virtual bool Pick(System.Drawing.Point position) {
			// Bounds are inclusive: a range at x 10 with width 20 accepts X from 10 to 30.
			return (position.X >= px && position.X <= px + pwidth && position.Y >= py && position.Y <= py + pheight);
		}

		/// <summary>
		/// True while a blend is still in progress, so Update needs to keep being called.
		/// </summary>
		public virtual bool WantsUpdates { get { return !(currentFactor == targetFactor); } }
	}
}
