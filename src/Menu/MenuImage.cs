/*
 * Shows one overlay panel in the default overlay as an image-only menu control that ignores input.
 * Its material is either a named material, or a clone of the menu base material with its
 * DecalTexture unit set. DisposeMaterial returns any clone and drops the cached alpha parameters,
 * so SetAlpha fetches them again for the new material.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Mogre;
using Ceville.GameObjects;

namespace Ceville.Menu
{
	class MenuImage : IMenuControl, IDisposable
	{
		PanelOverlayElement panel;
		GpuProgramParametersSharedPtr gpp;
		MaterialPtr panelMaterial = null;

		/// <summary>
		/// Shared counter that gives each panel a distinct overlay element name.
		/// </summary>
		private static int instanceCounter = 0;
		private int instanceId;
		
		//INTERNAL DATA:
		private float alpha = -1;
		
		public MenuImage(ushort zorder)
		{
			instanceId = instanceCounter++;
			panel = (PanelOverlayElement) OverlayManager.Singleton.CreateOverlayElement("Panel", "Men/MI" + instanceId);
			panel.Show();
			
			Console.WriteLine("Adding MenuImage "+panel.Name+" with zorder "+zorder);
			OverlayFacet.AddToDefaultOverlay(panel, zorder);
		}

		public void SetMaterial(string materialName)
		{
			DisposeMaterial();
			panel.MaterialName = materialName;
		}
		
		public void SetAlpha(float newAlpha)
		{
			// alpha starts at -1 and is reset to -1 whenever the parameters are dropped, so the
			// next call with any other value is applied.
			if (alpha == newAlpha)
				return;
			
			// The parameters are fetched lazily from whatever material the panel has at that
			// moment.
			if (gpp == null)
				gpp = Ogre.GetMaterialAlphaFPP(panel.GetMaterial().Name);
			
			alpha = newAlpha;
			Ogre.SetAlpha(gpp, alpha);
		}
		
		public void SetTexture(string textureName)
		{
			DisposeMaterial();
			// Each call works on a new clone, which DisposeMaterial hands back to the trustee.
			panelMaterial = MogreMaterialTrustee.ClonedMaterial(ModeMenu2.BASE_MATERIAL);
			panelMaterial.GetTechnique(0).GetPass(0).GetTextureUnitState("DecalTexture").SetTextureName(textureName);
			panel.MaterialName = panelMaterial.Name;
		}
		
		public void SetUV(float u1, float v1, float u2, float v2)
		{
			panel.SetUV(u1, v1, u2, v2);
		}
		
		public void DisposeMaterial()
		{
			if (panelMaterial != null) {
				MogreMaterialTrustee.ReturnMaterial(panelMaterial);
				panelMaterial = null;
			}
			if (gpp != null) {
				gpp.Dispose();
				gpp = null;
				alpha = -1;
			}
		}

		public void Dispose()
		{
			try
			{
				if (panel != null)
				{
					// The panel is detached from its overlay before the element is destroyed and
					// the wrapper disposed; any exception is logged and swallowed.
					OverlayFacet.RemoveFromParentOverlay(panel);
					OverlayManager.Singleton.DestroyOverlayElement(panel);
					panel.Dispose();
					panel = null;
				}
				DisposeMaterial();
			}
			catch (Exception e)
			{
				Console.WriteLine("Exception during MenuTextButton.Dispose: " + e.ToString());
			}
		}
		
		public void SetPosition(GuiMetricsMode metricsMode, float left, float top, float width, float height) 
		{
			panel.MetricsMode = metricsMode;
			panel.Left = left;
			panel.Top = top;
			panel.Width = width;
			panel.Height = height;
		}
		
		public float Left {
			get { return panel.Left; }
			set { panel.Left = value; }
		}
		
		public float Top {
			get { return panel.Top; }
			set { panel.Top = value; }
		}
		
		public float Width  {
			get { return panel.Width; }
			set { panel.Width = value; }
		}
		
		public float Height {
			get { return panel.Height; }
			set { panel.Height = value; }
		}
		
		public void Update(float time, Point position, Keys modifier, bool mayReactToMouse)
		{}
		
		public void MouseDown(Point position, Keys modifier)
		{}
		
		public void MouseUp(Point position, Keys modifier)
		{}
		
		public void MouseMove(Point position, Keys modifier, bool mayReactToMouse)
		{}
		
		/// <summary>
		/// Returns false for every point, so picking never selects this image.
		/// </summary>
		public bool Pick(Point position)
		{
			return false;
		}
		
		public bool WantsUpdates
		{
			get { return false; }
		}
		
		public virtual void KeyDown(Keys key, Keys modifier) 
		{}
		public virtual void KeyPress(KeyPressEventArgs args, Keys modifier) 
		{}
	}
}
