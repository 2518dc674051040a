/*
 * Builds a clickable overlay button from an icon element and an optional hover element, attached
 * either to a named container or to the default overlay. Hovering crossfades the two: Enter and
 * Leave set a blend target and turn advancing on, and each Advance step moves the blend factor
 * toward that target and pushes it into the icon and hover shader alpha. When the target is
 * reached, Advance only raises a flag, and the next Pick call takes the button out of the
 * advancing set. Pick tests the mouse against a shrunken, shifted rectangle of the icon, and
 * MouseUp forwards to a handler the caller supplies.
 */
using System;
using Mogre;
using Math = System.Math;
using System.Windows.Forms;
using System.Runtime.Serialization;

namespace Ceville.GameObjects
{
    /// <summary>
    /// Only the id survives serialization; the overlay elements, handler and positioning settings
    /// are not saved.
    /// </summary>
    [Serializable]
    public class Button : BaseFacet, IPickableFacet, IGuiFacet, IAdvancingFacet, ISerializable
    {
        /// <summary>
        /// Blend units per second: at 15, a full change from 0 to 1 takes about a fifteenth of a
        /// second.
        /// </summary>
        public const float HIGHLIGHT_FULL_BLEND_SPEED = 15f;

        /// <summary>
        /// 0 shows only the icon and 1 only the hover element; Advance clamps it to 0..1.
        /// </summary>
        public float blendFactor;
        /// <summary>
        /// Set to 1 by Enter and to 0 by Leave; Advance moves blendFactor toward it.
        /// </summary>
        public float blendTarget;

        private OverlayElement icon;
        private OverlayElement hover;
        private OverlayContainer container;

        /// <summary>
        /// Shader parameters whose alpha SetBlendFactor writes; they stay null when the element has
        /// no material, and then no alpha is set for it.
        /// </summary>
        private GpuProgramParametersSharedPtr iconFpp;
        private GpuProgramParametersSharedPtr hoverFpp;

        private bool pickable = true;
        private bool isHovering = false;
        /// <summary>
        /// Picking uses a rectangle of the icon size times these factors, shifted by the two
        /// offsets.
        /// </summary>
        private float heightFactor;
        private float widthFactor;
        private float leftOffset;
        private float topOffset;
        /// <summary>
        /// Subtracted in Pick's distance, so a larger value gives a smaller distance.
        /// </summary>
        private int zOrderOffset;
        /// <summary>
        /// Dispose destroys the overlay elements only when this is true; otherwise it only detaches
        /// them.
        /// </summary>
        private bool myOverlayElements = false;
        private bool semiTransparent = false;
        private MouseUpDelegate mouseUpHandler = null;
        private bool advancing = true;
        /// <summary>
        /// Raised by Advance when the blend is done; Pick acts on it and clears it.
        /// </summary>
        private bool stopAdvancing = false;

        public int ZOrderOffset
        {
            set
            {
                zOrderOffset = value;
            }
        }

        /// <summary>
        /// All constructors chain to the last one: without a zorder they use 30, and without a
        /// container they attach to the default overlay.
        /// </summary>
        public Button(String id, String iconOverlay, String hoverOverlay) :
            this(id, iconOverlay, hoverOverlay, null, 30) { }

        public Button(String id, String iconOverlay, String hoverOverlay, ushort zorder) :
            this(id, iconOverlay, hoverOverlay, null, zorder) { }

        public Button(String id, OverlayElement iconOverlay, OverlayElement hoverOverlay, String containerId) :
            this(id, iconOverlay, hoverOverlay, containerId, 30) { }

        /// <summary>
        /// The icon element must not be null; a null hover element is passed on as a null name,
        /// which gives a button with no hover element.
        /// </summary>
        public Button(String id, OverlayElement iconOverlay, OverlayElement hoverOverlay, String containerId, ushort zorder) :
            this(id, iconOverlay.Name, hoverOverlay == null ? null : hoverOverlay.Name, containerId, zorder) { }

        public Button(String id, String iconOverlay, String hoverOverlay, String containerId) :
            this(id, iconOverlay, hoverOverlay, containerId, 30) { }

