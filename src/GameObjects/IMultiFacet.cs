using System;

namespace Ceville.GameObjects
{
	/// <summary>
	/// Marker: an interface that takes this one directly gets a list per game object, so one
	/// object may hold many facets of it.
	/// </summary>
	public interface IMultiFacet
	{
	}
}
