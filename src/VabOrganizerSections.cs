/*
 * Mirrors VAB Organizer's subcategories through reflection. Resolve looks up the mod's types and
 * members once, and TryAttach builds one ListSection per subcategory grid, with the given stock
 * section last. Arrange is a counting sort: it finds each sorted part's section, counts parts per
 * section, turns the counts into Start offsets, then places parts at per-section cursors, keeping
 * the sorted order inside each section. The part-to-section lookup is cached and dropped when the
 * loaded parts list changes, and every subcategory's visibility is set after each arrange.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using KSP.UI.Screens;

namespace JebJebGo
{
    // VAB Organizer gives every subcategory its own grid inside the parts list's scroll
    // content. Each grid becomes a section, followed by the stock section. Parts are put into
    // sections by the organizerSubcategory value of their VABORGANIZER node, and the
    // subcategory grids without parts are hidden.
    internal sealed class VabOrganizerSections
    {
        const string AssemblyName = "VABOrganizer";
        const string PartNode = "VABORGANIZER";
        const string PartField = "organizerSubcategory";

        /// <summary>
        /// These argument arrays are shared by every SetCategoryVisible call, so no new array is
        /// built per call.
        /// </summary>
        static readonly object[] ShowArgs = { true };
        static readonly object[] HideArgs = { false };

        /// <summary>
        /// Resolve does its lookup only once. subcategoriesField stays null when the assembly is
        /// absent or a member lookup threw, and later calls then return false.
        /// </summary>
        static bool resolved;
        static FieldInfo subcategoriesField;
        static PropertyInfo nameProperty;
        static FieldInfo gridField;
        static MethodInfo setVisibleMethod;

        readonly List<object> subcategories = new List<object>();
        readonly Dictionary<string, int> indexByName = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Caches each part's section index, valid while the loaded list is indexedSource with
        /// indexedCount parts.
        /// </summary>
        readonly Dictionary<AvailablePart, int> sectionOf = new Dictionary<AvailablePart, int>();
        List<AvailablePart> indexedSource;
        int indexedCount;
        int[] counts;
        int[] cursor;
        /// <summary>
        /// Holds the section of each sorted position during Arrange, grown as needed and reused
        /// between calls.
        /// </summary>
        int[] partSection = new int[0];

        public List<ListSection> Sections { get; } = new List<ListSection>();

        VabOrganizerSections(IList source, RectTransform content, ListSection stock)
        {
            // Section i matches subcategory i in source order, so one index from indexByName
            // serves both. A duplicate name keeps its last index.
            for (int i = 0; i < source.Count; i++)
            {
                var subcategory = source[i];
                string name = (string)nameProperty.GetValue(subcategory, null);
                var grid = (Transform)gridField.GetValue(subcategory);
                // Each grid must sit directly under the scroll content, or construction stops with
                // an exception.
                if (grid == null || grid.parent != content)
                    throw new InvalidOperationException("VAB Organizer subcategory " + name + " has no grid under " + content.name);
                subcategories.Add(subcategory);
                Sections.Add(new ListSection((RectTransform)grid));
                indexByName[name] = i;
            }
            // The stock section is always last, at index Sections.Count - 1, and counts and cursor
            // have one slot per section.
            Sections.Add(stock);
            counts = new int[Sections.Count];
            cursor = new int[Sections.Count];
        }

        // Returns null when VAB Organizer is not in the game. If it is but the parts list does
        // not have its subcategory layout, throws rather than attaching.
        public static VabOrganizerSections TryAttach(EditorPartList list, ListSection stock)
        {
            if (!Resolve()) return null;
            var content = list.partListScrollRect.content;
            // Content equal to the stock partGrid means the list has no subcategory layout to
            // attach to.
            if (content == null || content == list.partGrid)
                throw new InvalidOperationException("VAB Organizer is installed but the parts list does not use its subcategory layout (scroll content "
                    + (content != null ? content.name : "none") + ")");
            var source = subcategoriesField.GetValue(null) as IList;
            if (source == null || source.Count == 0)
                throw new InvalidOperationException("VAB Organizer is installed but SubcategorySorting.Subcategories is empty");
            return new VabOrganizerSections(source, content, stock);
        }

        static bool Resolve()
        {
            if (resolved) return subcategoriesField != null;
            resolved = true;
            Assembly assembly = null;
            // The assembly is found by its loader name, and with no match nothing is resolved.
            foreach (var loaded in AssemblyLoader.loadedAssemblies)
                if (loaded.name == AssemblyName) { assembly = loaded.assembly; break; }
            if (assembly == null) return false;
            // Each missing member throws, and the statics are assigned only after all of them are
            // found, so a partial lookup leaves them null.
            var sorting = assembly.GetType("VABOrganizer.SubcategorySorting")
                ?? throw new MissingMemberException("VABOrganizer.SubcategorySorting not found");
            var subcategory = assembly.GetType("VABOrganizer.Subcategory")
                ?? throw new MissingMemberException("VABOrganizer.Subcategory not found");
            var fields = sorting.GetField("Subcategories", BindingFlags.Public | BindingFlags.Static)
                ?? throw new MissingMemberException("VABOrganizer.SubcategorySorting.Subcategories not found");
            var name = subcategory.GetProperty("Name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                ?? throw new MissingMemberException("VABOrganizer.Subcategory.Name not found");
            var grid = subcategory.GetField("gridTransform", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                ?? throw new MissingMemberException("VABOrganizer.Subcategory.gridTransform not found");
            var visible = subcategory.GetMethod("SetCategoryVisible", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(bool) }, null)
                ?? throw new MissingMemberException("VABOrganizer.Subcategory.SetCategoryVisible(bool) not found");
            subcategoriesField = fields;
            nameProperty = name;
            gridField = grid;
            setVisibleMethod = visible;
            return true;
        }

        // Puts the parts already sorted for the list into the sections of the subcategories
        // they belong to, keeping their order within each section, and shows only the
        // subcategory grids that have parts. A custom category puts every part in the stock
        // section.
        public void Arrange(List<AvailablePart> sorted, bool customCategory, List<AvailablePart> arranged)
        {
            int count = sorted.Count;
            int stockSection = Sections.Count - 1;
            arranged.Clear();
            Array.Clear(counts, 0, counts.Length);
            if (customCategory)
            {
                // For a custom category, every part goes to the stock section in sorted order and
                // every subcategory counts zero.
                counts[stockSection] = count;
                arranged.AddRange(sorted);
            }
            else
            {
                EnsureIndex();
                // The array grows to count or to double its length, whichever is larger: length
                // 100 and count 150 give 200.
                if (partSection.Length < count) partSection = new int[Math.Max(count, partSection.Length * 2)];
                for (int i = 0; i < count; i++)
                {
                    int section = SectionOf(sorted[i]);
                    partSection[i] = section;
                    counts[section]++;
                    // Null placeholders give arranged its final length, so the second pass can
                    // write by index.
                    arranged.Add(null);
                }
            }
            int start = 0;
            // Running sums turn counts into starts: counts 3, 0, 5 give starts 0, 3, 3, and the
            // cursors begin at those starts.
            for (int i = 0; i < Sections.Count; i++)
            {
                Sections[i].Start = start;
                Sections[i].Count = counts[i];
                cursor[i] = start;
                start += counts[i];
            }
            if (!customCategory)
            {
                for (int i = 0; i < count; i++)
                {
                    int section = partSection[i];
                    // Each part goes to the next slot of its section. Because parts are visited in
                    // sorted order, that order holds within each section.
                    arranged[cursor[section]++] = sorted[i];
                }
            }
            // Only subcategory sections are toggled, since the stock section has no subcategory
            // object.
            for (int i = 0; i < subcategories.Count; i++)
            {
                bool show = counts[i] > 0;
                setVisibleMethod.Invoke(subcategories[i], show ? ShowArgs : HideArgs);
            }
        }

        void EnsureIndex()
        {
            var parts = PartLoader.LoadedPartsList;
            // The cache is cleared when LoadedPartsList is a different list or its count has
            // changed. A change that keeps the same list and count keeps the old entries.
            if (!ReferenceEquals(parts, indexedSource) || parts.Count != indexedCount)
            {
                sectionOf.Clear();
                indexedSource = parts;
                indexedCount = parts.Count;
            }
        }

        int SectionOf(AvailablePart part)
        {
            int section;
            if (sectionOf.TryGetValue(part, out section)) return section;
            string name = null;
            var config = part.partConfig;
            if (config != null)
            {
                var node = config.GetNode(PartNode);
                if (node != null) name = node.GetValue(PartField);
            }
            if (name == null || !indexByName.TryGetValue(name, out section))
                section = subcategories.Count - 1; // parts without a known subcategory go to the last subcategory
            // Fallback results are cached too, so each part's config is read once per index.
            sectionOf[part] = section;
            return section;
        }
    }
}
