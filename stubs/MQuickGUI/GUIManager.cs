// Stand-in for MQuickGUI (the Mogre port of QuickGUI): the manager that knows the render window.
using Mogre;

namespace MQuickGUI
{
	public class GUIManager
	{
		private readonly RenderWindow renderWindow;

		/// <summary>
		/// Nothing in the game makes a manager, so this stays null.
		/// </summary>
		public static GUIManager Singleton { get; private set; }

		/// <summary>
		/// In pixels.
		/// </summary>
		public float getRenderWindowWidth()
		{
			return renderWindow.Width;
		}

		internal float getRenderWindowHeight()
		{
			return renderWindow.Height;
		}
	}
}
