using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Model
{
    /// <summary>
    /// Groups a set of cells into as few address blocks as a greedy method can find, each block a
    /// single cell or a rectangle.
    /// </summary>
    public static class RectangleCellGrouper
    {
        public static IEnumerable<string> BuildAddresses(IEnumerable<(int col, int row)> cells)
        {
            // Null or empty input produces no addresses.
            if (cells == null) yield break;

            // Using a set drops duplicate cells and lets each cell be removed once it belongs to a
            // rectangle.
            var remaining = new HashSet<(int col, int row)>(cells);
            if (remaining.Count == 0) yield break;

            // Process in row-major order (row first, then ascending column) so rectangles
            // grow right along a row before growing down.
            var ordered = remaining.OrderBy(c => c.row).ThenBy(c => c.col).ToList();

            foreach (var start in ordered)
            {
                if (!remaining.Contains(start)) continue; // consumed by an earlier rectangle

                var (col0, row0) = start;

                // Grow right along start's row.
                var col1 = col0;
                while (remaining.Contains((col1 + 1, row0))) col1++;

                // Grow down while every column in [col0, col1] is present at the next row.
                var row1 = row0;
                // Example: cells A1, B1, A2, B2, A3 give A1:B2 and then A3, because row 3 lacks B.
                while (true)
                {
                    var nextRow = row1 + 1;
                    bool full = true;
                    for (int c = col0; c <= col1; c++)
                    {
                        if (!remaining.Contains((c, nextRow))) { full = false; break; }
                    }
                    if (!full) break;
                    row1 = nextRow;
                }

                for (int row = row0; row <= row1; row++)
                    for (int c = col0; c <= col1; c++)
                        remaining.Remove((c, row));

                // A 1x1 block is written as a single address such as "C4" rather than "C4:C4".
                if (col0 == col1 && row0 == row1)
                    yield return SpreadsheetCommon.CellAddress(col0, row0);
                else
                    yield return SpreadsheetCommon.CellAddress(col0, row0) + ":" + SpreadsheetCommon.CellAddress(col1, row1);
            }
        }
    }
}
