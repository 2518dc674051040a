/*
 * Plays one-shot and repeating sound effects and speech, tracking them in a playing list, a
 * fade-out list and a halted list. The PlayEffect overloads find a .wav or .ogg file and wrap it
 * in an EffectWrapper that starts paused. The wrapper is added to playing and started at its
 * volume factor. Stop fades a named effect out or ends it at once, and StopLineEffects ends
 * everything marked as bound to the current line. HaltEffects and ResumeHaltedEffects set playing
 * sounds aside and bring them back, and Update steps fade volumes each frame after purging
 * finished sounds.
 */
using System;
using System.Collections.Generic;
using IrrKlang;

namespace Ceville.Sound
{
    /// <summary>
    /// Plays sound effects and speech in the background
    /// </summary>
    public static class EffectManager
    {
        /// <summary>
        /// The constructor loads Footsteps without streaming and streams the other types; Stop and
        /// StopRepeat act only on Fx wrappers.
        /// </summary>
        public enum EffectType
        {
            Fx = 0,
            Speech = 1,
            Footsteps = 2,
        }

        /// <summary>
        /// Shared by every created sound; its callback tells the next Update to purge finished
        /// wrappers.
        /// </summary>
        private static StopEventReciever stopEventReciever = new StopEventReciever();

        /// <summary>
        /// directory names of the effect types
        /// </summary>
        private static Dictionary<EffectType, string> effectTypeNames = new Dictionary<EffectType, string>();

        /// <summary>
        /// Set by Initialize and cleared by Exit; while false, the play methods create nothing and
        /// Stop and Pause do nothing.
        /// </summary>
        private static bool initialized = false;

        private static string basePath;

        /// <summary>
        /// Length of a full fade; Update divides each frame's elapsed time by it to get the volume
        /// step.
        /// </summary>
        private static float crossfadeTime;

        // notified by irrKlang when a song is done
        private static bool finishedEffectsAvailable = false;

        /// <summary>
        /// True while some volume still has to move; Update recomputes it after each fade step.
        /// </summary>
        private static bool fading = false;

        private static List<EffectWrapper> playing = new List<EffectWrapper>();
        private static List<EffectWrapper> fadeOut = new List<EffectWrapper>();

        /// <summary>
        /// Sounds set aside by HaltEffects. They are paused and kept outside the other two lists,
        /// so Update, Stop and StopLineEffects leave them alone until ResumeHaltedEffects.
        /// </summary>
        private static List<EffectWrapper> halted = new List<EffectWrapper>();

        private class StopEventReciever : ISoundStopEventReceiver
        {
            #region ISoundStopEventReceiver Member

            public void OnSoundStopped(ISound sound, StopEventCause reason, object userData)
            {
                NotifyFinishedSong();
            }

            #endregion
        }

        /// <summary>
        /// Fills in the directory name for each effect type once, before any member is used.
        /// </summary>
        static EffectManager()
        {
            effectTypeNames[EffectType.Fx] = "effects";
            effectTypeNames[EffectType.Speech] = "speech";
            effectTypeNames[EffectType.Footsteps] = "footsteps";
        }

        /// <summary>
        /// Stores the base directory and fade time and enables the manager; no sound is created
        /// here.
        /// </summary>
        internal static void Initialize(string basePath, float crossfadeTime)
        {
            initialized = true;

            EffectManager.basePath = basePath;
            EffectManager.crossfadeTime = crossfadeTime;
        }

        /// <summary>
        /// Stops the sounds in playing and fadeOut, empties both lists and disables the manager.
        /// </summary>
        internal static void Exit()
        {
            foreach (EffectWrapper wrapper in playing)
                wrapper.Dispose();
            foreach (EffectWrapper wrapper in fadeOut)
                wrapper.Dispose();

            playing.Clear();
            fadeOut.Clear();

            initialized = false;
        } 

        /// <summary>
        /// Play a sound once in the background
        /// </summary>
        /// <param name="shortname">the name of the sound</param>
        public static void PlayOnce(string shortname)
        {
            // Not looped and bound to the current line, so StopLineEffects ends it.
            PlayEffect(shortname, false, true);
        }

