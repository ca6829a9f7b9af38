/*
 * SQL Server dialect of the relational SQL generator. A row limit becomes TOP n inside the select
 * clause, with no trailing limit. Text search uses CHARINDEX, and date parts use DATEPART and
 * DATENAME.
 */
using TalmeVio.Data.Relational;

namespace TalmeVio.Data.Sql.SqlServer
{
    public class SqlGenerator : Relational.SqlGenerator
    {
        public SqlGenerator(System.Globalization.CultureInfo currentCulture) : base(currentCulture)
        {
        }

        /// <summary>
        /// A limit of 10 gives Top 10, formatted with the invariant culture; null gives no clause.
        /// </summary>
        protected override string GetSelectLimitCommand(int? limit)
        {
            // Format Top 'n'
            if (limit != null)
            {
                return "Top " + limit.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            return null;
        }


        protected override string GetLimitCommand(int? limit)
        {
            return null;
        }

        /// <summary>
        /// Both arguments are inserted into the SQL as given. For example, find 'ab' and findIn
        /// [Name] give (CharIndex('ab',[Name])&gt;0), which is true when the text occurs.
        /// </summary>
        protected override string GetContainsClause(string findIn, string find)
        {
            return "(CharIndex(" + find + "," + findIn + ")>0)";
        }

        protected override string GetQuarterNumberExpression(string fieldName)
        {
            return "DATEPART(QUARTER, " + GetFieldExpression(fieldName) + ")";
        }

        protected override string GetWeekdayNameExpression(string fieldName)
        {
            return "DATENAME(WEEKDAY, " + GetFieldExpression(fieldName) + ")";
        }

        /// <summary>
        /// DATEPART(WEEKDAY) numbers the days according to the server's DATEFIRST setting.
        /// </summary>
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
