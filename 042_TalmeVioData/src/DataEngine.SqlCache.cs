using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;

namespace TalmeVio.Data
{
    public partial class DataEngine
    {
        /// <summary>The last rows saved per connection, connection string, datasource and SQL.</summary>
        private readonly ConcurrentDictionary<string, string> _sqlQueryDataCache = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// A SQL Server connection string for the connection's server (with its port when given) and database, signed in
        /// as the Windows user or with the user name and password. The type does not change SQL Server's form.
        /// </summary>
        public string GenerateSQLConnectionString(ConnectionType type, IVariable<string> server, string port, IVariable<string> database, string userId, string password, bool integratedAuth)
        {
            var cb = new SqlConnectionStringBuilder
            {
                DataSource = string.IsNullOrEmpty(port) ? server?.Value ?? "" : server?.Value + "," + port,
                InitialCatalog = database?.Value ?? "",
                IntegratedSecurity = integratedAuth
            };
            if (!integratedAuth)
            {
                cb.UserID = userId ?? "";
                cb.Password = password ?? "";
            }
            return cb.ConnectionString;
        }

        /// <summary>
        /// Runs the SQL on the connection string with the named parameter values and gives the rows as XML. While the
        /// connection is marked unavailable, the rows last saved for the same connection, datasource and SQL are given
        /// instead. The name and tables are the caller's; the tables are refreshed by the caller.
        /// </summary>
        public string GetSQLQueryDataForCache(Connection conn, string connectionString, string name, IEnumerable<TalmeVio.Model.Table> tables, string sql, string datasource, Dictionary<string, string> parameters)
        {
            if (conn.Unavailable && _sqlQueryDataCache.TryGetValue(SqlQueryCacheKey(conn, connectionString, datasource, sql), out var cached))
                return cached;
            using (var db = new SqlConnection(connectionString))
                return ExecuteSqlToXml(db, sql, parameters);
        }

        /// <summary>Keeps the rows of a query run by <see cref="GetSQLQueryDataForCache"/> for use while its connection is unavailable.</summary>
        public void SaveSQLQueryDataCache(Connection conn, string connectionString, string datasource, string sql, string data)
        {
            _sqlQueryDataCache[SqlQueryCacheKey(conn, connectionString, datasource, sql)] = data;
        }

        private static string SqlQueryCacheKey(Connection conn, string connectionString, string datasource, string sql)
            => string.Join("\u0001", conn.GetConnectionKey(), connectionString, datasource, sql);

        /// <summary>
        /// Runs the SQL with the values as named parameters (@p1…) and gives the rows as a DataTable's XML (with its
        /// schema); a database error comes back as an SqlError element holding its message.
        /// </summary>
        public static string ExecuteSqlToXml(DbConnection conn, string sql, Dictionary<string, string> parameters)
        {
            try
            {
                using (var comm = conn.CreateCommand())
                {
                    comm.CommandText = sql;
                    foreach (var p in parameters ?? new Dictionary<string, string>())
                    {
                        var dp = comm.CreateParameter();
                        dp.ParameterName = p.Key;
                        dp.Value = (object)p.Value ?? DBNull.Value;
                        comm.Parameters.Add(dp);
                    }
                    conn.Open();
                    var table = new System.Data.DataTable("data");
                    using (var reader = comm.ExecuteReader())
                        table.Load(reader);
                    using (var w = new System.IO.StringWriter())
                    {
                        table.WriteXml(w, System.Data.XmlWriteMode.WriteSchema);
                        return w.ToString();
                    }
                }
            }
            catch (DbException ex)
            {
                return new System.Xml.Linq.XElement("SqlError", ex.Message).ToString();
            }
        }
    }
}
