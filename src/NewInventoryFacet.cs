/*
 * Shows one inventory item as two pixel-positioned overlay panels, an item panel nested and
 * centred inside a slightly larger translucent shadow panel, plus a caption text area on the
 * default overlay. SetMaterials looks up or clones materials per item id and interaction status.
 * It must give the item its material first, because the shadow and hover materials are cloned from
 * the item panel's material. The layout setters, Pick and Enter keep the caption centred under the
 * item and clamped to the configured screen width, and Pick shows the caption only while the mouse
 * is over the item. Advance polls the interactable's status each frame and rebuilds the materials
 * when it changes, and Dispose tears the panels down child first.
 */
using System;
using Mogre;
using Math = System.Math;
using Ceville.GameObjects;

namespace Ceville
{
    public class NewInventoryFacet : BaseFacet, IPickableFacet, IGuiFacet, IAdvancingFacet
    {
        /// <summary>
        /// Prefix shared by every item, hover and shadow material name; the texture-derived suffix
        /// makes each name unique per id and status.
        /// </summary>
        private const string BASE_MATERIAL_NAME = "Ceville/GUI/Inventory/Item/";

        private PanelOverlayElement item;
        private PanelOverlayElement shadow;
        private MaterialPtr shadowMaterial;
        private MaterialPtr itemMaterial;
        /// <summary>
        /// Null when no hover texture exists for the current status; Enter and Leave then leave the
        /// item material untouched.
        /// </summary>
        private MaterialPtr hoverMaterial;
        private TextAreaOverlayElement name;

        #region Id

        private static int instanceCounter = 0;
        private int instanceId;

        #endregion

        public OverlayContainer papa;
        private InteractionManager.Interactable interactable;
        /// <summary>
        /// Status seen on the previous Advance; 0 is used when there is no interactable, which
        /// matches the plain status-0 texture name.
        /// </summary>
        private int lastStatus;
        private Inventory inventory;
        /// <summary>
        /// When true, Enter, Leave and Advance mirror the item's current material in the inventory
        /// through Inventory.ShowItem.
        /// </summary>
        private bool showInPortrait;

        public NewInventoryFacet(string id, OverlayContainer papa, Inventory inventory)
            : this(id, papa, inventory, true)
        {
        }

        /// <summary>
        /// Ratio of shadow size to item size. GetCreateShadowMaterial sets it to 1.0, 1.1 or 1.2,
        /// so materials must exist before Width, Height, Left or Top are assigned. With 1.2 a 64 px
        /// item gets a 76.8 px shadow and a 6.4 px margin on each side.
        /// </summary>
        private float SHADOW_FACTOR = 1.2f;
        /// <summary>
        /// Tracks Hide and Show so that repeated calls are no-ops and Pick misses while the item is
        /// hidden.
        /// </summary>
        private bool visible = true;
        public NewInventoryFacet(string id, OverlayContainer papa, Inventory inventory, bool showInPortrait)
            : base(id)
        {
            try
            {
                this.papa = papa;
                this.inventory = inventory;
                this.showInPortrait = showInPortrait;

                instanceId = instanceCounter++;

                interactable = Location.ActiveLocation.interactionManager.GetInteractable(id);
                // Seeding lastStatus with the current status keeps the first Advance from
                // rebuilding the materials that SetMaterials is about to create.
                lastStatus = interactable == null ? 0 : interactable.Status;

                item = (PanelOverlayElement)(OverlayManager.Singleton.CreateOverlayElement("Panel", "PG/I/I/i/" + id));
                item.MetricsMode = GuiMetricsMode.GMM_PIXELS;
                shadow = (PanelOverlayElement)(OverlayManager.Singleton.CreateOverlayElement("Panel", "PG/I/I/s/" + id));
                shadow.MetricsMode = GuiMetricsMode.GMM_PIXELS;

                // Needs both panels to exist, because it assigns their material names and clones
                // the item panel's material.
                SetMaterials();

                papa.AddChild(shadow);
                // The item is a child of the shadow, so item.Left and item.Top are offsets inside
                // the shadow, and moving the shadow moves both.
                shadow.AddChild(item);
                item.Show();
                shadow.Show();

                name = (TextAreaOverlayElement)(OverlayManager.Singleton.CreateOverlayElement("TextArea", "PG/I/I/n/" + id));
                name.Show();

                OverlayFacet.AddToDefaultOverlay(name, 60);

                name.FontName = "Phosphorus";
                name.MetricsMode = GuiMetricsMode.GMM_PIXELS;
                name.CharHeight = 30;
                name.Height = 30;
                name.SpaceWidth = 18;
                name.SetAlignment(TextAreaOverlayElement.Alignment.Center);
                // Initial caption row just below the parent container; the Top setter later
                // replaces it with a position relative to the item.
                name.Top = papa.Height + papa.Top;

                GameObject.Get(id).RemoveFacet(this, typeof(IGuiFacet));
            }
            catch (Exception e)
            {
                Console.WriteLine("Error during NewInventoryFacet construction: " + e.ToString());
                throw e;
            }
        }

