/*
 * Keeps a set of looping ambient sounds for a scene and cross-fades between sets. ForceFadeDefault
 * asks the songs provider for the scene's ambient definitions and moves everything currently
 * playing to a fade-out list. It then puts each new or reused sound into the playing list at
 * volume zero. Update runs once per frame: it purges finished sounds when the stop flag is set,
 * scales each entity-bound sound by its distance from the camera, and moves volumes toward one or
 * zero by elapsed time over crossfadeTime. Initialize must be called first; until then, and after
 * Exit, ForceFadeDefault, Pause and Update return without acting.
 */
using System;
using System.Collections.Generic;
using IrrKlang;
using Mogre;
using IronPython.Runtime.Operations;
using IronPython.Runtime;

namespace Ceville.Sound
{
    /// <summary>
    /// Plays and cross-fades the looping ambient sounds of a scene
    /// </summary>
    public static class AmbientManager
    {
        private static StopEventReciever stopEventReciever = new StopEventReciever();

        /// <summary>
        /// Guards ForceFadeDefault, Pause and Update; set by Initialize and cleared by Exit.
        /// </summary>
        private static bool initialized = false;

        private static string basePath;
        /// <summary>
        /// Length of a full fade, in the same unit as the time passed to Update, which divides each
        /// frame's time by it to get the volume step.
        /// </summary>
        private static float crossfadeTime;

        // set this if you want to skip the next reloading of ambients
        internal static bool IgnoreNextForceFadeCall = false;

        /// <summary>
        /// Returns ambient definitions. Each item is either a sound name string or a list of one to
        /// five items, parsed in ForceFadeDefault; items of any other type are skipped.
        /// </summary>
        public delegate IEnumerable<object> GetObjects();
        public delegate Vector3 ObjectPositionProviderDelegate(string id);
        public delegate Vector3 CameraPositionProviderDelegate();

        private static GetObjects defaultStringsProvider;
        /// <summary>
        /// Update applies distance falloff only when both position providers are set; if either is
        /// null, each sound keeps the falloff it last had.
        /// </summary>
        private static ObjectPositionProviderDelegate objectPositionProvider;
        private static CameraPositionProviderDelegate cameraPositionProvider;

        // notified by irrKlang when a song is done
        private static bool finishedAmbientsAvailable = false;

        /// <summary>
        /// True while some volume still has to move; Update skips the fade step when false and
        /// recomputes it after each step.
        /// </summary>
        private static bool fading = false;

        /// <summary>
        /// Sounds fading toward full volume or already there; ForceFadeDefault moves them all into
        /// fadeOut before building the new set.
        /// </summary>
        private static List<AmbientWrapper> playing = new List<AmbientWrapper>();
        /// <summary>
        /// Sounds fading to silence; Update disposes and removes each one once its volume reaches
        /// zero or below.
        /// </summary>
        private static List<AmbientWrapper> fadeOut = new List<AmbientWrapper>();

        /// <summary>
        /// Its callback only raises finishedAmbientsAvailable, so cleanup of finished sounds is
        /// left to the next Update.
        /// </summary>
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
        /// Stores the settings and providers and enables the manager; no sound is created here,
        /// since the first set comes from ForceFadeDefault.
        /// </summary>
        internal static void Initialize(string basePath, float crossfadeTime, GetObjects defaultStringsProvider, ObjectPositionProviderDelegate objectPositionProvider, CameraPositionProviderDelegate cameraPositionProvider)
        {
            initialized = true;

            AmbientManager.basePath = basePath;
            AmbientManager.crossfadeTime = crossfadeTime;
            AmbientManager.defaultStringsProvider = defaultStringsProvider;
            AmbientManager.objectPositionProvider = objectPositionProvider;
            AmbientManager.cameraPositionProvider = cameraPositionProvider;
        }

        /// <summary>
        /// Stops every sound in both lists and disables the manager; Initialize must run again
        /// before ForceFadeDefault, Pause or Update do anything.
        /// </summary>
        internal static void Exit()
        {
            foreach (AmbientWrapper wrapper in playing)
                wrapper.Dispose();
            foreach (AmbientWrapper wrapper in fadeOut)
                wrapper.Dispose();

            playing.Clear();
            fadeOut.Clear();

            initialized = false;
        } 

        /// <summary>
        /// Provides the ambients as configured in the scene
        /// </summary>
        public static GetObjects DefaultSongsProvider
        {
            get
            {
                return defaultStringsProvider;
            }
            set
            {
                defaultStringsProvider = value;
            }
        }

        public static ObjectPositionProviderDelegate ObjectPositionProvider
        {
            get
            {
                return objectPositionProvider;
            }
            set
            {
                objectPositionProvider = value;
            }
        }

