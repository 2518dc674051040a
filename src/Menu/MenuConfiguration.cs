/*
 * Routes menu input to a list of controls and to hotkey and hot-button actions. MouseDown gives
 * mouse capture to the first control, in add order, whose Pick accepts the point; capture ends at
 * the next MouseUp or MouseDown. Controls that want per-frame updates are kept in a second list
 * that Update prunes and CheckAddUpdate refills after input events. KeyPress and KeyDown go only
 * to the control set by SetKeyboardFocus, while KeyUp and MouseClick run the best-matching bound
 * action. A string-keyed indexer holds arbitrary shared data.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace Ceville.Menu
{
    class MenuConfiguration : IDisposable
    {
        private List<HotKey> hotKeys = new List<HotKey>();
        private List<HotButton> hotButtons = new List<HotButton>();

        /// <summary>
        /// Every added control in add order; the order decides which control wins when several pick
        /// the same point.
        /// </summary>
        List<IMenuControl> controls = new List<IMenuControl>();
        /// <summary>
        /// Subset of controls with WantsUpdates set; a control can leave it in Update and re-enter
        /// through CheckAddUpdate.
        /// </summary>
        private List<IMenuControl> updatingControls = new List<IMenuControl>();
        /// <summary>
        /// While set, every other control is told it may not react, through the last argument of
        /// Update and MouseMove.
        /// </summary>
        private IMenuControl mouseCapture = null;
        private IMenuControl keyboardFocus = null;
        private Dictionary<String, Object> data = new Dictionary<string, object>();

        public MenuConfiguration()
        { }

        public void AddHotkey(Keys key, Action action)
        {
            AddHotkey(key, Keys.None, action);
        }

        public void AddHotkey(Keys key, Keys modifier, Action action)
        {
            hotKeys.Add(new HotKey(key, modifier, action));
        }

        public void AddHotbutton(HotButton.Buttons button, Action action)
        {
            AddHotbutton(button, Keys.None, action);
        }

        public void AddHotbutton(HotButton.Buttons button, Keys modifier, Action action)
        {
            this.hotButtons.Add(new HotButton(button, modifier, action));
        }

        public void AddControl(IMenuControl control)
        {
            controls.Add(control);

            if (control.WantsUpdates)
            {
                updatingControls.Add(control);
            }
        }

        /// <summary>
        /// Capture and focus are cleared so no later event reaches a disposed control.
        /// </summary>
        public void DisposeControl(IMenuControl control)
        {
            controls.Remove(control);
            updatingControls.Remove(control);
            if (mouseCapture == control)
            {
                mouseCapture = null;
            }
            if (keyboardFocus == control)
            {
                keyboardFocus = null;
            }
            control.Dispose();
        }

        public void Update(float time, Point position, Keys modifier)
        {
            foreach (IMenuControl control in updatingControls)
            {
                // The last argument is true when nothing holds capture or this control holds it.
                control.Update(time, position, modifier, mouseCapture == null || control == mouseCapture);
            }

            // Pruning happens after the loop because removing from a List inside foreach would
            // throw InvalidOperationException.
            updatingControls.RemoveAll(c => !c.WantsUpdates);
        }

        public void MouseDown(Point position, Keys modifier)
        {
            if (mouseCapture != null)
            {
                // The old capture is released at (int.MinValue, int.MinValue) with no modifiers
                // before a new pick is made.
                mouseCapture.MouseUp(new Point(int.MinValue, int.MinValue), Keys.None);
                CheckAddUpdate(mouseCapture);
                mouseCapture = null;
            }

            // The first picking control wins and the search stops; if none picks, capture stays
            // null.
            foreach (IMenuControl control in controls)
            {
                if (control.Pick(position))
                {
                    control.MouseDown(position, modifier);
                    CheckAddUpdate(control);
                    mouseCapture = control;
                    return;
                }
            }
        }

        public void MouseUp(Point position, Keys modifier)
        {
            if (mouseCapture == null)
            {
                return;
            }

            mouseCapture.MouseUp(position, modifier);
            CheckAddUpdate(mouseCapture);
            mouseCapture = null;
        }

        /// <summary>
        /// A binding matches when all its button bits and all its modifier bits are present. The
        /// smaller Button value wins; for equal Button, a later binding replaces the held one when
        /// its Modifier is smaller or the held Modifier is Keys.None. Example: bindings (Left,
        /// None) then (Left, Shift) with Shift held both match, and the second wins because the
        /// held modifier was None.
        /// </summary>
        public void MouseClick(HotButton.Buttons button, Keys modifier)
        {
            Action action = null;
            Keys maxModifier = Keys.None;
            HotButton.Buttons maxButton = HotButton.Buttons.None;

            foreach (HotButton hotButton in hotButtons)
            {
                if ((button & hotButton.Button) == hotButton.Button && (modifier & hotButton.Modifier) == hotButton.Modifier)
                {
                    if (hotButton.Button <= maxButton || maxButton == HotButton.Buttons.None)
                    {
                        if (hotButton.Button != maxButton || (hotButton.Modifier < maxModifier || maxModifier == Keys.None))
                        {
                            maxButton = hotButton.Button;
                            maxModifier = hotButton.Modifier;
                            action = hotButton.Action;
                        }
                    }
                }
            }

            if (action != null)
            {
                action();
            }
        }

        public void MouseMove(Point position, Keys modifier)
        {
            foreach (IMenuControl control in controls)
            {
                control.MouseMove(position, modifier, mouseCapture == null || mouseCapture == control);
                CheckAddUpdate(control);
            }
        }

        /// <summary>
        /// KeyCode must match exactly and all binding modifier bits must be held; ties are broken
        /// as in MouseClick, so a Shift+X binding replaces a plain X binding when Shift is held.
        /// </summary>
        public void KeyUp(KeyEventArgs args)
        {
            Action action = null;
            Keys maxModifier = Keys.None;

            foreach (HotKey hotKey in hotKeys)
            {
                if (args.KeyCode == hotKey.Key &&
                    (args.Modifiers & hotKey.Modifier) == hotKey.Modifier)
                {
                    if (hotKey.Modifier < maxModifier || maxModifier == Keys.None)
                    {
                        maxModifier = hotKey.Modifier;
                        action = hotKey.Action;
                    }
                }
            }

            if (action != null)
            {
                action();
            }
        }

        public void KeyPress(KeyPressEventArgs args, Keys modifier)
        {
            if (keyboardFocus == null)
            {
                return;
            }

            keyboardFocus.KeyPress(args, modifier);
        }

        public void KeyDown(KeyEventArgs args)
        {
            if (keyboardFocus == null)
            {
                return;
            }

            keyboardFocus.KeyDown(args.KeyCode, args.Modifiers);
        }

        /// <summary>
        /// The Contains check stops a control from being listed twice, which would update it twice
        /// per frame.
        /// </summary>
        private void CheckAddUpdate(IMenuControl control)
        {
            if (control.WantsUpdates && !updatingControls.Contains(control))
            {
                updatingControls.Add(control);
            }
        }

        public void SetKeyboardFocus(IMenuControl control)
        {
            keyboardFocus = control;
        }

        /// <summary>
        /// Every control is disposed before the lists are emptied.
        /// </summary>
        public void Dispose()
        {
            foreach (IMenuControl control in controls)
            {
                control.Dispose();
            }

            controls.Clear();
            updatingControls.Clear();
            hotKeys.Clear();
        }

        public object this[string key]
        {
            // An unknown key throws KeyNotFoundException; the setter adds or overwrites.
            get { return data[key]; }
            set { data[key] = value; }
        }
    }

    /// <summary>
    /// Binds a key and the modifier bits it needs to an action; it is immutable after construction.
    /// </summary>
    class HotKey
    {
        private Keys key;
        private Keys modifier;
        private Action action;

        public HotKey(Keys key, Keys modifier, Action action)
        {
            this.key = key;
            this.modifier = modifier;
            this.action = action;
        }

        public Keys Key { get { return this.key; } }

        public Keys Modifier { get { return this.modifier; } }

        public Action Action { get { return action; } }
    }
}
