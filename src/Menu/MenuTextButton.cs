/*
 * A clickable overlay panel with an optional caption and an optional marker, built on Ogre
 * overlays through Mogre. The constructor creates a panel named with a per-instance number, gives
 * it a cloned material, and adds it to the default overlay. The text and the marker are child
 * elements created lazily. The mouse handlers only set a target transparency or colour factor.
 * Each Update call then moves the current value toward that target at a fixed rate, and
 * WantsUpdates reports whether it is still moving. MouseUp over the panel runs one registered
 * action picked by the held modifiers. Dispose releases the text, the marker, the panel and the
 * material.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Mogre;
using Math = System.Math;
using Ceville.GameObjects;

namespace Ceville.Menu
{
    /// <summary>
    /// Note regarding instance IDs: arise because Ogre::OverlayManager verifies that
    /// no two objects have the same name (not overridable, it's a C++ exception).
    /// We've had problems with this in the past, but this works for now.
    /// </summary>
    class MenuTextButton : IMenuControl, IDisposable
    {
        public static float ALPHA_DEFAULT = 0.0f;
        public static float ALPHA_HOVER = 0.15f;
        public static float ALPHA_MOUSEDOWN = 0.25f;
        /// <summary>
        /// These are used instead of the alpha values when colourFade is set; Update maps the
        /// colour factor 0, 0.5 and 1 onto these three colours.
        /// </summary>
        public static ColourValue COLOUR_DEFAULT = new ColourValue(0.7f, 0.7f, 0.7f);
        public static ColourValue COLOUR_HOVER = new ColourValue(0.85f, 0.85f, 0.85f);
        public static ColourValue COLOUR_MOUSEDOWN = new ColourValue(1.0f, 1.0f, 1.0f);
        public static float FULL_BLEND_TIME = 1.0f; // Seconds for a change from ALPHA_DEFAULT to ALPHA_MOUSEDOWN.
        public static float FULL_COLOUR_BLEND_TIME = 0.25f; // Seconds for a change from COLOUR_DEFAULT to COLOUR_MOUSEDOWN.

        protected PanelOverlayElement panel;
        MaterialPtr panelMaterial;
        GpuProgramParametersSharedPtr panelMaterialFpp;
        protected PanelOverlayElement marker;
        protected TextAreaOverlayElement text;
        FontInfo font;
        bool colourFade;

        /// <summary>
        /// Incremented once per constructed button and never decreased, so every button's element
        /// names carry a distinct suffix.
        /// </summary>
        static int instanceCounter = 0;
        protected int instanceId;

        /// <summary>
        /// Each entry pairs the set of modifier keys that must all be held with its callback;
        /// MouseUp runs at most one of them.
        /// </summary>
        List<KeyValuePair<Keys, Action>> actions = new List<KeyValuePair<Keys, Action>>();
        protected bool clicked;
        float currentAlpha = ALPHA_DEFAULT, targetAlpha = ALPHA_DEFAULT;
        /// <summary>
        /// minY and maxY bound the vertical hit range used by Pick; SetPosition and SetDimensions
        /// reset them to the panel's extent.
        /// </summary>
        float currentColourFactor = 0, targetColourFactor = 0, minY, maxY;

        /// <summary>
        /// Passing no caption and no font means no text element is created here.
        /// </summary>
        public MenuTextButton(ushort zorder) : this(null, ColourValue.White, null, zorder) { }
        public MenuTextButton(string caption, ColourValue color, FontInfo font, ushort zorder) : this(caption, color, font, null, false, zorder) { }
        public MenuTextButton(string caption, ColourValue color, FontInfo font, string texture, ushort zorder) : this(caption, color, font, texture, false, zorder) { }

        /// <summary>
        /// Constructs a new MenuTextButton.
        /// </summary>
        /// <param name="caption">The button's caption. Can be null for no text. (Or just call MakeText later on)</param>
        /// <param name="color">The color of the text.</param>
        /// <param name="font">Font name and metrics.</param>
        /// <param name="texture">A texture to be blended with the button's background. Can be null.</param>
        /// <param name="zorder">Controls which overlay objects render above which others.</param>
        public MenuTextButton(string caption, ColourValue color, FontInfo font, string texture, bool colourFade, ushort zorder)
        {
            this.font = font;
            this.colourFade = colourFade;

            // Create background panel.
            instanceId = instanceCounter++;
            // The prefix differs from the text and marker prefixes, so the three elements of one
            // button never share a name.
            panel = (PanelOverlayElement)OverlayManager.Singleton.CreateOverlayElement("Panel", "Men/MTBP" + instanceId);
            panel.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
            panel.Show();
            OverlayFacet.AddToDefaultOverlay(panel, zorder);

            // Set background-specific material thing.
            panelMaterial = MogreMaterialTrustee.ClonedMaterial(ModeMenu2.BASE_MATERIAL);
            // A null texture falls back to a fixed default decal.
            panelMaterial.GetTechnique(0).GetPass(0).GetTextureUnitState("DecalTexture").SetTextureName(texture ?? "black4x4_dup.dds");
            // This parameter handle is what SetAlpha and SetColour write to, in the constructor
            // and in each Update.
            panelMaterialFpp = Ogre.GetMaterialAlphaFPP(panelMaterial.Name);
            panel.MaterialName = panelMaterial.Name;

            // colourFade is fixed for the button's lifetime and decides whether alpha or colour is
            // animated.
            if (!colourFade)
                Ogre.SetAlpha(panelMaterialFpp, currentAlpha);
            else
                Ogre.SetColour(panelMaterialFpp, MenuTextButton.COLOUR_DEFAULT);

            marker = null;

            // Text is made here only when both a caption and a font are given; MakeText reads
            // font.Name, so the later lazy paths also need a font.
            if (caption != null && font != null)
                MakeText(caption, color);
        }

        void MakeText(string caption, ColourValue colour)
        {
            text = (TextAreaOverlayElement)OverlayManager.Singleton.CreateOverlayElement("TextArea", "Men/MTBT" + instanceId);
            text.Colour = colour;
            text.Caption = caption;
            text.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
            text.FontName = font.Name;
            text.CharHeight = font.CharHeight;
            text.Height = font.CharHeight;
            text.SpaceWidth = font.SpaceWidth;
            text.Show();
            panel.AddChild(text);

            // Sizes the new text to fill the panel from its offset.
            SetTextDimensions();
        }

        public virtual void Dispose()
        {
            // Exceptions are caught and printed, so Dispose does not throw; each released field is
            // set to null, so a second call skips what is already gone.
            try
            {
                if (text != null)
                {
                    panel.RemoveChild(text.Name);
                    OverlayManager.Singleton.DestroyOverlayElement(text);
                    text.Dispose();
                    text = null;
                }

                if (marker != null)
                {
                    ClearMarker();
                }

                if (panel != null)
                {
                    OverlayFacet.RemoveFromParentOverlay(panel);
                    OverlayManager.Singleton.DestroyOverlayElement(panel);
                    panel.Dispose();
                    panel = null;

                    // The cloned material goes back to the same trustee that supplied it in the
                    // constructor.
                    MogreMaterialTrustee.ReturnMaterial(panelMaterial);
                    panelMaterial = null;
                    panelMaterialFpp = null;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception during MenuTextButton.Dispose: " + e.ToString());
            }
        }

        // Sets, replaces or creates a marker.
        public void SetMarker(string material, int x, int y, int width, int height)
        {
            // Only the first call creates the panel; later calls keep it and just change the
            // material, position and size.
            if (marker == null)
            {
                marker = (PanelOverlayElement)OverlayManager.Singleton.CreateOverlayElement("Panel", "Men/MTBM" + instanceId);
                marker.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
                marker.Show();
                panel.AddChild(marker);
            }

            marker.MaterialName = material;
            marker.SetPosition(x, y);
            marker.SetDimensions(width, height);
        }

        public void ClearMarker()
        {
            // Does nothing when there is no marker, which makes repeated calls harmless.
            if (marker == null)
                return;

            panel.RemoveChild(marker.Name);
            OverlayManager.Singleton.DestroyOverlayElement(marker);
            marker = null;
        }

        public void SetUV(float u1, float v1, float u2, float v2)
        {
            panel.SetUV(u1, v1, u2, v2);
        }

        public void SetPosition(int x, int y)
        {
            panel.Left = x;
            panel.Top = y;

            // This overwrites any SetYSensitivity range; for example, Top 100 and Height 40 give a
            // hit range of 100 to 140.
            minY = panel.Top;
            maxY = panel.Top + panel.Height;
        }

        public void SetPosition(int x, int y, int width, int height)
        {
            // Position comes first so that SetDimensions computes the hit range from the new top.
            SetPosition(x, y);
            SetDimensions(width, height);
        }

        public void SetDimensions(int width, int height)
        {
            panel.Width = width;
            panel.Height = height;

            minY = panel.Top;
            maxY = panel.Top + panel.Height;

            SetTextDimensions();
        }

        public void SetTextOffset(int x, int y)
        {
            // With no text yet, an empty white caption is created, so an offset can be set before
            // any caption.
            if (text == null)
                MakeText(string.Empty, ColourValue.White);

            text.Left = x;
            text.Top = y;

            SetTextDimensions();
        }

        /// <summary>
        /// This narrows or widens only the vertical hit range; the horizontal bounds still come
        /// from the panel, and the next SetPosition or SetDimensions resets the range.
        /// </summary>
        public void SetYSensitivity(int minY, int maxY)
        {
            this.minY = minY;
            this.maxY = maxY;
        }

        private void SetTextDimensions()
        {
            if (text == null)
                return;
            // The text fills the rest of the panel; for example, width 200 and text Left 20 give a
            // text width of 180.
            text.Width = panel.Width - text.Left;
            text.Height = panel.Height - text.Top;
        }

        public void AddAction(Keys modifier, Action action)
        {
            actions.Add(new KeyValuePair<Keys, Action>(modifier, action));
        }

        public void ClearActions()
        {
            actions.Clear();
        }

        public string Text
        {
            get { return text == null ? null : text.Caption; }
            set
            {
                // A caption set before any text exists gets white text.
                if (text == null)
                    MakeText(value, ColourValue.White);
                else
                    text.Caption = value;
            }
        }

        public ColourValue Color
        {
            set
            {
                // Setting a colour before any text exists creates an empty caption in that colour.
                if (text == null)
                    MakeText("", value);
                else
                    text.Colour = value;
            }
        }

        public FontInfo Font
        {
            get { return font; }
        }

        public float MaxTextWidth
        {
            // This reads the width that SetTextDimensions derives from the panel and the text
            // offset.
            get { return text.Width; }
        }

        public virtual void Update(float time, Point position, Keys modifier, bool mayReactToMouse)
        {
            if (colourFade)
            {
                // The factor steps by time / FULL_COLOUR_BLEND_TIME toward the target: from 0
                // toward 1 with time 0.1 it becomes 0.4. When moving down, the outer Min with the
                // target jumps straight to the target.
                currentColourFactor = Math.Max(0, Math.Min(1, Math.Min(targetColourFactor, currentColourFactor + Math.Sign(targetColourFactor - currentColourFactor) * time / MenuTextButton.FULL_COLOUR_BLEND_TIME)));
                // With a factor of 0.25 this gives half the default colour plus half the hover
                // colour; with 0.75 it gives half the hover colour plus half the mouse-down
                // colour.
                if (currentColourFactor < 0.5)
                    // colour is somewhere between COLOUR_DEFAULT [0.0] and COLOUR_HOVER [0.5]
                    Ogre.SetColour(panelMaterialFpp, COLOUR_DEFAULT * (.5f - currentColourFactor) * 2 + COLOUR_HOVER * currentColourFactor * 2);
                else
                    // colour is somewhere between COLOUR_HOVER [0.5] and COLOUR_MOUSEDOWN [1.0]
                    Ogre.SetColour(panelMaterialFpp, COLOUR_HOVER * (1 - currentColourFactor) * 2 + COLOUR_MOUSEDOWN * (currentColourFactor - .5f) * 2);
            }
            else
            {
                // Same stepping for alpha: from 0 toward 0.25 with time 0.1 it becomes 0.1, then
                // 0.2, then it is capped at 0.25.
                currentAlpha = Math.Max(0, Math.Min(1, Math.Min(targetAlpha, currentAlpha + Math.Sign(targetAlpha - currentAlpha) * time / MenuTextButton.FULL_BLEND_TIME)));
                float panelAlpha = currentAlpha;
                Ogre.SetAlpha(panelMaterialFpp, panelAlpha);
            }
        }

        public virtual void MouseDown(Point position, Keys modifier)
        {
            // The pick position is not checked here, so the caller decides which button receives
            // the press.
            clicked = true;
            targetAlpha = MenuTextButton.ALPHA_MOUSEDOWN;
            targetColourFactor = 1;
        }

        public virtual void MouseUp(Point position, Keys modifier)
        {
            clicked = false;
            // Hover is judged at release, so pressing and then moving off the button runs no
            // action.
            bool hover = Pick(position);
            targetAlpha = hover ? ALPHA_HOVER : ALPHA_DEFAULT;
            targetColourFactor = hover ? .5f : 0;

            if (!hover)
                return;

            Action action = null;
            Keys xModifier = Keys.None;

            // An entry matches when all of its keys are held. Any later match replaces a Keys.None
            // choice; otherwise a smaller key value wins. With (None, A) and (Shift, B), holding
            // Shift runs B and holding nothing runs A.
            foreach (var kv in actions)
            {
                if ((modifier & kv.Key) == kv.Key) // (kv.Key is wholly contained within modifier)
                {
                    if (kv.Key < xModifier || xModifier == Keys.None)
                    {
                        xModifier = kv.Key;
                        action = kv.Value;
                    }
                }
            }

            // Nothing runs when no entry matches the held modifiers.
            if (action != null)
                action();
        }

        public virtual void MouseMove(Point position, Keys modifier, bool mayReactToMouse)
        {
            // The shared worker returns the hover result, which subclasses can use.
            MouseMoveWorker(position, modifier, mayReactToMouse);
        }

        /// <summary>
        /// The base button ignores the keyboard; subclasses may override.
        /// </summary>
        public virtual void KeyDown(Keys key, Keys modifier)
        {
        }

        public virtual void KeyPress(KeyPressEventArgs args, Keys modifier)
        {
        }

        protected bool MouseMoveWorker(Point position, Keys modifier, bool mayReactToMouse)
        {
            // When the button may not react to the mouse, it fades back to its default look.
            if (!mayReactToMouse)
            {
                targetAlpha = ALPHA_DEFAULT;
                targetColourFactor = 0;
                return false;
            }

            bool hover = Pick(position);

            if (!hover)
            {
                targetAlpha = ALPHA_DEFAULT;
                targetColourFactor = 0;
                return false;
            }

            // A button that is still pressed keeps the mouse-down look while the pointer stays
            // over it.
            targetAlpha = clicked ? MenuTextButton.ALPHA_MOUSEDOWN : MenuTextButton.ALPHA_HOVER;
            targetColourFactor = clicked ? 1 : .5f;
            return true;
        }

        public virtual bool Pick(Point position)
        {
            // The bounds are inclusive: Left 10 and Width 100 accept x from 10 to 110; the
            // vertical test uses minY and maxY, not the panel.
            return position.X >= panel.Left && position.X <= panel.Left + panel.Width &&
                   position.Y >= minY && position.Y <= maxY;
        }

        /// <summary>
        /// Indicates whether or not Update() changes the object's appearance when called. Can be used to determine
        /// wheter to stop a ModeMenu2 instance from updating its objects.
        /// </summary>
        public virtual bool WantsUpdates { get { return (!colourFade && currentAlpha != targetAlpha) || (colourFade && currentColourFactor != targetColourFactor); } }
    }
}
