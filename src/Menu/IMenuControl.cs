using System;
using System.Drawing;
using System.Windows.Forms;

namespace Ceville.Menu
{
    /// <summary>
    /// A control on a menu page. MenuConfiguration hands it the mouse in menu pixels, the keys
    /// while it has the keyboard focus, and the time while it wants updates.
    /// </summary>
    interface IMenuControl : IDisposable
    {
        /// <summary>
        /// mayReactToMouse is false while another control holds the mouse capture.
        /// </summary>
        void Update(float time, Point position, Keys modifier, bool mayReactToMouse);
        void MouseDown(Point position, Keys modifier);
        void MouseUp(Point position, Keys modifier);
        void MouseMove(Point position, Keys modifier, bool mayReactToMouse);
        bool Pick(Point position);
        bool WantsUpdates { get; }
        void KeyPress(KeyPressEventArgs args, Keys modifier);
        void KeyDown(Keys key, Keys modifier);
    }
}
