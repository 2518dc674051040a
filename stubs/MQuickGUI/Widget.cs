// Stand-in for MQuickGUI (the Mogre port of QuickGUI): the base of every widget, drawn with Mogre
// overlay elements.
using Mogre;

namespace MQuickGUI
{
	public class Widget
	{
		public enum WidgetType
		{
			QGUI_TYPE_TEXTCURSOR
		}

		protected WidgetType mWidgetType;
		protected string mInstanceName;
		protected string mWidgetMaterial;
		/// <summary>
		/// Left, top, width and height in pixels; the position is within the overlay container.
		/// </summary>
		protected Vector4 mPixelDimensions;
		protected OverlayContainer mOverlayContainer;
		/// <summary>
		/// Made by the derived widget, usually with createPanelOverlayElement.
		/// </summary>
		protected OverlayElement mOverlayElement;
		protected bool mVisible;

		private readonly Widget mParentWidget;

		/// <summary>
		/// The dimensions are left, top, width and height, given in positionMode and sizeMode
		/// respectively.
		/// </summary>
		public Widget(string name, Vector4 dimensions, QGuiMetricsMode positionMode, QGuiMetricsMode sizeMode, string material, OverlayContainer overlayContainer, Widget parent)
		{
			mInstanceName = name;
			mWidgetMaterial = material;
			mOverlayContainer = overlayContainer;
			mParentWidget = parent;
			mVisible = true;

			float width, height;
			PixelsPerUnit(positionMode, out width, out height);
			mPixelDimensions.x = dimensions.x * width;
			mPixelDimensions.y = dimensions.y * height;
			PixelsPerUnit(sizeMode, out width, out height);
			mPixelDimensions.z = dimensions.z * width;
			mPixelDimensions.w = dimensions.w * height;
		}

		/// <summary>
		/// A panel in pixel metrics at the given dimensions; an empty material leaves it without one.
		/// </summary>
		protected PanelOverlayElement createPanelOverlayElement(string name, Vector4 dimensions, string material)
		{
			PanelOverlayElement panel = (PanelOverlayElement)OverlayManager.Singleton.CreateOverlayElement("Panel", name);
			panel.MetricsMode = GuiMetricsMode.GMM_PIXELS;
			panel.SetPosition(dimensions.x, dimensions.y);
			panel.SetDimensions(dimensions.z, dimensions.w);
			if (material != "")
				panel.MaterialName = material;
			return panel;
		}

		/// <summary>
		/// Gives the widget's overlay element this material; an empty name changes nothing.
		/// </summary>
		protected void setMaterial(string material)
		{
			mWidgetMaterial = material;
			if (mOverlayElement != null && material != "")
				mOverlayElement.MaterialName = material;
		}

		/// <summary>
		/// Moves and sizes the overlay element to the pixel dimensions.
		/// </summary>
		protected virtual void _applyDimensions()
		{
			mOverlayElement.SetPosition(mPixelDimensions.x, mPixelDimensions.y);
			mOverlayElement.SetDimensions(mPixelDimensions.z, mPixelDimensions.w);
		}

		private void PixelsPerUnit(QGuiMetricsMode mode, out float width, out float height)
		{
			if (mode == QGuiMetricsMode.QGUI_GMM_PIXELS)
			{
				width = height = 1f;
			}
			else if (mode == QGuiMetricsMode.QGUI_GMM_RELATIVE && mParentWidget != null)
			{
				width = mParentWidget.mPixelDimensions.z;
				height = mParentWidget.mPixelDimensions.w;
			}
			else
			{
				width = GUIManager.Singleton.getRenderWindowWidth();
				height = GUIManager.Singleton.getRenderWindowHeight();
			}
		}
	}
}