        public Button(String id, String iconOverlay, String hoverOverlay, String containerId, ushort zorder)
            : base(id)
        {
            // Elements are looked up by name, so they must already exist in the overlay manager.
            this.icon = OverlayManager.Singleton.GetOverlayElement(iconOverlay);
            if (hoverOverlay != null)
            {
                this.hover = OverlayManager.Singleton.GetOverlayElement(hoverOverlay);
            }
            if (containerId != null)
            {
                // The cast requires the named element to be a container.
                this.container = (OverlayContainer)OverlayManager.Singleton.GetOverlayElement(containerId);
            }

            if(container != null) {
                container.AddChild(this.icon);
            } else {
                // zorder is used only when there is no container.
                OverlayFacet.AddToDefaultOverlay(this.icon, zorder);
            }
            if (hoverOverlay != null)
            {
                if (container != null)
                {
                    container.AddChild(this.hover);
                }
                else
                {
                    OverlayFacet.AddToDefaultOverlay(this.hover, zorder);
                }
            }
            // Alpha parameters are fetched only for elements that have a material.
            if(this.icon.MaterialName != string.Empty) {
                this.iconFpp = Ogre.GetAlphaFPP(iconOverlay);
            }
            if (hoverOverlay != null && this.hover.MaterialName != string.Empty)
            {
                this.hoverFpp = Ogre.GetAlphaFPP(hoverOverlay);
            }
            this.heightFactor = 0.75F;
            this.widthFactor = 0.75F;
            // With the default factor 0.75, an icon 100 wide and 40 high gets a picking box 75 by
            // 30, shifted 25 right and 10 down.
            this.leftOffset = this.icon.Width * this.widthFactor / 3F;
            this.topOffset = this.icon.Height * this.heightFactor / 3F;
            // blendFactor is still 0 here, so the icon starts fully opaque and the hover element
            // fully transparent.
            SetBlendFactor();
        }

        // ____________________________________________________________________

        public void PositionSmart(float x, float y, int position)
        {
            // top, center, bottom => 0, 1, 2
            int topbottom = position / 3;

            // position is a 3 by 3 grid code: position / 3 picks top, middle or bottom and
            // position % 3 picks left, centre or right. The icon is aligned inside the configured
            // screen size (the calls pass 768 and 1024), and x and y are added on top. For
            // example, position 7 with height 768 and an icon 68 high adds 700 to y and centres x;
            // row or column values above 2 add nothing.
            switch (topbottom)
            {
                case 1:
                    y += (Data.Config.Float["graphic", "height", 768] - this.icon.Height) / 2;
                    break;
                case 2:
                    y += Data.Config.Float["graphic", "height", 768] - this.icon.Height;
                    break;
            }

            // left, center, right
            int leftright = position % 3;

            switch (leftright)
            {
                case 1:
                    x += (Data.Config.Float["graphic", "width", 1024] - this.icon.Width) / 2;
                    break;
                case 2:
                    x += Data.Config.Float["graphic", "width", 1024] - this.icon.Width;
                    break;
            }
            // The hover element always gets the same corner as the icon, so the two overlap during
            // the crossfade.
            this.icon.Left = x;
            this.icon.Top = y;
            if (this.hover != null)
            {
                this.hover.Left = x;
                this.hover.Top = y;
            }
        }
        /// <summary>
        /// Same grid as PositionSmart, but the icon is aligned inside its parent element, so it
        /// must already have a parent.
        /// </summary>
        public void PositionSmartParent(float x, float y, int position)
        {
            // top, center, bottom => 0, 1, 2
            int topbottom = position / 3;

            switch (topbottom)
            {
                case 1:
                    y += (this.icon.Parent.Height - this.icon.Height) / 2;
                    break;
                case 2:
                    y += this.icon.Parent.Height - this.icon.Height;
                    break;
            }

            // left, center, right
            int leftright = position % 3;

            switch (leftright)
            {
                case 1:
                    x += (this.icon.Parent.Width - this.icon.Width) / 2;
                    break;
                case 2:
                    x += this.icon.Parent.Width - this.icon.Width;
                    break;
            }
            this.icon.Left = x;
            this.icon.Top = y;
            if (this.hover != null)
            {
                this.hover.Left = x;
                this.hover.Top = y;
            }
        }

        /// <summary>
        /// Same grid, but it adds half or the whole screen size without subtracting the icon size,
        /// so it places the icon's top-left corner: position 8 puts that corner at the bottom-right
        /// of the screen, and x and y shift it from there.
        /// </summary>
        public void Position(float x, float y, int position)
        {
            // top, center, bottom => 0, 1, 2
            int topbottom = position / 3;

            switch (topbottom)
            {
                case 1:
                    y += Data.Config.Float["graphic", "height", 768] / 2;
                    break;
                case 2:
                    y += Data.Config.Float["graphic", "height", 768];
                    break;
            }

            // left, center, right
            int leftright = position % 3;

            switch (leftright)
            {
                case 1:
                    x += Data.Config.Float["graphic", "width", 1024] / 2;
                    break;
                case 2:
                    x += Data.Config.Float["graphic", "width", 1024];
                    break;
            }
            this.icon.Left = x;
            this.icon.Top = y;
            if (this.hover != null)
            {
                this.hover.Left = x;
                this.hover.Top = y;
            }
        }

