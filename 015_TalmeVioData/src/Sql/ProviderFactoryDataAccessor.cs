using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;

namespace TalmeVio.Data.Sql
{
    /// <summary>
    /// An accessor whose ADO.NET provider the server's own client installs and registers with ADO.NET under its
    /// invariant name (Vertica, Teradata): the provider is not part of this product, so where it is not installed,
    /// opening a connection fails as ADO.NET does for a missing provider.
    /// </summary>
    public abstract class ProviderFactoryDataAccessor : DataAccessor
    {
        protected ProviderFactoryDataAccessor(CultureInfo currentCulture) : base(currentCulture) { }

        /// <summary>The invariant name the provider registers.</summary>
        protected abstract string ProviderInvariantName { get; }

        public override string GetManagedProviderType(RelationalConnection Conn)
        {
            return ProviderInvariantName;
        }

        protected override DbConnection CreateConnection(RelationalConnection conn)
        {
            var connection = DbProviderFactories.GetFactory(ProviderInvariantName).CreateConnection();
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
        /// The first column of each row of a catalog query.
        /// </summary>
        protected List<string> GetDatabases(RelationalConnection conn, DbConnection connection, string catalogSql)
        {
            var result = new List<string>();
            using (var command = CreateCommand(conn, connection, catalogSql))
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
