using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;

namespace TalmeVio.Data.Sql.Teradata
{
    /// <summary>
    /// Teradata accessor for the JDBC protocol setting: Teradata's native network protocol (the one its JDBC driver
    /// speaks), through the .NET Data Provider for Teradata (Teradata.Client.Provider) that the Teradata client installs
    /// and registers with ADO.NET, rather than the OLE DB provider the generic accessor uses. The provider is not part
    /// of this product: where it is not installed, opening a connection fails as ADO.NET does for a missing provider.
    /// </summary>
    public class DataAccessor : TalmeVio.Data.Sql.DataAccessor
    {
        /// <summary>The invariant name the Teradata ADO.NET provider registers.</summary>
        internal const string ProviderInvariantName = "Teradata.Client.Provider";

        public DataAccessor(CultureInfo currentCulture) : base(currentCulture) { }

        private static DbProviderFactory Factory => DbProviderFactories.GetFactory(ProviderInvariantName);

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

        public override string GetManagedProviderType(RelationalConnection Conn)
        {
            return ProviderInvariantName;
        }

        protected override DbConnection CreateConnection(RelationalConnection conn)
        {
            var connection = Factory.CreateConnection();
            connection.ConnectionString = GetConnectionString(conn, true);
            return connection;
        }

        protected override DbCommand CreateCommand(RelationalConnection Conn, DbConnection conn, string strSQL)
        {
            var command = conn.CreateCommand();
            command.CommandText = strSQL;
            return command;
        }

        protected override void AddParam(DbCommand com, string name, object paramvalue)
        {
            var parameter = com.CreateParameter();
            parameter.ParameterName = name;
            // A null value is sent as DBNull, since a bare null would not bind as SQL NULL.
            parameter.Value = paramvalue ?? DBNull.Value;
            com.Parameters.Add(parameter);
        }

        protected override void AddDummyParam(DbCommand com, string name, object paramvalue)
        {
            var parameter = com.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = System.Data.DbType.String;
            parameter.Value = DBNull.Value;
            com.Parameters.Add(parameter);
        }

        /// <summary>
        /// The databases from Teradata's data dictionary (DBC.DatabasesV), users' own spaces left out.
        /// </summary>
        protected override List<string> GetDatabases(RelationalConnection conn, DbConnection connection)
        {
            var result = new List<string>();
            using (var command = CreateCommand(conn, connection, "select trim(DatabaseName) from DBC.DatabasesV where DBKind = 'D' order by 1"))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    result.Add(reader[0].ToString());
                }
            }
            return result;
        }
    }
}
