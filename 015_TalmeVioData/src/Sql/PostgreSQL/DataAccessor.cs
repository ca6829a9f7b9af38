/*
 * Connects the data layer to PostgreSQL through Npgsql: it turns a RelationalConnection into an
 * Npgsql connection string, opens connections and commands from it, binds parameters by name, and
 * lists the server's databases. Connections of the Redshift type go through the same path with
 * Npgsql's Redshift compatibility mode and a fixed port.
 */
namespace TalmeVio.Data.Sql.PostgreSQL
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using Npgsql;
    using NpgsqlTypes;
    using ReportDefinition;
    using System.Globalization;

    public class DataAccessor : TalmeVio.Data.Sql.DataAccessor
    {
        public DataAccessor(CultureInfo currentCulture) : base(currentCulture) { }

        /// <summary>
        /// The password is added only when credentials are prompted and withCredentials is true;
        /// otherwise either the user name alone is set or integrated security is switched on.
        /// </summary>
        protected override DbConnectionStringBuilder BuildConnectionString(RelationalConnection Conn, bool withCredentials)
        {
            NpgsqlConnectionStringBuilder cs = new NpgsqlConnectionStringBuilder();

            cs.Host = Conn.Server;
            // An empty or null database name falls back to a default chosen by connection type.
            cs.Database = string.IsNullOrEmpty(Conn.Database) ? GetDefaultDatabase(Conn) : Conn.Database;

            if (Conn.PromptCredentials)
            {
                cs.IntegratedSecurity = false;
                cs.Username = Conn.PromptedUserID;
                if (withCredentials)
                    cs.Password = Conn.PromptedPassword;
            }
            else
            {
                cs.IntegratedSecurity = true;
            }

            if (Conn.Type == RelationalConnectionType.AmazonRedshift)
            {
                cs.ServerCompatibilityMode = ServerCompatibilityMode.Redshift;
                cs.Port = 5439;
            }

            return cs;
        }

        private string GetDefaultDatabase(RelationalConnection Conn)
        {
            return (Conn.Type == RelationalConnectionType.AmazonRedshift) ? "padb_harvest" : "postgres";
        }

        public override string GetManagedProviderType(RelationalConnection Conn)
        {
            return "Npgsql";
        }

        protected override DbConnection CreateConnection(RelationalConnection conn)
        {
            // Passes true so the opened connection carries the prompted password.
            return new NpgsqlConnection(GetConnectionString(conn, true));
        }

        protected override DbCommand CreateCommand(RelationalConnection Conn, DbConnection conn, string strSQL)
        {
            return new NpgsqlCommand(strSQL, (NpgsqlConnection)conn);
        }

        protected override bool UseQuestionMarkAsParameterPlaceholder
        {
            get { return false; }
        }

        /// <summary>
        /// A null value is sent as DBNull.Value, which ADO.NET requires to mean SQL NULL.
        /// </summary>
        protected override void AddParam(DbCommand com, string name, object paramvalue)
        {
            object j = paramvalue == null ? DBNull.Value : paramvalue;

            ((NpgsqlCommand)com).Parameters.AddWithValue(name, j);
        }

        /// <summary>
        /// The passed value is ignored; the parameter is typed as varchar and bound to NULL.
        /// </summary>
        protected override void AddDummyParam(DbCommand com, string name, object paramvalue)
        {
            ((NpgsqlParameter)((NpgsqlCommand)com).Parameters.Add(name, NpgsqlDbType.Varchar)).Value = DBNull.Value;
        }

        protected override List<string> GetDatabases(RelationalConnection conn, DbConnection connection)
        {
            List<string> databaseNames = new List<string>();
            // Each row of the Databases schema collection yields its first column as a database
            // name; a null table gives an empty list.
            DataTable tb = ((NpgsqlConnection)connection).GetSchema("Databases");
            if (tb != null)
            {
                foreach (DataRow r in tb.Rows)
                {
                    databaseNames.Add(r[0].ToString());
                }
            }
            return databaseNames;
        }
    }
}
