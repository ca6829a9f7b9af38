using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Model;

namespace TalmeVio.View.Tabular
{

    /// <summary>
    /// A helper class to prepare data for insertion into a worksheet.  Also determines layout of the two-dimensional array of raw rowset data.
    /// </summary>
    public class TableDisplayHelper
    {
        protected CultureInfo _currentCulture;
        protected Table _tbl;
        protected Worksheet _sheet;

        protected Workbook Workbook { get { return _sheet.Workbook; } }

        /// <summary>
        /// Do we write the headers out?
        /// </summary>
        internal bool WriteHeaders { get; set; }

        /// <summary>
        /// How many columns do we want out at most
        /// </summary>
        internal int? MaxColumn { get; set; }

        /// <summary>
        /// How many rows do we want out at most
        /// </summary>
        internal int? MaxRow { get; set; }

        /// <summary>
        /// Create a new TableDisplayHelper to prepare data for inserting into tables
        /// </summary>
        /// <param name="tbl"></param>
        /// <param name="sheet"></param>
        internal TableDisplayHelper(Table tbl, Worksheet sheet)
        {
            _tbl = tbl;
            _sheet = sheet;
            _currentCulture = _sheet.Workbook.CurrentCulture;
            // Display values left over from a previous write are cleared, so every helper begins
            // from a fresh state.
            _tbl.ColumnDisplayInfo.ColumnDisplayValues = null;
        }

        /// <summary>
        /// This gets the values to insert based on the table controller, the list of columns and the rows of data
        /// </summary>
        internal virtual object[,] GetValuesToInsert(List<RowsetColumn> columns, List<object[]> rows)
        {
            int tblCols, tblRows;
            object[,] ret;

            GetInsertLayout(columns, rows, out tblCols, out tblRows, out ret);

            int selectRow = 0;

            // Put in the column headings if required
            if (WriteHeaders)
            {
                for (int i = 0; i < columns.Count && i < tblCols; i++)
                {
                    string cap = columns[i].Caption;
                    // If the caption is a formula, leave the header cell empty
                    if (!string.IsNullOrEmpty(cap) && cap[0] == '=')
                    {
                        // A header caption that starts with '=' would be read as a formula by the
                        // sheet, so its cell stays empty.
                        ret[selectRow, i] = null;
                    }
                    else
                    {
                        // Otherwise prefix an apostrophe so the caption is written as text
                        ret[selectRow, i] = '\'' + cap;
                    }
                }
                // Subclasses may use more than one header row. Data starts after all of them even
                // though only the first row is filled here.
                selectRow += HeaderRowCount;
            }
            for (int i = 0; i < rows.Count; i++)
            {
                // Rows beyond the sheet limit are dropped without any warning. The array was
                // already cut to the available rows.
                if (selectRow >= tblRows)
                    break;
                object[] row = rows[i];
                for (int j = 0; j < row.Length && j < tblCols; j++)
                {
                    // The source row index is passed, rather than the output row, so subclasses
                    // can look up the raw data.
                    ret[selectRow, j] = GetValueToInsert(row, i, j);
                }
                selectRow++;
            }
            return ret;
        }

        /// <summary>
        /// Returns the number of header rows which are to be displayed
        /// </summary>
        internal virtual int HeaderRowCount { get { return 1; } }

        /// <summary>
        /// Returns any extra header rows which are to be displayed
        /// </summary>
        internal virtual int ExtraHeaderRows { get { return 0; } }

        /// <summary>
        /// Returns any extra data rows which are to be displayed
        /// </summary>
        internal virtual int ExtraDataRows { get { return 0; } }

        /// <summary>
        /// Returns the value to insert for a specific row of data from the raw data returned from the query
        /// </summary>
        protected virtual object GetValueToInsert(object[] row, int rowIdx, int colIdx)
        {
            return row[colIdx];
        }

