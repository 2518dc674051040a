// Stand-in for MQuickGUI (the Mogre port of QuickGUI): how a widget's position and size are given.

namespace MQuickGUI
{
	public enum QGuiMetricsMode
	{
		/// <summary>
		/// Fractions of the render window.
		/// </summary>
		QGUI_GMM_ABSOLUTE,
		/// <summary>
		/// Fractions of the parent widget's size, or of the render window for a widget without one.
		/// </summary>
		QGUI_GMM_RELATIVE,
		/// <summary>
		/// Pixels.
		/// </summary>
		QGUI_GMM_PIXELS
	}
}
