// Stand-in for MQuickGUI (the Mogre port of QuickGUI): the manager that knows the render window.
using Mogre;

namespace MQuickGUI
{
	public class GUIManager
	{
		private readonly RenderWindow renderWindow;

		/// <summary>
		/// Becomes the Singleton. Nothing in the game makes one; whoever shows MQuickGUI widgets
		/// must, before the first widget.
		/// </summary>
		public GUIManager(RenderWindow renderWindow)
		{
			this.renderWindow = renderWindow;
			Singleton = this;
		}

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
