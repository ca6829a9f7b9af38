/*
 * Wraps one Model.Table and its DataEngine, and edits the table's query and report settings:
 * defaults, copied settings, pivoting and drilling. Rendered spreadsheet column positions are
 * turned into query column indexes by skipping calculated columns, and both breakout and drilling
 * rely on that mapping. A breakout reads the clicked row's member values from the sheet and builds
 * a new Table whose TabularReport ranks members by a measure under those values. Drilling depends
 * on the query kind: hierarchy columns gain drilled members, joined queries map captions to member
 * unique names, multidimensional reports pass member indexes to a ReportController, and relational
 * drilling toggles tree nodes. PreservePivotIfPossible returns a disposable that finds the pivot
 * column again by name once the report has been regenerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Relational;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Model;
using Axes = TalmeVio.Data.ReportDefinition.Axes;
using MeasureColumn = TalmeVio.Data.TabularDefinition.MeasureColumn;

namespace TalmeVio.Controller
{
    /// <summary>
    /// Manages a single <see cref="Model.Table"/>.
    /// </summary>
    public partial class TableController
    {
        /// <summary>
        /// Updates settings within a duplicated (copied) the Table and its Report.
        /// </summary>
        public static void UpdateNewDuplicatedTable(Workbook book, Model.Table tbl) => UpdateNewDuplicatedTable(book, tbl, false);

        /// <summary>
        /// Updates settings within a duplicated (copied) the Table and its Report.
        /// </summary>
        public static void UpdateNewDuplicatedTable(Workbook book, Model.Table tbl, bool keepSerialisationInfo)
        {
            // The copy gets a fresh Guid, so it no longer carries the identity of the table it was
            // copied from.
            tbl.Guid = Guid.NewGuid();
            book.UpdateConnection(tbl.Query);
            // The two-argument overload passes false, so by default the copy's LastSerialiseInfo
            // is cleared; pass true to keep it.
            if (!keepSerialisationInfo)
                tbl.LastSerialiseInfo.Clear();
        }

        public DataEngine DataEngine { get; private set; }

        /// <summary>
        /// The table that this controller is managing.
        /// </summary>
        public Model.Table Table { get; private set; }

        /// <summary>
        /// Read from Table each time it is used, so it always gives the report of the table
        /// currently managed.
        /// </summary>
        protected Report Report => this.Table.Report;

        public TableController(DataEngine de, Model.Table tbl)
        {
            this.DataEngine = de;
            this.Table = tbl;
        }

        /// <summary>
        /// Returns the OR filter collection of a column's table filter. A column with no Function
        /// gets a new TableFilter holding an empty OrFilterItem, and that same item is returned, so
        /// anything added to it lands in the column at once. An existing Function must be a
        /// TableFilter whose Filter is a CombinationFilterItem, or the casts throw.
        /// </summary>
        public static CombinationFilterItem GetSelectionFilterCollection(Column column)
        {
            CombinationFilterItem toReturn;
            if (column.Function is null)
            {
                var tableFunc = new TableFilter();
                toReturn = new OrFilterItem();
                tableFunc.Filter = toReturn;
                column.Function = tableFunc;
            }
            else
            {
                toReturn = (CombinationFilterItem)((TableFilter)column.Function).Filter;
            }
            return toReturn;
        }

        /// <summary>
        /// Initialises default settings/properties for the given table.
        /// </summary>
        public static void InitTableDefaults(Model.Table tbl)
        {
            tbl.AllowDrilling = true;
            tbl.ShowDrillIndicator = true;
            tbl.IndentDrilledMembers = false;
            // Three spaces of indentation are used when IndentDrilledMembers is turned on.
            tbl.IndentSpaces = 3;
        }

        /// <summary>
        /// Initialises default settings for the given query.
        /// </summary>
        public static void InitQueryDefaults(ITableQuery query)
        {
            // Only tabular reports get defaults; any other query kind is left untouched.
            if (query is TabularReport tq)
                InitQueryDefaults(tq);
        }

        static void InitQueryDefaults(TabularReport query)
        {
            query.NonBlank = true;
            query.RemoveZeros = false;
            query.SelectType = TabularReport.SelectTypes.Distinct;
            query.SummarizeColumnsUseTableFilters = true;
            query.SummarizeColumnsUseTreatAs = false;
            query.UseInInsteadOfOr = true;
            query.UseVariables = true;
            // Sorting and paging push-down are requested only for AdomdDataModel connections. A
            // null Connection compares unequal here, and other connections keep whatever
            // PushDownOperations they already had.
            if (query.Connection?.Type == ConnectionType.AdomdDataModel)
                query.PushDownOperations = new PushDownOperations
                {
                    RequestedTypes = PushDownOperations.Types.Sorting | PushDownOperations.Types.Paging,
                };
        }

        public IEnumerable<ITableQuery> Queries => TableController.GetQueries(this.Table.Query);

        public IEnumerable<IConnection> Connections => TableController.GetConnections(this.Table.Query);

        public static IEnumerable<ITableQuery> GetQueries(ITableQuery query)
        {
            // A joined query yields its member queries in order. Any other query, null included,
            // yields a one-element sequence.
            return query is JoinedQuery jq ? jq.Queries.Select(qj => qj.Query) : new[] { query };
        }

        public static IEnumerable<IConnection> GetConnections(ITableQuery query)
        {
            foreach (var q in TableController.GetQueries(query))
            {
                // Each query contributes at most one connection, and the multidimensional
                // Connection is preferred over RelationalConnection. A query with neither, or a
                // null entry, adds nothing.
                var cnMd = q?.Connection;
                var cnRel = q?.RelationalConnection;
                if (cnMd != null)
                    yield return cnMd;
                else if (cnRel != null)
                    yield return cnRel;
            }
        }

        public IEnumerable<TabularReport> TabularReports => this.Queries.OfType<TabularReport>();

        /// <summary>
        /// Only reports whose layout is MultiDimensional are returned; the joined query's tabular
        /// members are left out.
        /// </summary>
        public IEnumerable<Report> MultiDimensionalReports => this.Queries.OfType<Report>().Where(r => r.LayoutType == Report.LayoutTypes.MultiDimensional);

        /// <summary>
        /// Table-level display and refresh settings are always copied. Report axis and where-clause
        /// settings are copied only when both reports are non-null, and tabular options only when
        /// both queries are TabularReport.
        /// </summary>
        public static void CopySettings(Model.Table Src, Report repSrc, ITableQuery qrySrc, Model.Table Dest, Report repDest, ITableQuery qryDest)
        {
            Dest.AutoFitColumns = Src.AutoFitColumns;
            Dest.AutoFitRows = Src.AutoFitRows;
            Dest.ShiftColumns = Src.ShiftColumns;
            Dest.ShiftRows = Src.ShiftRows;
            Dest.FillFormulaeNextToTable = Src.FillFormulaeNextToTable;
            if (repSrc is not null && repDest is not null)
            {
                foreach (var srcAxis in repSrc.Axes)
                {
                    // Destination axes are looked up by the source axis ID, so the destination
                    // report needs an axis for each source axis ID.
                    var destAxis = repDest.Axes[srcAxis.ID];
                    destAxis.NonEmpty = srcAxis.NonEmpty;
                    destAxis.ForceNonEmptyCrossjoin = srcAxis.ForceNonEmptyCrossjoin;
                    destAxis.CrossjoinOuterDimensionsFirst = srcAxis.CrossjoinOuterDimensionsFirst;
                    destAxis.SetCombinationMode = srcAxis.SetCombinationMode;
                    destAxis.ExcludeCalcMembers = srcAxis.ExcludeCalcMembers;
                }
                repDest.WhereClauseStyle = repSrc.WhereClauseStyle;
                repDest.WhereClauseUseExisting = repSrc.WhereClauseUseExisting;
                repDest.VisualTotals = repSrc.VisualTotals;
                repDest.DrillMode = repSrc.DrillMode;
                // New variable objects are built from the source values, so the two reports do not
                // share variable instances.
                repDest.ConvertToNullOperator = new ComparisonOperatorVariable(repSrc.ConvertToNullOperator.Value);
                repDest.ConvertToNullValue = new DoubleVariable(repSrc.ConvertToNullValue.Value);
                repDest.WarnOnInvalidMembers = repSrc.WarnOnInvalidMembers;
                repDest.CustomSelectionItemMemberMode = repSrc.CustomSelectionItemMemberMode;
            }

            if (qrySrc is TabularReport trSrc && qryDest is TabularReport trDest)
            {
                trDest.NonBlank = trSrc.NonBlank;
                trDest.RemoveZeros = trSrc.RemoveZeros;
                trDest.SelectType = trSrc.SelectType;
                trDest.DaxCompatibility = trSrc.DaxCompatibility;
            }

            Dest.RefreshOnLoad = Src.RefreshOnLoad;
            Dest.RefreshOnDrivingCellChange = Src.RefreshOnDrivingCellChange;
            Dest.LeaveUserFormatting = Src.LeaveUserFormatting;
            Dest.MergeCells = Src.MergeCells;
            Dest.DisplayHeaderArea = Src.DisplayHeaderArea;
        }

        /// <summary>
        /// Turns a rendered spreadsheet column index into a query column index. The display-info
        /// column count is added first, then calculated columns to the left are removed. Example:
        /// display info off, calculated columns at 1 and 3, index 4 becomes 2.
        /// </summary>
        public void AdjustColumnFromRender(ref int colIndex)
        {
            if (this.Table.ColumnDisplayInfo.Enabled)
                colIndex += this.Table.ColumnDisplayInfo.ColumnCount;
            // if calculation row is present in table need to update it
            AdjustColumnForCalculations(ref colIndex);
        }

        public void AdjustColumnForCalculations(ref int colIndex)
        {
            // The loop start is fixed once from the original index, so lowering colIndex inside
            // the loop does not shorten the scan. Only columns strictly to the left are counted.
            for (int i = colIndex - 1; i >= 0; --i)
            {
                if (this.Table.SpreadsheetColumns[i].GetType() == typeof(Model.Table.CalculatedRowsetColumn))
                    --colIndex;
            }
        }

        public bool CanBreakoutCell(Worksheet ws, System.Drawing.Point pt) => CanBreakoutCell(ws, pt, out var _, out var _);
        /// <summary>
        /// colIndex is relative to the data area's left edge and is set even when false is
        /// returned.
        /// </summary>
        bool CanBreakoutCell(Worksheet ws, System.Drawing.Point pt, out int colIndex, out RowsetPivotedColumn pivotedColumn)
        {
            pivotedColumn = null;

            var da = this.Table.DataArea;
            colIndex = pt.X - da.X;
            // Cells outside the data area cannot be broken out, nor can any cell while column
            // display info is enabled.
            if (!da.Contains(pt) || this.Table.ColumnDisplayInfo.Enabled)
                return false;

            var col = this.Table.SpreadsheetColumns[colIndex];
            // Calculated columns have no query column behind them, so they cannot be broken out.
            if (col.GetType() == typeof(Model.Table.CalculatedRowsetColumn))
                return false;

            // Columns at or beyond the pivot index are taken to be pivoted columns. Their query
            // index comes from the source column each one was pivoted from, not from their
            // position on the sheet.
            if (Table.PivotInfo.Enabled && colIndex >= Table.PivotInfo.Index)
            {
                pivotedColumn = (RowsetPivotedColumn)col;
                colIndex = pivotedColumn.PivotedColumn.Index;
            }
            else
                AdjustColumnForCalculations(ref colIndex);

            // Only measure columns of a tabular report qualify.
            return CanBreakoutColumn(colIndex);
        }

        /// <summary>
        /// Returns null when the clicked cell cannot be broken out or the query is not tabular.
        /// Otherwise it returns a new Table holding only the breakout query. rankMembers and rankBy
        /// are cast to MemberColumn and MeasureColumn, so other types throw.
        /// </summary>
        public Model.Table CreateBreakout(Worksheet ws, System.Drawing.Point pt, IVariable<bool> isTop, IVariable<int> count, object rankMembers, object rankBy)
        {
            var da = this.Table.DataArea;
            // Row offset of the clicked cell from the top of the data area, used to read each
            // filter value from the same row.
            var rowIndex = pt.Y - da.Y;
            if (!CanBreakoutCell(ws, pt, out int colIndex, out RowsetPivotedColumn pivotedColumn))
                return null;

            var filters = new List<Tuple<object, object>>();
            // With a pivot, filters come only from the row-axis columns left of the first pivoted
            // column. The pivot source column, when it is a member column, is added as a filter at
            // the clicked column's pivoted value.
            if (Table.PivotInfo.Enabled)
            {
                for (int i = 0; i < Table.SpreadsheetColumns.Count; i++)
                {
                    if (Table.SpreadsheetColumns[i] is RowsetPivotedColumn)
                        break; // break now to exclude columns on the pivoted columns axis
                    if (TableColumnIsFilter(i, out object f))
                        filters.Add(System.Tuple.Create(f, GetValue(ws, da.Location, rowIndex, i, Table.SpreadsheetColumns[i].DataType)));
                }

                if (TablePivotColumnIsFilter(out object f2))
                    filters.Add(System.Tuple.Create<object, object>(f2, pivotedColumn.PivotedValue));
            }
            else
            {
                // Without a pivot, every non-calculated member column of the clicked row becomes a
                // filter at that row's value.
                for (int i = 0; i < Table.SpreadsheetColumns.Count; i++)
                {
                    if (TableColumnIsFilter(i, out object f))
                        filters.Add(System.Tuple.Create(f, GetValue(ws, da.Location, rowIndex, i, Table.SpreadsheetColumns[i].DataType)));
                }
            }

            ITableQuery newQuery = null;
            // Only tabular queries can produce a breakout; any other query kind ends in a null
            // result.
            if (Table.Query is TabularReport)
                newQuery = CreateTabularBreakout(ws, colIndex, filters, isTop, count, (MemberColumn)rankMembers, (MeasureColumn)rankBy);

            return newQuery is null ? null : new Model.Table { Query = newQuery };
        }

        /// <summary>
        /// A query over the source's connection and view that lists the ranking members with the measure of the clicked
        /// column: the member columns of the clicked row become where-filters fixed at the row's values, and the members
        /// are ranked (top or bottom count) by the ranking measure.
        /// </summary>
        ITableQuery CreateTabularBreakout(Worksheet ws, int colIndex, List<Tuple<object, object>> filters, IVariable<bool> isTop, IVariable<int> count, MemberColumn rankMembers, MeasureColumn rankBy)
        {
            var src = (TabularReport)Table.Query;
            // The new query takes the source's connections, view and row-selection options. All
            // other options stay at their defaults.
            var tr = new TabularReport
            {
                Connection = src.Connection,
                RelationalConnection = src.RelationalConnection,
                View = src.View,
                SelectType = src.SelectType,
                NonBlank = src.NonBlank,
                RemoveZeros = src.RemoveZeros,
                DaxCompatibility = src.DaxCompatibility
            };

            foreach (var filter in filters)
            {
                var col = CopyColumn((Column)filter.Item1);
                IFilterItem item;
                // The boxed value picks the filter item type. GetValue supplies double, DateTime
                // or bool for typed columns. Anything else is turned into a string with the engine
                // culture, and a null becomes an empty string.
                switch (filter.Item2)
                {
                    case double d:
                        item = new DoubleFilterItem(new DoubleVariable(d));
                        break;
                    case DateTime dt:
                        item = new DateTimeFilterItem(new DateTimeVariable(dt));
                        break;
                    case bool b:
                        item = new BoolFilterItem(new BoolVariable(b));
                        break;
                    default:
                        item = new StringFilterItem(new StringVariable(Convert.ToString(filter.Item2, DataEngine.CurrentCulture)));
                        break;
                }
                // The filter is set on a copy, so the source query's column Functions stay
                // unchanged.
                col.Function = new TableFilter { Filter = item };
                tr.WhereColumns.Add(col);
            }

            var members = CopyColumn(rankMembers);
            // The isTop and count variables are handed over as they are, while the ordering
            // measure is a copy of rankBy.
            members.Function = new TableRanking { IsTop = isTop, Count = count, OrderByColumn = CopyColumn(rankBy) };
            tr.SelectColumns.Add(members);
            // The second select column is a copy of the clicked measure column at query index
            // colIndex.
            tr.SelectColumns.Add(CopyColumn(src.SelectColumns[colIndex]));
            return tr;
        }

        /// <summary>A copy of a query column, made through its XML, so the source query is left as it is.</summary>
        static Column CopyColumn(Column col)
        {
            var xml = col.Xml;
            using (var reader = System.Xml.XmlReader.Create(new System.IO.StringReader(xml)))
            {
                reader.MoveToContent();
                var copy = ColumnCollection.CreateNewColumn(reader);
                copy.Xml = xml;
                return copy;
            }
        }

        /// <summary>
        /// Reads the cell at the data-area origin plus the given offsets. A merged cell is read
        /// from the top-left cell of its merge area, which is where a merged range holds its value.
        /// </summary>
        object GetValue(Worksheet ws, System.Drawing.Point origin, int rowIndex, int colIndex, DataTypes dataType)
        {
            var cell = ws.Cells[origin.Y + rowIndex, origin.X + colIndex];
            if (cell.IsInMerge)
                cell = cell.MergeArea[0, 0];

            IVariable value;
            // The column data type picks the range-variable reader. Unknown types are read as
            // strings.
            switch (dataType)
            {
                case DataTypes.Numeric:
                    value = new DoubleRangeVariable(cell);
                    break;
                case DataTypes.DateTime:
                    value = new DateTimeRangeVariable(cell);
                    break;
                case DataTypes.Boolean:
                    value = new BoolRangeVariable(cell);
                    break;
                case DataTypes.String:
                default:
                    value = new StringRangeVariable(cell);
                    break;
            }
            return value.BoxedValue;
        }

        /// <summary>
        /// A calculated column is never a filter. Any other spreadsheet index is first mapped to
        /// its query index by dropping the calculated columns to its left.
        /// </summary>
        bool TableColumnIsFilter(int i, out object queryColumn)
        {
            if (Table.SpreadsheetColumns[i].GetType() == typeof(Model.Table.CalculatedRowsetColumn))
            {
                queryColumn = null;
                return false;
            }

            AdjustColumnForCalculations(ref i);
            return QueryColumnIsFilter(i, out queryColumn);
        }

        bool TablePivotColumnIsFilter(out object queryColumn) => QueryColumnIsFilter(Table.PivotInfo.Index, out queryColumn);

        /// <summary>
        /// For tabular queries, queryColumn is set to the select column even when false is returned
        /// because it is not a member column. For other queries it is null.
        /// </summary>
        bool QueryColumnIsFilter(int queryColIdx, out object queryColumn)
        {
            if (Table.Query is TabularReport tab)
                return (queryColumn = tab.SelectColumns[queryColIdx]) is MemberColumn;
            queryColumn = null;
            return false;
        }

        bool CanBreakoutColumn(int colIndex) => Table.Query is TabularReport tab && tab.SelectColumns[colIndex] is MeasureColumn;

        /// <summary>
        /// The out value reports whether a column order with visible columns was active before the
        /// call, because Pivot always disables and clears it.
        /// </summary>
        public void Pivot(bool Enabled, int Index, string FieldName, out bool changedColumnOrderInfo)
        {
            changedColumnOrderInfo = Table.ColumnOrderInfo.Enabled && Table.ColumnOrderInfo.VisibleColumns.Count > 0;
            Pivot(Enabled, Index, FieldName);
        }

        public void Pivot(bool Enabled, int Index, string FieldName)
        {
            Table.PivotInfo.Enabled = Enabled;
            Table.PivotInfo.Index = Index;
            Table.PivotInfo.FieldName = FieldName;
            // Any pivot change resets the column order, since the old visible-column list no
            // longer matches the pivoted layout.
            Table.ColumnOrderInfo.Enabled = false;
            Table.ColumnOrderInfo.VisibleColumns.Clear();
        }

        /// <summary>
        /// Keeps the pivot column of a tabular report while the report is regenerated, clearing the pivot if the column is no longer usable.
        /// <code>
        /// using (tblCtrl.PreservePivotIfPossible())
        ///	{
        ///		// call methods that regenerate the report
        ///	}
        ///	//pivot reset/applied
        /// </code>
        /// </summary>
        public IDisposable PreservePivotIfPossible()
        {
            // we only care about preserving the pivot information for TabularReports
            if (!Table.PivotInfo.Enabled || Table.PivotInfo.UseFieldName || (Table.Query is not TabularReport rep))
                return null;
            // the pivot info does not need to be preserved
            if ((Table.PivotInfo.Index < 0) || (Table.PivotInfo.Index >= rep.SelectColumns.Count))
                return null;

            // The pivot column is remembered by table and column name so it can be found after the
            // select columns change. A null return is allowed in a using statement, and then
            // nothing runs on exit.
            var pvtCol = rep.SelectColumns[Table.PivotInfo.Index];
            return new PreservePivotInfo
            {
                table = Table,
                rep = rep,
                pvtIndex = Table.PivotInfo.Index,
                tableName = pvtCol.TableName,
                columnName = pvtCol.ColumnName,
            };
        }

        /// <summary>
        /// Holds the table, the report and the remembered pivot column names until Dispose
        /// re-applies or clears the pivot.
        /// </summary>
        class PreservePivotInfo : IDisposable
        {
            public Model.Table table;
            public TabularReport rep;
            public int pvtIndex;
            public string tableName, columnName;
            public void Dispose()
            {
                // The first select column with both the same table name and the same column name
                // is taken as the pivot column.
                var pvtCol = rep.SelectColumns.FirstOrDefault(c => c.TableName == tableName && c.ColumnName == columnName);
                if (pvtCol is null)
                {
                    ClearPivot();
                    return;
                }
                var pvtColIdx = rep.SelectColumns.IndexOf(pvtCol);
                // The pivot column needs at least one column before it and one after it. Example:
                // with 5 select columns only indexes 1 to 3 are kept, and index 0 or 4 clears the
                // pivot.
                if (pvtColIdx < 1 || pvtColIdx >= rep.SelectColumns.Count - 1)
                {
                    ClearPivot();
                    return;
                }
                table.PivotInfo.Index = pvtColIdx;
            }

            /// <summary>
            /// Disables the pivot and sets its index to -1; FieldName is left as it was.
            /// </summary>
            void ClearPivot()
            {
                table.PivotInfo.Enabled = false;
                table.PivotInfo.Index = -1;
            }
        }

        /// <summary>
        /// Drilling is considered only without custom query text, and only for a tabular query, a
        /// report with a business table template, or allowed relational drilling. Every flag stays
        /// false otherwise. The three cases are tested in that order, so a tabular query always
        /// takes the first branch.
        /// </summary>
        public (bool IsExpansion, bool IsExpanded, bool IsCollapsed, bool HasExpLinks, bool HasCollLinks) GetDrillInfo(int ssColIdx)
        {
            var tabRep = Table.Query as TabularReport;
            var repModel = Table.Query as Report;
            var isTabQuery = tabRep is not null;
            var isModelAndHasTableTemplate = repModel is not null && Table.HasBusinessTableTemplate;
            var useRelationalDrilling = Table.UseRelationalDrilling && Table.RelationalDrillInfo.AllowDrilling;
            var drill = !Table.HasCustomQueryText && (isTabQuery || isModelAndHasTableTemplate || useRelationalDrilling);

            var isExpansion = false;
            var isExpanded = false;
            var isCollapsed = false;
            var hasExpLinks = false;
            var hasCollLinks = false;
            if (drill)
            {
                if (isTabQuery)
                {
                    // The spreadsheet index is mapped to a query index first. An index outside the
                    // select columns leaves every flag false.
                    var q = ssColIdx;
                    AdjustColumnFromRender(ref q);
                    if (q > -1 && q < tabRep.SelectColumns.Count)
                    {
                        // The three state flags stay true for a tabular column. The two link flags
                        // are replaced just below by the column's drill checks.
                        hasExpLinks = hasCollLinks = isExpansion = isCollapsed = isExpanded = true;
                        var col = tabRep.SelectColumns[q];
                        hasExpLinks = CanDrillColumn(col);
                        hasCollLinks = CanDrillColumnUp(col);
                    }
                }
                else if (isModelAndHasTableTemplate)
                {
                    // The spreadsheet index is used directly here, without the calculated-column
                    // adjustment, and both link flags share the expand check.
                    var col = this.Table.SpreadsheetColumns[ssColIdx];
                    hasExpLinks = hasCollLinks = CanDrillColumn(col);
                    isExpansion = isExpanded = false;
                    isCollapsed = true;
                }
                else if (useRelationalDrilling)
                {
                    // Under relational drilling only the first spreadsheet column carries drill
                    // links.
                    hasExpLinks = hasCollLinks = ssColIdx == 0;
                    isExpansion = isExpanded = false;
                    isCollapsed = true;
                }
            }

            return (isExpansion, isExpanded, isCollapsed, hasExpLinks, hasCollLinks);
        }

        /// <summary>
        /// Drilling down needs a hierarchy column whose current selection level is not its last
        /// level. Example: levels Year, Quarter, Month with Month current gives false.
        /// </summary>
        public bool CanDrillColumn(Column col)
        {
            if (Table.HasCustomQueryText || !Table.AllowDrilling)
                return false;
            if (col is HierarchyColumn)
            {
                HierarchyColumn hCol = (HierarchyColumn)col;
                var lvl = hCol.DrillLevels.CurrentSelectionLevel;
                return lvl is not null && lvl != hCol.DrillLevels.Last();
            }
            return false;
        }

        /// <summary>
        /// Drilling up needs a hierarchy column that has a lowest drilled level.
        /// </summary>
        public bool CanDrillColumnUp(Column col)
        {
            if (Table.HasCustomQueryText || !Table.AllowDrilling)
                return false;
            if (col is HierarchyColumn hCol && hCol.DrillLevels.LowestDrilledLevel is not null)
                return true;
            return false;
        }

        /// <summary>
        /// Reads the members from the range. With drill indicators shown, cell text is stripped of
        /// leading '+' characters, and spaces when indenting, then parsed to the level type with
        /// the engine culture. Otherwise typed cell values are read. An unknown data type throws.
        /// </summary>
        public bool TryDrillColumn(Column col, TalmeVio.Model.Range rng)
        {
            var hCol = col as HierarchyColumn;
            var lvl = hCol?.DrillLevels.CurrentSelectionLevel;
            // Non-hierarchy columns, or ones with no current selection level, return false before
            // the range is read.
            if (lvl == null)
                return false;

            IEnumerable<object> members;
            if (Table.ShowDrillIndicator)
            {
                var txt = new StringRangeVariableArray(rng);
                members = txt.Value.Select(txt => DataTypeConversion.ObjectFromString(DataEngine.CurrentCulture, StripDrillDownIndicator(txt), lvl.DataType));
            }
            else
            {
                switch (lvl.DataType)
                {
                    case DataTypes.Numeric:
                        members = new DoubleRangeVariableArray(rng).Value.Cast<object>();
                        break;
                    case DataTypes.DateTime:
                        members = new DateTimeRangeVariableArray(rng).Value.Cast<object>();
                        break;
                    case DataTypes.Boolean:
                        members = new BoolRangeVariableArray(rng).Value.Cast<object>();
                        break;
                    case DataTypes.String:
                        members = new StringRangeVariableArray(rng).Value;
                        break;
                    default:
                        throw new NotImplementedException(string.Format("'{0}' is not a recognised {1}.", lvl.DataType, nameof(lvl.DataType)));
                }
            }
            // The members overload checks CanDrillColumn again, so custom query text or disabled
            // drilling still end in false.
            return TryDrillColumn(col, members);
        }

        /// <summary>
        /// Only members of the level's .NET type are added, so a string "2021" given for a numeric
        /// level is silently dropped. Repeats are removed within the supplied members only; nothing
        /// here compares them with members already drilled. An unknown data type throws.
        /// </summary>
        public bool TryDrillColumn(Column col, IEnumerable<object> members)
        {
            if (CanDrillColumn(col))
            {
                var lvl = ((HierarchyColumn)col).DrillLevels.CurrentSelectionLevel;
                switch (lvl.DataType)
                {
                    case DataTypes.Numeric:
                        lvl.DrilledMembers.AddRange(members.OfType<double>().Distinct().Cast<object>());
                        break;
                    case DataTypes.DateTime:
                        lvl.DrilledMembers.AddRange(members.OfType<DateTime>().Distinct().Cast<object>());
                        break;
                    case DataTypes.Boolean:
                        lvl.DrilledMembers.AddRange(members.OfType<bool>().Distinct().Cast<object>());
                        break;
                    case DataTypes.String:
                        lvl.DrilledMembers.AddRange(members.OfType<string>().Distinct());
                        break;
                    default:
                        throw new NotImplementedException(string.Format("'{0}' is not a recognised {1}.", lvl.DataType, nameof(lvl.DataType)));
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Drilling up clears every drilled member of the lowest drilled level.
        /// </summary>
        public bool TryDrillColumnUp(Column col)
        {
            if (CanDrillColumnUp(col))
            {
                ((HierarchyColumn)col).DrillLevels.LowestDrilledLevel.DrilledMembers.Clear();
                return true;
            }

            return false;
        }

        /// <summary>
        /// The query kind is tested in order: joined query, then Report, then relational drilling.
        /// A JoinedQuery or Report is therefore never drilled relationally, even when
        /// UseRelationalDrilling is set.
        /// </summary>
        public bool TryDrillDimension(RowsetColumn col, TalmeVio.Model.Range rng)
        {
            if (!Table.AllowDrilling)
                return false;

            if (Table.Query is JoinedQuery)
            {
                // Empty cells are skipped. Leading '+', '-' and spaces are always trimmed here,
                // whatever IndentDrilledMembers says.
                var members = rng.Select(cell => cell.Text).Where(mem => !string.IsNullOrEmpty(mem)).Select(mem => mem.TrimStart('+', '-', ' '));
                return TryDrillColumn(col, members);
            }

            if (Table.Query is Report)
            {
                var startRow = this.Table.DataArea.Y;
                // Row indexes count from the top of the data area. Example: the data area starts
                // at row 10, so cells in rows 12 and 13 give indexes 2 and 3.
                var indexes = rng.Select(cell => cell.Row - startRow);

                return TryDrillColumn(col, indexes);
            }

            if (Table.UseRelationalDrilling)
            {
                var startRow = this.Table.DataArea.Y;
                var indexes = rng.Select(cell => cell.Row - startRow);

                return TryDrillRelationalColumn(col, indexes);
            }

            return false;
        }

        /// <summary>
        /// Works only for a joined-query column whose source field is a MEMBER_CAPTION field and
        /// whose sub-query is a Report. The field name with that suffix removed is used as the
        /// dimension name. Returns true once those checks pass, even when no member was drilled.
        /// </summary>
        public bool TryDrillColumn(RowsetColumn col, IEnumerable<string> members)
        {
            if (!Table.AllowDrilling)
                return false;
            var rc = col as JoinedQueryRowsetColumn;
            if (rc is null)
                return false;
            if (!rc.OriginalColumn.FieldName.Contains(".[MEMBER_CAPTION]"))
                return false;
            // The cast expects Table.Query to be a JoinedQuery; the sub-query is looked up by the
            // column's QueryGuid.
            var rep = ((JoinedQuery)Table.Query).Queries[rc.QueryGuid].Query as Report;
            if (rep is null)
                return false;
            var dimension = rc.OriginalColumn.FieldName.Replace(".[MEMBER_CAPTION]", "");

            foreach (var member in members)
            {
                var memberUniqueName = DataEngine.GetMemberUniqueNameFromCaptionOrKey(rep.Connection, dimension, member);
                // LEVEL_NUMBER is parsed with int.Parse, so a missing or non-numeric property
                // throws.
                var memberLevelInt = int.Parse(DataEngine.GetMemberProp(rep.Connection, memberUniqueName, "LEVEL_NUMBER"));
                // The member is drilled in every multidimensional report of the table that
                // contains the dimension, not only the report that resolved it.
                foreach (var rp in MultiDimensionalReports)
                    if (rp.TryFindDimension(dimension, out var dim))
                        dim.DrillMember(new DrilledMember(memberLevelInt, memberUniqueName));
            }

            return true;
        }

        /// <summary>
        /// Strips both '+' and '-' markers, and spaces only when members are indented. Example: "+
        /// Bikes" gives "Bikes" with indenting on and "  Bikes" with it off. Null stays null.
        /// </summary>
        string StripDrillIndicator(string s)
        {
            // remove indentations and drill indicators
            var charsToTrim = Table.IndentDrilledMembers ? new[] { '+', '-', ' ' } : new[] { '+', '-' };
            return s?.TrimStart(charsToTrim);
        }

        /// <summary>
        /// Like StripDrillIndicator, but leaves a leading '-', so only expandable '+' markers are
        /// removed when parsing cells to drill down.
        /// </summary>
        string StripDrillDownIndicator(string s)
        {
            // remove indentations and drill indicators
            var charsToTrim = Table.IndentDrilledMembers ? new[] { '+', ' ' } : new[] { '+' };
            return s?.TrimStart(charsToTrim);
        }

        /// <summary>
        /// Finds the report, the row dimension and that dimension's retrieved members for a column.
        /// The out values may be partly set when false is returned.
        /// </summary>
        bool TryGetDrillInfo(RowsetColumn col, int memIdx, out Report rep, out Dimension dim, out MemberInfoList retrievedMems)
        {
            rep = null;
            dim = null;
            retrievedMems = null;

            if (!Table.AllowDrilling)
                return false;

            if (Table.MembersOnRows is null)
                return false;

            rep = Table.Report;
            if (rep is null)
                return false;
            // the measure column will not have a dimension
            var rowDims = rep.Axes[Axes.Rows].Dimensions;
            // The first row dimension whose unique name is a prefix of the column's field name is
            // used.
            dim = rowDims.FirstOrDefault(d => col.FieldName.StartsWith(d.UniqueName));
            if (dim is null)
                return false;
            // should the table use the dimension or the attribute wrt the compact layout
            if (Table.Layout == Model.MultidimensionalLayouts.Compact)
            {
                // In compact layout one column shows members from several dimensions, so memIdx
                // picks which row dimension this member was written for.
                var memberToWriteByTuple = Table.CompactLayoutInfo[Axes.Rows].MemberToWriteByTuple[memIdx];
                dim = rowDims[memberToWriteByTuple];
            }

            var dimUN = dim.UniqueName;
            // Retrieved row members are matched to the dimension by unique name; without a match
            // the column cannot drill.
            retrievedMems = Table.MembersOnRows.FirstOrDefault(retMems => retMems.UniqueName == dimUN);
            if (retrievedMems is null)
                return false;
            return true;
        }

        /// <summary>
        /// Relational drilling allows only the first column. Otherwise the column must resolve
        /// drill info, using member index 0.
        /// </summary>
        public bool CanDrillColumn(RowsetColumn col) => this.Table.UseRelationalDrilling
            ? col.Index == 0
            : this.TryGetDrillInfo(col, 0, out Report _, out Dimension _, out MemberInfoList _);

        ReportController CreateReportController() => new(DataEngine, Table);
        
        /// <summary>
        /// Toggles the tree node at each visible row index. An expanded node's key is added to
        /// Drills and a collapsed one is removed, so the same row given twice ends where it
        /// started.
        /// </summary>
        public bool TryDrillRelationalColumn(RowsetColumn col, IEnumerable<int> rowIndexes)
        {
            bool atLeastOnApplied = false;
            foreach (var rowIndex in rowIndexes)
            {
                var node = Table.RelationalDrillInfo.Data.VisibleNodes[rowIndex];
                node.IsExpanded = !node.IsExpanded;
                if (node.IsExpanded)
                    Table.RelationalDrillInfo.Drills.Add(node.KeyAsString);
                else
                    Table.RelationalDrillInfo.Drills.Remove(node.KeyAsString);
                atLeastOnApplied = true;
            }

            // RefreshData is set to false only when at least one node was toggled. Empty input
            // changes nothing and returns false.
            if (atLeastOnApplied)
                Table.RelationalDrillInfo.RefreshData = false;
            return atLeastOnApplied;
        }

        /// <summary>
        /// The first index alone picks the dimension, which matters in compact layout. Indexes
        /// outside the retrieved members are dropped, yet true is still returned once drill info
        /// was found.
        /// </summary>
        public bool TryDrillColumn(RowsetColumn col, IEnumerable<int> memberIndexes)
        {
            var indexes = memberIndexes.ToArray();
            if (!indexes.Any())
                return false;

            if (!TryGetDrillInfo(col, indexes[0], out var rep, out var dim, out var retrievedMems))
                return false;

            // dimIdx is the dimension's position within its collection, and axis is the ID of the
            // axis that owns that collection.
            var dimIdx = dim.Dimensions.IndexOf(dim);
            var axis = dim.Dimensions.Axis.ID;
            // Example: with 5 retrieved members, the indexes -1, 2 and 7 keep only 2, giving one
            // GridMemberCell.
            var members = indexes.Where(idx => idx > -1 && idx < retrievedMems.Count)
              .Select(idx => new GridMemberCell(axis, dimIdx, idx, retrievedMems[idx].UniqueName, MemberInfo.MemberTypes.Member))
              .ToList();

            List<string[]> outerMembers = null;
            // Outer members are only collected when the drill mode returns or uses them.
            if (rep.DrillMode == DrillModes.DownReturnParentMembers || rep.DrillMode == DrillModes.Asymmetric)
                outerMembers = GetOuterMembers(members);

            // The compact conversion runs after the outer members were taken from the unconverted
            // cells.
            if (Table.Layout == Model.MultidimensionalLayouts.Compact && !Table.Report.UseDrillableAttributePaths) // NB Table.UseDrillableAttributePaths uses Table.Report.UseDrillableAttributePaths. DO NOT CHANGE TO TABLE.USEDRILLABLEATTRIBUTEPATHS - it is confusing because it has the same name as the report property
                members = ConvertCompactLowestLevelDrills(axis, members);

            var controller = new ReportController(DataEngine, Table);
            controller.DrillMembers(members, outerMembers);
            return true;
        }

        /// <summary>
        /// Each call builds a fresh ReportController over the same engine and table.
        /// </summary>
        List<string[]> GetOuterMembers(List<GridMemberCell> cells)
        {
            var controller = CreateReportController();
            return controller.GetOuterMembers(cells);
        }

        List<GridMemberCell> ConvertCompactLowestLevelDrills(Axes axis, List<GridMemberCell> cells)
        {
            var controller = CreateReportController();
            return controller.ConvertCompactLowestLevelDrills(cells);
        }

        /// <summary>
        /// If true then a specific attribute drilling path is supported by Table object and the underlaying report object/
        /// If false then no specific attribute drilling path is supported.
        /// </summary>
        /// <param name="useDrillableAttrs"></param>
        public void ConfigureForDrillableAttributePaths(bool useDrillableAttrs)
        {
            // Enabling sets the drill mode to return parent members and adds Rows to the compact
            // axes without clearing them. Disabling resets the compact axes to Rows alone and the
            // layout to Standard, while the drill mode stays as it is.
            if (useDrillableAttrs)
            {
                Report.UseDrillableAttributePaths = true;
                Report.DrillMode = DrillModes.DownReturnParentMembers;
                Table.CompactAxes.Add(Axes.Rows);
                Table.Layout = Model.MultidimensionalLayouts.Compact; // the drill member must be a row member
            }
            else
            {
                Report.UseDrillableAttributePaths = false;
                Table.CompactAxes.Clear();
                Table.CompactAxes.Add(Axes.Rows);
                Table.Layout = Model.MultidimensionalLayouts.Standard;
            }
        }  
   
        public bool CanSetupDefaultDrillableAttributePaths() => CreateReportController().CanSetupDefaultDrillableAttributePaths();
        
        public void SetupDefaultDrillableAttributePaths() => CreateReportController().SetupDefaultDrillableAttributePaths();

        /// <summary>
        /// Raised when the member selection has been updated for a Dimension
        /// </summary>
        public event EventHandler<TableDimensionEventArgs> MemberSelectionChanged;
        /// <summary>
        /// Raised only when there are subscribers. The worksheet argument is null when the table
        /// has no Location.
        /// </summary>
        protected void OnMemberSelectionChanged(Dimension dim)
        {
            if (MemberSelectionChanged != null)
            {
                var ws = Table.Location == null ? null : Table.Location.Worksheet;
                MemberSelectionChanged(this, new TableDimensionEventArgs(ws, Table, dim));
            }
        }

        /// <summary>
        /// The selection is applied through a ReportController before the event is raised, so
        /// handlers see the updated selection.
        /// </summary>
        public void SelectMembers(Dimension NewDimension)
        {
            var controller = CreateReportController();
            controller.SelectMembersImpl(NewDimension);

            OnMemberSelectionChanged(NewDimension);
        }
    }
}
