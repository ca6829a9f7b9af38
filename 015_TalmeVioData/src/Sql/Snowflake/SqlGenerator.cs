/*
 * Generates SQL with the row limit as a trailing "Limit n" clause, never after SELECT, and quotes
 * a field name only when it contains a space.
 */
using System;
using TalmeVio.Data.Relational;

namespace TalmeVio.Data.Sql.Snowflake
{
    public class SqlGenerator : Relational.SqlGenerator
    {
        public SqlGenerator(System.Globalization.CultureInfo currentCulture) : base(currentCulture)
        {
        }

        protected override string GetSelectLimitCommand(int? limit)
        {
            return null;
        }

        protected override string GetLimitCommand(int? limit)
        {
            // The invariant culture keeps digits plain; for example, 1000 gives "Limit 1000". Null
            // gives no clause.
            if (limit.HasValue)
                return "Limit " + limit.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return null;
        }

        /// <summary>
        /// Only a space triggers quoting: "Order Id" becomes "\"Order Id\"", while "OrderId" is
        /// returned unchanged.
        /// </summary>
        public override string EscapeField (string field)
        {
            char[] charactersToCheck = { ' ' };

            int pos = field.IndexOfAny(charactersToCheck);

            if (pos == -1)
                return field;
            
                return "\"" + field + "\"";
        }
    }
}
