/*
 * Base for anything holding an interest setting that can report a world position for it.
 */
using System;
using Ceville.GameObjects;
using Mogre;

namespace Ceville.WELTEREN
{
	[Serializable]
	public abstract class TargetOfInterest
	{
		public readonly Interest MInterest;

		public abstract Mogre.Vector3 GetGlobalPosition();

		public TargetOfInterest(Interest interest)
		{
			this.MInterest = interest;
		}
	}
}
