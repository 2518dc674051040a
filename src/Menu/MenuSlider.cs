/*
 * A text button with a slider track panel and a marker panel added as children. It turns mouse x
 * positions into an index into a list of item labels. The marker's left edge moves in steps of
 * segmentWidth from sliderMarkerMinX toward sliderMarkerMaxX. The caption shows "caption - label"
 * for the current item, and IndexChanged fires with the new index whenever it changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using Mogre;

namespace Ceville.Menu
{
	/// <summary>
	/// Slider button with a label. Can be set to have multiple values
	///  (predetermined set of decimal numbers).
	/// </summary>
	class MenuSlider : MenuTextButton
	{
		PanelOverlayElement sliderMarker;
		int sliderMarkerMinX;
		int sliderMarkerMaxX;
		PanelOverlayElement slider;
		string caption;
		List<Object> itemLabels;
		int index = 0;
		float segmentWidth;
		int preClickIndex;

		public event Action<MenuSlider, int> IndexChanged
		{
			add { indexChangedEvent += value; }
			remove { indexChangedEvent -= value; }
		}
		event Action<MenuSlider, int> indexChangedEvent;

		public MenuSlider(
			String caption,
			ColourValue color,
			FontInfo font,
			
			string sliderMaterial,
			int    sliderX,
			int    sliderY,
			int    sliderWidth,
			int    sliderHeight,
			
			string sliderMarkerMaterial,
			int    sliderMarkerMinX,
			int    sliderMarkerMaxX,
			int    sliderMarkerY,
			int    sliderMarkerWidth,
			int    sliderMarkerHeight,
			ushort zorder)
			: base(caption, color, font, zorder)
		{
			this.caption = caption;
			this.sliderMarkerMinX = sliderMarkerMinX;
			this.sliderMarkerMaxX = sliderMarkerMaxX;
			itemLabels = new List<Object>();
			index = 0;
			UpdateSegmentWidth();

			slider = (PanelOverlayElement)OverlayManager.Singleton.CreateOverlayElement("Panel", "Men/Slid"+instanceId);
			slider.MetricsMode = GuiMetricsMode.GMM_PIXELS;
			slider.MaterialName = sliderMaterial;
			slider.Left = sliderX;
			slider.Top = sliderY;
			slider.Width = sliderWidth;
			slider.Height = sliderHeight;
			slider.Show();
			panel.AddChild(slider);
			
			sliderMarker = (PanelOverlayElement)OverlayManager.Singleton.CreateOverlayElement("Panel", "Men/SlidMark"+instanceId);
			sliderMarker.MetricsMode = GuiMetricsMode.GMM_PIXELS;
			sliderMarker.MaterialName = sliderMarkerMaterial;
			sliderMarker.Left = sliderMarkerMinX;
			sliderMarker.Top = sliderMarkerY;
			sliderMarker.Width = sliderMarkerWidth;
			sliderMarker.Height = sliderMarkerHeight;
			sliderMarker.Show();
			slider.AddChild(sliderMarker);
		}

		public override void  Dispose()
		{
			// The marker is detached from the slider before the slider is detached from the panel.
			// Nulling each field keeps a second Dispose from touching elements that were already
			// destroyed.
			if (sliderMarker != null)
			{
				slider.RemoveChild(sliderMarker.Name);
				OverlayManager.Singleton.DestroyOverlayElement(sliderMarker);
				sliderMarker = null;
			}
			if (slider != null)
			{
				panel.RemoveChild(slider.Name);
				OverlayManager.Singleton.DestroyOverlayElement(slider);
				slider = null;
			}
			base.Dispose();
		}

		public override void  MouseDown(Point position, Keys modifier)
		{
			// Saved so that MouseMove can restore this index if the press is undone.
			preClickIndex = index;
			UpdateSliderMarkerPosition(position.X);
			base.MouseDown(position, modifier);
		}

		public override void  MouseMove(Point position, Keys modifier, bool mayReactToMouse)
		{
			bool moved = MouseMoveWorker(position, modifier, mayReactToMouse);
			if (!clicked)
			{
				return;
			}
			// During a press, a false result from the worker sets the index back to its value
			// before the press. Otherwise the marker follows the pointer.
			if (!moved)
			{
				// We moved from the click position, but not to a different index in this
				// slider, so "unclick" by resetting the index to what it was pre-click.
				Index = preClickIndex;
				return;
			}
			UpdateSliderMarkerPosition(position.X);
		}

		private void UpdateSliderMarkerPosition(int x)
		{
			// This is the screen x of the marker's centre at index 0. For example, with min 10,
			// max 110, 5 items (segmentWidth 25), marker width 20, slider.Left 100 and panel.Left
			// 50, the centre is 170. A mouse at x 200 then gives (200 - 170 + 12.5) / 25 = 1.7,
			// which becomes index 1.
			float sliderMarkerCenterX = sliderMarker.Width / 2 + sliderMarkerMinX
				+ slider.Left + panel.Left;
			
			// adding segmentWidth/2 effectively casts down (rounds)
			Index = (int)((x - sliderMarkerCenterX + segmentWidth/2) / segmentWidth);
		}
		
		public int Index
		{
			get
			{
				return index;
			}
			
			set
			{
				// The equality check runs both before and after clamping. A value that clamps to
				// the current index, such as 9 with 5 items while already at 4, therefore neither
				// moves the marker nor raises IndexChanged.
				if (index == value)
				{
					return;
				}
				if (value < 0)
				{
					value = 0;
				}
				else if (value >= itemLabels.Count)
				{
					value = itemLabels.Count - 1;
				}
				if (index == value)
				{
					return;
				}
				index = value;
				sliderMarker.Left = sliderMarkerMinX + index * segmentWidth;
				UpdateLabel();

				if (indexChangedEvent != null)
				{
					indexChangedEvent(this, index);
				}
			}
		}

		private void UpdateLabel()
		{
			text.Caption = itemLabels.Count > 0 ? caption + " - " + itemLabels[index].ToString() : caption;
		}

		public void SetItems(System.Collections.IList items)
		{
			itemLabels.Clear();
			itemLabels.Capacity = items.Count;
			foreach (Object item in items)
			{
				itemLabels.Add(item);
			}
			UpdateSegmentWidth();
			// The index is reset directly rather than through Index, so the marker and label are
			// always refreshed. The event still fires only if the index was not already 0.
			bool changed = index != 0;
			index = 0;
			sliderMarker.Left = sliderMarkerMinX;
			UpdateLabel();
			if (changed && indexChangedEvent != null)
			{
				indexChangedEvent(this, index);
			}
		}

		private void UpdateSegmentWidth()
		{
			// With zero or one item there is no span to divide. With more items, dividing by Count
			// - 1 puts the first item at min and the last at max; for example, min 10, max 110 and
			// 5 items give 25.
			if (itemLabels.Count <= 1)
			{
				segmentWidth = float.PositiveInfinity;
			}
			else
			{
				segmentWidth = (sliderMarkerMaxX - sliderMarkerMinX) / (float)(itemLabels.Count - 1);
			}
		}
	}
}
