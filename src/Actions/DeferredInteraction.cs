using System;
using System.Text;
using IronPython.Runtime;

namespace Ceville.Actions
{
	/// <summary>
	/// Represents an action that schedules deferred interactions and returns.
	/// </summary>
	/// <remarks>
	/// The given generator will be called (once) by using the given name and the given module.
	/// The generator can block the execution until a breaking event (break) has occured.
	/// After the generator has been executed, the given list of interactions is scheduled as
	/// singletons.
	/// </remarks>
	public class DeferredInteraction : IAction, IInteraction
	{
		private string generatorModule;
		private string generatorName;
		private string[] generatorParameters;
		private IInteraction[] deferredInteractions;
		private ModeGame modeGame;

		private object[] constructorParameters;
		/// <summary>
		/// 0 means the script has not started. 1 means the script was returned but the interactions
		/// are not yet scheduled. 2 or more means finished, and Advance returns null.
		/// </summary>
		private int phase = 0;

		private PythonGenerator actionPlayer = null;

		public DeferredInteraction(ModeGame modeGame, IInteraction[] deferredInteractions,
			string generatorName, string generatorModule, params string[] generatorParameters)
		{
			object[] constParams = {modeGame, deferredInteractions,
				generatorName, generatorModule, generatorParameters};
			constructorParameters = constParams;
			this.modeGame = modeGame;
			this.deferredInteractions = deferredInteractions;
			this.generatorModule = generatorModule;
			this.generatorName = generatorName;
			this.generatorParameters = generatorParameters;
		}

		public ActionResult Advance(ref float time)
		{
			if (phase == 0)
			{
				phase++;
				// The script result is cast to PythonGenerator, so a result of another type throws
				// here.
				return new ActionResult((PythonGenerator)Python.Instance.TryCall
					(generatorName, generatorModule, false, generatorParameters));
			}
			else if (phase == 1)
			{
				phase++;
				// This runs on the next Advance after the generator was handed out, and only once.
				modeGame.ScheduleSingleton(deferredInteractions);
			}
			return null;
		}

		public bool Scripted
		{
			// True only between starting the script and scheduling the interactions.
			get { return phase == 1; }
		}

		public void Break()
		{
		}

		public PythonGenerator ActionPlayer
		{
			get { return actionPlayer; }
			set
			{
				// Once a player is set, any further assignment throws, including null.
				if (actionPlayer != null)
					throw new Exception("ActionPlayer was already set!");
				actionPlayer = value;
			}
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder ();
			sb.Append("DeferredInteraction(");
			// Array entries print only as type names here; the loops below list their elements.
			for (int i = 0; i < constructorParameters.Length; i++)
			{
				if (i > 0)
				{
					sb.Append(", ");
				}
				sb.Append(constructorParameters[i]);
			}
			sb.Append(")\r\n");

			sb.Append("phase = ").Append(phase).Append("\r\n");

			for (int i = 0; i < generatorParameters.Length; i++)
			{
				sb.Append("generatorParameters[").Append(i).Append("] = ").Append(generatorParameters[i]).Append("\r\n");
			}
			for (int i = 0; i < deferredInteractions.Length; i++)
			{
				sb.Append("deferredInteractions[").Append(i).Append("] = ").Append(deferredInteractions[i]).Append("\r\n");
			}
			sb.Append("\r\n");

			return sb.ToString();
		}
	}
}
