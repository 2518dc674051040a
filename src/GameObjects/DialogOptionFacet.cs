/*
 * Draws one selectable dialog option as two overlay text areas, a bullet and the wrapped option
 * text, under a given parent panel. The constructor creates both elements once. Init fills in text
 * and colour for a character, wraps the text to a width, sizes it and shows it. Enter and Leave
 * set a highlight target and switch advancing on; Advance moves the blend toward that target and
 * recolours the text, and Pick both hit-tests in pixels and switches advancing off once the target
 * is reached. The Visible and Advancing setters register or unregister this facet on its game
 * object, and Click passes the box id to the interaction once per Init.
 */
using System;
using Mogre;
using Math = System.Math;
using Ceville.Actions;
using System.Windows.Forms;

namespace Ceville.GameObjects
{
	class DialogOptionFacet : BaseFacet, IPickableFacet, IGuiFacet, IAdvancingFacet
	{
		public const string ID_PREFIX = "dialog/options/";
		public const float DIALOG_HIGHLIGHT_FULL_BLEND_SPEED = 8;
		
		/// <summary>
		/// Both in 0 to 1: 0 is the dimmed look, 1 full highlight.
		/// </summary>
		public float blendFactor = 0, blendTarget = 0;
		private TextAreaOverlayElement text;
		private TextAreaOverlayElement bullet;
		private ColourValue charColor;
		private string boxId;
		private Interaction interaction;
		public const string BULLET = "> ";
		
		public DialogOptionFacet(string id, PanelOverlayElement papa) : base (id)
		{
			text = (TextAreaOverlayElement) OverlayManager.Singleton.CreateOverlayElement("TextArea", Id);
			text.MetricsMode = GuiMetricsMode.GMM_PIXELS;
			text.FontName = "Phosphorus";
			text.CharHeight = 30;
			text.Height = 30;
			text.SpaceWidth = 18;
			papa.AddChild(text);

			FontPtr font = (FontPtr)Mogre.FontManager.Singleton.GetByName("Phosphorus");
			
			bullet = (TextAreaOverlayElement) OverlayManager.Singleton.CreateOverlayElement("TextArea", Id + "/bullet");
			bullet.MetricsMode = GuiMetricsMode.GMM_PIXELS;
			bullet.FontName = "Phosphorus";
			// Measured at the 30 px size so the Left setter can shift the text right by exactly
			// this width.
			bullet.Width = ViewportOverlayManager.GetWordWidth(BULLET, font, 30);
			bullet.CharHeight = 30;
			bullet.Height = 30;
			bullet.SpaceWidth = 18;
			bullet.Colour = ColourValue.White;
			bullet.Caption = BULLET;
			
			papa.AddChild(bullet);
		}
		
		public void Init(string character, string rawText, int index, float maxAbsLineWidth, Interaction interaction, string boxId)
		{
			charColor = ModeGame.GetTalkColor(character);
			this.boxId = boxId;
			this.interaction = interaction;
			// Reset so each Init allows exactly one selection.
			clicked = false;
			
			text.Colour = charColor;
			
			// Configured screen width in pixels, default 1024; converts relative widths to pixels.
			float PPU = Data.Config.Float["graphic", "width", 1024];
			
			var lines = new System.Collections.Generic.List<string>();
			var widths = new System.Collections.Generic.List<float>();
			// Character height goes in as a fraction of screen height (30/768 ≈ 0.039) and the
			// wrap width as a fraction of screen width: 600 px minus a 20 px bullet gives 580/1024
			// ≈ 0.566.
			ViewportOverlayManager.DistributeText(rawText, text.FontName, text.CharHeight / Data.Config.Float["graphic", "height", 768], out lines, out widths, 20, (maxAbsLineWidth - bullet.Width) / PPU);
			
			var unitedLine = new System.Text.StringBuilder();
			
			Vector2 dims = Vector2.ZERO;
			
			for (int i = 0; i < lines.Count; i ++)
			{
				// Lines are joined with CRLF; height grows 30 px per line and width is the widest
				// line in pixels.
				unitedLine.Append(lines[i]).Append("\r\n");
				dims.y += text.CharHeight;
				dims.x = Math.Max(dims.x, widths[i] * PPU);
			}
			// Dividing by 0.8 widens the box by a quarter: 400 px becomes 500.
			dims.x /= 0.8f;
			
			text.Caption = unitedLine.ToString();
			
			text.SetDimensions(dims.x, dims.y);
			
			// Replaces the plain colour with the blended one using the current blendFactor, which
			// Init does not reset.
			SetBlendFactor();
			
			// Stops advancing, and showing registers the option as pickable unless it already is.
			Advancing = false;
			Visible = true;
		}
		
		public float Height
		{
			get { return text.Height; }
		}
		
		public float Top
		{
			set { bullet.Top = value; text.Top = value; }
		}
		
		public float Left
		{
			set { bullet.Left = value; text.Left = value + bullet.Width; }
		}
		
		public string BoxId
		{
			get { return boxId; }
		}
		
