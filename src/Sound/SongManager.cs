using System;
using System.Collections.Generic;
using IrrKlang;

namespace Ceville.Sound
{
    /// <summary>
    /// Plays the music of a scene: the songs of the default list one after another, in a loop,
    /// and cross-fades to the new list when the scene asks for it
    /// </summary>
    public static class SongManager
    {
        private static bool initialized = false;

        private static string basePath;
        private static float crossfadeTime;

        // set this if you want to skip the next reloading of songs
        internal static bool IgnoreNextForceFadeCall = false;

        /// <summary>
        /// Each item is a song's shortname; other items are skipped.
        /// </summary>
        public delegate IEnumerable<object> GetObjects();

        private static GetObjects defaultSongsProvider;

        private static bool fading = false;

        /// <summary>
        /// The list the songs are taken from, and the index of the current one in it.
        /// </summary>
        private static List<string> songs = new List<string>();
        private static int songIndex = 0;

        /// <summary>
        /// The current song, fading in or at full level, or null; the ones in fadeOut are removed
        /// once their Volume reaches 0.
        /// </summary>
        private static SongWrapper playing = null;
        private static List<SongWrapper> fadeOut = new List<SongWrapper>();

        internal static void Initialize(string basePath, float crossfadeTime)
        {
            initialized = true;

            SongManager.basePath = basePath;
            SongManager.crossfadeTime = crossfadeTime;
        }

        internal static void Exit()
        {
            if (playing != null)
                playing.Dispose();
            foreach (SongWrapper wrapper in fadeOut)
                wrapper.Dispose();

            playing = null;
            fadeOut.Clear();
            songs.Clear();

            initialized = false;
        }

        /// <summary>
        /// Provides the songs as configured in the scene or the menu
        /// </summary>
        public static GetObjects DefaultSongsProvider
        {
            get
            {
                return defaultSongsProvider;
            }
            set
            {
                defaultSongsProvider = value;
            }
        }

        /// <summary>
        /// Cross-fades to the provider's list. A song that is in the new list too keeps playing
        /// without a restart, and the list goes on after it.
        /// </summary>
        public static void ForceFadeDefault()
        {
            if (!initialized)
                return;

            if (IgnoreNextForceFadeCall)
            {
                IgnoreNextForceFadeCall = false;
                return;
            }

            List<string> newSongs = new List<string>();
            // Without a provider, the old song just fades out and nothing replaces it.
            if (defaultSongsProvider != null)
            {
                foreach (object songObject in defaultSongsProvider())
                {
                    if (songObject is string)
                        newSongs.Add(songObject as string);
                    else
                        Console.WriteLine("Invalid song definition: a string expected, but was " + songObject);
                }
            }

            Switch(newSongs, false);
        }

        /// <summary>
        /// Plays one song over and over, until the next ForceFadeDefault. Immediately cuts the
        /// songs playing now and starts it at full level; otherwise it fades in.
        /// </summary>
        public static void PlayRepeat(string song, bool immediately)
        {
            if (!initialized)
                return;

            Switch(new List<string>(new string[] { song }), immediately);
        }

        internal static bool Pause
        {
            set
            {
                if (!initialized)
                    return;

                if (value)
                {
                    // Songs fading out are dropped on pause rather than resumed later.
                    foreach (SongWrapper wrapper in fadeOut)
                        wrapper.Dispose();
                    fadeOut.Clear();
                    if (playing != null)
                        playing.Pause();
                }
                else
                {
                    if (playing != null)
                        playing.Unpause();
                }
            }
        }

