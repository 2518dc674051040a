/*
 * Menu scrollbar that maps an index from 0 to count-1 onto a vertical marker position inside a
 * track, built on the text button's overlay panel and click handling. The constructor creates the
 * track as a child of the inherited panel and the marker as a child of the track, and Dispose
 * removes them in reverse order. Mouse presses and drags turn a pixel y into an index, the scroll
 * methods step or jump it, and every route goes through the Index setter, which clamps, moves the
 * marker and raises IndexChanged. SetCount rescales the marker spacing whenever the number of
 * positions changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Mogre;
using Math = System.Math;

namespace Ceville.Menu
{
    class MenuScrollbar : MenuTextButton
    {
        private PanelOverlayElement sliderMarker;
        /// <summary>
        /// Marker top offsets in pixels, relative to the track, for index 0 and for the last index;
        /// the span between them is split into count-1 steps.
        /// </summary>
        int sliderMarkerMinY;
        int sliderMarkerMaxY;
        private PanelOverlayElement slider;

        private int count;
        private int index;
        /// <summary>
        /// Pixel distance between neighbouring index positions, or positive infinity while count is
        /// 1 or less.
        /// </summary>
        private float segmentHeight;
        /// <summary>
        /// Index saved at mouse-down so that a drag leaving the button can snap back to it.
        /// </summary>
        private int preClickIndex;

        public MenuScrollbar(String sliderMaterial, int sliderX, int sliderY, int sliderWidth, int sliderHeight,
                String sliderMarkerMaterial, int sliderMarkerX, int sliderMarkerMinY, int sliderMarkerMaxY, int sliderMarkerWidth, int sliderMarkerHeight,
                ushort zorder) : base( zorder )
        {
            this.sliderMarkerMinY = sliderMarkerMinY;
            this.sliderMarkerMaxY = sliderMarkerMaxY;

            // Starts with one position, so the marker sits at sliderMarkerMinY until SetCount is
            // called.
            this.count = 1;
            this.index = 0;
            UpdateSegmentWidth();

            slider = (PanelOverlayElement)OverlayManager.Singleton.CreateOverlayElement( "Panel", "Men/Slid" + instanceId );
            slider.MetricsMode = GuiMetricsMode.GMM_PIXELS;
            slider.MaterialName = sliderMaterial;
            slider.Left = (float)sliderX;
            slider.Top = (float)sliderY;
            slider.Width = (float)sliderWidth;
            slider.Height = (float)sliderHeight;
            slider.Show();
            panel.AddChild( slider );

            sliderMarker = (PanelOverlayElement)OverlayManager.Singleton.CreateOverlayElement( "Panel", "Men/SlidMark" + instanceId );
            sliderMarker.MetricsMode = GuiMetricsMode.GMM_PIXELS;
            sliderMarker.MaterialName = sliderMarkerMaterial;
            sliderMarker.Left = (float)sliderMarkerX;
            sliderMarker.Top = (float)sliderMarkerMinY;
            sliderMarker.Width = (float)sliderMarkerWidth;
            sliderMarker.Height = (float)sliderMarkerHeight;
            sliderMarker.Show();
            // Attached to the track, so the marker's Top is measured from the track's top.
            slider.AddChild( sliderMarker );
            return;
        }
        public override void Dispose()   
        {
            if( sliderMarker != null )
            {
                // The marker is the track's child, so it is detached and destroyed before the
                // track is.
                slider.RemoveChild( sliderMarker.Name );
                OverlayManager.Singleton.DestroyOverlayElement( sliderMarker );
                sliderMarker = null;
            }
            if( slider != null )
            {
                panel.RemoveChild( slider.Name );
                OverlayManager.Singleton.DestroyOverlayElement( slider );
                slider = null;
            }
            base.Dispose();
        }
        public override void MouseDown( Point position, Keys modifier )
        {
            this.preClickIndex = index;
            UpdateSliderMarkerPosition( position.Y );
            base.MouseDown( position, modifier );
            return;
        }
        public override void MouseMove( Point position, Keys modifier, bool mayReactToMouse )
        {
            bool lMouseInsideButton = base.MouseMoveWorker( position, modifier, mayReactToMouse );
            if( !this.clicked )
            {
                return;
            }
            // Dragging outside the button cancels the preview by restoring the index held before
            // the press.
            if( !lMouseInsideButton )
            {
                this.Index = this.preClickIndex;
                return;
            }
            UpdateSliderMarkerPosition( position.Y );
            return;
        }

        private void UpdateSliderMarkerPosition( int y )
        {
            // Screen y of the marker's centre at index 0: half the marker height plus its minimum
            // offset plus the track and panel tops.
            float lTopOffset = sliderMarker.Height / 2 + sliderMarkerMinY + slider.Top + panel.Top;

            // Adding half a segment before truncating picks the nearest position; e.g. min 0, max
            // 100 and count 5 give segmentHeight 25, and with offset 125 a click at y=140 gives
            // (140-125+12.5)/25 = 1.1, so index 1. Out-of-range results are clamped by the setter.
            this.Index = count <= 1 ? 0 : (int)( ( y - lTopOffset + segmentHeight / 2 ) / segmentHeight );
        }

        public int Index {
            get {
                return index;
            }
            set {
                // The equality test runs before clamping, so an out-of-range value that clamps to
                // the current index still rewrites the marker position and raises the event.
                if( index == value )
                {
                    return;
                }

                if( value < 0 )
                {
                    index = 0;
                }
                else if ( value >= count ) {
                    index = this.count - 1;
                }
                else {
                    index = value;
                }

		        // The count guard avoids multiplying 0 by infinity, which would give NaN.
		        sliderMarker.Top = sliderMarkerMinY + ( count <= 1 ? 0 : index * segmentHeight );

                if( indexChangedEvent != null )
                {
                    indexChangedEvent( index );
                }
            }
        }
        public void SetCount( int count )
        {
            this.count = count;

            UpdateSegmentWidth();

            int lOldIndex = this.index;
            // Resetting to 0 first makes the setter see a change, so the marker is re-placed with
            // the new spacing and listeners are told; e.g. old index 7 with new count 5 becomes 4.
            // A result of 0 returns early, which is harmless because index 0 always sits at the
            // minimum offset.
            this.index = 0;
            this.Index = Math.Min( this.count - 1, lOldIndex );
            return;
        }

        private void UpdateSegmentWidth()
        {
            if( count <= 1 )
            {
                segmentHeight = Single.PositiveInfinity;
                return;
            }
            segmentHeight = ( sliderMarkerMaxY - sliderMarkerMinY ) / (float)( count - 1 );
            return;
        }

        /// <summary>
        /// Private backing delegate raised by the Index setter; the public IndexChanged accessors
        /// only add and remove handlers on it.
        /// </summary>
        private event Action<int> indexChangedEvent;
        public event Action<int> IndexChanged
        {
            add
            {
                indexChangedEvent += value;
            }
            remove
            {
                indexChangedEvent -= value;
            }
        }

        public void Scroll( int offset )
        {
            Index += offset; 
            return;
        }
        public void ScrollToTop()
        {
            Index = 0;
            return;
        }
        public void ScrollToBottom()
        {
            Index = count - 1;
            return;
        }
        public void ScrollDown()
        {
            // Steps three positions at a time; the setter clamps at the last position, and nothing
            // happens when already there.
            if( index < count - 1 )
            {
                Index += 3;
            }
            return;
        }
        public void ScrollUp()
        {
            if( index > 0 )
            {
                Index -= 3;
            }
            return;
        }

    }
}
