/*
 * Shows an inventory display in the Ogre overlay: a sliding item bar with paging arrows, a
 * portrait panel and a countdown gauge (the react-o-meter). Items are NewInventoryFacet objects
 * attached to the bar. Add, Remove, Page and Show set the update flag, and Advance lays the bar
 * out again only while that flag is set, using the game mode's blend factor to slide the bar open
 * or shut. Show and Hide switch visibility and also register or unregister this facet for GUI
 * input and the items for picking. Saving goes through ISerializable, and loading rebuilds the
 * overlays and re-adds each item by id.
 */
using Ceville.GameObjects;
using System;
using System.Windows.Forms;
using Mogre;
using System.Collections.Generic;
using Math = System.Math;

namespace Ceville
{
    /// <summary>
    /// The runtime calls the private SerializationInfo constructor to restore an instance, and
    /// GetObjectData writes the same keys that constructor reads.
    /// </summary>
    [Serializable]
    public class Inventory : BaseFacet, IGuiFacet, IAdvancingFacet, IMultiFacet, IEnumerable<string>, System.Runtime.Serialization.ISerializable
    {
        /// <summary>
        /// Upper limit of item slots on the bar, and the base of the bar's slide offset in Advance.
        /// </summary>
        private const int BAR_ITEM_COUNT = 22;
        private const int BAR_ITEM_WIDTH = 80;
        private const int BAR_ITEM_HEIGHT = 80;
        private const int BAR_ITEM_SPACING = 1;
        private const int BAR_OFFSET_LEFT = 139;
        /// <summary>
        /// Equals bar.Left in the constructor and is used only in the maxDisplayedItems formula.
        /// </summary>
        private const int BAR_LEFT = 134;
        /// <summary>
        /// Width of the bar panel and its texture, and the divisor that turns a pixel offset into a
        /// UV shift.
        /// </summary>
        private const int BAR_PIXEL_WIDTH = 2048;
        private const string PORTRAIT_MATERIAL_BASE = "Ceville/fGUI/portrait_";
        /// <summary>
        /// Gauge materials run from reactometer_0 to reactometer_6, and step 6 is also shown when
        /// no time is running.
        /// </summary>
        static private readonly int NUMBER_REACT_O_METER_STEPS = 7;
        /// <summary>
        /// Appended to every overlay element name so that several inventories create distinct
        /// names, because Ogre rejects duplicate element names.
        /// </summary>
        static private int instanceCounter = 0;

        /// <summary>
        /// Vertical anchor read from config: -37 when the GUI sits at the top, otherwise screen
        /// height - 256 + 37, which is 549 at height 768.
        /// </summary>
        public float top;
        public PanelOverlayElement portraitBorder;
        public PanelOverlayElement portrait;
        public PanelOverlayElement reactometer;
        public TextAreaOverlayElement reactometerSecondsText;
        public PanelOverlayElement bar;
        public PanelOverlayElement barButton;
        public List<PanelOverlayElement> smallPortraitBorders = new List<PanelOverlayElement> ();
        public List<PanelOverlayElement> smallPortraits = new List<PanelOverlayElement> ();
        /// <summary>
        /// List order decides slot and page in Advance, and Add appends, so the newest item is
        /// always last.
        /// </summary>
        public List<NewInventoryFacet> inventoryItems = new List<NewInventoryFacet> ();

        private int mLastReactOMeterSeconds;
        private int mLastReactOMeterStep;
        /// <summary>
        /// Largest seconds value seen since the countdown last rose; it is the full scale for the
        /// gauge step.
        /// </summary>
        private int mCurrentReactOMeterMaxSeconds;
        /// <summary>
        /// Slots usable at the current screen width, between 3 and 22.
        /// </summary>
        public int maxDisplayedItems;
        /// <summary>
        /// Dirty flag: Advance does nothing until something sets it.
        /// </summary>
        public bool update = true;
        private int page;
        private string portraitMaterial;
        /// <summary>
        /// Last relative mouse position passed to MouseMove; -1 means none has been seen yet.
        /// </summary>
        private float mouseRelX = -1.0f;
        private float mouseRelY = -1.0f;
        /// <summary>
        /// Script variable names bound to this inventory. They are saved so that loading can bind
        /// them again.
        /// </summary>
        private string[] globalAccessHandles;
        private int instanceId;
    
