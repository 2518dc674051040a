/*
 * Implements a single-line editable text field built from overlay panels: a border panel that
 * holds the text area, plus separate selection-highlight and cursor panels placed in absolute
 * coordinates. Keyboard input from KeyDown and KeyPress is routed to MoveCursor, SelectTo,
 * InsertCharAtCursor or ReplaceRange. These update caption, the cursor index and the selection
 * range, then move the cursor and highlight panels to match. The substringWidth list caches the
 * rendered width of each caption prefix: entry k is the width of the first k characters, so the
 * list holds caption.Length + 1 entries. Characters that would push the text past textMaxX -
 * textMinX are cut off at the end, while Update drives the cursor blink.
 */
using System;
using Mogre;
using Math = System.Math;
using Ceville;
using System.Windows.Forms;
using MQuickGUI;
using System.Collections.Generic;
using Ceville.GameObjects;

namespace Ceville.Menu
{
	/// <summary>
	/// A simple text box element, which allows for inserting text with font.
	/// Every character in the font may not have the same width, therefore
	/// spaces in the font may not seem constant in the text itself.
	/// Cut/Copy/Paste works on the text in the box, and cursor can move around
	/// between characters.
	/// </summary>
	class MenuTextBox : IMenuControl, IDisposable
	{
		/// <summary>
		/// Shared counter that gives each instance a distinct id, which keeps its overlay element
		/// and material names unique.
		/// </summary>
		private static int instanceCounter;
		protected int instanceId;
		
		/// <summary>
		/// Characters treated as word boundaries by FindStartOfWord, which drives Ctrl-based
		/// movement and deletion.
		/// </summary>
		private const string WORD_SEPERATOR = " \t.,:;)(/!?";
		private const float BLINK_CYCLE_TIME = 0.75f;
		
		/// <summary>
		/// Seconds accumulated from Update, used only to work out the blink phase.
		/// </summary>
		private float totalTime;
		private bool blinkStatus = true;
		
		private PanelOverlayElement border;
		private PanelOverlayElement selection;
		private MaterialPtr selectionMaterial;
		private PanelOverlayElement cursor;
		private MaterialPtr cursorMaterial;
		private TextAreaOverlayElement text;

		/// <summary>
		/// Selection as the half-open index range [selectionMin, selectionMax), empty when both are
		/// equal. Edits and plain cursor moves collapse it onto cursorPosition, so ReplaceSelection
		/// on an empty selection inserts at the cursor.
		/// </summary>
		private int selectionMin;
		private int selectionMax;
		/// <summary>
		/// Index between characters, from 0 to caption.Length, and also an index into
		/// substringWidth.
		/// </summary>
		private int cursorPosition;
		/// <summary>
		/// Text-area bounds relative to the border; textMaxX - textMinX is the widest the caption
		/// may render.
		/// </summary>
		private int textMinX;
		private int textMaxX;
		private int textMinY;
		private int textMaxY;
		private string caption;
		private List<float> substringWidth;
		private FontInfo font;
		
