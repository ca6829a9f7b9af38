using System;
using System.Drawing;

using TalmeVio.Model;
using TalmeVio.Data;
using TalmeVio.Data.Client;

using TalmeVio.Excel.Model;
using System.Reflection;
// ReSharper disable CheckNamespace
namespace TalmeVio.Excel.Publication.Advanced
// ReSharper restore CheckNamespace
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// Creates or resizes a named Excel table over a report grid's data area.
    /// </summary>
    public static class ExcelTableController
    {
        public static void AddExcelTable(object worksheet, TalmeVio.Model.Grid grid)
        {
            Excel.Worksheet sheet = worksheet as Excel.Worksheet;

            // Find first cell of the grid area
            Point topLeft = new Point(grid.GetRowsMemberOrigin().X + 1, grid.GetColumnsMemberOrigin().Y + grid.ColumnDimensionCount);

            // Find last cell of the grid area.
            Rectangle dataArea = grid.GetDataArea();
            Point bottomRight = new Point(dataArea.Right, dataArea.Bottom);
            Excel.Range wholeGrid = sheet.Range[sheet.Cells[topLeft.Y, topLeft.X], sheet.Cells[bottomRight.Y, bottomRight.X]];

            // Add new table
            AddUpdateTable(grid.Guid, sheet, wholeGrid);
        }

        /// <summary>
        /// The table is named by the grid Guid, so each grid keeps one table that is resized on
        /// republish rather than duplicated.
        /// </summary>
        private static void AddUpdateTable(Guid guid, Excel.Worksheet sheet, Excel.Range wholeGrid)
        {
            Excel.ListObject foundTable = null;

            // see whether table exists
            string name = guid.ToString();

            // see if grid exists and resize it to cover the data area
            foreach( Excel.ListObject table in sheet.ListObjects )
            {
                if( table.Name == name )
                {
                    foundTable = table;
                    break;
                }
            }

            if( foundTable != null )
            {
                foundTable.Resize(wholeGrid);
            }
            else
            {
                // The first row of the range is treated as the header row.
                foundTable = sheet.ListObjects.AddEx(Excel.XlListObjectSourceType.xlSrcRange, wholeGrid, true, Excel.XlYesNoGuess.xlYes, Type.Missing, Type.Missing);

                foundTable.Name = name;
                // The auto-filter is turned off, so the new table shows no filter buttons.
                foundTable.ShowAutoFilter = false;
            }
        }
    }
}