        public void SetGlobalAccessHandles(params string[] globalAccessHandles)
        {
            if (this.globalAccessHandles != null)
            {
                throw new Exception("Error during SetGlobalAccessHandles - was already called for this inventory!");
            }
            this.globalAccessHandles = globalAccessHandles;
        }

        public string Portrait
        {
            get
            {
                // Strips the fixed material prefix, so a portrait set to "x" reads back as "x".
                return portraitMaterial.Substring (PORTRAIT_MATERIAL_BASE.Length);
            }
            set
            {
                portraitMaterial = PORTRAIT_MATERIAL_BASE + value;
                // ShowItem(null) applies the new material to the portrait panel at once and
                // replaces any item picture shown there.
                ShowItem (null);
            }
        }

        public int Page
        {
            get
            {
                return page;
            }
            set
            {
                update = true;
                // Clamps to 0..Pagecount-1, so with 3 pages a value of 5 becomes 2 and -1 becomes
                // 0; the arrow click handlers rely on this when they step past either end.
                page = Math.Min (Pagecount - 1, Math.Max (0, value));
            }
        }
        
        /// <summary>
        /// Also forms the initial portrait material in the constructor.
        /// </summary>
        public string Name
        { get; set; }
        
        public void SetReactOMeterTime (int pSeconds)
        {
            if (pSeconds <= 0)
            {
                pSeconds = 0;
            }

            // A call with the same value as last time changes nothing.
            if (pSeconds != mLastReactOMeterSeconds)
            {
                if (pSeconds > mLastReactOMeterSeconds)
                {
                    // A rise starts a new countdown, so the new value becomes the full scale for
                    // the steps that follow.
                    mCurrentReactOMeterMaxSeconds = pSeconds;
                }
            
                // Zero blanks the digits and shows the full gauge, then returns before the stored
                // seconds and step are updated.
                if (pSeconds == 0)
                {
                    reactometerSecondsText.Caption = "";
                    reactometer.MaterialName = "Ceville/fGUI/reactometer_6";
                    return;
                }
                else
                {
                    mLastReactOMeterSeconds = pSeconds;

                    if (mLastReactOMeterSeconds > 0)
                    {
                        string displaySecondsString = mLastReactOMeterSeconds.ToString();
                        // Pads to at least two digits, so "5" becomes "05".
                        while (displaySecondsString.Length <= 1)
                        {
                            displaySecondsString = "0" + displaySecondsString;
                        }
                        reactometerSecondsText.Caption = displaySecondsString;
                    }

                    int newReactOMeterStep = 0;
                    if (mCurrentReactOMeterMaxSeconds > 0)
                    {
                        // The step is the remaining fraction in sevenths: with a maximum of 30 and
                        // 15 seconds left, floor(15*7/30) = 3, which selects reactometer_3.
                        newReactOMeterStep = (int)Math.Floor ((float)mLastReactOMeterSeconds * (float)NUMBER_REACT_O_METER_STEPS / (float)mCurrentReactOMeterMaxSeconds);
                    }
                
                    // At the full value the formula gives 7, which has no material, so the step is
                    // capped at 6.
                    if (newReactOMeterStep >= NUMBER_REACT_O_METER_STEPS)
                    {
                        newReactOMeterStep = NUMBER_REACT_O_METER_STEPS - 1;
                    }
                
                    if (newReactOMeterStep < 0)
                    {
                        newReactOMeterStep = 0;
                    }

                    // The material is set only when the step actually changes.
                    if (newReactOMeterStep == mLastReactOMeterStep)
                    {
                        return;
                    }

                    mLastReactOMeterStep = newReactOMeterStep;
                    reactometer.MaterialName = "Ceville/fGUI/reactometer_" + newReactOMeterStep.ToString ();

                }

            }

        }