		public MenuTextBox(FontInfo font, string borderMaterial, int x, int y, int width, int height,
		                   int textMinX, int textMaxX, int textMinY, int textMaxY, string selectionTexture,
		                   string cursorTexture, ushort zorder)
		{
			instanceId = instanceCounter++;
			this.font = font;
			substringWidth = new List<float>(32);
			// Starts with the single prefix width 0 for the empty caption, which keeps the count
			// at caption.Length + 1.
			substringWidth.Add(0.0f);
			
			caption = "";
			selectionMin = 0;
			selectionMax = 0;
			cursorPosition = 0;
			this.textMinX = textMinX;
			this.textMaxX = textMaxX;
			this.textMinY = textMinY;
			this.textMaxY = textMaxY;
			
			border = (PanelOverlayElement)OverlayManager.Singleton.CreateOverlayElement("Panel", "Men/TextBoxB" + instanceId);
			border.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
			border.MaterialName = borderMaterial;
			border.Left = x;
			border.Top = y;
			border.Width = width;
			border.Height = height;
			border.Show();
			// Selection sits at zorder, border one level above and cursor two above, so the cursor
			// draws over both.
			OverlayFacet.AddToDefaultOverlay(border, (ushort)(zorder + 1));
			
			selectionMaterial = CreateMaterial("Men/TextBoxS" + instanceId, selectionTexture);
			selectionMaterial.SetAlpha(0.3f);
			selection = (PanelOverlayElement)OverlayManager.Singleton.CreateOverlayElement("Panel", "Men/TextBoxS" + instanceId);
			selection.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
			selection.MaterialName = selectionMaterial.Name;
			// Selection and cursor are top-level overlay elements, so they add border.Left/Top to
			// the text-area offsets. The text area is a child of border and uses the offsets
			// directly.
			selection.Left = border.Left + textMinX;
			selection.Top = border.Top + textMinY + 4;
			selection.Width = 0;
			selection.Height = textMaxY - textMinY;
			selection.Show();
			OverlayFacet.AddToDefaultOverlay(selection, zorder);
			
			cursorMaterial = CreateMaterial("Men/TextBoxC" + instanceId, cursorTexture);
			cursorMaterial.SetAlpha(0.9f);
			cursor = (PanelOverlayElement)OverlayManager.Singleton.CreateOverlayElement("Panel", "Men/TextBoxC" + instanceId);
			cursor.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
			cursor.MaterialName = cursorMaterial.Name;
			cursor.Left = border.Left + textMinX;
			cursor.Top = border.Top + textMinY + 4;
			cursor.Width = 1;
			cursor.Height = textMaxY - textMinY;
			cursor.Show();
			OverlayFacet.AddToDefaultOverlay(cursor, (ushort)(zorder + 2));
			
			text = (TextAreaOverlayElement)OverlayManager.Singleton.CreateOverlayElement("TextArea", "Men/TextBoxT" + instanceId);
			text.Colour = ColourValue.White;
			text.Caption = caption;
			text.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
			text.FontName = this.font.Name;
			text.CharHeight = this.font.CharHeight;
			text.Height = this.font.CharHeight;
			text.SpaceWidth = this.font.SpaceWidth;
			text.Left = textMinX;
			text.Width = textMaxX - textMinX;
			text.Top = textMinY;
			text.Height = textMaxY - textMinY;
			text.Show();
			
			border.AddChild(text);
		}

		private MaterialPtr CreateMaterial(string id, string textureName)
		{
			// Each panel gets its own clone of the base material with the DecalTexture replaced,
			// so it can be given its own alpha; Dispose hands the clones back with ReturnMaterial.
			MaterialPtr material = MogreMaterialTrustee.ClonedMaterial(ModeMenu2.BASE_MATERIAL);
			material.GetTechnique(0).GetPass(0).GetTextureUnitState("DecalTexture").SetTextureName(textureName);
			return material;
		}

		#region IMenuControl

		// Implement blinking
		public void Update(float time, System.Drawing.Point position, Keys modifier, bool mayReactToMouse)
		{
			totalTime += time;
			// The cursor shows in the second half of each 0.75 s cycle, e.g. totalTime 0.5 gives
			// 0.5 >= 0.375, so it is shown. The panel changes only when the phase flips.
			bool blink = (totalTime % BLINK_CYCLE_TIME) >= BLINK_CYCLE_TIME / 2;
			
			if (blink != blinkStatus)
			{
				blinkStatus = blink;
				if (blink)
					cursor.Show();
				else
					cursor.Hide();
			}
		}
		
		// Empty
		public void MouseDown(System.Drawing.Point position, Keys modifier)
		{
		}
		
		// Empty
		public void MouseUp(System.Drawing.Point position, Keys modifier)
		{
		}
		
		// Empty
		public void MouseMove(System.Drawing.Point position, Keys modifier, bool mayReactToMouse)
		{
		}
		
		public bool Pick(System.Drawing.Point position)
		{
			// Hit-tests against the text area only, not the whole border, using border-relative
			// bounds.
			return position.X >= border.Left + textMinX && position.X <= border.Left + textMaxX &&
				position.Y >= border.Top  + textMinY && position.Y <= border.Top  + textMaxY;
		}
		
