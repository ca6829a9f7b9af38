/*
 * Supplies the Oracle flavour of the relational SQL generator: limits become a trailing FETCH
 * FIRST n ROWS ONLY clause, identifiers are double-quoted, strings are joined with the ||
 * operator, and date parts are read with Extract or to_char format models. Left and Right are
 * built from Substr, and procedures are run with CALL and parenthesised arguments.
 */
using System.Globalization;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.Sql.Oracle
{
    public class SqlGenerator : Relational.SqlGenerator
    {

        public SqlGenerator(CultureInfo currentCulture) : base(currentCulture)
        {
        }

        protected override string SubSelectPrefix
        {
            get { return "xl3_table_alias__"; }
        }

        protected override string GetSelectLimitCommand(int? limit)
        {
            return null;
        }

        /// <summary>
        /// For a limit of 10 this yields FETCH FIRST 10 ROWS ONLY; with no limit it returns null
        /// and no clause is added.
        /// </summary>
        protected override string GetLimitCommand(int? limit)
        {
            if (limit.HasValue)
            {
                return "FETCH FIRST " + limit.Value.ToString(CultureInfo.InvariantCulture) + " ROWS ONLY";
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

        protected override string SqlConcatOperator
        {
            get { return " || "; }
        }

        protected override string ToSqlString(string expression)
        {
            return "Cast(" + expression + " as varchar2(255))";
        }

        /// <summary>
        /// Substr counts positions from 1, so a length of 3 keeps the first three characters.
        /// </summary>
        protected override string Left(string expression, int length)
        {
            return "Substr(" + expression + ", 1, " + length.ToString() + ")";
        }

        protected override string Right(string expression, int length)
        {
            // A negative start counts from the end, so for 3 this gives Substr(x, -Least(Length(x), 3)),
            // the last three characters, or the whole value when it is shorter.
            return "Substr(" + expression + ", -Least(Length(" + expression + "), " + length.ToString() + "))";
        }

        protected override string GetYearNumberExpression(string fieldName)
        {
            return "Extract(YEAR FROM " + GetFieldExpression(fieldName) + ")";
        }

        /// <summary>
        /// The Q format model renders the quarter as the text 1 to 4, and the cast turns it into a
        /// number.
        /// </summary>
        protected override string GetQuarterNumberExpression(string fieldName)
        {
            return "Cast(to_char(" + GetFieldExpression(fieldName) + ", " + EscapeValue("Q") + ") as integer)";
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
        /// The D format model gives the day of the week as a digit whose starting day follows the
        /// session's territory setting, so the same value can map to different numbers.
        /// </summary>
        protected override string GetWeekdayNumberExpression(string fieldName)
        {
            return "Cast(to_char(" + GetFieldExpression(fieldName) + ", " + EscapeValue("D") + ") as integer)";
        }

        protected override string GetWeekdayNameExpression(string fieldName)
        {
            // The FM prefix suppresses the blank padding to_char adds to day and month names, so
            // names come back without trailing spaces.
            return "to_char(" + GetFieldExpression(fieldName) + ", " + EscapeValue("FMDay") + ")";
        }

        protected override string GetMonthNameExpression(string fieldName)
        {
            return "to_char(" + GetFieldExpression(fieldName) + ", " + EscapeValue("FMMonth") + ")";
        }

        protected override string ExecuteProcedureKeyword
        {
            get { return "CALL"; }
        }

        protected override bool ExecuteProcedureRequiresParens
        {
            get { return true; }
        }
    }
}
