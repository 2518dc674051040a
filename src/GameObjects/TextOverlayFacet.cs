/*
 * Creates a text-area overlay element named by the facet id, styles it in pixel units, and exposes
 * its caption and colour. It saves the id and pickable flag and rebuilds the element from them at
 * the default GUI z-order.
 */
using System;
using System.Runtime.Serialization;

using Mogre;

namespace Ceville.GameObjects
{
	[Serializable]
	public class TextOverlayFacet : OverlayFacet, ISerializable
	{
		public TextOverlayFacet(String id, bool pickable, ushort zorder) :
			base(id, Mogre.OverlayManager.Singleton.CreateOverlayElement("TextArea", id), pickable, zorder)
		{
			TextAreaOverlayElement textAreaOverlayElement = (TextAreaOverlayElement)overlayElement;
			textAreaOverlayElement.FontName = "Phosphorus";
			textAreaOverlayElement.MetricsMode = Mogre.GuiMetricsMode.GMM_PIXELS;
			textAreaOverlayElement.CharHeight = 30;
			textAreaOverlayElement.Height = 30;
			textAreaOverlayElement.SpaceWidth = 18;
		}

		public string Text
		{
			set { ((TextAreaOverlayElement)overlayElement).Caption = value; }
			get { return ((TextAreaOverlayElement)overlayElement).Caption; }
		}

		public Mogre.ColourValue ColourValue
		{
			set { ((TextAreaOverlayElement)overlayElement).Colour = value; }
			get { return ((TextAreaOverlayElement)overlayElement).Colour; }
		}

		protected TextOverlayFacet(SerializationInfo info, StreamingContext context)
			: base((string)info.GetValue("id", typeof(string)), Mogre.OverlayManager.Singleton.CreateOverlayElement("TextArea", (string)info.GetValue("id", typeof(string))), (bool)info.GetValue("pickable", typeof(Boolean))) { }

		/// <summary>
		/// Because the class lists ISerializable again, this method, not the hidden base one, is
		/// what the serializer calls, so pickable is saved for the constructor above.
		/// </summary>
		public new void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("id", this.Id);
			info.AddValue("pickable", this.Pickable);
		}
	}
}
