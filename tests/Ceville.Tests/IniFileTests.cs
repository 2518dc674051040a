/*
 * Tests how IniFile reads sections and typed values, with a defaults file beneath them. Also tests
 * how it writes set, unset and pending values back to disk.
 */
using System.IO;
using Ceville;
using Xunit;

namespace Ceville.Tests
{
    public class IniFileTests
    {
        static string Write(string text)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, text);
            return file;
        }

        [Fact]
        public void ReadsSectionsAndTypedValuesAndFallsBackToDefaults()
        {
            // A key before any section, such as title here, is read under the empty section name,
            // and the spaces around = are trimmed.
            IniFile ini = new IniFile(Write("title=Top\n[graphic]\nwidth = 800\nfullscreen=True\n# a comment\n[audio]\nmusic=0.5\nmenu=a, b c\n"));
            ini.Defaults(Write("[graphic]\nwidth=1024\nheight=768\n"));

            Assert.Equal("Top", ini["", "title", null]);
            Assert.Equal(800, ini.Int["graphic", "width", 0]);
            Assert.Equal(768, ini.Int["graphic", "height", 0]);
            Assert.True(ini.Bool["graphic", "fullscreen", false]);
            Assert.Equal(0.5f, ini.Float["audio", "music", 1f]);
            // The list is split on both commas and spaces.
            Assert.Equal(new[] { "a", "b", "c" }, ini.StringArray["audio", "menu", null]);
            // 0.5 does not read as an int, so the default 7 comes back.
            Assert.Equal(7, ini.Int["audio", "music", 7]);
            Assert.Equal(3, ini.Int["none", "x", 3]);
        }

        [Fact]
        public void WritesChangesAndPendingValuesBackToDisk()
        {
            string file = Write("[generic]\nlanguage=en\nframe_limit=60\n");
            IniFile ini = new IniFile(file);
            Assert.Equal(60, ini.Int["generic", "frame_limit", 0]);
            ini.Int["generic", "frame_limit"] = 150;
            Assert.Equal(150, ini.Int["generic", "frame_limit", 0]);
            ini.Unset("generic", "language");
            Assert.Null(ini["generic", "language", null]);
            ini.Modify("audio", "master", "0.3");
            // Modify only stages the value. GetModified sees 0.3, while the plain indexer still
            // gives the default until the file is written and read again.
            Assert.Equal(0.3f, ini.Float.GetModified("audio", "master", 1f));
            Assert.Equal(1f, ini.Float["audio", "master", 1f]);
            ini.WriteToDisk();

            IniFile again = new IniFile(file);
            Assert.Equal(150, again.Int["generic", "frame_limit", 0]);
            Assert.False(again.Has("generic", "language"));
            Assert.Equal("0.3", again["audio", "master", null]);
        }
    }
}