        /// <summary>
        /// Play a sound once in the background at a certain volume (relative to the master volume) and seek to an initial position
        /// </summary>
        /// <param name="shortname">the name of the sound</param>
        public static void PlayOnce(string shortname, float volume, float seek)
        {
            PlayEffect(shortname, volume, seek, false, true);
        }

        /// <summary>
        /// Play a sound once in the background at a certain volume (relative to the master volume)
        /// without binding it to the current line
        /// </summary>
        /// <param name="shortname">the name of the sound</param>
        public static void PlayOnceInterLine(string shortname, EffectType type, float volume)
        {
            // Not bound to the line, so StopLineEffects leaves it playing; volume becomes the
            // wrapper's volume factor.
            PlayEffect(shortname, volume, null, false, false);
        }

        /// <summary>
        /// Play a sound repeated in the background
        /// </summary>
        /// <param name="shortname">the name of the sound</param>
        public static void PlayRepeatInterLine(string shortname)
        {
            // Loops until StopRepeat clears the loop flag or Stop ends it; it is not a line
            // effect, so line changes leave it running.
            PlayEffect(shortname, true, false);
        }

        /// <summary>
        /// Call this to play a speech sound in the configured language at a certain volume
        /// </summary>
        /// <param name="shortname">the shortname of the sound</param>
        /// <param name="volume">result volume will be multiplied by this factor before it is applied</param>
        /// <param name="seek">the position to seek to when beginning to play</param>
        /// <returns>a handle to the sound</returns>
        public static EffectWrapper.EffectWrapperHandle PlaySpeech(string shortname, float volume, float? seek)
        {
            if (!initialized)
                return null;

            // The language folder sits under the audio location, e.g. language "de" gives "<audio
            // location>/audio/[@de]"; "en" is used when the config has no language entry.
            string path = System.IO.Path.Combine(Data.GetAudioLocation(shortname), "audio", "[@" + Data.Config["generic", "language", "en"] + "]");

            // The file is looked up in the language folder instead of basePath and marked as a
            // line effect, so StopLineEffects cuts it off.
            EffectWrapper wrapper = PlayEffect(path, shortname, volume, seek, false, true);

            if (wrapper == null)
                return null;

            // Callers get a handle that exposes only the playing state, a volume setter and
            // internal disposal.
            return wrapper.Handle;
        }
        
        /// <summary>
        /// Stop a repeated sound
        /// </summary>
        /// <param name="shortname">the name of the sound</param>
        public static void StopRepeat(string shortname)
        {
            // Clearing the loop flag lets the current pass play to its end; Finished then reports
            // it within 50 ms of the end, and Update removes it after the next stop notification.
            foreach (EffectWrapper wrapper in playing)
            {
                if (wrapper.Type == EffectType.Fx && wrapper.Name == shortname)
                {
                    wrapper.EndRepeat();
                }
            }
        }

        /// <summary>
        /// Stop a sound (generic)
        /// </summary>
        /// <param name="shortname">the name of the sound</param>
        public static void Stop(string shortname)
        {
            Stop(shortname, false);
        }

        /// <summary>
        /// Stop a sound (generic), only fade out when not told to be hard
        /// </summary>
        /// <param name="shortname">the name of the sound</param>
        public static void Stop(string shortname, bool hard)
        {
            if (!initialized)
                return;

            // A soft stop moves matching effects to fadeOut and turns fading on, while a hard stop
            // disposes them. The RemoveAll below drops both kinds from playing, along with any
            // that have already finished.
            foreach (EffectWrapper wrapper in playing)
            {
                if (wrapper.Type == EffectType.Fx && wrapper.Name == shortname)
                {
                    if (hard)
                        wrapper.Dispose();
                    else
                    {
                        fadeOut.Add(wrapper);
                        fading = true;
                    }
                }
            }
            playing.RemoveAll(delegate(EffectWrapper wrapper)
                {
                    return wrapper.Finished || fadeOut.Contains(wrapper);
                });

            // A hard stop also disposes a matching effect that is already fading out, then drops
            // every finished wrapper from fadeOut.
            if (hard)
            {
                foreach (EffectWrapper wrapper in fadeOut)
                {
                    if (wrapper.Type == EffectType.Fx && wrapper.Name == shortname)
                    {
                        wrapper.Dispose();
                    }
                }
                fadeOut.RemoveAll(delegate(EffectWrapper wrapper)
                {
                    return wrapper.Finished;
                });
            }
        }

