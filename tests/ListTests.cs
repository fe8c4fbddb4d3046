/*
 * xUnit tests of the parts list as JebJebGo presents it. They cover: order under the game's own
 * comparer, also after a part is added mid-session; a virtual list that holds icons only for the
 * rows in view; a fallback to the stock grid when the feature is off or fails; and sections for
 * VAB Organizer subcategories. Each test enters the editor through the TestGame helpers, waits
 * until no icons are pending where icons matter, and compares the icons in the grids with the
 * names the list shows.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using KSP.UI.Screens;
using UnityEngine;
using UnityEngine.UI;
using VABOrganizer;
using Xunit;
using static JebJebGo.Tests.TestGame;

namespace JebJebGo.Tests
{
    public class ListTests
    {
        /// <summary>
        /// Names run backwards while indices run forward: for 200 parts, index 0 is p200 and index
        /// 199 is p001. Any sort must therefore reorder them. Titles repeat every 50 and costs
        /// every 7, so sorts meet ties; index 57, for example, gives p143, "Part 7", cost 1.
        /// </summary>
        static AvailablePart[] Many(int count) =>
            Enumerable.Range(0, count).Select(i => Part("p" + (count - i).ToString("000"), "Part " + i % 50, cost: i % 7))
                .ToArray();

        [Fact]
        public void ALongCategoryStandsInTheGamesComparerOrderAlsoWithAPartAddedMidSession()
        {
            Enter(Many(200));
            List.SortBy("cost");
            List.SortBy("name");
            // Reads the game's private comparer, so the expected order comes from the game's own
            // sorting after sorting by cost and then by name.
            var comparer = AccessTools.FieldRefAccess<EditorPartList, IComparer<AvailablePart>>("currentPartSorting")(List);
            var expected = PartLoader.LoadedPartsList.Where(p => p.category == PartCategories.Cargo).ToList();
            expected.Sort(comparer);
            Assert.Equal(expected, Shown);

            // Title and cost match index 17 (p183, "Part 17", 17 % 7 = 3), so the new part ties
            // with an existing one. Selecting Cargo again must place it where the game's comparer
            // puts it.
            var added = Part("added", "Part 17", cost: 3);
            PartLoader.LoadedPartsList.Add(added);
            expected.Add(added);
            expected.Sort(comparer);
            PartCategorizer.Instance.SelectCategory("Cargo");
            Assert.Equal(expected, Shown);
        }

        /// <summary>The icons of every grid of the list, top to bottom.</summary>
        static string[] AllIcons()
        {
            var content = List.partListScrollRect.content;
            // The content's children are taken in order, and each child's icons in turn, so the
            // result follows the grids from top to bottom.
            return Enumerable.Range(0, content.childCount).SelectMany(i => Icons(content.GetChild(i))).ToArray();
        }

        [Fact]
        public void TheVirtualListHoldsIconsOnlyForTheRowsInViewAndFollowsScrolling()
        {
            Enter(Many(300));
            Until(() => JebJebGoStatus.PendingIcons == 0);
            var top = AllIcons();
            // Out of 300 parts only a few rows may hold icons, and they must be the first shown
            // names, in order.
            Assert.InRange(top.Length, 4, 60);
            Assert.Equal(ShownNames.Take(top.Length), top);

            // Moving the content 3000 units down and running one frame must move the icons to a
            // later run of parts. That run must start between the 100th and 200th shown name and
            // follow on without gaps.
            List.partListScrollRect.content.anchoredPosition = new Vector2(0, 3000);
            Frames(1);
            Until(() => JebJebGoStatus.PendingIcons == 0);
            var scrolled = AllIcons();
            int first = System.Array.IndexOf(ShownNames, scrolled[0]);
            Assert.InRange(first, 100, 200);
            Assert.Equal(ShownNames.Skip(first).Take(scrolled.Length), scrolled);
        }

        [Fact]
        public void TurnedOffOrFailingTheVirtualListGivesTheStockListBack()
        {
            Enter(Many(300));
            // With the feature off, the stock grid holds an icon for every shown name, in order.
            JebJebGoStatus.VirtualList = false;
            List.Refresh();
            Assert.Equal(ShownNames, Icons(List.partGrid));

            JebJebGoStatus.VirtualList = true;
            // Destroying the stock grid's GridLayoutGroup makes the next refresh fail. The feature
            // must turn itself off, record an error that names the missing component, and fill the
            // stock grid again.
            Object.Destroy(List.partGrid.GetComponent<GridLayoutGroup>());
            List.Refresh();
            Assert.False(JebJebGoStatus.VirtualList);
            Assert.Contains("GridLayoutGroup", JebJebGoStatus.LastError);
            Assert.Equal(ShownNames, Icons(List.partGrid));
        }

        static string Organized(string subcategory) =>
            "PART\n{\nVABORGANIZER\n{\norganizerSubcategory = " + subcategory + "\n}\n}";

        [Fact]
        public void VabOrganizerSectionsHoldTheirPartsAndHideEmptySubcategories()
        {
            // a2 is entered before a1, yet the section must show a1 before a2, so sorting rather
            // than entry order decides. uncargo is in Utility, outside the shown category.
            Enter(Part("a2", "A2", config: Organized("zz first")), Part("none", "B"),
                Part("a1", "A1", config: Organized("zz first")),
                Part("uncargo", "D", PartCategories.Utility, config: Organized("zz second")));
            Until(() => JebJebGoStatus.PendingIcons == 0);
            Assert.True(JebJebGoStatus.VabOrganizerSections);
            var subcategories = SubcategorySorting.Subcategories;
            var first = subcategories.Single(s => s.Name == "zz first").gridTransform;
            var last = subcategories.Last().gridTransform;
            Assert.Equal(new[] { "a1", "a2" }, Icons(first));
            Assert.Equal(new[] { "none" }, Icons(last));
            // Every part here goes to a section, so the stock grid stays empty.
            Assert.Empty(Icons(List.partGrid));
            // Only the first and last grids stay active; the grid of zz second, whose only part is
            // in Utility, must be hidden. Distinct keeps the expectation right if first and last
            // are the same grid.
            Assert.Equal(new[] { first, last }.Distinct(), subcategories.Select(s => s.gridTransform)
                .Where(grid => grid.gameObject.activeSelf));

            // A custom selection is not a category. The sections must then give way to the stock
            // grid, which shows every listed part, and no subcategory grid may stay active.
            PartCategorizer.Instance.SelectCustom(PartLoader.LoadedPartsList.Where(p => p.partUrl.StartsWith("Test/")));
            Frames(1);
            Until(() => JebJebGoStatus.PendingIcons == 0);
            Assert.Equal(ShownNames, Icons(List.partGrid));
            Assert.DoesNotContain(subcategories, s => s.gridTransform.gameObject.activeSelf);
        }
    }
}
