/*
 * Event argument types for the GUI: a base class with a handled flag that starts false, a
 * widget-carrying variant, and mouse, button-state and time variants built on them.
 */
using System;
using Mogre;

namespace MQuickGUI
{
    public class EventArgs
    {
        public bool handled = false;
    }

    public class WidgetEventArgs : EventArgs
    {
        public Widget widget;

        public WidgetEventArgs(Widget w)
        {
            widget = w;
        }
    }

    public class MouseEventArgs : WidgetEventArgs
    {
        public Vector2 position;
        public Vector2 moveDelta;
        /// <summary>
        /// Mouse payload fields are public and left at their defaults by the constructor, so the
        /// event raiser must fill them.
        /// </summary>
        public float wheelChange;

        public MouseEventArgs(Widget w)
            : base(w)
        {
        }
    }

    public class ButtonStateEventArgs : WidgetEventArgs
    {
        public ButtonStateEventArgs(Widget w)
            : base(w)
        {

        }
    }

    public class TimeEventArgs : EventArgs
    {
        public float time;

        public TimeEventArgs(float f)
        {
            time = f;
        }
    }
}