        public static CameraPositionProviderDelegate CameraPositionProvider
        {
            get
            {
                return cameraPositionProvider;
            }
            set
            {
                cameraPositionProvider = value;
            }
        }

        /// <summary>
        /// Replaces the current ambient set with the one the provider now returns. Existing sounds
        /// start fading out even when the provider is null, and in that case nothing replaces them.
        /// A sound with the same name and entity as one already fading out is taken back by
        /// GetSong: it keeps playing, but its volume is reset to zero and it fades in again.
        /// </summary>
        public static void ForceFadeDefault()
        {
            if (!initialized)
                return;

            // The flag is used up by one call, which returns before touching any list, so the
            // current set keeps playing.
            if (IgnoreNextForceFadeCall)
            {
                IgnoreNextForceFadeCall = false;
                return;
            }

            fading = true;

            // Every current sound goes to the fade-out list first, so GetSong below can find and
            // reclaim it by name and entity.
            fadeOut.AddRange(playing);
            playing.Clear();

            if (defaultStringsProvider == null)
                return;

            try
            {
                // An exception from advancing the rail camera is logged and does not stop the
                // reload.
                if (Location.ActiveLocation != null && Location.ActiveLocation.RailCam != null)
                    Location.ActiveLocation.RailCam.AdvanceProtagonistCamera(0);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error in AmbientManager: " + e.ToString());
            }

            IEnumerable<object> songs = defaultStringsProvider();

            // A plain string is a sound with no entity, default distances and default volume. In a
            // list the first item is the name; a later string is the entity, a number up to 1 is a
            // volume (negatives become 0), and a larger number is a falloff distance. Example:
            // ["rain", "fountain", 200, 50, 0.5] gives entity fountain, inner 200 then, since 50
            // is smaller, outer 200 and inner 50, plus volume 0.5.
            foreach (object songObject in songs)
            {
                string shortname;
                string entity = null;
                float? innerDistance = null;
                float? outerDistance = null;
                float? volumeFactor = null;

                if (songObject is string)
                {
                    shortname = songObject as string;
                }
                else if (songObject is IList<object>)
                {
                    IList<object> parameters = songObject as IList<object>;

                    if (parameters.Count == 0 || parameters.Count > 5)
                    {
                        Console.WriteLine("Invalid ambient definition: 1 to 5 items expected.");
                        continue;
                    }

                    if (!(parameters[0] is string))
                    {
                        Console.WriteLine("Invalid ambient definition: first item must be a string, but was " + parameters[0]);
                        continue;
                    }

                    shortname = parameters[0] as string;

                    for (int i = 1; i < parameters.Count; i++)
                    {
                        if (parameters[i] is string)
                        {
                            // Only the first extra string becomes the entity; later ones are
                            // reported and ignored.
                            if (entity != null)
                            {
                                Console.WriteLine("Invalid ambient definition: More than two strings given (" + shortname + ", " + entity + ", " + parameters[i] + ")!");
                            }
                            else
                            {
                                entity = parameters[i] as string;
                            }
                        }
                        else
                        {
                            float? value = Python.TryAsFloat(parameters[i]);
                            if (value == null)
                            {
                                Console.WriteLine("Invalid non-string non-float value given in ambient definition: " + parameters[i]);
                            }
                            else
                            {
                                if (value <= 1 && value != null)
                                {
                                    // Only the first volume counts; later ones are reported and
                                    // dropped.
                                    if (volumeFactor != null)
                                    {
                                        Console.WriteLine("Invalid ambient definition: More than two volumes were given (" + shortname + ", " + volumeFactor + ", " + value + ")! Note that anything between 0 and 1 is considered a volume.");
                                    }
                                    else
                                    {
                                        volumeFactor = System.Math.Max(0, value.Value);
                                    }
                                }
                                else if (innerDistance == null)
                                {
                                    // first distance value, is interpreted as inner distance, or, if smaller, as outer distance
                                    innerDistance = value;
                                }
                                else if (value < innerDistance)
                                {
                                    // A smaller second distance swaps the roles, so the pair ends
                                    // up ordered whichever way it was written.
                                    outerDistance = innerDistance;
                                    innerDistance = value;
                                }
                                else
                                {
                                    // A further distance at or above the inner one replaces the
                                    // outer one.
                                    outerDistance = value;
                                }
                            }
                        }
                    }

                    // A single distance cannot form a range, so it is dropped and AmbientWrapper's
                    // defaults of 50 and 200 apply instead.
                    if (innerDistance != null && outerDistance == null)
                    {
                        Console.WriteLine("Invalid ambient definition: either only one falloff distance was given, or the volume was outside the accepted range (in " + shortname + ")");
                        innerDistance = null;
                    }
                    // This case is only reported and the sound still plays; Update computes
                    // falloff only for wrappers with an entity, so these distances have no effect.
                    if (entity == null && (innerDistance != null || outerDistance != null))
                    {
                        Console.WriteLine("Invalid ambient definition: a falloff distance was given, but no entity to attach the sound to (in " + shortname + ")");
                    }
                }
                else
                {
                    // Items that are neither strings nor object lists are skipped without a
                    // message.
                    continue;
                }

                AmbientWrapper wrapper = GetSong(shortname, entity, innerDistance, outerDistance, volumeFactor);

                if (wrapper != null)
                {
                    // Each sound enters the playing list silent, and fading is already on, so
                    // Update's fade step raises it to full volume over crossfadeTime.
                    wrapper.Volume = 0;
                    wrapper.Unpause();
                    playing.Add(wrapper);
                }
            }
        }

