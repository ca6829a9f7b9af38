/*
 * SQL Server version of the relational SQL generator. Its overrides supply T-SQL fragments for row
 * limits, substring tests and date parts.
 */
using System.Globalization;
using TalmeVio.Data.Relational;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.Sql.SqlServer
{
    public class SqlGenerator : Relational.SqlGenerator
    {
        public SqlGenerator(CultureInfo currentCulture)
            : base(currentCulture)
        {
        }

        protected override string GetSelectLimitCommand(int? limit)
        {
            // The limit goes into the select list as "Top n" (a limit of 50 gives "Top 50"). Null
            // means no limit.
            return limit == null ? null : "Top " + limit.Value.ToString(CultureInfo.InvariantCulture);
        }

        protected override string GetLimitCommand(int? limit)
        {
            // Always null, because SQL Server expresses the limit through Top rather than a
            // trailing clause.
            return null;
        }

        protected override string GetContainsClause(string findIn, string find)
        {
            // Both arguments are concatenated as SQL text unchanged. CharIndex returns 0 when find
            // is absent, so the test is true only when a match position exists.
            return "(CharIndex(" + find + "," + findIn + ")>0)";
        }

        protected override string GetQuarterNumberExpression(string fieldName)
        {
            // Field names go through GetFieldExpression before being wrapped in the date function.
            return "DATEPART(QUARTER, " + GetFieldExpression(fieldName) + ")";
        }

        protected override string GetWeekdayNameExpression(string fieldName)
        {
            return "DATENAME(WEEKDAY, " + GetFieldExpression(fieldName) + ")";
        }

        protected override string GetWeekdayNumberExpression(string fieldName)
        {
            return "DATEPART(WEEKDAY, " + GetFieldExpression(fieldName) + ")";
        }

        protected override string GetMonthNameExpression(string fieldName)
        {
            return "DATENAME(MONTH, " + GetFieldExpression(fieldName) + ")";
        }
    }
}
