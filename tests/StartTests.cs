/*
 * Checks startup and the disabled state. Entering the editor should start the addon, which logs
 * one version line and a patch line and puts a prefix under its own Harmony id on each listed game
 * method. With Enabled cleared, the game's own search and category view run instead.
 */
using System.Linq;
using HarmonyLib;
using KSP.UI.Screens;
using Xunit;
using static JebJebGo.Tests.TestGame;

namespace JebJebGo.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheGameStartsTheAddonWhichLogsItsVersionAndInstallsEveryPatch()
        {
            Enter();
            // The version line must appear exactly once and carry the game version after it.
            Assert.Single(Logs, line => line.StartsWith("[JebJebGo] v" + JebJebGoStatus.Version + " on KSP 1.12.5"));
            Assert.Contains(Logs, line => line.StartsWith("[JebJebGo] patched BasePartCategorizer.SearchRoutine"));
            Assert.True(JebJebGoStatus.Patched);
            // Refresh is looked up with an empty type array to pick its parameterless overload.
            foreach (var method in new[]
                     {
                         AccessTools.Method(typeof(BasePartCategorizer), "SearchRoutine"),
                         AccessTools.Method(typeof(EditorPartList), "UpdatePartIcons"),
                         AccessTools.Method(typeof(EditorPartList), "ClearAllItems"),
                         AccessTools.Method(typeof(EditorPartList), "RefreshSearchList"),
                         AccessTools.Method(typeof(EditorPartList), "RefreshPartList"),
                         AccessTools.Method(typeof(EditorPartList), "RefreshCustomPartList"),
                         AccessTools.Method(typeof(EditorPartList), "Refresh", new System.Type[0])
                     })
                Assert.Contains(Harmony.GetPatchInfo(method).Prefixes, p => p.owner == JebJebGoAddon.HarmonyId);
        }

        [Fact]
        public void WithThePlugInOffTheSearchAndTheListAreTheGamesOwn()
        {
            Enter(Part("b", "Beta Zorb"), Part("a", "Alpha Zorb"), Part("c", "Gamma"));
            JebJebGoStatus.Enabled = false;
            int completed = JebJebGoStatus.SearchesCompleted;
            Search("zorb");
            // An unchanged count shows the search never went through the plug-in.
            Assert.Equal(completed, JebJebGoStatus.SearchesCompleted);
            // Gamma lacks the query and is left out, and "a" comes before "b" even though "b" was
            // loaded first.
            Assert.Equal(new[] { "a", "b" }, ShownNames);
            Assert.Equal(ShownNames, Icons(List.partGrid));
            PartCategorizer.Instance.SelectCategory("Cargo");
            // Choosing a category after the search lists every part again, Gamma included.
            Assert.Equal(new[] { "a", "b", "c" }, Icons(List.partGrid));
        }
    }
}
