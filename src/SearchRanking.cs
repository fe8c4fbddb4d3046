using System.Collections.Generic;

namespace JebJebGo
{
    /// <summary>
    /// Carries the latest worker search's relevance ranking across to
    /// ListRefreshPatch.
    ///
    /// Only an order is carried over, never a second match set: the filter the
    /// result was applied with holds the matched parts, and ListRefreshPatch
    /// narrows categoryList with exactly that filter before sorting.
    /// </summary>
    internal static class SearchRanking
    {
        /// <summary>
        /// Only the latest search is kept. Each Set replaces both fields.
        /// </summary>
        private static EditorPartListFilter<AvailablePart> filter;
        private static Dictionary<AvailablePart, int> rank;

        /// <summary>
        /// A null ranking, as parity mode passes, makes For return null, so the stock order is
        /// used.
        /// </summary>
        public static void Set(EditorPartListFilter<AvailablePart> searchFilter,
            Dictionary<AvailablePart, int> ranking)
        {
            filter = searchFilter;
            rank = ranking;
        }

        /// <summary>The ranking for this filter, or null when it is not the one
        /// from the latest search (a stock fallback or a refresh without one).</summary>
        public static Dictionary<AvailablePart, int> For(EditorPartListFilter<AvailablePart> searchFilter)
        {
            // The match is by reference. Every search creates a new filter object, so a stock
            // fallback's filter or an older one never picks up this ranking.
            return searchFilter != null && ReferenceEquals(searchFilter, filter) ? rank : null;
        }
    }
}
