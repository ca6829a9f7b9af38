using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;

namespace TalmeVio.Data.Sql.Vertica
{
    /// <summary>
    /// Vertica accessor: Vertica's own ADO.NET provider (Vertica.Data.VerticaClient), which the Vertica client installs
    /// and registers, with Vertica's SQL dialect (<see cref="SqlGenerator"/>).
    /// </summary>
    public class DataAccessor : ProviderFactoryDataAccessor
    {
        /// <summary>Vertica's default client port.</summary>
        private const int DefaultPort = 5433;

        public DataAccessor(CultureInfo currentCulture) : base(currentCulture) { }

        protected override string ProviderInvariantName => "Vertica.Data.VerticaClient";

        protected override DbConnectionStringBuilder BuildConnectionString(RelationalConnection Conn, bool withCredentials)
        {
            var cs = new DbConnectionStringBuilder();
            cs["Host"] = Conn.Server;
            cs["Port"] = DefaultPort;
            // With no database named, the server's own database is used (a Vertica cluster serves one database).
            if (!string.IsNullOrEmpty(Conn.Database))
            {
                cs["Database"] = Conn.Database;
            }

            if (Conn.PromptCredentials && withCredentials)
            {
                AddCredentials(Conn, cs);
            }

            return cs;
        }

        /// <summary>
        /// The Vertica provider takes named parameters, so "?" is not used as a placeholder.
        /// </summary>
        protected override bool UseQuestionMarkAsParameterPlaceholder => false;

        /// <summary>
        /// The databases from Vertica's catalog.
        /// </summary>
        protected override List<string> GetDatabases(RelationalConnection conn, DbConnection connection)
        {
            return GetDatabases(conn, connection, "select database_name from v_catalog.databases");
        }
    }
}
