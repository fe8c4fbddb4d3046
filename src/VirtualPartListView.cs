using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using KSP.UI.Screens;
using UnityEngine;

namespace JebJebGo
{
    /// <summary>
    /// The parts list without one icon per part: each grid is sized for all its rows but holds
    /// icons only for the rows in view, plus a row of margin each way. Its top padding grows so
    /// those icons stand where the full list would put them. Icons are made a few per frame, and
    /// the window follows scrolling.
    /// </summary>
    internal sealed class VirtualPartListView : MonoBehaviour
    {
        /// <summary>
        /// Making icons is the costly part of showing the list, so one frame makes at most this
        /// many and the rest wait for the next frames.
        /// </summary>
        const int IconsPerFrame = 24;

        /// <summary>
        /// The icons are kept in the list's own collection, so the stock ClearAllItems destroys
        /// them whenever the stock list takes over.
        /// </summary>
        static AccessTools.FieldRef<EditorPartList, List<EditorPartIcon>> icons;

        EditorPartList list;
        VabOrganizerSections organizer;
        /// <summary>
        /// Null while not virtual, so the next Show starts afresh.
        /// </summary>
        List<ListSection> sections;
        /// <summary>
        /// The grids' own paddings, by section; the shown ones are copies, and ExitVirtual puts
        /// these back.
        /// </summary>
        readonly List<RectOffset> paddings = new List<RectOffset>();
        readonly List<AvailablePart> arranged = new List<AvailablePart>();
        readonly Dictionary<AvailablePart, EditorPartIcon> shown = new Dictionary<AvailablePart, EditorPartIcon>();
        readonly HashSet<AvailablePart> wanted = new HashSet<AvailablePart>();
        readonly List<AvailablePart> stale = new List<AvailablePart>();
        float scrollY, viewHeight;
        int budgetFrame = -1, madeThisFrame;

        /// <summary>
        /// The patch's ClearAllItems prefix reads this to tell Show's own clear from a stock one.
        /// </summary>
        public bool InShow { get; private set; }

        public static void Initialize()
        {
            // Throws when the field is missing, before any patch is applied.
            icons = AccessTools.FieldRefAccess<EditorPartList, List<EditorPartIcon>>("icons");
        }

        public static VirtualPartListView Get(EditorPartList list, bool create)
        {
            var view = list.GetComponent<VirtualPartListView>();
            if (view == null && create)
            {
                view = list.gameObject.AddComponent<VirtualPartListView>();
                view.list = list;
            }
            return view;
        }

        public void Show(List<AvailablePart> parts, bool customCategory)
        {
            var clock = Stopwatch.StartNew();
            InShow = true;
            try
            {
                if (sections == null)
                {
                    list.ClearAllItems();
                    var stock = new ListSection(list.partGrid);
                    organizer = VabOrganizerSections.TryAttach(list, stock);
                    sections = organizer != null ? organizer.Sections : new List<ListSection> { stock };
                    foreach (var section in sections)
                    {
                        paddings.Add(section.Layout.padding);
                        // The fitter would shrink the grid to the few icons it holds.
                        if (section.Fitter != null) section.Fitter.enabled = false;
                    }
                    JebJebGoStatus.ListSections = sections.Count;
                    JebJebGoStatus.VabOrganizerSections = organizer != null;
                }
                if (organizer != null)
                    organizer.Arrange(parts, customCategory, arranged);
                else
                {
                    // A copy, because the window is refreshed in later frames.
                    arranged.Clear();
                    arranged.AddRange(parts);
                    sections[0].Start = 0;
                    sections[0].Count = parts.Count;
                }
                Refresh();
            }
            finally
            {
                InShow = false;
            }
            JebJebGoStatus.LastListShowMs = clock.Elapsed.TotalMilliseconds;
            MainThreadCost.Record("VirtualPartListView.Show", clock);
        }

        /// <summary>
        /// Gives the grids back their padding and fitter and forgets the icons, which the stock
        /// ClearAllItems that follows destroys.
        /// </summary>
        public void ExitVirtual()
        {
            if (sections == null) return;
            // paddings may be shorter than sections when Show failed while building them.
            for (int i = 0; i < paddings.Count; i++)
            {
                sections[i].Layout.padding = paddings[i];
                if (sections[i].Fitter != null) sections[i].Fitter.enabled = true;
            }
            sections = null;
            organizer = null;
            paddings.Clear();
            arranged.Clear();
            shown.Clear();
            JebJebGoStatus.PendingIcons = 0;
            JebJebGoStatus.ListSections = 0;
            JebJebGoStatus.VabOrganizerSections = false;
        }