        /// <summary>
        /// Builds every overlay element hidden, works out the slot count from the screen width and
        /// runs one layout pass. Any failure is logged and thrown again.
        /// </summary>
        public Inventory (string id, string name) : base(id)
        {
            
            try
            {

                instanceId = instanceCounter++;

                Name = name;
                portraitMaterial = PORTRAIT_MATERIAL_BASE + Name;

                top = Data.Config.Bool ["gui", "is_top", false] ? -37 : Data.Config.Int ["graphic", "height", 768] - 256 + 37;

                // remove IGui - which is added
                // by default in the constructor
                GameObject.Get(id).RemoveFacet (this, typeof(IGuiFacet));
                            
                bar = (PanelOverlayElement)OverlayManager.Singleton.CreateOverlayElement ("Panel", "PG/IB" + instanceId);
                bar.MetricsMode = GuiMetricsMode.GMM_PIXELS;
                bar.Height = 128;
                bar.Width = 2048;
                bar.Top = top + 74 - 2;
                bar.Left = 134;
                bar.MaterialName = "Ceville/fGUI/bar";
                bar.Hide ();
                OverlayFacet.AddToDefaultOverlay (bar, 10);
                            
                barButton = (PanelOverlayElement)OverlayManager.Singleton.CreateOverlayElement ("Panel", "PG/IBB" + instanceId);
                barButton.MetricsMode = GuiMetricsMode.GMM_PIXELS;
                barButton.Height = 32;
                barButton.Width = 32;
                barButton.Top = 48;
                barButton.Left = 967;
                barButton.MaterialName = "Ceville/fGUI/bar_button_down";
                barButton.Show ();
                // The button is a child of the bar, so its Left and Top are relative to the bar,
                // and Advance moves it as the bar slides.
                bar.AddChild (barButton);
                            
                portraitBorder = (PanelOverlayElement)OverlayManager.Singleton.CreateOverlayElement ("Panel", "PG/IPB" + instanceId);
                portraitBorder.MetricsMode = GuiMetricsMode.GMM_PIXELS;
                portraitBorder.Height = 256;
                portraitBorder.Width = 256;
                portraitBorder.Top = top - 35;
                portraitBorder.Left = -1;
                portraitBorder.MaterialName = "Ceville/fGUI/portrait_border";
                portraitBorder.Show ();
                OverlayFacet.AddToDefaultOverlay (portraitBorder, 20);
                            
                portrait = (PanelOverlayElement)OverlayManager.Singleton.CreateOverlayElement ("Panel", "PG/IPP" + instanceId);
                portrait.MetricsMode = GuiMetricsMode.GMM_PIXELS;
                portrait.Height = 128;
                portrait.Width = 128;
                portrait.Top = 107;
                portrait.Left = 10;
                portrait.MaterialName = portraitMaterial;
                portrait.Show ();
                // The portrait and the gauge are children of the border, and the seconds text is a
                // child of the portrait, so their positions are relative to those parents.
                portraitBorder.AddChild (portrait);
                
                reactometer = (PanelOverlayElement)OverlayManager.Singleton.CreateOverlayElement ("Panel", "PG/IR" + instanceId);
                reactometer.MetricsMode = GuiMetricsMode.GMM_PIXELS;
                reactometer.Height = 128;
                reactometer.Width = 32;
                reactometer.Top = 107;
                reactometer.Left = 115;
                reactometer.MaterialName = "Ceville/fGUI/reactometer_6";
                reactometer.Show ();
                portraitBorder.AddChild (reactometer);
                
                reactometerSecondsText = (TextAreaOverlayElement)OverlayManager.Singleton.CreateOverlayElement ("TextArea", "PG/IRS" + instanceId);
                reactometerSecondsText.Colour = new ColourValue (1.0f, 0.2f, 0.2f, 0.9f);
                reactometerSecondsText.Caption = "";
                reactometerSecondsText.MetricsMode = GuiMetricsMode.GMM_PIXELS;
                reactometerSecondsText.FontName = "Phosphorus";
                reactometerSecondsText.CharHeight = 60;
                reactometerSecondsText.Height = 30;
                reactometerSecondsText.SpaceWidth = 18;
                reactometerSecondsText.Height = 128;
                reactometerSecondsText.Width = 128;
                reactometerSecondsText.Top = 40;
                reactometerSecondsText.Left = 22;
                reactometerSecondsText.Show ();
                portrait.AddChild (reactometerSecondsText);
                
                // Everything starts hidden and only Show makes it visible. Add checks
                // bar.IsVisible to decide whether a new item is pickable.
                reactometer.Hide ();
                portrait.Hide ();
                portraitBorder.Hide ();
                
                // Slots that fit the screen width: at 1024, (1024 - 134 - 2048 + 139) / 81 = -1019
                // / 81, which truncates to -12; adding 22 gives 10. At a width of 2048 or more the
                // result reaches 22 and is capped.
                maxDisplayedItems = (Data.Config.Int ["graphic", "width", 1024] - BAR_LEFT - BAR_PIXEL_WIDTH + BAR_OFFSET_LEFT) / (BAR_ITEM_WIDTH + 1) + BAR_ITEM_COUNT;
                if (maxDisplayedItems > BAR_ITEM_COUNT)
                {
                    maxDisplayedItems = BAR_ITEM_COUNT;
                }
                // The lower bound of 3 leaves room for a back arrow, a forward arrow and at least
                // one item on a middle page.
                if (maxDisplayedItems < 3)
                {
                    maxDisplayedItems = 3;
                }
                
                // update starts true, so this first pass places the bar button and arrows and sets
                // the bar's texture offset.
                Advance (0);
                            
            } catch (Exception e)
            {
                Console.WriteLine ("Error during creation of Inventory: " + e.ToString ());
                throw e;
            }
        }

