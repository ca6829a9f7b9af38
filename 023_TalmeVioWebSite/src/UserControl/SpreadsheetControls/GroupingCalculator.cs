/*
 * Builds per-column and per-row grids of outline-gutter glyphs (lines, ends, plus, minus, dots,
 * hidden) from a SpreadsheetGear range's outline settings. CalculateGroupings() must be called
 * first. It reads each column's and row's outline level, hidden flag and show-detail flag, then
 * passes each set to the private overload, which fills an [item, level] array while scanning from
 * the last item back to the first. Both grid properties stay null until then, and a grid also
 * stays null when no item is above level zero.
 */
using System;
using TalmeVio.Web.Mvc;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
    class GroupingCalculator
    {
        internal enum GroupingImageType
        {
            Hidden = -1,
            None = 0,
            End = 1,
            Line = 2,
            Minus = 3,
            Plus = 4,
            Dot = 5
        }

        internal SpreadsheetGear.IRange Range { get; private set; }

        internal GroupingCalculator(SpreadsheetGear.IRange range)
        {
            Range = range;
        }

        internal GroupingImageType[,] ColumnGroupings { get; private set; }

        internal GroupingImageType[,] RowGroupings { get; private set; }

        internal void CalculateGroupings()
        {
            // Outline levels are shifted down by one, so an ungrouped column or row has level 0.
            int[] colLevels = new int[Range.ColumnCount];
            bool[] colHidden = new bool[colLevels.Length];
            bool[] colShowDetail = new bool[colLevels.Length];
            int maxColLevel = 0;
            int[] rowLevels = new int[Range.RowCount];
            bool[] rowHidden = new bool[rowLevels.Length];
            bool[] rowShowDetail = new bool[rowLevels.Length];
            int maxRowLevel = 0;
            //Not sure why we start at 1 but that's what the API does
            for (int i = 0; i < colLevels.Length; ++i)
            {
                // Only the range's first row and first column are probed, through EntireColumn and
                // EntireRow.
                SpreadsheetGear.IRange r = Range[0, i].EntireColumn;
                colLevels[i] = r.OutlineLevel - 1;
                colHidden[i] = r.Hidden;
                colShowDetail[i] = r.ShowDetail;
                maxColLevel = System.Math.Max(maxColLevel, colLevels[i]);
            }
            for (int i = 0; i < rowLevels.Length; ++i)
            {
                SpreadsheetGear.IRange r = Range[i, 0].EntireRow;
                rowLevels[i] = r.OutlineLevel - 1;
                rowHidden[i] = r.Hidden;
                rowShowDetail[i] = r.ShowDetail;
                maxRowLevel = System.Math.Max(maxRowLevel, rowLevels[i]);
            }
            ColumnGroupings = CalculateGroupings(maxColLevel, colLevels, colHidden, colShowDetail);
            RowGroupings = CalculateGroupings(maxRowLevel, rowLevels, rowHidden, rowShowDetail);
        }

        /// <summary>
        /// Example with levels [0,1,1,0], none hidden, and ShowDetail on item 3. Item 3 follows a
        /// deeper item, so it gets Minus in slot 0. Item 2 gets Line then Dot. Item 1 gets End then
        /// Dot, because the previous visible level is 0, and lastLevel resets to -1. Item 0 gets
        /// nothing.
        /// </summary>
        private GroupingImageType[,] CalculateGroupings(int maxLevel, int[] levels, bool[] hiddens, bool[] showDetails)
        {
            if (maxLevel == 0)
                return null;
            GroupingImageType[,] ret = new GroupingImageType[levels.Length, maxLevel + 1];
            int lastLevel = -1;
            for (int i = levels.Length - 1; i >= 0; --i)
            {
                int thisLevel = levels[i];
                // Hidden items mark slots below maxLevel as Hidden and leave lastLevel unchanged.
                if (hiddens[i])
                {
                    for (int j = 0; j < maxLevel; ++j)
                        ret[i, j] = GroupingImageType.Hidden;
                    continue;
                }
                int nextLevel = i == 0 ? 0 : levels[i - 1];
                // Level of the nearest earlier visible item; the start of the range counts as
                // level 0.
                int nextNotHiddenLevel = -1;
                for (int j = i - 1; j >= 0; --j)
                {
                    if (!hiddens[j])
                    {
                        nextNotHiddenLevel = levels[j];
                        break;
                    }
                }
                if (nextNotHiddenLevel == -1)
                    nextNotHiddenLevel = 0;//Outside of range, assume zero
                // An earlier item that is deeper makes this item the summary that closes a group.
                if (nextLevel > thisLevel)
                {
                    int lineStart;
                    if (showDetails[i])
                    {
                        ++lastLevel;
                        ret[i, lastLevel] = GroupingImageType.Minus;
                        lineStart = lastLevel - 1;
                    }
                    else
                    {
                        // Collapsed group: Plus goes one slot past lastLevel, and lastLevel drops
                        // back to the nearest visible level minus one.
                        ret[i, lastLevel + 1] = GroupingImageType.Plus;
                        lineStart = lastLevel;
                        lastLevel = nextNotHiddenLevel - 1; //-1 because we would have added one in the code above
                    }
                    // Slots at or above the nearest visible level end here as End; shallower slots
                    // continue as Line.
                    for (int j = 0; j <= lineStart; ++j)
                        ret[i, j] = j >= nextNotHiddenLevel ? GroupingImageType.End : GroupingImageType.Line;
                }
                else
                {
                    for (int j = 0; j <= lastLevel; ++j)
                        ret[i, j] = j >= nextNotHiddenLevel ? GroupingImageType.End : GroupingImageType.Line;
                    if (thisLevel > 0)
                        ret[i, thisLevel] = GroupingImageType.Dot;

                    // When stepping up to a shallower visible item, lastLevel is lowered so deeper
                    // brackets are not carried further.
                    if (nextNotHiddenLevel < thisLevel)
                        lastLevel = nextNotHiddenLevel - 1;
                }
            }
            return ret;
        }
    }
}
