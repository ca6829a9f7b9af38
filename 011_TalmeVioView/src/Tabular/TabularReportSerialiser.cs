/*
 * Works out Excel number formats and drill markers for a tabular report being written to a
 * worksheet, on top of the base table serialiser. GetColumnFormatString maps a rowset column back
 * to the report's select column through GetQueryColumnIndex. It then asks the data engine for an
 * explicit, column-metadata or measure default format, converting it to Excel syntax with the
 * workbook culture; when a DAX override is set it matches by returned field name instead.
 * CreateHandler extends the base reader pipeline with a decorator that prefixes captions and
 * values of drillable hierarchy columns. The metadata lookups catch MetadataException and leave
 * the format null, so a DateTime column falls back to a default date format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Formatting;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Extensions;
using TalmeVio.Model;

namespace TalmeVio.View.Tabular
{
    public abstract class TabularReportSerialiser : TableSerialiser
    {
        /// <summary>
        /// The table's query is cast to TabularReport on every access, so this serialiser only
        /// works for tables whose query is a TabularReport; any other query type throws
        /// InvalidCastException.
        /// </summary>
        protected TabularReport Report => (TabularReport)_tbl.Query;

        public TabularReportSerialiser(DataEngine de, Workbook book, Worksheet sheet, Table tbl)
            : base(de, book, sheet, tbl)
        {
        }

        /// <summary>
        /// Returns an Excel format for the column, or null to leave the default. With a DAX
        /// override only the field-name lookup is used. Otherwise the select column's explicit
        /// FormatString wins, then model metadata for member or hierarchy columns, or the measure's
        /// default format with its table column as fallback. Calculated columns skip all of this,
        /// and whatever stays null for a DateTime column becomes DefaultDateFormat.
        /// </summary>
        protected override string GetColumnFormatString(RowsetColumn column)
        {
            string fmt = null;

            // With a DAX override, the column is matched by its returned field name rather than by
            // its position in SelectColumns.
            if (!string.IsNullOrEmpty(Report.DaxOverride))
            {
                fmt = LookupReturnedFieldFormatString(column);
            }
            else if (!(column is Table.CalculatedRowsetColumn))
            {
                // Find the user's choice any custom number format for this column
                var idx = GetQueryColumnIndex(column);
                // idx can fall outside SelectColumns, for example -1, or past the end after the
                // display-info offset is added; such columns get no format here.
                if (idx > -1 && idx < Report.SelectColumns.Count)
                {
                    var qc = Report.SelectColumns[idx];
                    if (qc.FormatString != null)
                    {
                        fmt = qc.FormatString;
                    }
                    else if (qc is MemberColumn)
                    {
                        var mbrColumn = (MemberColumn)qc;
                        // For a hierarchy, the format comes from the column of the level currently
                        // selected for drilling; with no selected level there is nothing to look
                        // up.
                        if (mbrColumn is HierarchyColumn)
                        {
                            var hierLvl = ((HierarchyColumn)mbrColumn).DrillLevels.CurrentSelectionLevel;
                            mbrColumn = hierLvl == null ? null : hierLvl.Column;
                        }

                        if (mbrColumn != null)
                        {
                            try
                            {
                                var info = _de.GetTableColumn(Report.Connection, mbrColumn.TableName, mbrColumn.ColumnName);
                                fmt = GetTableColumnExcelFormatString(info);
                            }
                            catch (MetadataException)
                            {
                                // Deliberately ignore any failure throughout this function
                            }
                        }
                    }
                    else if (qc is Measure)
                    {
                        // Measure default formats are only queried when the provider exposes
                        // DEFAULT_FORMAT_STRING; otherwise this branch sets no format, and the
                        // table column fallback below is not tried either.
                        if (_de.GetProviderSupportsProp(Report.Connection, "DEFAULT_FORMAT_STRING"))
                        {
                            Measure m = (Measure)qc;
                            try
                            {
                                string mbrHier = _de.GetCubeProp(Report.Connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
                                // The measure caption is turned into a unique member name under
                                // the measures hierarchy before its DEFAULT_FORMAT_STRING is read;
                                // that value is treated as an OLAP format string and converted to
                                // Excel syntax for the workbook culture.
                                string memberUN = _de.FixMemberName(Report.Connection, m.Caption, mbrHier);
                                fmt = _de.GetMeasureProp(Report.Connection, memberUN, "DEFAULT_FORMAT_STRING");

                                fmt = NumberFormatConvertor.ConvertOlapFormatStringToExcel(fmt, _book.CurrentCulture);
                            }
                            catch (MetadataException)
                            {
                                // Deliberately ignore any failure throughout this function
                            }

                            // Reached when the measure lookup threw or produced null; the
                            // measure's own table column metadata is tried instead.
                            if (fmt == null)
                            {
                                try
                                {
                                    var info = _de.GetTableColumn(Report.Connection, m.TableName, m.ColumnName);
                                    fmt = GetTableColumnExcelFormatString(info);
                                }
                                catch (MetadataException)
                                {
                                    // Deliberately ignore any failure throughout this function
                                }
                            }
                        }
                    }
                }
            }

            // This runs after every branch above, so a DateTime column never leaves this method
            // with a null format.
            if (fmt == null && column.DataType == DataTypes.DateTime)
            {
                fmt = DefaultDateFormat;
            }

            return fmt;
        }

        /// <summary>
        /// Converts a column's XL3_FORMAT_STRING, treated as a .NET format string, to Excel syntax.
        /// DateTime columns use the date-time converter and all other columns use the numeric one.
        /// If a DateTime column converts to "General", DefaultDateFormat replaces it so the value
        /// still shows as a date.
        /// </summary>
        private string GetTableColumnExcelFormatString(Dictionary<string, string> props)
        {
            string fmt = props["XL3_FORMAT_STRING"];
            if (TalmeVio.Data.Properties.Column.GetDataType(props) == DataTypes.DateTime)
            {
                fmt = NumberFormatConvertor.ConvertDotNetDateTimeFormatStringToExcel(fmt, _book.CurrentCulture);
            }
            else
            {
                fmt = NumberFormatConvertor.ConvertDotNetNumericFormatStringToExcel(fmt, _book.CurrentCulture);
            }

            if (fmt == "General" && TalmeVio.Data.Properties.Column.GetDataType(props) == DataTypes.DateTime)
            {
                fmt = DefaultDateFormat;
            }

            return fmt;
        }

        /// <summary>
        /// Maps a rowset column position to its position in SelectColumns. Columns right of an
        /// enabled pivot column keep their rowset index. Otherwise it counts the non-calculated
        /// spreadsheet columns up to and including this one, less one: for [A, calc, B], column B
        /// at index 2 counts A and B and gives 1. When column display info is enabled, its
        /// ColumnCount is added, so with two display columns that becomes 3.
        /// </summary>
        private int GetQueryColumnIndex(RowsetColumn column)
        {
            int idx = -1;
            if (_tbl.PivotInfo.Enabled && column.Index > _tbl.PivotInfo.Index)
            {
                // Any columns to the right of the pivot column are always member columns
                idx = column.Index;
            }
            else
            {
                // Need to eliminate any calculated columns
                int e = -1;
                // e starts at -1 so that the first non-calculated column maps to 0.
                for (int i = 0; i <= column.Index; i++)
                {
                    if (!(_tbl.SpreadsheetColumns[i] is Table.CalculatedRowsetColumn))
                    {
                        e++;
                    }
                }
                idx = e;
            }
            if (_tbl.ColumnDisplayInfo.Enabled)
            {
                idx += _tbl.ColumnDisplayInfo.ColumnCount;
            }

            return idx;
        }

        /// <summary>
        /// Looks at the column and tries to match to a measure and use it's format string
        /// </summary>
        /// <param name="column">The column that we want to find the correct format string for</param>
        /// <returns>null if no found format string</returns>
        private string LookupReturnedFieldFormatString(RowsetColumn column)
        {
            // The lookup order depends on the field name. A name starting with '[' on a provider
            // with multidimensional queries and DEFAULT_FORMAT_STRING support is tried as a
            // measure first, then as a table column. Every other name is tried as a table column
            // first, then as a measure when the provider allows it.
            string fmt = null;
            // The bit test needs Multidimensional among the usable query types; reading
            // FieldName[0] requires a non-empty field name.
            if (column.FieldName[0] == '[' && (_de.GetUsableQueryTypes(Report.Connection) & QueryTypes.Multidimensional) == QueryTypes.Multidimensional && _de.GetProviderSupportsProp(Report.Connection, "DEFAULT_FORMAT_STRING"))
            {
                try
                {
                    // A bracketed field is appended, after a dot, to the measures hierarchy unique
                    // name to form the measure's unique member name.
                    string memberUN = _de.GetCubeProp(Report.Connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME") + "." + column.FieldName;
                    fmt = _de.GetMeasureProp(Report.Connection, memberUN, "DEFAULT_FORMAT_STRING");
                }
                catch (MetadataException)
                {
                    // Deliberately ignore any failure throughout this function
                    // This is a column that has been returned by a view of a
                    // dax query and may not be in the model
                    try
                    {
                        string daxColumn = column.FieldName;
                        // When the measure lookup fails, the field may still be a model column
                        // named by the query; this lookup passes only the field name, with no
                        // separate table name.
                        var info = _de.GetTableColumn(Report.Connection, daxColumn);
                        fmt = GetTableColumnExcelFormatString(info);
                    }
                    catch (MetadataException)
                    {
                        // if not found in the model then don't panic trap and move on
                    }
                }
            }
            else
            {
                try
                {
                    string daxColumn = column.FieldName;
                    var info = _de.GetTableColumn(Report.Connection, daxColumn);
                    fmt = GetTableColumnExcelFormatString(info);
                }
                catch (MetadataException)
                {
                    // Deliberately ignore any failure throughout this function

                    // If column is a measure look up its format
                    if ((_de.GetUsableQueryTypes(Report.Connection) & QueryTypes.Multidimensional) == QueryTypes.Multidimensional && _de.GetProviderSupportsProp(Report.Connection, "DEFAULT_FORMAT_STRING"))
                    {
                        try
                        {
                            string mbrHier = _de.GetCubeProp(Report.Connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
                            string memberUN = column.FieldName[0] == '[' ? mbrHier + "." + column.FieldName : _de.FixMemberName(Report.Connection, column.FieldName, mbrHier);
                            fmt = _de.GetMeasureProp(Report.Connection, memberUN, "DEFAULT_FORMAT_STRING");
                        }
                        catch (MetadataException)
                        {
                            // Deliberately ignore any failure throughout this function
                            // if not found in the model then don't panic trap and move on
                        }
                    }
                }
            }

            return fmt;
        }

        /// <summary>
        /// Builds the base reader pipeline and returns it unchanged unless drill indicators are on
        /// and at least one select column is a hierarchy that can drill up or down. In that case
        /// the returned handler is wrapped in the decorator. The out handlers from the base are
        /// passed back as they are, so only the returned outermost handler carries the decoration.
        /// </summary>
        protected override RowsetReaderHandler CreateHandler(Pager pager,    // in
            out RowsetReaderPivotAtColumnHandler pivotHandler,          // out
            out PagingReaderHandler pagingHandler,                      // out
            out DrillHandler drillHandler,                              // out
            out ColumnAdjustingRowsetReaderHandler fieldAdjustHandler,  // out
            out TableSerialiserHandler serialiser)                      // out
        {
            var rv = base.CreateHandler(pager, out pivotHandler, out pagingHandler, out drillHandler, out fieldAdjustHandler, out serialiser);

            if (_tbl.ShowDrillIndicator)
            {
                // Are any of the columns drillable?
                var anyDrillable = Report.SelectColumns.Any(c => CanDrillUp(c) || CanDrillDown(c));
                if (anyDrillable)
                {
                    // Need to work out which columns can drill up and
                    // which can drill down
                    bool[] canDown = new bool[Report.SelectColumns.Count];
                    bool[] canUp = new bool[Report.SelectColumns.Count];
                    for (int i = 0; i < Report.SelectColumns.Count; i++)
                    {
                        canDown[i] = CanDrillDown(Report.SelectColumns[i]);
                        canUp[i] = CanDrillUp(Report.SelectColumns[i]);
                    }

                    // _tbl is passed as the IDrillFormat that decides the indent after the
                    // drill-down marker.
                    rv = new TabularDecoratingRowsetReaderHandler(rv, _book.CurrentCulture, _tbl, canDown, canUp);
                }
            }

            return rv;
        }

        private bool CanDrillUp(Column col)
        {
            return col is HierarchyColumn && ((HierarchyColumn)col).DrillLevels.CanDrillUp;
        }

        private bool CanDrillDown(Column col)
        {
            return col is HierarchyColumn && ((HierarchyColumn)col).DrillLevels.CanDrillDown;
        }

        /// <summary>
        /// A handler that decorates cells in the output with indications of being drillable
        /// </summary>
        private class TabularDecoratingRowsetReaderHandler : RowsetReaderHandler
        {
            private readonly RowsetReaderHandler _handler;
            private readonly CultureInfo _culture;

            private readonly bool[] _canDrillDown;
            private readonly bool[] _canDrillUp;
            private readonly string _drillDownPrefix;
            private readonly string _drillUpPrefix;

            internal TabularDecoratingRowsetReaderHandler(RowsetReaderHandler handler, CultureInfo culture, IDrillFormat drillFmt, bool[] downs, bool[] ups)
            {
                _handler = handler;
                _culture = culture;
                _canDrillDown = downs;
                _canDrillUp = ups;

                // The drill-down prefix is built once: "+" followed by the string Repeat builds
                // from IndentSpaces when IndentDrilledMembers is set, otherwise just "+". Drill-up
                // captions always get "-".
                _drillDownPrefix = "+" + (drillFmt.IndentDrilledMembers ? " ".Repeat(drillFmt.IndentSpaces) : "");
                _drillUpPrefix = "-";
            }

            /// <summary>
            /// This member and the other pass-through members forward to the wrapped handler
            /// unchanged, so the read flags and the order of callbacks stay as the base pipeline
            /// set them.
            /// </summary>
            public override bool ReadHeaders
            {
                get
                {
                    return _handler.ReadHeaders;
                }
            }

            public override bool ReadData
            {
                get
                {
                    return _handler.ReadData;
                }
            }

            public override void OnBegin()
            {
                _handler.OnBegin();
            }

            public override void OnBeforeHeaders()
            {
                _handler.OnBeforeHeaders();
            }

            public override void OnHeader(RowsetColumn Column)
            {
                // Header captions of drill-up columns get the "-" prefix, and a non-string column
                // is also cloned with a String data type. Index -1 is the row label header and,
                // like indices beyond the flag arrays, is passed through untouched.
                if (Column.Index > -1)     // Column index of -1 is for the row label header
                {
                    if (Column.Index < _canDrillUp.Length)     // column index is within array bounds
                    {
                        if (_canDrillUp[Column.Index])
                        {
                            Column = Column.CloneWithNewCaption(_drillUpPrefix + Column.Caption);
                            if (Column.DataType != DataTypes.String)
                            {
                                Column = Column.CloneWithNewDataType(DataTypes.String);
                            }
                        }
                    }
                }
                _handler.OnHeader(Column);
            }

            public override void OnAfterHeaders()
            {
                _handler.OnAfterHeaders();
            }

            public override void OnBeforeData()
            {
                _handler.OnBeforeData();
            }

            /// <summary>
            /// Values in drill-down columns are formatted with the workbook culture, prefixed and
            /// forwarded through the string overload; for example, true becomes "+True" with no
            /// indent. A null value sends the bare prefix, and other columns pass through with
            /// their original type.
            /// </summary>
            public override void OnData(int Column, int Row, bool? Value)
            {
                // column index is within array bounds
                if (Column > -1 && Column < _canDrillUp.Length && _canDrillDown[Column])
                {
                    var prefixed = _drillDownPrefix + (Value == null ? null : Value.Value.ToString(_culture));
                    _handler.OnData(Column, Row, prefixed);
                }
                else
                {
                    _handler.OnData(Column, Row, Value);
                }
            }

            /// <summary>
            /// Dates follow the same rule and are rendered with the culture's general date-time
            /// pattern after the prefix.
            /// </summary>
            public override void OnData(int Column, int Row, DateTime? Value)
            {
                // column index is within array bounds
                if (Column > -1 && Column < _canDrillUp.Length && _canDrillDown[Column])
                {
                    var prefixed = _drillDownPrefix + (Value == null ? null : Value.Value.ToString(_culture));
                    _handler.OnData(Column, Row, prefixed);
                }
                else
                {
                    _handler.OnData(Column, Row, Value);
                }
            }

            /// <summary>
            /// Numbers lose their numeric type here: with no indent and a culture using a comma
            /// decimal separator, 1234.5 becomes "+1234,5".
            /// </summary>
            public override void OnData(int Column, int Row, double? Value)
            {
                // column index is within array bounds
                if (Column > -1 && Column < _canDrillUp.Length && _canDrillDown[Column])
                {
                    var prefixed = _drillDownPrefix + (Value == null ? null : Value.Value.ToString(_culture));
                    _handler.OnData(Column, Row, prefixed);
                }
                else
                {
                    _handler.OnData(Column, Row, Value);
                }
            }

            /// <summary>
            /// Strings only need the prefix; a null string also becomes the bare prefix.
            /// </summary>
            public override void OnData(int Column, int Row, string Value)
            {
                // column index is within array bounds
                if (Column > -1 && Column < _canDrillUp.Length && _canDrillDown[Column])
                {
                    var prefixed = _drillDownPrefix + Value;
                    _handler.OnData(Column, Row, prefixed);
                }
                else
                {
                    _handler.OnData(Column, Row, Value);
                }
            }

            public override void OnAfterData()
            {
                _handler.OnAfterData();
            }

            public override void OnEnd()
            {
                _handler.OnEnd();
            }
        }
    }
}
