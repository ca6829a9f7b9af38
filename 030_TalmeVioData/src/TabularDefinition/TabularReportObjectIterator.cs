/*
 * Walks the columns of a TabularReport and reports each object it reaches to an overridable hook;
 * every hook does nothing unless a subclass overrides it. FindObjects visits the select columns
 * and then the where columns. For each collection it calls OnColumns, and for each column it calls
 * OnColumn and then follows that column's chain of table functions. A filter in the chain reports
 * itself and then its tree of filter items, which are dispatched by concrete type to the matching
 * OnFilterItem overload. Combination items are reported and then their children are walked
 * recursively.
 */
namespace TalmeVio.Data.TabularDefinition
{
    public class TabularReportObjectIterator
    {
        private TabularReport _report;

        /// <summary>
        /// The report is stored once, and FindObjects reads its column sets at call time, so
        /// changes made before the call are seen.
        /// </summary>
        public TabularReportObjectIterator(TabularReport report)
        {
            _report = report;
        }

        protected virtual void OnReport(TabularReport rep) { }

        protected virtual void OnColumns(ColumnCollection columns) { }
        protected virtual void OnColumn(Column column) { }
        protected virtual void OnFilter(TableFilter filter) { }
        protected virtual void OnRanking(TableRanking ranking) { }
        protected virtual void OnFilterItem(StringFilterItem item) {}
        protected virtual void OnFilterItem(IntFilterItem item) { }
        protected virtual void OnFilterItem(DoubleFilterItem item) { }
        protected virtual void OnFilterItem(BoolFilterItem item) { }
        protected virtual void OnFilterItem(DateTimeFilterItem item) { }
        protected virtual void OnFilterItem(IntNullFilterItem item) { }
        protected virtual void OnFilterItem(DoubleNullFilterItem item) { }
        protected virtual void OnFilterItem(BoolNullFilterItem item) { }
        protected virtual void OnFilterItem(DateTimeNullFilterItem item) { }
        protected virtual void OnFilterItem(StringArrayFilterItem item) { }
        protected virtual void OnFilterItem(IntArrayFilterItem item) { }
        protected virtual void OnFilterItem(DoubleArrayFilterItem item) { }
        protected virtual void OnFilterItem(BoolArrayFilterItem item) { }
        protected virtual void OnFilterItem(DateTimeArrayFilterItem item) { }
        protected virtual void OnFilterItem(IntNullArrayFilterItem item) { }
        protected virtual void OnFilterItem(DoubleNullArrayFilterItem item) { }
        protected virtual void OnFilterItem(BoolNullArrayFilterItem item) { }
        protected virtual void OnFilterItem(DateTimeNullArrayFilterItem item) { }
        protected virtual void OnFilterItem(OrFilterItem item) { }
        protected virtual void OnFilterItem(AndFilterItem item) { }


        /// <summary>
        /// Select columns are visited before where columns. UnusedColumns, SelectFilter and
        /// WhereFilters are not walked.
        /// </summary>
        public void FindObjects()
        {
            FindObjects(_report.SelectColumns);
            FindObjects(_report.WhereColumns);
        }

        private void FindObjects(ColumnCollection columns)
        {
            // OnColumns runs once per collection, before any OnColumn, even when the collection is
            // empty.
            OnColumns(columns);
            foreach (var col in columns)
            {
                OnColumn(col);
                FindObjects(col.Function);
            }
        }

        /// <summary>
        /// Follows the nested Function links until one is null. A filter reports itself and its
        /// item tree before the next link is followed, a ranking reports only itself, and any other
        /// function kind just passes through.
        /// </summary>
        private void FindObjects(TableFunction columnFunction)
        {
            if (columnFunction == null)
                return;

            if( columnFunction is TableFilter filter )
            {
                OnFilter(filter);
                FindObjects(filter.Filter);
            }
            else if( columnFunction is TableRanking ranking )
            {
                OnRanking(ranking);
            }

            FindObjects(columnFunction.Function);
        }
        private void FindObjects(IFilterItem item)
        {
            // Only the first matching type test runs, so each item gets exactly one typed hook. A
            // null item or an unrecognised type gets no hook.
            if (item is StringFilterItem strItem)
            {
                OnFilterItem(strItem);
            }
            else if (item is IntFilterItem intItem)
            {
                OnFilterItem(intItem);
            }
            else if (item is DoubleFilterItem dblItem)
            {
                OnFilterItem(dblItem);
            }
            else if (item is BoolFilterItem boolItem)
            {
                OnFilterItem(boolItem);
            }
            else if (item is DateTimeFilterItem dtItem)
            {
                OnFilterItem(dtItem);
            }
            else if (item is IntNullFilterItem intNullItem)
            {
                OnFilterItem(intNullItem);
            }
            else if (item is DoubleNullFilterItem dblNullItem)
            {
                OnFilterItem(dblNullItem);
            }
            else if (item is BoolNullFilterItem boolNullItem)
            {
                OnFilterItem(boolNullItem);
            }
            else if (item is DateTimeNullFilterItem dtNullItem)
            {
                OnFilterItem(dtNullItem);
            }
            else if (item is StringArrayFilterItem strArrItem)
            {
                OnFilterItem(strArrItem);
            }
            else if (item is IntArrayFilterItem intArrItem)
            {
                OnFilterItem(intArrItem);
            }
            else if (item is DoubleArrayFilterItem dblArrItem)
            {
                OnFilterItem(dblArrItem);
            }
            else if (item is BoolArrayFilterItem boolArrItem)
            {
                OnFilterItem(boolArrItem);
            }
            else if (item is DateTimeArrayFilterItem dtArrItem)
            {
                OnFilterItem(dtArrItem);
            }
            else if (item is IntNullArrayFilterItem intNullArrItem)
            {
                OnFilterItem(intNullArrItem);
            }
            else if (item is DoubleNullArrayFilterItem dblNullArrItem)
            {
                OnFilterItem(dblNullArrItem);
            }
            else if (item is BoolNullArrayFilterItem boolNullArrItem)
            {
                OnFilterItem(boolNullArrItem);
            }
            else if (item is DateTimeNullArrayFilterItem dtNullArrItem)
            {
                OnFilterItem(dtNullArrItem);
            }
            else if (item is CombinationFilterItem cbi)
            {
                // A combination is reported before its children. Its children are still visited
                // when it is neither an Or nor an And item.
                if (cbi is OrFilterItem orItem)
                {
                    OnFilterItem(orItem);
                }
                else if ( cbi is AndFilterItem andItem)
                {
                    OnFilterItem(andItem);
                }
                foreach (var subI in cbi.Items)
                    FindObjects(subI);
            }
        }
    }
}
