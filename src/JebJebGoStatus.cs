using System;

namespace JebJebGo
{
    /// Runtime state. A setting comes from a command line argument where one
    /// exists. Otherwise it comes from the in-game parameters in
    /// JebJebGoSettings while a game is loaded. When neither applies, this
    /// class's own defaults are used.
    public static class JebJebGoStatus
    {
        /// <summary>
        /// These defaults apply while no game is loaded. The setters update them together with the
        /// loaded game's settings.
        /// </summary>
        static bool relevanceOrderDefault = true;
        static bool janitorsClosetFilterFixDefault = true;

        /// Names the point at which ThrowIfInjected throws once; null otherwise.
        internal static string InjectFault;

        /// <summary>
        /// The -jebjebgo-stock-order argument overrides the game setting until RelevanceOrder is
        /// assigned.
        /// </summary>
        static bool StockOrderOption { get; set; } =
            Array.IndexOf(Environment.GetCommandLineArgs(), "-jebjebgo-stock-order") >= 0;

        static string mode = Array.IndexOf(Environment.GetCommandLineArgs(), "-jebjebgo-parity") >= 0
            ? "parity" : "smart";

        public static string Mode
        {
            get => mode;
            // Any value other than "parity" becomes "smart".
            set => mode = value == "parity" ? "parity" : "smart";
        }

        public static bool RelevanceOrder
        {
            // The command line stock order wins over both the game setting and the default.
            get => !StockOrderOption && (JebJebGoSettings.Current?.bestMatchesFirst ?? relevanceOrderDefault);
            set
            {
                // Assigning the property clears the command line override, so the assigned value
                // takes effect.
                StockOrderOption = false;
                var current = JebJebGoSettings.Current;
                if (current != null) current.bestMatchesFirst = value;
                relevanceOrderDefault = value;
            }
        }

        public static string Version => typeof(JebJebGoStatus).Assembly.GetName().Version.ToString();
        public static bool Enabled { get; set; } =
            Array.IndexOf(Environment.GetCommandLineArgs(), "-jebjebgo-disable") < 0;
        public static bool VirtualList { get; set; } =
            Array.IndexOf(Environment.GetCommandLineArgs(), "-jebjebgo-stock-list") < 0;
        public static bool Patched { get; internal set; }
        public static string LastError { get; internal set; }
        public static int SearchesCompleted { get; internal set; }
        public static int SnapshotParts { get; internal set; }
        public static int PendingIcons { get; internal set; }
        public static bool VabOrganizerSections { get; internal set; }
        public static int ListSections { get; internal set; }
        public static double LastListShowMs { get; internal set; }
        public static double LastApplyMs { get; internal set; }
        public static bool LastMatchOnMainThread { get; internal set; }
        public static double LastMatchMs { get; internal set; }
        public static double LastSnapshotBuildMs { get; internal set; }
        public static double LastRefreshFilterSortMs { get; internal set; }
        public static double LastRankBuildMs { get; internal set; }
        public static int IconsCreated { get; internal set; }
        public static double MaxIconCreateMs { get; set; }
        public static string SlowestIconPart { get; internal set; }
        public static double LastExcludeFiltersMs { get; internal set; }

        /// When false, Janitor's Closet's filters are asked about every part
        /// each time, with no remembered answers. Read from the game's settings
        /// while a game is loaded.
        public static bool JanitorsClosetFilterFix
        {
            // With no game loaded, the value comes from the default, which the setter keeps in
            // step.
            get => JebJebGoSettings.Current?.janitorsClosetFilterFix ?? janitorsClosetFilterFixDefault;
            set
            {
                var current = JebJebGoSettings.Current;
                if (current != null) current.janitorsClosetFilterFix = value;
                janitorsClosetFilterFixDefault = value;
            }
        }

        /// True while JC is installed, its filter fields are the expected ones,
        /// and the setting is on.
        public static bool JanitorsClosetFixActive => JebJebGo.JanitorsClosetFilterFix.Active;

        /// Janitor's Closet's filters wrapped so far.
        public static int JanitorsClosetFiltersWrapped { get; internal set; }

        /// Times the caches were forgotten because a JC filter setting changed.
        public static int JanitorsClosetCacheResets { get; internal set; }

        /// Log lines the performance diagnostic has written this session; at most 300.
        public static int HitchesLogged { get; internal set; }

        public static int EditorVisits { get; internal set; }

        internal static void ThrowIfInjected(string point)
        {
            // The fault fires once: it is cleared before throwing, so later calls at the same
            // point pass.
            if (InjectFault != null && InjectFault == point)
            {
                InjectFault = null;
                throw new InvalidOperationException("injected test fault at " + point);
            }
        }
    }
}