        public void Add (string id)
        {
            // An id whose object already carries a NewInventoryFacet is refused with a log
            // message, whichever inventory holds it.
            if (GameObject.Get (id).GetFacet<NewInventoryFacet> () != null)
            {
                Console.WriteLine ("Error: " + id + " is already in someones inventory (at least the NewInventoryFacet already exists)");
                return;
            }
        
            NewInventoryFacet inventoryFacet = new NewInventoryFacet (id, bar, this);
            // The new facet is unregistered from picking while the bar is hidden; _Show registers
            // it again.
            if (!bar.IsVisible)
            {
                GameObject.Get (id).RemoveFacet (inventoryFacet, typeof(IPickableFacet));
            }
            inventoryItems.Add (inventoryFacet);
            // Jumps to the last page so that the newly appended item is on screen.
            page = Pagecount - 1;
            update = true;
        }

        public bool Contains (string id)
        {
            if (id == null)
                return false;
            // An item held by another inventory also has this facet, so membership is checked
            // against this list as well.
            NewInventoryFacet inventoryFacet = GameObject.Get (id).GetFacet<NewInventoryFacet> ();
            return (inventoryFacet != null) && inventoryItems.Contains (inventoryFacet);
        }

        public void Remove (string id)
        {
            GameObject go = GameObject.Get (id);
            NewInventoryFacet ifacet = go.GetFacet<NewInventoryFacet> ();
            if (!inventoryItems.Contains (ifacet))
            {
                Console.WriteLine ("Trying to remove an inventory item that is not part of this inventory!");
                return;
            }
            inventoryItems.Remove (ifacet);
            update = true;
            // Both registrations are dropped before disposal, after which Add can accept the same
            // id again.
            go.RemoveFacet (ifacet, typeof(NewInventoryFacet));
            go.RemoveFacet (ifacet, typeof(IPickableFacet));
            ifacet.Dispose ();
            // Keeps the current page valid when the last page empties; for example, going from 2
            // pages to 1 moves page 1 to 0.
            page = Math.Min (page, Pagecount - 1);
            update = true;
        }

