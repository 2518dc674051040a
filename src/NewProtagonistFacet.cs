/*
 * Shows a protagonist's small portrait as a 64 px panel inside a 128 px border panel on the
 * default overlay, placed in a row slot by Show(index) and hidden by Hide. Enter and Leave swap
 * the border between its up and down materials. Pick treats a 30 px circle around the portrait's
 * centre as the hit area. Serialization stores only the id and slot index; deserializing rebuilds
 * the panels through the public constructor and re-shows them in the saved slot.
 */
using System;
using System.Runtime.Serialization;

using Mogre;
using Ceville.GameObjects;

namespace Ceville
{
    [Serializable]
    public class NewProtagonistFacet : BaseFacet, IPickableFacet, ISerializable
    {
        public NewProtagonistFacet(string id)
            : base(id)
        {
            // The per-process counter is appended to element names so that two instances for the
            // same id do not collide, since Ogre rejects a second overlay element with an existing
            // name.
            instanceId = instanceCounter++;

            // Base row is -37 when the GUI is at the top, otherwise near the bottom. For height
            // 768 this is 768 - 256 + 37 = 549, which puts the border top at 492.
            float height = Data.Config.Bool["gui", "is_top", false] ? -37.0f : Data.Config.Int["graphic", "height", 768] - 256.0f + 37.0f;

            smallPortraitBorder = (PanelOverlayElement)OverlayManager.Singleton.CreateOverlayElement("Panel", "PG/ISB/" + id + instanceId);
            smallPortraitBorder.MetricsMode = GuiMetricsMode.GMM_PIXELS;
            smallPortraitBorder.Height = 128;
            smallPortraitBorder.Width = 128;
            smallPortraitBorder.Top = height - 57;
            smallPortraitBorder.MaterialName = "Ceville/fGUI/small_portrait_border_down";
            smallPortraitBorder.Hide();
            OverlayFacet.AddToDefaultOverlay(smallPortraitBorder, 20);
            // A failure here is logged and leaves the border without a portrait panel.
            try
            {
                smallPortrait = (PanelOverlayElement)OverlayManager.Singleton.CreateOverlayElement("Panel", "PG/ISP/" + id + instanceId);
                smallPortrait.MetricsMode = GuiMetricsMode.GMM_PIXELS;
                smallPortrait.Height = 64;
                smallPortrait.Width = 64;
                smallPortrait.Top = 32;
                smallPortrait.Left = 32;
                smallPortrait.MaterialName = "Ceville/fGUI/small_" + id;
                smallPortrait.Hide();
                smallPortraitBorder.AddChild(smallPortrait);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error when loading small portrait of NewProtagonistFacet of " + id + "\r\n" + e.ToString());
            }
        }

        /// <summary>
        /// Each slot is 64 px wide: index 0 puts the border at -26 and index 2 at 102. The index is
        /// kept for serialization.
        /// </summary>
        public void Show(int index)
        {
            currentIndex = index;
            smallPortraitBorder.Show();
            smallPortrait.Show();
            smallPortraitBorder.Left = -26 + index * 64;
        }

        public void Hide()
        {
            // -1 marks the facet as hidden, so deserialization does not show it again.
            currentIndex = -1;
            smallPortrait.Hide();
            smallPortraitBorder.Hide();
        }

        #region IPickableFacet Member

        public void Enter()
        {
            smallPortraitBorder.MaterialName = "Ceville/fGUI/small_portrait_border_up";
        }

        public void Leave()
        {
            smallPortraitBorder.MaterialName = "Ceville/fGUI/small_portrait_border_down";
        }

        /// <summary>
        /// Circular hit test. The derived position is relative to the screen, so it is scaled by
        /// the configured size into pixels and the portrait centre is compared with the mouse. 900
        /// is 30 squared, so a mouse 20 px right of and 20 px below the centre (800) hits.
        /// </summary>
        public bool Pick(Ray ray, float relX, float relY, out float distance)
        {
            if (!smallPortrait.IsVisible)
            {
                distance = float.PositiveInfinity;
                return false;
            }

            float width = Data.Config.Float["graphic", "width", 1024];
            float height = Data.Config.Float["graphic", "height", 768];
            float mouseX = width * relX;
            float mouseY = height * relY;

            float myX = smallPortrait._getDerivedLeft() * width + smallPortrait.Width / 2 - mouseX;
            float myY = smallPortrait._getDerivedTop() * height + smallPortrait.Height / 2 - mouseY;

            distance = -smallPortrait.ZOrder;

            if (myX * myX + myY * myY <= 900)
                return true;
            return false;
        }

        #endregion

        #region IDisposable Member

        /// <summary>
        /// Detaches the portrait from the border before destroying the border, then destroys the
        /// portrait itself. The NativePtr checks skip elements whose native object is already gone,
        /// and any error is only logged.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                if (smallPortraitBorder != null && smallPortraitBorder.NativePtr != IntPtr.Zero)
                {
                    smallPortraitBorder.Hide();

                    if (smallPortrait != null && smallPortrait.NativePtr != IntPtr.Zero)
                    {
                        smallPortraitBorder.RemoveChild(smallPortrait.Name);
                    }
                    OverlayManager.Singleton.DestroyOverlayElement(smallPortraitBorder);
                    smallPortraitBorder = null;
                }
                if (smallPortrait != null && smallPortrait.NativePtr != IntPtr.Zero)
                {
                    smallPortrait.Hide();
                    OverlayFacet.RemoveFromParentOverlay(smallPortrait);
                    OverlayManager.Singleton.DestroyOverlayElement(smallPortrait);
                    smallPortrait = null;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error during Dispose:" + e.ToString());
            }
        }

        #endregion

        #region IFacet Member

        public bool SemiTransparent
        {
            get
            {
                return false;
            }
            set
            {
                throw new Exception("SemiTransparent called on NewProtagonistFacet");
            }
        }

        #endregion

        private PanelOverlayElement smallPortraitBorder;
        private PanelOverlayElement smallPortrait;
        private static int instanceCounter = 0;
        private int instanceId;
        private int currentIndex = -1;

        #region ISerializable Member

        /// <summary>
        /// Rebuilds the panels from the saved id through the public constructor, then restores the
        /// saved slot; a failure while reading or showing is logged.
        /// </summary>
        private NewProtagonistFacet(SerializationInfo info, StreamingContext context)
            : this(info.GetString("id"))
        {
            try
            {
                currentIndex = info.GetInt32("currentIndex");
                if (currentIndex >= 0)
                    Show(currentIndex);
            }
            catch (Exception)
            {
                Console.WriteLine("Error during deserialization of NewProtagonistFacet " + Id);
            }

        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("id", Id);
            info.AddValue("currentIndex", currentIndex);
        }

        #endregion
    }
}
