// Stand-in for irrKlang.NET (namespace IrrKlang): the enumerations the game passes or receives.

namespace IrrKlang
{
	/// <summary>
	/// Which audio driver the engine opens. The stand-in opens none.
	/// </summary>
	public enum SoundOutputDriver
	{
		AutoDetect
	}

	/// <summary>
	/// Whether a file is streamed or loaded fully. Both behave alike here.
	/// </summary>
	public enum StreamMode
	{
		Streaming,
		NoStreaming
	}

	/// <summary>
	/// Why a stop receiver is told of a sound.
	/// </summary>
	public enum StopEventCause
	{
		SoundStoppedByUser,
		SoundFinishedPlaying
	}
}
