/*
 * Moves a game object instantly to a fixed position and orientation. The constructor looks up the
 * object's world-position facet by id. The first Advance call with nonzero time writes the stored
 * orientation and then the position into that facet. A call with zero time moves nothing, and
 * Break stops any later move.
 */
using System;
using System.Text;
using IronPython.Runtime;
using Mogre;
using Ceville.GameObjects;
using GameObjects = Ceville.GameObjects;

namespace Ceville.Actions
{
	/// <summary>
	/// Represents an action that sets the position and orientiation instantly.
	/// </summary>
	public class Beam : IAction, IInteraction
	{
		private string id;
		private Vector3 destination;
		private Quaternion quat;

		private GameObjects.IWorldpositionFacet posFac;
		private object[] constructorParameters;
		/// <summary>
		/// Stays 0 until the move is applied. Any other value, including the 255 set by Break,
		/// keeps Advance from applying it.
		/// </summary>
		private byte stage = 0;

		private PythonGenerator actionPlayer = null;

		public Beam(string id, Vector3 pos, Quaternion quat)
		{
			object[] constParams = {id, pos};
			constructorParameters = constParams;
			this.id = id;
			this.destination = pos;
			this.quat = quat;
			GameObject go = GameObjects.GameObject.Get(id);
			posFac = go.GetFacet<IWorldpositionFacet>();
		}

		public ActionResult Advance(ref float time)
		{
			try
			{
				if (time == 0)
				{
					// With zero time, time is set to -1 and stage stays 0, so the next call with
					// nonzero time still performs the move.
					time = -1;
					return null;
				}
				if (stage == 0)
				{
					stage++;
					posFac.Orientation = quat;
					posFac.Position = destination;
				}
				return null;
			}
			catch (Exception e)
			{
				throw Interaction.LogThrowException(e);
			}
		}

		public bool Scripted
		{
			get { return false; }
		}

		public void Break()
		{
			stage = 255;
		}

		public PythonGenerator ActionPlayer
		{
			get { return actionPlayer; }
			set
			{
				if (actionPlayer != null)
					throw new Exception("ActionPlayer was already set!");
				actionPlayer = value;
			}
        }

        public override string ToString()
		{
			StringBuilder sb = new StringBuilder ();
			sb.Append("Beam(");
			for (int i = 0; i < constructorParameters.Length; i++)
			{
				if (i > 0)
				{
					sb.Append(", ");
				}
				sb.Append(constructorParameters[i]);
			}
			sb.Append(")\r\n");

			sb.Append("stage = ").Append(stage).Append("\r\n");

			sb.Append("\r\n");

			return sb.ToString();
		}
	}
}
