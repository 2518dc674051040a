/*
 * Binds a mouse button or wheel direction, together with a keyboard modifier, to an action. All
 * three values are fixed at construction and exposed read-only.
 */
using System;
using System.Windows.Forms;

namespace Ceville.Menu
{
    class HotButton
    {
        /// <summary>
        /// Each member is a distinct power of two, so several buttons can be combined in one value;
        /// None is zero and there is no left-button member.
        /// </summary>
        [Flags]
        public enum Buttons
        {
            None = 0,
            Middle = 2,
            Right = 4,
            XButton1 = 8,
            XButton2 = 16,
            WheelUp =   32,
            WheelDown = 64
        }

        private HotButton.Buttons button;
        private Keys modifier;
        private Action action;
        
        public HotButton(HotButton.Buttons button, Keys modifier, Action action)
        {
            this.button = button;
            this.modifier = modifier;
            this.action = action;
        }
        
        public HotButton.Buttons Button { get { return this.button; } }
        public Keys Modifier { get { return this.modifier; } }
        public Action Action { get { return this.action; } }
    }
}