		public virtual void KeyDown(Keys key, Keys modifier)
		{
			bool control = (modifier & Keys.Control) != 0;
			bool shift = (modifier & Keys.Shift) != 0;

			switch (key)
			{
				case Keys.Left:
				{
					// Ctrl jumps by words instead of single characters, and Shift extends the
					// selection instead of collapsing it.
					int target = control ? FindStartOfWord(false) : Math.Max(0, cursorPosition - 1);
					if (shift)
						SelectTo(target);
					else
						MoveCursor(target);
					break;
				}
				case Keys.Right:
				{
					int target = control ? FindStartOfWord(true) : Math.Min(caption.Length, cursorPosition + 1);
					if (shift)
						SelectTo(target);
					else
						MoveCursor(target);
					break;
				}
				case Keys.Home:
				{
					if (shift)
						SelectTo(0);
					else
						MoveCursor(0);
					break;
				}
				case Keys.End:
				{
					if (shift)
						SelectTo(caption.Length);
					else
						MoveCursor(caption.Length);
					break;
				}
				case Keys.Delete: 
				{
					// Shift+Delete acts as cut; otherwise a selection is deleted, or else the next
					// character or, with Ctrl, up to the next word boundary.
					if (shift)
					{
						Cut();
						break;
					}
					
					if (selectionMax > selectionMin)
						ReplaceSelection(String.Empty);
					else
					{
						if (cursorPosition < caption.Length)
						{
							if (!control)
								ReplaceRange(cursorPosition, cursorPosition + 1, String.Empty);
							else
								ReplaceRange(cursorPosition, FindStartOfWord(true), String.Empty);
						}
					}
					break;
				}
				case Keys.Insert:
				{
					if (shift)
						Paste();
					else if (control)
						Copy();
					break;
				}
				// Ctrl+A selects everything; B and W do nothing.
				case Keys.A: 
					if (control)
						SelectAll();
					break;
				case Keys.B:
				case Keys.W:
					break;
				case Keys.C:
				{
					if (control)
						Copy();
					break;
				}
				case Keys.V:
				{
					if (control)
						Paste();
					break;
				}
				case Keys.X:
				{
					if (control)
						Cut();
					break;
				}
			}
		}
		
		private void Copy()
		{
			// Copy and Cut do nothing on an empty selection, so the clipboard keeps its previous
			// contents.
			if (selectionMax == selectionMin)
				return;
			Clipboard.SetText(caption.Substring(selectionMin, selectionMax - selectionMin));
		}
		
		private void Cut()
		{
			if (selectionMax == selectionMin)
				return;
			Clipboard.SetText(caption.Substring(selectionMin, selectionMax - selectionMin));
			ReplaceSelection(String.Empty);
		}
		
		private void Paste()
		{
			if (!Clipboard.ContainsText())
				return;
			// With an empty selection this inserts at the cursor. ReplaceRange may truncate the
			// pasted text to fit.
			ReplaceSelection(Clipboard.GetText());
		}
		
		/// <summary>
		/// The cursor is one end of the selection and the other end is the anchor. If the cursor
		/// was at selectionMin and moves past selectionMax, the range flips around the anchor:
		/// [2,5) with cursor 2 and target 7 becomes [5,7) with cursor 7. An empty selection takes
		/// the first branch.
		/// </summary>
		private void SelectTo(int value)
		{
			if (cursorPosition == selectionMin)
			{
				if (value > selectionMax)
				{
					selectionMin = selectionMax;
					selectionMax = value;
					cursorPosition = value;
				}
				else
				{
					selectionMin = value;
					cursorPosition = value;
				}
			}
			else
			{
				if (value < selectionMin)
				{
					selectionMax = selectionMin;
					selectionMin = value;
					cursorPosition = value;
				}
				else
				{
					selectionMax = value;
					cursorPosition = value;
				}
			}
			UpdateCursorPosition();
			SetSelection(selectionMin, selectionMax);
		}
		
		private void MoveCursor(int value)
		{
			cursorPosition = value;
			UpdateCursorPosition();
			// A plain move drops any selection.
			SetSelectionToCursor();
		}
		
		public virtual void KeyPress(KeyPressEventArgs args, Keys modifier)
		{
			char c = args.KeyChar;
			// Character 127 is handled as a word-wise backspace.
			if (c == 127)
			{
				HandleBackspace(true);
				return;
			}
			// Any character from space upward replaces the selection or is inserted. Other control
			// characters except backspace are ignored.
			if (c >= ' ')
			{
				if (selectionMax > selectionMin) {
					ReplaceSelection(c.ToString());
				}
				else {
					InsertCharAtCursor(c);
				}
				return;
			}
			if (c == '\b') {
				HandleBackspace((modifier & Keys.ControlKey) == Keys.ControlKey);
				return;
			}
		}