        /// <summary>
        /// Gets the visible rows and columns for the table being written to excel
        /// </summary>
        protected void GetInsertLayout(List<RowsetColumn> columns, List<object[]> rows, out int maxCol, out int maxRow, out object[,] ret)
        {
            Point tablePos = _tbl.TablePosition;
            // The space left is measured from the table origin. For example, a 100-column limit
            // with the table at X=10 leaves 90 columns.
            maxCol = (MaxColumn ?? _sheet.MaxColumns) - tablePos.X;
            maxRow = (MaxRow ?? _sheet.MaxRows) - tablePos.Y;

            int headerRows = WriteHeaders ? HeaderRowCount : 0;
            // Header and extra data rows count toward the limit, so fewer data rows fit when
            // headers are written.
            int totalChildRows = rows.Count + headerRows + ExtraDataRows;

            // Now cut off the array at the available sheet rows and columns and create the cell array
            int tblCols = Math.Min(GetTableWidth(columns), maxCol);
            int tblRows = Math.Min(totalChildRows, maxRow);
            ret = CreateValueArray(tblCols, tblRows);
        }

        protected virtual object[,] CreateValueArray(int colCount, int rowCount)
        {
            // The array is indexed row first and column second, which matches the [row, column]
            // use in GetValuesToInsert.
            return new object[rowCount, colCount];
        }

        /// <summary>
        /// Gets the width of the table as written on the sheet
        /// </summary>
        /// <param name="columns"></param>
        /// <returns></returns>
        protected virtual int GetTableWidth(List<RowsetColumn> columns) { return columns.Count; }

        /// <summary>
        /// Put in a formula for the specified point
        /// </summary>
        /// <param name="pt"></param>
        internal virtual void PostFillFormula(Point pt)
        {
        }

        /// <summary>
        /// If this helper has custom formats then populate them into the rectangles ready to be applied after the data has been inserted.
        /// </summary>
        /// <param name="columnName">The unique name of the column. Used to look up the attribute config in the columns of the table.</param>
        /// <param name="rectData">The bounds of the data area of the table.</param>
        /// <param name="customrects">If the function returns true this object is populated with rectangles to apply the custom formats to</param>
        /// <returns>True if the sheet has custom formats. False for the default behaviour.</returns>
        public virtual bool TryGetCustomFormatRectangles(string columnName, Rectangle rectData, out IEnumerable<Rectangle> customrects)
        {
            customrects = null;
            return false;
        }

        /// <summary>
        /// If this helper has custom formats then populate them into the rectangles ready to be applied after the data has been inserted.
        /// </summary>
        /// <param name="highlight">The highlight test attached to the data highlight, if any, the test to use to identify cells to highlight.</param>
        /// <param name="rectData">The bounds of the data area of the table.</param>
        /// <param name="customrects">If the function returns true this object is populated with rectangles to apply the custom formats to</param>
        /// <returns>True if the sheet has custom formats. False for the default behaviour.</returns>
        public virtual bool TryGetCustomFormatRectangles(GridSliceHighlight highlight, Rectangle rectData, out IEnumerable<Rectangle> customrects)
        {
            customrects = null;
            return false;
        }

        /// <summary>
        /// Returns whether info returned from TryGetCustomFormatRectangles is for relative row offsets from the data rectangle.
        /// </summary>
        /// <param name="row">A rectangle offset to check if it's a custom row.</param>        
        public virtual bool IsCustomRow(int row)
        {
            return false;
        }

        /// <summary>
        /// Adjust all cells in the rectangle with the cell formats list passed.
        /// </summary>
        /// <param name="rectData"></param>
        /// <param name="cellFormats"></param>
        public virtual void ApplyCellFormats(Rectangle rectData, List<string[]> cellFormats)
        {
            if (cellFormats == null)
            {
                return;
            }

            for (int i = 0; i < cellFormats.Count; i++)
            {
                var row = cellFormats[i];
                if (row == null)
                {
                    continue;
                }
                for (int x = 0; x < row.Length; x++)
                {
                    var cellFormatString = row[x];
                    if (cellFormatString == null)
                    {
                        continue;
                    }

                    // A format string the sheet rejects is skipped for that cell, and the
                    // remaining cells are still formatted.
                    try
                    {
                        // Format row i corresponds to the data row at offset i from the top of the
                        // data rectangle.
                        var cell = _sheet.Cells[rectData.Y + i, rectData.X + x];
                        cell.NumberFormat = cellFormatString;
                    }
                    catch { }
                }
            }
        }            
    }
}
