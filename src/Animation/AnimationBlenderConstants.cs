/*
 * Holds fixed animation settings: fade times and factors, blink timing, the bone names moved by
 * mouth and eyelid animations, animation name prefixes, moods that suppress blinking, and a table
 * from phoneme codes to phoneme animation names. The static constructor fills the lists and the
 * table once, before any static member is first used, so every accessor sees them populated. The
 * private values are read through read-only static properties.
 */
using System;
using System.Collections.Generic;

namespace Ceville.Animation
{
    public class AnimationBlenderConstants
    {
        /// <summary>
        /// Filled in the static constructor and handed out as the same instance by
        /// BonesNamesPhoneme (BLINK_BONE_NAMES likewise by BonesNamesBlink), so an entry added by
        /// any caller is seen by all callers.
        /// </summary>
        private static List<string> PHONEME_BONE_NAMES = new List<string>();
        private static List<string> BLINK_BONE_NAMES = new List<string>();

        private static float DEFAULT_FADE_TIME_SEC = 0.2f;
        private static float DEFAULT_MOOD_FADE_TIME_FACTOR = 0.8f;
        private static float DEFAULT_BLINK_FADE_TIME_FACTOR = 0.1f;
        private static float DEFAULT_PHONEME_FADE_TIME_FACTOR = 0.8f;

        /// <summary>
        /// Blink timing is exposed as a speed and a pair of bounds, 1 s and 4 s; the min value has
        /// to stay below the max for the pair to form a range.
        /// </summary>
        private static float DEFAULT_BLINK_SPEED = 2.0f;
        private static float DEFAULT_BLINK_MIN_SEC = 1f;
        private static float DEFAULT_BLINK_MAX_SEC = 4f;

        public const float DefaultAnimationSpeed = 1.0f;

        /// <summary>
        /// Mood names for which IsBlinkAllowedInMood answers false; List.Contains compares with
        /// default string equality, so the match is exact and case-sensitive.
        /// </summary>
        private static List<string> BLINK_DISABLED_ANIMATIONS = new List<string>();

        /// <summary>
        /// Several codes share one animation: "b", "m" and "p" all map to "ph_m", and "x" maps to
        /// the rest animation that AnimationNamePhonemeRest also names.
        /// </summary>
        private static Dictionary<string, string> PHONEME_MAPPING = new Dictionary<string, string>();

        public const string OriginalMoodPrefix = "face_";
        public const string MoodPhenomePrefix = "mood_ph_";
        public const string MoodBlinkPrefix = "mood_blink_";
        public const string MoodRestPrefix = "mood_rest_";
        public const string PhenomePrefix = "ph_";
        public const string IdlePrefix = "idle_";
        public const string IdleInfix = "_idle";
        public const string IdleDefaultContext = "idle_default";
        public const string AnimationNameWalk = "walk";
        public const string AnimationNameRun = "run";
        public const string AnimationNameFly = "fly";
        public const string WalkInfix = "_walk_";
        public const string AnimationNameTurn = "walk";
        public const string AnimationNameBlink = "blink";
        public const string AnimationNamePhonemeRest = "ph_rest";
        public const string NeutralMood = "neutral";