        public bool MouseUp (MouseEventArgs e)
        {
            // Reports every mouse-up as not handled.
            return false;
        }

        public void MouseDrag (MouseEventArgs e, float relX, float relY)
        {
            MouseMove (e, relX, relY);
        }

        public void MouseMove (MouseEventArgs e, float relX, float relY)
        {
            // Only records the latest relative position and skips repeated values.
            if ((mouseRelX == relX) && (mouseRelY == relY))
            {
                return;
            }
            mouseRelX = relX;
            mouseRelY = relY;
        }
        
        public void DoUpdate ()
        {
            // Forces a new layout on the next Advance.
            update = true;
        }
        
        public void Advance (float time)
        {
            // Returns at once unless update is set, and clears the flag after laying out the bar,
            // items and arrows.
            if (!update)
                return;
            // At a blendFactor of 0 the bar is fully slid in and no item is drawn; at 1 every slot
            // in use is drawn.
            float blendFactor = 1.0f - Location.ActiveLocation.ModeSelector.GetMode<ModeGame> ().InterpolatedInventoryBlendFactor;

            // bar offset:
            float pixelOffset = (BAR_ITEM_COUNT - (Math.Min (inventoryItems.Count, maxDisplayedItems) * blendFactor)) * (BAR_ITEM_WIDTH + BAR_ITEM_SPACING);
            // Example: 5 items, 10 slots and blend 1 give (22 - 5) * 81 + 139 = 1516; blend 0
            // gives 22 * 81 + 139 = 1921.
            pixelOffset += BAR_OFFSET_LEFT;
            
            // The button follows the visible bar edge: 1939 - 1516 = 423 in the example above.
            barButton.Left = 967 - pixelOffset + 972;
            barButton.Top = 48;
            
            // Shifting U by offset/2048 scrolls the bar texture inside the fixed panel rather than
            // moving the panel.
            bar.SetUV (pixelOffset / BAR_PIXEL_WIDTH, 0, 1 + pixelOffset / BAR_PIXEL_WIDTH, 1);
        
            // Highest slot index that may be drawn: 5 items at blend 1 give ceil(4) = 4, at blend
            // 0.5 ceil(1.5) = 2, and at blend 0 the result is -1, so nothing shows.
            int usedSpace = (int)Mogre.Math.Ceil (Math.Min (inventoryItems.Count, maxDisplayedItems) * blendFactor - 1);
        
            int pages = Pagecount;
            // Page 0 holds max-1 items plus the forward arrow. Each middle page holds max-2 items
            // between the back arrow in slot 0 and the forward arrow in the last slot. With a max
            // of 10, page 0 shows items 0-8 and page 1 shows items 9-16.
            int firstItem = pages > 1 && page > 0 ? maxDisplayedItems - 1 + (maxDisplayedItems - 2) * (page - 1) : 0;
            int lastItem = pages > 1 ? maxDisplayedItems - 2 + (maxDisplayedItems - 2) * page : inventoryItems.Count - 1;
            // The last page has no forward arrow, so it gets one more item.
            if (pages > 1 && page == pages - 1)
            {       // next page arrow
                ++lastItem;
            }
            if (lastItem >= inventoryItems.Count)
            {
                lastItem = inventoryItems.Count - 1;
            }
        
            // make sure we have maxDisplayedItems
            if (pages > 1 && page == pages - 1 && lastItem - firstItem + 1 < (maxDisplayedItems - 1))
            {
                // A short last page is filled back up to max-1 items by repeating some from the
                // page before. With a max of 10 and 20 items, page 2 shows items 11-19 instead of
                // 17-19.
                lastItem = inventoryItems.Count - 1;
                firstItem = lastItem - (maxDisplayedItems - 2);
            }

            // delta maps an item index to a slot. On later pages the first item lands in slot 1,
            // which leaves slot 0 for the back arrow; firstItem 11 gives delta 10 and slots 1-9.
            int delta = firstItem - (pages > 1 && page > 0 ? 1 : 0);
            for (int i = 0; i < inventoryItems.Count; ++i)
            {
                // Items outside the page window or beyond usedSpace are hidden. Higher slots sit
                // further left, so a closing bar hides items from the left end first.
                if (i < firstItem || i > lastItem || i - delta > usedSpace)
                {
                    inventoryItems [i].Hide ();
                } else
                {
                    NewInventoryFacet c = inventoryItems [i];
                    PositionInventoryFacet (pixelOffset, i - delta, c);
                }
            }
        
            // The arrow in the last slot moves to the next page and is hidden on the last page.
            // The arrow in slot 0 moves back and is hidden on page 0. Arrow placement ignores
            // usedSpace.
            PositionArrow (pixelOffset, "inv_arrow_left", 1, page <= pages - 2 ? maxDisplayedItems - 1 : -1);
            PositionArrow (pixelOffset, "inv_arrow_right", -1, page > 0 ? 0 : -1);
        
            update = false;
        }

