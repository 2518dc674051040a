/*
 * Shows a text caption as one text-area overlay element in pixel metrics, placed in the default
 * overlay at the given z-order. It takes no input: every mouse and key handler is empty and Pick
 * returns false.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Mogre;
using Ceville.GameObjects;

namespace Ceville.Menu
{
	class MenuLabel : IMenuControl, IDisposable
	{
		private TextAreaOverlayElement text;
		
		/// <summary>
		/// Shared counter giving each label a distinct overlay element name.
		/// </summary>
		private static int instanceCounter = 0;
		private int instanceId;
		
		public MenuLabel(string caption, ColourValue color, FontInfo font, ushort zorder)
		{
			instanceId = instanceCounter++;
			text = (TextAreaOverlayElement)OverlayManager.Singleton.CreateOverlayElement("TextArea","Men/Lab" + instanceId);
			
			text.Colour = color;
			if (caption != null)
				text.Caption = caption.Replace("\\r","\r\n");
			text.MetricsMode = GuiMetricsMode.GMM_PIXELS;
			text.FontName = font.Name;
			text.CharHeight = font.CharHeight;
			// Height starts at one line of text until SetDimensions changes it.
			text.Height = font.CharHeight;
			text.SpaceWidth = font.SpaceWidth;
			text.Show();
			
			OverlayFacet.AddToDefaultOverlay(text, zorder);
		}
		
		public void Dispose()
		{
			try
			{
				// text is nulled after being destroyed, so a second Dispose does nothing;
				// exceptions are logged and swallowed.
				if (text != null)
				{
					OverlayFacet.RemoveFromParentOverlay(text);
					OverlayManager.Singleton.DestroyOverlayElement(text);
					text = null;
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("Exception during MenuTextButton.Dispose: " + e.ToString());
			}
		}
		
		public void SetPosition(int x, int y) 
		{
			text.Left = x;
			text.Top = y;
		}
		
		public void SetPosition(int x, int y, int width, int height)
		{
			SetPosition(x, y);
			SetDimensions(width, height);
		}
		
		public void SetDimensions(int width, int height) 
		{
			text.Width = width;
			text.Height = height;
		}
		
		public void Update(float time, System.Drawing.Point position, Keys modifier, bool mayReactToMouse)
		{}
		
		public String Text {
			get { return text.Caption; }
			set { text.Caption = value; }
		}
		
		public void MouseDown(Point position, Keys modifier)
		{}
		
		public void MouseUp(Point position, Keys modifier)
		{}
		
		public void MouseMove(Point position, Keys modifier, bool mayReactToMouse)
		{}
		
		public bool Pick(Point position)
		{
			return false;
		}
		
		public bool WantsUpdates
		{
			get { return false; }
		}
		
		public virtual void KeyPress(KeyPressEventArgs args, Keys modifier) 
		{}
		public virtual void KeyDown(System.Windows.Forms.Keys key, Keys modifier)
		{}
	}
}