		public override void Dispose()
		{
			try
			{
				if (text != null)
				{
					// The parent is detached only when its native object still exists; any
					// exception in this method is logged, not rethrown.
					if (text.Parent != null && text.Parent.NativePtr != IntPtr.Zero)
						((PanelOverlayElement) text.Parent).RemoveChild(text.Name);
					OverlayManager.Singleton.DestroyOverlayElement(text);
					text = null;
				}
				if (bullet != null)
				{
					if (bullet.Parent != null && bullet.Parent.NativePtr != IntPtr.Zero)
						((PanelOverlayElement) bullet.Parent).RemoveChild(bullet.Name);
					OverlayManager.Singleton.DestroyOverlayElement(bullet);
					bullet = null;
				}
			}
			catch (Exception e)
			{
				try
				{
					Console.WriteLine("Error when dispoding DialogOptionFacet: " + e.ToString());
				}
				catch (Exception) {}
			}
		}
		
		private bool semiTransparent;
		
		public bool SemiTransparent
		{
			get { return semiTransparent; }
			set { semiTransparent = value; }
		}

		private bool visible;

		public bool Visible
		{
			get { return visible; }
			set
			{
				// Early return keeps facets from being added or removed twice.
				if (visible == value)
					return;
				visible = value;
				
				if (visible) {
					bullet.Show();
					text.Show();
					GameObject.Get(Id).AddFacet(this, typeof(IPickableFacet));
				} else {
					bullet.Hide();
					text.Hide();
					GameObject.Get(Id).RemoveFacet(this, typeof(IPickableFacet));
				}
			}
		}

		private bool advancing = true;
		private bool stopAdvancing;

		public bool Advancing
		{
			get { return advancing; }
			set
			{
				if (advancing == value)
					return;
				advancing = value;

				if (advancing)
					GameObject.Get(Id).AddFacet(this, typeof(IAdvancingFacet));
				else
					GameObject.Get(Id).RemoveFacet(this, typeof(IAdvancingFacet));
			}
		}
		
		public void Advance(float time)
		{
			// Steps at 8 per second toward the target and clamps to 0..1: from 0 toward 1, a 0.05
			// s frame gives 0.4, and a full swing takes 0.125 s. Clamping lands exactly on 0 or 1,
			// the only targets set here, so the equality test below is reached.
			blendFactor = Math.Max(0, Math.Min(1, blendFactor + Math.Sign(blendTarget - blendFactor) * time * DIALOG_HIGHLIGHT_FULL_BLEND_SPEED));
			SetBlendFactor();
	        // Only flags the stop; the next Pick switches advancing off.
	        if (blendFactor == blendTarget)
	        	stopAdvancing = true;
		}
		
		private void SetBlendFactor()
		{
			// Alpha spans 0.85 to 1 and brightness 0.75 to 1; at blend 0.5 these are 0.925 and
			// 0.875.
			float newAlpha = blendFactor * 0.15f + 0.85f;
			float colorFactor = blendFactor * 0.25f + 0.75f;
			text.Colour = new ColourValue(charColor.r * colorFactor, charColor.g * colorFactor, charColor.b * colorFactor, newAlpha);
		}
		
		public void MouseMove(System.Windows.Forms.MouseEventArgs e, float relX, float relY)
		{
		}
		
		public void MouseDrag(System.Windows.Forms.MouseEventArgs e, float relX, float relY)
		{
		}
		
		private bool clicked;

		public bool MouseUp(System.Windows.Forms.MouseEventArgs e)
		{
			Click();
			// Every mouse-up is reported as handled.
			return true;
		}

		public void Click()
		{
			if (clicked)
				return;
			clicked = true;
			interaction.SelectBox(boxId);
		}

		public void Enter()
		{
			Advancing = true;
			blendTarget = 1;
		}

		public void Leave()
		{
			Advancing = true;
			blendTarget = 0;
		}

		public bool Pick(Ray ray, float relX, float relY, out float distance)
		{
			// Applies a stop requested by Advance.
			if (stopAdvancing)
			{
				Advancing = false; stopAdvancing = false;
			}
			if (!visible)
			{
				distance = float.PositiveInfinity;
				return false;
			}
	        // Relative mouse coordinates become pixels: relX 0.5 on a 1024-wide screen is 512.
	        var pickedX = Data.Config.Int["graphic", "width", 1024] * relX;
	        var pickedY = Data.Config.Int["graphic", "height", 768] * relY;
	        // Negated Z-order, so elements drawn higher report a smaller distance.
	        distance = -bullet.ZOrder;
	        
	        // The bullet's offset is relative to its panel; adding the panel's offset gives screen
	        // pixels. The hit box spans bullet plus text.
	        float gLeft = bullet.Parent.Left + bullet.Left;
	        float gTop = bullet.Parent.Top + bullet.Top;

	        float gHeight = text.Height;
	        float gWidth = text.Width + bullet.Width;
	        return pickedX <= gLeft + gWidth && pickedX >= gLeft && pickedY <= gTop + gHeight && pickedY >= gTop;
		}
	}
}
