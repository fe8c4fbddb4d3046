using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using KSP.UI.Screens;
using UnityEngine;

namespace JebJebGo
{
    /// <summary>
    /// The order the stock comparator sorts the loaded parts in, measured once.
    ///
    /// Nothing here changes what order is used: the ranks are produced by
    /// stock's own comparator on stock's own list, and handing them back out
    /// is just a keyed sort.
    /// </summary>
    internal static class PartOrder
    {
        private static AccessTools.FieldRef<EditorPartList, IComparer<AvailablePart>> currentSorting;
        private static Type retooledSortingType;
        private static MethodInfo retooledSort;

        // Below this count KSP's own sort runs unchanged.
        private const int StockSortBelow = 128;

        // Ranks per part for the current sorting.
        private static readonly Dictionary<AvailablePart, int> Rank =
            new Dictionary<AvailablePart, int>();
        private static object rankedComparer;
        private static List<AvailablePart> rankedSource;
        private static int rankedCount;

        public static void Initialize()
        {
            currentSorting =
                AccessTools.FieldRefAccess<EditorPartList, IComparer<AvailablePart>>("currentPartSorting");

            // A comparator someone retooled goes through KSP.UI.Screens.PartListSorting
            // rather than Comparer<AvailablePart>; it is found by name and used as-is.
            retooledSortingType = AccessTools.TypeByName("KSP.UI.Screens.PartListSorting")
                ?? AccessTools.TypeByName("PartListSorting");
            if (retooledSortingType != null)
            {
                retooledSort = AccessTools.Method(retooledSortingType, "Sort",
                    new[] { typeof(List<AvailablePart>) });
            }

            // The loaded list is rebuilt when the game scene loads; ranks from
            // the old one must not be read against the new one.
            GameEvents.onGameSceneLoadRequested.Add(_ => Invalidate());
        }

        /// <summary>
        /// The same order KSP's categoryList.Sort(currentPartSorting) produces.
        /// Falls back to the stock sort whenever the comparator or its parts
        /// are not known.
        /// </summary>
        public static void Sort(EditorPartList list, List<AvailablePart> parts)
        {
            var comparer = currentSorting(list);
            // Short lists skip EnsureRanks, so a refresh that sorts only these never builds ranks.
            if (parts.Count < StockSortBelow)
            {
                StockSort(comparer, parts);
                return;
            }

            EnsureRanks(comparer);
            var n = parts.Count;
            // The buffers are shared by both sorts and by every call. They only grow, to the
            // largest count seen.
            if (keys.Length < n)
            {
                keys = new int[n];
                items = new AvailablePart[n];
            }
            for (var i = 0; i < n; i++)
            {
                var part = parts[i];
                int rank;
                if (!Rank.TryGetValue(part, out rank))
                {
                    // A part outside the sorted universe appeared mid-session.
                    // Sorting by a key for only some parts would corrupt the
                    // order, so take the stock path for this one.
                    Invalidate();
                    StockSort(comparer, parts);
                    return;
                }
                keys[i] = rank;
                items[i] = part;
            }
            // Every rank is a distinct position in the sorted copy, so distinct parts get distinct
            // keys and the unstable Array.Sort still yields a single order.
            Array.Sort(keys, items, 0, n);
            for (var i = 0; i < n; i++)
            {
                parts[i] = items[i];
                // Slots are nulled so the shared buffer does not keep parts alive between calls.
                items[i] = null;
            }
        }

        /// <summary>
        /// Orders parts by an explicit ranking; parts without a rank go last,
        /// in their given order.
        /// </summary>
        public static void SortByRank(List<AvailablePart> parts,
            Dictionary<AvailablePart, int> ranks)
        {
            var n = parts.Count;
            if (keys.Length < n)
            {
                keys = new int[n];
                items = new AvailablePart[n];
            }
            for (var i = 0; i < n; i++)
            {
                var part = parts[i];
                int rank;
                // Unranked parts get Count + i. When the ranks are the positions 0..Count-1, this
                // puts them after every ranked part, in their given order. Example: with 3 ranked
                // parts, unranked parts at indexes 1 and 4 get keys 4 and 7.
                keys[i] = ranks.TryGetValue(part, out rank) ? rank : ranks.Count + i;
                items[i] = part;
            }
            Array.Sort(keys, items, 0, n);
            for (var i = 0; i < n; i++)
            {
                parts[i] = items[i];
                items[i] = null;
            }
        }

        /// <summary>
        /// Runs the comparison while the editor is loading, so the first
        /// visible refresh finds the ranks already built.
        /// </summary>
        public static void Prewarm(EditorPartList list)
        {
            if (list != null)
            {
                EnsureRanks(currentSorting(list));
            }
        }

        private static void EnsureRanks(IComparer<AvailablePart> comparer)
        {
            var source = PartLoader.LoadedPartsList;
            // The cache holds while the comparer instance, the loaded list instance and its count
            // are all unchanged.
            if (ReferenceEquals(comparer, rankedComparer) && ReferenceEquals(source, rankedSource)
                && source.Count == rankedCount)
            {
                return;
            }

            var clock = Stopwatch.StartNew();
            // Rank a copy so the loaded list keeps its own order.
            var copy = new List<AvailablePart>(source);
            StockSort(comparer, copy);

            Rank.Clear();
            for (var i = 0; i < copy.Count; i++)
            {
                // A part listed twice keeps its later position.
                Rank[copy[i]] = i;
            }
            rankedComparer = comparer;
            rankedSource = source;
            rankedCount = source.Count;

            JebJebGoStatus.LastRankBuildMs = clock.Elapsed.TotalMilliseconds;
            Log.Info("part order ranks for " + comparer.GetType().Name + ": " + copy.Count
                + " parts in " + clock.Elapsed.TotalMilliseconds.ToString("0.0") + " ms");
        }

        private static void StockSort(IComparer<AvailablePart> comparer, List<AvailablePart> parts)
        {
            // A retooled comparator is sorted through its own Sort(List) method rather than
            // List.Sort.
            if (retooledSort != null && retooledSortingType.IsInstanceOfType(comparer))
            {
                retooledSort.Invoke(comparer, new object[] { parts });
            }
            else
            {
                parts.Sort(comparer);
            }
        }

        /// <summary>
        /// With the keys cleared, the next EnsureRanks rebuilds ranks from the current list and
        /// comparer.
        /// </summary>
        private static void Invalidate()
        {
            rankedComparer = null;
            rankedSource = null;
            rankedCount = 0;
            Rank.Clear();
        }

        private static int[] keys = new int[0];
        private static AvailablePart[] items = new AvailablePart[0];
    }
}
