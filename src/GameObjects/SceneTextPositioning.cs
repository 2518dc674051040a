using System;

namespace Ceville.GameObjects
{
	/// <summary>
	/// Where a scene text sits relative to its host. Any value without a case of its own, such
	/// as H_FALL, is placed like ARROUND.
	/// </summary>
	public enum SceneTextPositioning
	{
		ARROUND,
		OVERHEAD,
		NECK_DOWNWARDS,
		H_FALL
	}
}
