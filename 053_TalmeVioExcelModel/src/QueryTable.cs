/*
 * Adapts an Excel interop query table to the TalmeVio.Model.QueryTable abstraction. The
 * constructor hooks Excel's BeforeRefresh and AfterRefresh and re-raises them as ordinary .NET
 * events. Every property get and set goes straight to the interop object and nothing is cached, so
 * values always reflect the live Excel state. Private static converters translate query types and
 * cell insertion modes between the Excel and TalmeVio enums.
 */
using System;
using System.ComponentModel;
using Microsoft.Office.Interop.Excel;

namespace TalmeVio.Excel.Model
{
    public class QueryTable : TalmeVio.Model.QueryTable
    {
        /// <summary>
        /// The wrapped interop object holds all of this wrapper's state; it is assigned once in the
        /// constructor and read by every member.
        /// </summary>
        private readonly Microsoft.Office.Interop.Excel.QueryTable _excelQueryTable;

        /// <summary>Wraps an Excel query table and relays its refresh events.</summary>
        internal QueryTable(Microsoft.Office.Interop.Excel.QueryTable excelQueryTable)
        {
            _excelQueryTable = excelQueryTable;
            // Excel's events are hooked here, before any caller can subscribe to this wrapper, so
            // every refresh Excel raises from now on reaches the relay handlers; with no
            // subscribers those handlers do nothing.
            _excelQueryTable.BeforeRefresh += _excelQueryTable_BeforeRefresh;
            _excelQueryTable.AfterRefresh += _excelQueryTable_AfterRefresh;
        }

        public bool Refresh(bool backgroundQuery)
        {
            // Passes backgroundQuery through unchanged and returns whatever Excel's Refresh
            // returns.
            return _excelQueryTable.Refresh(backgroundQuery);
        }

        /// <summary>
        /// The tables whose formulas take this query table's rows; they are refreshed after its SQL runs.
        /// </summary>
        public System.Collections.Generic.List<TalmeVio.Model.Table> TableFormulas { get; } = new System.Collections.Generic.List<TalmeVio.Model.Table>();

        public event CancelEventHandler BeforeRefresh;

        /// <summary>
        /// Excel passes Cancel by reference. It is copied into a CancelEventArgs, the subscribers
        /// may change it, and it is written back so their choice reaches Excel. For example, if
        /// Cancel arrives false and a handler sets args.Cancel to true, Cancel becomes true and
        /// Excel cancels the refresh.
        /// </summary>
        private void _excelQueryTable_BeforeRefresh(ref bool Cancel)
        {
            // With no subscribers, Cancel is left exactly as Excel passed it.
            if (BeforeRefresh != null)
            {
                var args = new CancelEventArgs(Cancel);

                // All subscribers of the multicast delegate share one args object, so the last
                // handler to set Cancel decides the outcome.
                BeforeRefresh(this, args);

                // Without this write-back, a cancellation requested by a subscriber would be lost
                // and Excel would refresh anyway.
                Cancel = args.Cancel;
            }
        }

        /// <summary>
        /// Carries Excel's success flag to AfterRefresh subscribers. The internal constructor and
        /// private setter make it read-only outside this assembly.
        /// </summary>
        public class AfterRefreshEventArgs : EventArgs
        {
            public bool Success { get; private set; }

            internal AfterRefreshEventArgs(bool success)
            {
                Success = success;
            }
        }

        public event EventHandler<AfterRefreshEventArgs> AfterRefresh;

        /// <summary>
        /// Only relays the success flag; unlike BeforeRefresh, there is nothing to write back to
        /// Excel.
        /// </summary>
        private void _excelQueryTable_AfterRefresh(bool Success)
        {
            if (AfterRefresh != null)
            {
                var args = new AfterRefreshEventArgs(Success);

                AfterRefresh(this, args);

            }
        }

