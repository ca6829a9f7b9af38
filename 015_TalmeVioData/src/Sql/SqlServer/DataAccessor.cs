/*
 * SQL Server data accessor. It builds SqlClient connection strings from the connection's
 * credential settings, creates SqlConnection objects with an optional OAuth access token, writes
 * each entry of conn.Context into the session through sp_set_session_context, and creates
 * SqlCommand objects with named parameters. DataTable parameter values become structured
 * table-valued parameters, with type names taken from the tables built by
 * CreateParameterDataTable. Database lists come from the SqlClient schema collection and are
 * sorted case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using TalmeVio.Data;

namespace TalmeVio.Data.Sql.SqlServer
{
    public class DataAccessor : Sql.DataAccessor
    {
        public DataAccessor(CultureInfo currentCulture) : base(currentCulture)
        {
        }

        /// <summary>
        /// There are three credential paths. Prompted credentials turn integrated security off. A
        /// user and password found in the connection string are used directly. Otherwise integrated
        /// security is used. InitialCatalog is set only for a non-empty database name.
        /// </summary>
        protected override System.Data.Common.DbConnectionStringBuilder BuildConnectionString(RelationalConnection Conn, bool withCredentials)
        {
            var builder = new System.Data.SqlClient.SqlConnectionStringBuilder();
            builder.DataSource = Conn.Server;
            if (!string.IsNullOrEmpty(Conn.Database))
            {
                builder.InitialCatalog = Conn.Database;
            }

            if (Conn.PromptCredentials)
            {
                builder.IntegratedSecurity = false;

                // Other prompted authentication types, such as OAuth, set neither user nor
                // password here; OAuth gets its token in CreateConnection instead. The password is
                // added only when withCredentials is true.
                if(Conn.AuthenticationType == AuthenticationTypes.UsernamePassword)
                {
                    builder.UserID = Conn.PromptedUserID;
                    if (withCredentials)
                        builder.Password = Conn.PromptedPassword;
                }
            }
            else
            {
                if (Conn.TryGetCredentialsInConnectionString(out var userId, out var password))
                {
                    builder.IntegratedSecurity = false;
                    builder.UserID = userId;
                    builder.Password = password;
                }
                else
                {
                    // Use impersonation or integrated security at the user interface's discretion
                    builder.IntegratedSecurity = true;
                }
                
            }
           
            return builder;
        }

        public override string GetManagedProviderType(RelationalConnection Conn)
        {
            return "System.Data.SqlClient";
        }

        protected override DbConnection CreateConnection(RelationalConnection conn)
        {
            // Credentials are always included here, because this string opens a real connection.
            var connectionString = GetConnectionString(conn, true);

            var connection = new System.Data.SqlClient.SqlConnection(connectionString);

            // The token is attached only for OAuth, and only when the XL3_SECURITYTOKEN property
            // exists.
            if (conn.AuthenticationType == AuthenticationTypes.OAuth && conn.Properties.TryGetValue("XL3_SECURITYTOKEN", out var securityToken))
            {
                connection.AccessToken = securityToken;
            }

            return connection;
        }

        protected override void ApplyContext(RelationalConnection conn, DbConnection dbconn)
        {
            // One stored-procedure command is reused for the whole context. The three parameters
            // are created once, only their values change, and each entry runs one ExecuteNonQuery.
            // An empty context executes nothing.
            using (var cmd = CreateAndConfigureCommand(conn, dbconn, "sp_set_session_context"))
            {
                using (BeginCommandExecution(cmd))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    var p1 = cmd.CreateParameter();
                    p1.ParameterName = "key";
                    p1.DbType = DbType.String;
                    cmd.Parameters.Add(p1);

                    var p2 = cmd.CreateParameter();
                    p2.ParameterName = "value";
                    p2.DbType = DbType.Object;
                    cmd.Parameters.Add(p2);

                    var p3 = cmd.CreateParameter();
                    p3.ParameterName = "read_only";
                    p3.DbType = DbType.Byte;
                    cmd.Parameters.Add(p3);

                    foreach (var item in conn.Context)
                    {
                        p1.Value = item.Key;
                        p2.Value = item.Value.Value;
                        // read_only is sent as the number 1 or 0.
                        p3.Value = item.Value.ReadOnly ? 1 : 0;

                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        protected override bool UseQuestionMarkAsParameterPlaceholder => false;

        protected override DbCommand CreateCommand(RelationalConnection Conn, DbConnection conn, string strSQL)
        {
            // The cast throws if the connection is not a SqlConnection.
            return new SqlCommand(strSQL, (SqlConnection)conn);
        }

        protected override void AddParam(DbCommand com, string name, object paramvalue)
        {
            // A null value is sent as DBNull.Value.
            var value = (paramvalue == null) ? DBNull.Value : paramvalue;

            var param = new System.Data.SqlClient.SqlParameter(name, value);

            // An exact type check is used, so a class derived from DataTable is not sent as
            // structured. The table name becomes the SQL type name, for example
            // "dbo.XL3ParameterTable3" for three columns.
            if (paramvalue!=null && paramvalue.GetType() == typeof(DataTable))
            {
                param.TypeName = ((DataTable)paramvalue).TableName;
                param.SqlDbType = SqlDbType.Structured;
            }

            ((SqlCommand)com).Parameters.Add(param);
        }

        /// <summary>
        /// A dummy parameter carries no real data. A DataTable value is replaced by the empty table
        /// from CreateParameterDataTable(), named "dbo.XL3ParameterTable" with no column-count
        /// suffix. Any other value becomes a VarChar set to DBNull.
        /// </summary>
        protected override void AddDummyParam(DbCommand com, string name, object paramvalue)
        {
            System.Data.SqlClient.SqlParameter parameter;
            if (paramvalue != null && paramvalue.GetType() == typeof(DataTable))
            {
                var dummy = CreateParameterDataTable();
                parameter = new System.Data.SqlClient.SqlParameter(name, dummy);

                parameter.TypeName = dummy.TableName;
                parameter.SqlDbType = SqlDbType.Structured;
            }
            else
            {
                parameter = new System.Data.SqlClient.SqlParameter(name, SqlDbType.VarChar);

                parameter.Value = DBNull.Value;
            }

            

            ((SqlCommand)com).Parameters.Add(parameter);
        }

        protected override DataTable CreateParameterDataTable()
        {
            var dt = base.CreateParameterDataTable();

            dt.TableName = "dbo.XL3ParameterTable";

            return dt;
        }

        protected override DataTable CreateParameterDataTable(object[,] values)
        {
            var dt = base.CreateParameterDataTable(values);

            // The column count is appended, so the type name follows the table's width; for
            // example, 2 columns give "dbo.XL3ParameterTable2".
            dt.TableName = "dbo.XL3ParameterTable" + dt.Columns.Count.ToString(CultureInfo.InvariantCulture);

            return dt;
        }

        protected override List<string> GetDatabases(RelationalConnection conn, DbConnection connection)
        {
            List<string> ret = new List<string>();
            // Database names are read from the first column of the "Databases" schema collection.
            var dt = ((System.Data.SqlClient.SqlConnection)connection).GetSchema("Databases");

            if (dt != null)
            {
                foreach (DataRow row in dt.Rows)
                {
                    ret.Add(row[0].ToString());
                }
            }

            // Sorts case-insensitively using the accessor's culture.
            ret.Sort(StringComparer.Create(_currentCulture, true));

            return ret;
        }

        public override string GetSecurityTokenResource(RelationalConnection Conn)
        {
            // Resource identifier used when requesting an access token for Azure SQL.
            return "https://database.windows.net/";
        }
    }
}
