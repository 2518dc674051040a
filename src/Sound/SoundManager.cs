/*
 * Manages game audio on top of an irrKlang engine: Init creates the engine, and the Play overloads
 * resolve paths under shared/sounds, wrap each irrKlang sound in a Sound and register it. Every
 * started Sound goes into a shared list, and named ones also into a name map that GetSound reads.
 * Each Sound is created paused so its volume and looping are set before it is heard, then
 * unpaused. Its effective volume is its own volume scaled by per-category and master settings from
 * Data.Config. Exit and KillAllSounds stop and dispose everything in the list.
 */
using System;
using System.Collections.Generic;
using System.IO;

using IrrKlang;

namespace Ceville.Sound
{
    public static class SoundManager
    {
        static SoundManager()
        {
            // Maps each category to the key read from the "audio" config section when scaling
            // volume, so a Music sound uses the "music" setting.
            soundTypeNames = new Dictionary<SoundType, string>();
            soundTypeNames[SoundType.Ambient] = "ambient";
            soundTypeNames[SoundType.Music] = "music";
            soundTypeNames[SoundType.Fx] = "effects";
            soundTypeNames[SoundType.Speech] = "speech";
            soundTypeNames[SoundType.Footsteps] = "footsteps";
        }

        private static Dictionary<SoundType, string> soundTypeNames;
        private static List<Sound> sounds = new List<Sound>();
        /// <summary>
        /// Only sounds started with a non-null name are entered here; a later sound with the same
        /// name replaces the earlier entry.
        /// </summary>
        private static Dictionary<string, Sound> soundMapping = new Dictionary<string, Sound>();

        private static bool initialized = false;

        internal static ISoundEngine engine;

        public static bool Initialized
        {
            get { return initialized; }
        }

        /// <summary>
        /// If engine creation throws, the error is logged and initialized stays false, so every
        /// Play call returns null and Init may be called again.
        /// </summary>
        public static void Init(System.Windows.Forms.Form mainForm)
        {
            if (initialized) return;
            try
            {
                engine = new ISoundEngine(SoundOutputDriver.AutoDetect);
                initialized = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("SoundManager.Init: " + ex.ToString());
            }
        }

        /// <summary>
        /// Leaves initialized set and the name map untouched; GetSound then returns null for
        /// disposed entries through the Disposed check.
        /// </summary>
        public static void Exit()
        {
            if (!initialized) return;
            foreach (Sound sound in sounds)
            {
                sound.Stop();
                sound.Dispose();
            }
            sounds.Clear();
        }

        public static Sound PlayLineEffect(string shortname, float volume, float seek)
        {
            return PlayLineEffect(null, shortname, volume, seek);
        }

        /// <summary>
        /// Looks for the .wav file first, then the .ogg, under shared/sounds/fx, plays it once as
        /// an effect under the given id, then jumps to the seek offset in seconds.
        /// </summary>
        public static Sound PlayLineEffect(string id, string shortname, float volume, float seek)
        {
            string filename;
            filename = Path.Combine("shared", "sounds", "fx", shortname);

            // Ogg or wav?
            if (File.Exists(filename + ".wav")) filename += ".wav";
            else if (File.Exists(filename + ".ogg")) filename += ".ogg";
            else
            {
                Console.WriteLine("Sound not found: " + shortname);
                return null;
            }

            Sound sound = PlayEffect(id, filename, volume);
            if (sound == null) return null;
            sound.Seek(seek);
            return sound;
        }

        /// <summary>
        /// Resolves the path the same way as PlayLineEffect but does not seek, and lets the caller
        /// choose looping.
        /// </summary>
        public static Sound PlayEffect(string id, string shortname, float volume, bool loop)
        {
            string filename;
            filename = Path.Combine("shared", "sounds", "fx", shortname);

            // Ogg or wav?
            if (File.Exists(filename + ".wav")) filename += ".wav";
            else if (File.Exists(filename + ".ogg")) filename += ".ogg";
            else
            {
                Console.WriteLine("Sound not found: " + shortname);
                return null;
            }

            Sound sound = Play(id, filename, SoundType.Fx, loop, volume);
            return sound;
        }

        /// <summary>
        /// Ambient sounds always loop.
        /// </summary>
        public static Sound PlayAmbient(string filename, float volume)
        {
            return Play(null, filename, SoundType.Ambient, true, volume);
        }

        public static Sound PlayAmbient(string name, string filename, float volume)
        {
            return Play(name, filename, SoundType.Ambient, true, volume);
        }

        public static Sound PlayEffect(string filename)
        {
            return Play(null, filename, SoundType.Fx, false, 1.0f);
        }

        public static Sound PlayEffect (string name, string filename)
        {
            return Play(name, filename, SoundType.Fx, false, 1.0f);
        }

            public static Sound PlayEffect(string name, string filename, float volume)
        {
            return Play(name, filename, SoundType.Fx, false, volume);
        }
        
        /// <summary>
        /// Music is always .ogg and looped at volume 1.0; an intro file named with an "_intro"
        /// suffix is passed only if it exists on disk.
        /// </summary>
        public static Sound PlayMusic(string shortname)
        {
            string filename;
            string introFilename;
            filename = Path.Combine("shared", "sounds", "music", shortname + ".ogg");
            introFilename = Path.Combine("shared", "sounds", "music", shortname + "_intro.ogg");
            if (!File.Exists(introFilename)) introFilename = null;

            return Play(null, filename, introFilename, SoundType.Music, true, 1.0f);
        }

