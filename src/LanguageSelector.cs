/*
 * Shows a borderless, screen-centred startup window where the user picks German or English by
 * clicking a flag, leaving "de" or "en" in the public language field; it stays null if the form
 * closes another way. A click counts only when press and release both land on the same flag,
 * tracked through currentMouseDown. A pair of eyes looks left, centre or right depending on the
 * mouse's horizontal position over the form or its controls. The arrow keys nudge the English flag
 * by one pixel.
 */
using System.Drawing;
using System.Windows.Forms;
using Ceville.Properties;

namespace Ceville
{
	public class LanguageSelector : Form
	{
		PictureBox eyes, flagDe, flagEn;
		/// <summary>
		/// Flag that received the current press; cleared by a mouse-up on the form or on the other
		/// flag.
		/// </summary>
		PictureBox currentMouseDown;
		public string language;

		public LanguageSelector()
		{
			SuspendLayout();
			
			BackgroundImage = Resources.ceville_picklanguage_backdrop;
			// Window sized to the backdrop, so the control positions below are pixel offsets into
			// that image.
			ClientSize = BackgroundImage.Size;
			FormBorderStyle = FormBorderStyle.None;
			Name = "LanguageSelector";
			ShowIcon = false;
			ShowInTaskbar = true;
			StartPosition = FormStartPosition.CenterScreen;
			Text = "Ceville";
			
			eyes = new PictureBox();
			eyes.Image = Resources.ceville_picklanguage_eyes_center;
			eyes.Size = eyes.Image.Size;
			eyes.Left = 189;
			eyes.Top = 138;
			eyes.MouseMove += (o, e) => MoveEyes(eyes, e);
			
			flagDe = new PictureBox();
			flagDe.Image = Resources.ceville_picklanguage_flagger;
			flagDe.Size = flagDe.Image.Size;
			flagDe.Left = 67;
			flagDe.Top = 169;
			// No press in progress shows hover, a press begun on this flag shows pressed, and a
			// press begun on the other flag shows the plain image.
			flagDe.MouseEnter += (o, e) => flagDe.Image = currentMouseDown == null ? Resources.ceville_picklanguage_flagger_mouseover : currentMouseDown == flagDe ? Resources.ceville_picklanguage_flagger_mousedown : Resources.ceville_picklanguage_flagger;
			flagDe.MouseLeave += (o, e) => flagDe.Image = Resources.ceville_picklanguage_flagger;
			flagDe.MouseDown += (o, e) =>
			{
				flagDe.Image = Resources.ceville_picklanguage_flagger_mousedown;
				// HACK: Because it happens sometimes that destroyed dialogs are still captured by the mouse for some reason, this will release the capture.
				flagDe.Capture = false;
				// With capture released, the mouse-up goes to whatever control is under the
				// cursor, which is why each MouseUp compares against this field.
				currentMouseDown = flagDe;
			};
			flagDe.MouseUp += (o, e) =>
			{
				// Releasing on a flag other than the pressed one cancels the press.
				if (currentMouseDown == flagDe)
				{
					language = "de";
					Close();
				}
				else
					currentMouseDown = null;
			};
			flagDe.MouseMove += (o, e) => MoveEyes(flagDe, e);
			
			flagEn = new PictureBox();
			flagEn.Image = Resources.ceville_picklanguage_flagusuk;
			flagEn.Size = flagEn.Image.Size;
			flagEn.Left = 320;
			flagEn.Top = 169;
			flagEn.MouseEnter += (o, e) => flagEn.Image = currentMouseDown == null ? Resources.ceville_picklanguage_flagusuk_mouseover : currentMouseDown == flagEn ? Resources.ceville_picklanguage_flagusuk_mousedown : Resources.ceville_picklanguage_flagusuk;
			flagEn.MouseLeave += (o, e) => flagEn.Image = Resources.ceville_picklanguage_flagusuk;
			flagEn.MouseDown += (o, e) =>
			{
				flagEn.Image = Resources.ceville_picklanguage_flagusuk_mousedown;
				// HACK: Because it happens sometimes that destroyed dialogs are still captured by the mouse for some reason, this will release the capture.
				flagEn.Capture = false;
				currentMouseDown = flagEn;
			};
			flagEn.MouseUp += (o, e) =>
			{
				if (currentMouseDown == flagEn)
				{
					language = "en";
					Close();
				}
				else
					currentMouseDown = null;
			};
			flagEn.MouseMove += (o, e) => MoveEyes(flagEn, e);
			
			// Releasing over the bare form also cancels.
			MouseUp += (o, e) => currentMouseDown = null;
			MouseLeave += (o, e) => eyes.Image = Resources.ceville_picklanguage_eyes_center;
			MouseMove += (o, e) => MoveEyes(this, e);
			
			Controls.Add(eyes);
			Controls.Add(flagDe);
			Controls.Add(flagEn);
			ResumeLayout(false);
		}
		
		void MoveEyes(object sender, MouseEventArgs e)
		{
			int offset = 0;
			// Event X is relative to the sender, so a child's Left is added to get form
			// coordinates; only X is used.
			if (sender != this)
				offset += ((Control) sender).Left;

			// Dead zone 30 px either side of the middle: on a 500 px form the eyes look left at x
			// ≤ 220, right above 280, centre between.
			if (e.X + offset <= Width / 2 - 30)
				eyes.Image = Resources.ceville_picklanguage_eyes_left;
			else
			if (e.X + offset > Width / 2 + 30)
				eyes.Image = Resources.ceville_picklanguage_eyes_right;
			else
				eyes.Image = Resources.ceville_picklanguage_eyes_center;
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			// Only the English flag moves, one pixel per key press.
			if (e.KeyCode == Keys.Left)
				flagEn.Left -= 1;
			if (e.KeyCode == Keys.Right)
				flagEn.Left += 1;
			if (e.KeyCode == Keys.Up)
				flagEn.Top -= 1;
			if (e.KeyCode == Keys.Down)
				flagEn.Top += 1;
			base.OnKeyDown(e);
		}
	}
}