        void Update()
        {
            if (sections == null) return;
            var scroll = list.partListScrollRect;
            if (JebJebGoStatus.PendingIcons == 0 && scroll.content.anchoredPosition.y == scrollY
                && scroll.viewport.rect.height == viewHeight) return;
            var clock = Stopwatch.StartNew();
            try
            {
                Refresh();
            }
            catch (Exception e)
            {
                // As for a failing Show: the stock list takes over for the rest of the session.
                JebJebGoStatus.VirtualList = false;
                JebJebGoStatus.LastError = e.ToString();
                Log.Error("virtual parts list failed while scrolling; using the stock list for this session: " + e);
                list.Refresh();
            }
            MainThreadCost.Record("VirtualPartListView.Update", clock);
        }

        /// <summary>
        /// Sizes the sections, finds the rows in view and brings each grid's icons in line with
        /// them, in the parts' order.
        /// </summary>
        void Refresh()
        {
            var scroll = list.partListScrollRect;
            scrollY = scroll.content.anchoredPosition.y;
            viewHeight = scroll.viewport.rect.height;
            // Each section starts below the shown sections before it; hidden and empty ones take
            // no height.
            float top = 0;
            wanted.Clear();
            for (int s = 0; s < sections.Count; s++)
            {
                var section = sections[s];
                var padding = paddings[s];
                section.Columns = section.ComputeColumns();
                int rows = (section.Count + section.Columns - 1) / section.Columns;
                float height = 0;
                int first = 0, last = -1;
                if (rows > 0 && section.Grid.gameObject.activeSelf)
                {
                    float pitch = section.Pitch;
                    height = rows * pitch - section.Layout.spacing.y + padding.top + padding.bottom;
                    float offset = scrollY - top - padding.top;
                    first = Math.Max(0, (int)Math.Floor(offset / pitch) - 1);
                    last = Math.Min(rows - 1, (int)Math.Floor((offset + viewHeight) / pitch) + 1);
                    top += height;
                }
                section.Grid.sizeDelta = new Vector2(section.Grid.sizeDelta.x, height);
                if (first > last)
                {
                    first = 0;
                    last = -1;
                }
                section.VisibleFirstRow = first;
                section.VisibleLastRow = last;
                section.First = last < 0 ? -1 : section.Start + first * section.Columns;
                section.Last = last < 0 ? -1 : Math.Min(section.Count, (last + 1) * section.Columns) + section.Start - 1;
                int padTop = padding.top + (int)Math.Round(first * section.Pitch);
                // A new RectOffset, because assigning the padding is what marks the layout dirty.
                if (section.Layout.padding.top != padTop)
                    section.Layout.padding = new RectOffset(padding.left, padding.right, padTop, padding.bottom);
                for (int i = section.First; i >= 0 && i <= section.Last; i++) wanted.Add(arranged[i]);
            }

            stale.Clear();
            foreach (var pair in shown)
                if (!wanted.Contains(pair.Key)) stale.Add(pair.Key);
            foreach (var part in stale)
            {
                var icon = shown[part];
                shown.Remove(part);
                icons(list).Remove(icon);
                Destroy(icon.gameObject);
            }

            if (budgetFrame != Time.frameCount)
            {
                budgetFrame = Time.frameCount;
                madeThisFrame = 0;
            }
            int pending = 0;
            foreach (var section in sections)
            {
                // Only wanted icons are left in the grids, so the n-th icon in order is child n.
                int index = 0;
                for (int i = section.First; i >= 0 && i <= section.Last; i++)
                {
                    var part = arranged[i];
                    EditorPartIcon icon;
                    if (!shown.TryGetValue(part, out icon))
                    {
                        if (madeThisFrame >= IconsPerFrame)
                        {
                            pending++;
                            continue;
                        }
                        long start = Stopwatch.GetTimestamp();
                        icon = Instantiate(list.partPrefab);
                        icon.transform.SetParent(section.Grid, false);
                        icon.Create(list, part);
                        icons(list).Add(icon);
                        double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
                        shown.Add(part, icon);
                        madeThisFrame++;
                        JebJebGoStatus.IconsCreated++;
                        if (ms > JebJebGoStatus.MaxIconCreateMs)
                        {
                            JebJebGoStatus.MaxIconCreateMs = ms;
                            JebJebGoStatus.SlowestIconPart = part.name;
                        }
                    }
                    // A custom category can move a part to another section.
                    else if (icon.transform.parent != section.Grid)
                        icon.transform.SetParent(section.Grid, false);
                    if (icon.transform.GetSiblingIndex() != index) icon.transform.SetSiblingIndex(index);
                    index++;
                }
            }
            JebJebGoStatus.PendingIcons = pending;
        }
    }
}
