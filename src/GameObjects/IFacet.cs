using System;

namespace Ceville.GameObjects
{
	/// <summary>
	/// A part of a game object. GameObject registers a facet under each of its interfaces except
	/// this one, so IFacet itself never becomes a registry key.
	/// </summary>
	public interface IFacet
	{
		string Id { get; }

		void Dispose();
	}
}