        /// <summary>
        /// The arrow objects are shared by name. If the facet is missing or attached to another
        /// bar, the object is destroyed and a new facet is made for this bar, with a left-click
        /// handler that changes Page by clickPageChange. A negative arrowPosition hides the arrow.
        /// </summary>
        private void PositionArrow (float pixelOffset, string arrowId, int clickPageChange, int arrowPosition)
        {
            NewInventoryFacet invenFacet = GameObject.Get (arrowId).GetFacet<NewInventoryFacet> ();
            if (invenFacet == null || invenFacet.papa != bar)
            {
                if (invenFacet != null)
                {
                    GameObject.Destroy (arrowId);
                }

                invenFacet = new NewInventoryFacet (arrowId, bar, this, false);
                GameObject.Get (arrowId).AddFacet (invenFacet, typeof(IGuiFacet));
                invenFacet.MouseUpHandler = (e) =>
                {
                    if (e.Button == MouseButtons.Left)
                    {
                        Page += clickPageChange;
                        return true;
                    }
                    return false;
                };
            }

            if (arrowPosition >= 0)
            {
                PositionInventoryFacet (pixelOffset, arrowPosition, invenFacet);
            } else
            {
                invenFacet.Hide ();
            }
        }

        /// <summary>
        /// Slots count from right to left: Left = 1859 - position*81 - pixelOffset - 4. Slot 0 with
        /// offset 1516 sits at 339, and each further slot is 81 pixels to the left. The 4-pixel
        /// border makes an 88-pixel box around the 80-pixel slot.
        /// </summary>
        private static void PositionInventoryFacet (float pixelOffset, int position, NewInventoryFacet inventoryFacet)
        {
            float border = 4;
            inventoryFacet.Width = BAR_ITEM_WIDTH + 2 * border;
            inventoryFacet.Height = BAR_ITEM_HEIGHT + 2 * border;
            inventoryFacet.Left = 887 - position * (BAR_ITEM_WIDTH + 1) - pixelOffset - border + 972;
            inventoryFacet.Top = 23 - border;
            inventoryFacet.Show ();
        }
        
        /// <summary>
        /// The result is ceil((count-1)/(max-2)), minus one when the items exactly fill the last
        /// page. With a max of 10: 10 items give 1 page, 11 give ceil(10/8) = 2, and 18 give
        /// ceil(17/8) = 3, but since 10 + 8 = 18 the count drops to 2; 19 give 3.
        /// </summary>
        public int Pagecount
        {
            get
            {
                bool showExtra = inventoryItems.Count > maxDisplayedItems;
                int npages = showExtra ? (int)Math.Ceiling ((float)(inventoryItems.Count - 1) / (float)(maxDisplayedItems - 2)) : 1;
                if (npages > 1 && (maxDisplayedItems + (maxDisplayedItems - 2) * (npages - 2)) == inventoryItems.Count)
                {
                    --npages;
                }
                return npages;
            }
        }
        
