/*
 * Reads a query or table into a DataTable over ODBC, OLE DB or SQL Server, and checks whether a
 * connection string can be opened. ReadTable first picks the provider from the stored connection's
 * Type, then falls back to parsing the connection string. Any "OLEDB;" or "ODBC;" prefix is
 * removed before the string reaches a provider. Parameters are bound by position with the names
 * @0, @1 and so on. Each read or check opens its own connection and closes it in a finally block.
 */
using System;
using System.Data;
using System.Data.SqlClient;

using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.Web.Mvc.Model
{
    public class TableReader
    {
        private readonly string m_connectionString;
        private readonly string m_commandText;
        private readonly string m_sql;
        /// <summary>
        /// The constructor reads dbConnection.ConnectionString, so a null dbConnection throws at
        /// construction.
        /// </summary>
        private readonly QueryTableConnection m_dbConnection;

        public TableReader(string commandText, QueryTableConnection dbConnection, string sql)
        {
            m_commandText = commandText;
            m_dbConnection = dbConnection;
            // The connection string is read once here; later changes to the connection object are
            // not seen.
            m_connectionString = dbConnection.ConnectionString;
            m_sql = sql;
        }

        /// <summary>
        /// Parameters are matched to dbParams by position, so dbParams needs at least
        /// parameters.Count entries or indexing throws.
        /// </summary>
        private void ApplyParameters(System.Data.Common.DbCommand cmd, System.Data.Common.DbParameter[] dbParams, QueryTableParameterCollection parameters)
        {
            int i = 0;
            foreach (QueryTableParameter item in parameters)
            {
                if (item.GetDbDataType() == DbType.Object) { dbParams[i].DbType = DbType.Int32; } //If no Data type is specified default to int
                else
                {
                    dbParams[i].DbType = item.GetDbDataType();
                }
                dbParams[i].ParameterName = "@" + i; //Oledb doesn't care about parameter names so we set it at a generic number to identify which parameter is which
                // A double supplied for a DateTime parameter is treated as an OLE Automation date:
                // the whole part counts days and the fraction is the time of day. Other values are
                // passed through unchanged.
                if (dbParams[i].DbType == DbType.DateTime)
                {
                    if (item.Value.GetType() == typeof(double))
                    {
                        dbParams[i].Value = DateTime.FromOADate((double)(item.Value));
                    }
                    else
                    {
                        dbParams[i].Value = item.Value;
                    }
                }
                else
                {
                    dbParams[i].Value = item.Value;
                }
                i++;
            }
            // Parameters are added only after every type, name and value has been set.
            cmd.Parameters.AddRange(dbParams);
        }

        /// <summary>
        /// Parameterised queries in the QueryTable model are represented with '?'. However OLEDB, ODBC and MSSQL all have different ways of interperting '?'. So this method prepares the sql command text for proper parameterised sql queries.
        /// </summary>
        /// <returns>A command text with the correct formating for the Db being used.</returns>
        /// <remarks>Note that the parameters in the collection do not use '?' however the fields do so we use the length of fields</remarks>
        private string PrepareCommandText(QueryTableParameterCollection parameters)
        {
            // Returns an empty string when parameters is null or empty.
            string commandText = "";
            if (parameters != null && parameters.Count > 0)
            {

                // Example: "SELECT * FROM T WHERE a=? AND b=?" with two parameters splits into
                // three pieces, the last one empty, and becomes "SELECT * FROM T WHERE a=@0 AND
                // b=@1".
                string[] split = m_commandText.Split(new string[] { "?" }, StringSplitOptions.None);
                //note that split has one more element because each string is between "?" so we do length-1 to only use "?"
                for(int i = 0; i < split.Length - 1; i++)
                {
                    if(i < parameters.Count)
                    {
                        // String plus char plus int concatenates as text, so '@' followed by 0
                        // yields "@0".
                        commandText = commandText + split[i] + '@' + i;
                    }
                }
            }
            return commandText;
        }

        /// <summary>
        /// Returns true when the connection opens. A failure surfaces as the exception thrown by
        /// Open, since none of the Connect methods catch it.
        /// </summary>
        public static bool CheckConnection(string connectionString)
        {
            QueryTableConnectionStringType types = QueryTable.GetConnectionType(connectionString);
            switch (types)
            {
                case QueryTableConnectionStringType.Odbc:
                    return ConnectODBC(connectionString);
                case QueryTableConnectionStringType.Oledb:
                    return ConnectOLEDB(connectionString);
                default://This is MSSQL. We don't want to update because we have already determined it's correct and just need to check the connection.
                        return ConnectMSSQL(connectionString);
            }
        }
        /// <summary>
        /// Attempts to make a connection to OLEDB and returns whether it was successful.
        /// </summary>
        private static bool ConnectOLEDB(string connectionString)
        {
            // The provider prefix has to be removed, because the connection classes would not
            // accept it as part of the string.
            connectionString = PrepareConnectionString(connectionString);

            System.Data.OleDb.OleDbConnection oleDbConnection = null;
            try
            {
                oleDbConnection = new System.Data.OleDb.OleDbConnection(connectionString);
                oleDbConnection.Open();

                return true;
            }
            finally
            {
                // Close is called only if the connection was created and is not already closed, so
                // a failed constructor or Open does not cause a second exception here.
                if (oleDbConnection != null && oleDbConnection.State != ConnectionState.Closed)
                {
                    oleDbConnection.Close();
                }
            }
        }
        /// <summary>
        /// Attempts to make a connection to ODBC and returns whether it was successful.
        /// </summary>
        private static bool ConnectODBC(string connectionString)
        {
            connectionString = PrepareConnectionString(connectionString);

            System.Data.Odbc.OdbcConnection odbcConnection = null;
            try
            {
                odbcConnection = new System.Data.Odbc.OdbcConnection(connectionString);
                odbcConnection.Open();

                return true;
            }
            finally
            {
                if (odbcConnection != null && odbcConnection.State != ConnectionState.Closed)
                {
                    odbcConnection.Close();
                }
            }
        }
        /// <summary>
        /// Attempts to make a connection to MSSQL and returns whether it was successful.
        /// </summary>
        private static bool ConnectMSSQL(string connectionString)
        {
            connectionString = PrepareConnectionString(connectionString);

            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = new System.Data.SqlClient.SqlConnection(connectionString);
                sqlConnection.Open();
                return true;
            }
            finally
            {
                if (sqlConnection != null && sqlConnection.State != ConnectionState.Closed)
                {
                    sqlConnection.Close();
                }
            }
        }

        /// <summary>
        /// The stored connection's Type takes priority; other types fall through to parsing the
        /// connection string.
        /// </summary>
        public System.Data.DataTable ReadTable(QueryTableParameterCollection parameters)
        {
            // commandText is computed before the provider is chosen, and only the ODBC paths
            // receive it.
            string commandText = PrepareCommandText(parameters);
            if (m_dbConnection != null)
            {
                if (m_dbConnection.Type == ConnectionType.Odbc)
                {
                    return ReadODBCTable(commandText,parameters);
                }
                if (m_dbConnection.Type == ConnectionType.OleDb)
                {
                    // The OLE DB path binds no parameters.
                    return ReadOLEDBTable();
                }
            }
            switch (QueryTable.GetConnectionType(m_connectionString))
            {
                case QueryTableConnectionStringType.Odbc:
                    return ReadODBCTable(commandText, parameters);
                case QueryTableConnectionStringType.Oledb:
                    return ReadOLEDBTable();
                case QueryTableConnectionStringType.MsSql:
                default:
                    // MsSql and any unrecognised type both end up in the SQL Server read.
                    return ReadMSSQLTable("",null);
            }
        }

        /// <summary>
        /// One new parameter object per slot, so ApplyParameters can index every position.
        /// </summary>
        private System.Data.Odbc.OdbcParameter[] CreateOdbcParameters(int count)
        {
            System.Data.Odbc.OdbcParameter[] parameterList = new System.Data.Odbc.OdbcParameter[count];
            for (int i = 0; i < count; i++)
            {
                parameterList[i] = new System.Data.Odbc.OdbcParameter();
            }

            return parameterList;
        }

        /// <summary>
        /// With no sql text, m_commandText is used as a table name through TableDirect. Otherwise
        /// it runs as a normal command.
        /// </summary>
        private System.Data.DataTable ReadOLEDBTable()
        {
            System.Data.DataTable dataTable = new System.Data.DataTable();

            System.Data.OleDb.OleDbConnection dbConnection = null;
            try
            {
                dbConnection = new System.Data.OleDb.OleDbConnection(PrepareConnectionString(m_connectionString));

                System.Data.OleDb.OleDbCommand cmdDb = new System.Data.OleDb.OleDbCommand(m_commandText, dbConnection);
                if (string.IsNullOrEmpty(m_sql))
                {
                    cmdDb.CommandType = System.Data.CommandType.TableDirect;
                }
                // The connection is opened before Fill. Fill then leaves it open, and the finally
                // block closes it.
                dbConnection.Open();

                System.Data.OleDb.OleDbDataAdapter dataAdapter = new System.Data.OleDb.OleDbDataAdapter(cmdDb);
                System.Data.OleDb.OleDbCommandBuilder commandBuilder = new System.Data.OleDb.OleDbCommandBuilder(dataAdapter);
                dataAdapter.Fill(dataTable);

                return dataTable;
            }
            finally
            {
                if (dbConnection != null && dbConnection.State != System.Data.ConnectionState.Closed)
                {
                    dbConnection.Close();
                }
            }
        }

        /// <summary>
        /// Binds parameters by position when a collection is given, then fills a new DataTable.
        /// </summary>
        private System.Data.DataTable ReadODBCTable(string sql, QueryTableParameterCollection parameters)
        {
            System.Data.DataTable dataTable = new System.Data.DataTable();

            System.Data.Odbc.OdbcConnection dbConnection = null;
            try
            {
                dbConnection = new System.Data.Odbc.OdbcConnection(PrepareConnectionString(m_connectionString));

                System.Data.Odbc.OdbcCommand cmdDb = new System.Data.Odbc.OdbcCommand(m_commandText, dbConnection);

                //add parameters if there are any
                if (parameters != null)
                {
                    // Parameters are added before the connection opens. Their order must match the
                    // placeholders in the command text.
                    ApplyParameters(cmdDb, CreateOdbcParameters(parameters.Count), parameters);
                }

                if (string.IsNullOrEmpty(m_sql))
                {
                    cmdDb.CommandType = System.Data.CommandType.TableDirect;
                }
                dbConnection.Open();

                System.Data.Odbc.OdbcDataAdapter dataAdapter = new System.Data.Odbc.OdbcDataAdapter(cmdDb);
                System.Data.Odbc.OdbcCommandBuilder commandBuilder = new System.Data.Odbc.OdbcCommandBuilder(dataAdapter);
                dataAdapter.Fill(dataTable);

                return dataTable;
            }
            finally
            {
                if (dbConnection != null && dbConnection.State != System.Data.ConnectionState.Closed)
                {
                    dbConnection.Close();
                }
            }
        }

        /// <summary>
        /// Same flow as the ODBC read, using the SqlClient command, adapter and connection types.
        /// </summary>
        private System.Data.DataTable ReadMSSQLTable(string sql, QueryTableParameterCollection parameters)
        {
            System.Data.DataTable dataTable = new System.Data.DataTable();

            System.Data.SqlClient.SqlConnection dbConnection = null;
            try
            {
                dbConnection = new System.Data.SqlClient.SqlConnection(PrepareConnectionString(m_connectionString));

                System.Data.SqlClient.SqlCommand cmdDb = new System.Data.SqlClient.SqlCommand(m_commandText, dbConnection);

                //add parameters if there are any
                if (parameters != null)
                {
                    ApplyParameters(cmdDb, CreateOdbcParameters(parameters.Count), parameters);
                }

                if (string.IsNullOrEmpty(m_sql))
                {
                    cmdDb.CommandType = System.Data.CommandType.TableDirect;
                }
                dbConnection.Open();

                System.Data.SqlClient.SqlDataAdapter dataAdapter = new System.Data.SqlClient.SqlDataAdapter(cmdDb);
                System.Data.SqlClient.SqlCommandBuilder commandBuilder = new System.Data.SqlClient.SqlCommandBuilder(dataAdapter);
                dataAdapter.Fill(dataTable);

                return dataTable;
            }
            finally
            {
                if (dbConnection != null && dbConnection.State != System.Data.ConnectionState.Closed)
                {
                    dbConnection.Close();
                }
            }
        }

        /// <summary>
        /// Example: "OLEDB;Provider=X" becomes "Provider=X". The 6 and 5 are the lengths of
        /// "OLEDB;" and "ODBC;". The match is case-sensitive, so "oledb;" is left in place.
        /// </summary>
        private static string PrepareConnectionString(string connectionString)
        {
            if (connectionString.StartsWith("OLEDB;"))
            {
                return connectionString.Remove(0, 6);
            }
            if (connectionString.StartsWith("ODBC;"))
            {
                return connectionString.Remove(0, 5);
            }
            return connectionString;
        }
    }
}
