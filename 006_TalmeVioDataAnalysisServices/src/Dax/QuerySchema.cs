using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.AnalysisServices.Dax
{
    internal class QuerySchema : Query
    {
        public QuerySchema(DataAccessorBase de, TabularReport rep) : base(de,rep)
        {
        }

        /// <summary>
        /// Every column function is written, so the schema query still yields its one empty row
        /// when no values exist.
        /// </summary>
        protected internal override bool ColumnFunctionRequiresWriting(TableFunction func, bool IgnoreEmptyFilters)
        {
            // Always write, as we always need to return one empty row, in case there are no values
            return true;
        }

        /// <summary>
        /// A filter whose clause is always false keeps the table's column shape while returning no
        /// data rows, which is all a schema query needs.
        /// </summary>
        protected internal override TableExpression CreateColumnFunction(TableExpression tblExpr, ColumnExpression colExpr, TableFunction columnFunction)
        {
            return new Filter(this) { Table = tblExpr, FilterClause = new FalseExpression(this) };
        }

    }
}
