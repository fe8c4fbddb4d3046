using System.Diagnostics;

namespace JebJebGo
{
    /// <summary>
    /// The worst main-thread operation JebJebGo started in a run, keyed by
    /// where it was set so a spike can be attributed to JebJebGo and not the
    /// surface around it.
    /// </summary>
    public static class MainThreadCost
    {
        public static double MaxMs { get; private set; }
        public static string MaxWhere { get; private set; }

        // The same accounting, reset separately so one measured span's worst
        // operation can be told apart from the run-wide maximum above.
        internal static double FrameMaxMs { get; private set; }
        internal static string FrameMaxWhere { get; private set; }

        /// <summary>
        /// Clears only the run-wide maximum. The frame values need ResetFrame.
        /// </summary>
        public static void Reset()
        {
            MaxMs = 0.0;
            MaxWhere = null;
        }

        internal static void ResetFrame()
        {
            FrameMaxMs = 0.0;
            FrameMaxWhere = null;
        }

        /// <summary>
        /// Reads the clock without stopping it. A tie with the current maximum keeps the earlier
        /// location.
        /// </summary>
        internal static void Record(string where, Stopwatch clock)
        {
            var ms = clock.Elapsed.TotalMilliseconds;
            if (ms > MaxMs)
            {
                MaxMs = ms;
                MaxWhere = where;
            }
            if (ms > FrameMaxMs)
            {
                FrameMaxMs = ms;
                FrameMaxWhere = where;
            }
        }
    }
}
