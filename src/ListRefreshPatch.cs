/*
 * Takes over the editor part list's three refresh methods by rebuilding the shown parts from the
 * loaded parts list. Each refresh runs the exclude and availability filters, then either the
 * search filter or the category filters. It sorts the result once, stores it in the list's private
 * categoryList and redraws the icons. Install must run first, because it binds the private field
 * and the UpdatePartIcons call and sets up the PartOrder state that Run reads. Any failure
 * switches the virtual list off so the stock method runs instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using KSP.UI.Screens;

namespace JebJebGo
{
    /// <summary>
    /// Builds EditorPartList.categoryList in one pass and sorts the list once.
    /// </summary>
    internal static class ListRefreshPatch
    {
        /// <summary>
        /// Records which patched refresh called Run. It selects the search or the category filter,
        /// decides whether a search ranking may apply, and sets the custom flag passed to the icon
        /// update.
        /// </summary>
        private enum Kind
        {
            Search,
            Category,
            CustomCategory
        }

        private static AccessTools.FieldRef<EditorPartList, List<AvailablePart>> categoryList;
        private static Action<EditorPartList, bool> updatePartIcons;

        public static void Install(Harmony harmony)
        {
            categoryList =
                AccessTools.FieldRefAccess<EditorPartList, List<AvailablePart>>("categoryList");

            var update = AccessTools.Method(typeof(EditorPartList), "UpdatePartIcons",
                              new[] { typeof(bool) })
                      ?? throw new MissingMethodException(
                             "EditorPartList.UpdatePartIcons(bool) not found");
            // Reflection is resolved once here, so each refresh only pays for Invoke. The bool
            // becomes UpdatePartIcons' only argument.
            updatePartIcons = (list, custom) =>
                update.Invoke(list, new object[] { custom });

            // PartOrder hooks a scene event and holds the comparator the prewarm
            // reads, so it is set up here unconditionally.
            PartOrder.Initialize();

            Patch(harmony, "RefreshSearchList", "RefreshSearchListPrefix");
            Patch(harmony, "RefreshPartList", "RefreshPartListPrefix");
            Patch(harmony, "RefreshCustomPartList", "RefreshCustomPartListPrefix");
        }

        public static bool RefreshSearchListPrefix(EditorPartList __instance) =>
            Run(__instance, Kind.Search);

        public static bool RefreshPartListPrefix(EditorPartList __instance) =>
            Run(__instance, Kind.Category);

        public static bool RefreshCustomPartListPrefix(EditorPartList __instance) =>
            Run(__instance, Kind.CustomCategory);

        private static void Patch(Harmony harmony, string method, string prefix)
        {
            // Priority.Last orders this prefix after any higher-priority prefixes on the same
            // method.
            harmony.Patch(
                AccessTools.Method(typeof(EditorPartList), method)
                ?? throw new MissingMethodException("EditorPartList." + method + " not found"),
                prefix: new HarmonyMethod(typeof(ListRefreshPatch), prefix) { priority = Priority.Last });
        }

        /// <summary>
        /// Returning true lets the stock method run. Returning false means Run has already filled
        /// categoryList and redrawn the icons.
        /// </summary>
        private static bool Run(EditorPartList list, Kind kind)
        {
            if (!JebJebGoStatus.Enabled || !JebJebGoStatus.VirtualList)
            {
                return true;
            }

            List<AvailablePart> result;
            try
            {
                var sw = Stopwatch.StartNew();
                result = SlowFilterReport.ApplyExcludeFilters(list.ExcludeFilters,
                    PartLoader.LoadedPartsList);

                EditorPartListFilter<AvailablePart>.FilterList(result,
                    list.AmountAvailableFilter.FilterCriteria);
                if (kind == Kind.Search)
                {
                    EditorPartListFilter<AvailablePart>.FilterList(result,
                        list.SearchFilterParts.FilterCriteria);
                }
                else
                {
                    list.CategorizerFilters.FilterList(result);
                }

                // A ranking is found only when the search filter is the exact object the latest
                // worker search registered. A stock fallback filter yields null and takes the
                // comparator order.
                var ranking = kind == Kind.Search && JebJebGoStatus.RelevanceOrder
                    ? SearchRanking.For(list.SearchFilterParts)
                    : null;
                if (ranking != null)
                {
                    PartOrder.SortByRank(result, ranking);
                }
                else
                {
                    PartOrder.Sort(list, result);
                }

                JebJebGoStatus.LastRefreshFilterSortMs = sw.Elapsed.TotalMilliseconds;
            }
            catch (Exception e)
            {
                // Only the virtual list is switched off, so later refreshes return at the top of
                // Run while worker search stays on.
                JebJebGoStatus.VirtualList = false;
                JebJebGoStatus.LastError = e.ToString();
                Log.Error("list refresh failed; using the stock list for this session: " + e);
                return true;
            }

            // The result is assigned only after filtering and sorting succeed, so a failure leaves
            // categoryList for the stock method.
            categoryList(list) = result;

            var iconsClock = Stopwatch.StartNew();
            updatePartIcons(list, kind == Kind.CustomCategory);
            MainThreadCost.Record("ListRefresh " + kind, iconsClock);
            return false;
        }
    }
}
