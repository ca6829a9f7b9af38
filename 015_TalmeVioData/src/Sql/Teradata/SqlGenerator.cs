using System.Globalization;

namespace TalmeVio.Data.Sql.Teradata
{
    /// <summary>
    /// Teradata dialect: row limits as SELECT TOP n, names in double quotes; the rest is the base (ANSI) SQL.
    /// </summary>
    public class SqlGenerator : Relational.SqlGenerator
    {
        public SqlGenerator(CultureInfo currentCulture) : base(currentCulture)
        {
        }

        protected override string GetSelectLimitCommand(int? limit)
        {
            return limit.HasValue ? "Top " + limit.Value.ToString(CultureInfo.InvariantCulture) : null;
        }

        protected override string GetLimitCommand(int? limit)
        {
            return null;
        }

        /// <summary>
        /// Teradata quotes names in double quotes (it has no bracketed names); a double quote inside is doubled.
        /// </summary>
        public override string EscapeField(string field)
        {
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }
    }
}
