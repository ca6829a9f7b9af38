using System.Collections.Generic;
using System.Drawing;
using TalmeVio.Model;

namespace TalmeVio.View.Grids
{
    /// <summary>
    /// Preserves user-authored cell formulae around a grid render target.
    /// Capture is taken before we clear cells; Restore re-applies the cached snapshot
    /// after the render code has finished writing into the range.
    /// </summary>
    internal static class UserFormulaePreservation
    {
        /// <summary>
        /// Snapshots R1C1-format formulae from <paramref name="area"/>. Returns null when
        /// the range carries no formulae so callers can short-circuit without allocating.
        /// </summary>
        public static string[,] Capture(Worksheet sheet, Rectangle area)
        {
            // A negative width or height cannot name a range, so it yields no snapshot rather than
            // a failing range lookup.
            if (IsNegative(area))
                return null;

            var consumed = sheet.RangeFromRectangle(area);
            // Returning null here lets Restore and GetFormulaCells treat "nothing to keep" as a
            // no-op.
            if (consumed == null || !consumed.HasFormulaInAnyCell)
                return null;

            return consumed.FormulaeR1C1;
        }

        /// <summary>
        /// Cell rectangles within <paramref name="area"/> whose R1C1 strings start with
        /// '='. Coordinates are absolute worksheet positions, matching the input rectangle.
        /// </summary>
        public static List<Rectangle> GetFormulaCells(Worksheet sheet, Rectangle area)
        {
            return GetFormulaCells(Capture(sheet, area), area);
        }

        /// <summary>
        /// Pure formula-cell discovery from a captured formulae array. Pairs with
        /// <see cref="Capture"/> when the caller already has the snapshot.
        /// </summary>
        public static List<Rectangle> GetFormulaCells(string[,] cellContents, Rectangle area)
        {
            var result = new List<Rectangle>();
            if (cellContents == null)
                return result;

            // The captured array may come with non-zero lower bounds, so indexing adds them back
            // while the output rectangle uses zero-based offsets.
            int rows = cellContents.GetLowerBound(0);
            int cols = cellContents.GetLowerBound(1);
            for (int r = 0; r < cellContents.GetLength(0); r++)
                for (int c = 0; c < cellContents.GetLength(1); c++)
                {
                    var value = cellContents[rows + r, cols + c];
                    if (string.IsNullOrEmpty(value) || value[0] != '=')
                        continue;
                    // Each hit is a 1x1 rectangle at absolute sheet position; for area at (5,3),
                    // array cell [r=2,c=1] gives (6,5).
                    result.Add(new Rectangle(area.X + c, area.Y + r, 1, 1));
                }
            return result;
        }

        private static bool IsNegative(Rectangle area)
        {
            return area.Width < 0 || area.Height < 0;
        }

        /// <summary>
        /// Nulls captured formulae in cells that the grid explicitly marks as holding data.
        /// <paramref name="columnOffsets"/> are 0-based indices in the captured array's column
        /// axis; <paramref name="rowOffsets"/> are 0-based indices in the captured array's row
        /// axis. Offsets outside the array are ignored.
        /// </summary>
        public static void BlankCalcStrips(string[,] formulae, IEnumerable<int> columnOffsets, IEnumerable<int> rowOffsets)
        {
            if (formulae == null)
                return;

            int rowLow = formulae.GetLowerBound(0);
            int colLow = formulae.GetLowerBound(1);
            int rowCount = formulae.GetLength(0);
            int colCount = formulae.GetLength(1);

            // Column strips are cleared first, then row strips; a cell on both is nulled either
            // way, so order does not matter.
            if (columnOffsets != null)
                foreach (var c in columnOffsets)
                    if (c >= 0 && c < colCount)
                        for (int r = 0; r < rowCount; r++)
                            formulae[rowLow + r, colLow + c] = null;

            if (rowOffsets != null)
                foreach (var r in rowOffsets)
                    if (r >= 0 && r < rowCount)
                        for (int c = 0; c < colCount; c++)
                            formulae[rowLow + r, colLow + c] = null;
        }

        /// <summary>
        /// Writes the snapshot back into the range. No-op when <paramref name="formulae"/>
        /// is null.
        /// </summary>
        public static void Restore(Worksheet sheet, Rectangle area, string[,] formulae)
        {
            // A null snapshot means Capture found no formulae, so there is nothing to write back.
            if (formulae == null || IsNegative(area))
                return;

            var consumed = sheet.RangeFromRectangle(area);
            if (consumed == null)
                return;

            consumed.ApplyFormulaeR1C1(formulae);
        }
    }
}
