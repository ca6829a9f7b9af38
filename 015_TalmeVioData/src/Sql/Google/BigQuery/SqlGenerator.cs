using System.Globalization;

namespace TalmeVio.Data.Sql.Google.BigQuery
{
    /// <summary>
    /// BigQuery's standard SQL dialect: names in backquotes, a trailing LIMIT (as its syntax provider declares),
    /// || concatenation, StrPos for containment and Extract for date parts.
    /// </summary>
    public class SqlGenerator : Relational.SqlGenerator
    {
        public SqlGenerator(CultureInfo currentCulture) : base(currentCulture)
        {
        }

        protected override string GetSelectLimitCommand(int? limit)
        {
            return null;
        }

        protected override string GetLimitCommand(int? limit)
        {
            return limit.HasValue ? "Limit " + limit.Value.ToString(CultureInfo.InvariantCulture) : null;
        }

        /// <summary>
        /// A backquote inside the name is escaped with a backslash.
        /// </summary>
        public override string EscapeField(string field)
        {
            return "`" + field.Replace("`", "\\`") + "`";
        }

        /// <summary>
        /// BigQuery string literals escape a quote with a backslash, not by doubling it.
        /// </summary>
        public override string EscapeValue(string str)
        {
            return "'" + str.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
        }

        public override string EscapeValue(bool b)
        {
            return b ? "true" : "false";
        }

        protected override string GetContainsClause(string findIn, string find)
        {
            return "(StrPos(" + findIn + "," + find + ")>0)";
        }

        protected override string SqlConcatOperator => " || ";

        protected override string ToSqlString(string expression)
        {
            return "Cast(" + expression + " as string)";
        }

        protected override string GetYearNumberExpression(string fieldName)
        {
            return "Extract(YEAR FROM " + GetFieldExpression(fieldName) + ")";
        }

        protected override string GetQuarterNumberExpression(string fieldName)
        {
            return "Extract(QUARTER FROM " + GetFieldExpression(fieldName) + ")";
        }

        protected override string GetMonthNumberExpression(string fieldName)
        {
            return "Extract(MONTH FROM " + GetFieldExpression(fieldName) + ")";
        }

        protected override string GetDayNumberExpression(string fieldName)
        {
            return "Extract(DAY FROM " + GetFieldExpression(fieldName) + ")";
        }

        /// <summary>
        /// DayOfWeek counts Sunday as 1, so 1 is taken off for 0 (Sunday) to 6 (Saturday).
        /// </summary>
        protected override string GetWeekdayNumberExpression(string fieldName)
        {
            return "(Extract(DAYOFWEEK FROM " + GetFieldExpression(fieldName) + ") - 1)";
        }

        protected override string GetWeekdayNameExpression(string fieldName)
        {
            return "Format_Date('%A', " + GetFieldExpression(fieldName) + ")";
        }

        protected override string GetMonthNameExpression(string fieldName)
        {
            return "Format_Date('%B', " + GetFieldExpression(fieldName) + ")";
        }
    }
}