        static AnimationBlenderConstants()
        {
            PHONEME_BONE_NAMES.Add("bone_jaw");
            PHONEME_BONE_NAMES.Add("bone_lipDOWN");
            PHONEME_BONE_NAMES.Add("bone_lipUP");
            PHONEME_BONE_NAMES.Add("bone_mouthL");
            PHONEME_BONE_NAMES.Add("bone_mouthR");

            BLINK_BONE_NAMES.Add("bone_eyelidL");
            BLINK_BONE_NAMES.Add("bone_eyelidR");

			// Dictionary.Add throws on a repeated key, so a duplicate code here makes the static
			// constructor fail, and every later use of the class then throws
			// TypeInitializationException.
			PHONEME_MAPPING.Add("m", "ph_m");
			PHONEME_MAPPING.Add("ae", "ph_a");
			PHONEME_MAPPING.Add("n", "ph_r");
			PHONEME_MAPPING.Add("ay", "ph_a");
			PHONEME_MAPPING.Add("x", "ph_rest");
			PHONEME_MAPPING.Add("iy", "ph_a");
			PHONEME_MAPPING.Add("ih", "ph_a");
			PHONEME_MAPPING.Add("eh", "ph_e");
			PHONEME_MAPPING.Add("ah", "ph_a");
			PHONEME_MAPPING.Add("uw", "ph_w");
			PHONEME_MAPPING.Add("uh", "ph_w");
			PHONEME_MAPPING.Add("aa", "ph_a");
			PHONEME_MAPPING.Add("ao", "ph_o");
			PHONEME_MAPPING.Add("ey", "ph_a");
			PHONEME_MAPPING.Add("oy", "ph_o");
			PHONEME_MAPPING.Add("aw", "ph_o");
			PHONEME_MAPPING.Add("ow", "ph_o");
			PHONEME_MAPPING.Add("l", "ph_l");
			PHONEME_MAPPING.Add("r", "ph_r");
			PHONEME_MAPPING.Add("y", "ph_u");
			PHONEME_MAPPING.Add("w", "ph_w");
			PHONEME_MAPPING.Add("er", "ph_u");
			PHONEME_MAPPING.Add("ng", "ph_r");
			PHONEME_MAPPING.Add("ch", "ph_u");
			PHONEME_MAPPING.Add("j", "ph_r");
			PHONEME_MAPPING.Add("dh", "ph_l");
			PHONEME_MAPPING.Add("b", "ph_m");
			PHONEME_MAPPING.Add("d", "ph_l");
			PHONEME_MAPPING.Add("g", "ph_r");
			PHONEME_MAPPING.Add("p", "ph_m");
			PHONEME_MAPPING.Add("t", "ph_r");
			PHONEME_MAPPING.Add("k", "ph_r");
			PHONEME_MAPPING.Add("z", "ph_r");
			PHONEME_MAPPING.Add("zh", "ph_r");
			PHONEME_MAPPING.Add("v", "ph_f");
			PHONEME_MAPPING.Add("f", "ph_f");
			PHONEME_MAPPING.Add("th", "ph_l");
			PHONEME_MAPPING.Add("s", "ph_r");
			PHONEME_MAPPING.Add("sh", "ph_r");
			PHONEME_MAPPING.Add("h", "ph_r");

			BLINK_DISABLED_ANIMATIONS.Add("painful");
			BLINK_DISABLED_ANIMATIONS.Add("smile");
        }

        /// <summary>
        /// Uses the indexer directly, so an unmapped code throws KeyNotFoundException and null
        /// throws ArgumentNullException; the match is case-sensitive, so "M" does not find "m".
        /// </summary>
        public static string GetPhonemeAnimationName(string pDarkvoicesPhonemeName)
        {
			return PHONEME_MAPPING[pDarkvoicesPhonemeName];
        }

        /// <summary>
        /// Only moods in BLINK_DISABLED_ANIMATIONS return false; any other name, including an
        /// unknown mood or null, allows blinking.
        /// </summary>
        public static bool IsBlinkAllowedInMood(string pMoodName)
        {
            if (BLINK_DISABLED_ANIMATIONS.Contains(pMoodName))
                return false;

            return true;
        }

        #region properties
        public static float DefaultFadeTimeSec
        {
            get { return AnimationBlenderConstants.DEFAULT_FADE_TIME_SEC; }
        }

        public static float DefaultMoodFadeTimeFactor
        {
            get { return AnimationBlenderConstants.DEFAULT_MOOD_FADE_TIME_FACTOR; }
        }

        public static float DefaultBlinkFadeTimeFactor
        {
            get { return AnimationBlenderConstants.DEFAULT_BLINK_FADE_TIME_FACTOR; }
        }

        public static float DefaultPhonemeFadeTimeFactor
        {
            get { return AnimationBlenderConstants.DEFAULT_PHONEME_FADE_TIME_FACTOR; }
        }

        public static float DefaultBlinkSpeed
        {
            get { return AnimationBlenderConstants.DEFAULT_BLINK_SPEED; }
        }

        public static float DefaultBlinkMinSec
        {
            get { return AnimationBlenderConstants.DEFAULT_BLINK_MIN_SEC; }
        }

        public static float DefaultBlinkMaxSec
        {
            get { return AnimationBlenderConstants.DEFAULT_BLINK_MAX_SEC; }
        }
       
        public static List<string> BonesNamesPhoneme
        {
            get { return AnimationBlenderConstants.PHONEME_BONE_NAMES; }
        }

        public static List<string> BonesNamesBlink
        {
            get { return AnimationBlenderConstants.BLINK_BONE_NAMES; }
        }
        #endregion
    }
}
