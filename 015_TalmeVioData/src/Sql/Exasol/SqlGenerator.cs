/*
 * Supplies Exasol-specific SQL fragments to the shared generator. It puts the row limit in a
 * trailing LIMIT clause, wraps identifiers in double quotes, tests containment with StrPos and
 * joins strings with ||. Date parts use EXTRACT cast to integer, month and weekday names use
 * to_char, and procedures run as SELECT with parenthesized parameters.
 */
using System.Globalization;
using TalmeVio.Data.Relational;
namespace TalmeVio.Data.Sql.Exasol
{
    public class SqlGenerator : TalmeVio.Data.Relational.SqlGenerator
	{
        // Note we need to add double quote quoting e.g.  "<name>"
        public SqlGenerator(CultureInfo currentCulture)
			: base(currentCulture)
		{ }

		/// <summary>
		/// Returns null so nothing is inserted after SELECT; the limit is handled by
		/// GetLimitCommand instead.
		/// </summary>
		protected override string GetSelectLimitCommand(int? limit)
		{
			return null;
		}

		protected override string GetLimitCommand(int? limit)
		{
			// A limit of 100 gives "Limit 100", and a null limit gives no clause. InvariantCulture
			// keeps the digits free of grouping separators.
			return limit.HasValue ? "Limit " + limit.Value.ToString(CultureInfo.InvariantCulture) : null;
		}

		public override string EscapeField(string field)
		{
			// The name is wrapped as given, so Sales becomes "Sales".
			return '\"' + field + '\"';
		}

	    protected override string GetContainsClause(string findIn, string find)
	    {
	        // find is inserted verbatim, so it must already be an SQL expression or quoted
	        // literal. A position above 0 means it was found.
	        return string.Format("(StrPos({0},{1})>0)", findIn, find);
	    }

	    protected override string SqlConcatOperator
	    {
	        get { return " || "; }
	    }

	    protected override string GetYearNumberExpression(string fieldName)
        {
            return "Cast(Extract(YEAR FROM " + GetFieldExpression(fieldName) + ") as integer)";        // Wrapping in cast to "integer" allows moqui to map to Int32, otherwise it would map to Int64
        }
        protected override string GetQuarterNumberExpression(string fieldName)
        {
            return "Cast(Extract(QUARTER FROM " + GetFieldExpression(fieldName) + ") as integer)";
        }
        protected override string GetMonthNumberExpression(string fieldName)
        {
            return "Cast(Extract(MONTH FROM " + GetFieldExpression(fieldName) + ") as integer)";
        }
        protected override string GetDayNumberExpression(string fieldName)
        {
            return "Cast(Extract(DAY FROM " + GetFieldExpression(fieldName) + ") as integer)";
        }
        protected override string GetWeekdayNumberExpression(string fieldName)
        {
            return "Cast(Extract(DOW FROM " + GetFieldExpression(fieldName) + ") as integer)";
        }
        protected override string GetWeekdayNameExpression(string fieldName)
        {
            // The format text goes through EscapeValue, so it reaches the SQL as a string literal.
            return "to_char(" + GetFieldExpression(fieldName) + ", " + EscapeValue("FMDay") + ")";
        }
        protected override string GetMonthNameExpression(string fieldName)
        {
            return "to_char(" + GetFieldExpression(fieldName) + ", " + EscapeValue("FMMonth") + ")";
        }

        /// <summary>
        /// Procedure calls are written as SELECT followed by the name and parenthesized parameters.
        /// </summary>
        protected override string ExecuteProcedureKeyword { get { return "SELECT"; } }
		/// <summary>
		/// Requires parameters
		/// </summary>
		protected override bool ExecuteProcedureRequiresParens { get { return true; } }
	}
}
