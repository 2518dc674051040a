/*
 * Walks every material held by the material manager and changes those whose names end in "alpha"
 * or "alpha4", in every pass of every technique except one named "100". "alpha" passes reject
 * pixels whose alpha is below 128, and "alpha4" passes get transparent alpha blending with depth
 * writes turned off.
 */
using System;
using Mogre;

namespace Ceville
{
	/// <summary>
	/// Adds alpha reject settings to all materials loaded.
	/// </summary>
	public class MaterialAlphaAdder
	{
		private static readonly string HARD_ALPHA_POSTFIX = "alpha";
		private static readonly string SOFT_ALPHA_POSTFIX = "alpha4";

		public static void AddAlpha4AllMaterials()
		{
			ResourceManager.ResourceMapIterator rit = MaterialManager.Singleton.GetResourceIterator();

			while (rit.MoveNext())
			{
				String resourceName = rit.Current.Name;
				if (resourceName.EndsWith(HARD_ALPHA_POSTFIX)
					|| resourceName.EndsWith(SOFT_ALPHA_POSTFIX))
				{
					Material.TechniqueIterator tit = ((MaterialPtr)rit.Current).GetTechniqueIterator();
					while (tit.MoveNext())
					{
						if (tit.Current.Name.Equals("100"))
							continue;

						Technique.PassIterator pit = tit.Current.GetPassIterator();
						while (pit.MoveNext())
						{
							// A name ending in "alpha4" does not end in "alpha", so each material
							// takes exactly one of these branches.
							if (resourceName.EndsWith(HARD_ALPHA_POSTFIX))
							{
								pit.Current.SetAlphaRejectSettings(CompareFunction.CMPF_GREATER_EQUAL, 128);
							}
							else if (resourceName.EndsWith(SOFT_ALPHA_POSTFIX))
							{
								pit.Current.SetSceneBlending(SceneBlendType.SBT_TRANSPARENT_ALPHA);
								pit.Current.DepthWriteEnabled = false;
							}
						}
					}
				}
			}
		}
	}
}
