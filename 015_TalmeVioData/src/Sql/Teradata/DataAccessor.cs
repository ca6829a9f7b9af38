using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;

namespace TalmeVio.Data.Sql.Teradata
{
    /// <summary>
    /// Teradata accessor for the JDBC protocol setting: Teradata's native network protocol (the one its JDBC driver
    /// speaks), through the .NET Data Provider for Teradata (Teradata.Client.Provider) that the Teradata client installs
    /// and registers, rather than the OLE DB provider the generic accessor uses.
    /// </summary>
    public class DataAccessor : ProviderFactoryDataAccessor
    {
        public DataAccessor(CultureInfo currentCulture) : base(currentCulture) { }

        protected override string ProviderInvariantName => "Teradata.Client.Provider";

        protected override DbConnectionStringBuilder BuildConnectionString(RelationalConnection Conn, bool withCredentials)
        {
            var cs = new DbConnectionStringBuilder();
            cs["Data Source"] = Conn.Server;
            if (!string.IsNullOrEmpty(Conn.Database))
            {
                cs["Database"] = Conn.Database;
            }

            // Without prompted credentials the provider signs on with the user's own (single sign-on) identity.
            if (Conn.PromptCredentials)
            {
                if (withCredentials)
                {
                    AddCredentials(Conn, cs);
                }
            }
            else
            {
                cs["Integrated Security"] = "true";
            }

            return cs;
        }

        /// <summary>
        /// The databases from Teradata's data dictionary, users' own spaces left out.
        /// </summary>
        protected override List<string> GetDatabases(RelationalConnection conn, DbConnection connection)
        {
            return GetDatabases(conn, connection, "select trim(DatabaseName) from DBC.DatabasesV where DBKind = 'D' order by 1");
        }
    }
}
