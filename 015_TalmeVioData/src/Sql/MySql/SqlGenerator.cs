/*
 * Supplies the MySQL flavour of the relational SQL generator: row limits go in a trailing Limit
 * clause rather than after SELECT, identifiers are wrapped in backticks, concatenation uses a
 * Concat call, and stored procedures are run with CALL and parenthesised arguments.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.Sql.MySql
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

        /// <summary>
        /// Returns null when no limit is set; the number is written with the invariant culture so
        /// the SQL text does not depend on the user's locale.
        /// </summary>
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
            return "`" + field + "`";
        }

        protected override string SqlConcat(IEnumerable<string> expressions)
        {
            return expressions.Join(", ", "Concat(", ")");
        }

        protected override string ToSqlString(string expression)
        {
            return "Trim(Cast(" + expression + " as char(255)))";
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
