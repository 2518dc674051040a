/*
 * Checks how the song manager cross-fades when its default song list changes. Two song files are
 * written to a temporary folder and the manager is initialized over it. After each new provider
 * and forced fade, the test reads the song now playing and the fade-out list from private static
 * fields. The order matters. The first Update lets "menu" start, the second list still holds it,
 * and the third list replaces it and leaves a fade-out. The last Update of 1.1 then clears that
 * fade-out.
 */
using System.Collections;
using System.IO;
using System.Reflection;
using Ceville.Sound;
using Xunit;

namespace Ceville.Tests
{
    public class SongManagerTests
    {
        // A silent 10 s WAV; the sound stand-in tells a file by its content, not its name.
        static void WriteSong(string path)
        {
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                // The RIFF size counts the 36 header bytes that follow it plus the 10000 data
                // bytes.
                w.Write("RIFF".ToCharArray()); w.Write(36 + 10000); w.Write("WAVE".ToCharArray());
                w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1);
                // The format is one channel at 1000 samples per second with one byte per sample,
                // so the 10000 data bytes last 10 s.
                w.Write(1000); w.Write(1000); w.Write((short)1); w.Write((short)8);
                w.Write("data".ToCharArray()); w.Write(10000); w.Write(new byte[10000]);
            }
        }

        static object Field(string name)
        {
            // GetField returns null for a missing or renamed field, so such a change fails here
            // with a NullReferenceException rather than an assertion.
            return typeof(SongManager).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        static string Current()
        {
            object playing = Field("playing");
            // The playing object's type is not named here, so its Name property is read by
            // reflection, and a null field means nothing is playing.
            return playing == null ? null : (string)playing.GetType().GetProperty("Name").GetValue(playing, null);
        }

        [Fact]
        public void CrossFadesToANewDefaultList()
        {
            string folder = Path.Combine(Path.GetTempPath(), "songs_" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            WriteSong(Path.Combine(folder, "menu.ogg"));
            WriteSong(Path.Combine(folder, "town.ogg"));
            Data.Config = new IniFile(Path.Combine(folder, "config.cfg"));
            SoundManager.Init(null);
            SongManager.Initialize(folder, 1f);

            SongManager.DefaultSongsProvider = delegate { return new[] { "menu" }; };
            SongManager.ForceFadeDefault();
            SongManager.Update(1f);
            Assert.Equal("menu", Current());

            // The provider may return objects as well as strings; "menu" is in this list, so the
            // current song keeps playing and no fade starts.
            SongManager.DefaultSongsProvider = delegate { return new object[] { "town", "menu" }; };
            SongManager.ForceFadeDefault();
            Assert.Equal("menu", Current()); // in the new list too, so it goes on

            SongManager.DefaultSongsProvider = delegate { return new[] { "town" }; };
            SongManager.ForceFadeDefault();
            Assert.Equal("town", Current());
            // Switching away from "menu" leaves one entry in the fade-out list.
            Assert.Equal(1, ((IList)Field("fadeOut")).Count);

            SongManager.Update(1.1f);
            // An update of 1.1 finishes that fade and empties the list.
            Assert.Equal(0, ((IList)Field("fadeOut")).Count);
            SongManager.Exit();
        }
    }
}
