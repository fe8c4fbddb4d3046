/*
 * xUnit tests that drive the editor through the TestGame helpers and check JebJebGo's diagnostics.
 * The first test counts calls to JanitorsCloset's ModFilterWindow.PartPasses with a Harmony
 * prefix, to see when filter answers are reused and when they are asked again. The other two
 * capture log lines written while an action runs and check the reports for slow exclude filters,
 * the list of patches written on each editor visit, and the line written for a slow frame. All
 * three share the static counter, which each test resets before it counts.
 */
using System.Linq;
using System.Threading;
using HarmonyLib;
using JanitorsCloset;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;
using static JebJebGo.Tests.TestGame;

namespace JebJebGo.Tests
{
    public class DiagnosticsTests
    {
        /// <summary>
        /// Raised by the Harmony prefix on each call to PartPasses. A prefix that returns void does
        /// not skip the original method, so this counts the calls without changing the filter's
        /// answers.
        /// </summary>
        static int asked;
        static void Asked() => asked++;

        [Fact]
        public void JanitorsClosetFilterAnswersAreRememberedUntilAButtonChanges()
        {
            // A Harmony id of its own lets the finally block remove only the patches this test
            // adds.
            var harmony = new Harmony("tests.jc");
            harmony.Patch(AccessTools.Method(typeof(ModFilterWindow), "PartPasses"),
                prefix: new HarmonyMethod(typeof(DiagnosticsTests), nameof(Asked)));
            try
            {
                asked = 0;
                Enter(Part("t1", "T1"), Part("t2", "T2"));
                int parts = PartLoader.LoadedPartsList.Count;
                List.Refresh();
                // The counter is reset before Enter, so the count spans both entering and the
                // refresh. It must equal the number of loaded parts: one question per part in
                // total.
                Assert.Equal(parts, asked);
                var withFix = ShownNames;

                // Turning a mod button off must clear the remembered answers, which raises the
                // reset counter and makes the next refresh ask for every part again.
                int resets = JebJebGoStatus.JanitorsClosetCacheResets;
                asked = 0;
                ModFilterWindow.SetModButton("Test", false);
                List.Refresh();
                Assert.Equal(parts, asked);
                Assert.True(JebJebGoStatus.JanitorsClosetCacheResets > resets);
                Assert.DoesNotContain("t1", ShownNames);

                // Turning the button back on must restore exactly the names shown before, with no
                // refresh in between.
                ModFilterWindow.SetModButton("Test", true);
                Assert.Equal(withFix, ShownNames);
                asked = 0;
                // Editing the mod's part set directly, with no button pressed, also makes the next
                // refresh ask again for each part.
                ModFilterWindow.modHash["Test"].RemoveWhere(part => part.name == "t1");
                List.Refresh();
                Assert.Equal(parts, asked);
                // With the fix off, nothing is remembered: two refreshes ask twice per part, and
                // the shown names stay the same as with the fix.
                JebJebGoStatus.JanitorsClosetFilterFix = false;
                asked = 0;
                List.Refresh();
                List.Refresh();
                Assert.Equal(2 * parts, asked);
                Assert.Equal(withFix, ShownNames);
            }
            finally
            {
                // Runs even when an assert fails, so PartPasses is left unpatched for the tests
                // that follow.
                harmony.UnpatchAll("tests.jc");
            }
        }

        [Fact]
        public void ASlowExcludeFilterIsReportedOncePerFilterSetAndEditorVisit()
        {
            // Two editor visits. Each gets its own filter and must give its own single report,
            // which shows the report is allowed again after a new visit.
            for (int visit = 0; visit < 2; visit++)
            {
                Enter();
                bool slept = false;
                // Sleeps 300 ms on the first call after slept is cleared, then sets it and always
                // returns true. Each refresh therefore has one slow call.
                List.ExcludeFilters.AddFilter(new EditorPartListFilter<AvailablePart>("Slow Test", part =>
                {
                    if (!slept) Thread.Sleep(300);
                    return slept = true;
                }, ""));
                // Both refreshes are slow, since slept is cleared between them, yet only one
                // report may appear for the same set of filters. The report must name the filter
                // in quotes.
                var reports = NewLogs(() =>
                {
                    List.Refresh();
                    slept = false;
                    List.Refresh();
                }).Where(line => line.Contains("slow parts list filters")).ToArray();
                Assert.Single(reports);
                Assert.Contains("\"Slow Test\"", reports[0]);
            }
        }

        [Fact]
        public void EachEditorVisitListsThePatchesAndASlowFrameWritesALine()
        {
            // Entering the editor must write the list of patches, including JebJebGo's prefix on
            // EditorPartList.UpdatePartIcons.
            var visit = NewLogs(() => Enter());
            Assert.Contains(visit, line => line.Contains("on the parts list and categorizer:")
                && line.Contains("EditorPartList.UpdatePartIcons: prefix=jebjebgo"));
            // Ten frames settle timing first. The 600 ms sleep then falls into the next frame,
            // which must give exactly one hitch line with its breakdown per phase.
            Frames(10);
            Thread.Sleep(600);
            var hitch = NewLogs(() => Frames(1));
            Assert.Single(hitch, line => line.StartsWith("[JebJebGo] editor hitch") && line.Contains("phases ms ["));

            // A refresh that another script runs early in its frame is told in the line of that frame.
            bool slow = true;
            // Only the first call sleeps, for 600 ms, so one refresh in the next frames is slow.
            List.ExcludeFilters.AddFilter(new EditorPartListFilter<AvailablePart>("Slow Test", part =>
            {
                if (slow) Thread.Sleep(600);
                slow = false;
                return true;
            }, ""));
            // Its Update runs before scripts of default order, refreshes once and destroys itself.
            // The stub destroys at once, so it refreshes in one frame only.
            new GameObject("early").AddComponent<EarlyRefresh>();
            hitch = NewLogs(() => Frames(2)).Where(line => line.StartsWith("[JebJebGo] editor hitch")).ToArray();
            Assert.Single(hitch);
            // Over two frames there is exactly one hitch line, and it must not report the stock
            // refresh as 0.0 ms: the early refresh's time belongs to that frame's line.
            Assert.DoesNotContain("stock refresh incl. all mods 0.0 ms", hitch[0]);
        }

        /// <summary>
        /// The negative order puts this Update ahead of scripts of the default order 0 in the same
        /// frame.
        /// </summary>
        [DefaultExecutionOrder(-100)]
        sealed class EarlyRefresh : MonoBehaviour
        {
            void Update()
            {
                List.Refresh();
                Destroy(this);
            }
        }
    }
}
