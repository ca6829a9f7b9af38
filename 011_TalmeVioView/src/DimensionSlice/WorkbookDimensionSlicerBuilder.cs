using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Model;

namespace TalmeVio.View.DimensionSlice
{
    /// <summary>
    /// Helper class for workbook filters.
    /// </summary>
    public class WorkbookDimensionSlicerBuilder
    {
        /// <summary>
        /// Holds dimension filters.
        /// </summary>
        Workbook _wb;

        /// <summary>
        /// Creates a builder instance that helps with workbook filters.
        /// </summary>
        /// <param name="wb">Holds dimension filters.</param>
        public WorkbookDimensionSlicerBuilder(Workbook wb) 
        {
            _wb = wb;
        }

        /// <summary>
        /// Determines whether the filters should be shown on the sheet.
        /// </summary> 
        /// <param name="sheetName">The calling sheetname.</param>
        public bool IsVisibleOnSheet(string sheetName)
        {
            // Filters show only when globally visible and at least one exists; then either the
            // workbook shows them on sheets without their own slicers, or some filter is visible
            // on this sheet.
            return _wb.DimensionSlicers.Visible && _wb.DimensionSlicers.Count > 0 && (_wb.DimensionSlicers.VisibleWhenNoSlicersOnSheet || _wb.DimensionSlicers.Any(wbds => wbds.IsVisibleOnSheet(sheetName)));
        }
    }
}
