/*
 * Holds the link between a report column, its position in the report's select list and the DAX
 * expression that produces it, plus a list of such links grouped under one table name.
 */
using System.Collections.Generic;

using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.AnalysisServices.Dax
{
    internal class QueryColumn
    {
        internal QueryColumn(Column reportColumn, int reportIndex, ColumnExpression queryColumn)
        {
            this.ReportColumn = reportColumn;
            this.ReportIndex = reportIndex;
            this.DaxColumn = queryColumn;
        }
        internal Column ReportColumn;
        /// <summary>
        /// This is -1 when the column is not in the report's select list, as FindIndex returns on
        /// no match.
        /// </summary>
        internal int ReportIndex;
        internal ColumnExpression DaxColumn;
        internal bool Ignore;
        internal string Usage;
    }

    internal class QueryColumnCollection : List<QueryColumn>
    {
        internal QueryColumnCollection(string tableName, bool canSummarizeMoreColumns)
        {
            TableName = tableName;
            CanSummarizeMoreColumns = canSummarizeMoreColumns;
        }
        internal string TableName;
        internal bool CanSummarizeMoreColumns;
    }
}
