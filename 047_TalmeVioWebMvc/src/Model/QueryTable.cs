/*
 * Binds a database query's result set to a named block of cells in a SpreadsheetGear worksheet,
 * reading its settings from XML and writing rows back on refresh. ReadXML builds an instance from
 * a QueryTable element's attributes, its Parameter children and its RefreshInfo column layout.
 * SerializeToWorksheet then finds the target name with GetNamedRange, reads a DataTable through
 * TableReader, and resizes the named block with AdjustRange. AdjustRange uses the insert, delete,
 * fill and clear helpers according to RefreshStyle, and each helper redefines the name through
 * RecreateQueryTableName. The cells are then filled column by column, guided by the ColumnInfo
 * list.
 */
using System;
using System.Xml;
using System.Data;
using System.Globalization;
using System.Diagnostics;
using System.Collections.Generic;

using SpreadsheetGear;
using IName = SpreadsheetGear.IName;
using SpreadsheetGear.Data;

using TalmeVio.Model;
using TalmeVio.Web.Mvc;
using TalmeVio.Web.Mvc.Model;
using PasteType = SpreadsheetGear.PasteType;
using PasteOperation = SpreadsheetGear.PasteOperation;

namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// Web-side query table that overrides the model's settings with plain auto-properties and adds
    /// the worksheet read and write logic; the debugger shows it by Name.
    /// </summary>
    [DebuggerDisplay("{Name}")]
    public class QueryTable : TalmeVio.Model.QueryTable
    {
        /// <summary>
        /// Raw connection string as given; setting it also rebuilds DbConnection when non-empty.
        /// </summary>
        private string m_connection = null;
        /// <summary>
        /// Starts as XODBCQuery and changes only when ReadXML finds a QueryType attribute, since
        /// QueryType has no setter.
        /// </summary>
        private TalmeVio.Model.QueryTableQueryType _queryType = QueryTableQueryType.XODBCQuery;
        /// <summary>
        /// The destination and result-range fields have only getters outside this class, so ReadXML
        /// is the one place they are assigned; destination row and column always take the same
        /// value as the result-range row and column.
        /// </summary>
        private int _destinationColumn = 0;
        private int _destinationRow = 0;
        private int _resultRangeColumn = 0;
        private int _resultRangeRow = 0;
        /// <summary>
        /// Result-range size in cells, used by GetResultRange to compute the far corner.
        /// </summary>
        private int _resultRangeColumns = 0;
        private int _resultRangeRows = 0;

        /// <summary>
        /// Size of the block written by the last SerializeToWorksheet, including header row and
        /// row-number column; both are -1 if no table was available.
        /// </summary>
        private int m_Columns = 0;
        private int m_Rows = 0;

        /// <summary>
        /// Holds the table between the database read and the cell writes inside
        /// SerializeToWorksheet; the finally block there resets it to null.
        /// </summary>
        private DataTable m_dataTable = null;
        /// <summary>
        /// Column layout from the RefreshInfo element, in sheet column order; the index of each
        /// entry is the column offset inside the result range.
        /// </summary>
        private List<ColumnInfo> m_columnInfos = new List<ColumnInfo>();

        /// <summary>
        /// The Parameters property casts base.Parameters to QueryTableParameterCollection, so it
        /// must be set here before any use; the range names start empty so GetNamedRange skips
        /// those lookups until ReadXML fills them.
        /// </summary>
        public QueryTable() : base()
        {
            base.Parameters = new QueryTableParameterCollection(this);
            ResultRangeName = "";
            ReferenceRangeName = "";
        }

        /// <summary>
        /// Searches only the sheet's own Names collection and returns the first name equal to
        /// nameString, either exactly or after stripping a sheet qualifier.
        /// </summary>
        private bool TryGetName(IWorksheet sheet, string nameString, out IName name)
        {
            foreach (IName n in sheet.Names)
            {
                // Exact Match
                if (n.Name == nameString)
                {
                    name = n;
                    return true;
                }

                // Case where excel put table qualifier on to name and query table doesn't expect it such as from the Options Pane.
                if (n.Name.StartsWith(sheet.Name + "!") || n.Name.StartsWith("'" + sheet.Name + "'!"))
                {
                    // Keeps the text after the first '!', e.g. "'Q Data'!Orders" becomes "Orders".
                    string checkName = n.Name.Substring(n.Name.IndexOf('!') + 1);

                    // Also accepts the form with spaces changed to underscores, so a nameString of
                    // "My Table" matches a stored "My_Table".
                    if (checkName == nameString || checkName == nameString.Replace(' ', '_'))
                    {
                        name = n;
                        return true;
                    }
                }
            }

            // The out parameter must be assigned on every path, so the not-found case sets it to
            // null.
            name = null;
            return false;
        }

        /// <summary>
        /// Looks for a range, preferring it to be one that was created for the query table.
        /// </summary>
        public IName GetNamedRange(IWorksheet sheet)
        {
            IName name;

            // Lookup order is TableName, then ReferenceRangeName (both only for workbook
            // connections), then ResultRangeName, then Name; the first one found on the sheet
            // wins.
            if (Is2007WorkbookConnection && !string.IsNullOrEmpty(TableName) && TryGetName(sheet, TableName, out name)) { return name; }

            if (Is2007WorkbookConnection && !string.IsNullOrEmpty(ReferenceRangeName) && TryGetName(sheet, ReferenceRangeName, out name)) { return name; }

            // Empty names are skipped without searching, which is why the constructor sets these
            // to "".
            if (!string.IsNullOrEmpty(ResultRangeName) && TryGetName(sheet, ResultRangeName, out name)) { return name; }

            if (!string.IsNullOrEmpty(Name) && TryGetName(sheet, Name, out name)) { return name; }

            // ResultRangeRow and ResultRangeColumn are 0-based, the same indexes that sheet.Range expects.
            IRange rTarget = sheet.Range[ResultRangeRow, ResultRangeColumn];
            // Last resort: the first sheet name, in collection order, whose range covers the cell
            // at the stored result row and column.
            foreach (IName n in sheet.Names)
            {
                // Names that do not refer to a cell range, such as constants or formulas, have a
                // null RefersToRange and are passed over.
                if (n.RefersToRange != null)
                {
                    IRange rOther = n.RefersToRange.Intersect(rTarget);
                    if (rOther != null)
                    {
                        return n;
                    }
                }
            }

            // Null tells SerializeToWorksheet that there is nowhere to write, and it returns
            // without doing anything.
            return null;
        }

        /// <summary>
        /// These three names and the workbook-connection flag are set only by ReadXML and drive the
        /// lookup order in GetNamedRange.
        /// </summary>
        private string TableName { get; set; }
        private string ResultRangeName { get; set; }
        private string ReferenceRangeName { get; set; }
        private bool Is2007WorkbookConnection { get; set; }
        public bool DrivenByFormula { get; set; }

        /// <summary>
        /// Connection string; assigning it also creates DbConnection.
        /// </summary>
        public override string Connection
        {
            get
            {
                return m_connection;
            }
            set
            {
                m_connection = value;
                // A null or empty value updates the string but keeps any earlier DbConnection.
                if (!string.IsNullOrEmpty(m_connection))
                {
                    // Captures Name at the moment of assignment, so in ReadXML the value depends
                    // on whether the name attribute was read before the Connection attribute.
                    DbConnection = new QueryTableConnection(m_connection, Name);
                }
            }
        }

        /// <summary>
        /// Connection object used by SerializeToWorksheet for TableReader; it stays null until
        /// Connection is set to a non-empty string.
        /// </summary>
        public QueryTableConnection DbConnection { get; private set; }

        public override string Name { get; set; }

        public override string CommandText { get; set; }

        public override string Sql { get; set; }

        public override bool AdjustColumnWidth { get; set; }

        public override bool EnableEditing { get; set; }

        public override bool EnableRefresh { get; set; }

        public override bool BackgroundQuery { get; set; }

        public override bool FieldNames { get; set; }

        public override bool FillAdjacentFormulas { get; set; }

        public override bool MaintainConnection { get; set; } //Not used on server. No implementation for interaction with workbook.

        public override bool PreserveColumnInfo { get; set; }

        public override bool PreserveFormatting { get; set; }

        public override QueryTableCellInsertionMode RefreshStyle { get; set; }

        public override bool RefreshOnFileOpen { get; set; }

        public override bool RowNumbers { get; set; }

        public override bool SavePassword { get; set; } //Not used on server. No implementation for interaction with workbook.

        /// <summary>
        /// Read-only override; the value comes from the private field that ReadXML writes.
        /// </summary>
        public override QueryTableQueryType QueryType
        {
            get { return _queryType; }
        }

        public override int DestinationColumn
        {
            get { return _destinationColumn; }
        }

        public override int DestinationRow
        {
            get { return _destinationRow; }
        }

        /// <summary>
        /// Result-range position and size are 0-based cell indexes, as read from XML.
        /// </summary>
        public override int ResultRangeColumn
        {
            get { return _resultRangeColumn; }
        }

        public override int ResultRangeRow
        {
            get { return _resultRangeRow; }
        }

        public override int ResultRangeColumns
        {
            get { return _resultRangeColumns; }
        }

        public override int ResultRangeRows
        {
            get { return _resultRangeRows; }
        }

        /// <summary>
        /// Builds the block from the stored origin and size; e.g. row 2, column 1, 3 rows and 2
        /// columns give Cells[2,1,4,2].
        /// </summary>
        public override TalmeVio.Model.Range GetResultRange(TalmeVio.Model.Worksheet sheet)
        {
            // Like GetNamedRange, this passes ResultRangeRow and ResultRangeColumn to Cells
            // unchanged, without subtracting 1.
            return new Web.Mvc.Model.Range((WebBook)sheet.Workbook, (WebSheet)sheet,
                ((WebSheet)sheet).Worksheet.Cells[ResultRangeRow, ResultRangeColumn, ResultRangeRow + ResultRangeRows - 1, ResultRangeColumn + ResultRangeColumns - 1]);
        }

        /// <summary>
        /// Set by ReadXML when RefreshOnFileOpen is true; cleared after a successful
        /// SerializeToWorksheet.
        /// </summary>
        public bool IsDirty { get; set; }

        /// <summary>
        /// Hides the base property with the concrete collection type; the cast holds because the
        /// constructor installs that type.
        /// </summary>
        public new QueryTableParameterCollection Parameters
        {
            get { return (QueryTableParameterCollection)base.Parameters; }
        }


        /// <summary>
        /// Reports the width written by the last SerializeToWorksheet, not the XML result-range
        /// width.
        /// </summary>
        public int Columns
        {
            get
            {
                return m_Columns;
            }
        }

        public int Rows
        {
            get
            {
                return m_Rows;
            }
        }

        /// <summary>
        /// Resizes the named block to the new row and column counts according to RefreshStyle; each
        /// helper reads name.RefersToRange again, because an earlier step may have redefined the
        /// name.
        /// </summary>
        private void AdjustRange(IName name, int rows, int columns, WebSheet sheet)
        {
            IRange range = name.RefersToRange;

            // Formula columns just right of the block are counted once, before any change, and
            // move along with row changes.
            int extraColumns = FillAdjacentFormulas ? GetAdjacentFormulaColumnCount(range) : 0;

            // Shrinking: InsertDeleteCells removes the surplus rows and shifts cells up; the other
            // two styles only blank them, so the cells below stay where they are.
            if (range.RowCount > rows)
            {
                if (RefreshStyle == QueryTableCellInsertionMode.InsertDeleteCells)
                {
                    DeleteCells(name, range.RowCount - rows, extraColumns, TalmeVio.Collections.DeleteShiftDirection.Up, sheet);
                }
                else if (RefreshStyle == QueryTableCellInsertionMode.InsertEntireRows || RefreshStyle == QueryTableCellInsertionMode.OverwriteCells)
                {
                    // e.g. a 6-row block that now needs 3 rows clears its bottom 3 rows.
                    ClearRangeUp(name, range.RowCount - rows, extraColumns, sheet);
                }
            }
            else if (range.RowCount < rows)
            {
                // Growing: OverwriteCells writes over whatever lies below, InsertDeleteCells
                // shifts only the block's columns down, and InsertEntireRows inserts whole sheet
                // rows.
                if (RefreshStyle == QueryTableCellInsertionMode.OverwriteCells)
                {
                    FillFormatsAndContentsDown(name, rows, columns, extraColumns, sheet);
                }
                else if (RefreshStyle == QueryTableCellInsertionMode.InsertDeleteCells)
                {
                    InsertCellsDown(name, rows - range.RowCount, extraColumns, sheet);
                }
                else if (RefreshStyle == QueryTableCellInsertionMode.InsertEntireRows)
                {
                    InsertRowsColumns(name, rows - range.RowCount, extraColumns, TalmeVio.Collections.InsertShiftDirection.Down, sheet);
                }
            }

            // In OverwriteCells mode the column count is never changed; only the rows follow the
            // data.
            if (RefreshStyle != QueryTableCellInsertionMode.OverwriteCells)
            {
                if (range.ColumnCount > columns)
                {
                    // Extra formula columns are not included when columns are removed, so only the
                    // block's own rightmost columns go.
                    DeleteCells(name, range.ColumnCount - columns, 0, TalmeVio.Collections.DeleteShiftDirection.Left, sheet);
                }
                else if (range.ColumnCount < columns)
                {
                    // Uses range.ColumnCount from before any row change; the row helpers change
                    // only the row count, so the column difference is still correct.
                    InsertRowsColumns(name, columns - range.ColumnCount, extraColumns, TalmeVio.Collections.InsertShiftDirection.Right, sheet);
                }
            }
        }

        /// <summary>
        /// OverwriteCells growth: extends the block downward over existing cells, copying the first
        /// data row's contents and formats, and then redefines the name to the new height.
        /// </summary>
        private void FillFormatsAndContentsDown(IName name, int rows, int columns, int extraColumns, WebSheet sheet)
        {
            IRange range = name.RefersToRange;

            // FillDown copies the top row of this span, which starts at the first data row so the
            // header row is not repeated; e.g. with a header at row 10 and 8 rows needed, rows 11
            // to 17 are filled from row 11.
            sheet.Worksheet.Range[range.Row + (FieldNames ? 1 : 0), range.Column, range.Row + rows - 1, range.Column + range.ColumnCount + extraColumns - 1].FillDown();

            // Do this to make sure we keep the header unique otherwise the filldown performs a normal fill down which copies formatting incorrectly.
            sheet.CopyCells(range.Row + (FieldNames ? 1 : 0), range.Column, range.Row + (FieldNames ? 1 : 0), range.Column + range.ColumnCount + extraColumns - 1,
                range.Row + (FieldNames ? 1 : 0) + 1, range.Column, range.Row + rows - 1, range.Column + range.ColumnCount + extraColumns - 1,
                PasteType.AllExceptBorders, PasteOperation.None, false, false);

            // The increase is the new row count minus the old, e.g. 8 - 5 = 3.
            RecreateQueryTableName(name.Name, sheet, range, rows - range.RowCount, 0);
        }

        /// <summary>
        /// Counts the run of consecutive formula cells to the right of the block, checked on its
        /// first data row.
        /// </summary>
        private int GetAdjacentFormulaColumnCount(IRange qtRange)
        {
            int columns = 0;

            // Starts in the column just past the block's right edge, on the first row below any
            // header.
            IRange r = qtRange.Worksheet.Range[qtRange.Row + (FieldNames ? 1 : 0), qtRange.Column + qtRange.ColumnCount];

            // Count the number of columns with formulas immediately to the right of the query range
            while (r.HasFormula && r.TryOffset(1, Directions.Horizontal, out r))
                columns++;

            // A formula cell that cannot be moved past, such as the last column of the sheet, is
            // not counted, because TryOffset must succeed before the count goes up.
            return columns;
        }

        /// <summary>
        /// Reads the query result and writes it into the named block, resizing the block first;
        /// read errors become a message in the block's first cell, while size-limit errors are
        /// thrown to the caller.
        /// </summary>
        public void SerializeToWorksheet(IWorksheet worksheet, bool Requery, WebSheet sheet)
        {
            int rows = -1;
            int colOffset = 0;
            int rowOffset = 0;
            int columns = -1;

            // Without a name that refers to a range there is no target, so nothing is queried or
            // cleared.
            IName n = GetNamedRange(worksheet);
            IRange range = n?.RefersToRange;

            if (n == null || range == null)
            {
                return;
            }

            // Because the finally block below always resets m_dataTable to null, the table is read
            // again on every call in practice.
            if (m_dataTable == null | Requery)
            {
                try
                {
                    string conn = Connection;
                    if (DbConnection.PasswordApplied)
                    {
                        conn = DbConnection.ConnectionString;
                    }

                    // If Connection was never set, DbConnection is null and the exception from it
                    // is reported through the catch below like any other read failure.
                    TableReader tr = new TableReader(CommandText, DbConnection, Sql);
                    m_dataTable = tr.ReadTable(Parameters);
                }
                catch (Exception ex)
                {
                    // #8063 If connection is invalid you'll see an error in the spreadsheet rather than an exception being thrown.
                    string error = ex.Message;
                    // Clears only contents, so formatting survives, and then places the exception
                    // message in the top-left cell of the block.
                    range[0, 0, range.RowCount - 1, range.ColumnCount - 1].ClearContents();
                    range[0, 0].Value = error;

                    return;
                }
            }

            // The try exists for its finally, which drops the table on every exit; the size-limit
            // exceptions still reach the caller.
            try
            {
                if (RowNumbers)
                {
                    colOffset = 1;
                }
                if (FieldNames)
                {
                    rowOffset = 1;
                }

                // Old values are removed before resizing, so cells dropped from the block keep no
                // stale data.
                range.ClearContents();

                if (!PreserveFormatting)
                {
                    range.ClearFormats();
                }

                if (m_dataTable != null)
                {
                    // Width is the data columns plus one when RowNumbers is set; e.g. 4 data
                    // columns with row numbers give 5.
                    columns = m_dataTable.Columns.Count;
                    if (RowNumbers)
                    {
                        columns++;
                    }

                    rows = m_dataTable.Rows.Count;
                    // The height is never less than 2 data rows, then gains one for the header;
                    // e.g. an empty result with FieldNames gives 3, and 10 rows without FieldNames
                    // stay at 10.
                    if (rows <= 1)
                    {
                        rows = 2;
                    }
                    if (FieldNames)
                    {
                        rows++;
                    }

                    // Checks that the last needed row fits the workbook limit before anything is
                    // resized.
                    if (range.Row + rows - 1 > range.WorkbookSet.MaxRows)
                    {
                        throw new Exception("Too many rows");
                    }

                    if (range.Column + columns - 1 > range.WorkbookSet.MaxColumns)
                    {
                        throw new Exception("Too many columns");
                    }

                    // Resizing happens before any value is written, so the writes below land in
                    // the adjusted block.
                    AdjustRange(n, rows, columns, sheet);
                    // Re-reads the name's range after AdjustRange may have redefined it.
                    range = n.RefersToRange;

                    // Header names start after the row-number column, when there is one.
                    if (FieldNames)
                    {
                        for (int i = colOffset; i < columns && i - colOffset < m_dataTable.Columns.Count; ++i)
                        {
                            range[0, i].Value = m_dataTable.Columns[i - colOffset].ColumnName;
                        }
                    }

                    // used tracks data columns already placed, and colUsed tracks ColumnInfo slots
                    // already filled; the second pass below uses both.
                    bool[] used = new bool[m_dataTable.Columns.Count];

                    bool[] colUsed = new bool[m_columnInfos.Count];

                    // After this loop it holds the last ColumnInfo index, or -1 if there are none,
                    // so overflow columns go to the right of all known slots.
                    int lastUserCol = -1;
                    for (int c = 0; c < m_columnInfos.Count; ++c)
                    {
                        lastUserCol = c;
                        // User columns get no data in this pass and stay unmarked, so the overflow
                        // pass below can fill them.
                        if (!m_columnInfos[c].IsUser)
                        {
                            // Slot 0 becomes the row-number column, with numbers starting at 0 on
                            // the first data row.
                            if (RowNumbers && c == 0)
                            {
                                for (int r = 0; r < rows && r < m_dataTable.Rows.Count; ++r)
                                {
                                    range[r + rowOffset, c].Value = r;
                                }
                                // A named slot 0 stays unmarked, so it can still receive an
                                // overflow data column later.
                                if (m_columnInfos[0].Name == null)
                                {
                                    colUsed[c] = true;
                                }
                            }
                            else
                            {
                                // Takes the first data column whose name matches this slot,
                                // ignoring case; a slot with no name takes the first data column
                                // with a non-empty name.
                                for (int i = 0; i < m_dataTable.Columns.Count; ++i)
                                {
                                    if (!string.IsNullOrEmpty(m_dataTable.Columns[i].ColumnName))
                                    {
                                        // A name like "Amount" matches a slot named "AMOUNT",
                                        // since both sides are lowercased.
                                        if (!string.IsNullOrEmpty(m_columnInfos[c].Name) &&
                                            m_dataTable.Columns[i].ColumnName.ToLower() != m_columnInfos[c].Name.ToLower())
                                        {
                                            continue;
                                        }

                                        for (int r = 0; r < rows && r < m_dataTable.Rows.Count; ++r)
                                        {
                                            // Null and DBNull values leave the cell empty.
                                            if (m_dataTable.Rows[r][i] != null && m_dataTable.Rows[r][i] != System.DBNull.Value)
                                            {
                                                if (m_dataTable.Columns[i].DataType == typeof(string))
                                                {
                                                    // the next two lines make sure numerical strings a stored correctly
                                                    if (range[r + rowOffset, c].NumberFormatType == NumberFormatType.General)
                                                    {
                                                        // A General cell is switched to text format first,
                                                        // so a string such as "00123" is kept as text and
                                                        // not turned into a number.
                                                        range[r + rowOffset, c].NumberFormat = "@";
                                                    }
                                                    range[r + rowOffset, c].Value = m_dataTable.Rows[r][i];
                                                }
                                                else if (m_dataTable.Columns[i].DataType == typeof(System.DateTime))
                                                {
                                                    if (range[r + rowOffset, c].NumberFormatType == NumberFormatType.General)
                                                    {
                                                        // Only General cells get the Date format; cells
                                                        // already formatted keep their format.
                                                        range[r + rowOffset, c].NumberFormat = "Date";
                                                        range[r + rowOffset, c].Value = m_dataTable.Rows[r][i];
                                                    }
                                                    else
                                                    {
                                                        range[r + rowOffset, c].Value = m_dataTable.Rows[r][i];
                                                    }

                                                }
                                                else
                                                {
                                                    // try statement because for some reason Float will sit on top of a higher level exception that would not be caught.

                                                    try
                                                    {
                                                        // If assigning the raw value throws, the value's
                                                        // ToString is tried; if that also throws, the cell
                                                        // stays blank.
                                                        range[r + rowOffset, c].Value = m_dataTable.Rows[r][i];
                                                    }
                                                    catch
                                                    {
                                                        try
                                                        {
                                                            // try a toString IF that fails leave it blank.
                                                            range[r + rowOffset, c].Value = m_dataTable.Rows[r][i].ToString();
                                                        }
                                                        catch
                                                        {
                                                        }
                                                    }
                                                }
                                            }
                                            // The header cell is written again for each row, with
                                            // the same name each time.
                                            if (FieldNames)
                                            {
                                                range[0, c].Value = m_dataTable.Columns[i].ColumnName;
                                            }
                                        }

                                        // The break gives each slot at most one data column and
                                        // marks that data column as taken.
                                        used[i] = true;
                                        colUsed[c] = true;
                                        break;
                                    }
                                    else
                                    {
                                        // A data column with an empty name marks this slot as
                                        // taken without writing to it, and the search continues.
                                        colUsed[c] = true;
                                    }
                                }
                            }
                        }
                    }

                    // Overflow pass: every data column not yet placed goes to the first slot not
                    // marked in colUsed, or past the last slot; e.g. with no ColumnInfo entries,
                    // three data columns land in columns 0, 1 and 2.
                    for (int i = 0; i < m_dataTable.Columns.Count; ++i)
                    {
                        if (!used[i])
                        {
                            // Find unused user column index, mark it as used
                            int nextCol = -1;
                            // Unmarked slots include user columns and named slots that found no
                            // match, taken in left-to-right order.
                            for (int c = 0; c < m_columnInfos.Count; ++c)
                            {
                                if (!colUsed[c])
                                {
                                    nextCol = c;
                                    colUsed[c] = true;
                                    break;
                                }
                            }

                            // Each overflow column past the known slots takes the next column
                            // index to the right.
                            if (nextCol == -1)
                            {
                                nextCol = ++lastUserCol;
                            }

                            for (int r = 0; r < rows && r < m_dataTable.Rows.Count; ++r)
                            {
                                if (m_dataTable.Rows[r][i] != null && m_dataTable.Rows[r][i] != System.DBNull.Value)
                                {
                                    if (m_dataTable.Columns[i].DataType == typeof(string))
                                    {
                                        // Strings are written as formulas with a leading
                                        // apostrophe, which stores them as text whatever the cell
                                        // format.
                                        range[r + rowOffset, nextCol].Formula = "'" + m_dataTable.Rows[r][i]?.ToString();
                                    }
                                    else if (m_dataTable.Columns[i].DataType == typeof(System.DateTime))
                                    {
                                        // Overflow DateTime values get the Date format only in
                                        // General cells. A formatted cell keeps its format.
                                        if (range[r + rowOffset, nextCol].NumberFormatType == NumberFormatType.General)
                                        {
                                            range[r + rowOffset, nextCol].NumberFormat = "Date";
                                        }
                                        range[r + rowOffset, nextCol].Value = m_dataTable.Rows[r][i];
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // Array-typed values, such as binary data, are written
                                            // as empty strings.
                                            if (m_dataTable.Columns[i].DataType.IsArray == false)
                                            {
                                                range[r + rowOffset, nextCol].Value = m_dataTable.Rows[r][i];
                                            }
                                            else
                                            {
                                                range[r + rowOffset, nextCol].Value = "";
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            // It is not important
                                        }
                                    }
                                }

                                if (FieldNames)
                                {
                                    range[0, nextCol].Value = m_dataTable.Columns[i].ColumnName;
                                }
                            }

                            used[i] = true;
                        }
                    }
                }

                // Reached only when no exception was thrown, so a failed write leaves the previous
                // size and IsDirty unchanged.
                m_Columns = columns;
                m_Rows = rows;

                IsDirty = false;
            }
            finally
            {
                // Always drops the table, so the next call queries again even when Requery is
                // false.
                m_dataTable = null;
            }
        }

        /// <summary>
        /// InsertDeleteCells growth: inserts count rows below the block, over the block's width
        /// plus formula columns, pushing those cells down, then copies formats into the new rows
        /// and extends the name.
        /// </summary>
        private void InsertCellsDown(IName name, int count, int extraColumns, WebSheet sheet)
        {
            if (count <= 0)
            {
                return;
            }

            IRange range = name.RefersToRange;

            // PreserveColumnInfo selects UseBeforeValues for the inserted cells; otherwise the
            // handling is Automatic.
            sheet.InsertCells(range.Row + range.RowCount, range.Column, range.Row + range.RowCount + count - 1, range.Column + range.ColumnCount + extraColumns - 1,
                TalmeVio.Collections.InsertShiftDirection.Down, PreserveColumnInfo ? TalmeVio.Collections.InsertedValueHandling.UseBeforeValues : TalmeVio.Collections.InsertedValueHandling.Automatic);

            // Formats come from the row at range.Row plus the header offset plus 1 and are pasted
            // into every inserted row.
            sheet.CopyCells(range.Row + (FieldNames ? 1 : 0) + 1, range.Column, range.Row + (FieldNames ? 1 : 0) + 1, range.Column + range.ColumnCount + extraColumns - 1,
                range.Row + range.RowCount, range.Column, range.Row + range.RowCount + count - 1, range.Column + range.ColumnCount + extraColumns - 1, PasteType.Formats, PasteOperation.None, false, false);

            // The name grows by count rows; its origin and width are unchanged.
            RecreateQueryTableName(name.Name, sheet, range, count, 0);
        }

        /// <summary>
        /// Removes the last count rows (direction Up) or columns (direction Left) of the block and
        /// shifts cells to close the gap; a request that would leave no row or column is ignored.
        /// </summary>
        private void DeleteCells(IName name, int count, int extraColumns, TalmeVio.Collections.DeleteShiftDirection direction, WebSheet sheet)
        {
            if (count <= 0)
            {
                return;
            }

            IRange range = name.RefersToRange;

            if (direction == TalmeVio.Collections.DeleteShiftDirection.Up)
            {
                // At least one row must remain; e.g. a 4-row block accepts a count of at most 3.
                if (count > range.RowCount - 1)
                {
                    return;
                }

                // Deletes the bottom count rows across the block's width plus formula columns and
                // shifts cells up from below.
                sheet.DeleteCells(range.Row + range.RowCount - count, range.Column, range.Row + range.RowCount - 1, range.Column + range.ColumnCount + extraColumns - 1, TalmeVio.Collections.DeleteShiftDirection.Up);

                RecreateQueryTableName(name.Name, sheet, range, -count, 0);
            }
            else
            {
                // The same rule for columns: at least one must remain.
                if (count > range.ColumnCount - 1)
                {
                    return;
                }

                // Deletes the rightmost count columns over the block's full height and shifts
                // cells left from beyond.
                sheet.DeleteCells(range.Row, range.Column + range.ColumnCount - count, range.Row + range.RowCount - 1, range.Column + range.ColumnCount - 1, TalmeVio.Collections.DeleteShiftDirection.Left);

                RecreateQueryTableName(name.Name, sheet, range, 0, -count);
            }
        }

        /// <summary>
        /// InsertEntireRows growth (direction Down) or column growth for non-overwrite styles
        /// (direction Right); extends the block and redefines the name.
        /// </summary>
        private void InsertRowsColumns(IName name, int count, int extraColumns, TalmeVio.Collections.InsertShiftDirection direction, WebSheet sheet)
        {
            // A count of 0 is not rejected here; AdjustRange calls this only for positive counts.
            if (count < 0)
            {
                return;
            }

            IRange range = name.RefersToRange;

            if (direction == TalmeVio.Collections.InsertShiftDirection.Down)
            {
                int end = 0;

                // Looks for the first occupied cell in the rows about to be covered, within the
                // block's own columns; end stays 0 if all are empty.
                for (int r = range.Row + range.RowCount; r < (range.Row + range.RowCount + count); r++)
                {
                    for (int c = range.Column; c < (range.Column + range.ColumnCount); c++)
                    {
                        if (range.Worksheet.Cells[r, c].ValueType != SpreadsheetGear.ValueType.Empty)
                        {
                            end = r;
                            break;
                        }
                    }
                    if (end != 0)
                    {
                        break;
                    }
                }

                // end is 0 only when nothing was found, since every scanned row lies below the
                // block's first row; if the rows below are empty, no rows are inserted and they
                // are simply covered.
                if (end > 0)
                {
                    // Passes end - 1 and range.Row + range.RowCount + count - 2 as the row
                    // arguments to InsertRows.
                    sheet.InsertRows(end - 1, range.Row + range.RowCount + count - 2, TalmeVio.Collections.InsertedValueHandling.Automatic);
                }

                // The errors in the inserted rows are cleared out on the next update using the update mechanism, so there is no need to worry about the ones not caught here (copy before drop).
                sheet.CopyCells(range.Row + (FieldNames ? 1 : 0) + 1, range.Column, range.Row + (FieldNames ? 1 : 0) + 1, range.Column + range.ColumnCount + extraColumns - 1,
                    range.Row + range.RowCount, range.Column, range.Row + range.RowCount + count - 1, range.Column + range.ColumnCount + extraColumns - 1, PasteType.Formats, PasteOperation.None, false, false);

                // Copies cell information from the block's last row into every new row, across the
                // block's width plus formula columns.
                sheet.CopyCellInfo(
                    range.Row + range.RowCount - 1,
                    range.Column,
                    range.Row + range.RowCount - 1,
                    range.Column + range.ColumnCount + extraColumns - 1,
                    range.Row + range.RowCount,
                    range.Column,
                    range.Row + range.RowCount + count - 1,
                    range.Column + range.ColumnCount + extraColumns - 1);

                RecreateQueryTableName(name.Name, sheet, range, count, 0);
            }
            else
            {
                // Inserts whole columns just right of the block; UseBeforeValues is passed here
                // whatever PreserveColumnInfo says.
                sheet.InsertColumns(range.Column + range.ColumnCount, range.Column + range.ColumnCount + count - 1, TalmeVio.Collections.InsertedValueHandling.UseBeforeValues);

                RecreateQueryTableName(name.Name, sheet, range, 0, count);
            }
        }

        /// <summary>
        /// Adds a workbook-level name with the given text that refers to the old origin with the
        /// adjusted size in R1C1 style; the height is never below 2 rows. E.g. origin (4,1) with 5
        /// rows, 3 columns and an increase of -3 gives 2 rows and "='Q''1'!R5C2:R6C4" on a sheet
        /// named Q'1, with the quote doubled.
        /// </summary>
        private void RecreateQueryTableName(string nameName, WebSheet sheet, IRange oldRange, int rowCountIncrease, int columnCountIncrease)
        {
            // Create a new name for the new range
            ((ISheet)sheet.Worksheet).Workbook.Names.Add(nameName,
                string.Format(CultureInfo.InvariantCulture, "='{0}'!{1}", sheet.Name.Replace("'", "''"),
                BuildR1C1String(oldRange.Row, oldRange.Column, Math.Max(oldRange.RowCount + rowCountIncrease, 2), oldRange.ColumnCount + columnCountIncrease)),
                ReferenceStyle.R1C1);
        }

        /// <summary>
        /// Turns a 0-based origin and size into a 1-based R1C1 area; e.g. (0,0,3,2) gives
        /// "R1C1:R3C2".
        /// </summary>
        private string BuildR1C1String(int row, int column, int rows, int columns)
        {
            column++;
            row++;

            return "R" + row.ToString() + "C" + column.ToString() + ":R" + (row + rows - 1).ToString() + "C" + (column + columns - 1).ToString();
        }

        /// <summary>
        /// This method clears up cells when the size of the returned data shrinks.
        /// </summary>
        private void ClearRangeUp(IName name, int count, int extraColumns, WebSheet sheet)
        {
            // Blanks the bottom count rows' contents while keeping their formats and the cells'
            // positions, then shrinks the name.
            if (count <= 0)
            {
                return;
            }

            IRange range = name.RefersToRange;

            // At least one row must remain, as in DeleteCells.
            if (count > range.RowCount - 1)
            {
                return;
            }

            // Covers the block's width plus formula columns, so adjacent formulas in the removed
            // rows are cleared too.
            sheet.Worksheet.Cells[range.Row + range.RowCount - count, range.Column, range.Row + range.RowCount - 1, range.Column + range.ColumnCount + extraColumns - 1].ClearContents();

            RecreateQueryTableName(name.Name, sheet, range, -count, 0);
        }

        /// <summary>
        /// Builds a query table from a reader positioned on a QueryTable element; returns null when
        /// the element has no name attribute or when any step throws, after logging the error.
        /// </summary>
        public static QueryTable ReadXML(XmlReader reader)
        {
            QueryTable qt = new QueryTable();
            bool namePresent = false;

            try
            {
                // Any other element is not read at all, and since no name is set the result is
                // null.
                if (reader.LocalName == "QueryTable")
                {
                    while (reader.MoveToNextAttribute())
                    {
                        switch (reader.Name)
                        {
                            case "name":
                                qt.Name = reader.Value;
                                namePresent = true;
                                break;

                            case "Connection":
                                // Attribute order matters: Connection builds DbConnection with the
                                // current Name, which is still null if the name attribute comes
                                // later.
                                qt.Connection = reader.Value;
                                break;

                            case "CommandText":
                                qt.CommandText = reader.Value;
                                break;

                            case "FieldNames":
                                qt.FieldNames = System.Convert.ToBoolean(reader.Value);
                                break;

                            case "QueryType":
                                // Enum attributes are stored as integers and cast without a range
                                // check.
                                qt._queryType = (QueryTableQueryType)System.Convert.ToInt32(reader.Value);
                                break;

                            case "RefreshStyle":
                                qt.RefreshStyle = (QueryTableCellInsertionMode)System.Convert.ToInt32(reader.Value);
                                break;

                            case "RefreshOnFileOpen":
                                qt.RefreshOnFileOpen = System.Convert.ToBoolean(reader.Value);
                                // Refresh-on-open marks the table dirty so a later refresh knows
                                // to run it.
                                if (qt.RefreshOnFileOpen) qt.IsDirty = true;
                                break;

                            case "ResultRangeColumn":
                                // Destination and result origin always receive the same value;
                                // boolean attributes use Convert.ToBoolean, so a value like "1"
                                // throws and the whole read returns null.
                                qt._resultRangeColumn = qt._destinationColumn = System.Convert.ToInt32(reader.Value);
                                break;

                            case "ResultRangeRow":
                                qt._resultRangeRow = qt._destinationRow = System.Convert.ToInt32(reader.Value);
                                break;

                            case "ResultRangeColumns":
                                qt._resultRangeColumns = System.Convert.ToInt32(reader.Value);
                                break;

                            case "ResultRangeRows":
                                qt._resultRangeRows = System.Convert.ToInt32(reader.Value);
                                break;

                            case "SQL":
                                qt.Sql = System.Convert.ToString(reader.Value);
                                break;

                            case "AdjustColumnWidth":
                                qt.AdjustColumnWidth = System.Convert.ToBoolean(reader.Value);
                                break;

                            case "RowNumbers":
                                qt.RowNumbers = System.Convert.ToBoolean(reader.Value);
                                break;

                            case "FillAdjacentFormulas":
                                qt.FillAdjacentFormulas = System.Convert.ToBoolean(reader.Value);
                                break;

                            case "PreserveFormatting":
                                qt.PreserveFormatting = System.Convert.ToBoolean(reader.Value);
                                break;
                            case "WorksheetConnection":
                                qt.Is2007WorkbookConnection = System.Convert.ToBoolean(reader.Value);
                                break;
                            case "TableXMLName":
                                qt.ReferenceRangeName = System.Convert.ToString(reader.Value);
                                break;
                            case "TableName":
                                qt.TableName = System.Convert.ToString(reader.Value);
                                break;
                            case "ResultRangeName":
                                qt.ResultRangeName = System.Convert.ToString(reader.Value);
                                break;
                            case "DrivenByFormula":
                                qt.DrivenByFormula = System.Convert.ToBoolean(reader.Value);
                                break;
                        }
                    }

                    // Now process the sub-elements.
                    reader.Read();

                    // The Parameters child is optional; when present it replaces any existing
                    // parameters.
                    if (reader.LocalName == "Parameters")
                    {
                        reader.Read();
                        qt.Parameters.Clear();
                        // Each Parameter is read only from its attributes; one with a missing or
                        // empty Name is dropped.
                        while (reader.LocalName == "Parameter")
                        {
                            QueryTableParameter qtp = new QueryTableParameter();

                            while (reader.MoveToNextAttribute())
                            {
                                switch (reader.Name)
                                {
                                    case "Name":
                                        qtp.Name = reader.Value;
                                        break;
                                    case "DataType":
                                        qtp.DataType = (QueryTableParameterDataType)System.Convert.ToInt32(reader.Value);
                                        break;
                                    case "Type":
                                        qtp.SetType((QueryTableParameterType)System.Convert.ToInt32(reader.Value));
                                        break;
                                    case "PromptString":
                                        qtp.SetPromptString(reader.Value);
                                        break;
                                    case "RefreshOnChange":
                                        qtp.RefreshOnChange = System.Convert.ToBoolean(reader.Value);
                                        break;
                                    case "SourceRange":
                                        qtp.SetSourceRangeAddress(reader.Value);
                                        break;
                                    case "Value":
                                        qtp.Value = reader.Value;
                                        break;
                                }
                            }

                            if (!string.IsNullOrEmpty(qtp.Name))
                            {
                                qt.Parameters.Add(qtp);
                            }

                            // Moves from the last attribute to the next node, which ends the loop
                            // once it is no longer a Parameter.
                            reader.Read();
                        }

                        // The reader stops advancing whenever it reaches a node named Querytables,
                        // so the parent element is left for the caller.
                        if (reader.LocalName != "Querytables")
                        {
                            reader.Read();
                        }
                    }

                    // RefreshInfo always runs before the final Read, so the column list is cleared
                    // even when no RefreshInfo element follows.
                    if (reader.LocalName != "Querytables")
                    {
                        ReadRefreshInfo(reader, qt);
                    }

                    if (reader.LocalName != "Querytables")
                    {
                        reader.Read();
                    }
                }

                // A name is required; without one the table cannot be matched to a sheet name and
                // is discarded.
                if (namePresent == false)
                {
                    return null;
                }

                return qt;
            }
            catch (LoggedException e)
            {
                // Already-wrapped errors are logged as they are; other exceptions are wrapped
                // first, and both cases return null.
                e.LogException();
                return null;
            }
            catch (Exception e)
            {
                new LoggedException(e).LogException();
                return null;
            }
        }

        /// <summary>
        /// Replaces the column layout with the ColumnInfo entries of a RefreshInfo element and
        /// leaves the reader after its end tag.
        /// </summary>
        private static void ReadRefreshInfo(XmlReader reader, QueryTable qt)
        {
            // Cleared first, so a missing RefreshInfo leaves an empty layout and
            // SerializeToWorksheet places every data column by the overflow rules.
            qt.m_columnInfos.Clear();

            if (reader.LocalName == "RefreshInfo")
            {
                reader.Read();

                bool finished = false;

                // Loops until the RefreshInfo end tag; unknown elements are skipped as whole
                // subtrees.
                while (!finished)
                {
                    switch (reader.LocalName)
                    {
                        case "RefreshInfo":
                            finished = true;
                            reader.Read();
                            break;

                        case "NextId":
                            // NextId is consumed so the reader moves past it; its value is not
                            // kept.
                            reader.ReadElementContentAsInt();
                            break;

                        case "ColumnInfo":
                            {
                                // Reads child elements until the ColumnInfo end tag, which adds
                                // the entry in document order.
                                ColumnInfo colInfo = new ColumnInfo();
                                reader.Read();

                                while (true)
                                {
                                    if (reader.LocalName == "ColumnInfo")
                                    {
                                        // An entry without a Name is treated as a user column, so
                                        // the first mapping pass leaves it empty.
                                        if (colInfo.Name == null)
                                            colInfo.IsUser = true;
                                        qt.m_columnInfos.Add(colInfo);
                                        reader.Read();
                                        break;
                                    }

                                    if (reader.LocalName == "Id")
                                    {
                                        // The Id is read as a long and cast to int.
                                        colInfo.Id = (int)reader.ReadElementContentAsLong();
                                    }
                                    else if (reader.LocalName == "Name")
                                    {
                                        colInfo.Name = reader.ReadElementContentAsString();
                                    }
                                    else if (reader.LocalName == "User")
                                    {
                                        colInfo.IsUser = true;
                                        reader.Read();
                                    }
                                    else if (reader.LocalName == "FillDown")
                                    {
                                        colInfo.FillStyle = true;
                                        reader.Read();
                                    }
                                    else
                                    {
                                        // Unrecognised children and text are stepped over one node
                                        // at a time.
                                        reader.Read();
                                    }
                                }
                            }
                            break;

                        default:
                            // Skip moves past the whole subtree of an unknown element.
                            reader.Skip();
                            break;
                    }
                }
            }
        }

    }

    /// <summary>
    /// One column slot from RefreshInfo; its position in the list is its column offset inside the
    /// result range.
    /// </summary>
    public class ColumnInfo
    {
        public int Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// User slots are never matched by name; they receive only data columns that found no named
        /// slot.
        /// </summary>
        public bool IsUser { get; set; }

        /// <summary>
        /// Set when the column's XML has a FillDown element.
        /// </summary>
        public bool FillStyle { get; set; }
    }
}