		private void ReplaceSelection(string replacement)
		{
			ReplaceRange(selectionMin, selectionMax, replacement);
		}
		
		/// <summary>
		/// Removes the selection if there is one; otherwise removes one character before the
		/// cursor, or back to FindStartOfWord(false) when control is set. Does nothing at position
		/// 0.
		/// </summary>
		private void HandleBackspace(bool control)
		{
			if (selectionMax > selectionMin)
			{
				ReplaceSelection(String.Empty);
				return;
			}
			if (cursorPosition > 0)
			{
				if (!control)
				{
					ReplaceRange(cursorPosition - 1, cursorPosition, String.Empty);
				}
				else
				{
					ReplaceRange(FindStartOfWord(false), cursorPosition, String.Empty);
				}
			}
		}
		
		private int FindStartOfWord(bool forward)
		{
			// Forward search starts after the character at the cursor. It finds a separator, then
			// the next non-separator, and returns the index just before that one: "ab cd" with
			// cursor 0 gives 2. It returns caption.Length if no later word starts.
			if (forward)
			{
				bool wordStarted = false;
				for (int i = cursorPosition + 1; i < caption.Length; i++)
				{
					if (!wordStarted) {
						wordStarted = WORD_SEPERATOR.IndexOf(caption[i]) >= 0;
					}
					else
					{
						if (WORD_SEPERATOR.IndexOf(caption[i]) < 0) {
							return i - 1;
						}	
					}
				}
				return caption.Length;
			}
			else
			{
				// Backward search from "ab cd" with cursor 5 stops on the space and returns 2;
				// with no separator before the word it returns 0.
				int pos = cursorPosition - 1;
				
				// Skip spaces before the word.
				while (pos >= 0 && WORD_SEPERATOR.IndexOf(caption[pos]) >=0)
					--pos;
				
				// We are at the end of the word. Skip the word.
				while (pos >= 0 && WORD_SEPERATOR.IndexOf(caption[pos]) < 0)
					--pos;
				if (pos < 0)
					pos = 0;
				return pos;
			}
		}
		
		/// <summary>
		/// Central edit: replaces characters [min, max) with replacement, keeps substringWidth in
		/// step, drops characters that overflow the width limit, then puts the cursor after the
		/// inserted text and collapses the selection.
		/// </summary>
		private void ReplaceRange(int min, int max, string replacement)
		{
			// diffLen starts as the width of the removed text and later becomes removed minus
			// inserted width, which is the shift applied to every later prefix width.
			float diffLen = substringWidth[max] - substringWidth[min];
			caption = caption.Remove(min, max - min);
			// Removes the prefix entries ending inside the removed range; entry min stays valid.
			substringWidth.RemoveRange(min + 1, max - min);
			caption = caption.Insert(min, replacement);
			
			float width = substringWidth[min];
			for (int i = 0; i < replacement.Length; i++) {
				width += GetGlyphWidth(replacement[i]);
				if (width > textMaxX - textMinX)
				{
					// On overflow i becomes the list index the overflowing character's entry would
					// take. The caption is cut before that character and the remaining entries are
					// dropped, so the count stays caption.Length + 1.
					i = min + i + 1;
					caption = caption.Substring(0, i - 1);
					substringWidth.RemoveRange(i, substringWidth.Count - i);
					cursorPosition = Math.Min(cursorPosition, i - 1);
					break;
				}
				substringWidth.Insert(min + i + 1, width);
			}
			// Example: removing text 10 wide and inserting text 4 wide gives diffLen 6, so every
			// later prefix width drops by 6.
			diffLen -= width - substringWidth[min];
			
			// Shifts the widths of the text after the replacement, and cuts the caption where a
			// shifted width exceeds the limit.
			for (int i = min + 1 + replacement.Length; i < substringWidth.Count; i++)
			{
				width = substringWidth[i] - diffLen;
				substringWidth[i] = width;
				if (width > textMaxX - textMinX)
				{
					caption = caption.Substring(0, i - 1);
					substringWidth.RemoveRange(i, substringWidth.Count - i);
					cursorPosition = Math.Min(cursorPosition, i - 1);
					break;
				}
			}
			
			// Final cursor position after the inserted text, capped by the caption length after
			// any truncation.
			cursorPosition = Math.Min(caption.Length, min + replacement.Length);
			text.Caption = caption;
			UpdateCursorPosition();
			SetSelectionToCursor();
		}
		