        /// <summary>
        /// Disposes each line-bound effect in both lists, then removes all finished wrappers,
        /// including ones that ended on their own.
        /// </summary>
        public static void StopLineEffects()
        {
            foreach (EffectWrapper wrapper in playing)
            {
                if (wrapper.LineEffect)
                    wrapper.Dispose();
            }
            foreach (EffectWrapper wrapper in fadeOut)
            {
                if (wrapper.LineEffect)
                    wrapper.Dispose();
            }
            playing.RemoveAll(delegate(EffectWrapper wrapper)
            {
                return wrapper.Finished;
            });
            fadeOut.RemoveAll(delegate(EffectWrapper wrapper)
            {
                return wrapper.Finished;
            });
        }

        /// <summary>
        /// True while any wrapper in playing or fadeOut has not finished; halted sounds are not
        /// counted and the line flag is not checked.
        /// </summary>
        public static bool LineSoundsPlaying
        {
            get
            {
                if (playing.Exists(delegate(EffectWrapper wrapper) { return !wrapper.Finished; }))
                    return true;

                if (fadeOut.Exists(delegate(EffectWrapper wrapper) { return !wrapper.Finished; }))
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Pausing drops all fading effects at once and pauses the playing ones. Unpausing restarts
        /// both lists through Start, which writes the volume again before unpausing.
        /// </summary>
        internal static bool Pause
        {
            set
            {
                if (!initialized)
                    return;

                if (value)
                {
                    fading = true;
                    foreach (EffectWrapper wrapper in fadeOut)
                        wrapper.Dispose();
                    fadeOut.Clear();
                    foreach (EffectWrapper wrapper in playing)
                        wrapper.Stop();
                }
                else
                {
                    foreach (EffectWrapper wrapper in fadeOut)
                        wrapper.Start();
                    foreach (EffectWrapper wrapper in playing)
                        wrapper.Start();
                }
            }
        }

        /// <summary>
        /// Fading effects are dropped, and playing ones are paused and moved to halted, leaving
        /// playing empty. A second call before resuming appends its sounds to halted as well.
        /// </summary>
        internal static void HaltEffects()
        {
            foreach (EffectWrapper wrapper in fadeOut)
                wrapper.Dispose();
            fadeOut.Clear();

            foreach (EffectWrapper wrapper in playing)
                wrapper.Stop();

            halted.AddRange(playing);

            playing.Clear();
        }

        /// <summary>
        /// Restarts each halted effect at its stored volume and moves them all back to playing.
        /// </summary>
        internal static void ResumeHaltedEffects()
        {
            foreach (EffectWrapper wrapper in halted)
                wrapper.Start();

            playing.AddRange(halted);

            halted.Clear();
        }

        internal static void Update(float time)
        {
            // Runs only after a stop callback: finished wrappers are disposed and then removed
            // from both lists.
            if (finishedEffectsAvailable)
            {
                finishedEffectsAvailable = false;

                foreach (EffectWrapper wrapper in fadeOut)
                {
                    if (wrapper.Finished)
                        wrapper.Dispose();
                }
                fadeOut.RemoveAll(delegate(EffectWrapper wrapper)
                {
                    return wrapper.Finished;
                });

                foreach (EffectWrapper wrapper in playing)
                {
                    if (wrapper.Finished)
                        wrapper.Dispose();
                }
                playing.RemoveAll(delegate(EffectWrapper wrapper)
                {
                    return wrapper.Finished;
                });
            }

            if (!fading)
                return;

            // With crossfadeTime 2 and time 0.5, each call changes volumes by 0.25, so a fade-out
            // from 1 ends after four calls.
            float percentTime = time / crossfadeTime;

            foreach (EffectWrapper wrapper in playing)
            {
                if (wrapper.Volume < 1f)
                    wrapper.Volume += percentTime;
            }
            foreach (EffectWrapper wrapper in fadeOut)
            {
                // A wrapper that reaches zero is disposed, which makes Finished true, so the
                // RemoveAll below removes it.
                wrapper.Volume -= percentTime;
                if (wrapper.Volume <= 0)
                    wrapper.Dispose();
            }
            fadeOut.RemoveAll(delegate(EffectWrapper wrapper)
            {
                return wrapper.Finished;
            });

            // Fading stays on while anything fades out or any playing effect is still below full
            // volume.
            fading = fadeOut.Count > 0 || playing.Exists(delegate(EffectWrapper wrapper)
            {
                return wrapper.Volume < 1f;
            });
        }

        /// <summary>
        /// Play a sound in the background
        /// </summary>
        public static void PlayEffect(string shortname, bool loop, bool lineEffect)
        {
            PlayEffect(shortname, null, null, loop, lineEffect);
        }

        public static void PlayEffect(string shortname, float? volume, float? seek, bool loop, bool lineEffect)
        {
            PlayEffect(basePath, shortname, volume, seek, loop, lineEffect);
        }

        /// <summary>
        /// Main play path. Returns null when the manager is disabled or the file cannot be loaded;
        /// otherwise the wrapper is added to playing and started.
        /// </summary>
        public static EffectWrapper PlayEffect(string path, string shortname, float? volume, float? seek, bool loop, bool lineEffect)
        {
            if (!initialized)
                return null;

            // A looped line effect only produces a warning and is still played.
            if (loop)
            {
                if (lineEffect)
                    Console.WriteLine("Warning: a looped line effect was started. Is probably not a good idea, the user will have to break it manually!");
            }

            EffectWrapper wrapper = GetSong(path, shortname, EffectType.Fx, loop, volume, seek, lineEffect);

            if (wrapper == null)
            {
                Console.WriteLine("Warning: effect " + shortname + " not found in " + path + "!");
                return null;
            }

            // Added to playing and then started; Start writes the volume before unpausing.
            playing.Add(wrapper);

            wrapper.Start();

            return wrapper;
        }

        /// <summary>
        /// Get a sound
        /// </summary>
        /// <param name="shortname">the name of the sound</param>
        /// <returns>the real sound</returns>
        private static EffectWrapper GetSong(string path, string shortname, EffectType type, bool loop, float? volumeFactor, float? seek, bool lineEffect)
        {
            // A .wav file is chosen over an .ogg of the same name, and a null path falls back to
            // basePath. Returns null when neither file exists, when no sound could be created, or
            // when anything throws.
            try
            {
                string ending;

                if (System.IO.File.Exists(System.IO.Path.Combine(path ?? basePath, shortname) + ".wav"))
                    ending = ".wav";
                else if (System.IO.File.Exists(System.IO.Path.Combine(path ?? basePath, shortname) + ".ogg"))
                    ending = ".ogg";
                else
                {
                    Console.WriteLine("Sound not found: " + shortname);
                    return null;
                }

                EffectWrapper wrapper = new EffectWrapper(path ?? basePath, shortname, ending, type, loop, volumeFactor, seek, lineEffect);
                // A wrapper whose constructor got no sound holds null, so Finished is true and it
                // is discarded here.
                if (wrapper.Finished)
                {
                    wrapper.Dispose();
                    return null;
                }
                return wrapper;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error during EffectManager.GetSong(\"" + shortname + "\"): " + e.ToString());
                return null;
            }
        }

        private static void NotifyFinishedSong()
        {
            finishedEffectsAvailable = true;
        }

        /// <summary>
        /// Owns one irrKlang sound. Its output volume is the fade volume times volumeFactor,
        /// clamped to 0..1, and the fade volume starts at 1. Dispose stops the sound and clears the
        /// reference, after which Finished is true and Volume writes are ignored.
        /// </summary>
        public class EffectWrapper : IDisposable
        {
            internal EffectWrapper(string basePath, string shortname, string extension, EffectType type, bool loop, float? volumeFactor, float? seek, bool lineEffect)
            {
                // Footsteps are loaded fully into memory and other types are streamed; the third
                // argument starts the sound paused.
                sound = SoundManager.engine.Play2D(System.IO.Path.Combine(basePath, shortname) + extension, loop, true, type == EffectType.Footsteps ? StreamMode.NoStreaming : StreamMode.Streaming);

                if (sound == null)
                    return;

                // do this to prevent volume glitches due to adjusting volume in mid-run after starting the sound already
                sound.Paused = true;

                this.type = type;

                name = shortname;

                sound.Looped = loop;

                sound.setSoundStopEventReceiver(stopEventReciever);

                // A null volume means a factor of 1; this is where the volume given to PlayOnce
                // ends up.
                this.volumeFactor = volumeFactor ?? 1f;

                this.lineEffect = lineEffect;
            }

            private ISound sound;
            private EffectType type;
            private string name;
            private float volumeFactor;
            private bool lineEffect;

            private float volume = 1f;

            public string Name
            {
                get { return name; }
            }

            public EffectType Type
            {
                get { return type; }
            }

            public bool LineEffect
            {
                get { return lineEffect; }
            }

            /// <summary>
            /// starts or resumes the playback of the sound at its current volume
            /// </summary>
            public void Start()
            {
                // The volume is written before unpausing, so playback starts at the intended
                // level.
                sound.Volume = Math.Max(0f, Math.Min(1f, volume * volumeFactor));
                sound.Paused = false;
            }

            public void Stop()
            {
                sound.Paused = true;
            }

            public void EndRepeat()
            {
                // The sound plays to the end of its current pass instead of stopping at once.
                sound.Looped = false;
            }

            public void Dispose()
            {
                if (sound != null)
                    sound.Stop();
                sound = null;
            }

            public float Volume
            {
                get
                {
                    return volume;
                }
                set
                {
                    if (volume == value || sound == null)
                        return;

                    volume = value;
                    sound.Volume = Math.Max(0f, Math.Min(1f, volume * volumeFactor));
                }
            }

            /// <summary>
            /// For example, with a PlayLength of 3000 ms a non-looped sound counts as finished from
            /// position 2950; a PlayPosition of uint.MaxValue never passes that check.
            /// </summary>
            public bool Finished
            {
                get
                {
                    // check also if we have played through already and it is a non-repeated sound -> so it is stopped because OnSoundStopped might not get called
                    return sound == null || sound.Finished || (sound.PlayPosition != uint.MaxValue && sound.PlayPosition >= sound.PlayLength - 50 && !sound.Looped);
                }
            }

            /// <summary>
            /// Each read creates a new handle on the same wrapper.
            /// </summary>
            public EffectWrapperHandle Handle
            {
                get
                {
                    return new EffectWrapperHandle(this);
                }
            }

            /// <summary>
            /// Lets a PlaySpeech caller check whether the sound is playing and set its volume;
            /// disposal is only reachable inside the assembly.
            /// </summary>
            public class EffectWrapperHandle
            {
                private EffectWrapper effectWrapper;

                internal EffectWrapperHandle(EffectWrapper effectWrapper)
                {
                    this.effectWrapper = effectWrapper;
                }

                public bool IsPlaying
                {
                    get
                    {
                        // Playing means not finished, still holding a sound and not paused, so a
                        // halted or paused speech reports false.
                        return !effectWrapper.Finished && effectWrapper.sound != null && !effectWrapper.sound.Paused;
                    }
                }

                public float Volume
                {
                    set
                    {
                        // Sets the fade volume, which the wrapper multiplies by its volume factor
                        // before applying it.
                        effectWrapper.Volume = value;
                    }
                }

                internal void Dispose()
                {
                    effectWrapper.Dispose();
                }
            }
        }
    }
}