        /// <summary>
        /// Pausing drops all fading-out sounds at once and pauses the playing ones, while unpausing
        /// resumes both lists. Setting fading makes the next Update check again whether any fade is
        /// still needed.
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
                    foreach (AmbientWrapper wrapper in fadeOut)
                        wrapper.Dispose();
                    fadeOut.Clear();
                    foreach (AmbientWrapper wrapper in playing)
                        wrapper.Pause();
                }
                else
                {
                    foreach (AmbientWrapper wrapper in fadeOut)
                        wrapper.Unpause();
                    foreach (AmbientWrapper wrapper in playing)
                        wrapper.Unpause();
                }
            }
        }

        internal static void Update(float time)
        {
            if (!initialized)
                return;

            // The flag is cleared before the purge; each finished wrapper is disposed and then
            // removed from its list.
            if (finishedAmbientsAvailable)
            {
                finishedAmbientsAvailable = false;

                foreach (AmbientWrapper wrapper in fadeOut)
                {
                    if (wrapper.Finished)
                        wrapper.Dispose();
                }
                fadeOut.RemoveAll(delegate(AmbientWrapper wrapper)
                {
                    return wrapper.Finished;
                });

                foreach (AmbientWrapper wrapper in playing)
                {
                    if (wrapper.Finished)
                        wrapper.Dispose();
                }
                playing.RemoveAll(delegate(AmbientWrapper wrapper)
                {
                    return wrapper.Finished;
                });
            }

            // The camera position is read once per call, and each entity sound gets its falloff
            // from its straight-line distance to that point.
            if (cameraPositionProvider != null && objectPositionProvider != null)
            {
                Vector3 playerPosition = cameraPositionProvider();
                foreach (AmbientWrapper wrapper in playing)
                {
                    if (wrapper.Entity != null)
                    {
                        Vector3 soundPosition = objectPositionProvider(wrapper.Entity);

                        wrapper.SetFalloff((soundPosition - playerPosition).Length);
                    }
                }
            }

            if (!fading)
                return;

            // Step size is the share of a full fade this frame covers. With crossfadeTime 2 and
            // time 0.5, each call moves volumes by 0.25, so a fade takes four calls. A fade-in can
            // overshoot 1 (0.9 becomes 1.15), but the value sent to the sound is clamped to 0..1.
            float percentTime = time / crossfadeTime;

            foreach (AmbientWrapper wrapper in playing)
            {
                if (wrapper.Volume < 1f)
                    wrapper.Volume += percentTime;
            }
            foreach (AmbientWrapper wrapper in fadeOut)
            {
                // Fade-outs drop by the same step and are disposed once at or below zero; the
                // RemoveAll below then takes them out of the list.
                wrapper.Volume -= percentTime;
                if (wrapper.Volume <= 0)
                    wrapper.Dispose();
            }
            fadeOut.RemoveAll(delegate(AmbientWrapper wrapper)
            {
                return wrapper.Volume <= 0;
            });

            // Fading continues while anything is still fading out or any playing sound is below
            // full volume.
            fading = fadeOut.Count > 0 || playing.Exists(delegate(AmbientWrapper wrapper)
            {
                return wrapper.Volume < 1f;
            });
        }

        #region private methods

        /// <summary>
        /// Reuses a wrapper with the same name and entity from either list, taking it out of that
        /// list so the caller can add it to playing. A finished or missing one is replaced by a new
        /// paused, looped sound. The distance and volume settings are applied in both cases, with
        /// null ones falling back to the wrapper's defaults. Returns null when creating the sound
        /// throws.
        /// </summary>
        private static AmbientWrapper GetSong(string shortname, string entity, float? innerDistance, float? outerDistance, float? volumeFactor)
        {
            AmbientWrapper wrapper = null;

            // playing is searched first. During ForceFadeDefault it holds only sounds added
            // earlier in the same call, so a duplicate definition takes over that wrapper.
            if ((wrapper = playing.Find(delegate(AmbientWrapper wrapperCandidate) { return wrapperCandidate.Name == shortname && wrapperCandidate.Entity == entity; })) != null)
            {
                playing.Remove(wrapper);
            }
            else if ((wrapper = fadeOut.Find(delegate(AmbientWrapper wrapperCandidate) { return wrapperCandidate.Name == shortname && wrapperCandidate.Entity == entity; })) != null)
            {
                fadeOut.Remove(wrapper);
            }

            if ((wrapper == null || wrapper.Finished))
            {
                try
                {
                    wrapper = new AmbientWrapper(basePath, shortname, entity);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error during AmbientManager.GetSong(\"" + shortname + "\", \"" + entity + "\"): " + e.ToString());
                    return null;
                }
            }

            wrapper.InnerDistance = innerDistance;
            wrapper.OuterDistance = outerDistance;
            wrapper.VolumeFactor = volumeFactor;

            return wrapper;
        }

        private static void NotifyFinishedSong()
        {
            finishedAmbientsAvailable = true;
        }

        #endregion

        /// <summary>
        /// Owns one irrKlang sound for an ambient. Its output volume is the config's ambient and
        /// master volumes times the fade volume, the volume factor and the distance falloff,
        /// clamped to 0..1. It is recomputed whenever the fade volume or the falloff changes. After
        /// Dispose the sound reference is null: the setters and playback calls do nothing and
        /// Finished is true.
        /// </summary>
        private class AmbientWrapper : IDisposable
        {
            public AmbientWrapper(string basePath, string shortname, string entity)
            {
                // The third argument starts the sound paused, so it stays silent until the manager
                // sets its volume and unpauses it.
                sound = SoundManager.engine.Play2D(System.IO.Path.Combine(basePath, shortname) + ".ogg", true, true, StreamMode.Streaming);
                sound.Paused = true;

                sound.Looped = true;

                name = shortname;

                this.entity = entity;
            }

            private ISound sound;
            private string name, entity;
            /// <summary>
            /// Assigned through the nullable setters below; GetSong always sets all three, so the
            /// defaults take effect for any value left out.
            /// </summary>
            private float innerDistance, outerDistance, volumeFactor;
            /// <summary>
            /// Distance factor from SetFalloff; it stays 1 until an Update runs with both position
            /// providers set.
            /// </summary>
            private float falloff = 1f;

            private float volume = 1f;

            public float? InnerDistance
            {
                set
                {
                    innerDistance = value ?? 50f;
                }
            }

            public float? OuterDistance
            {
                set
                {
                    outerDistance = value ?? 200f;
                }
            }

            public float? VolumeFactor
            {
                set
                {
                    volumeFactor = value ?? 1f;
                }
            }

            public string Entity
            {
                get { return entity; }
            }

            public string Name
            {
                get { return name; }
            }

            public void Unpause()
            {
                if (sound == null)
                    return;

                sound.Paused = false;
            }

            public void Pause()
            {
                if (sound == null)
                    return;

                sound.Paused = true;
            }

            public void Dispose()
            {
                if (sound == null)
                    return;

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
                    // Unchanged values and disposed sounds are skipped, so writing the same fade
                    // volume again does no work.
                    if (sound == null || volume == value)
                        return;

                    volume = value;
                    // Config volumes are read on every change, so a new ambient or master setting
                    // takes effect at the next fade or falloff change.
                    sound.Volume = System.Math.Max(0f, System.Math.Min(1f, Data.Config.Float["audio", "ambient", 1f] * Data.Config.Float["audio", "master", 1f] * volume * volumeFactor * falloff));
                }
            }

            private float Falloff
            {
                set
                {
                    if (sound == null || falloff == value)
                        return;

                    falloff = value;
                    sound.Volume = System.Math.Max(0f, System.Math.Min(1f, Data.Config.Float["audio", "ambient", 1f] * Data.Config.Float["audio", "master", 1f] * volume * volumeFactor * falloff));
                }
            }

            public bool Finished
            {
                get
                {
                    return sound == null || sound.Finished;
                }
            }

            /// <summary>
            /// Linear falloff between the two distances: full volume inside innerDistance and
            /// silence beyond outerDistance. With the defaults of 50 and 200, a distance of 125
            /// gives 1 - 75/150 = 0.5.
            /// </summary>
            internal void SetFalloff(float distance)
            {
                if (distance < innerDistance)
                {
                    Falloff = 1;
                    return;
                }

                if (distance > outerDistance)
                {
                    Falloff = 0;
                    return;
                }

                Falloff = 1 - ((distance - innerDistance) / (outerDistance - innerDistance));
            }
        }
    }
}
