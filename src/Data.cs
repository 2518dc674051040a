/*
 * Loads and holds the settings and translated texts as static IniFile objects. init has to run
 * before Lang or any Config access, since those fields start null. It saves a previous Config,
 * moves an old config from the application-data folder to the documents folder, loads the config,
 * chooses and loads a language file, then loads the animation speeds.
 */
using System;
using System.IO;

namespace Ceville
{
    public static class Data
    {
        public static IniFile AnimationSpeeds;

        public static IniFile Config = null;
        private static IniFile Language = null;

        /// <summary>
        /// Reads the key from the empty-named section; a missing key is logged with the current
        /// language code and shown in brackets, so "quit" displays as "[quit]".
        /// </summary>
        public static string Lang(string key)
        {
            string value = Language["", key, null];
            if (value == null)
            {
                System.Console.Error.WriteLine("Missing generic text '" + key + "'[" + Config["generic", "language", "en"] + "]");
                return "[" + key + "]";
            }
            else
            {
                return value;
            }
        }

        public static string Lang(string key, string def)
        {
            return Language["", key, def];
        }


        internal static void init()
        {
            if (Config != null)
                Config.WriteToDisk();

            string baseFilePersonal = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Ceville"), "config.cfg");
            string baseFileAppData = Path.Combine(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quatetro"), "Ceville"), "config.cfg");

            Directory.CreateDirectory(Path.GetDirectoryName(baseFilePersonal));

            // Moves the file only when the new one does not exist yet, so a documents-folder
            // config is never overwritten; a note is left beside the old location.
            if (File.Exists(baseFileAppData) && !File.Exists(baseFilePersonal))
            {
                File.Move(baseFileAppData, baseFilePersonal);
                File.WriteAllText(baseFileAppData + ".txt", "Settings are now in your documents folder", System.Text.Encoding.Default);
            }

            Config = new IniFile(baseFilePersonal);
            Config.Defaults(Path.Combine(Directory.GetParent(Environment.CurrentDirectory).FullName, "config.cfg"));

            // These two values are set on every start, over whatever the file held.
            Config.Float["audio", "background_speech_silent"] = 0.0f;

            Config.Int["generic", "frame_limit"] = 150;

            try
            {
                // If the chosen language has no file here, a lone lang[@*].cfg decides. Cutting
                // the 6-character "lang[@" and the 5-character "].cfg" from "lang[@de].cfg" gives
                // Substring(6, 2) = "de". With none or several files the setting is unset, so
                // initLanguage falls back to "en".
                if (!File.Exists("lang[@" + Config["generic", "language", "en"] + "].cfg"))
                {
                    string[] languageFiles = Directory.GetFiles(".", "lang[@*].cfg", SearchOption.TopDirectoryOnly);
                    if (languageFiles.Length == 1)
                        Config["generic", "language"] = Path.GetFileName(languageFiles[0]).Substring(6, Path.GetFileName(languageFiles[0]).Length - 11);
                    else
                        Config.Unset("generic", "language");
                }
            }
            catch (Exception) { }

            initLanguage();


            AnimationSpeeds = new IniFile("animation_speeds.cfg");
        }

        internal static void initLanguage()
        {
            Language = new IniFile("lang[@" + Config["generic", "language", "en"] + "].cfg");
        }

        /// <summary>
        /// Prefixes are tested in order, so "a3p" has to stay before "a3": "a3p01" gives "a3p" and
        /// "a3x" gives "a3". Anything unmatched is "shared".
        /// </summary>
        public static string GetAudioLocation(string audioId)
        {
            if (audioId.StartsWith("a0"))
                return "a0_castle";
            else if (audioId.StartsWith("a1"))
                return "a1_town";
            else if (audioId.StartsWith("a2d"))
                return "a2_dwarves";
            else if (audioId.StartsWith("a2e"))
                return "a2_elvenclearing";
            else if (audioId.StartsWith("a2g"))
                return "a2_graveyard";
            else if (audioId.StartsWith("a2o"))
                return "a2_oasis";
            else if (audioId.StartsWith("a2s"))
                return "a2_standingstones";
            else if (audioId.StartsWith("a2t"))
                return "a2_town";
            else if (audioId.StartsWith("a3p"))
                return "a3p";
            else if (audioId.StartsWith("a3"))
                return "a3";
            else
                return "shared";
        }
    }
}
