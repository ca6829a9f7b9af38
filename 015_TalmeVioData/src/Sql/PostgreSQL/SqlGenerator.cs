/*
 * Supplies the PostgreSQL flavour of the relational SQL generator: a trailing Limit clause,
 * double-quoted identifiers, || concatenation, StrPos for substring tests and Extract-based date
 * parts. Procedures are invoked with SELECT and parenthesised arguments.
 */
using System.Globalization;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.Sql.PostgreSQL
{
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
            if (limit.HasValue)
            {
                return "Limit " + limit.Value.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                return null;
            }
        }

        public override string EscapeField(string field)
        {
            return "\"" + field + "\"";
        }

        /// <summary>
        /// StrPos returns the 1-based position of find within findIn, or 0 when it is absent, so
        /// the test is true for any match; StrPos('abc','c') is 3.
        /// </summary>
        protected override string GetContainsClause(string findIn, string find)
        {
            return "(StrPos(" + findIn + "," + find + ")>0)";
        }

        protected override string SqlConcatOperator
        {
            get { return " || "; }
        }

        /// <summary>
        /// Extract returns a fractional numeric type, so each date part is cast to integer to give
        /// whole numbers.
        /// </summary>
        protected override string GetYearNumberExpression(string fieldName)
        {
            return "Cast(Extract(YEAR FROM " + GetFieldExpression(fieldName) + ") as integer)";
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

        /// <summary>
        /// DOW numbers Sunday as 0 through Saturday as 6.
        /// </summary>
        protected override string GetWeekdayNumberExpression(string fieldName)
        {
            return "Cast(Extract(DOW FROM " + GetFieldExpression(fieldName) + ") as integer)";
        }

        /// <summary>
        /// FM drops the blank padding to_char adds, so names come back without trailing spaces.
        /// </summary>
        protected override string GetWeekdayNameExpression(string fieldName)
        {
            return "to_char(" + GetFieldExpression(fieldName) + ", " + EscapeValue("FMDay") + ")";
        }

        protected override string GetMonthNameExpression(string fieldName)
        {
            return "to_char(" + GetFieldExpression(fieldName) + ", " + EscapeValue("FMMonth") + ")";
        }

        /// <summary>
        /// Functions are called by selecting them, hence SELECT with parenthesised arguments.
        /// </summary>
        protected override string ExecuteProcedureKeyword
        {
            get { return "SELECT"; }
        }

        protected override bool ExecuteProcedureRequiresParens
        {
            get { return true; }
        }
    }
}
