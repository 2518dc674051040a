/*
 * Borderless, centred splash window whose background is the German or English image, chosen by the
 * configured language and sized to fit that image.
 */
using System.Drawing;
using System.Windows.Forms;


namespace Ceville
{
	public class SplashScreen : Form
	{
		public SplashScreen()
		{
			SuspendLayout();
			
			if (Data.Config["generic","language","en"]=="de")
				BackgroundImage = Properties.Resources.splashscreen_ceville_de;
			else
				BackgroundImage = Properties.Resources.splashscreen_ceville_en;

			ClientSize = BackgroundImage.Size;

			FormBorderStyle = FormBorderStyle.None;
			Name = "SplashScreen";
			ShowIcon = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterScreen;
			Text = "Ceville" ;
			
			ResumeLayout(false);
		}
	}
}
