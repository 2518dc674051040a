// Stand-in for irrKlang.NET (namespace IrrKlang): a playing sound. Nothing is heard; its position
// runs with the wall clock while it is not paused.
using System;
using System.Diagnostics;

namespace IrrKlang
{
	public class ISound : IDisposable
	{
		private readonly ISoundEngine engine;

		/// <summary>
		/// In milliseconds, read from the file.
		/// </summary>
		private readonly uint length;

		/// <summary>
		/// The position when the clock was last reset; the position now is this plus the clock's
		/// time, wrapped by the length when looped.
		/// </summary>
		private uint anchor;
		private readonly Stopwatch clock = new Stopwatch();

		private bool paused, looped, finished;
		private ISoundStopEventReceiver receiver;

		internal ISound(ISoundEngine engine, uint length, bool looped, bool paused)
		{
			this.engine = engine;
			this.length = length;
			this.looped = looped;
			this.paused = paused;
			if (!paused)
				clock.Start();
		}

		/// <summary>
		/// Kept, not applied: no sound comes out.
		/// </summary>
		public float Volume { get; set; }

		public bool Paused
		{
			get
			{
				lock (engine.Sync)
					return paused;
			}
			set
			{
				CheckEnd();
				lock (engine.Sync)
				{
					if (finished || paused == value)
						return;
					Reanchor();
					paused = value;
					if (paused)
						clock.Reset();
					else
						clock.Start();
				}
			}
		}

		public bool Looped
		{
			get
			{
				lock (engine.Sync)
					return looped;
			}
			set
			{
				CheckEnd();
				lock (engine.Sync)
				{
					if (finished || looped == value)
						return;
					// A sound that stops looping plays on from where its current pass is.
					Reanchor();
					looped = value;
				}
			}
		}

		public bool Finished
		{
			get
			{
				CheckEnd();
				lock (engine.Sync)
					return finished;
			}
		}

		public uint PlayLength
		{
			get { return length; }
		}

		/// <summary>
		/// In milliseconds. A position beyond the length is ignored, as irrKlang refuses it.
		/// </summary>
		public uint PlayPosition
		{
			get
			{
				CheckEnd();
				lock (engine.Sync)
					return Position();
			}
			set
			{
				CheckEnd();
				lock (engine.Sync)
				{
					if (finished || value > length)
						return;
					anchor = value;
					clock.Reset();
					if (!paused)
						clock.Start();
				}
			}
		}

		public void setSoundStopEventReceiver(ISoundStopEventReceiver receiver)
		{
			lock (engine.Sync)
				this.receiver = receiver;
		}

		public void Stop()
		{
			CheckEnd();
			End(StopEventCause.SoundStoppedByUser);
		}

		/// <summary>
		/// Only lets go of this handle: as with irrKlang, a sound that was not stopped plays on
		/// to its end.
		/// </summary>
		public void Dispose()
		{
		}

		/// <summary>
		/// Finishes the sound once a sound that does not loop has played to its end. Called by the
		/// engine's thread and before the state is read.
		/// </summary>
		internal void CheckEnd()
		{
			lock (engine.Sync)
			{
				if (finished || looped || anchor + clock.ElapsedMilliseconds < length)
					return;
			}
			End(StopEventCause.SoundFinishedPlaying);
		}

		private void End(StopEventCause cause)
		{
			ISoundStopEventReceiver told;
			lock (engine.Sync)
			{
				if (finished)
					return;
				anchor = Position();
				clock.Reset();
				finished = true;
				told = receiver;
			}
			engine.Remove(this);
			// Outside the lock, so that the receiver may ask this sound about its state.
			if (told != null)
				told.OnSoundStopped(this, cause, null);
		}

		/// <summary>
		/// Moves the clock's time into the anchor and restarts the clock from zero, running unless
		/// the sound is paused.
		/// </summary>
		private void Reanchor()
		{
			anchor = Position();
			clock.Reset();
			if (!paused)
				clock.Start();
		}

		private uint Position()
		{
			long position = anchor + clock.ElapsedMilliseconds;
			if (looped)
				return length == 0 ? 0 : (uint)(position % length);
			return (uint)Math.Min(position, length);
		}
	}
}
