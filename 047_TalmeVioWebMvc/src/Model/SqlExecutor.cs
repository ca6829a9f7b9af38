using System;
using System.Data;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.SqlClient;
using TalmeVio.Model;

namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// Runs one non-query SQL statement over ODBC, OLE DB or SQL Server, opening and closing a
    /// connection per call.
    /// </summary>
    public class SqlExecutor
    {
        /// <summary>
        /// unknown is 5, so values 3 and 4 are undefined; both fall to the default branch.
        /// </summary>
        public enum ConnectionType { ODBC, OLEDB, MSSQL, unknown = 5 };

        // Store connections.
        ConnectionType m_Type;
        string m_ConnectionString;
        string m_SQL;

        /// <summary>
        /// Construct a SQL Executer object
        /// </summary>
        /// <param name="connectionString">Connection string, with or without the OLEDB;, ODBC; or MSSQL; prepended</param>
        /// <param name="sql">the query you want to execute</param>
        /// <param name="type">the connection type MSSQL, OLEDB, ODBC</param>
        public SqlExecutor(string connectionString, string sql, ConnectionType type)
        {            

            m_ConnectionString = connectionString;
            m_SQL = sql;
            m_Type = type;

        }

        /// <summary>
        /// Executes any SQL statement and returns an integer count
        /// of recrods effected by the EXEC call, -1 if not applicable
        /// </summary>
        /// <returns>int containing a value greater than or equal to 0, or -1 if not applicable</returns>
        public int ExecuteNonQuery()
        {
            // Prefixes are stripped in place, so a second call sees the already-trimmed string. At
            // most one of each prefix is removed; the type still comes from m_Type, not the
            // prefix.
            if (m_ConnectionString.StartsWith("OLEDB;"))
                m_ConnectionString = m_ConnectionString.Remove(0, 6);
            
            if (m_ConnectionString.StartsWith("ODBC;"))
                m_ConnectionString = m_ConnectionString.Remove(0, 5);

            if (m_ConnectionString.StartsWith("MSSQL;"))
                m_ConnectionString = m_ConnectionString.Remove(0, 6);

            // Unknown or undefined types run nothing and return 0, not -1.
            switch (m_Type)
            {
                case ConnectionType.ODBC: return ExecuteODBC(m_ConnectionString, m_SQL);
                case ConnectionType.OLEDB: return ExecuteOLEDB(m_ConnectionString, m_SQL);
                case ConnectionType.MSSQL: return ExecuteMSSQL(m_ConnectionString, m_SQL);
                case (ConnectionType.unknown):
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Execute an OLEDB statement
        /// </summary>
        /// <param name="connection">Connection string, do not prepend with OLEDB; - it is
        /// just there for easy parsing</param>
        /// <param name="sql">the SQL statement you want to run</param>
        private int ExecuteOLEDB(string connection, string sql)
        {
            // Connect to DB.
            OleDbConnection thisConnection = new OleDbConnection();
            thisConnection.ConnectionString = connection;
            
            // Open happens inside try so the finally block closes the connection if open or
            // execute throws.
            try
            {
                OleDbCommand cmd = new OleDbCommand(sql, thisConnection);
                thisConnection.Open();
                // Returns the provider's affected-row count; for statements without one this is
                // -1.
                return cmd.ExecuteNonQuery();
            }
            finally
            {
                // Closed only when open, so a failed Open does not call Close again.
                if (thisConnection.State == ConnectionState.Open)
                    thisConnection.Close();
            }
        }

        /// <summary>
        /// Execute an ODBC statement
        /// </summary>
        /// <param name="connection">Connection string, do not prependd with ODBC; it is
        /// just there for easy parsing.</param>
        /// <param name="sql">the SQL query you want to run.</param>
        private int ExecuteODBC(string connection, string sql)
        {
            // Connect to DB.
            OdbcConnection thisConnection = new OdbcConnection();
            thisConnection.ConnectionString = connection;
            
            try
            {
                OdbcCommand cmd = new OdbcCommand(sql, thisConnection);
                thisConnection.Open();
                return cmd.ExecuteNonQuery();
            }
            finally
            {
                if (thisConnection.State == ConnectionState.Open)
                    thisConnection.Close();
            }
        }

        /// <summary>
        /// Execute an MSSQL statement
        /// </summary>
        /// <param name="connection">The connection string, do not prepend with MSSQL; it is
        /// just there to make is easier for the coder to know what connection type is in use.</param>
        /// <param name="sql">The complete SQL Statement you want to run.</param>
        private int ExecuteMSSQL(string connection, string sql)
        {
            // Connect to DB.
            SqlConnection thisConnection = new SqlConnection();
            thisConnection.ConnectionString = connection;
            
            try
            {
                SqlCommand cmd = new SqlCommand(sql, thisConnection);
                thisConnection.Open();
                return cmd.ExecuteNonQuery();
            }
            finally
            {
                if (thisConnection.State == ConnectionState.Open)
                    thisConnection.Close();
            }
        }


    }
}
