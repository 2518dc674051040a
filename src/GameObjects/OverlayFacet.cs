/*
 * Wraps a Mogre overlay element as a facet of a game object. The facet is hit-tested by screen
 * position, passes enter, leave and mouse events to Python functions named in string fields, and
 * runs an optional callback from Advance. A static registry shared by all facets keeps one Overlay
 * and one full-screen panel per z-order. Containers go straight onto the Overlay, other elements
 * into the panel, and parentOverlays remembers where each went so it can be detached. The Pickable
 * and Advancer setters keep the game object's facet registrations in step, and Reset tears the
 * whole registry down.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.Serialization;

using Mogre;

namespace Ceville.GameObjects
{
	[Serializable]
	public class OverlayFacet : BaseFacet, IPickableFacet, IGuiFacet, IAdvancingFacet, ISerializable
	{
		protected OverlayElement overlayElement;
		private bool semiTransparent = false;
		private bool pickable = true;
		/// <summary>
		/// Non-null exactly while the facet is registered as IAdvancingFacet; both constructors
		/// drop that registration and the Advancer setter restores it.
		/// </summary>
		private AdvanceDelegate advancer;

		public delegate void AdvanceDelegate(OverlayFacet overlayFacet, float time);

		private static Dictionary<ushort, Overlay> defaultOverlays = new Dictionary<ushort, Overlay>();
		private static Dictionary<ushort, OverlayContainer> defaultOverlayContainers = new Dictionary<ushort, OverlayContainer>();
		/// <summary>
		/// Maps each added element to the Overlay that holds it: directly for containers, and
		/// through that Overlay's panel for other elements.
		/// </summary>
		private static Dictionary<OverlayElement, Overlay> parentOverlays = new Dictionary<OverlayElement, Overlay>();

		/// <summary>
		/// A larger value draws above a smaller one, and constants with the same value, such as
		/// portrait and zoom exit, share one Overlay and panel.
		/// </summary>
		public const ushort ZORDER_INVENTORY_BAR = 10;
		public const ushort ZORDER_PORTRAIT = 20;
		public const ushort ZORDER_ZOOM_EXIT = 20;

		public const ushort ZORDER_DEFAULT_GUI = 30;
		public const ushort ZORDER_LETTERBOX = 40;
		public const ushort ZORDER_MAP = 50;
		public const ushort ZORDER_TEXT = 60;
		public const ushort ZORDER_DIALOG_GUI = 70;

		public const ushort ZORDER_FADEOUT = 160;
		public const ushort ZORDER_TITLE = 170;
		public const ushort ZORDER_MENU = 180;
		public const ushort ZORDER_MOVIE = 190;
		public const ushort ZORDER_LOADING_SCREEN = 200;
		public const ushort ZORDER_DEV_WIDESCREEN_INDICATOR = 210;
		public const ushort ZORDER_DEV_TEXT = 220;
		public const ushort ZORDER_DEV_CONSOLE = 230;
		public const ushort ZORDER_MOUSE_ATTACHMENTS = 240;
		public const ushort ZORDER_MOUSE_CURSOR = 250;

		public string EnterHandler = null;
		public string LeaveHandler = null;
		public string MouseUpHandler = null;
		public string MouseMoveHandler = null;
		public string MouseDragHandler = null;

		public OverlayFacet(String id, OverlayElement overlayElement, bool pickable) :
			this(id, overlayElement, pickable, ZORDER_DEFAULT_GUI)
		{
		}

		public OverlayFacet(String id, OverlayElement overlayElement, bool pickable, ushort zorder) : base(id)
		{
			this.overlayElement = overlayElement;
			overlayElement.Show();
			
			// The field starts true and the setter returns early when nothing changes, so passing
			// true keeps the existing registration and only false removes IPickableFacet.
			this.Pickable = pickable;
			// BaseFacet registered it under all its interfaces; it advances only once an Advancer is set.
			GameObject.Get(this.Id).RemoveFacet(this, typeof(IAdvancingFacet));

			AddToDefaultOverlay(overlayElement, zorder);
		}

		public bool SemiTransparent
		{
			get
			{
				return semiTransparent;
			}
			set
			{
				semiTransparent = value;
			}
		}

		public AdvanceDelegate Advancer
		{
			get
			{
				return advancer;
			}
			set
			{
				// Registration changes only on a switch between null and non-null; swapping one
				// delegate for another leaves it alone, so the facet is never added twice.
				if (advancer != null && value == null)
				{
					GameObject.Get(this.Id).RemoveFacet(this, typeof(IAdvancingFacet));
				}
				else if (advancer == null && value != null)
				{
					GameObject.Get(this.Id).AddFacet(this, typeof(IAdvancingFacet));
				}
				this.advancer = value;
			}
		}

		public bool Pickable
		{
			get
			{
				return pickable;
			}
			set
			{
				if (pickable == value) return;
				pickable = value;
				if (pickable)
				{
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
			// Scales the relative cursor position to pixels using the configured size (1024×768
			// when unset) and tests the box with inclusive edges. For example, relX 0.5 at width
			// 1024 gives x 512, a hit for Left 500 and Width 20. The distance is the negated
			// ZOrder, so a higher ZOrder gives a smaller distance.
			float x = Data.Config.Int["graphic", "width", 1024] * relX;
			float y = Data.Config.Int["graphic", "height", 768] * relY;
			distance = -overlayElement.ZOrder;
			return (x <= overlayElement.Left + overlayElement.Width &&
				x >= overlayElement.Left &&
				y <= overlayElement.Top + overlayElement.Height &&
				y >= overlayElement.Top);
		}

        public void Enter()
        {
            // Handler errors are caught and logged so a failing script does not reach the caller;
            // Leave, MouseMove and MouseDrag do the same.
            try
            {
                if (EnterHandler != null)
                    Python.Instance.Call(EnterHandler, this);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error during " + Id + ".Enter\r\n" + e.ToString());
            }
        }

        public void Leave()
        {
            try
            {
                if (LeaveHandler != null)
                    Python.Instance.Call(LeaveHandler, this);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error during " + Id + ".Leave\r\n" + e.ToString());
            }
        }

		public bool MouseUp(MouseEventArgs e)
		{
			// Unlike the other event methods, exceptions from the handler are not caught here;
			// without a handler the result is false.
			if (MouseUpHandler != null)
				return Python.Instance.Call<bool>(MouseUpHandler, null, this, e);
			return false;
		}

        public void MouseMove(MouseEventArgs e, float relX, float relY)
        {
            try
            {
                if (MouseMoveHandler != null)
                    Python.Instance.Call(MouseMoveHandler, this, e, relX, relY);
            }
            catch (Exception exception)
            {
                Console.WriteLine("Error during " + Id + ".MouseMove\r\n" + exception.ToString());
            }
        }

        public void MouseDrag(MouseEventArgs e, float relX, float relY)
        {
            try
            {
                if (MouseDragHandler != null)
                    Python.Instance.Call(MouseDragHandler, this, e, relX, relY);
            }
            catch (Exception exception)
            {
                Console.WriteLine("Error during " + Id + ".MouseDrag\r\n" + exception.ToString());
            }
        }

		public float Left
		{
			// Values are given unscaled and multiplied by the stretch factor, so Left 100 with
			// XStretch 1.5 stores 150.
			set { overlayElement.Left = value * Ogre.Instance.XStretch; }
		}

		public float Top
		{
			set { overlayElement.Top = value * Ogre.Instance.YStretch; }
		}

		public float Width
		{
			set { overlayElement.Width = value * Ogre.Instance.XStretch; }
		}

		public float Height
		{
			set { overlayElement.Height = value * Ogre.Instance.YStretch; }
		}

		public void Advance(float time)
		{
			if (advancer != null)
			{
				advancer(this, time);
			}
		}

		public override void Dispose()
		{
			if (overlayElement != null && !overlayElement.IsDisposed)
			{
				Console.WriteLine("OverlayFacet.Dispose: Destroying OverlayElement " + overlayElement.Name);
				Mogre.OverlayManager.Singleton.DestroyOverlayElement(overlayElement);
			}
			// Clearing the reference makes a second Dispose do nothing.
			overlayElement = null;
		}

		public static void AddToDefaultOverlay(OverlayContainer overlayContainer)
		{
			AddToDefaultOverlay(overlayContainer, ZORDER_DEFAULT_GUI);
		}

		public static void AddToDefaultOverlay(OverlayElement overlayElement)
		{
			AddToDefaultOverlay(overlayElement, ZORDER_DEFAULT_GUI);
		}

		public static void AddToDefaultOverlay(OverlayElement overlayElement, ushort zorder)
		{
			Console.WriteLine("Adding OverlayElement " + overlayElement.Name);
			if (overlayElement is OverlayContainer)
			{
				AddToDefaultOverlay(overlayElement as OverlayContainer, zorder);
				return;
			}

			// On first use of a z-order, the panel is made to cover the whole screen in relative
			// units (0,0 to 1,1). It is then registered through the container overload, which also
			// creates that z-order's Overlay; defaultOverlays[zorder] below relies on this.
			OverlayContainer defaultOverlayContainer;
			if (!defaultOverlayContainers.TryGetValue(zorder, out defaultOverlayContainer))
			{
				defaultOverlayContainer = (OverlayContainer)Mogre.OverlayManager.Singleton.CreateOverlayElement("Panel", "OF/DOC" + zorder);
				defaultOverlayContainer.MetricsMode = GuiMetricsMode.GMM_RELATIVE;
				defaultOverlayContainer.Left = 0;
				defaultOverlayContainer.Top = 0;
				defaultOverlayContainer.Width = 1;
				defaultOverlayContainer.Height = 1;
				defaultOverlayContainer.Show();
			    defaultOverlayContainers.Add(zorder, defaultOverlayContainer);
				OverlayFacet.AddToDefaultOverlay(defaultOverlayContainer, zorder);
			}
			
			Overlay overlay;
			// An element that is already registered is detached first, so it sits in one panel at
			// a time and the Add below meets no duplicate key.
			if (parentOverlays.TryGetValue(overlayElement, out overlay))
			{
				RemoveFromParentOverlay(overlayElement);
			}

			defaultOverlayContainer.AddChild(overlayElement);
			// The entry records the Overlay, not the panel; RemoveFromParentOverlay finds the
			// panel again through the Overlay's ZOrder.
			parentOverlays.Add(overlayElement, defaultOverlays[zorder]);
		}

		public static void AddToDefaultOverlay(OverlayContainer overlayContainer, ushort zorder)
		{
			Console.WriteLine("Adding OverlayContainer " + overlayContainer.Name);

			Overlay overlay;
			if (parentOverlays.TryGetValue(overlayContainer, out overlay))
			{
				RemoveFromParentOverlay(overlayContainer);
			}

			// The Overlay for a z-order is created, given that z-order and shown the first time it
			// is needed.
			if (!defaultOverlays.TryGetValue(zorder, out overlay))
			{
				overlay = Mogre.OverlayManager.Singleton.Create("OF/DO"+zorder);
				overlay.ZOrder = zorder;
				overlay.Show();
				defaultOverlays.Add(zorder, overlay);
			}

			overlay.Add2D(overlayContainer);
			parentOverlays.Add(overlayContainer, overlay);
			overlay.Show();
		}

		public static void RemoveFromParentOverlay(OverlayElement overlayElement)
		{
			if (overlayElement == null)
			{
				Console.WriteLine("Attempted to remove a null OverlayContainer from the default gui");
				return;
			}
			
			if (overlayElement is OverlayContainer)
			{
				// The as-cast gives the static type OverlayContainer, so this call binds to the
				// container overload instead of recursing.
				RemoveFromParentOverlay(overlayElement as OverlayContainer);
				return;
			}

			Overlay overlay;
			if (!parentOverlays.TryGetValue(overlayElement, out overlay))
			{
				Console.WriteLine("Given overlayElement (" + overlayElement.Name + ") was not in any of the default overlays (1)");
				return;
			}
			OverlayContainer parentContainer;
			if (!defaultOverlayContainers.TryGetValue(overlay.ZOrder, out parentContainer))
			{
				Console.WriteLine("Given overlayElement (" + overlayElement.Name + ") was not in any of the default overlays (2)");
				return;
			}
			try
			{
				// The entry is removed before RemoveChild runs, so it is gone even when
				// RemoveChild throws and the error is only logged.
				parentOverlays.Remove(overlayElement);
				parentContainer.RemoveChild(overlayElement.Name);
			}
			catch (Exception e)
			{
				Console.WriteLine("Error in OverlayFacet.RemoveFromParentOverlay: " + e.ToString());
			}
		}

		public static void RemoveFromParentOverlay(OverlayContainer overlayContainer)
		{
			if (overlayContainer == null)
			{
				Console.WriteLine("Attempted to remove a null OverlayContainer from the default gui");
				return;
			}
			Overlay overlay;
			if (!parentOverlays.TryGetValue(overlayContainer, out overlay))
			{
				Console.WriteLine("Given overlayContainer (" + overlayContainer.Name + ") was not in any of the default overlays");
				return;
			}
			try
			{
				parentOverlays.Remove(overlayContainer);
				overlay.Remove2D(overlayContainer);
			}
			catch (Exception e)
			{
				Console.WriteLine("Error in OverlayFacet.RemoveFromParentOverlay: " + e.ToString());
			}
		}

		/// <summary>
		/// Tears down in three passes, clearing each map after its pass: detach every tracked
		/// element, take each live panel off its Overlay and destroy it, then destroy each
		/// remaining Overlay. Panels leave their Overlays before the Overlays are destroyed. Each
		/// first-pass entry has its own try, so one failure does not stop the rest.
		/// </summary>
		public static void Reset()
		{
			foreach (KeyValuePair<OverlayElement, Overlay> elementParentPair in parentOverlays)
			{
				try
				{
					bool elementDef = elementParentPair.Key.IsDisposed;
					bool overlayDef = elementParentPair.Value.IsDisposed;
					if (elementDef || overlayDef) Console.WriteLine("There's still an overlayContainer in the defaultOverlay: " + (elementDef ? "<disposed>" : elementParentPair.Key.Name) + " in " + (overlayDef ? "<disposed>" : elementParentPair.Value.Name));

					// Containers hang on the Overlay itself; other elements hang on the panel for
					// the Overlay's z-order.
					if (elementParentPair.Key is OverlayContainer)
					{
						if (!overlayDef) elementParentPair.Value.Remove2D(elementParentPair.Key as OverlayContainer);
					}
					else if (!elementDef)
					{
						defaultOverlayContainers[elementParentPair.Value.ZOrder].RemoveChild(elementParentPair.Key.Name);
					}
				}
				catch (Exception e)
				{
					Console.WriteLine("Error during OverlayFacet.Reset: " + elementParentPair.Key + "/" + elementParentPair.Value + "+\r\n" + e.ToString());
				}
			}
			parentOverlays.Clear();

			foreach (KeyValuePair<ushort, OverlayContainer> zorderContainerPair in defaultOverlayContainers)
			{
				if (!zorderContainerPair.Value.IsDisposed)
				{
					defaultOverlays[zorderContainerPair.Key].Remove2D(zorderContainerPair.Value);
					Console.WriteLine("OverlayFacet.Reset: Destroying OverlayElement " + zorderContainerPair.Value.Name);
					Mogre.OverlayManager.Singleton.DestroyOverlayElement(zorderContainerPair.Value);
				}
			}
			defaultOverlayContainers.Clear();

			foreach (Overlay overlay in defaultOverlays.Values)
			{
				if (!overlay.IsDisposed)
				{
					Console.WriteLine("Adding Overlay " + overlay.Name);
					Mogre.OverlayManager.Singleton.Destroy(overlay);
				}
			}
			defaultOverlays.Clear();
		}

		protected OverlayFacet(SerializationInfo info, StreamingContext context)
			: base((string)info.GetValue("id", typeof(string)))
		{
			// Only the id is restored, matching GetObjectData, and no Advancer is restored, so the
			// IAdvancingFacet registration is dropped as in the main constructor.
			GameObject.Get(this.Id).RemoveFacet(this, typeof(IAdvancingFacet));
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("id", this.Id);
		}
	}
}