        internal static void Update(float time)
        {
            if (!initialized)
                return;

            if (playing != null)
                playing.EndIntro();

            // A finished song is followed by the next of the list at full level; the last one by
            // the first again.
            if (playing != null && playing.Finished)
            {
                playing.Dispose();
                playing = null;
                songIndex = (songIndex + 1) % songs.Count;
                playing = Start(songs[songIndex], songs.Count == 1, 1f);
            }

            if (!fading)
                return;

            float percentTime = time / crossfadeTime;

            if (playing != null && playing.Volume < 1f)
                playing.Volume = System.Math.Min(1f, playing.Volume + percentTime);
            foreach (SongWrapper wrapper in fadeOut)
            {
                wrapper.Volume -= percentTime;
                if (wrapper.Volume <= 0)
                    wrapper.Dispose();
            }
            fadeOut.RemoveAll(delegate(SongWrapper wrapper)
            {
                return wrapper.Volume <= 0;
            });

            fading = fadeOut.Count > 0 || (playing != null && playing.Volume < 1f);
        }

        #region private methods

        private static void Switch(List<string> newSongs, bool immediately)
        {
            songs = newSongs;

            if (immediately)
            {
                foreach (SongWrapper wrapper in fadeOut)
                    wrapper.Dispose();
                fadeOut.Clear();
                if (playing != null)
                    playing.Dispose();
                playing = null;
            }

            // The current song goes on when the new list has it too; it only loops now if it is
            // the only one.
            if (playing != null && songs.Contains(playing.Name))
            {
                songIndex = songs.IndexOf(playing.Name);
                playing.Looped = songs.Count == 1;
                return;
            }

            if (playing != null)
            {
                fadeOut.Add(playing);
                playing = null;
                fading = true;
            }

            if (songs.Count == 0)
                return;

            songIndex = 0;
            playing = Start(songs[0], songs.Count == 1, immediately ? 1f : 0f);
            fading = fading || !immediately;
        }

        private static SongWrapper Start(string shortname, bool looped, float volume)
        {
            SongWrapper wrapper;
            try
            {
                wrapper = new SongWrapper(basePath, shortname);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error during SongManager.Start(\"" + shortname + "\"): " + e.ToString());
                return null;
            }

            wrapper.Looped = looped;
            wrapper.Volume = volume;
            wrapper.Unpause();
            return wrapper;
        }

        #endregion

        private class SongWrapper : IDisposable
        {
            /// <summary>
            /// Songs are .ogg, streamed and created paused. An intro ("name_intro.ogg") is played
            /// first when it exists, then the song itself.
            /// </summary>
            public SongWrapper(string basePath, string shortname)
            {
                filename = System.IO.Path.Combine(basePath, shortname) + ".ogg";
                string introFilename = System.IO.Path.Combine(basePath, shortname) + "_intro.ogg";

                if (System.IO.File.Exists(introFilename))
                {
                    sound = SoundManager.engine.Play2D(introFilename, false, true, StreamMode.Streaming);
                    intro = true;
                }
                else
                {
                    sound = SoundManager.engine.Play2D(filename, false, true, StreamMode.Streaming);
                }
                sound.Paused = true;
                ApplyVolume();

                name = shortname;
            }

            private ISound sound;
            private string name, filename;
            private bool intro = false;
            private bool looped = false;

            private float volume = 1f;

            public string Name
            {
                get { return name; }
            }

            public bool Looped
            {
                set
                {
                    looped = value;
                    if (sound != null && !intro)
                        sound.Looped = value;
                }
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
                    if (sound == null || volume == value)
                        return;

                    volume = value;
                    ApplyVolume();
                }
            }

            /// <summary>
            /// Level = music config × master config × volume, clamped to 0..1. The config values
            /// are read again on every change.
            /// </summary>
            private void ApplyVolume()
            {
                sound.Volume = System.Math.Max(0f, System.Math.Min(1f, Data.Config.Float["audio", "music", 1f] * Data.Config.Float["audio", "master", 1f] * volume));
            }

            /// <summary>
            /// Once the intro has ended, the song itself starts at the same level.
            /// </summary>
            public void EndIntro()
            {
                if (sound == null || !intro || !sound.Finished)
                    return;

                intro = false;
                sound = SoundManager.engine.Play2D(filename, looped, true, StreamMode.Streaming);
                if (sound == null)
                    return;
                ApplyVolume();
                sound.Paused = false;
            }

            public bool Finished
            {
                get
                {
                    return sound == null || sound.Finished;
                }
            }
        }
    }
}
