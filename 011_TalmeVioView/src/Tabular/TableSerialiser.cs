/*
 * Turns a table's query into cells on a sheet. Serialise first calls OnBeforeSerialise, which by
 * default clears the table's areas. SerialiseToSheet then builds a chain of rowset handlers with
 * CreateHandler, runs the table's query through it and copies the collected columns into the
 * table. It converts the rows to a value array through the display helper, moves the neighbouring
 * cells and writes the values and client calculation formulae. After that Serialise writes the
 * where area, formats the table, updates charts and named ranges and sets the refresh formula. The
 * display helper and the previous data area are shared state that CreateHandler and
 * SerialiseToSheet must set before the later steps read them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.View.Tabular
{
    /// <summary>
    /// Base of the tabular serialisers: runs the table's query through a chain of rowset handlers,
    /// writes the where clause, headers, rows and client calculations into the table's range and
    /// formats the result. Subclasses supply the sheet-specific formatting.
    /// </summary>
    public abstract class TableSerialiser : SerialiserBase
    {
        /// <summary>Creates the serialiser that suits the host (Excel, web) for a table on a sheet.</summary>
        public delegate TableSerialiser CreateInstance(Worksheet sheet, Table tbl);

        protected DataEngine _de;
        protected Workbook _book;
        protected Worksheet _sheet;
        protected Table _tbl;
        protected TableDisplayHelper _displayHelper;
        /// <summary>
        /// Holds the array last written by SerialiseToSheet; it is protected so subclasses can read
        /// the values after writing.
        /// </summary>
        protected object[,] valuesToInsert;

        /// <summary>
        /// Captured at the start of SerialiseToSheet, before the query runs and the columns are
        /// recalculated, so ShiftCells can compare the old data area with the new one.
        /// </summary>
        private Rectangle _prevDataArea;
        /// <summary>
        /// These three sizes are only set through ConfigureTemplateSerialiser.
        /// </summary>
        private int _templateSpacerColumnWidth;
        private double _templateChartColumnWidth;
        private int _templateChartRowHeight;

        /// <summary>
        /// WriteHeaders is set through its setter; _displayHelper is still null here, so only the
        /// backing field changes. MaxTextLength is handed unchanged to the collecting handler in
        /// CreateHandler.
        /// </summary>
        public TableSerialiser(DataEngine de, Workbook book, Worksheet sheet, Table tbl)
        {
            _de = de;
            _book = book;
            _sheet = sheet;
            _tbl = tbl;
            WriteHeaders = true;
            MaxTextLength = -1;
        }

        protected override IGuidObject GuidObject => _tbl;

        public Workbook Workbook => _book;
        public Worksheet Worksheet => _sheet;
        public Table Table => _tbl;
        public DataEngine DataEngine => _de;

        /// <summary>Whether the header row is written; passed on to the display helper when it exists.</summary>
        public bool WriteHeaders
        {
            get => _writeHeaders;
            // Pushing the value to an existing helper keeps it in step between runs; CreateHandler
            // also copies it when it creates a new helper, so the order of setting makes no
            // difference.
            set
            {
                _writeHeaders = value;
                if (_displayHelper != null)
                    _displayHelper.WriteHeaders = value;
            }
        }
        private bool _writeHeaders;

        /// <summary>
        /// Copied to the display helper each time CreateHandler runs.
        /// </summary>
        public int? MaxRow { get; set; }
        public int MaxTextLength { get; set; }
        public bool LocalizeFormulae { get; set; }
        /// <summary>
        /// When true, SerialiseToSheet passes no pager, so no paging handler is added to the chain.
        /// </summary>
        public bool IgnorePagers { get; set; }
        public Pager.PagerRenderTypes RenderType { get; set; }

        /// <summary>The workbook culture's short date pattern as a spreadsheet number format.</summary>
        protected string DefaultDateFormat => NumberFormatConvertor.ConvertDotNetDateTimeFormatStringToExcel(_book.CurrentCulture.DateTimeFormat.ShortDatePattern, _book.CurrentCulture);

        /// <summary>Sets the sizes used for business table template spacer and in-cell chart columns.</summary>
        public void ConfigureTemplateSerialiser(int spacerColumnWidth, double chartColumnWidth, int chartRowHeight)
        {
            _templateSpacerColumnWidth = spacerColumnWidth;
            _templateChartColumnWidth = chartColumnWidth;
            _templateChartRowHeight = chartRowHeight;
        }

        #region Formatting supplied by the host

        /// <summary>
        /// FormatTable calls OnFormatRangeBegin before the per-column number formats and
        /// OnFormatRangeEnd after them.
        /// </summary>
        protected abstract void OnFormatRangeBegin();
        protected abstract void OnFormatRangeEnd();
        protected abstract void FormatRange(Rectangle oRect, Range CellFmtSource);
        protected abstract void FormatRange(Rectangle oRect, CellFormat CellFmt);
        protected abstract void FormatRangeAlternate(Rectangle oRect, Range CellFmtSource, TableDisplayHelper displayHelper, bool even);
        protected abstract void UpdateTableCharts();

        #endregion

        #region Query specific hooks

        /// <summary>Null when the query needs no preparation; otherwise disposing restores the query.</summary>
        public virtual IDisposable PrepareQueryForSerialisation() => null;

        /// <summary>Caption and member text for each filter shown in the where area.</summary>
        protected virtual List<Tuple<string, string>> GetWhereClauseText() => new List<Tuple<string, string>>();

        /// <summary>Number format for a column's data, or null to leave it alone.</summary>
        protected virtual string GetColumnFormatString(RowsetColumn column) => null;

        /// <summary>A query whose first column gives the order of pivoted columns, or null.</summary>
        protected virtual ITableQuery GetPivotColumnOrderQuery() => null;

        /// <summary>
        /// Returning null leaves column adjustment out of the chain; the argument is the handler
        /// the adjuster must forward to.
        /// </summary>
        protected virtual ColumnAdjustingRowsetReaderHandler CreateColumnAdjuster(RowsetReaderHandler ret) => null;

        /// <summary>
        /// Setting cancelled to true makes Serialise return before any data is read.
        /// </summary>
        protected virtual void OnBeforeSerialise(out bool cancelled)
        {
            ClearTable();
            cancelled = false;
        }

        protected virtual void OnAfterData()
        {
        }

        #endregion

        /// <summary>
        /// Builds the handler chain: paging, then pivoting, column adjustment and drilling, ending in
        /// the handler that collects the rows for the sheet.
        /// </summary>
        protected virtual RowsetReaderHandler CreateHandler(Pager pager,
            out RowsetReaderPivotAtColumnHandler pivotHandler,
            out PagingReaderHandler pagingHandler,
            out DrillHandler drillHandler,
            out ColumnAdjustingRowsetReaderHandler fieldAdjustHandler,
            out TableSerialiserHandler serialiser)
        {
            // A new helper is created on every call, and SerialiseToSheet relies on it having been
            // set by the time the rows are shaped.
            _displayHelper = CreateTableDisplayHelper();
            _displayHelper.WriteHeaders = WriteHeaders;
            _displayHelper.MaxRow = MaxRow;

            // The collecting handler depends on the template: plain tables get the basic handler,
            // and template tables get the compact variant only in compact layout.
            if (!_tbl.HasBusinessTableTemplate)
                serialiser = new TableSerialiserHandler(_book.CurrentCulture, _sheet, _tbl);
            else if (_tbl.Layout == MultidimensionalLayouts.Compact)
                serialiser = new BusinessTableTemplateCompactSerialiserHandler(_book.CurrentCulture, _sheet, _tbl);
            else
                serialiser = new BusinessTableTemplateSerialiserHandler(_book.CurrentCulture, _sheet, _tbl);
            serialiser.UseApostropheInFrontOfStrings = _tbl.UseApostropheInFrontOfStrings;
            serialiser.MaxTextLength = MaxTextLength;
            serialiser.LocalizeFormulae = LocalizeFormulae;

            // The chain is built backwards: each wrapper receives the previous handler as its
            // next. Rows therefore flow through paging, pivoting, column adjustment and drilling,
            // and finally reach the collecting handler.
            RowsetReaderHandler ret = serialiser;

            drillHandler = null;
            if (_tbl.RelationalDrillInfo.AllowDrilling)
                ret = drillHandler = new DrillHandler(_tbl, ret);

            fieldAdjustHandler = CreateColumnAdjuster(ret);
            if (fieldAdjustHandler != null)
                ret = fieldAdjustHandler;

            pivotHandler = null;
            if (_tbl.PivotInfo.Enabled)
            {
                pivotHandler = new RowsetReaderPivotAtColumnHandler(ret, _book.CurrentCulture);
                if (_tbl.PivotInfo.UseFieldName)
                    pivotHandler.PivotAtFieldName = _tbl.PivotInfo.FieldName;
                else
                    pivotHandler.PivotAtIndex = _tbl.PivotInfo.Index;
                pivotHandler.ShowAllPivotQueryColumns = _tbl.PivotInfo.ShowAllPivotQueryColumns;
                pivotHandler.ShowOnlyPivotQueryColumns = _tbl.PivotInfo.ShowOnlyPivotQueryColumns;
                // The order query runs at once, while the chain is being built, and collects the
                // first column of each row in read order.
                var orderQuery = GetPivotColumnOrderQuery();
                if (orderQuery != null)
                {
                    var order = new List<object>();
                    _de.ExecuteDataReader(orderQuery, r => { while (r.Read()) order.Add(r.GetValue(0)); });
                    pivotHandler.PivotColumnOrder = order.ToArray();
                }
                ret = pivotHandler;
            }

            // Paging is wrapped last, so it is outermost and sees the rows before pivoting does.
            pagingHandler = null;
            if (pager != null)
            {
                pagingHandler = new PagingReaderHandler(ret) { Paging = pager };
                ret = pagingHandler;
            }

            return ret;
        }

        /// <summary>
        /// The first matching case wins. For example, a transposed table with a business template
        /// gets the template helper, not the transpose helper.
        /// </summary>
        private TableDisplayHelper CreateTableDisplayHelper()
        {
            if (_tbl.HasBusinessTableTemplate)
                return new BusinessTableTemplateDisplayHelper(_de, _tbl, _sheet);
            if (_tbl.Transpose)
                return new TransposeTableDisplayHelper(_tbl, _sheet);
            if (_tbl.ColumnDisplayInfo.Enabled)
                return new ColumnAsRowHeaderTableDisplayHelper(_tbl, _sheet);
            if (_tbl.RelationalDrillInfo.AllowDrilling)
                return new DrillableDisplayHelper(_tbl, _sheet);
            return new TableDisplayHelper(_tbl, _sheet);
        }

        /// <summary>
        /// Clears, reads and writes the table, then formats it and records its areas, names and
        /// refresh formula.
        /// </summary>
        public virtual void Serialise()
        {
            OnBeforeSerialise(out bool cancelled);
            if (cancelled)
                return;

            // The paged flag is discarded here because Serialise does not use it.
            SerialiseToSheet(out cancelled, out _);
            if (cancelled)
                return;

            // The table is marked as executed only when neither hook cancelled the run.
            _tbl.HasBeenExecuted = true;
            _tbl.StoreLastSerialiseInfo();

            OnAfterData();

            InsertWhereClause();
            FormatTable();
            UpdateTableCharts();
            SetupNamedRanges();

            // Repeater sheets get no refresh formula.
            if (!_sheet.IsRepeater)
                _book.SetRefreshFormula("table", _tbl);
        }

        protected virtual void SerialiseToSheet(out bool cancelled, out bool paged)
        {
            cancelled = false;
            _prevDataArea = _tbl.DataArea;

            // The pager is looked up for the table's rows axis.
            var pager = IgnorePagers ? null : _book.FindPagerForReport(_tbl, Axes.Rows);
            var handler = CreateHandler(pager, out _, out var pagingHandler, out _, out _, out var tsh);
            // The query runs through the whole chain, and tsh ends up holding the collected
            // columns, rows and cell formats.
            _de.ExecuteQueryReader(_tbl.Query, handler);
            paged = pagingHandler != null;

            // Query and display columns are both replaced with the same collected columns before
            // RecalcColumns, which the later steps read.
            _tbl.QueryColumns.Clear();
            _tbl.QueryColumns.AddRange(tsh.Columns);
            _tbl.DisplayColumns.Clear();
            _tbl.DisplayColumns.AddRange(tsh.Columns);
            _tbl.RecalcColumns();
            _tbl.SpreadsheetDataCount = tsh.RowCount;

            // The helper shapes the raw rows into the sheet layout, for example transposed or with
            // row headers.
            valuesToInsert = _displayHelper.GetValuesToInsert(tsh.Columns, tsh.Rows);
            // Moving the cells before writing keeps the new values from landing on content that
            // sits beside the old table.
            ShiftCells(valuesToInsert);
            InsertIntoSheet(valuesToInsert);
            _displayHelper.ApplyCellFormats(_tbl.DataArea, tsh.CellFormats);
            // Formulae are written after the values so they overwrite the calculated columns'
            // cells in the data area.
            InsertCalculations();
        }

        /// <summary>Moves the cells around the table so that its new size fits.</summary>
        protected virtual void ShiftCells(object[,] vals)
        {
            ShiftCells(_sheet, _tbl, _prevDataArea, _tbl.DataArea, 0, 0);
        }

        /// <summary>Writes the values at the table position.</summary>
        protected void InsertIntoSheet(object[,] vals)
        {
            // An empty or zero-sized array writes nothing.
            if (vals == null || vals.GetLength(0) == 0 || vals.GetLength(1) == 0)
                return;

            Point p = _tbl.TablePosition;
            // Rectangle is (column, row, width, height), so a 3-row by 2-column array at (4, 10)
            // covers width 2 and height 3.
            var rng = _sheet.RangeFromRectangle(new Rectangle(p.X, p.Y, vals.GetLength(1), vals.GetLength(0)));
            rng.Value = vals;
        }

        /// <summary>
        /// Fills each client calculation column with a formula per row, the column references
        /// replaced by the cells of that row.
        /// </summary>
        private void InsertCalculations()
        {
            var cols = _tbl.SpreadsheetColumns;
            // Transposed tables get no calculation formulae, because the per-row layout below
            // assumes one record per row.
            if (cols == null || _tbl.Transpose)
                return;

            Rectangle data = _tbl.DataArea;
            foreach (var calcCol in cols.OfType<Table.CalculatedRowsetColumn>())
            {
                // Calculations are matched to their columns by Guid; a missing calculation or an
                // empty formula leaves the column as written.
                var calc = _tbl.ClientCalculations.FirstOrDefault(c => c.Guid == calcCol.CalculationGuid);
                if (calc == null || string.IsNullOrEmpty(calc.Formula))
                    continue;

                var parts = ParseCalculation(calc.Formula);
                // One formula per data row. Take "{Sales} * 2" with Sales at column index 1 and
                // data at X=2, Y=5: row 0 becomes "=" plus the address of cell [5, 3], followed by
                // " * 2".
                for (int row = 0; row < data.Height; row++)
                {
                    var sb = new StringBuilder("=");
                    foreach (var part in parts)
                    {
                        if (part.PartType == FormulaPart.PartTypes.Text)
                        {
                            sb.Append(part.Value);
                            continue;
                        }
                        // A reference matches the first column whose field name or caption equals
                        // it; a name that matches no column becomes "#REF!".
                        int idx = cols.FindIndex(c => c.FieldName == part.Value || c.Caption == part.Value);
                        sb.Append(idx < 0 ? "#REF!" : _sheet.Cells[data.Y + row, data.X + idx].GetAddress(false, false));
                    }
                    // calcCol.Index counts from the data area's left edge, like idx above.
                    _sheet.Cells[data.Y + row, data.X + calcCol.Index].Formula = sb.ToString();
                }
            }
        }

        /// <summary>Writes each filter caption and its members beside each other in the where area.</summary>
        private void InsertWhereClause()
        {
            if (!_tbl.DisplayWhereArea)
                return;

            Rectangle labels = _tbl.WhereLabelArea;
            Rectangle members = _tbl.WhereMemberArea;
            var where = GetWhereClauseText();
            // Filters beyond the height of the label area are not written.
            for (int i = 0; i < where.Count && i < labels.Height; i++)
            {
                // The leading apostrophe makes the spreadsheet store caption and members as
                // literal text, never as a formula or a number.
                _sheet.Cells[labels.Y + i, labels.X].Formula = "'" + where[i].Item1;
                _sheet.Cells[members.Y + i, members.X].Formula = "'" + where[i].Item2;
            }
        }

        /// <summary>Applies the column number formats and sizes the table's columns and rows.</summary>
        public void FormatTable()
        {
            var cols = _tbl.SpreadsheetColumns;
            if (cols == null)
                return;

            OnFormatRangeBegin();
            for (int i = 0; i < cols.Count; i++)
            {
                string fmt = GetColumnFormatString(cols[i]);
                Rectangle area = _tbl.GetDataArea(i);
                // Columns with no format, or with an empty data area, are skipped.
                if (fmt != null && area.Width > 0 && area.Height > 0)
                    _sheet.RangeFromRectangle(area).NumberFormat = fmt;
            }
            OnFormatRangeEnd();

            Rectangle tableArea = _tbl.TableArea;
            // Auto-fitting uses the full table area, so headers are included in the sizing.
            if (_tbl.AutoFitColumns && tableArea.Width > 0)
                _sheet.AutoFitColumns(tableArea.X, tableArea.Width);
            if (_tbl.AutoFitRows && tableArea.Height > 0)
                _sheet.AutoFitRows(tableArea.Y, tableArea.Height);
        }

        /// <summary>Points the table's linked named ranges at its current areas.</summary>
        public void SetupNamedRanges()
        {
            SetupNamedRanges(_tbl.NamedRanges, _sheet, lnr => GetNamedRange(lnr.Type));
        }

        private Range GetNamedRange(Table.NamedRangeTypes type)
        {
            Rectangle r;
            switch (type)
            {
                case Table.NamedRangeTypes.TableHeader: r = _tbl.HeaderArea; break;
                case Table.NamedRangeTypes.TableData: r = _tbl.DataArea; break;
                case Table.NamedRangeTypes.LastDataCell:
                    var d = _tbl.DataArea;
                    // The last data cell is the bottom-right cell of the data area: data (2, 5, 4,
                    // 3) gives Right 6 and Bottom 8, so the cell is (5, 7).
                    r = new Rectangle(d.Right - 1, d.Bottom - 1, 1, 1);
                    break;
                default: r = _tbl.TableArea; break;
            }
            // An empty area gives null, not a zero-sized range.
            return r.Width > 0 && r.Height > 0 ? _sheet.RangeFromRectangle(r) : null;
        }

        /// <summary>Clears the table's current areas on its sheet.</summary>
        public void ClearTable()
        {
            // Point.Empty means no offset, so the table's own areas are cleared.
            ClearTableArea(_tbl, _sheet, Point.Empty, () => CheckForCancellation());
        }

        /// <summary>Clears the where and table areas of a table, moved by offset (as in a repeater copy).</summary>
        public static void ClearTableArea(Table tbl, Worksheet sheet, Point offset, Action checkCancellation)
        {
            foreach (Rectangle area in tbl.Areas)
            {
                // Empty areas are skipped; they have no cells to clear.
                if (area.Width <= 0 || area.Height <= 0)
                    continue;
                var r = area;
                r.Offset(offset);
                // Cells are unmerged before clearing so that merged blocks left by the previous
                // layout do not outlive it.
                UnmergeArea(sheet, r, checkCancellation);
                ClearArea(sheet, r, tbl.LeaveUserFormatting, checkCancellation);
            }
        }

        #region Client calculation formulae

        /// <summary>
        /// Splits a client calculation formula into text and column references; a reference is a
        /// column name in braces, for example "{Sales} * 2" gives [Column "Sales", Text " * 2"].
        /// </summary>
        public static List<FormulaPart> ParseCalculation(string formula)
        {
            var parts = new List<FormulaPart>();
            if (string.IsNullOrEmpty(formula))
                return parts;

            // Text between references is cut from start up to the current brace.
            int start = 0;
            bool inQuote = false;
            for (int i = 0; i < formula.Length; i++)
            {
                char ch = formula[i];
                // Braces between double quotes are kept as text, so "\"{x}\"&{A}" yields the
                // quoted text and then column A.
                if (ch == '"')
                    inQuote = !inQuote;
                else if (ch == '{' && !inQuote)
                {
                    int end = formula.IndexOf('}', i + 1);
                    // An unclosed brace ends the scan; the rest from start stays text. For
                    // example, "{A}+{B" gives Column "A" and then Text "+{B".
                    if (end < 0)
                        break;
                    if (i > start)
                        parts.Add(new FormulaPart(FormulaPart.PartTypes.Text, formula.Substring(start, i - start)));
                    // "{}" gives a column reference with an empty name, which InsertCalculations
                    // turns into "#REF!" unless a column has an empty name.
                    parts.Add(new FormulaPart(FormulaPart.PartTypes.Column, formula.Substring(i + 1, end - i - 1)));
                    start = end + 1;
                    // Jumping to the closing brace makes the next pass start just after it.
                    i = end;
                }
            }
            // Trailing text after the last reference, or the whole formula when it holds no
            // reference, is added as the final part.
            if (start < formula.Length)
                parts.Add(new FormulaPart(FormulaPart.PartTypes.Text, formula.Substring(start)));
            return parts;
        }

        public struct FormulaPart
        {
            public enum PartTypes
            {
                Text,
                Column
            }

            public FormulaPart(PartTypes partType, string value)
            {
                PartType = partType;
                Value = value;
            }

            public PartTypes PartType { get; }

            /// <summary>The text, or the referenced column name.</summary>
            public string Value { get; }
        }

        #endregion
    }
}
