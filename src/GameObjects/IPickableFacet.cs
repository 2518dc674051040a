using System;
using Mogre;

namespace Ceville.GameObjects
{
	/// <summary>
	/// Takes IMultiFacet directly, so an object may hold several pickables and the classes that
	/// implement it (MeshFacet among them) keep a single slot of their own.
	/// </summary>
	public interface IPickableFacet : IFacet, IMultiFacet
	{
		/// <summary>
		/// True when the ray or the relative screen position hits the facet; distance is the
		/// distance along the ray.
		/// </summary>
		bool Pick(Ray ray, float relX, float relY, out float distance);

		/// <summary>
		/// A semi-transparent hit never replaces an opaque one when picking the nearest facet.
		/// </summary>
		bool SemiTransparent { get; }

		void Enter();
		void Leave();
	}
}
