using System;
using System.Collections.Generic;
using System.Globalization;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Relational;
using TalmeVio.Data.Proxy.Connections;
using TalmeVio.Xml.Serialization;
using System.Linq;
using TalmeVio;

namespace TalmeVio.Data.Proxy
{
    /// <summary>
    /// Clients name only a database; the actual connection settings come from the server-side
    /// configuration. Every public call logs any exception with its caller name and rethrows it
    /// unchanged.
    /// </summary>
    public class RelationalProxyAccessor
	{
        DataEngine _de;
		TalmeVioLogger _logger;
        #region Constructor
        public RelationalProxyAccessor()
        {
			// The engine takes the culture current when this instance is built and keeps it for
			// its lifetime.
			_de = Config.Instance.CreateDataEngine(CultureInfo.CurrentCulture);
			_logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
		}
        #endregion
		#region GetProxyInfo
		/// <summary>
		/// Returns a ProxyInformation for the connection.
		///If the user is supposed to provide credentials when connecting, this will be indicated by setting the RequiresPassword
		///property to true.
		/// </summary>
		/// <param name="conn"></param>
		/// <returns></returns>
		public ProxyInformation GetProxyInfo(Connection conn)
		{
			try
			{
				// Throws when the database is not configured; the caller sees the same exception
				// after it is logged.
				RelationalConnection mapped = MapConnection(conn);
				return new ProxyInformation()
				{
					Type = (int)mapped.Type,
					Server = mapped.Server,
					Database = mapped.Database,
					RequiresPassword = mapped.PromptCredentials
				};
			}
			catch (Exception ex)
			{

				_logger.Error(ex, "Exception in {caller}", _logger.CallerName());
				throw;
			}
		}
		#endregion
		#region Conn mapping
		/// <summary>
		/// Returns a RelationalConnection to provide to the Data namespace
		/// </summary>
		/// <param name="conn"></param>
		/// <returns></returns>
		public RelationalConnection MapConnection(RelationalConnection conn)
        {
            // This overload takes the prompted credentials, while the Connection overload below
            // takes UserID and Password.
            return MapConnection(conn.Database, conn.PromptedUserID, conn.PromptedPassword);
        }
        RelationalConnection MapConnection(Connection conn)
        {
            return MapConnection(conn.Database, conn.UserID, conn.Password);
        }
        protected virtual RelationalConnection MapConnection(string database, string userId, string password)
        {
            // Looked up by database name alone; the server on the client connection plays no part.
            // An unknown name fails here.
            var mapped = Config.Instance.RelationalServer.Databases[database];
            if (mapped == null)
            {
                throw new Exception("Could not map the database " + database);
            }
            // A fresh connection is built from the configured one's XML rather than handing out
            // the configured instance, so setting prompted credentials below leaves the
            // configuration untouched.
            RelationalConnection connection = new RelationalConnection();
            using (new UnknownElementReader(DefaultUnknownElementReader.ReadCustomXml))
            {
                connection.Xml = mapped.Connection.Xml;
            }
            // Caller credentials are used only when the configured connection prompts for them;
            // otherwise they are dropped and the configured credentials apply.
            if (connection.PromptCredentials)
            {
                connection.PromptedUserID = userId;
                connection.PromptedPassword = password;
            }
            return connection;
        }
		#endregion
		#region Provider methods
		/// <summary>
		/// Closes all connections to the provider
		/// </summary>
		public void CloseConnections()
		{
			try
			{
				_de.CloseConnections();
			}
			catch (Exception ex)
			{

				_logger.Error(ex, "Exception in {caller}", _logger.CallerName());
				throw;
			}
		}

		/// <summary>
		/// Closes the connection to the provider with the same server, database, userid and password
		/// </summary>
		/// <param name="Conn"></param>
		public void CloseConnection(Connection Conn)
		{
			try
			{
				// Without server and database there is nothing to close, and mapping would fail on
				// an empty database name, so return quietly.
				if (Conn.Server.IsNullOrEmpty() || Conn.Database.IsNullOrEmpty())
				{
					// no connection exists!
					return;
				}

				// Closed through the same mapping used to open it, so the engine sees a matching
				// connection.
				_de.CloseConnection(MapConnection(Conn));
			}
			catch (Exception ex)
			{

				_logger.Error(ex, "Exception in {caller}", _logger.CallerName());
				throw;
			}
		}

