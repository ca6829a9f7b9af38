using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;

namespace TalmeVio.Data.Sql.Vertica
{
    /// <summary>
    /// Vertica accessor: Vertica's own ADO.NET provider (Vertica.Data.VerticaClient), which the Vertica client installs
    /// and registers with ADO.NET, with Vertica's SQL dialect (<see cref="SqlGenerator"/>). The provider is not part of
    /// this product: where it is not installed, opening a connection fails as ADO.NET does for a missing provider.
    /// </summary>
    public class DataAccessor : TalmeVio.Data.Sql.DataAccessor
    {
        /// <summary>The invariant name the Vertica ADO.NET provider registers.</summary>
        internal const string ProviderInvariantName = "Vertica.Data.VerticaClient";

        /// <summary>Vertica's default client port.</summary>
        private const int DefaultPort = 5433;

        public DataAccessor(CultureInfo currentCulture) : base(currentCulture) { }

        private static DbProviderFactory Factory => DbProviderFactories.GetFactory(ProviderInvariantName);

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

        /// <summary>
        /// The Vertica provider takes named parameters, so "?" is not used as a placeholder.
        /// </summary>
        protected override bool UseQuestionMarkAsParameterPlaceholder => false;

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
        /// The databases from Vertica's catalog (v_catalog.databases).
        /// </summary>
        protected override List<string> GetDatabases(RelationalConnection conn, DbConnection connection)
        {
            var result = new List<string>();
            using (var command = CreateCommand(conn, connection, "select database_name from v_catalog.databases"))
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
