/*
 * Runs the parts list's exclude filters one at a time on a copy of the source, timing each with
 * Stopwatch timestamps. The per-filter times go into a shared static array, and the total goes
 * into LastMs and JebJebGoStatus. Only a total above 250 ms leads to Report, which names up to
 * eight filters of at least 1 ms, slowest first, each with the assembly that owns it. A key built
 * from the filter IDs limits this to one warning per filter set, and the set of keys is cleared
 * whenever the editor visit counter changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using KSP.UI.Screens;

namespace JebJebGo
{
    // Times every exclude filter of the parts list. When the whole set takes longer than
    // SlowMs, the slowest filters and the assemblies that own them are logged as a warning,
    // once per filter set and editor visit.
    internal static class SlowFilterReport
    {
        /// <summary>
        /// These are the per-filter times of the latest run, indexed by filter position. Report
        /// overwrites each entry it picks with -1.
        /// </summary>
        static readonly double[] FilterMs = new double[64];
        static readonly HashSet<string> Reported = new HashSet<string>();
        static int editorVisit = -1;
        const double SlowMs = 250;
        const int MaxFilters = 64;

        public static double LastMs { get; private set; }

        // Same result as EditorPartListFilter.ApplyExcludeFilters, with every filter timed.
        public static List<AvailablePart> ApplyExcludeFilters(EditorPartListFilterList<AvailablePart> filters, List<AvailablePart> source)
        {
            // Filters run on a copy, so the caller's source list is left unchanged while
            // FilterList narrows the copy in place.
            var list = new List<AvailablePart>(source);
            int count = filters.Count;
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            long previous = start;
            for (int i = 0; i < count; i++)
            {
                EditorPartListFilter<AvailablePart>.FilterList(list, filters[i].FilterCriteria);
                long now = System.Diagnostics.Stopwatch.GetTimestamp();
                // Ticks become milliseconds: with a frequency of 10,000,000 Hz, 2,500,000 ticks
                // give 250 ms. Filters past index 63 still run and count toward the total but get
                // no entry.
                if (i < MaxFilters) FilterMs[i] = (now - previous) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                previous = now;
            }
            LastMs = (previous - start) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            JebJebGoStatus.LastExcludeFiltersMs = LastMs;
            if (LastMs > SlowMs)
            {
                // A failing report only logs a warning, so the filtered list is still returned.
                try
                {
                    Report(filters, count);
                }
                catch (Exception e)
                {
                    Log.Warning("could not report slow filters: " + e.Message);
                }
            }
            return list;
        }

        static void Report(EditorPartListFilterList<AvailablePart> filters, int count)
        {
            if (editorVisit != JebJebGoStatus.EditorVisits)
            {
                editorVisit = JebJebGoStatus.EditorVisits;
                Reported.Clear();
            }
            var key = new StringBuilder();
            for (int i = 0; i < count; i++) key.Append(filters[i].ID).Append('|');
            // The key is the IDs in order, such as "a|b|", so a filter set that was already
            // reported during this visit is skipped.
            if (!Reported.Add(key.ToString())) return;
            var line = new StringBuilder("slow parts list filters (run by the game on every tab switch and search, ")
                .Append(LastMs.ToString("0")).Append(" ms in all):");
            // This repeatedly takes the maximum: each pass picks the largest remaining time and
            // marks it -1. It stops after eight passes or when every remaining time is under 1 ms.
            for (int report = 0; report < 8; report++)
            {
                int worst = -1;
                for (int i = 0; i < count && i < MaxFilters; i++)
                    if (FilterMs[i] >= 0 && (worst < 0 || FilterMs[i] > FilterMs[worst])) worst = i;
                if (worst < 0 || FilterMs[worst] < 1) break;
                var criteria = filters[worst].FilterCriteria;
                // A criteria delegate whose target is a CachedFilter is traced to its Original
                // delegate, so the owner is read from the wrapped method and not from the wrapper.
                var cached = criteria == null ? null : criteria.Target as JanitorsClosetFilterFix.CachedFilter;
                MethodInfo method = (cached != null ? cached.Original : criteria)?.Method;
                // The owner is "?" when no method or declaring type can be found.
                string owner = method != null && method.DeclaringType != null ? method.DeclaringType.Assembly.GetName().Name : "?";
                line.Append(' ').Append(owner).Append(" \"").Append(filters[worst].ID).Append("\" ")
                    .Append(FilterMs[worst].ToString("0")).Append(" ms;");
                FilterMs[worst] = -1;
            }
            Log.Warning(line.ToString());
        }
    }
}
