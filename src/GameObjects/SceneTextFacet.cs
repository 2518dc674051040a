/*
 * Represents a piece of text attached to a scene object, grouped into containers that carry the
 * shared layout settings. Each SceneTextFacet holds its text, a second string set alongside it, a
 * colour and an untyped payload, and adds itself to a container that is either passed in or
 * created for it. SceneTextContainer keeps the host id, positioning priorities, an optional clamp
 * distance, bullet and dialog flags, and the list of its texts. Picking is handed to the render
 * window manager; serialization stores only the id.
 */
using System.Diagnostics;
using System.Runtime.Serialization;
using Mogre;

namespace Ceville.GameObjects
{
	[System.Serializable, DebuggerDisplay("SceneTextFacet {id,nq} {text}")]
	public class SceneTextFacet : BaseFacet, IPickableFacet, ISerializable
	{
		private string text = "";
		public string Text
		{
			get { return text; }
			set { text = value; }
		}
		private string ensuredText;
		
		/// <summary>
		/// Sets both strings in one call.
		/// </summary>
		public void SetText(string text, string ensureText)
		{
			this.text = text;
			ensuredText = ensureText;
		}
		
		public string EnsureText
		{
			get { return ensuredText; }
			set { ensuredText = value; }
		}
		
		public SceneTextContainer container;
		
		private ColourValue colour = ColourValue.White;
		public ColourValue Colour
		{
			get { return colour; }
			set { colour = value; }
		}

		/// <summary>
		/// Untyped payload for callers; not serialized.
		/// </summary>
		public object Data;

		public SceneTextFacet(string id, string text, SceneTextContainer container) : base(id)
		{
			this.text = text;
			this.container = container;
			container.AddSceneText(this);
		}

		public SceneTextFacet(string id, string text, params SceneTextPositioning[] positioningPriority) : base(id)
		{
			this.text = text;
			// Own container whose id and host id both equal this facet's id, with no clamp
			// distance and no bullet.
			container = new SceneTextContainer(id, id, null, positioningPriority);
			container.AddSceneText(this);
		}

		public bool IsDialog
		{
			// Write-only pass-through; it needs a container.
			set { container.IsDialog = value; }
		}
		
		public bool Pick(Ray ray, float relX, float relY, out float distance)
		{
			// We interpret the Relative Mouse Position as Normalized Device Coords.
			return Ogre.Instance.RenderWindowManager.PickOverlay(this, relX, relY, out distance);
		}
		
		private bool semiTransparent;
		public bool SemiTransparent
		{
			get { return semiTransparent; }
			set { semiTransparent = value; }
		}
		
		/// <summary>
		/// Hovering has no effect for scene texts.
		/// </summary>
		public void Enter()
		{
		}
		
		public void Leave()
		{
		}
		
		#region Serializable
		
		/// <summary>
		/// Only the id is restored; text and colour take their field initial values and the
		/// container stays null until assigned.
		/// </summary>
		protected SceneTextFacet(SerializationInfo info, StreamingContext context) : base(info.GetString("id"))
		{
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("id", Id);
		}
		
		#endregion
	}

	public class SceneTextContainer : BaseFacet
	{
		private string hostId;
		private SceneTextPositioning[] positioningPriority;
		private float? clampToViewportDistance;
		private bool bullet;

		/// <summary>
		/// Chains with the bullet flag off.
		/// </summary>
		public SceneTextContainer(string id, string hostId, float? clampToViewportDistance, params SceneTextPositioning[] positioningPriority) : this(id, hostId, clampToViewportDistance, false, positioningPriority) {}

		public SceneTextContainer(string id, string hostId, float? clampToViewportDistance, bool bullet, params SceneTextPositioning[] positioningPriority) : base(id)
		{
			this.hostId = hostId;
			this.clampToViewportDistance = clampToViewportDistance;
			this.bullet = bullet;
			this.positioningPriority = positioningPriority;
		}

		/// <summary>
		/// Grows on each AddSceneText with no duplicate check; one container can hold several
		/// texts.
		/// </summary>
		private System.Collections.Generic.List<SceneTextFacet> sceneTexts = new System.Collections.Generic.List<SceneTextFacet>();
		public void AddSceneText(SceneTextFacet facet)
		{
			sceneTexts.Add(facet);
		}

		public string HostId
		{
			get { return hostId; }
		}

		public float? ClampToViewportDistance
		{
			get { return clampToViewportDistance; }
			set { clampToViewportDistance = value; }
		}

		public bool Bullet
		{
			get { return bullet; }
		}

		public SceneTextPositioning[] SceneTextPositioningPriority
		{
			get { return positioningPriority; }
		}
		
		public System.Collections.Generic.IList<SceneTextFacet> SceneTexts
		{
			// Read-only wrapper over the live list, so callers can't add but do see later
			// additions.
			get { return sceneTexts.AsReadOnly(); }
		}
		
		private bool isDialog = false;
		
		public bool IsDialog
		{
			get { return isDialog; }
			set { isDialog = value; }
		}
	}
}
