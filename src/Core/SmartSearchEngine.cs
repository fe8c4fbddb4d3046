using System;
using System.Collections.Generic;

namespace JebJebGo.Core
{
    /// <summary>
    /// The default mode: the game's matches, best first. Only the order differs from the stock rule.
    /// </summary>
    public sealed class SmartSearchEngine
    {
        public void Prepare(PartSnapshot snapshot)
        {
            WordStarts(snapshot);
        }

        /// <summary>
        /// Tiers: the title equal to the query, every term starting a word of the title, every term in the
        /// title, the rest; ties keep snapshot order.
        /// </summary>
        public void Search(PartSnapshot snapshot, string query, List<int> results)
        {
            var starts = snapshot.TitleWordStarts ?? WordStarts(snapshot);
            var terms = StockCompatibleMatcher.Terms(query);
            var whole = string.Join(" ", terms);
            var tiers = new[] { new List<int>(), new List<int>(), new List<int>() };
            for (var i = 0; i < snapshot.Parts.Length; i++)
            {
                var part = snapshot.Parts[i];
                if (!StockCompatibleMatcher.Matches(part, terms))
                {
                    continue;
                }
                var title = part.Title ?? "";
                if (string.Equals(title, whole, StringComparison.OrdinalIgnoreCase))
                {
                    results.Add(i);
                    continue;
                }
                var tier = 0;
                foreach (var term in terms)
                {
                    if (!StockCompatibleMatcher.Has(title, term))
                    {
                        tier = 2;
                        break;
                    }
                    if (!StartsWord(title, starts[i], term))
                    {
                        tier = 1;
                    }
                }
                tiers[tier].Add(i);
            }
            foreach (var tier in tiers)
            {
                results.AddRange(tier);
            }
        }

        static bool StartsWord(string title, int[] starts, string term)
        {
            foreach (var start in starts)
            {
                if (string.Compare(title, start, term, 0, term.Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A word is a run of letters and digits. Threads that derive these at once get equal arrays, so
        /// whichever write lands last is as good.
        /// </summary>
        static int[][] WordStarts(PartSnapshot snapshot)
        {
            var all = new int[snapshot.Parts.Length][];
            var starts = new List<int>();
            for (var i = 0; i < all.Length; i++)
            {
                var title = snapshot.Parts[i].Title ?? "";
                starts.Clear();
                for (var j = 0; j < title.Length; j++)
                {
                    if (char.IsLetterOrDigit(title[j]) && (j == 0 || !char.IsLetterOrDigit(title[j - 1])))
                    {
                        starts.Add(j);
                    }
                }
                all[i] = starts.ToArray();
            }
            return snapshot.TitleWordStarts = all;
        }
    }
}
