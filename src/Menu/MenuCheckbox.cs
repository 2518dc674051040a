/*
 * A text button that also draws a checkbox marker, whose material switches between the empty and
 * the filled image as a boolean flips. Releasing the mouse over the button toggles the value,
 * whatever modifier keys are held. The Status setter does nothing when the value is unchanged.
 * Otherwise it swaps the marker material through the base class's SetMarker, and then raises
 * StatusChanged. Marker offsets can be set before the marker exists; they are stored and used when
 * the marker is first created.
 */
using System;
using System.Windows.Forms;
using Mogre;

namespace Ceville.Menu
{
    class MenuCheckbox : MenuTextButton
    {
        string materialEmpty, materialFilled;
        bool status;
        int checkboxOffsetX, checkboxOffsetY;
        int checkboxWidth, checkboxHeight;

        public MenuCheckbox(string caption, ColourValue color, FontInfo font, string materialEmpty, string materialFilled, int checkboxWidth, int checkboxHeight, ushort zorder)
            : base(caption, color, font, zorder)
        {
            this.materialEmpty = materialEmpty;
            this.materialFilled = materialFilled;
            this.checkboxWidth = checkboxWidth;
            this.checkboxHeight = checkboxHeight;

            // Force an initial status change so that the marker gets created.
            status = true;
            // No handler can be attached yet, so this first assignment creates the marker but
            // raises no StatusChanged.
            Status = false;
            // The modifier Keys.None matches every modifier state, because (modifier & 0) == 0, so
            // every release over the button toggles.
            this.AddAction(Keys.None,Toggle);
            
        }

        public void SetCheckboxPosition(int x, int y)
        {
            checkboxOffsetX = x;
            checkboxOffsetY = y;

            if (marker == null)
                // Waiting for the first Status assignment call, which will initiate marker creation.
                return;

            // Once the marker exists, it is moved at once; the stored offsets also keep later
            // SetMarker calls at this spot.
            marker.Left = x;
            marker.Top = y;
        }

        public void Toggle()
        {
            Status = !status;
        }

        public bool Status
        {
            get { return status; }
            set
            {
                // Assigning the current value returns early, so no marker update and no event
                // happen.
                if (status == value)
                    return;

                status = value;
                // SetMarker reuses the existing marker panel and only changes its material,
                // position and size.
                SetMarker(status ? materialFilled : materialEmpty,
                          checkboxOffsetX, checkboxOffsetY, checkboxWidth, checkboxHeight);

                // Handlers run after the marker already shows the new state, and receive that new
                // value.
                if(statusChangedEvent != null)
                    statusChangedEvent(this, status);
            }
        }

        /// <summary>
        /// This is the private backing delegate; StatusChanged exposes only add and remove.
        /// </summary>
        event Action<MenuCheckbox, bool> statusChangedEvent;
        public event Action<MenuCheckbox, bool> StatusChanged
        {
            add { statusChangedEvent += value; }
            remove { statusChangedEvent -= value; }
        }
    }
}
