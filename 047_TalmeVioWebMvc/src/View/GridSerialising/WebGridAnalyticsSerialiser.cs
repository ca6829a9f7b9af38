using SpreadsheetGear;

namespace TalmeVio.Web.Mvc.View.GridSerialising
{
    using System;
    using System.Drawing;

    using TalmeVio.Data;
    using TalmeVio.Model;
    using TalmeVio.Resources;
    using TalmeVio.Web.Mvc.Model;
    using TalmeVio.Web.Mvc.View.GridSerialising;

    /// <summary>
    /// WebGridAnalyticsSerialiser - Grid serialiser that sizes the sortable column header row.
    /// </summary>
    public class WebGridAnalyticsSerialiser : WebGridSerialiser
    {
        /// <summary>
        /// The sort header row is recognised by this exact height, so changing it also changes
        /// which existing rows are found and reset.
        /// </summary>
        private const int SortableColumnRowHeight = 20;

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="WebGridAnalyticsSerialiser"/> class.
        /// </summary>
        /// <param name="de"></param>
        /// <param name="book"></param>
        /// <param name="sheet"></param>
        /// <param name="grid"></param>
        public WebGridAnalyticsSerialiser(
            DataEngine de,
            WebBook book,
            WebSheet sheet,
            TalmeVio.Model.Grid grid,
            TalmeVio.Model.Grid.RefreshMode refreshMode)
            : base(de, book, sheet, grid, refreshMode)
        {
        }

        #endregion Constructors

        #region Methods - Public

        public override void Serialise()
        {
            base.Serialise();

            // This runs after the base serialisation, so the row heights the base class set are
            // overwritten.
            ResizeSortRow();
        }

        #endregion Methods - Public

        #region Methods - Protected

        //Extend the Sort row height to accommodate the dropdown popup
        private void ResizeSortRow()
        {
            // Gives the last column-member row the sortable height and resets the other header
            // rows. When no header row had that height already, the first row below the header
            // that has it is reset to the default.
            if (grid.DataWidth > 0)
            {
                var columnsMemberOrigin = grid.GetColumnsMemberOrigin();
                var sortRowEnd = new Point(columnsMemberOrigin.X, columnsMemberOrigin.Y + grid.MembersOnColumns.Count);
                var wsheet = (WebSheet)sheet;

                bool foundSortRow = false;
                for (int row = columnsMemberOrigin.Y; row < sortRowEnd.Y; row++)
                {
                    var firstCellInRow = wsheet.Worksheet.Cells[row, 0];
                    foundSortRow |= wsheet.RowHeight(firstCellInRow) == SortableColumnRowHeight;
                    // NaN resets a row to its default height.
                    wsheet.SetRowHeight(firstCellInRow, row == sortRowEnd.Y - 1 ? (float)SortableColumnRowHeight : Single.NaN);
                }

                //If no sortable header found in this grid column yet, scan the grid rows below the input to find it, and revert it back to the default size
                if (!foundSortRow)
                {
                    var gridBounds = grid.GetDataArea();
                    // Only the first matching row below the header is reset.
                    for (int row = sortRowEnd.Y; row < gridBounds.Bottom; row++)
                    {
                        var firstCellInRow = wsheet.Worksheet.Cells[row, 0];
                        if (wsheet.RowHeight(firstCellInRow) == SortableColumnRowHeight)
                        {
                            foundSortRow = true;
                            wsheet.SetRowHeight(firstCellInRow, Single.NaN);
                            break;
                        }
                    }
                }
            }
        }

        #endregion Methods - Protected
    }
}
