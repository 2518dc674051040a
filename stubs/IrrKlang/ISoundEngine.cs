// Stand-in for irrKlang.NET (namespace IrrKlang): the sound engine. It opens no audio device;
// it only keeps the clocks of the sounds it plays.
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace IrrKlang
{
	public class ISoundEngine
	{
		/// <summary>
		/// How often, in milliseconds, the engine's own thread looks for sounds that reached their
		/// end, as irrKlang's sound thread does.
		/// </summary>
		private const int PollInterval = 20;

		/// <summary>
		/// Guards the list below and the state of every sound of this engine.
		/// </summary>
		internal readonly object Sync = new object();

		/// <summary>
		/// The sounds that have neither been stopped nor finished.
		/// </summary>
		private readonly List<ISound> active = new List<ISound>();

		private readonly Timer poller;

		public ISoundEngine(SoundOutputDriver driver)
		{
			poller = new Timer(delegate { Poll(); }, null, PollInterval, PollInterval);
		}

		/// <summary>
		/// Null when the file does not exist or is neither a WAV nor an Ogg Vorbis file whose
		/// length can be read.
		/// </summary>
		public ISound Play2D(string soundFileName, bool playLooped, bool startPaused, StreamMode streamMode)
		{
			uint length;
			if (!File.Exists(soundFileName) || !SoundFile.TryReadLength(soundFileName, out length))
				return null;

			ISound sound = new ISound(this, length, playLooped, startPaused);
			lock (Sync)
				active.Add(sound);
			return sound;
		}

		public void SetAllSoundsPaused(bool paused)
		{
			foreach (ISound sound in ActiveSounds())
				sound.Paused = paused;
		}

		internal void Remove(ISound sound)
		{
			lock (Sync)
				active.Remove(sound);
		}

		private List<ISound> ActiveSounds()
		{
			lock (Sync)
				return new List<ISound>(active);
		}

		private void Poll()
		{
			foreach (ISound sound in ActiveSounds())
				sound.CheckEnd();
		}
	}
}