        /// <summary>
        /// Disposes the items, then destroys the overlay elements children first, detaching each
        /// one from its parent. Each field is set to null so that a second call skips work already
        /// done.
        /// </summary>
        public override void Dispose ()
        {
            if (inventoryItems != null)
            {
                foreach (NewInventoryFacet fac in inventoryItems)
                {
                    fac.Dispose ();
                }
                inventoryItems = null;
            }
        
            if (reactometerSecondsText != null)
            {
                if (portrait != null)
                {
                    portrait.RemoveChild (reactometerSecondsText.Name);
                }
                OverlayManager.Singleton.DestroyOverlayElement (reactometerSecondsText);
                reactometerSecondsText = null;
            }
        
            if (portrait != null)
            {
                if (portraitBorder != null)
                {
                    portraitBorder.RemoveChild (portrait.Name);
                }
                OverlayManager.Singleton.DestroyOverlayElement (portrait);
                portrait = null;
            }
        
            if (reactometer != null)
            {
                if (portraitBorder != null)
                {
                    portraitBorder.RemoveChild (reactometer.Name);
                }
                OverlayManager.Singleton.DestroyOverlayElement (reactometer);
                reactometer = null;
            }
        
            if (portraitBorder != null)
            {
                OverlayFacet.RemoveFromParentOverlay (portraitBorder);
                OverlayManager.Singleton.DestroyOverlayElement (portraitBorder);
                portraitBorder = null;
            }

            if (barButton != null)
            {
                bar.RemoveChild (barButton.Name);
                OverlayManager.Singleton.DestroyOverlayElement (barButton);
                barButton = null;
            }
        
            if (bar != null)
            {
                OverlayFacet.RemoveFromParentOverlay (bar);
                OverlayManager.Singleton.DestroyOverlayElement (bar);
                bar = null;
            }
        }
        
        internal void UpdateShowHide()
        {
            // Shows the inventory when there is no active location or it has no protagonist
            // groups. Hides it when the static hideManual or the location's hideInventoryDialog is
            // set.
            Location possibleNull = Location.ActiveLocation;
            if (possibleNull == null || possibleNull.ProtagonistGroups == null)
            {
                _Show ();
            }
            else if (ProtagonistGroups.hideManual || possibleNull.ProtagonistGroups.hideInventoryDialog)
            {
                Hide ();
            }
            else 
            {
                _Show ();
            }
        }

        public void Hide ()
        {
            // Does nothing if already hidden. Otherwise it hides the panels and removes this
            // inventory's IGuiFacet registration and the pickable registration of its items and of
            // any arrows attached to this bar.
            if (!bar.IsVisible)
                return;

            bar.Hide ();
            reactometer.Hide ();
            portrait.Hide ();
            portraitBorder.Hide ();

            GameObject.Get (Id).RemoveFacet (this, typeof(IGuiFacet));
            foreach (NewInventoryFacet i in inventoryItems)
            {
                GameObject.Get (i.Id).RemoveFacet (i, typeof(IPickableFacet));
            }

            NewInventoryFacet iv = GameObject.Get ("inv_arrow_left").GetFacet<NewInventoryFacet> ();
            if (iv != null && iv.papa == bar)
            {
                GameObject.Get (iv.Id).RemoveFacet (iv, typeof(IPickableFacet));
            }
            iv = GameObject.Get ("inv_arrow_right").GetFacet<NewInventoryFacet> ();
            if (iv != null && iv.papa == bar)
            {
                GameObject.Get (iv.Id).RemoveFacet (iv, typeof(IPickableFacet));
            }
        }

        public void Show ()
        {
            // Goes through UpdateShowHide, so a request to show can end in Hide while a hiding
            // flag is set.
            UpdateShowHide();
        }

