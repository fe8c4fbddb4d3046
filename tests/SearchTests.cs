/*
 * Drives the editor search through the TestGame helpers and checks which parts are shown, in what
 * order, and what JebJebGoStatus reports afterwards. Each test enters the editor with the shared
 * parts, then changes a mode, setting or fault where needed, then searches for "zorb".
 */
using KSP.UI.Screens;
using Xunit;
using static JebJebGo.Tests.TestGame;

namespace JebJebGo.Tests
{
    public class SearchTests
    {
        // Loaded in mixed order: tags only, inside a title word, starting title words, the whole title, no category.
        static readonly AvailablePart[] Parts =
        {
            Part("tagged", "Strut", tags: "zorb"), Part("inside", "Bizorbal Tube"), Part("starts", "Zorb Tank"),
            Part("exact", "Zorb"), Part("uncategorized", "Zorb", PartCategories.none)
        };

        [Fact]
        public void SmartSearchShowsTheMatchesBestFirstFromAWorker()
        {
            Enter(Parts);
            // Read before searching so the check below expects exactly one more completed search,
            // whatever earlier tests did.
            int completed = JebJebGoStatus.SearchesCompleted;
            Search("zorb");
            // Traced ranking: exact title first, then a title word starting with the query, then
            // the query inside a word, then a tags-only match.
            Assert.Equal(new[] { "exact", "starts", "inside", "tagged" }, ShownNames);
            Assert.Equal(completed + 1, JebJebGoStatus.SearchesCompleted);
            // The worker's snapshot must hold every loaded part, including the uncategorized one
            // that is not shown.
            Assert.Equal(PartLoader.LoadedPartsList.Count, JebJebGoStatus.SnapshotParts);
            Assert.False(JebJebGoStatus.LastMatchOnMainThread);
            Assert.True(JebJebGoStatus.Enabled);
        }

        [Fact]
        public void ParityModeShowsTheGamesMatchesInTheListsOrder()
        {
            Enter(Parts);
            JebJebGoStatus.Mode = "parity";
            Search("zorb");
            // Same matches as smart mode, but kept in the order of Parts.
            Assert.Equal(new[] { "inside", "tagged", "exact", "starts" }, ShownNames);
        }

        [Fact]
        public void BestMatchesFirstOffInTheGamesSettingsKeepsTheSortOrderOnceApplied()
        {
            Enter(Parts);
            Search("zorb");
            // Changed after the search, so the last check shows the applied event re-ordering the
            // results already on screen.
            HighLogic.CurrentGame.Parameters.CustomParams<JebJebGoSettings>().bestMatchesFirst = false;
            Assert.False(JebJebGoStatus.RelevanceOrder);
            GameEvents.OnGameSettingsApplied.Fire();
            Assert.Equal(new[] { "inside", "tagged", "exact", "starts" }, ShownNames);
        }

        [Fact]
        public void AFaultInASearchTurnsThePlugInOffAndFinishesWithTheStockMatcher()
        {
            Enter(Parts);
            // Makes the apply step throw, so the search never counts as completed and its message
            // lands in LastError.
            JebJebGoStatus.InjectFault = "SearchApply";
            int completed = JebJebGoStatus.SearchesCompleted;
            Search("zorb");
            Assert.False(JebJebGoStatus.Enabled);
            Assert.Equal(completed, JebJebGoStatus.SearchesCompleted);
            Assert.Contains("injected test fault", JebJebGoStatus.LastError);
            Assert.Equal(new[] { "inside", "tagged", "exact", "starts" }, ShownNames);
            // The grid's icons must equal the shown names, in the same order.
            Assert.Equal(ShownNames, Icons(List.partGrid));
        }
    }
}
