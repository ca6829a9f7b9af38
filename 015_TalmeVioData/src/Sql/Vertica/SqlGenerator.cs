using System.Globalization;

namespace TalmeVio.Data.Sql.Vertica
{
    /// <summary>
    /// Vertica dialect: Vertica takes PostgreSQL's SQL (trailing LIMIT, double-quoted identifiers, || concatenation).
    /// </summary>
    public class SqlGenerator : PostgreSQL.SqlGenerator
    {
        public SqlGenerator(CultureInfo currentCulture) : base(currentCulture)
        {
        }
    }
}
