/*
 * Generates SQL with the row limit as a trailing "Limit n" clause, never after SELECT, and wraps
 * every field name in backticks.
 */
using System.Globalization;

namespace TalmeVio.Data.Sql.Spark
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
                return "Limit " + limit.Value.ToString(CultureInfo.InvariantCulture);
            return null;
        }

        /// <summary>
        /// Wraps every name, with or without special characters; for example, order id becomes
        /// `order id`.
        /// </summary>
        public override string EscapeField (string field)
        {
            return "`" + field + "`";
        }
    }
}
