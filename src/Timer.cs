/*
 * Measures the seconds between successive GetElapsed calls using Stopwatch timestamps;
 * construction sets the first reference point and each call moves it to the current time.
 */
using System.Runtime.InteropServices;
using System.Security;


namespace Ceville
{
    class Timer
    {
        long last;
        long frequency;
        #region Declarations
        public static bool QueryPerformanceCounter(out long perfcount) { perfcount = System.Diagnostics.Stopwatch.GetTimestamp(); return true; }
        private static bool QueryPerformanceFrequency(out long freq) { freq = System.Diagnostics.Stopwatch.Frequency; return true; }
        #endregion
        public Timer()
        {
            QueryPerformanceCounter(out last);
            QueryPerformanceFrequency(out frequency);
        }

        public float GetElapsed()
        {
            long cur;
            QueryPerformanceCounter(out cur);
            // Tick difference divided by ticks per second gives seconds; for example, 5000 ticks
            // at a frequency of 10000 is 0.5.
            float t = (float)(cur - last) / (float)frequency;
            last = cur;
            return t;
        }
    }
}
