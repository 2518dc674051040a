using System;

namespace Ceville.GameObjects
{
	/// <summary>
	/// Advanced every frame by GameObject.AdvanceFacets; an object may hold several.
	/// </summary>
	public interface IAdvancingFacet : IMultiFacet
	{
		void Advance(float time);
	}
}