		private void InsertCharAtCursor(char c)
		{
			caption = caption.Insert(cursorPosition, c.ToString());
			cursorPosition++;
			float charWidth = GetGlyphWidth(c);
			// Example: "ab" with widths [0,5,10], cursor 1 and a 4-wide 'x' first becomes
			// [0,5,5,10]. Adding 4 from index 2 onward then gives [0,5,9,14].
			substringWidth.Insert(cursorPosition, substringWidth[cursorPosition - 1]);
			for (int i = cursorPosition; i < substringWidth.Count; i++)
			{
				float width = substringWidth[i] + charWidth; 
				substringWidth[i] = width;
				if (width > textMaxX - textMinX) {
					caption = caption.Substring(0, i - 1);
					substringWidth.RemoveRange(i, substringWidth.Count - i);
					cursorPosition = Math.Min(cursorPosition, i - 1);
					break;
				}
			}
			text.Caption = caption;
			UpdateCursorPosition();
			SetSelectionToCursor();
		}
		
		private float GetGlyphWidth(char c)
		{
			// Spaces use 0.8 of the font's space width; other glyphs are measured as aspect ratio
			// times character height.
			return c == ' '
				?  font.SpaceWidth*0.8f
				: font.Font.GetGlyphAspectRatio(c) * font.CharHeight;
		}
		
		private void UpdateCursorPosition()
		{
			// Sub-pixel positions look bad with our window size.
			cursor.Left = border.Left + textMinX + (int)Math.Floor((double)substringWidth[cursorPosition]);
		}
		
		private void SetSelectionToCursor()
		{
			// Collapses the selection onto the cursor; every edit and plain move ends here.
			SetSelection(cursorPosition, cursorPosition);
		}
		
		private void SetSelection(int min, int max)
		{
			// Accepts its ends in either order and stores them as min and max.
			if (max > min)
			{
				selectionMin = min;
				selectionMax = max;
			}
			else
			{
				selectionMin = max;
				selectionMax = min;
			}
			
			selection.Left = border.Left + textMinX + (int)Math.Floor((double)substringWidth[selectionMin]);
			// Both edges are floored separately, so the highlight lines up with the floored cursor
			// positions.
			selection.Width = (int)Math.Floor((double)substringWidth[selectionMax]) - (int)Math.Floor((double)substringWidth[selectionMin]);
		}
		
		public bool WantsUpdates { get { return true; } }
		
		#endregion
		
		public void Dispose()
		{
			// Each part is checked for null and then nulled, so a second Dispose skips what is
			// already released. The text area is detached from border before border itself is
			// destroyed.
			if (text != null)
			{
				border.RemoveChild(text.Name);
				OverlayManager.Singleton.DestroyOverlayElement(text);
				text.Dispose();
				text = null;
			}
			if (cursor != null)
			{
				OverlayFacet.RemoveFromParentOverlay(cursor);
				OverlayManager.Singleton.DestroyOverlayElement(cursor);
				cursor.Dispose();
				cursor = null;
				MogreMaterialTrustee.ReturnMaterial(cursorMaterial);
				cursorMaterial = null;
			}
			if (selection != null)
			{
				OverlayFacet.RemoveFromParentOverlay(selection);
				OverlayManager.Singleton.DestroyOverlayElement(selection);
				selection.Dispose();
				selection = null;
				MogreMaterialTrustee.ReturnMaterial(selectionMaterial);
				selectionMaterial = null;
			}
			if (border != null) {
				OverlayFacet.RemoveFromParentOverlay(border);
				OverlayManager.Singleton.DestroyOverlayElement(border);
				border.Dispose();
				border = null;
			}
		}
		
		#region Caption getters/setters
		
		public string Caption
		{
			get { return caption; }
			// Setting the caption replaces the whole text through ReplaceRange, so it is measured
			// and may be truncated, and the cursor ends after the new text.
			set { ReplaceRange(0, caption.Length, value); }
		}

		public void SelectAll()
		{
			// The cursor goes to the end, so a following Shift+Left shrinks the selection from the
			// right.
			cursorPosition = caption.Length;
			UpdateCursorPosition();
			SetSelection(0, caption.Length);
		}

		#endregion	
	}
}
