/*
 * Runs MDX and schema queries against Analysis Services through ADODB/ADOMD COM objects, opened
 * with the MSOLAP provider. GetConnectionWrapper lazily opens or takes a pooled base connection
 * for each connection session key and creates the matching SessionConnection in m_Sessions.
 * Command properties that map to connection-string properties produce extra specialised
 * connections. These share the session and are cached inside the same wrapper. Cellset queries are
 * streamed into QueryReaderHandler callbacks, and rowset or drillthrough results into
 * RowsetReaderHandler callbacks. Writeback runs inside one ADODB transaction. The current command,
 * connection and handler are kept in fields so Cancel can reach them. Each shared ADODB connection
 * is locked while a command executes on it.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.OleDb;
using System.Globalization;
using System.Linq;
using System.Text;

using ADODB;
using ADOMD;

using Newtonsoft.Json;

using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Alias;
using TalmeVio.Logging;

namespace TalmeVio.Data.AnalysisServices.LocalCubes
{
	public partial class AdomdDataAccessor : ComAccessorBase
	{
		/// <summary>
		/// Maps a connection session key from GetConnectionSessionKey to the wrapper holding that
		/// session's base ADODB connection. CreateConnection adds entries when canreuse is true,
		/// and CloseConnections removes them.
		/// </summary>
		private Dictionary<string, AdodbConnectionWrapper> _adodbConnections;
		/// <summary>
		/// These three fields hold the command, connection and handler of the query in progress, so
		/// that Cancel can reach them. Each is assigned just before execution and reset to null in
		/// a finally block.
		/// </summary>
		private Command _currentCommand;
		private ADODB.Connection _currentConnection;
		private QueryReaderHandler _currentQueryHandler;

		/// <summary>
		/// Property key on a Connection whose value is a JSON object mapping connection-string
		/// property names to values. If a connection carries it, it describes a specialised
		/// command-property variant rather than the base session.
		/// </summary>
		private const string Connection_CommandProperties = "XL3_CONN_CMDPROPS";

		public AdomdDataAccessor(System.Globalization.CultureInfo currentCulture)
			: base(currentCulture)
		{
			_adodbConnections = new Dictionary<string, AdodbConnectionWrapper>();
		}

		#region Class AdodbConnectionWrapper

		/// <summary>
		/// Owns one base ADODB connection plus the specialised connections derived from it. Dispose
		/// closes and finally releases every one of them as a COM object.
		/// </summary>
		private class AdodbConnectionWrapper : IDisposable
		{
			internal AdodbConnectionWrapper(ADODB.Connection conn)
			{
				Connection = conn;
				// Keys are property dictionaries built anew for each command, so lookups use the
				// supplied DictionaryContentComparer instead of reference equality.
				SpecialisedConnections = new Dictionary<Dictionary<string, string>, ADODB.Connection>(new DictionaryContentComparer<string, string>());
				SpecialisedSessionConnections = new Dictionary<Dictionary<string, string>, SessionConnection>(new DictionaryContentComparer<string, string>());
			}

			internal ADODB.Connection Connection { get; private set; }

			/// <summary>
			/// Connections for specialised commands, which may have different command properties,
			/// but which share an OLAP session with the standard connection.
			/// When one of the command properties is changed by a standard command,
			/// these connections are disposed and a new one created if necessary. 
			/// </summary>
			internal Dictionary<Dictionary<string, string>, ADODB.Connection> SpecialisedConnections { get; private set; }

			/// <summary>
			/// SessionConnections corresponding to each specialised connection.
			/// </summary>
			internal Dictionary<Dictionary<string, string>, SessionConnection> SpecialisedSessionConnections { get; private set; }

			/// <summary>
			/// The base connection is released first, then the specialised ones. Afterwards the
			/// properties are nulled, so the wrapper must not be used again, including by
			/// DisposeSpecialisedConnections.
			/// </summary>
			public void Dispose()
			{
				Dispose(Connection);
				DisposeSpecialisedConnections();
				Connection = null;
				SpecialisedConnections = null;
				SpecialisedSessionConnections = null;
			}

			/// <summary>
			/// Releases every specialised ADODB connection and empties both maps. The next request
			/// for the same property set therefore builds a fresh connection and SessionConnection.
			/// The base connection stays open.
			/// </summary>
			public void DisposeSpecialisedConnections()
			{
				foreach (ADODB.Connection specialisedConnection in SpecialisedConnections.Values) Dispose(specialisedConnection);
				SpecialisedConnections.Clear();
				SpecialisedSessionConnections.Clear();
			}

			/// <summary>
			/// Accepts null. Close is called only when the connection is not already closed.
			/// FinalReleaseComObject then drops the runtime wrapper's references, so the COM object
			/// is freed now rather than at garbage collection.
			/// </summary>
			private static void Dispose(ADODB.Connection conn)
			{
				if (conn != null)
				{
					if (conn.State != (int)ObjectStateEnum.adStateClosed) conn.Close();
					System.Runtime.InteropServices.Marshal.FinalReleaseComObject(conn);
				}
			}
		}

		#endregion Class AdodbConnectionWrapper

		#region Connections

		protected override void CloseConnections(bool keepServerSessions, bool keepClientSessions)
		{
			// The keys are copied to an array first because CloseConnections removes entries from
			// the dictionary while walking them.
			string[] keys = _adodbConnections.Keys.ToArray();
			CloseConnections(keys);
			_adodbConnections = new Dictionary<string, AdodbConnectionWrapper>();
		}

		protected override void CloseConnection(Connection Conn, bool keepSessions)
		{
			// Resolves the connection to its session key and closes just that one wrapper, if it
			// is cached.
			var key = GetConnectionSessionKey(Conn);
			CloseConnections(new[] { key });
		}

		/// <summary>
		/// Keys with no cached wrapper are ignored. Pooled connections go back to the pool intact,
		/// and the rest are disposed. Either way the entry is removed, so the next
		/// GetConnectionWrapper call creates or fetches a new connection.
		/// </summary>
		private void CloseConnections(string[] keys)
		{
			foreach (var key in keys)
			{
				AdodbConnectionWrapper conn;
				if (_adodbConnections.TryGetValue(key, out conn))
				{
					// Close AND Dispose the connection

					if (UseConnectionPool(key))
					{
						ReleasePooledConnection(key, conn);
					}
					else
					{
						conn.Dispose();
					}
					_adodbConnections.Remove(key);
				}
			}
		}

		/// <summary>
		/// Connections carrying the command-properties marker describe a specialised variant. For
		/// them the method returns early and leaves the cached connections untouched.
		/// </summary>
		protected override void OnCalcObjectsChanged(Connection Conn)
		{
			// If the call is about setting connection properties, don't do anything
			if(Conn.Properties.ContainsKey(Connection_CommandProperties))
				return;

			base.OnCalcObjectsChanged(Conn);

			string key = GetConnectionSessionKey(Conn);

			AdodbConnectionWrapper conn;
			// Specialised connections were built with the previous set of calculated objects, so
			// they are discarded here. GetConnection(Conn, connStrProps) rebuilds them lazily and
			// registers the session's MDX objects for them again.
			if (_adodbConnections.TryGetValue(key, out conn))
			{
				// Specialised connections need to be rebuilt
				conn.DisposeSpecialisedConnections();
			}
		}

		#endregion Connections

		#region Session

		/// <summary>
		/// Retrieve the appropriate SessionConnection, which could be a specialised connection
		/// if command properties are configured on the base connection.
		/// </summary>
		/// <param name="Conn"></param>
		/// <returns></returns>
		protected override SessionConnection GetSessionConnection(Connection Conn)
		{
			// With the marker present, the JSON is turned back into the property dictionary, which
			// serves as the key into the wrapper's SpecialisedSessionConnections. On a miss, a
			// clone with the same AdomdSessionID is created and cached. The indexer on
			// _adodbConnections throws KeyNotFoundException if the base wrapper for the session
			// does not exist yet.
			var sessionConn = Conn as SessionConnection;
			if (sessionConn != null)
			{
				string sJson;
				if (sessionConn.Properties.TryGetValue(Connection_CommandProperties, out sJson))
				{
					var key = GetConnectionSessionKey(Conn);
					var wrapper = _adodbConnections[key];
					var cmdProperties = JsonConvert.DeserializeObject<Dictionary<string, string>>(sJson);
					SessionConnection specializedConn;
					if (!wrapper.SpecialisedSessionConnections.TryGetValue(cmdProperties, out specializedConn))
					{
						specializedConn = SessionConnection.CreateClone(sessionConn.AdomdSessionID, sessionConn);
						wrapper.SpecialisedSessionConnections.Add(cmdProperties, specializedConn);
					}
					return specializedConn;
				}
			}
			return base.GetSessionConnection(Conn);
		}

		#endregion Session

		#region Connection Methods

		/// <summary>
		/// Each command property is mapped through GetConnectionStringPropertyName. Properties with
		/// no mapping (null) are dropped, and values become strings, with null kept as null. For
		/// example, two properties of which only one maps give a one-entry dictionary, and so a
		/// specialised connection. Two properties mapping to the same name make ToDictionary throw.
		/// A null or empty collection falls back to GetConnection(Conn), which still honours a
		/// marker already on Conn.
		/// </summary>
		private ADODB.Connection GetConnection(Connection Conn, MdxCommandPropertyCollection commandProperties)
		{
			if (commandProperties == null || commandProperties.Count == 0)
			{
				return GetConnection(Conn);
			}
			var connStrProps = commandProperties.Values.Select(prop => new { prop, cp = GetConnectionStringPropertyName(prop) })
				.Where(pair => pair.cp != null)
				.ToDictionary(pair => pair.cp, pair => pair.prop.Value?.ToString());
			return GetConnection(Conn, connStrProps);
		}

		/// <summary>
		/// Returns the base connection when there are no properties. Otherwise it finds or creates
		/// the specialised connection with a check before and after taking LockConnections, so
		/// callers racing on the same property set re-check once they hold the lock.
		/// </summary>
		private ADODB.Connection GetConnection(Connection Conn, Dictionary<string, string> connStrProps)
		{
			// Called first so that the base wrapper and the session entry in m_Sessions exist
			// before the lookups below.
			AdodbConnectionWrapper baseConn = GetConnectionWrapper(Conn);
			if (connStrProps.Count == 0)
				return baseConn.Connection;

			// If the connection does not exist, return the base connection
			string csk = this.GetConnectionSessionKey(Conn);
			AdodbConnectionWrapper conn;
			if (!_adodbConnections.TryGetValue(csk, out conn))
				return baseConn.Connection;

			ADODB.Connection specialConn;
			if (!conn.SpecialisedConnections.TryGetValue(connStrProps, out specialConn))
			{
				using (LockConnections())
				{
					if (!conn.SpecialisedConnections.TryGetValue(connStrProps, out specialConn))
					{
						// build a new connection with all the properties, because we later will
						// use the connection to create a SessionConnection, which must set all
						// command properties
						var specialisedConnection = new Data.Connection();
						// The copy of Conn receives the marker JSON plus each property set
						// directly. For example, {"P":"1"} is stored both as JSON under
						// Connection_CommandProperties and as P = "1". GetAdomdConnectionString
						// then includes the properties, and GetSessionConnection can recognise the
						// variant.
						specialisedConnection.CopyFrom(Conn);
						specialisedConnection.Properties[Connection_CommandProperties] = JsonConvert.SerializeObject(connStrProps);
						foreach (var kv in connStrProps)
							specialisedConnection.Properties[kv.Key] = kv.Value;

						String sConn = GetAdomdConnectionString(specialisedConnection);
						specialConn = new ConnectionClass();
						try
						{
							LogIdentity("GetConnection specialConn.Open");
							// Opens synchronously, with options -1 (ADO's unspecified-options
							// value).
							specialConn.Open(sConn, null, null, -1);
						}
						catch (Exception ex)
						{
							// Logs the sanitised connection string and rethrows, so nothing is
							// cached for this property set.
							_logger.Error(ex, "Could not open connection to {connectionString}", sConn.SanitiseConnectionString());
							throw;
						}
						// Cached only after Open succeeded, keyed by the same dictionary that
						// later lookups compare by content.
						conn.SpecialisedConnections.Add(connStrProps, specialConn);

						// m_Sessions[csk] relies on CreateConnectionWithSession having registered
						// the session. If the session already holds MDX object scripts, a
						// SessionConnection with the same session id, the same calculations and
						// the marker is handed to ReRegisterMdxObjects. The specialised variant
						// then gets the same calculated objects.
						var cconn = m_Sessions[csk];
						if (cconn.MdxObjectScripts.Count > 0)
						{
							var csConn = new SessionConnection(cconn.AdomdSessionID);
							csConn.CopyFromSessionWithCalculations(cconn);
							csConn.Properties[Connection_CommandProperties] = specialisedConnection.Properties[Connection_CommandProperties];
							ReRegisterMdxObjects(csConn);
						}
					}
				}
			}
			return specialConn;
		}

		/// <summary>
		/// If Conn carries the marker, the property dictionary is rebuilt from its JSON and the
		/// call is routed to the specialised overload. Otherwise the base connection is returned.
		/// Both paths log the sanitised connection string at verbose level.
		/// </summary>
		private ADODB.Connection GetConnection(Connection Conn)
		{
			AdodbConnectionWrapper conn = GetConnectionWrapper(Conn);
			string sJson;
			if (Conn.Properties.TryGetValue(Connection_CommandProperties, out sJson))
			{
				var cmdProperties = JsonConvert.DeserializeObject<Dictionary<string, string>>(sJson);
				var specialConn = GetConnection(Conn, cmdProperties);
				_logger.Verbose("Got specialised connection to {connectionString}", specialConn.ConnectionString.SanitiseConnectionString());
				return specialConn;
			}
			else
			{
				_logger.Verbose("Got connection to {connectionString}", conn.Connection.ConnectionString.SanitiseConnectionString());
				return conn.Connection;
			}
		}

		/// <summary>
		/// On a cache miss, LockConnections is taken and the lookup repeated. Only then is
		/// CreateConnectionWithSession called. That call also stores the wrapper in
		/// _adodbConnections through CreateConnection with canreuse true.
		/// </summary>
		private AdodbConnectionWrapper GetConnectionWrapper(Connection Conn)
		{
			string s = this.GetConnectionSessionKey(Conn);

			AdodbConnectionWrapper conn;
			if (!_adodbConnections.TryGetValue(s, out conn))
			{
				using (LockConnections())
				{
					if (!_adodbConnections.TryGetValue(s, out conn))
					{
						_adodbConnections.Remove(s);

						conn = CreateConnectionWithSession(Conn);
					}
				}
			}

			return conn;
		}


		#region Adomd specific code to create a CONNECTION object

		/// <summary>
		/// Order matters. Connection properties are refreshed first, so the connection string
		/// includes the default roles. Then the connection is opened or pooled and cached. Finally
		/// the session is ensured. An existing session entry, such as one kept after its connection
		/// closed, has its MDX objects registered again. A missing one is created with a new GUID
		/// as its session id.
		/// </summary>
		private AdodbConnectionWrapper CreateConnectionWithSession(Connection Conn)
		{
			// Get the default roles etc. that are required.
			this.UpdateConnectionProperties(Conn);

			var key = this.GetConnectionSessionKey(Conn);

			AdodbConnectionWrapper conn;
			using (LockConnections())
			{
				conn = CreateConnection(Conn, true/*trypool*/, true/*canreuse*/);

				SessionConnection csConn;
				if (this.m_Sessions.TryGetValue(key, out csConn))
				{
					try
					{
						base.ReRegisterMdxObjects(Conn);
					}
					catch (Exception)
					{
						// If we cannot re-register session stuff, it means that the
						// session has been broken. Only tolerated when using a connection pool.
						if (!UseConnectionPool(Conn)) throw;
					}
				}
				else
				{
					var cconn = SessionConnection.CreateClone(Guid.NewGuid().ToString(), Conn);
					m_Sessions.Add(key, cconn);
				}
			}
			return conn;
		}

		/// <summary>
		/// Factory used by the base pool. trypool is false so it opens a real connection instead of
		/// asking the pool again, but the wrapper is still cached under the session key.
		/// </summary>
		protected override object CreateConnectionForPool(Connection conn)
		{
			using (LockConnections())
			{
				return CreateConnection(conn, false/*trypool*/, true/*canreuse*/);
			}
		}

		/// <summary>
		/// trypool chooses between taking a pooled wrapper and opening a fresh ConnectionClass.
		/// When canreuse is set, the wrapper is cached unless the key already has one: the existing
		/// entry is kept and the new wrapper is still returned. OnConnectionOpened runs on every
		/// path while the lock is held. GetServerVersionString passes false and false, so its
		/// connection is neither pooled nor cached.
		/// </summary>
		private AdodbConnectionWrapper CreateConnection(Connection Conn, bool trypool, bool canreuse)
		{
			AdodbConnectionWrapper adoconn;
			using (LockConnections())
			{
				if (trypool && UseConnectionPool(Conn))
				{
					adoconn = (AdodbConnectionWrapper)GetPooledConnection(Conn);
				}
				else
				{
					var adodbconn = new ConnectionClass();

					var sConn = GetAdomdConnectionString(Conn);

					try
					{
						LogIdentity("CreateConnection adodbconn.Open");
						adodbconn.Open(sConn, null, null, -1);
					}
					catch (Exception ex)
					{
						_logger.Error(ex, "Could not open connection to {connectionString}", sConn.SanitiseConnectionString());
						throw;
					}

					adoconn = new AdodbConnectionWrapper(adodbconn);
				}

				if (canreuse)
				{
					string key = GetConnectionSessionKey(Conn);
					if (!_adodbConnections.ContainsKey(key))
					{
						_adodbConnections.Add(key, adoconn);
					}
				}

				// Change the session if needed...
				OnConnectionOpened(Conn, true);
			}
			return adoconn;
		}
		
		/// <summary>
		/// Initialising a session means forcing GetConnection, which creates the wrapper and the
		/// session entry as a side effect.
		/// </summary>
		protected override void InitSession(Connection Conn, string key)
		{
			GetConnection(Conn);
		}

		#endregion Adomd specific code to create a CONNECTION object

		/// <summary>
		/// After the base properties, TryAddPropToConnectionString is asked to add Provider=MSOLAP,
		/// the OLE DB provider for Analysis Services.
		/// </summary>
		protected override void AddStandardConnectionProperties(Connection Conn, StringBuilder sb)
		{
			base.AddStandardConnectionProperties(Conn, sb);
			TryAddPropToConnectionString(Conn, sb, "Provider", "MSOLAP");
		}
		#endregion Connection Methods

		/// <summary>
		/// Opens a throwaway connection that is not pooled or cached, under AccessData. It reads
		/// the provider's "DBMS Version" property, and the using block disposes the wrapper,
		/// closing and releasing it.
		/// </summary>
		public override string GetServerVersionString(Connection Conn)
		{
			using (AccessData())
			{
				using (var wrapper = CreateConnection(Conn, false, false))
				{
					return wrapper.Connection.Properties["DBMS Version"].Value.ToString();
				}
			}
		}

		#region Metadata querying

		/// <summary>
		/// ExecuteCommandWithRetry supplies the connection c to the lambda, and the lambda stores
		/// its result in the captured rows variable. For schemas ConvertSchema does not know, the
		/// int.MinValue sentinel becomes -1 (ADO's provider-specific schema). The schema GUID is
		/// then passed in brace format ("B"), for example "{…-…}", as the third OpenSchema
		/// argument.
		/// </summary>
		protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, Guid Schema, object[] Restrictions)
		{
			List<Dictionary<string, string>> rows = null;
			ExecuteCommandWithRetry(Conn, (c) =>
			{
				ADODB.Connection conn = GetConnection(c);
				Recordset rs = null;
				try
				{
					var adoSchema = ConvertSchema(Schema);

					object Cubename;
					if (adoSchema == (SchemaEnum)int.MinValue)
					{
						adoSchema = (SchemaEnum)(-1);

						// Include the Schema Guid in the "Cube name" restriction.
						// This should be the "restriction".
						Cubename = Schema.ToString("B", CultureInfo.InvariantCulture);
					}
					else
					{
						// Type.Missing omits the optional COM argument for standard schemas.
						Cubename = System.Type.Missing;
					}

					// Because the conn instance can be shared, we need to lock it.
					lock (conn)
					{
						LogIdentity("RetrieveOlapRowsetImpl adodbconn.OpenSchema");
						rs = conn.OpenSchema(adoSchema, Restrictions, Cubename);
					}

					// Conversion happens inside the try, so the recordset is closed and released
					// even if reading a row fails.
					rows = ConvertRecordset(rs);
				}
				finally
				{
					if (rs != null)
					{
						rs.Close();
						System.Runtime.InteropServices.Marshal.FinalReleaseComObject(rs);
					}
				}
			});
			return rows;
		}

		/// <summary>
		/// Field names are captured once per recordset, so ConvertRecord does not re-read them for
		/// every row.
		/// </summary>
		private string[] GetFieldNames(Recordset rs)
		{
			var names = new string[rs.Fields.Count];
			for (int i = 0; i < names.Length; i++)
			{
				names[i] = rs.Fields[i].Name;
			}
			return names;
		}

		/// <summary>
		/// Reads rows until EOF. With the BOF check, an empty recordset, where BOF and EOF are both
		/// true, yields an empty list.
		/// </summary>
		private List<Dictionary<string, string>> ConvertRecordset(Recordset rs)
		{
			var rows = new List<Dictionary<string, string>>();
			var fields = GetFieldNames(rs);
			while (!rs.EOF && !rs.BOF)
			{
				rows.Add(ConvertRecord(rs, fields));
				rs.MoveNext();
			}
			return rows;
		}

		/// <summary>
		/// null and DBNull become null. Other values are turned into strings with ToString, so
		/// numbers and dates follow the current thread culture.
		/// </summary>
		private Dictionary<string, string> ConvertRecord(Recordset rs, string[] fields)
		{
			var dict = CreateMetadataDictionary(fields.Length);
			for (int i = 0; i < fields.Length; i++)
			{
				var field = rs.Fields[i];
				object val = field.Value;
				string sval = val == null || val == System.DBNull.Value ? null : val.ToString();
				dict[fields[i]] = sval;
			}
			return dict;
		}

		/// <summary>
		/// Known schema GUIDs map to their ADO SchemaEnum value. Anything else returns int.MinValue
		/// cast to SchemaEnum, a sentinel that RetrieveOlapRowsetImpl tests for.
		/// </summary>
		private SchemaEnum ConvertSchema(Guid Schema)
		{
			if (Schema == Schemas.Catalogs) return SchemaEnum.adSchemaCatalogs;//1
			if (Schema == Schemas.Cubes) return SchemaEnum.adSchemaCubes; //32
			if (Schema == Schemas.Dimensions) return SchemaEnum.adSchemaDimensions; // 33
			if (Schema == Schemas.Hierarchies) return SchemaEnum.adSchemaHierarchies; // 34
			if (Schema == Schemas.Levels) return SchemaEnum.adSchemaLevels; //35
			if (Schema == Schemas.Measures) return SchemaEnum.adSchemaMeasures; //36
			if (Schema == Schemas.MemberProperties) return SchemaEnum.adSchemaProperties; //37
			if (Schema == Schemas.Members) return SchemaEnum.adSchemaMembers; //38
			if (Schema == Schemas.Actions) return SchemaEnum.adSchemaActions; //41
			if (Schema == Schemas.Sets) return SchemaEnum.adSchemaSets; //43
			return (SchemaEnum)int.MinValue;
		}

		/// <summary>
		/// The null-conditional calls make Cancel do nothing to these objects when no query is
		/// running, because each field is reset in a finally block. The base Cancel still runs.
		/// </summary>
		public override void Cancel()
		{
			_currentCommand?.Cancel();
			_currentConnection?.Cancel();
			_currentQueryHandler?.Cancel();

			base.Cancel();
		}

		#endregion Metadata querying

		#region Public methods

		/// <summary>
		/// Builds a text command bound to the session's connection and applies any timeout. It
		/// executes under the connection lock and releases any recordset that comes back. The
		/// result is 0 whatever the records-affected count.
		/// </summary>
		public override object ExecuteNonQuery(Connection Conn, string Mdx)
		{
			ExecuteCommandWithRetry(Conn, (c) =>
			{
				var conn = GetConnection(c);

				object records = System.Type.Missing;
				object parameters = System.Type.Missing;
				int options = (int)CommandTypeEnum.adCmdText;

				Command cmd = null;
				try
				{
					cmd = new Command();
					cmd.CommandText = Mdx;
					cmd.CommandType = CommandTypeEnum.adCmdText;
					cmd.ActiveConnection = conn;
					ConfigureCommand(c, cmd);

					try
					{
						_currentCommand = cmd;

						Recordset rs;
						lock (conn)
						{
							// rs is almost certainly null, because the query is an action that does not
							// return and data
							rs = cmd.Execute(out records, ref parameters, options);
						}

						if (rs != null)
						{
							if (rs.State != 0) rs.Close();
							System.Runtime.InteropServices.Marshal.FinalReleaseComObject(rs);
						}
					}
					finally
					{
						_currentCommand = null;
					}
				}
				finally
				{
					if (cmd != null)
					{
						// Clearing ActiveConnection before the final release unbinds the command
						// from the shared connection, which stays open for later calls.
						cmd.ActiveConnection = null;
						System.Runtime.InteropServices.Marshal.FinalReleaseComObject(cmd);
					}
				}
			});
			return 0;
		}
		#endregion Public methods

		#region CellsetReader

		/// <summary>
		/// Callbacks follow a fixed order: OnBegin, optional axis info, optional axes (with
		/// filters), optional cells, then OnEnd. Each optional block is wrapped by its Before and
		/// After calls. The connection may be a specialised one chosen by commandProperties.
		/// </summary>
		protected override void ExecuteQueryReader(Connection Conn, string Mdx, QueryReaderHandler Handler, MdxCommandPropertyCollection commandProperties = null)
		{
			Handler = CreateQueryReaderHandler(Conn, Handler);

			ExecuteCommandWithRetry(Conn, (c) =>
			{
				Cellset oAdoMDCellSet = null;

				try
				{
					var conn = GetConnection(c, commandProperties);

					try
					{
						_currentConnection = conn;
						_currentQueryHandler = Handler;

						oAdoMDCellSet = new Cellset();

						// The timeout is set on the ADODB connection itself, because the cellset
						// is opened directly on it without a Command object.
						ConfigureCellsetConnection(c, conn);

						IDisposable timer;
						lock (conn)
						{
							LogIdentity("ExecuteQueryReader adoCellset.Open");
							using (timer = _logger.InformationTimer("ADOMD.Cellset.Open").WithCallerStep("CellsetOpen"))
							{
								oAdoMDCellSet.Open(Mdx, conn);
							}
						}
						/* Force the cellset to load by referencing it before the axes, otherwise both will attempt to open it.
						 * This approach is safer than opening it after it is housed in the result and just do an axis/positions count to force the cellset to load, because after that I would have to conditionally
						 * open the cellset in a fork if it wasn't already open, which would likely introduce bugs in the future.
						 */
						var _ = oAdoMDCellSet.Axes.Count;

						Handler.OnBegin();

						if (Handler.ReadAxesInfo)
						{
							Handler.OnBeforeAxesInfo();

							ReadAxesHierarchies(c, Handler, oAdoMDCellSet);

							Handler.OnAfterAxesInfo();
						}

						if (Handler.ReadAxes)
						{
							Handler.OnBeforeAxes();

							if (Handler.ReadAxesFilters)
							{
								ReadFilters(oAdoMDCellSet, Handler);
							}
							using (timer = _logger.DebugTimer("ADOMD.Cellset ReadAxes (Native={UseNativeComConnections})", DataAccessorBase.UseNativeComConnections).WithCallerStep("ReadAxes"))
							{
								if (DataAccessorBase.UseNativeComConnections)
									ReadAxesNative(c, Handler, oAdoMDCellSet);
								else
									ReadAxesManaged(c, Handler, oAdoMDCellSet);
							}
							Handler.OnAfterAxes();
						}

						if (Handler.ReadCellData)
						{
							// Checking here stops cell data from being read once the handler has
							// been cancelled during axis reading.
							if (Handler.Cancelled)
							{
								throw new QueryCancelledException("Query cancelled");
							}

							Handler.OnBeforeCells();

							using (timer = _logger.DebugTimer("ADOMD.Cellset ReadData (Native={UseNativeComConnections})", DataAccessorBase.UseNativeComConnections).WithCallerStep("ReadData"))
							{
								if (DataAccessorBase.UseNativeComConnections)
									ReadDataNative(c, Handler, oAdoMDCellSet);
								else
									ReadDataManaged(c, Handler, oAdoMDCellSet);
							}
							Handler.OnAfterCells();
						}

						Handler.OnEnd();
					}
					finally
					{
						_currentConnection = null;
						_currentQueryHandler = null;
					}
				}
				finally
				{
					// Close is called only when the cellset reached the open state, for example
					// not when Open itself failed. The object is released either way.
					if (oAdoMDCellSet != null)
					{
						if(oAdoMDCellSet.State == (int)ObjectStateEnum.adStateOpen)
							oAdoMDCellSet.Close();
						System.Runtime.InteropServices.Marshal.FinalReleaseComObject(oAdoMDCellSet);
					}
				}
			});
		}
		/// <summary>
		/// The native reader receives the cellset's raw IUnknown pointer. GetIUnknownForObject adds
		/// a reference, and the Release in finally balances it even if reading throws.
		/// </summary>
		private void ReadAxesNative(Connection Conn, QueryReaderHandler Handler, ADOMD.Cellset adoCellset)
		{
			IntPtr ptrToCellset = IntPtr.Zero;

			try
			{
				ptrToCellset = System.Runtime.InteropServices.Marshal.GetIUnknownForObject(adoCellset);
				using (var reader = new TalmeVioComDataReader.CellsetReader(
					Conn, Aliases, CurrentCulture.ThreeLetterISOLanguageName, ptrToCellset))
				{
					reader.ReadAxes(Handler);
				}
			}
			finally
			{
				if(ptrToCellset != IntPtr.Zero)
					System.Runtime.InteropServices.Marshal.Release(ptrToCellset);
			}
		}

		/// <summary>
		/// Same pointer handling as ReadAxesNative, but it reads cell data instead of axes.
		/// </summary>
		private void ReadDataNative(Connection Conn, QueryReaderHandler Handler, ADOMD.Cellset adoCellset)
		{
			IntPtr ptrToCellset = IntPtr.Zero;

			try
			{
				ptrToCellset = System.Runtime.InteropServices.Marshal.GetIUnknownForObject(adoCellset);
				using (var reader = new TalmeVioComDataReader.CellsetReader(
					Conn, Aliases, CurrentCulture.ThreeLetterISOLanguageName, ptrToCellset))
				{
					reader.ReadData(Handler);
				}
			}
			finally
			{
				if (ptrToCellset != IntPtr.Zero)
					System.Runtime.InteropServices.Marshal.Release(ptrToCellset);
			}
		}

		#region Reading Axes

		/// <summary>
		/// For each axis with positions, finds the hierarchy of each dimension ordinal. It uses
		/// HIERARCHY_UNIQUE_NAME and falls back to parsing the member's unique name on
		/// MetadataException. Property names come from the first resolved member. Ordinals that
		/// never resolve stay null and are not reported.
		/// </summary>
		private void ReadAxesHierarchies(Connection Conn, QueryReaderHandler Handler, ADOMD.Cellset adoCellset)
		{
			Axes axes = adoCellset.Axes;
			for (int iaxis = 0; iaxis < axes.Count; iaxis++)
			{
				if (Handler.Cancelled)
				{
					throw new QueryCancelledException("Query cancelled");
				}
				ADOMD.Axis axis = axes[iaxis];
				int numDims = axis.DimensionCount;
				if (axis.Positions.Count > 0)
				{
					var dimInfo = new Tuple<string, List<string>>[numDims];
					// ipos is set once to the position count. Scanning stops early at the break
					// once every ordinal is known. For example, with 2 dimensions resolved at
					// position 0, only one of 100 positions is read.
					for (int ipos = axis.Positions.Count, i = 0; i < ipos; i++)
					{
						var mems = axis.Positions[i].Members;
						for (int iord = 0; iord < numDims; iord++)
						{
							if (dimInfo[iord] == null)
							{
								var mem = mems[iord];
								var memberUniqueName = mem.UniqueName;
								string hierarchyName = null;
								try
								{
									hierarchyName = GetMemberProp(Conn, memberUniqueName, "HIERARCHY_UNIQUE_NAME");
								}
								catch (MetadataException)
								{
									TryParseHierarchyName(Conn, memberUniqueName, out hierarchyName);
								}
								if (hierarchyName != null)
								{
									List<string> props = null;
									if (mem.Properties.Count > 0)
									{
										props = new List<string>();
										foreach (ADODB.Property prop in mem.Properties)
										{
											props.Add(prop.Name);
										}
									}
									dimInfo[iord] = Tuple.Create(hierarchyName, props);
								}
							}
						}
						if (dimInfo.All(h => h != null) ) break;
					}
					foreach (var info in dimInfo)
					{
						if (info != null)
						{
							Handler.OnAxesInfo(iaxis, info.Item1, info.Item2);
						}
					}
				}
			}
		}

		#endregion Reading Axes

		#region Reading Cells

		/// <summary>
		/// One entry per axis, holding its position count. For example, 3 columns and 4 rows give
		/// [3, 4].
		/// </summary>
		private int[] GetAxisSizes(ADOMD.Cellset oAdoMDCellSet)
		{
			var dims = new int[oAdoMDCellSet.Axes.Count];
			for (int i = 0; i < dims.Length; i++)
			{
				dims[i] = oAdoMDCellSet.Axes[i].Positions.Count;
			}
			return dims;
		}

		/// <summary>
		/// Enumerates every cell coordinate with axis 0 varying fastest. Sizes [2,3] give
		/// (0,0),(1,0),(0,1),(1,1),(0,2),(1,2). The same array is yielded each time and then
		/// changed, so callers must copy it to keep a value. A zero-sized axis yields nothing.
		/// </summary>
		private IEnumerable<object[]> GetAllCellCoordinates(int[] axissizes)
		{
			var posns = new object[axissizes.Length];
			foreach (var p in GetAllCellCoordinates(axissizes, posns, axissizes.Length - 1))
				yield return p;
		}

		/// <summary>
		/// Recursive step. It fixes this axis's index and recurses toward axis 0, which is the
		/// level that yields.
		/// </summary>
		private IEnumerable<object[]> GetAllCellCoordinates(int[] axissizes, object[] positions, int axis)
		{
			for (int i = 0; i < axissizes[axis]; i++)
			{
				positions[axis] = i;
				if (axis == 0)
				{
					yield return positions;
				}
				else
				{
					foreach (var p in GetAllCellCoordinates(axissizes, positions, axis - 1))
						yield return p;
				}
			}
		}

		#endregion Reading Cells

		#region Reading Filters

		/// <summary>
		/// Reports each member of every slicer tuple with its dimension ordinal and unique name.
		/// </summary>
		private void ReadFilters(ADOMD.Cellset oAdoMDCellSet, QueryReaderHandler Handler)
		{
			ReadAxis(oAdoMDCellSet.FilterAxis,
				(dim, mem) =>
				{
					Handler.OnFilterAxes(dim, mem.UniqueName);
				}
			);
		}

		#endregion Reading Filters

		#region ReadAxesManaged

		private void ReadAxesManaged(Connection Conn, QueryReaderHandler Handler, ADOMD.Cellset oAdoMDCellSet)
		{
			SchemaAlias alias;
			// The cast assumes any member alias found is a SchemaAliasByLevel. A null alias casts
			// to null and is never used, because hasMemberAliases is then false.
			var hasMemberAliases = Aliases.TryGetAliases(Conn, Schemas.Members, out alias) && alias.HasAliases;
			var sabl = (SchemaAliasByLevel)alias;
			for (int axis = 0; axis < oAdoMDCellSet.Axes.Count; axis++)
			{
				// Looking for Strings on the Axes, except for Filter Axis...
				ReadAxis(oAdoMDCellSet.Axes[axis],
					(dim, mem) =>
					{
						var pc = ConvertMemberProps(mem.Properties);
						var memberCaption = hasMemberAliases ?
							sabl.Resolve(mem.UniqueName, mem.Caption, mem.LevelName, pc) :
							mem.Caption;
						Handler.OnAxes(axis, dim, mem.UniqueName, memberCaption, mem.LevelName, mem.LevelDepth, ConvertDisplayInfo(mem), pc);
					}
				);
			}
		}

		/// <summary>
		/// Walks positions in order. For each position it calls back once per dimension ordinal
		/// with that tuple's member.
		/// </summary>
		private static void ReadAxis(ADOMD.Axis axis, Action<int, ADOMD.Member> callback)
		{
			int numDims = axis.DimensionCount;

			for (int iTuple = 0; iTuple < axis.Positions.Count; iTuple++)
			{
				var tuple = axis.Positions[iTuple];
				var members = tuple.Members;
				for (int dim = 0; dim < numDims; dim++)
				{
					var member = members[dim];
					callback(dim, member);
				}
			}
		}

		/// <summary>
		/// Optimisation: build MemberDisplayInfo directly, without intermediary string.
		/// </summary>
		/// <param name="mem"></param>
		/// <returns></returns>
		private static MemberDisplayInfo ConvertDisplayInfo(ADOMD.Member mem)
		{
			// HasChildren and IsLeaf are exclusive, both decided by ChildCount. For example,
			// ChildCount 3 with DrilledDown gives HasChildren|IsDrilled, and ChildCount 0 gives
			// IsLeaf.
			MemberDisplayInfo result = MemberDisplayInfo.None;

			if (mem.ChildCount > 0)
			{
				result |= MemberDisplayInfo.HasChildren;
			}
			if (mem.DrilledDown)
			{
				result |= MemberDisplayInfo.IsDrilled;
			}
			if (mem.ParentSameAsPrev)
			{
				result |= MemberDisplayInfo.ParentSameAsPrev;
			}
			if (mem.ChildCount == 0)
			{
				result |= MemberDisplayInfo.IsLeaf;
			}

			return result;
		}

		/// <summary>
		/// Each property is added with its current-culture display string and a typed value. When
		/// ReaderHelper.GetValue classifies it as Numeric, Boolean, DateTime or String, the
		/// matching output replaces the raw value. For any other classification the raw value is
		/// kept.
		/// </summary>
		private PropertyCollection ConvertMemberProps(ADODB.Properties properties)
		{
			var pc = new PropertyCollection();
			for (int i = 0; i < properties.Count; i++)
			{
				var prop = properties[i];
				object value = prop.Value;

				// ADOMD ignores the type of the property, so we must convert values from string to correct type
				// May cause exceptions...
				double dval;
				bool bval;
				DateTime dtval;
				string sval;
				switch (ReaderHelper.GetValue(prop.Value, out dval, out bval, out dtval, out sval))
				{
				case DataTypes.Numeric:
					value = dval;
					break;
				case DataTypes.Boolean:
					value = bval;
					break;
				case DataTypes.DateTime:
					value = dtval;
					break;
				case DataTypes.String:
					value = sval;
					break;
				}

				pc.Add(
					prop.Name,
					Convert.ToString(prop.Value, CurrentCulture),
					value);
			}
			return pc;
		}

		/// <summary>
		/// Keeps the properties' order and turns each value into a current-culture string.
		/// </summary>
		private OrderedDictionary<string, string> ConvertCellProps(ADODB.Properties properties)
		{
			var pc = new OrderedDictionary<string, string>();
			for (int i = 0; i < properties.Count; i++)
			{
				var prop = properties[i];
				pc.Add(
					prop.Name,
					Convert.ToString(prop.Value, CurrentCulture));
			}
			return pc;
		}

		#endregion ReadAxesManaged

		#endregion

		/// <summary>
		/// Rowset reading goes through the base class's ExecuteQueryReader with the rowset handler.
		/// </summary>
		protected override void ExecuteQueryRowsetReader(Connection Conn, string Mdx, RowsetReaderHandler Handler)
		{
			base.ExecuteQueryReader(Conn, Mdx, Handler);
		}

		/// <summary>
		/// A MultipleRowsetReaderHandler receives one recordset per inner handler. Any other
		/// handler receives every recordset with rows numbered continuously. Execute uses options
		/// -1, ADO's unspecified value.
		/// </summary>
		protected override void ExecuteQueryReader(Connection Conn, string Mdx, RowsetReaderHandler Handler, bool isDrillthrough)
		{
			ExecuteCommandWithRetry(Conn, (c) =>
			{
				Command cmd = null;
				Recordset rs = null;
				try
				{
					var conn = GetConnection(c);

					cmd = new Command();
					cmd.CommandText = Mdx;
					cmd.CommandType = CommandTypeEnum.adCmdText;
					cmd.ActiveConnection = conn;
					ConfigureCommand(c, cmd);

					try
					{
						object records = System.Type.Missing;
						object parameters = System.Type.Missing;
						int options = -1;

						_currentCommand = cmd;

						lock (conn)
						{
							rs = cmd.Execute(out records, ref parameters, options);
						}

						var mrHandler = Handler as MultipleRowsetReaderHandler;
						if (mrHandler != null)
						{
							// rs is passed by ref so this method's variable always tracks the
							// recordset that is still open. When every recordset has been consumed
							// it is null and the finally below has nothing to close.
							ReadRowsetsIntoMultipleHandlers(mrHandler, ref rs);
						}
						else
						{
							ReadRowsetsIntoSingleHandler(Handler, ref rs);
						}
					}
					finally
					{
						_currentCommand = null;
					}
				}
				finally
				{
					if (cmd != null)
					{
						System.Runtime.InteropServices.Marshal.FinalReleaseComObject(cmd);
						cmd = null;
					}
					if (rs != null)
					{
						// The recordset may already have been closed and released, so a
						// COMException here is tolerated.
						try
						{
							rs.Close();
							System.Runtime.InteropServices.Marshal.FinalReleaseComObject(rs);
						}
						catch (System.Runtime.InteropServices.COMException)
						{
							// Fine if the recordset has already been released
						}
						rs = null;
					}
				}
			});
		}

		/// <summary>
		/// DoneHeaders and DoneData are shared across recordsets. Headers come only from the first
		/// non-empty recordset, and OnBeforeData fires once. OnAfterData fires only if some data
		/// was read.
		/// </summary>
		private void ReadRowsetsIntoSingleHandler(RowsetReaderHandler Handler, ref Recordset rs)
		{
			bool DoneHeaders = false;
			bool DoneData = false;
			int RowIndex = 0;
			Handler.OnBegin();
			while (rs != null)
			{
				ProcessRecordset(rs, Handler, ref RowIndex, ref DoneHeaders, ref DoneData);
				rs = NextRecordset(rs);
			}
			if (DoneData && Handler.ReadData)
			{
				Handler.OnAfterData();
			}

			Handler.OnEnd();
		}

		/// <summary>
		/// Recordset i goes to Handlers[i] with fresh flags and a row index starting at 0. Handlers
		/// must hold at least as many entries as the command returns recordsets.
		/// </summary>
		private void ReadRowsetsIntoMultipleHandlers(MultipleRowsetReaderHandler multiHandler, ref Recordset rs)
		{
			int i = 0;
			while (rs != null)
			{
				bool DoneHeaders = false;
				bool DoneData = false;
				int RowIndex = 0;
				var Handler = multiHandler.Handlers[i];
				Handler.OnBegin();
				ProcessRecordset(rs, Handler, ref RowIndex, ref DoneHeaders, ref DoneData);
				if (DoneData && Handler.ReadData)
				{
					Handler.OnAfterData();
				}
				Handler.OnEnd();

				rs = NextRecordset(rs);
				++i;
			}
		}

		/// <summary>
		/// For an open recordset, fetches the next one, then closes and releases the current one. A
		/// COMException from NextRecordset ends the sequence by returning null.
		/// </summary>
		private static Recordset NextRecordset(Recordset rs)
		{
			if (rs.State == (int)ObjectStateEnum.adStateOpen)
			{
				try
				{
					object recordsAffected;
					var newrs = rs.NextRecordset(out recordsAffected);
					try
					{
						rs.Close();
						System.Runtime.InteropServices.Marshal.FinalReleaseComObject(rs);
					}
					catch (System.Runtime.InteropServices.COMException)
					{
						// Fine if the recordset has already been released.
					}
					rs = newrs;
				}
				catch (System.Runtime.InteropServices.COMException)
				{
					// Drillthrough queries return a Recordset for the cell data,
					// but NextRecordset does not work.
					// Fall back on COMException.
					rs = null;
				}
			}
			return rs;
		}

		/// <summary>
		/// Without a timeout on Conn, the command keeps ADO's default.
		/// </summary>
		private static void ConfigureCommand(Connection Conn, Command cmd)
		{
			if (Conn.CommandTimeout.HasValue)
			{
				cmd.CommandTimeout = Conn.CommandTimeout.Value;
			}
		}

		/// <summary>
		/// Without a timeout on Conn, the connection keeps its current setting.
		/// </summary>
		private static void ConfigureCellsetConnection(Connection Conn, ADODB.Connection conn)
		{
			if (Conn.CommandTimeout.HasValue)
			{
				conn.CommandTimeout = Conn.CommandTimeout.Value;
			}
		}

		/// <summary>
		/// An empty recordset (EOF) is skipped entirely, so it neither emits headers nor starts
		/// data. DoneHeaders is set even when ReadHeaders is false, so the header decision is made
		/// only once.
		/// </summary>
		private void ProcessRecordset(Recordset rs, RowsetReaderHandler Handler, ref int RowIndex, ref bool DoneHeaders, ref bool DoneData)
		{
			if (rs.EOF) return;

			if (!DoneHeaders)
			{
				if (Handler.ReadHeaders)
				{
					Handler.OnBeforeHeaders();

					for (int i = 0; i < rs.Fields.Count; i++)
					{
						var colInfo = rs.Fields[i];
						DataTypes dataType = DataTypes.String;
						// Field types not listed map to String, like the explicitly empty cases.
						switch (colInfo.Type)
						{
						case DataTypeEnum.adDate:
						case DataTypeEnum.adDBDate:
						case DataTypeEnum.adDBTime:
						case DataTypeEnum.adDBTimeStamp:
							dataType = DataTypes.DateTime;
							break;
						case DataTypeEnum.adDecimal:
						case DataTypeEnum.adInteger:
						case DataTypeEnum.adDouble:
						case DataTypeEnum.adNumeric:
						case DataTypeEnum.adVarNumeric:
						case DataTypeEnum.adUnsignedInt:
						case DataTypeEnum.adTinyInt:
						case DataTypeEnum.adUnsignedBigInt:
						case DataTypeEnum.adUnsignedSmallInt:
						case DataTypeEnum.adUnsignedTinyInt:
						case DataTypeEnum.adSingle:
						case DataTypeEnum.adSmallInt:
						case DataTypeEnum.adBigInt:
						case DataTypeEnum.adCurrency:
							dataType = DataTypes.Numeric;
							break;
						case DataTypeEnum.adBoolean:
							dataType = DataTypes.Boolean;
							break;
						case DataTypeEnum.adBSTR:
							break;
						case DataTypeEnum.adIDispatch:
							break;
						case DataTypeEnum.adError:
							break;
						case DataTypeEnum.adVariant:
							break;
						case DataTypeEnum.adIUnknown:
							break;
						case DataTypeEnum.adUserDefined:
							break;
						case DataTypeEnum.adChapter:
							break;
						case DataTypeEnum.adDBFileTime:
							break;
						case DataTypeEnum.adPropVariant:
							break;
						}
						var name = GetFieldCaption(colInfo.Name);
						var column = new RowsetColumn(i, colInfo.Name, name, dataType, 0);
						Handler.OnHeader(column);
					}

					Handler.OnAfterHeaders();
				}
				DoneHeaders = true;
			}

			if (Handler.ReadData)
			{
				if (!DoneData)
				{
					Handler.OnBeforeData();
				}
				// GetRows(-1) fetches all remaining rows into an array indexed [field, row]. For
				// example, 3 fields and 2 rows give 6 OnData calls. RowIndex rises after each row
				// and carries on across recordsets.
				var rows = rs.GetRows(-1) as object[,];
				if (rows != null)
				{
					int xlb = rows.GetLowerBound(0);
					int xub = rows.GetUpperBound(0);

					for (int rowIndex = rows.GetLowerBound(1), rub = rows.GetUpperBound(1); rowIndex <= rub; rowIndex++)
					{
						for (int colIndex = xlb; colIndex <= xub; colIndex++)
						{
							double dval;
							bool bval;
							DateTime dtval;
							string sval;
							var type = ReaderHelper.GetValue(rows[colIndex, rowIndex], out dval, out bval, out dtval, out sval);
							switch (type)
							{
							case DataTypes.Numeric:
								Handler.OnData(colIndex, RowIndex, dval);
								break;
							case DataTypes.Boolean:
								Handler.OnData(colIndex, RowIndex, bval);
								break;
							case DataTypes.DateTime:
								Handler.OnData(colIndex, RowIndex, dtval);
								break;
							case DataTypes.String:
							default:
								Handler.OnData(colIndex, RowIndex, sval);
								break;
							}
						}
						RowIndex++;
					}
				}
				DoneData = true;
			}
		}

		/// <summary>
		/// Subclass hook that turns a field name into a column caption. By default it returns the
		/// name unchanged.
		/// </summary>
		protected virtual string GetFieldCaption(string fieldName)
		{
			return fieldName;
		}

		#region Public Methods

		public override void ExecuteWriteback(Connection Conn, IEnumerable<CustomInstruction> Instructions)
		{
			// Select is deferred, so GetCommandText runs inside the writeback loop after
			// BeginTrans. A failure there also rolls the transaction back.
			var lIndividualMdx = Instructions.Select(instr => GetCommandText(Conn, instr));
			var adoConn = GetConnection(Conn);
			ExecuteWriteback(adoConn, lIndividualMdx);
		}

		/// <summary>
		/// Every statement runs on one command within a single transaction, while the connection
		/// lock is held. Any failure rolls back and is rethrown, and the command is detached and
		/// released in all cases.
		/// </summary>
		private void ExecuteWriteback(ADODB.Connection Conn, IEnumerable<string> Mdx)
		{
			object records = System.Type.Missing;
			object parameters = System.Type.Missing;
			int options = (int)CommandTypeEnum.adCmdText;
			Command cmd = null;

			try
			{
				cmd = new Command();
				cmd.CommandType = CommandTypeEnum.adCmdText;
				cmd.ActiveConnection = Conn;

				string currentMdxBeingExecuted = null;
				// Stays -1 until BeginTrans succeeds. After that it is the index of the statement
				// being run, so a failure in the third statement leaves it at 2.
				int mdxIndex = -1;
				try
				{
					_currentCommand = cmd;
					lock (Conn)
					{
						try
						{
							Conn.BeginTrans();
							mdxIndex = 0;
							foreach (var mdx in Mdx)
							{
								cmd.CommandText = mdx;

								var rs = cmd.Execute(out records, ref parameters, options);

								if (rs != null)
								{
									if (rs.State != 0) rs.Close();
									System.Runtime.InteropServices.Marshal.FinalReleaseComObject(rs);
								}
								++mdxIndex;
							}

							Conn.CommitTrans();
						}
						catch
						{
							Conn.RollbackTrans();

							throw;
						}
					}
				}
				catch (Exception ex)
				{
					if (string.IsNullOrEmpty(currentMdxBeingExecuted))
						throw;

					throw new WritebackException(
						"Error on writeback.", ex,
						currentMdxBeingExecuted,
						WritebackException.Reasons.Unknown,
						null,
						null,
						mdxIndex);
				}
				finally
				{
					_currentCommand = null;
				}
			}
			finally
			{
				if (cmd != null)
				{
					// The command is unbound from the shared connection before release, leaving
					// the connection open for later use.
					cmd.ActiveConnection = null;
					System.Runtime.InteropServices.Marshal.FinalReleaseComObject(cmd);
				}
			}
		}

		#endregion
	}
}
