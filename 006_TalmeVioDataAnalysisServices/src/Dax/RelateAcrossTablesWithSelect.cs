/*
 * A variant of the main-table query that ends in a SELECTCOLUMNS projection and always orders by
 * aliases taken from that projection.
 */
using System.Collections.Generic;

using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.AnalysisServices.Dax
{
    internal class RelateAcrossTablesWithSelect : RelateAcrossTables
    {
        internal RelateAcrossTablesWithSelect(Query qry)
            : base(qry)
        {
        }

        internal override TableExpression CreateTable(List<QueryColumnCollection> select, List<QueryColumn> measures, List<MemberColumn> where, List<HierarchyColumn> drill, List<QueryColumn> orderby,
            List<TableFunction> whereTableFilters, List<QueryColumn> queryColumns)
        {
            return base.CreateTable(select, measures, where, drill, orderby, whereTableFilters, queryColumns);
        }

        protected override bool AlwaysUseAliasForOrderBy
        {
            get { return true; }
        }
        
        /// <summary>
        /// Discards the query columns built so far and rebuilds them. Every report select column
        /// comes first, at its report index, and then the first select group's columns that are
        /// missing from the report select list. Each is resolved against the incoming aliasTable
        /// before that table is replaced.
        /// </summary>
        protected override void AddSelectColumns(ref TableExpression topExpr, ref IAliasedColumns aliasTable, QueryColumnCollection selectCols, List<QueryColumn> queryColumns)
        {
            queryColumns.Clear();

            var selectColsExpr = new SelectColumns(_qry) { Table = topExpr };

            for (int repSelI = 0; repSelI < _qry.Report.SelectColumns.Count; repSelI++)
            {
                var repSelCol = _qry.Report.SelectColumns[repSelI];

                AddColumn(aliasTable, repSelCol, repSelI, selectColsExpr, queryColumns);
            }

            foreach (var qCol in selectCols)
            {
                // A ReportIndex of -1 marks a column absent from the report select list, so no
                // report column is added twice.
                if (qCol.ReportIndex == -1)
                {
                    var repNonSelCol = qCol.ReportColumn;
                    AddColumn(aliasTable, repNonSelCol, -1, selectColsExpr, queryColumns);
                }
            }

            // Both are replaced so that order by resolves against the projection.
            topExpr = selectColsExpr;
            aliasTable = selectColsExpr;
        }

        private void AddColumn(IAliasedColumns aliasTable, Column col, int reportIndex, IAliasedColumns addTo, List<QueryColumn> queryColumns)
        {
            // Passing false keeps main-table columns as direct references inside the projection.
            var colAlias = new AliasedColumnExpression(_qry) { CanUseAlias = true, Alias = _qry.GetAlias(col), Column = GetColumnExpr(aliasTable, col, false) };
            addTo.AliasedColumns.Add(colAlias);
            queryColumns.Add(new QueryColumn(col, reportIndex, colAlias));
        }
    }
}
