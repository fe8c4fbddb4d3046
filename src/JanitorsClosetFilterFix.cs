/*
 * Wraps Janitor's Closet's exclude filters on the parts list so each part's answer is reused while
 * a signature of the filter window's static dictionaries stays the same. Install finds the window
 * type and its fields by reflection, computes one signature as a check, and adds a first-priority
 * prefix to EditorPartList.Refresh. Each refresh, the prefix forces the signature to be recomputed
 * and replaces any matching unwrapped filters with a CachedFilter. During filtering, the first
 * Evaluate of a frame recomputes the signature and later calls reuse it. Any failure clears
 * available, after which the prefix does nothing and every wrapped filter calls its original
 * criteria.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using KSP.UI.Screens;
using UnityEngine;

namespace JebJebGo
{
    /// Keeps the parts list fast while Janitor's Closet is installed.
    ///
    /// Janitor's Closet's mod filter window adds part filters. Each of them
    /// re-checks every part whenever the parts list is refreshed.
    ///
    /// This wraps those filters when the list refreshes. Each part's answer is
    /// remembered until a filter setting in Janitor's Closet changes. Other
    /// filters are untouched.
    ///
    /// It stops applying if Janitor's Closet is not installed, if its filter
    /// fields differ from the expected ones, or if computing or using the
    /// signature fails. Its filters then run unchanged.
    internal static class JanitorsClosetFilterFix
    {
        // The ids of Janitor's Closet's filters that are wrapped; all other
        // filters keep running every time.
        static readonly string[] SlowFilterIds =
        {
            "Mod Filter", "Size Filter", "Resource Filter", "Resource Exclude Filter",
            "Module Filter", "Module Exclude Filter"
        };

        // The filter window's state. Any change to it resets the remembered answers.
        static readonly string[] ButtonFields = { "modButtons", "sizeButtons", "resourceButtons", "partModuleButtons" };
        /// <summary>
        /// Each of these sets contributes only its identity and size to the signature; its members
        /// are not read.
        /// </summary>
        static readonly string[] PartSetFields = { "modHash", "sizeHash", "resourceHash", "partModuleHash" };

        static FieldInfo[] buttonFields;
        static FieldInfo[] partSetFields;
        static FieldInfo enabledStateField;
        static FieldInfo inverseField;
        static bool available;
        /// <summary>
        /// Signature last computed; shared by every CachedFilter.
        /// </summary>
        static long signature;
        /// <summary>
        /// Frame in which signature was computed; -1 forces the next read to recompute.
        /// </summary>
        static int signatureFrame = -1;

        /// <summary>
        /// The setting is read on every call, so switching it takes effect at the next Evaluate.
        /// </summary>
        public static bool Active => available && JebJebGoStatus.JanitorsClosetFilterFix;

        /// A JC filter with the same answers. It computes each part's answer at
        /// most once while the filter settings stay the same.
        internal sealed class CachedFilter
        {
            readonly Dictionary<AvailablePart, bool> answers = new Dictionary<AvailablePart, bool>();
            long answersSignature;
            /// <summary>
            /// False at construction, so the first active call starts from a cleared cache.
            /// </summary>
            bool wasActive;

            public CachedFilter(Func<AvailablePart, bool> original)
            {
                Original = original;
            }

            public Func<AvailablePart, bool> Original { get; }

            public bool Evaluate(AvailablePart part)
            {
                // Clearing wasActive here makes a later reactivation forget answers made under
                // settings that may have changed meanwhile.
                if (!Active)
                {
                    wasActive = false;
                    return Original(part);
                }

                long current;
                try
                {
                    current = CurrentSignature();
                }
                catch (Exception e)
                {
                    // available is shared, so one failure switches the fix off for all wrapped
                    // filters.
                    available = false;
                    Log.Error("Janitor's Closet Filter Fix failed; Janitor's Closet's filters run unchanged from now on: " + e.Message);
                    return Original(part);
                }

                // Forget every answer when a filter setting changed, or when this
                // filter takes part again after the fix was switched off.
                if (!wasActive || current != answersSignature)
                {
                    answers.Clear();
                    answersSignature = current;
                    wasActive = true;
                }

                bool answer;
                // Null parts are never cached; the original runs for them every time.
                if (part != null && answers.TryGetValue(part, out answer))
                    return answer;
                answer = Original(part);
                if (part != null) answers[part] = answer;
                return answer;
            }
        }

        public static void Install(Harmony harmony)
        {
            Type controllerType = AccessTools.TypeByName("JanitorsCloset.ModFilterWindow");
            // Janitor's Closet is not loaded: available stays false and nothing is patched.
            if (controllerType == null) return;

            try
            {
                buttonFields = Fields(controllerType, ButtonFields);
                partSetFields = Fields(controllerType, PartSetFields);
                // The choice type is the second generic argument of the first button dictionary,
                // e.g. X in Dictionary<string, X>; a non-generic field type throws here and is
                // caught below.
                Type choiceType = buttonFields[0].FieldType.GetGenericArguments()[1];
                enabledStateField = AccessTools.Field(choiceType, "enabledState")
                                    ?? throw new MissingFieldException(choiceType.FullName, "enabledState");
                inverseField = AccessTools.Field(choiceType, "inverse")
                               ?? throw new MissingFieldException(choiceType.FullName, "inverse");

                // Running one pass now makes a field shape mismatch fail inside this try, not
                // mid-refresh.
                ComputeSignature();

                MethodInfo refresh = AccessTools.Method(typeof(EditorPartList), "Refresh", Type.EmptyTypes)
                                     ?? throw new MissingMethodException("EditorPartList.Refresh() not found");
                // First priority so the filters are wrapped before Refresh runs them.
                harmony.Patch(refresh, prefix: new HarmonyMethod(typeof(JanitorsClosetFilterFix), nameof(RefreshPrefix)) { priority = Priority.First });
                available = true;
                Log.Info("Janitor's Closet found: Janitor's Closet Filter Fix ready (setting "
                         + (JebJebGoStatus.JanitorsClosetFilterFix ? "on" : "off") + ")");
            }
            catch (Exception e)
            {
                available = false;
                Log.Warning("Janitor's Closet Filter Fix unavailable (this Janitor's Closet version differs); its filters run unchanged: " + e.Message);
            }
        }

        public static void RefreshPrefix(EditorPartList __instance)
        {
            if (!available) return;
            try
            {
                // Forces a fresh signature on the first Evaluate of this refresh, even if a
                // setting changed earlier in the same frame.
                signatureFrame = -1;
                WrapNewFilters(__instance.ExcludeFilters);
            }
            catch (Exception e)
            {
                available = false;
                Log.Error("Janitor's Closet Filter Fix failed; Janitor's Closet's filters run unchanged from now on: " + e);
            }
        }

        static FieldInfo[] Fields(Type type, string[] names)
        {
            var fields = new FieldInfo[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                fields[i] = AccessTools.Field(type, names[i]) ?? throw new MissingFieldException(type.FullName, names[i]);
                // ComputeSignature reads these with GetValue(null) and casts them to IDictionary,
                // so only static dictionaries are accepted.
                if (!fields[i].IsStatic || !typeof(IDictionary).IsAssignableFrom(fields[i].FieldType))
                    throw new MissingFieldException(type.FullName, names[i] + " (static dictionary)");
            }
            return fields;
        }

        static void WrapNewFilters(EditorPartListFilterList<AvailablePart> filters)
        {
            List<EditorPartListFilter<AvailablePart>> found = null;
            for (int i = 0; i < filters.Count; i++)
            {
                EditorPartListFilter<AvailablePart> filter = filters[i];
                Func<AvailablePart, bool> criteria = filter.FilterCriteria;
                // A criteria delegate whose target is a CachedFilter is already wrapped, so
                // repeated refreshes never wrap twice.
                if (criteria == null || criteria.Target is CachedFilter) continue;
                if (Array.IndexOf(SlowFilterIds, filter.ID) < 0) continue;
                // A filter with a matching ID but criteria from another assembly keeps running
                // unchanged.
                if (criteria.Method.DeclaringType?.Assembly.GetName().Name != "JanitorsCloset") continue;
                (found ?? (found = new List<EditorPartListFilter<AvailablePart>>())).Add(filter);
            }
            // Matches are collected before the list is changed, since RemoveFilter and AddFilter
            // alter the list the loop indexes.
            if (found == null) return;

            foreach (EditorPartListFilter<AvailablePart> filter in found)
            {
                var cached = new CachedFilter(filter.FilterCriteria);
                filters.RemoveFilter(filter);
                // The replacement keeps the ID and fail message; only the criteria become cached.
                filters.AddFilter(new EditorPartListFilter<AvailablePart>(
                    filter.ID, cached.Evaluate, filter.criteriaFailMessage));
                JebJebGoStatus.JanitorsClosetFiltersWrapped++;
            }
            Log.Info($"Janitor's Closet Filter Fix: remembering the answers of {found.Count} Janitor's Closet filters");
        }

        static long CurrentSignature()
        {
            // At most one computation per frame: a refresh asking six filters about 2,000 parts
            // computes it once.
            if (signatureFrame != Time.frameCount)
            {
                signatureFrame = Time.frameCount;
                long previous = signature;
                ComputeSignature();
                // Counts only real changes, not every recomputation.
                if (signature != previous) JebJebGoStatus.JanitorsClosetCacheResets++;
            }
            return signature;
        }

        static void ComputeSignature()
        {
            long hash = 1469598103934665603L;
            for (int i = 0; i < buttonFields.Length; i++)
            {
                var dict = (IDictionary)buttonFields[i].GetValue(null);
                // The dictionary's identity is mixed in, so a replaced dictionary object changes
                // the signature even with equal contents.
                hash = Mix(hash, dict == null ? 0 : RuntimeHelpers.GetHashCode(dict));
                if (dict == null) continue;
                hash = Mix(hash, dict.Count);
                foreach (DictionaryEntry entry in dict)
                {
                    hash = Mix(hash, entry.Key.GetHashCode());
                    object choice = entry.Value;
                    // Two bits per choice: bit 0 is enabledState and bit 1 is inverse, so enabled
                    // and not inverted gives 1; a null choice gives 3.
                    int bits = choice == null ? 3
                        : ((bool)enabledStateField.GetValue(choice) ? 1 : 0) | ((bool)inverseField.GetValue(choice) ? 2 : 0);
                    hash = Mix(hash, bits);
                }
            }
            for (int i = 0; i < partSetFields.Length; i++)
            {
                var dict = (IDictionary)partSetFields[i].GetValue(null);
                hash = Mix(hash, dict == null ? 0 : RuntimeHelpers.GetHashCode(dict));
                if (dict == null) continue;
                hash = Mix(hash, dict.Count);
                foreach (DictionaryEntry entry in dict)
                {
                    hash = Mix(hash, entry.Value == null ? 0 : RuntimeHelpers.GetHashCode(entry.Value));
                    // A HashSet<T> is no ICollection, so Count is read by name.
                    hash = Mix(hash, (int?)entry.Value?.GetType().GetProperty("Count")?.GetValue(entry.Value, null) ?? -1);
                }
            }
            signature = hash;
        }

        /// <summary>
        /// XOR then multiply; the order of calls matters, and unchecked lets overflow wrap instead
        /// of throwing.
        /// </summary>
        static long Mix(long hash, int value)
        {
            return unchecked((hash ^ value) * 1099511628211L);
        }
    }
}
