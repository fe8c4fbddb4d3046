/*
 * Runs the editor part search off the main thread. A coroutine waits out the keystroke delay,
 * reads the query, and starts a task that waits for the cached part snapshot and then matches with
 * the smart engine or the stock-compatible one. If the query and search timer are unchanged when
 * the task finishes, its matches become a filter applied through the categorizer's own
 * SearchFilterResult, and the smart ranking goes to SearchRanking for the list refresh. The
 * snapshot is keyed to the loaded parts list and is prewarmed at the main menu and at editor
 * start. Initialize must run before any search, because it binds the private members used here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using HarmonyLib;
using JebJebGo.Core;
using KSP.UI.Screens;
using UnityEngine;

namespace JebJebGo
{
    /// <summary>
    /// Replaces BasePartCategorizer.SearchRoutine for the stock editor: the snapshot is
    /// copied on the main thread, matching runs on a worker, and the finished result is
    /// applied back through the game's own continuation. Any failure disables the mod
    /// for the session and hands the search to the stock matcher.
    /// </summary>
    internal static class SearchCoordinator
    {
        // The engines behind the two search modes.
        private static readonly StockCompatibleMatcher StockEngine = new StockCompatibleMatcher();
        /// <summary>
        /// One instance serves every snapshot. Start prepares it on the worker that builds a
        /// snapshot, and StartJob's continuation searches with it.
        /// </summary>
        private static readonly SmartSearchEngine SmartEngine = new SmartSearchEngine();

        // A finished search: which parts are shown, and - for SmartSearch only -
        // the relevance order they come back to the game in.
        private sealed class SearchOutcome
        {
            /// <summary>
            /// The filter predicate looks parts up here, once for each part the list refresh tests.
            /// </summary>
            public readonly HashSet<AvailablePart> Matches;
            /// <summary>
            /// This is null in parity mode. Otherwise each value is the part's index in the
            /// engine's result list, so 0 is the best match.
            /// </summary>
            public readonly Dictionary<AvailablePart, int> Rank;

            public SearchOutcome(HashSet<AvailablePart> matches, Dictionary<AvailablePart, int> rank)
            {
                Matches = matches;
                Rank = rank;
            }
        }

        /// <summary>
        /// searchTimer is compared against realtimeSinceStartup plus searchKeystrokeDelay to tell
        /// when typing has settled.
        /// </summary>
        private static AccessTools.FieldRef<BasePartCategorizer, float> searchTimer;
        private static AccessTools.FieldRef<BasePartCategorizer, UnityEngine.UI.Image> searchFieldBackground;
        private static AccessTools.FieldRef<BasePartCategorizer, Coroutine> searchRoutine;
        private static Action<BasePartCategorizer, EditorPartListFilter<AvailablePart>> searchFilterResult;
        /// <summary>
        /// Bound to the categorizer's own PartMatchesSearch, so the fallback matches parts exactly
        /// as the stock search would.
        /// </summary>
        private static Func<BasePartCategorizer, AvailablePart, string[], bool> stockMatches;

        /// <summary>
        /// Holds one snapshot build: the loaded list it came from, the parts in copy order, and the
        /// task building the searchable snapshot. Search result indices are positions in Parts.
        /// </summary>
        private sealed class SnapshotCache
        {
            public readonly List<AvailablePart> Source;
            public readonly int SourceCount;
            public readonly AvailablePart[] Parts;
            public readonly Task<PartSnapshot> Ready;

            SnapshotCache(List<AvailablePart> source, AvailablePart[] parts, Task<PartSnapshot> ready)
            {
                Source = source;
                SourceCount = source.Count;
                Parts = parts;
                Ready = ready;
            }

            /// <summary>
            /// The cache holds only for the same list object, with the same count and the same part
            /// at every position. For example, if two parts swap places the check fails, because
            /// result indices would then name the wrong parts.
            /// </summary>
            public bool Matches(List<AvailablePart> loaded)
            {
                if (!ReferenceEquals(loaded, Source) || loaded.Count != SourceCount)
                {
                    return false;
                }
                for (var i = 0; i < Parts.Length; i++)
                {
                    if (!ReferenceEquals(loaded[i], Parts[i]))
                    {
                        return false;
                    }
                }
                return true;
            }

            public static SnapshotCache Start(List<AvailablePart> loaded)
            {
                var clock = Stopwatch.StartNew();
                // The array and the PartInput values are taken on the main thread, so the worker
                // reads only these copies.
                var parts = loaded.ToArray();
                var inputs = new PartInput[parts.Length];
                for (var i = 0; i < parts.Length; i++)
                {
                    var p = parts[i];
                    // The third argument records whether the part's category is none.
                    inputs[i] = new PartInput(p.name, p.tags, p.category == PartCategories.none,
                        p.title, p.manufacturer);
                }
                var mainThreadMs = clock.Elapsed.TotalMilliseconds;

                // Task.Run puts the build on the thread pool. A fault stays inside the task, and
                // CurrentSnapshot replaces a faulted cache on its next call.
                var ready = Task.Run(() =>
                {
                    var build = Stopwatch.StartNew();
                    var snapshot = PartSnapshot.Build(inputs);
                    // Part keys only depend on the snapshot, so derive them
                    // here rather than on the first keystroke of a search.
                    SmartEngine.Prepare(snapshot);
                    JebJebGoStatus.SnapshotParts = parts.Length;
                    JebJebGoStatus.LastSnapshotBuildMs = build.Elapsed.TotalMilliseconds;
                    return snapshot;
                });

                Log.Info("search snapshot: copied " + parts.Length + " parts in "
                    + mainThreadMs.ToString("0.0") + " ms on the main thread; building on a worker");
                return new SnapshotCache(loaded, parts, ready);
            }
        }

        private static SnapshotCache snapshot;
        /// <summary>
        /// Incremented each time RunSteps starts. An older coroutine that sees a newer generation
        /// drops its result instead of applying it.
        /// </summary>
        private static int generation;
        private static int mainThreadId;

        public static void Initialize()
        {
            // Recorded so a search can report whether it matched on the main thread.
            mainThreadId = Thread.CurrentThread.ManagedThreadId;

            searchTimer = AccessTools.FieldRefAccess<BasePartCategorizer, float>("searchTimer");
            searchFieldBackground =
                AccessTools.FieldRefAccess<BasePartCategorizer, UnityEngine.UI.Image>("searchFieldBackground");
            searchRoutine = AccessTools.FieldRefAccess<BasePartCategorizer, Coroutine>("searchRoutine");

            var filterResult = AccessTools.Method(typeof(BasePartCategorizer), "SearchFilterResult")
                ?? throw new MissingMethodException("BasePartCategorizer.SearchFilterResult not found");
            // A missing method throws from Initialize rather than at the first search.
            searchFilterResult = (categorizer, filter) => filterResult.Invoke(categorizer, new object[] { filter });

            var matches = AccessTools.Method(typeof(BasePartCategorizer), "PartMatchesSearch",
                              new[] { typeof(AvailablePart), typeof(string[]) })
                      ?? throw new MissingMethodException("BasePartCategorizer.PartMatchesSearch not found");
            stockMatches = (categorizer, part, terms) =>
                (bool)matches.Invoke(categorizer, new object[] { part, terms });

            GameEvents.onLevelWasLoadedGUIReady.Add(scene =>
            {
                if (scene == GameScenes.MAINMENU && JebJebGoStatus.Enabled)
                {
                    // The snapshot is only read by the search worker, so building
                    // it this early moves its cost out of the first keystroke's
                    // latency without changing any search's answer.
                    CurrentSnapshot();
                }
            });

            // Prewarm the snapshot and the part-order ranks as the editor starts,
            // before the first keystroke.
            GameEvents.onEditorStarted.Add(() => OnEditorStarted());

            // Settings can change mid-session; refresh the list so it reflects them.
            GameEvents.OnGameSettingsApplied.Add(() => OnSettingsApplied());
        }

        private static void OnSettingsApplied()
        {
            try
            {
                if (JebJebGoStatus.Enabled && HighLogic.LoadedSceneIsEditor
                    && EditorPartList.Instance != null)
                {
                    // Refresh rebuilds the visible list under the settings now in force.
                    EditorPartList.Instance.Refresh();
                }
            }
            catch (Exception e)
            {
                Log.Warning("could not refresh the parts list after a settings change: " + e.Message);
            }
        }

        private static void OnEditorStarted()
        {
            // Visits are counted even while the mod is disabled.
            JebJebGoStatus.EditorVisits++;
            if (!JebJebGoStatus.Enabled)
            {
                return;
            }
            try
            {
                CurrentSnapshot();
                if (JebJebGoStatus.VirtualList)
                {
                    // Ranks are only read by the virtual-list refresh, so they are prewarmed only
                    // when that refresh is on.
                    PartOrder.Prewarm(EditorPartList.Instance);
                }
            }
            catch (Exception e)
            {
                Log.Warning("could not prepare the search snapshot early: " + e.Message);
            }
        }

        /// <summary>
        /// Starts the worker search once the snapshot is ready; the coroutine polls
        /// the returned task and applies the result on the main thread.
        /// </summary>
        private static Task<SearchOutcome> StartJob(string query)
        {
            var snapshot = CurrentSnapshot();
            // Any mode other than "parity" selects the smart engine. The mode is read once per
            // job, when the job starts.
            var smart = JebJebGoStatus.Mode != "parity";
            var ready = snapshot.Ready;

            // TaskScheduler.Default keeps matching on the thread pool even when the snapshot is
            // already built. A faulted snapshot makes readyTask.Result throw, which faults the
            // returned task.
            return ready.ContinueWith(readyTask =>
            {
                var clock = Stopwatch.StartNew();
                var readySnapshot = readyTask.Result;
                var results = new List<int>(256);
                if (smart)
                {
                    SmartEngine.Search(readySnapshot, query, results);
                }
                else
                {
                    StockEngine.Search(readySnapshot, query, results);
                }
                var matches = new HashSet<AvailablePart>();
                // SmartSearch's relevance order: a lower rank is a better match.
                var rank = smart ? new Dictionary<AvailablePart, int>(results.Count) : null;
                for (var i = 0; i < results.Count; i++)
                {
                    // snapshot is the cache captured when the job started, so each result index
                    // maps through the same Parts array the snapshot was built from. For example,
                    // results [7, 3] give Parts[7] rank 0 and Parts[3] rank 1.
                    var part = snapshot.Parts[results[i]];
                    matches.Add(part);
                    if (rank != null)
                    {
                        rank[part] = i;
                    }
                }
                JebJebGoStatus.LastMatchMs = clock.Elapsed.TotalMilliseconds;
                // Records whether this continuation ran on the thread that ran Initialize.
                JebJebGoStatus.LastMatchOnMainThread =
                    Thread.CurrentThread.ManagedThreadId == mainThreadId;
                return new SearchOutcome(matches, rank);
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }

        /// <summary>
        /// Finishes a search with the stock matcher. It splits the query as stock does, applies a
        /// filter that calls PartMatchesSearch for each part, then ends the search the same way a
        /// worker result does.
        /// </summary>
        private static void FinishWithStock(BasePartCategorizer categorizer, string query)
        {
            var tags = BasePartCategorizer.SearchTagSplit(query);
            searchFilterResult(categorizer, new EditorPartListFilter<AvailablePart>("SearchFilter_",
                part => stockMatches(categorizer, part, tags), ""));
            searchFieldBackground(categorizer).color = Color.green;
            searchRoutine(categorizer) = null;
        }

        /// <summary>
        /// Called from Run, where the query has not been read yet. If the fallback also throws,
        /// clearing searchRoutine still ends the categorizer's search state.
        /// </summary>
        private static void TryFinishWithStock(BasePartCategorizer categorizer)
        {
            try
            {
                if (categorizer != null)
                {
                    FinishWithStock(categorizer, categorizer.searchField.text);
                }
            }
            catch (Exception e)
            {
                Log.Error("stock search fallback failed too: " + e.Message);
                if (categorizer != null)
                {
                    searchRoutine(categorizer) = null;
                }
            }
        }

        private static SnapshotCache CurrentSnapshot()
        {
            var loaded = PartLoader.LoadedPartsList;
            // A faulted build is retried with a fresh copy. A build still running is returned as
            // it is, and jobs wait on it.
            if (snapshot == null || !snapshot.Matches(loaded) || snapshot.Ready.IsFaulted)
            {
                snapshot = SnapshotCache.Start(loaded);
            }
            return snapshot;
        }

        /// <summary>
        /// Wraps RunSteps so that an exception from any step disables the mod and falls back to
        /// stock. The finally block records every step's main-thread time, including a step that
        /// throws.
        /// </summary>
        public static IEnumerator Run(BasePartCategorizer categorizer)
        {
            var steps = RunSteps(categorizer);

            while (true)
            {
                var clock = Stopwatch.StartNew();
                bool next;
                try
                {
                    next = steps.MoveNext();
                }
                catch (Exception e)
                {
                    Disable(e);
                    TryFinishWithStock(categorizer);
                    yield break;
                }
                finally
                {
                    MainThreadCost.Record("SearchCoordinator step", clock);
                }

                if (!next)
                {
                    yield break;
                }
                // The yield sits outside the try because C# forbids yield return inside a try
                // block that has a catch clause.
                yield return steps.Current;
            }
        }

        private static IEnumerator RunSteps(BasePartCategorizer categorizer)
        {
            // Claims the newest generation, which makes any earlier coroutine's pending result
            // stale.
            var myGeneration = ++generation;

            while (true)
            {
                // Yields each frame until searchKeystrokeDelay seconds have passed since
                // searchTimer. For example, with the timer at 10.0 and a delay of 0.3, it keeps
                // yielding until realtime passes 10.3.
                while (searchTimer(categorizer) + categorizer.searchKeystrokeDelay
                       > Time.realtimeSinceStartup)
                {
                    yield return null;
                }

                var query = categorizer.searchField.text;
                // The query and timer are saved so that typing during the job can be detected when
                // it finishes.
                var timerAtStart = searchTimer(categorizer);

                Task<SearchOutcome> job;
                try
                {
                    job = StartJob(query);
                }
                catch (Exception e)
                {
                    Disable(e);
                    FinishWithStock(categorizer, query);
                    yield break;
                }

                // Polled once per frame, so the main thread never blocks waiting on the worker.
                while (!job.IsCompleted)
                {
                    yield return null;
                }

                // A newer search has started, or the categorizer is gone, so this result is
                // dropped.
                if (myGeneration != generation || categorizer == null)
                {
                    yield break;
                }

                if (searchTimer(categorizer) != timerAtStart || categorizer.searchField.text != query)
                {
                    // The user typed again while the worker was matching, so this
                    // result is stale: wait for typing to settle and search again.
                    if (categorizer.searchField.text.Length != 0)
                    {
                        // Looping back re-enters the keystroke wait with the new text. An emptied
                        // field instead ends the coroutine without applying any result.
                        continue;
                    }
                    yield break;
                }

                // Faults are checked only after the staleness test, so a faulted job for an
                // outdated query is retried or dropped rather than disabling the mod.
                if (job.IsFaulted)
                {
                    // InnerException unwraps the AggregateException the task wraps its failure in.
                    Disable(job.Exception?.InnerException ?? job.Exception);
                    FinishWithStock(categorizer, query);
                    yield break;
                }

                var outcome = job.Result;
                // The predicate only tests membership in the worker's match set. The filter object
                // is registered with SearchRanking before it is applied, so a refresh that reads
                // this filter already finds its ranking.
                var filter = new EditorPartListFilter<AvailablePart>("SearchFilter_",
                    part => outcome.Matches.Contains(part), "");
                // Carried to ListRefreshPatch, which is what orders the parts.
                SearchRanking.Set(filter, outcome.Rank);
                var applyClock = Stopwatch.StartNew();
                // A throw here propagates to Run, which disables the mod and finishes the search
                // with stock.
                JebJebGoStatus.ThrowIfInjected("SearchApply");
                searchFilterResult(categorizer, filter);
                // Counted once applied, so a search that failed and fell back is not counted.
                JebJebGoStatus.SearchesCompleted++;
                JebJebGoStatus.LastApplyMs = applyClock.Elapsed.TotalMilliseconds;
                searchFieldBackground(categorizer).color = Color.green;
                // Cleared last, once the result and the green field colour are in place.
                searchRoutine(categorizer) = null;
                yield break;
            }
        }

        private static void Disable(Exception error)
        {
            // Turning Enabled off also makes the search routine patch and the list refresh patch
            // defer to stock for the rest of the session.
            JebJebGoStatus.Enabled = false;
            JebJebGoStatus.LastError = error != null ? error.ToString() : null;
            Log.Error("search failed; falling back to the stock search for this session: " + error);
        }
    }
}
