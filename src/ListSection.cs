/*
 * Holds one grid of the parts list with its layout components, the range of arranged parts it
 * shows (Start and Count), and its row and column bookkeeping. Pitch and ComputeColumns work out
 * row height and column count from the GridLayoutGroup, so a part's position within the range can
 * be mapped to a row.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace JebJebGo
{
    // One grid of the parts list and the slice of the arranged parts it shows.
    internal sealed class ListSection
    {
        public readonly RectTransform Grid;
        public readonly GridLayoutGroup Layout;
        public readonly ContentSizeFitter Fitter;
        public int Start;
        public int Count;
        public int Columns;
        public int VisibleFirstRow;
        public int VisibleLastRow;
        public int First = -1;
        public int Last = -1;

        public ListSection(RectTransform grid)
        {
            Grid = grid;
            Layout = grid.GetComponent<GridLayoutGroup>();
            Fitter = grid.GetComponent<ContentSizeFitter>();
            // Construction fails without a GridLayoutGroup because Pitch and ComputeColumns read
            // it, while the ContentSizeFitter may be null.
            if (Layout == null)
                throw new MissingComponentException(grid.name + " has no GridLayoutGroup");
        }

        public float Pitch
        {
            get { return Layout.cellSize.y + Layout.spacing.y; }
        }

        public int ComputeColumns()
        {
            if (Layout.constraint == GridLayoutGroup.Constraint.FixedColumnCount)
                return Math.Max(1, Layout.constraintCount);
            float width = Grid.rect.width - Layout.padding.left - Layout.padding.right;
            // This counts the columns that fit the padded width, with one fewer spacing than
            // cells: width 410, cell 100 and spacing 10 give (410+10)/110 = 3, and the result is
            // never below 1.
            return Math.Max(1, (int)((width + Layout.spacing.x) / (Layout.cellSize.x + Layout.spacing.x)));
        }
    }
}