		/// <summary>
		/// Returns the catalogs available from the server defined in the connection
		/// </summary>
		/// <param name="Conn"></param>
		/// <returns></returns>
		public List<Dictionary<string, string>> GetDatabases(Connection Conn)
		{
			try
			{
				var ret = new List<Dictionary<string, string>>();

				// Lists every configured database whatever Conn says; each row holds the single
				// key CATALOG_NAME, and an empty configuration gives an empty list.
				foreach (var db in Config.Instance.RelationalServer.Databases)
				{
					var item = new Dictionary<string, string>();
					item["CATALOG_NAME"] = db.Name;
					ret.Add(item);
				}
				return ret;

			}
			catch (Exception ex)
			{

				_logger.Error(ex, "Exception in {caller}", _logger.CallerName());
				throw;
			}
		}

		/// <summary>
		/// Returns whether or not the provider located at the given connection supports the provided property. To check if the
		/// connection is to a multidimensional source, check for relevant properties. Specified in string form.
		/// </summary>
		/// <param name="Conn"></param>
		/// <param name="Prop"></param>
		/// <returns></returns>
		public bool GetProviderSupportsProp(Connection Conn, string Prop)
		{
			try
			{
				RelationalConnection connection = MapConnection(Conn);
				return _de.GetProviderSupportsProp(connection, Prop);
			}
			catch (Exception ex)
			{

				_logger.Error(ex, "Exception in {caller}", _logger.CallerName());
				throw;
			}
		}

		/// <summary>
		/// Returns a bit mask, encoded as an integer, identifying the rowset and MDX metadata this provider supports.
		/// Please see Excel.QueryType and Excel.MdxQueryType for possible values.
		/// </summary>
		/// <param name="Conn"></param>
		/// <returns></returns>
		public int GetUsableQueryTypes(Connection Conn)
		{
			try
			{
				RelationalConnection connection = MapConnection(Conn);
				// Sent as a plain int bit mask.
				return (int)_de.GetUsableQueryTypes(connection);
			}
			catch (Exception ex)
			{

				_logger.Error(ex, "Exception in {caller}", _logger.CallerName());
				throw;
			}
		}
		#endregion

		#region ExecuteNonQuery
		public int ExecuteNonQuery(Connection Conn , CustomInstruction instruction)
		{
			try
			{
				RelationalConnection connection = MapConnection(Conn);
				return _de.ExecuteNonQuery(connection, instruction);
			}
			catch (Exception ex)
			{

				_logger.Error(ex, "Exception in {caller}", _logger.CallerName());
				throw;
			}
		}
		public int ExecuteNonQuery(Connection Conn, string commandText)
		{
			try
			{
				RelationalConnection connection = MapConnection(Conn);
				return _de.ExecuteNonQuery(connection, commandText);
			}
			catch (Exception ex)
			{

				_logger.Error(ex, "Exception in {caller}", _logger.CallerName());
				throw;
			}
		}
		#endregion

		#region ExecuteQueryRowset
		public RowsetWcf ExecuteQueryRowset(Connection Conn, string commandText)
		{
			try
			{
				// The reader fills rs while the query runs, so rs is complete once
				// ExecuteQueryReader returns.
				var rs = new RowsetWcf();
				RowsetReader rr = new RowsetReader();
				rr.Rowset = rs;
				RelationalConnection connection = MapConnection(Conn);
				_de.ExecuteQueryReader(connection, commandText, rr);
				return rs;
			}
			catch (Exception ex)
			{

				_logger.Error(ex, "Exception in {caller}", _logger.CallerName());
				throw;
			}
		}


		#endregion
		#region GetColumns
		public RowsetSchemaWcf GetColumns(Connection Conn, string commandText)
		{
			try
			{
				// Columns are described from the query text on the mapped connection, then
				// converted into the transport schema form.
				ITableQuery tq = new SqlQuery(MapConnection(Conn), commandText);
				var schema = _de.GetColumns(tq);
				return RowsetSchemaWcf.FromRowsetSchema(schema);
			}
			catch (Exception ex)
			{

				_logger.Error(ex, "Exception in {caller}", _logger.CallerName());
				throw;
			}
		}
		#endregion
		#region IDisposable Members
		public void Dispose()
        {
            
        }
        #endregion
        #region Test method

        /// <summary>
        /// Always true; reaching it shows that the accessor could be constructed.
        /// </summary>
        public bool Test()
        {
            return true;
        }
        #endregion
    }
}
