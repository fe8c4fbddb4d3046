/*
 * Adds a JebJebGo section with two toggles to the game's settings; Current is null when no game is
 * loaded, and JebJebGoStatus then uses its own defaults.
 */
namespace JebJebGo
{
    public sealed class JebJebGoSettings : GameParameters.CustomParameterNode
    {
        public override string Title => "JebJebGo";
        public override string DisplaySection => "JebJebGo";
        public override string Section => "JebJebGo";
        public override int SectionOrder => 1;
        public override GameParameters.GameMode GameMode => GameParameters.GameMode.ANY;
        public override bool HasPresets => false;

        /// <summary>
        /// Null outside a loaded game, so every reader needs a fallback.
        /// </summary>
        internal static JebJebGoSettings Current => HighLogic.CurrentGame?.Parameters.CustomParams<JebJebGoSettings>();

        [GameParameters.CustomParameterUI("Search results: best matches first",
            toolTip = "On: search results are ordered by how well they match what you typed. Off: search results keep the parts list's own sort order (the Name, Mass, Cost, and Size buttons).")]
        public bool bestMatchesFirst = true;

        /// <summary>
        /// Read live through JebJebGoStatus, so changing it takes effect at the next filter
        /// evaluation.
        /// </summary>
        [GameParameters.CustomParameterUI("Janitor's Closet Filter Fix",
            toolTip = "Janitor's Closet's mod filter window adds part filters that re-check every part on every tab switch and search (seconds on large installs). With this on, JebJebGo remembers each of those filters' answers and asks again only when a filter setting in Janitor's Closet changes. The parts shown stay exactly the same.")]
        public bool janitorsClosetFilterFix = true;
    }
}