        /// <summary>
        /// ResultRange is read from Excel at call time, so the returned Range covers the cells of
        /// the latest refresh.
        /// </summary>
        public override TalmeVio.Model.Range GetResultRange(TalmeVio.Model.Worksheet sheet)
        {
            // The sheet must be this project's Excel Worksheet; any other TalmeVio.Model.Worksheet
            // makes the cast throw InvalidCastException.
            return new Range((Worksheet) sheet, _excelQueryTable.ResultRange);
        }

        public override string Name
        {
            get { return _excelQueryTable.Name; }
            set { _excelQueryTable.Name = value; }
        }

        public override string CommandText
        {
            // The interop property is typed object. A null passes through as null, but the direct
            // cast throws InvalidCastException if Excel holds a non-string value; the same holds
            // for Connection and Sql.
            get { return (string) _excelQueryTable.CommandText; }
            set { _excelQueryTable.CommandText = value; }
        }

        public override string Connection
        {
            get { return (string) _excelQueryTable.Connection; }
            set { _excelQueryTable.Connection = value; }
        }

        public override string Sql
        {
            get { return (string) _excelQueryTable.Sql; }
            set { _excelQueryTable.Sql = value; }
        }

        public override bool AdjustColumnWidth { get { return _excelQueryTable.AdjustColumnWidth; } set { _excelQueryTable.AdjustColumnWidth = value; } }
        public override bool EnableEditing { get { return _excelQueryTable.EnableEditing; } set { _excelQueryTable.EnableEditing = value; } }
        public override bool EnableRefresh { get { return _excelQueryTable.EnableRefresh; } set { _excelQueryTable.EnableRefresh = value; } }
        public override bool BackgroundQuery { get { return _excelQueryTable.BackgroundQuery; } set { _excelQueryTable.BackgroundQuery = value; } }
        public override bool FieldNames { get { return _excelQueryTable.FieldNames; } set { _excelQueryTable.FieldNames = value; } }
        public override bool FillAdjacentFormulas { get { return _excelQueryTable.FillAdjacentFormulas; } set { _excelQueryTable.FillAdjacentFormulas = value; } }
        public override bool MaintainConnection { get { return _excelQueryTable.MaintainConnection; } set { _excelQueryTable.MaintainConnection = value; } }
        public override bool PreserveColumnInfo { get { return _excelQueryTable.PreserveColumnInfo; } set { _excelQueryTable.PreserveColumnInfo = value; } }
        public override bool PreserveFormatting { get { return _excelQueryTable.PreserveFormatting; } set { _excelQueryTable.PreserveFormatting = value; } }
        /// <summary>
        /// Read-only. Any Excel query type the converter does not list maps to XQueryTypeunknown
        /// instead of throwing.
        /// </summary>
        public override TalmeVio.Model.QueryTableQueryType QueryType { get { return ConvertExcelQueryTypeToTalmeVio(_excelQueryTable.QueryType); } }
        /// <summary>
        /// Round-trips through two converters. Both throw InvalidEnumArgumentException for an
        /// unmapped value, so a get or set can fail rather than substitute a default.
        /// </summary>
        public override TalmeVio.Model.QueryTableCellInsertionMode RefreshStyle { get { return ConvertExcelCellInsertionModeToTalmeVio(_excelQueryTable.RefreshStyle); } set { _excelQueryTable.RefreshStyle = ConvertTalmeVioCellInsertionModeToExcel(value); } }
        public override bool RefreshOnFileOpen { get { return _excelQueryTable.RefreshOnFileOpen; } set { _excelQueryTable.RefreshOnFileOpen = value; } }
        public override bool RowNumbers { get { return _excelQueryTable.RowNumbers; } set { _excelQueryTable.RowNumbers = value; } }
        public override bool SavePassword { get { return _excelQueryTable.SavePassword; } set { _excelQueryTable.SavePassword = value; } }
        /// <summary>
        /// Excel row and column numbers are 1-based, e.g. a destination at C5 gives
        /// DestinationColumn 3 and DestinationRow 5.
        /// </summary>
        public override int DestinationColumn { get { return _excelQueryTable.Destination.Column; } }
        public override int DestinationRow { get { return _excelQueryTable.Destination.Row; } }
        public override int ResultRangeColumn { get { return _excelQueryTable.ResultRange.Column; } }
        public override int ResultRangeRow { get { return _excelQueryTable.ResultRange.Row; } }
        /// <summary>
        /// For a result range at C5 spanning C5:E15, ResultRangeColumn is 3, ResultRangeRow is 5,
        /// ResultRangeColumns is 3 and ResultRangeRows is 11.
        /// </summary>
        public override int ResultRangeColumns { get { return _excelQueryTable.ResultRange.Columns.Count; } }
        public override int ResultRangeRows { get { return _excelQueryTable.ResultRange.Rows.Count; } }