        // ____________________________________________________________________

        public bool IsHovering
        {
            get
            {
                return this.isHovering;
            }
        }

        public float TopOffset
        {
            get
            {
                return this.topOffset;
            }
            set
            {
                this.topOffset = value;
            }
        }

        public float LeftOffset
        {
            get
            {
                return this.leftOffset;
            }
            set
            {
                this.leftOffset = value;
            }
        }

        public float HeightFactor
        {
            get
            {
                return this.heightFactor;
            }
            set
            {
                this.heightFactor = value;
            }
        }

        public float WidthFactor
        {
            get
            {
                return this.widthFactor;
            }
            set
            {
                this.widthFactor = value;
            }
        }

        // ____________________________________________________________________

        public void Show()
        {
            // The null checks are needed because Dispose clears both elements.
            if (this.icon != null)
            {
                this.icon.Show();
            }
            if (this.hover != null)
            {
                this.hover.Show();
            }
        }

        public void Hide()
        {
            if (this.icon != null)
            {
                this.icon.Hide();
            }
            if (this.hover != null)
            {
                this.hover.Hide();
            }
        }

        // ____________________________________________________________________

        public override void Dispose()
        {
            try
            {
                if (this.icon != null)
                {
                    if (this.container != null)
                    {
                        // A zero native pointer means the container has no native object, so
                        // removal is skipped.
                        if (this.container.NativePtr != (IntPtr)0)
                        {
                            this.container.RemoveChild(this.icon.Name);
                        }
                    }
                    else
                    {
                        // Without a container the element was added to the default overlay, so it
                        // is taken out of its parent overlay.
                        OverlayFacet.RemoveFromParentOverlay(this.icon);
                    }
                    if (this.myOverlayElements)
                    {
                        Console.WriteLine("Destroying " + this.icon.Name);
                        OverlayManager.Singleton.DestroyOverlayElement(this.icon);
                    }
                    // Clearing the field makes a second Dispose skip this element.
                    this.icon = null;
                }
                if (this.hover != null)
                {
                    if (this.container != null)
                    {
                        if (this.container.NativePtr != (IntPtr)0)
                        {
                            this.container.RemoveChild(this.hover.Name);
                        }
                    }
                    else
                    {
                        OverlayFacet.RemoveFromParentOverlay(this.hover);
                    }
                    if (this.myOverlayElements)
                    {
                        Console.WriteLine("Destroying " + this.hover.Name);
                        OverlayManager.Singleton.DestroyOverlayElement(this.hover);
                    }
                    this.hover = null;
                }
            }
            catch (Exception e)
            {
                // An exception while detaching stops the rest of disposal, including the hover
                // element when the icon step failed, and is only printed; a failure while printing
                // is swallowed as well.
                try
                {
                    Console.WriteLine("Error when disposing Button: " + e.ToString());
                }
                catch (Exception)
                {
                }
            }
        }
        public bool MyOverlayElements
        {
            set
            {
                this.myOverlayElements = value;
            }
        }

        // ____________________________________________________________________
        //
        // IPickableFacet
        //
        // ____________________________________________________________________

        public bool Pickable
        {
            get
            {
                return this.pickable;
            }
            set
            {
                // Setting the same value again does nothing, so the facet is never added or
                // removed twice in a row.
                if (this.pickable == value)
                {
                    return;
                }
                this.pickable = value;
                if (this.pickable)
                {
                    // Registers this button with the game object of the same id so it takes part
                    // in picking; false unregisters it.
                    GameObject.Get(this.Id).AddFacet(this, typeof(IPickableFacet));
                }
                else
                {
                    GameObject.Get(this.Id).RemoveFacet(this, typeof(IPickableFacet));
                }
            }
        }

