/*
 * Draws a text cursor as one panel overlay whose width is always one percent of the render window
 * width, rounded up, whatever width was requested. Its pixel position is set directly, and
 * toggleVisibility flips it between shown and hidden.
 */
using System;
using Mogre;

namespace MQuickGUI
{
    public class TextCursor : Widget
    {
        public TextCursor(string name, Vector4 dimensions, QGuiMetricsMode positionMode, QGuiMetricsMode sizeMode, string material, OverlayContainer overlayContainer, Widget ParentWidget)
            : base(name, dimensions, positionMode, sizeMode, material, overlayContainer, ParentWidget)
        {
            mWidgetType = WidgetType.QGUI_TYPE_TEXTCURSOR;
			// Example: a 1366-pixel window gives 13.66, which Ceil rounds up to 14 pixels of
			// width.
			float windowWidth = GUIManager.Singleton.getRenderWindowWidth() * 0.01f;
			mPixelDimensions.z = Mogre.Math.Ceil(windowWidth);
            mOverlayElement = createPanelOverlayElement(mInstanceName + "_Background", mPixelDimensions, "");
            mOverlayContainer.AddChild(mOverlayElement);
            mOverlayElement.Show();
            setMaterial(mWidgetMaterial);
        }

        /// <summary>
        /// Recomputes the width on every dimension update so it follows window resizes, while the
        /// height in w is kept.
        /// </summary>
        protected override void _applyDimensions()
        {
			// the size is always one percent of the window-width and thus independent from the transformation
			float windowWidth = GUIManager.Singleton.getRenderWindowWidth() * 0.01f;
			mPixelDimensions.z = Mogre.Math.Ceil(windowWidth);
            mOverlayElement.SetPosition(mPixelDimensions.x, mPixelDimensions.y);
            mOverlayElement.SetDimensions(mPixelDimensions.z,mPixelDimensions.w);
        }

        /// <summary>
        /// Moves the overlay without recomputing the width.
        /// </summary>
        public void setPixelPosition(float xPixelPos, float yPixelPos)
        {
            mPixelDimensions.x = xPixelPos;
            mPixelDimensions.y = yPixelPos;
            mOverlayElement.SetPosition(mPixelDimensions.x, mPixelDimensions.y);
        }

        /// <summary>
        /// Relies on mVisible matching the overlay's real state, because the flag is flipped after
        /// showing or hiding.
        /// </summary>
        public void toggleVisibility()
        {
            if (mVisible)
                mOverlayElement.Hide();
            else
                mOverlayElement.Show();
            mVisible = !mVisible;
        }
    }
}
