/*
 * Builds a query that walks the rows of one main table instead of summarizing. The first select
 * group's table is filtered by the where columns it can reach and by the selected member columns,
 * then columns from other tables are added through RELATED, followed by measures, the remaining
 * where filters in a calculation context, an optional projection and the order by. CreateTable
 * sets _mainTable and _relatedTables, and AddFilter and GetColumnExpr read them, so they rely on
 * it having run first.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.AnalysisServices.Dax
{
    internal class RelateAcrossTables : SummarizeAcrossTables
    {
        protected string _mainTable;
        /// <summary>
        /// The main table's reachable set, which includes the main table itself; where columns on
        /// these tables filter rows directly, while others wait in restOfWhereCols.
        /// </summary>
        protected HashSet<string> _relatedTables;

        internal RelateAcrossTables(Query qry)
            : base(qry)
        {

        }

        /// <summary>
        /// Unlike the base, a column that no select group can reach is an error, so this only ever
        /// returns true.
        /// </summary>
        protected override bool TryFindTable(List<QueryColumnCollection> select, MemberColumn tcol, out int expandAt, out string expandTable)
        {
            var emptyCol = base.TryFindTable(select, tcol, out expandAt, out expandTable);

            if (!emptyCol)
                throw new Exception("Could not find base table to query. Column " + tcol.TableName 
                    + " - " + tcol.ColumnName + " is not related to " + select[0].TableName + ".");

            return emptyCol;
        }

        protected virtual bool AlwaysUseAliasForOrderBy { get { return false; } }

        /// <summary>
        /// Hook for subclasses; it may replace both the top expression and the table that order-by
        /// columns are looked up in.
        /// </summary>
        protected virtual void AddSelectColumns(ref TableExpression topExpr, ref IAliasedColumns aliasTable, QueryColumnCollection selectCols, List<QueryColumn> queryColumns)
        {
        }

        internal override TableExpression CreateTable(List<QueryColumnCollection> select, List<QueryColumn> measures, List<MemberColumn> where, List<HierarchyColumn> drill, List<QueryColumn> orderby, 
            List<TableFunction> whereTableFilters, List<QueryColumn> queryColumns)
        {
            // Only the first select group is used, and an empty list throws here.
            var selCol = select[0];

            _mainTable = selCol.TableName;
            _relatedTables = _summarisableTables[_mainTable];

            TableExpression topExpr = new Table(_qry) { Name = _mainTable };

            // Hierarchy columns are swapped for their selected level so the index lookups by table
            // and column name can match them.
            List<Column> selCols = _qry.Report.SelectColumns.ToList();

            for (int i = 0; i < selCols.Count; i++)
            {
                var hCol = selCols[i] as HierarchyColumn;

                if (hCol != null)
                    selCols[i] = _qry.GetHierarchySelectionLevel(hCol);
            }

            // First add all columns from the measure table
            queryColumns.AddRange(_qry.DataEngine.GetTableColumns(_qry.Connection, _mainTable, true, TableColumnTypes.Standard)
                .OrderBy(c => Int32.Parse(c["XL3_COLUMN_INDEX"]))
                .Select (c =>
                {
                    // Columns come in numeric XL3_COLUMN_INDEX order, so 10 follows 9 rather than
                    // 1, and they carry no DAX expression of their own.
                    string colName = c["XL3_COLUMN_NAME"];
                    return new QueryColumn(_qry.DataEngine.InitTableColumn(_qry.Connection, _mainTable, colName),
                        selCols.FindIndex(sc => sc.TableName == _mainTable && sc.ColumnName == colName),
                        null);
                }));
                
            List<MemberColumn> restOfWhereCols = new List<MemberColumn>();

            foreach (var col in where)
            {
                if (_relatedTables.Contains(col.TableName))
                {
                    topExpr = AddFilter(topExpr, col);
                }
                else
                {
                    restOfWhereCols.Add(col);
                }
            }

            // Selected member columns also narrow the rows through their own column function, on
            // top of the where filters above.
            foreach (var col in select[0].Select(c => c.ReportColumn).OfType<MemberColumn>())
            {
                topExpr = AddFilter(topExpr, col);
            }

            // addTableExpr keeps hold of this AddColumns after topExpr is wrapped further, so
            // RELATED columns and order-by lookups still reach it.
            AddColumns addTableExpr = new AddColumns(_qry) { Table = topExpr };
            topExpr = addTableExpr;

            foreach(var col in select[0].Select(c=>c.ReportColumn).OfType<MemberColumn>())
            {
                if (col.TableName != _mainTable)
                {
                    // RELATED needs a member column expression, so the created expression is cast;
                    // main-table columns get no extra column here.
                    var queryCol = (MemberColumnExpression)ColumnExpression.Create(_qry, col);

                    RelatedColumnExpression col2 = new RelatedColumnExpression(_qry) { Column = queryCol }; // We'll use ths expression

                    addTableExpr.AliasedColumns.Add(new AliasedColumnExpression(_qry)
                    {
                        CanUseAlias = true,
                        Alias = _qry.GetAlias(col),
                        Column = col2
                    });

                    queryColumns.Add(new QueryColumn(col,
                        selCols.FindIndex(sc => sc.TableName == col.TableName && sc.ColumnName == col.ColumnName),
                        col2));
                }
            }

            AddMeasures(ref topExpr, measures, queryColumns);


            if (restOfWhereCols.Count > 0 || whereTableFilters.Count > 0)
            {
                ICalculable calcContext = GetCalculationContext(ref topExpr);

                foreach (var col in restOfWhereCols)
                {
                    if(_qry.ColumnFunctionRequiresWriting(col.Function, true))
                    {
                        TableExpression colFilter = _qry.CreateWhereFilter(col);

                        calcContext.Filters.Add(new KeepFilters(_qry) { InnerTable = colFilter });
                    }
                }

                AddWhereTables(calcContext, whereTableFilters);
            }

            // This defaults to the AddColumns holding the RELATED aliases, and a subclass may swap
            // it for its own projection.
            IAliasedColumns selectColumnsFrom = addTableExpr;
            AddSelectColumns(ref topExpr, ref selectColumnsFrom, selCol, queryColumns);


            foreach (var col in orderby)
            {
                // Only member columns that are not Measure objects are re-resolved against the
                // final column source, so ordering names something present in it.
                if (!(col.ReportColumn is Measure) && col.ReportColumn is MemberColumn)
                {
                    col.DaxColumn = GetColumnExpr(selectColumnsFrom, col.ReportColumn, AlwaysUseAliasForOrderBy);
                }
            }

            AddOrderBy(ref topExpr, orderby);

            return topExpr;
        }

        /// <summary>
        /// Wraps topExpr in the column's function only when that needs writing; a column outside
        /// the main table is wrapped in RELATED first.
        /// </summary>
        private TableExpression AddFilter(TableExpression topExpr, MemberColumn col)
        {
            if (_qry.ColumnFunctionRequiresWriting(col.Function, true))
            {
                ColumnExpression colExpr = ColumnExpression.Create(_qry, col);

                if(col.TableName != _mainTable)
                {
                    colExpr = new RelatedColumnExpression(_qry) { Column = (MemberColumnExpression)colExpr };
                }
                                
                topExpr = _qry.CreateColumnFunction(topExpr, colExpr, col.Function);
            }

            return topExpr;
        }

        /// <summary>
        /// A main-table column is referenced directly unless alwaysUseAlias is set. Any other
        /// column is matched in aliasTable by its underlying table and column name, looking through
        /// RELATED and alias layers, and a new plain expression is made when nothing matches.
        /// Column types other than member and measure columns throw.
        /// </summary>
        protected ColumnExpression GetColumnExpr(IAliasedColumns aliasTable, Column col, bool alwaysUseAlias)
        {
            if (!alwaysUseAlias && col.TableName == _mainTable)
                return ColumnExpression.Create(_qry, col);

            ColumnExpression queryCol;

            if (col is MemberColumn)
            {
                queryCol = aliasTable.AliasedColumns.Find(ace =>
                {
                    MemberColumnExpression ace2 = UnwrapMemberAlias<MemberColumnExpression>(ace.Column);

                    return ace2 != null && ace2.Table == col.TableName && ace2.Column == col.ColumnName;
                });
            }
            else if (col is MeasureColumn)
            {
                queryCol = aliasTable.AliasedColumns.Find(ace =>
                {
                    MeasureColumnExpression ace2 = UnwrapMemberAlias<MeasureColumnExpression>(ace.Column);

                    return ace2 != null && ace2.Measure.TableName == col.TableName && ace2.Measure.ColumnName == col.ColumnName;
                });
            }
            else
                throw new NotImplementedException("Invalid column type : " + col.GetType().Name);

            return queryCol ?? ColumnExpression.Create(_qry, col);

        }

        /// <summary>
        /// Peels RelatedColumnExpression and AliasedColumnExpression layers until a T is found, or
        /// returns null; for example, an alias around RELATED around a member column yields that
        /// member column.
        /// </summary>
        private static T UnwrapMemberAlias<T>(ColumnExpression col) where T : ColumnExpression
        {
            T ret = col as T;
            if (ret != null)
                return ret;
            
            RelatedColumnExpression colRel = col as RelatedColumnExpression;
            if(colRel != null)
            {
                return UnwrapMemberAlias<T>(colRel.Column);
            }

            AliasedColumnExpression colAlias = col as AliasedColumnExpression;
            if (colAlias != null)
            {
                return UnwrapMemberAlias<T>(colAlias.Column);
            }
            return null;
       }
    }
}