        public bool Pick(Ray ray, float relX, float relY, out float distance)
        {
            // Carries out a stop requested by Advance: the button leaves the advancing set here,
            // on the next pick, not inside Advance.
            if (this.stopAdvancing)
            {
                Advancing = false;
                this.stopAdvancing = false;
            }

            int totalWidth = Data.Config.Int["graphic", "width", 1024];
            int totalHeight = Data.Config.Int["graphic", "height", 768];

            // relX and relY are fractions of the screen turned into pixels of the configured size,
            // e.g. 0.5 on a 1024 wide screen is 512.
            float picX = totalWidth * relX;
            float picY = totalHeight * relY;

            // A higher z-order gives a smaller distance: ZOrder 30 with offset 5 yields -35.
            distance = -this.icon.ZOrder - this.zOrderOffset;

            float height = this.icon.Height * this.heightFactor;
            float width = this.icon.Width * this.widthFactor;
            // The derived position is a fraction of the screen, scaled to pixels and shifted by
            // the offset. With width 1024, derived left 0.5 and offset 25, the box runs from 537
            // to 612 for a width of 75, and both edges count as hits.
            float top = this.icon._getDerivedTop() * totalHeight + this.topOffset;
            float left = this.icon._getDerivedLeft() * totalWidth + this.leftOffset;

            return picX <= left + width &&
                   picX >= left &&
                   picY <= top + height &&
                   picY >= top;
        }

        public void Enter()
        {
            this.isHovering = true;
            // With no hover element and an icon that is not a text area there is nothing to blend,
            // so only the hover flag changes.
            if (this.hover == null && !(this.icon is TextAreaOverlayElement))
            {
                return;
            }
            // Advancing must be on so that Advance runs and moves blendFactor toward the new
            // target.
            Advancing = true;
            this.blendTarget = 1;
        }
        public void Leave()
        {
            this.isHovering = false;
            if (this.hover == null && !(this.icon is TextAreaOverlayElement))
            {
                return;
            }
            Advancing = true;
            this.blendTarget = 0;
        }

        public bool SemiTransparent
        {
            get
            {
                return this.semiTransparent;
            }
            set
            {
                this.semiTransparent = value;
            }
        }

        public MouseUpDelegate MouseUpHandler
        {
            set
            {
                this.mouseUpHandler = value;
            }
        }

        public delegate bool MouseUpDelegate(MouseEventArgs e);

        public void MouseMove(MouseEventArgs e, float relX, float relY) { }
        public void MouseDrag(MouseEventArgs e, float relX, float relY) { }
        /// <summary>
        /// Returns the handler's result, or false when no handler is set.
        /// </summary>
        public bool MouseUp(MouseEventArgs e)
        {
            if (this.mouseUpHandler == null)
            {
                return false;
            }

            return this.mouseUpHandler(e);
        }

        // ____________________________________________________________________
        //
        // IAdvancingFacet
        //
        // ____________________________________________________________________

        public bool Advancing
        {
            get
            {
                return this.advancing;
            }
            set
            {
                if (this.advancing == value)
                {
                    return;
                }
                this.advancing = value;
                if (this.advancing)
                {
                    GameObject.Get(this.Id).AddFacet(this, typeof(IAdvancingFacet));
                }
                else
                {
                    GameObject.Get(this.Id).RemoveFacet(this, typeof(IAdvancingFacet));
                }
            }
        }

        public void Advance(float time)
        {
            // Steps blendFactor toward the target by time times 15 and clamps it to 0..1;
            // Math.Sign is 0 once the two match. With steps of 0.02 seconds it goes about 0.3,
            // 0.6, 0.9 and then clamps to 1.
            this.blendFactor = Math.Max(0F, Math.Min(1F, this.blendFactor + Math.Sign(this.blendTarget - this.blendFactor) * time * HIGHLIGHT_FULL_BLEND_SPEED));
            SetBlendFactor();
            // With the targets 0 and 1 that Enter and Leave set, the clamp lands exactly on them,
            // so this equality is reached; it only flags the stop, which Pick carries out.
            if (this.blendFactor == this.blendTarget)
            {
                this.stopAdvancing = true;
            }
        }

        private void SetBlendFactor()
        {
            // Icons that are text areas get no alpha changes.
            if (this.icon is TextAreaOverlayElement) {
                return;
            }
            if (this.iconFpp != null)
            {
                // Crossfade: at blendFactor 0.3 the icon gets alpha 0.7 and the hover element 0.3.
                Ogre.SetAlpha(this.iconFpp, 1F - this.blendFactor);
            }
            if (this.hoverFpp != null)
            {
                Ogre.SetAlpha(this.hoverFpp, this.blendFactor);
            }
        }

        // ____________________________________________________________________
        //
        // ISerializable + constructor required for deserialization
        //
        // ____________________________________________________________________
        protected Button(SerializationInfo info, StreamingContext context)
            : base(info.GetString("id"))
        { /* nothing to do, we just copy immutable properties (ids) */ }

        /// <summary>
        /// Writes only the id, which the deserialization constructor reads back; other fields keep
        /// their initial values, and there are no overlay elements.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("id", this.Id);
        }
    }
}
