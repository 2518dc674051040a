using System;
using Mogre;

namespace Ceville.GameObjects
{
	/// <summary>
	/// The place of a game object in the world; one per object.
	/// </summary>
	public interface IWorldpositionFacet : IFacet
	{
		Vector3 Position { get; set; }
		Quaternion Orientation { get; set; }
		Vector3 LookAtPoint { get; }
		float Radius { get; }
		bool Visible { get; }
		AxisAlignedBox WorldBoundingBox { get; }

		/// <summary>
		/// Radians, relative to the current orientation.
		/// </summary>
		void Rotate(Vector3 axis, float radian);
		void Scale(Vector3 scalar);
		void Translate(Vector3 translation);
	}
}