        public static Sound Play(string name, string filename, SoundType type, bool loop, float volume)
        {
            return Play(name, filename, null, type, loop, volume);
        }

        public static Sound Play(string name, string filename, string introFilename, SoundType type, bool loop, float volume)
        {
            // Returns null without an engine; any exception while creating or starting the sound
            // is logged and also yields null.
            if (!initialized) return null;

            try
            {
                Sound sound = new Sound(name, filename, introFilename, type, loop, volume);
                sounds.Add(sound);
                if (sound.Name != null)
                    soundMapping[sound.Name] = sound;

                sound.Play();
                return sound;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error during Play Sound: " + ex.ToString());
                return null;
            }
            
        }

        public class Sound : IDisposable
        {
            private ISound sound;

            private string filename;
            public string Name;
            public SoundType Type;

            private float volume;
            /// <summary>
            /// The stored value is the caller's volume; the engine gets the clamped product with
            /// the category and master settings, with 1.0 passed as the fallback. For example 0.8 ×
            /// 0.5 × 1.5 = 0.6, while 0.8 × 2 × 1 is clamped to 1.
            /// </summary>
            public float Volume 
            {
                get { return volume; }
                set 
                {
                    volume = value;
                    if (sound == null) return;
                    sound.Volume = Math.Max(0f, Math.Min(1f, 
                        volume * Data.Config.Float["audio", soundTypeNames[this.Type], 1.0f] *
                        Data.Config.Float["audio", "master", 1.0f]));
                }
            }

            internal Sound(string name, string filename, string introFilename, SoundType type, bool loop, float volume)
            {
                this.Name = name;
                this.filename = filename;
                this.Type = type;

                // Starts the sound paused and unlooped; footsteps are loaded fully into memory,
                // other types are streamed.
                sound = SoundManager.engine.Play2D(filename, false, true, SoundType.Footsteps == type?  StreamMode.NoStreaming : StreamMode.Streaming);
                sound.PlayPosition = 0;
                sound.Paused = true;
                // Goes through the Volume setter so the config scaling is applied before Play
                // unpauses the sound.
                this.Volume = volume;
                sound.Looped = loop;
                

            }
            public void Play()
            {
                sound.Paused = false;
            }

            /// <summary>
            /// True once Dispose has released the underlying sound.
            /// </summary>
            internal bool Disposed
            {
                get { return sound == null; }
            }

            public void Stop()
            {
                if (sound != null) 
                {
                    sound.Paused = true;
                    sound.Stop();
                }
            }

            public bool IsPlaying
            {
                get
                {
                    // A position of uint.MaxValue counts as playing, and the last 50 ms of a sound
                    // count as finished.
                    return sound != null && !sound.Paused && !sound.Finished &&
                        (sound.PlayPosition == uint.MaxValue || sound.PlayPosition < sound.PlayLength - 50);
                }
            }

            public float RemainingTime
            {
                get
                {
                    // Looping sounds report infinite time; otherwise milliseconds are converted to
                    // seconds, so length 12000 at position 9500 gives 2.5.
                    if (!IsPlaying)
                        return 0.0f;
                    if (sound.Looped)
                        return float.PositiveInfinity;
                    else
                        return ((float)(sound.PlayLength - sound.PlayPosition)) / 1000.0f;
                }
            }

            public float Length
            {
                get
                {
                    // PlayLength is in milliseconds, so 4500 gives 4.5 seconds.
                    return ((float)sound.PlayLength) / 1000f;
                }
            }

            public void Dispose()
            {
                // Safe to call twice; the null check makes the second call a no-op.
                if (sound == null) return;
                sound.Stop();
                sound.Dispose();
                sound = null;
            }

            public void Seek(float seconds)
            {
                // Converts seconds to milliseconds and clamps to the sound's length, so seeking 20
                // s into an 8 s sound sets the position to 8000.
                uint ms = (uint)(seconds * 1000.0f);
                if (ms > sound.PlayLength)
                    ms = sound.PlayLength;
                if (ms >= 0 && sound.PlayLength >= ms)
                    sound.PlayPosition = ms;                
            }
        }

        public static Sound GetSound(string name)
        {
            if (!initialized) return null;
            Sound snd;
            // Entries whose Sound has been disposed are dropped from the map on lookup and
            // reported as missing.
            if (soundMapping.TryGetValue(name, out snd))
            {
                if (snd.Disposed)
                {
                    soundMapping.Remove(name);
                    return null;
                }
                return snd;
            }
            return null;
        }

        internal static void KillAllSounds()
        {
            // Works from the end of the list; the finally block removes each entry even if Stop or
            // Dispose throws, so the loop always shrinks the list and ends.
            while (sounds.Count > 0)
            {
                Sound s = sounds[sounds.Count - 1];
                try
                {
                    s.Stop();
                    s.Dispose();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Could not kill sound: " + ex.ToString());
                }
                finally
                {
                    sounds.RemoveAt(sounds.Count - 1);
                }                
            }
            sounds.Clear();
        }

        public enum SoundType
        {
            Music, Ambient, Fx, Speech, Footsteps
        }
    }
}
