using System;

namespace Ceville.GameObjects
{
	/// <summary>
	/// Switched on and off by GameObject.ActivateOnlyIds; an object may hold several.
	/// </summary>
	public interface IActivationFacet : IMultiFacet
	{
		bool Active { get; set; }
	}
}