        /// <summary>
        /// Mirrors Hide without the visibility rules, and sets update so that the next Advance lays
        /// out the bar.
        /// </summary>
        private void _Show ()
        {
            if (bar.IsVisible)
                return;

            bar.Show ();
            reactometer.Show ();
            portrait.Show ();
            portraitBorder.Show ();

            GameObject.Get (Id).AddFacet (this, typeof(IGuiFacet));
            foreach (NewInventoryFacet i in inventoryItems)
            {
                GameObject.Get (i.Id).AddFacet (i, typeof(IPickableFacet));
            }

            NewInventoryFacet iv = GameObject.Get ("inv_arrow_left").GetFacet<NewInventoryFacet> ();
            if (iv != null && iv.papa == bar)
            {
                GameObject.Get (iv.Id).AddFacet (iv, typeof(IPickableFacet));
            }
            iv = GameObject.Get ("inv_arrow_right").GetFacet<NewInventoryFacet> ();
            if (iv != null && iv.papa == bar)
            {
                GameObject.Get (iv.Id).AddFacet (iv, typeof(IPickableFacet));
            }
            update = true;
        }

        public IEnumerator<string> GetEnumerator ()
        {
            // ConvertAll builds a new list of ids, so the enumeration is a snapshot that later Add
            // or Remove calls don't affect.
            return inventoryItems.ConvertAll<string> (ia => ia.Id).GetEnumerator ();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator ()
        {
            return inventoryItems.ConvertAll<string>(ia => ia.Id).GetEnumerator();
        }

        /// <summary>
        /// null restores the inventory's own portrait, and any other material name replaces the
        /// picture. A failure to set the material is logged rather than thrown, and after Dispose
        /// the portrait is null and nothing happens.
        /// </summary>
        internal void ShowItem (string itemMaterial)
        {
            try
            {
                if (portrait == null)
                    return;
                portrait.MaterialName = ((itemMaterial == null) ? portraitMaterial : itemMaterial);
            } catch (Exception)
            {
                Console.WriteLine ("Could not set inventory portrait material to " + ((itemMaterial == null) ? portraitMaterial : itemMaterial));
            }
        }
        
        /// <summary>
        /// Rebuilds through the public constructor, then restores the handles (binding each as a
        /// Python variable to this object), the portrait and the items. It shows the inventory if
        /// it was visible when saved.
        /// </summary>
        private Inventory (System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : 
            this (info.GetString ("id"), info.GetString ("name"))
        {
            try
            {
                globalAccessHandles = (string[])info.GetValue ("globalAccessHandles", typeof(string[]));
                // A null handle array counts as empty.
                foreach (string handle in globalAccessHandles ?? new string[0])
                {
                    Python.Instance.Set (handle, this);
                }
                Portrait = info.GetString ("portrait");
                
                // do not move in front of "Portrait" !
                string[] items = (string[])info.GetValue ("inventoryItems", typeof(string[]));
                foreach (string item in items)
                {
                    Add (item);
                }
                // The items were added while the bar was hidden, so they stay unpickable until
                // this Show registers them.
                if (info.GetBoolean ("visible"))
                {
                    Show ();
                }
            } catch (Exception e)
            {
                Console.WriteLine ("Error during deserialization of Inventory: " + e.ToString ());
                throw e;
            }
        }
        
        /// <summary>
        /// Writes the keys that the deserialization constructor reads. Items are saved as game
        /// object ids, and as an empty array after Dispose.
        /// </summary>
        public void GetObjectData (System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            info.AddValue ("id", Id);
            info.AddValue ("globalAccessHandles", globalAccessHandles);
            info.AddValue ("portrait", Portrait);
            info.AddValue ("name", Name);
            info.AddValue ("inventoryItems", inventoryItems == null ? new string[0] : inventoryItems.ConvertAll<string> (item => item.Id).ToArray ());
            info.AddValue ("visible", bar.IsVisible);
        }
    }
}