        private static TalmeVio.Model.QueryTableQueryType ConvertExcelQueryTypeToTalmeVio(XlQueryType type)
        {
            // Six Excel types are mapped one to one; the default case absorbs every other
            // XlQueryType value.
            switch (type)
            {
                case XlQueryType.xlADORecordset:
                    return TalmeVio.Model.QueryTableQueryType.XADORecordset;
                case XlQueryType.xlDAORecordset:
                    return TalmeVio.Model.QueryTableQueryType.XDAORecordset;
                case XlQueryType.xlODBCQuery:
                    return TalmeVio.Model.QueryTableQueryType.XODBCQuery;
                case XlQueryType.xlOLEDBQuery:
                    return TalmeVio.Model.QueryTableQueryType.XOLEDBQuery;
                case XlQueryType.xlTextImport:
                    return TalmeVio.Model.QueryTableQueryType.XTextImport;
                case XlQueryType.xlWebQuery:
                    return TalmeVio.Model.QueryTableQueryType.XWebQuery;
                default:
                    return TalmeVio.Model.QueryTableQueryType.XQueryTypeunknown;
            }
        }

        private static TalmeVio.Model.QueryTableCellInsertionMode ConvertExcelCellInsertionModeToTalmeVio(XlCellInsertionMode value)
        {
            switch (value)
            {
                case XlCellInsertionMode.xlInsertDeleteCells:
                    return TalmeVio.Model.QueryTableCellInsertionMode.InsertDeleteCells;
                case XlCellInsertionMode.xlOverwriteCells:
                    return TalmeVio.Model.QueryTableCellInsertionMode.OverwriteCells;
                case XlCellInsertionMode.xlInsertEntireRows:
                    return TalmeVio.Model.QueryTableCellInsertionMode.InsertEntireRows;
                default:
                    // The exception records the raw numeric value, so a mode outside the three
                    // mapped ones can be identified when it fails.
                    throw new InvalidEnumArgumentException(nameof(value), (int)value, typeof(XlCellInsertionMode));
            }
        }

        /// <summary>
        /// This is the inverse of the converter above; together they round-trip the three shared
        /// modes unchanged.
        /// </summary>
        private static XlCellInsertionMode ConvertTalmeVioCellInsertionModeToExcel(TalmeVio.Model.QueryTableCellInsertionMode value)
        {
            switch (value)
            {
                case TalmeVio.Model.QueryTableCellInsertionMode.InsertDeleteCells:
                    return XlCellInsertionMode.xlInsertDeleteCells;
                case TalmeVio.Model.QueryTableCellInsertionMode.OverwriteCells:
                    return XlCellInsertionMode.xlOverwriteCells;
                case TalmeVio.Model.QueryTableCellInsertionMode.InsertEntireRows:
                    return XlCellInsertionMode.xlInsertEntireRows;
                default:
                    throw new InvalidEnumArgumentException(nameof(value), (int)value, typeof(TalmeVio.Model.QueryTableCellInsertionMode));
            }
        }
    }
}
