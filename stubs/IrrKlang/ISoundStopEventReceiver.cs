// Stand-in for irrKlang.NET (namespace IrrKlang): the receiver of a sound's stop event.

namespace IrrKlang
{
	/// <summary>
	/// Told once when a sound stops or reaches its end. As with irrKlang, the call may come from
	/// the engine's own thread.
	/// </summary>
	public interface ISoundStopEventReceiver
	{
		void OnSoundStopped(ISound sound, StopEventCause reason, object userData);
	}
}
