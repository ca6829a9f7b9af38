/*
 * Builds the DAX table expression for a query from its selected column groups, measures, where
 * filters, drill levels, table filters and sort columns. CreateTable turns each select group into
 * a Values or Summarize and crossjoins the groups. It then adds measures, wraps the result in a
 * calculation context that holds the filters, optionally drops zero rows, and applies the sort
 * last. Along the way it sets DaxColumn on every selected QueryColumn and appends each one to
 * queryColumns. The virtual members let a subclass change how summaries, contexts and single
 * columns are produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.AnalysisServices.Dax
{
    abstract class ColumnAllocator
    {
        /// <summary>
        /// The query that every expression built by this allocator is bound to.
        /// </summary>
        protected Query _qry;
        internal abstract bool TryGetQueryColumns(List<QueryColumnCollection> select, MemberColumn tcol, out QueryColumnCollection summary);
        internal abstract void ColumnAdded(List<QueryColumnCollection> select, bool canSumm);

        internal ColumnAllocator(Query qry) { _qry = qry; }

        internal virtual bool ColumnRequiresOwnTableExpression(MemberColumn col)
        {
            return col is HierarchyColumn || ColumnFunctionRequiresOwnTableExpression(col.Function);
        }
        private bool ColumnFunctionRequiresOwnTableExpression(TableFunction tableFunction)
        {
            TableRanking ranking;
            if (Query.TryFindRanking(tableFunction, out ranking)) return true;
            return false;
        }

        internal virtual bool RequiresNoMeasureFilters { get { return false; } }
        internal virtual bool KeepFiltersOnSelectColumns { get { return true; } }

        internal virtual bool CanUseValuesForSingleColumn { get { return true; } }

        /// <summary>
        /// By default the Summarize uses the group's table name as its base table; CreateTable
        /// fills in the column list afterwards.
        /// </summary>
        internal virtual Summarize CreateSummarize(QueryColumnCollection cols)
        {
            Table tbl = new Table(_qry);
            tbl.Name = cols.TableName;
            return new Summarize(_qry) { Table = tbl };
        }

        internal virtual AddColumns CreateAddColumns()
        {
            return new AddColumns(_qry);
        }

        /// <summary>
        /// The ref parameter is replaced by a CalculateTable that wraps the old expression, and
        /// that same wrapper is returned so filters can be added to it; after the call expr and the
        /// result are one object.
        /// </summary>
        internal virtual ICalculable GetCalculationContext(ref TableExpression expr)
        {
            CalculateTable calc = new CalculateTable(_qry);
            calc.Table = expr;
            expr = calc;
            return calc;
        }

        /// <summary>
        /// In the base allocator both hooks return false, meaning it handles neither automatic
        /// blank handling nor select-column filtering.
        /// </summary>
        internal virtual bool TryAutoHandleBlanks(bool nonBlank)
        {
            return false;
        }
        internal virtual bool TryFilterSelectColumns(ref TableExpression expr, ColumnExpression colExpr, TableFunction columnFunction)
        {
            return false;
        }

        /// <summary>
        /// Example: select groups {A} and {B, C} become a Values over A and a Summarize over B and
        /// C, joined by a Crossjoin, before measures and filters are applied. queryColumns is
        /// appended to in select order, so the caller passes in the list that collects the output
        /// columns.
        /// </summary>
        internal virtual TableExpression CreateTable(List<QueryColumnCollection> select, List<QueryColumn> measures, List<MemberColumn> where, List<HierarchyColumn> drill, List<QueryColumn> orderby, List<TableFunction> whereTableFilters, List<QueryColumn> queryColumns)
        {
            TableExpression topExpr = null;
            foreach (QueryColumnCollection col in select)
            { // Each QueryColumnCollection has a new summarize. 
                TableExpression summExpr;
                // The single column's DaxColumn is set here so that later column filters and
                // sorting can refer to it; a subclass can turn off CanUseValuesForSingleColumn to
                // force Summarize instead.
                if (col.Count == 1 && CanUseValuesForSingleColumn) // use VALUES function to just list distinct single values.
                {
                    ColumnExpression colExpr = ColumnExpression.Create(_qry, col[0].ReportColumn);
                    summExpr = new Values(_qry) { Column = colExpr };
                    col[0].DaxColumn = colExpr;
                    queryColumns.Add(col[0]);
                }
                else
                {
                    Summarize summ = CreateSummarize(col);
                    foreach (QueryColumn qcol in col)
                    {
                        ColumnExpression colExpr = ColumnExpression.Create(_qry, qcol.ReportColumn);
                        summ.Columns.Add(colExpr);
                        qcol.DaxColumn = colExpr;
                        queryColumns.Add(qcol);
                    }
                    summExpr = summ;
                }
                // Each column whose function needs writing wraps the group's expression in one
                // more filter, so several such columns nest one inside another in column order.
                foreach (QueryColumn qcol in col.Where(col1 => _qry.ColumnFunctionRequiresWriting(col1.ReportColumn.Function, true))) // only if function.
                {
                    summExpr = _qry.FilterSelectColumns(summExpr, qcol.DaxColumn, qcol.ReportColumn.Function);
                }
                // The first group becomes the root and each later group is crossjoined onto the
                // running result, so three groups give Crossjoin(Crossjoin(g1, g2), g3).
                if (topExpr == null) // for multiple hierarchies.
                    topExpr = summExpr;
                else
                    topExpr = new Crossjoin(_qry) { Table1 = topExpr, Table2 = summExpr };
            }
            // Measures are added before the calculation context is created, so the where and drill
            // filters wrap the measures as well as the selected columns.
            AddMeasures(ref topExpr, measures, queryColumns); // only expands if measures are present.
            // The calculation context is created only when at least one filter list is non-empty;
            // otherwise topExpr stays unwrapped.
            if (where.Count > 0 || drill.Count > 0 || whereTableFilters.Count > 0)
            {
                var wctbl = GetCalculationContext(ref topExpr);
                foreach (MemberColumn wcol in where)
                {
                    if (_qry.ColumnFunctionRequiresWriting(wcol.Function, true))
                    {
                        TableFilter tf;
                        // When the report enables TreatAs and the filter can be written that way,
                        // the where column is filtered by a TreatAs placed in the context, and
                        // continue skips the KeepFilters path.
                        if (_qry.Report.SummarizeColumnsUseTreatAs && (tf = wcol.Function as TableFilter) != null && TreatAs.CanWriteFilter(tf)) // Maybe use TreatAs technique for filtering when possible.
                        {
                            TreatAs ta = new TreatAs(_qry) { WriteAsVariable = _qry.UseVariables };
                            ta.Columns.Add(ColumnExpression.Create(_qry, wcol));
                            ta.Filter = tf.Filter;
                            wctbl.Filters.Add(ta);
                            continue;
                        }

                        // The where filter table is wrapped in KeepFilters, which adds it to the
                        // filters already on that column instead of replacing them.
                        TableExpression csexpr = _qry.CreateWhereFilter(wcol);
                        KeepFilters filter = new KeepFilters(_qry) { InnerTable = csexpr };
                        wctbl.Filters.Add(filter);
                    }
                }
                foreach (HierarchyColumn dcol in drill)
                {
                    // Only levels above the currently selected one are filtered: the loop stops
                    // when it reaches that level, so a drill at the first level adds nothing.
                    HierarchyColumn.HierarchyLevel lastlev = dcol.DrillLevels.CurrentSelectionLevel;
                    foreach (HierarchyColumn.HierarchyLevel lev in dcol.DrillLevels)
                    {
                        if (lev == lastlev) break;
                        if (Query.DrillRequiresWriting(lev) )
                        {
                            TableExpression wdexpr = _qry.CreateDrillFilter(lev);
                            KeepFilters filter = new KeepFilters(_qry) { InnerTable = wdexpr };
                            wctbl.Filters.Add(filter);
                        }
                    }
                }
                AddWhereTables(wctbl, whereTableFilters);
            }
            // Zero filtering wraps the fully filtered expression and runs before ordering, so the
            // OrderBy stays outermost.
            if (_qry.Report.RemoveZeros)
            {
                topExpr = FilterZero(measures, topExpr);
            }

            AddOrderBy(ref topExpr, orderby);
            return topExpr;
        }

        /// <summary>
        /// A row is kept if any measure is non-blank and is also non-zero when numeric or non-empty
        /// when a string; other data types get only the blank test. Example with numeric M1 and
        /// string M2: (Not(IsBlank(M1)) &amp;&amp; M1 &lt;&gt; 0) || (Not(IsBlank(M2)) &amp;&amp;
        /// not M2 = empty string). An empty measures list gives an OR with no terms.
        /// </summary>
        private TableExpression FilterZero(List<QueryColumn> measures, TableExpression topExpr)
        {
            Filter filter = new Filter(_qry)
            {
                Table = topExpr,
            };

            BooleanOrExpression logical = new BooleanOrExpression(_qry);
            filter.FilterClause = logical;

            foreach (QueryColumn col in measures)
            {
                BooleanAndExpression matchZero = new BooleanAndExpression(_qry);
                matchZero.Expressions.Add(new ColumnFilterExpression(_qry) { Column = col.DaxColumn, Filter = new DoubleNullFilterItem(new DoubleNullVariable(null)) { Operator=ComparisonOperators.NotEqualTo} });
                switch (col.ReportColumn.DataType)
                {
                    case DataTypes.Numeric:
                        matchZero.Expressions.Add(new ColumnFilterExpression(_qry) { Column = col.DaxColumn, Filter = new DoubleNullFilterItem(new DoubleNullVariable(0.0)) { Operator = ComparisonOperators.NotEqualTo } });
                        break;
                    case DataTypes.String:
                        matchZero.Expressions.Add(new ColumnFilterExpression(_qry) { Column = col.DaxColumn, Filter = new StringFilterItem(new StringVariable(string.Empty)) { Operator = ComparisonOperators.NotEqualTo, SearchType = SearchStringTypes.NotExact } });
                        break;
                }
                logical.Expressions.Add(matchZero);
            }

            topExpr = filter;
            return topExpr;
        }
        /// <summary>
        /// Each TableValues filter is turned into a TreatAs that carries its columns, data and
        /// rows, but only when the report enables TreatAs; any other table function that needs
        /// writing throws NotImplementedException.
        /// </summary>
        protected void AddWhereTables(ICalculable calctbl, List<TableFunction> whereTableFilters) 
        {
            foreach (TableFunction tblfn in whereTableFilters)
            { // where-able TableFunctions.
                if (_qry.TableFunctionRequiresWriting(tblfn, true))
                {
                    // Need to filter MemberColumn to constant. Use TreatAs function.
                    if(_qry.Report.SummarizeColumnsUseTreatAs && tblfn is TableValues)
                    {
                        TableValues tblvals = (TableValues)tblfn;
                        TreatAs ta = new TreatAs(_qry) { WriteAsVariable = _qry.UseVariables };
                        ta.Columns.AddRange(tblvals.Columns.Select(col=>ColumnExpression.Create(_qry, col)));
                        ta.Data = tblvals.Data;
                        ta.Rows = tblvals.Rows;
                        calctbl.Filters.Add(ta);
                        continue;
                    }
                    throw new NotImplementedException();
                }
            }
        }
        /// <summary>
        /// With no measures, Query.AddNoMeasureFilters gets the chance to adjust topExpr instead.
        /// </summary>
        protected void AddMeasures(ref TableExpression topExpr, List<QueryColumn> measures, List<QueryColumn> queryColumns)
        {
            if (measures.Count > 0)
                _qry.AddMeasures(ref topExpr, measures, queryColumns);
            else
                _qry.AddNoMeasureFilters(ref topExpr);
        }
        /// <summary>
        /// Each member column gets SortAscending from its sort order, with Unsorted and any
        /// unlisted value treated as ascending; measures keep their default direction but stay in
        /// the list passed to OrderBy. Every member column in orderby must already have its
        /// DaxColumn set, and an empty list leaves topExpr unchanged.
        /// </summary>
        protected void AddOrderBy(ref TableExpression topExpr, List<QueryColumn> orderby)
        {
            if (orderby.Count == 0) return;

            foreach (QueryColumn col in orderby)
            {
                if (col.ReportColumn is Measure) continue; // We can't sort on measures.
                if (col.ReportColumn is MemberColumn) {
                    switch (((MemberColumn)col.ReportColumn).SortOrder)
                    {
                        case MemberSortOrders.Ascending:
                        case MemberSortOrders.Unsorted:
                        default:
                            col.DaxColumn.SortAscending = true;
                            break;
                        case MemberSortOrders.Descending:
                            col.DaxColumn.SortAscending = false;
                            break;
                    }
                }
                
            }

            OrderBy ord = new OrderBy(_qry);
            ord.Table = topExpr;
            ord.OrderByColumns = orderby;
            topExpr = ord;
        }
    }
}