        /// <summary>
        /// Rebuilds the item, shadow and hover materials for the current status, in that order,
        /// because the other two are cloned from the material just given to the item panel. A
        /// failure is logged, and fields not yet reached keep their previous values.
        /// </summary>
        private void SetMaterials()
        {
            try
            {
                itemMaterial = GetCreateItemMaterial(Id, interactable == null ? 0 : interactable.Status);
                item.MaterialName = itemMaterial.Name;

                shadowMaterial = GetCreateShadowMaterial();
                shadow.MaterialName = shadowMaterial.Name;

                hoverMaterial = TryGetHoverMaterial();
            }
            catch (Exception e)
            {
                Console.WriteLine("Error when setting inventory material: " + e.ToString());
            }
        }

        /// <summary>
        /// Returns the material for an id and status, creating it on first use by cloning the
        /// inv_dummy material and pointing its DecalTexture unit at "&lt;texture name&gt;.dds" from
        /// the "shared" group. The clone is registered under its name before the texture is tried.
        /// A missing texture therefore leaves the dummy texture in place, and later calls return
        /// that clone without retrying the load.
        /// </summary>
        internal static MaterialPtr GetCreateItemMaterial(string id, int status)
        {
            string textureName = GetStatusEnhancedTextureName(id, status);
            string materialName = BASE_MATERIAL_NAME + textureName;

            MaterialPtr result = (MaterialPtr)MaterialManager.Singleton.GetByName(materialName);
            if (result != null)
                return result;

            result = ((MaterialPtr)MaterialManager.Singleton.GetByName("Ceville/GUI/Inventory/Item/inv_dummy")).Clone(materialName);

            try
            {
                string textureFileName = textureName + ".dds";

                TexturePtr texture = null;
                // Reuses an already registered texture and loads from disk only when the manager
                // does not know the name.
                if ((texture = (TexturePtr)TextureManager.Singleton.GetByName(textureFileName)) == null)
                {
                    try
                    {
                        texture = TextureManager.Singleton.Load(textureFileName, "shared");
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error when loading inventory texture: " + e.ToString());
                    }
                }

                if (texture != null)
                {
                    // A texture found by name may be declared but not yet loaded.
                    if (!texture.IsLoaded)
                        texture.Load();

                    result.GetTechnique(0).GetPass(0).GetTextureUnitState("DecalTexture").SetTextureName(textureFileName);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception during NewInventoryFacet - item material: " + e.ToString());
            }

            return result;
        }

        /// <summary>
        /// Looks for "&lt;texture name&gt;_hover.dds" and, if it exists, clones the current item
        /// material with that texture. Without the texture it returns null and registers nothing,
        /// so the lookup is repeated on every SetMaterials call.
        /// </summary>
        private MaterialPtr TryGetHoverMaterial()
        {
            string textureName = GetStatusEnhancedTextureName(Id, interactable == null ? 0 : interactable.Status);
            string materialName = BASE_MATERIAL_NAME + textureName + "_hover";

            MaterialPtr result = (MaterialPtr)MaterialManager.Singleton.GetByName(materialName);
            if (result != null)
                return result;

            try
            {
                string textureFileName = textureName + "_hover.dds";

                TexturePtr texture = null; ;
                if ((texture = (TexturePtr)TextureManager.Singleton.GetByName(textureFileName)) == null)
                {
                    try
                    {
                        texture = TextureManager.Singleton.Load(textureFileName, "shared");
                    }
                    catch (Exception)
                    {
                        try
                        {
                            // Discards any texture entry that the failed load left registered
                            // under that name.
                            TextureManager.Singleton.Remove(textureFileName);
                        }
                        catch (Exception) { }
                    }
                }

                if (texture != null)
                {
                    if (!texture.IsLoaded)
                        texture.Load();

                    // Cloned from the item panel's material, so SetMaterials must assign the item
                    // material before calling this.
                    result = item.GetMaterial().Clone(materialName);
                    result.GetTechnique(0).GetPass(0).GetTextureUnitState("DecalTexture").SetTextureName(textureFileName);
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Returns the shadow material and sets SHADOW_FACTOR as a side effect. A new shadow
        /// material is cloned from the item material. If "&lt;texture name&gt;_shadow.dds" is
        /// found, that texture is used and the factor is 1.0. Otherwise the clone keeps the item
        /// texture and the factor is 1.1. Both cases are tinted to alpha 0.35.
        /// </summary>
        private MaterialPtr GetCreateShadowMaterial()
        {
            string textureName = GetStatusEnhancedTextureName(Id, interactable == null ? 0 : interactable.Status);
            string materialName = BASE_MATERIAL_NAME + textureName + "_shadow";

            MaterialPtr result = (MaterialPtr)MaterialManager.Singleton.GetByName(materialName);

            if (result != null)
            {
                // For a material created earlier, the factor is re-derived from its texture name:
                // a dedicated _shadow texture gives 1.0. Otherwise the factor is 1.2 and the 0.35
                // alpha tint is reapplied.
                SHADOW_FACTOR = 1.2f;
                if (result.GetTechnique(0).GetPass(0).GetTextureUnitState("DecalTexture").TextureName.Contains("_shadow"))
                {
                    SHADOW_FACTOR = 1.0f;
                }
                else
                {
                    Ogre.SetColour(result, new ColourValue(1, 1, 1, 0.35f), null);
                }
                return result;
            }

            result = item.GetMaterial().Clone(materialName);

            // Set only when a dedicated shadow texture was found or loaded; it chooses between the
            // factors 1.0 and 1.1 below.
            bool sANormalShadow = false;
            try
            {
                string textureFileName = textureName + "_shadow.dds";

                TexturePtr texture = null;
                if ((texture = (TexturePtr)TextureManager.Singleton.GetByName(textureFileName)) != null)
                {
                    sANormalShadow = true;
                }
                else
                {

                    try
                    {
                        texture = TextureManager.Singleton.Load(textureFileName, "shared");
                        sANormalShadow = true;
                    }
                    catch (Exception)
                    {
                    }
                }
                if (texture != null)
                {
                    if (!texture.IsLoaded)
                        texture.Load();

                    result.GetTechnique(0).GetPass(0).GetTextureUnitState("DecalTexture").SetTextureName(textureFileName);
                }
            }
            catch
            {
            }

            SHADOW_FACTOR = 1.0f;
            Ogre.SetColour(result, new ColourValue(1, 1, 1, 0.35f), null);
            if (!sANormalShadow)
                SHADOW_FACTOR = 1.1f;

            return result;
        }

        /// <summary>
        /// Maps an id to its inventory texture base name by replacing a known prefix with "inv_".
        /// For example, "go_key" and "a3p_key" both give "inv_key", "inv_key" is kept as is, and
        /// "key" gives "inv_key".
        /// </summary>
        private static string GetTextureName(string id)
        {
            if (id.StartsWith("go_"))
                return "inv_" + id.Substring(3);
            if (id.StartsWith("a0_"))
                return "inv_" + id.Substring(3);
            if (id.StartsWith("a1_"))
                return "inv_" + id.Substring(3);
            if (id.StartsWith("a3_"))
                return "inv_" + id.Substring(3);
            if (id.StartsWith("a3p_"))
                return "inv_" + id.Substring(4);
            if (id.StartsWith("inv_"))
                return id;
            return "inv_" + id;
        }

        /// <summary>
        /// Appends any non-zero status: "go_key" with status 2 gives "inv_key_2", while status 0
        /// gives "inv_key". The item, hover and shadow material names all derive from this.
        /// </summary>
        private static string GetStatusEnhancedTextureName(string id, int status)
        {
            string result = GetTextureName(id);
            if (status == 0)
                return result;
            return result + "_" + status;
        }

        /// <summary>
        /// Tints the whole shadow material: Enter uses alpha 0.9 and Leave uses 0.35. Materials are
        /// shared by name, so every panel with the same id and status changes too. Does nothing
        /// until a shadow material exists.
        /// </summary>
        internal void SetShadowColor(float r, float g, float b, float a)
        {
            if (shadowMaterial == null)
                return;
            Ogre.SetColour(shadowMaterial, new ColourValue(r, g, b, a), null);
        }

        #region IFacet Member

        /// <summary>
        /// Always false; assigning it throws.
        /// </summary>
        public bool SemiTransparent
        {
            get
            {
                return false;
            }
            set
            {
                throw new Exception("SemiTransparent called on a NewInventoryFacet");
            }
        }

        #endregion

        #region IGuiFacet Member

        public float Left
        {
            get
            {
                // Ceville uses the "centers" of the objects, we take their shadow
                return shadow.Left + item.Left;
            }
            set
            {
                // Offsets the item by half the extra shadow width so it sits centred in the
                // shadow, then moves the shadow back by the same amount so that shadow.Left +
                // item.Left equals value. This reads item.Width, so Width must be set first. For
                // example, width 64, factor 1.2 and value 100 give item.Left 6.4 and shadow.Left
                // 93.6.
                item.Left = item.Width * 0.5f * (SHADOW_FACTOR - 1.0f);
                shadow.Left = value - item.Left;

                if (name != null)
                {
                    // Places the centred caption under the item's middle in parent space, clamped
                    // so half its width stays within the configured screen width. With width 1024
                    // and a 200 px caption, the position stays between 100 and 924.
                    name.Left = (float)Math.Min(Data.Config.Float["graphic", "width", 1024] - name.Width / 2.0f, Math.Max(name.Width / 2.0f, papa.Left + value + item.Width * 0.5f));
                }
            }
        }

        public float Top
        {
            get
            {
                // Ceville uses the "centers" of the objects, we take their shadow
                return shadow.Top + item.Top;
            }
            set
            {
                // Same centring as Left but using item.Height; height 64 and factor 1.1 give
                // item.Top 3.2 and shadow.Top value - 3.2.
                item.Top = item.Height * 0.5f * (SHADOW_FACTOR - 1.0f);
                shadow.Top = value - item.Top;

                if (name != null)
                {
                    // The caption row follows the item: parent top plus parent height plus the
                    // item's top, raised by 35 px.
                    name.Top = papa.Top + papa.Height + value - 35;
                }
                if (name != null)
                {
                    name.Height = 60;
                }
            }
        }

        /// <summary>
        /// Bottom and Right are the item panel's edges in parent space, not the shadow's; Pick uses
        /// them together with Left and Top.
        /// </summary>
        public float Bottom
        {
            get
            {
                return shadow.Top + item.Top + item.Height;
            }
        }

        public float Right
        {
            get
            {
                return shadow.Left + item.Left + item.Width;
            }
        }

        public float Width
        {
            get
            {
                return item.Width;
            }
            set
            {
                item.Width = value;
                // Value 64 with factor 1.2 gives a 76.8 px shadow. The shadow.Left written next is
                // recomputed the next time Left is set.
                shadow.Width = value * SHADOW_FACTOR;
                shadow.Left = value - item.Width * 0.5f * SHADOW_FACTOR;

                if (name != null)
                {
                    name.Left = (float)Math.Min(Data.Config.Float["graphic", "width", 1024] - name.Width / 2.0f, Math.Max(name.Width / 2.0f, papa.Left + shadow.Left + item.Left + value * 0.5f));
                }
            }
        }

        public float Height
        {
            get
            {
                return item.Height;
            }
            set
            {
                item.Height = value;
                // As in Width, the shadow.Top written here is recomputed by the next Top
                // assignment.
                shadow.Height = value * SHADOW_FACTOR;
                shadow.Top = value - item.Height * 0.5f * SHADOW_FACTOR;
            }
        }

        /// <summary>
        /// On hover, rebuilds the caption text and its width, measured with the caption font, and
        /// re-clamps its position. It then brightens the shadow, swaps in the hover material if
        /// there is one, and passes the resulting material name to the inventory.
        /// </summary>
        public void Enter()
        {
            if (interactable != null && name != null)
            {
                name.Caption = interactable.ToString("u");
                name.Width = 1.0f * ViewportOverlayManager.GetWordWidth(name.Caption, (FontPtr)FontManager.Singleton.GetByName(name.FontName), name.CharHeight);
                name.Left = (float)Math.Min(Data.Config.Float["graphic", "width", 1024] - name.Width / 2.0f, Math.Max(name.Width / 2.0f, name.Left));
            }

            SetShadowColor(1, 1, 1, 0.9f);
            if (hoverMaterial != null)
            {
                item.MaterialName = hoverMaterial.Name;
            }
            if (showInPortrait)
            {
                inventory.ShowItem(item.MaterialName);
            }
        }

        /// <summary>
        /// Reverses Enter. The item material is restored only when a hover material exists, because
        /// only then was it swapped out.
        /// </summary>
        public void Leave()
        {
            SetShadowColor(1, 1, 1, 0.35f);
            if (hoverMaterial != null)
            {
                item.MaterialName = itemMaterial.Name;
            }
            if (showInPortrait)
            {
                inventory.ShowItem(null);
            }
        }

        /// <summary>
        /// Rebuilds materials only when the interactable's status differs from the last seen value.
        /// A visible caption means Pick last found the mouse over the item, so in that case the
        /// inventory is given the new material.
        /// </summary>
        public void Advance(float time)
        {
            if (interactable == null)
                return;
            int newStatus = interactable.Status;

            if (newStatus == lastStatus)
                return;

            lastStatus = newStatus;

            SetMaterials();
            if (name != null && item != null && name.IsVisible && showInPortrait)
            {
                inventory.ShowItem(item.MaterialName);
            }
        }

        #endregion

        #region IPickableFacet Member

        /// <summary>
        /// Hit-tests in pixels: relative mouse coordinates are scaled by the configured screen size
        /// and compared with the item's edges offset by the parent, shrunk by 4 px on each side. On
        /// 1024x768, relX 0.5 is x 512. An item with Left 100 and Right 164 under a parent at Left
        /// 400 accepts x from 504 to 560.
        /// </summary>
        public bool Pick(Ray ray, float relX, float relY, out float distance)
        {
            if (!visible)
            {
                distance = float.PositiveInfinity;
                return false;
            }

            float width = Data.Config.Int["graphic", "width", 1024];
            float height = Data.Config.Int["graphic", "height", 768];
            float mouseX = width * relX;
            float mouseY = height * relY;
            // The negated parent Z-order means higher containers report smaller distances, and
            // every item in one container reports the same value.
            distance = -papa.ZOrder;
            float tolerance = 4.0f;

            bool hasContainedMouse = mouseX <= papa.Left + Right - tolerance && mouseX >= papa.Left + Left + tolerance && mouseY >= papa.Top + Top + tolerance && mouseY <= papa.Top + Bottom - tolerance;

            if (hasContainedMouse && interactable != null)
            {
                // Re-fetches the interactable by id before rebuilding the caption from it.
                interactable = Location.ActiveLocation.interactionManager.GetInteractable(Id);

                if (name != null)
                {
                    name.Caption = interactable.ToString("u");
                    name.Width = 1.0f * ViewportOverlayManager.GetWordWidth(name.Caption, (FontPtr)FontManager.Singleton.GetByName(name.FontName), name.CharHeight);
                    name.Left = (float)Math.Min(Data.Config.Float["graphic", "width", 1024] - name.Width / 2.0f, Math.Max(name.Width / 2.0f, name.Left));
                }
            }

            // Caption visibility follows containment: shown while the mouse is over the item,
            // hidden otherwise, and toggled only on a change.
            if (name != null && hasContainedMouse != name.IsVisible)
            {
                if (hasContainedMouse)
                    name.Show();
                else
                    name.Hide();
            }

            return hasContainedMouse;
        }

        #endregion

        #region IDisposable Member

        /// <summary>
        /// Removes each panel from its parent before destroying it, child first, and nulls the
        /// fields so a second Dispose does nothing. Materials stay registered in the material
        /// manager.
        /// </summary>
        public override void Dispose()
        {
            if (item != null)
            {
                shadow.RemoveChild(item.Name);
                OverlayManager.Singleton.DestroyOverlayElement(item);
                item = null;
            }
            if (shadow != null)
            {
                papa.RemoveChild(shadow.Name);
                OverlayManager.Singleton.DestroyOverlayElement(shadow);
                shadow = null;
            }
            if (name != null)
            {
                OverlayFacet.RemoveFromParentOverlay(name);
                OverlayManager.Singleton.DestroyOverlayElement(name);
                name = null;
            }
        }

        #endregion

        #region IVisibleFacet Members

        /// <summary>
        /// Hides all three elements. The visible flag makes repeated calls no-ops and makes Pick
        /// miss; Show mirrors this.
        /// </summary>
        public void Hide()
        {
            if (!visible)
                return;

            item.Hide();
            shadow.Hide();
            if (name != null)
            {
                name.Hide();
            }

            visible = false;
        }

        public void Show()
        {
            if (visible)
                return;

            item.Show();
            shadow.Show();
            if (name != null)
            {
                name.Show();
            }

            visible = true;
        }

        internal bool Visible
        {
            get
            {
                return visible;
            }
        }

        /// <summary>
        /// Callback that MouseUp forwards to; MouseUp returns false while none is set.
        /// </summary>
        public MouseUpDelegate MouseUpHandler
        {
            set
            {
                mouseUpHandler = value;
            }
        }

        public delegate bool MouseUpDelegate(System.Windows.Forms.MouseEventArgs e);
        private MouseUpDelegate mouseUpHandler;

        #endregion

        #region IGuiFacet Member

        public void MouseMove(System.Windows.Forms.MouseEventArgs e, float relX, float relY)
        {
        }

        public void MouseDrag(System.Windows.Forms.MouseEventArgs e, float relX, float relY)
        {
        }

        public bool MouseUp(System.Windows.Forms.MouseEventArgs e)
        {
            if (mouseUpHandler == null)
                return false;
            return mouseUpHandler(e);
        }

        #endregion
    }
}
