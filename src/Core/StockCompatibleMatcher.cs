using System;
using System.Collections.Generic;

namespace JebJebGo.Core
{
    /// <summary>
    /// The game's own matcher, for parity mode: the same terms and the same rule, so every part and query get
    /// the game's answer.
    /// </summary>
    public sealed class StockCompatibleMatcher
    {
        public void Search(PartSnapshot snapshot, string query, List<int> results)
        {
            var terms = Terms(query);
            for (var i = 0; i < snapshot.Parts.Length; i++)
            {
                if (Matches(snapshot.Parts[i], terms))
                {
                    results.Add(i);
                }
            }
        }

        /// <summary>
        /// The game's SearchTagSplit: the text lower-cased and split on spaces, empty pieces dropped.
        /// </summary>
        internal static string[] Terms(string query)
        {
            return query.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// The game's PartMatchesSearch: a part whose category is none never matches; otherwise every term
        /// occurs, ignoring case, in the name, title, tags or manufacturer.
        /// </summary>
        internal static bool Matches(PartInput part, string[] terms)
        {
            if (part.NoCategory)
            {
                return false;
            }
            foreach (var term in terms)
            {
                if (!Has(part.Name, term) && !Has(part.Title, term) && !Has(part.Tags, term)
                    && !Has(part.Manufacturer, term))
                {
                    return false;
                }
            }
            return true;
        }

        internal static bool Has(string field, string term)
        {
            return field != null && field.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
