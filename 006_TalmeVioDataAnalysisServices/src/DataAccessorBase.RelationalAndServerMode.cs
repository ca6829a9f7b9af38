using System;
using Tuple = System.Tuple;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Xml;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices.Dax;
using TalmeVio.Data.Cache;
using TalmeVio.Data.PivotDefinition;
using static TalmeVio.Data.PushDownOperations;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Relational;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Resources;

namespace TalmeVio.Data.AnalysisServices
{
	/// <summary>Class that encapsulates a connection to an OLAP data source via an OleDbConnection. Can be used both for micro-level queries and full standalone queries built through a <see cref="T:TalmeVio.Data.ReportDefinition.Report" />.</summary>
	public abstract partial class DataAccessorBase : AccessorBase, IDataAccessor, IRawDataAccessor, IDisposable, IRelationalAccessor
	{






		public virtual bool TryGetPivotDataDefinition(Connection Conn, out Database Db)
		{
			Db = null;
			return false;
		}

		public virtual void CreateDatabaseFile(Connection conn, OfflineCubeExport.Cube cube)
		{
			throw new NotImplementedException();
		}

		protected string GenerateMdx(Connection conn, OfflineCubeExport.Cube cube)
		{
			using (MdxGeneratorScope mdxGeneratorScope = CreateMdxGenerator())
			{
				return mdxGeneratorScope.CreateGlobalCube(conn, cube);
			}
		}

		public virtual List<Dictionary<string, string>> GetExecutableScripts(Connection Conn)
		{
			throw new NotImplementedException();
		}

		public virtual List<Dictionary<string, string>> GetExecutableScriptParameters(Connection Conn, string ScriptName)
		{
			throw new NotImplementedException();
		}

		/// <summary>Returns details of sandboxes available to the specified connection</summary>
		/// <param name="Conn">Definition of the connection to interrogate.</param>
		/// <returns>Collection of maps representing each database. You may assume that the elements will contain at least a "Database" field.</returns>
		public virtual List<Dictionary<string, string>> GetSandboxes(Connection Conn)
		{
			throw new NotImplementedException();
		}

		/// <summary>Returns details of views available to the specified connection</summary>
		/// <param name="Conn">Definition of the connection to interrogate.</param>
		/// <returns>Collection of maps representing each view. You may assume that the elements will contain at least "view_name" and "view_description" fields.</returns>
		public virtual List<Dictionary<string, string>> GetViews(Connection Conn)
		{
			throw new NotImplementedException();
		}

		/// <summary>Returns a <see cref="T:TalmeVio.Data.ReportDefinition.Report" /> object representing the initial state of the specified view</summary>
		/// <param name="Conn">Defines the connection and location of the view.</param>
		/// <param name="view">Name of the view to interrogate.</param>
		/// <param name="LinkToView">If true, the report object will need to update the view when it is saved.</param>
		/// <returns>A fully-populated report object (except <see cref="P:TalmeVio.Data.ReportDefinition.OlapObject.Results" />). However, the report may represent an existing report object (for example, results may already be calculated).</returns>
		public virtual Report BuildReport(Connection Conn, string view, bool LinkToView)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Gets a list of supported member types usable as the default member for a hiearchy. 
		/// Empty if the hierarchy cannot have a non-All default member.
		/// </summary>
		public virtual List<string> GetDefaultMemberTypes(Connection Conn)
		{
			return new List<string>();
		}

		/// <summary>Returns the unique name of the default member for the specified hierarchy according to the given member type.</summary>
		/// <param name="Conn">Connection </param>
		/// <param name="Hierarchy">Hierarchy unique name</param>
		/// <param name="DefaultMemberType">One of the entries in <see cref="M:TalmeVio.Data.AnalysisServices.DataAccessorBase.GetDefaultMemberTypes(TalmeVio.Data.Connection)" />.</param>
		/// <returns>Unique name of the default member</returns>
		public virtual string GetDefaultMember(Connection Conn, string Hierarchy, string DefaultMemberType)
		{
			return GetHierProp(Conn, Hierarchy, "DEFAULT_MEMBER");
		}

		/// <summary>Extracts a global variable value</summary>
		/// <param name="conn">Connection to the data</param>
		/// <param name="variable">Name of the variable</param>
		/// <returns>Value of the specified named variable (to be cast to whatever type that variable represents)</returns>
		public virtual string GetGlobalVariableValue(Connection conn, string variable)
		{
			throw new NotImplementedException();
		}

		public virtual List<object> GetPicklistValues(Connection conn, string serverResourceID, int cellOrdinal, (Axes[] Axes, string[] MemberExpressions, string[] HierarchyExpressions) cellMembers)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Returns the history of the data in the cell specified by the given tuple, where the available history goes backwards from now by the given duration.
		/// This can be attempted even if the cell must still be computed (i.e. return values may be empty if the cell has never been entered). Note the following:
		/// <list type="bullet">
		/// <item>Empty or null values are generally not included in the resulting time series, for better representation.</item>
		/// <item>The 'as of' semantics of the <see cref="T:TalmeVio.Data.SpreadsheetObject" /> have no effect here.</item>
		/// </list>
		/// </summary>
		/// <param name="Conn">Connection </param>
		/// <param name="tuple">Parallel to hierarchies; provides the context for the data in the cell. Expressions don't need to be tuples, but member functions will not be defined.</param>
		public virtual CellHistory GetCellHistory(Connection Conn, string[] tuple, TimeSpan duration)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Returns the history of the data in the cell specified by the given tuple, within the given date range.
		/// This can be attempted even if the cell must still be computed (i.e. return values may be empty if the cell has never been entered). Note the following:
		/// <list type="bullet">
		/// <item>Empty or null values are generally not included in the resulting time series, for better representation.</item>
		/// <item>The 'as of' semantics of the <see cref="T:TalmeVio.Data.SpreadsheetObject" /> have no effect here.</item>
		/// </list>
		/// </summary>
		/// <param name="Conn">Connection </param>
		/// <param name="tuple">Parallel to hierarchies; provides the context for the data in the cell. Expressions don't need to be tuples, but member functions will not be defined.</param>
		/// <param name="from">Start of range to show data for.</param>
		/// <param name="to">End of range to show data for.</param>
		public virtual CellHistory GetCellHistory(Connection Conn, string[] tuple, DateTimeOffset from, DateTimeOffset to)
		{
			throw new NotImplementedException();
		}

		public virtual FormulaDrilldownResult GetFormulaDrilldown(Connection Conn, string[] tuple)
		{
			throw new NotImplementedException();
		}

		public virtual void UpdateAuthenticationProperties(Connection conn)
		{
		}

		/// <summary>Gets a dimension attribute with a request tag.</summary>
		/// <param name="conn">Connection </param>
		/// <param name="hierarchy">Hierarchy unique name for the dimension</param>
		/// <param name="tag">Tag short name</param>
		/// <returns>Any members of the dimension that are currently tagged with the given tag.</returns>
		public virtual List<Dictionary<string, string>> GetTagMembers(Connection conn, string hierarchy, string tag)
		{
			throw new NotImplementedException();
		}

		/// <summary>Retrieves a DCOM object from the OLAP server (used in special cases only and currently only supports MPD functionality.  Not used on modern SQL Server versions.</summary>
		/// <param name="Conn">Connection parameters (including provider details)</param>
		public virtual object GetObject(Connection Conn, object[] Parameters)
		{
			throw new NotImplementedException();
		}

		/// <summary>Used for SAP Language pack dictionaries via a .T1P file.</summary>
		public virtual string GetTranslation(Connection conn, string dictionary, string value, string langOverride)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Gets a cached list of unique names for the current provider. 
		/// If an item is not cached for a given provider-server combination, a different method, <see cref="M:TalmeVio.Data.AnalysisServices.DataAccessorBase.RetrieveUniqueNamesForPropertyValues(TalmeVio.Data.Connection,System.String,System.Collections.Generic.IEnumerable{System.String},System.String)" />, will be used.
		/// </summary>
		/// <param name="Conn">Connection </param>
		/// <param name="Hierarchy">Hierarchy unique name</param>
		/// <param name="PropValues">Caller's hopefully space-efficient</param>
		/// <returns>Map returning null for all key/value pairs that do not exist in the cache.</returns>
		public Dictionary<string, string> GetUniqueNamesForPropertyValues(Connection Conn, string Hierarchy, IEnumerable<string> PropValues, string PropCaption = null)
		{
			// When the hierarchy has no member properties, the result is an empty map and nothing
			// is read from or written to the cache.
			if (!CanGetUniqueNamesForPropertyValues(Conn, Hierarchy))
			{
				return CreateMetadataDictionary();
			}
			Guid memberByProperty = Schemas.MemberByProperty;
			PolicyItem cachePolicy = GetCachePolicy(Conn, Schemas.Members);
			string cacheKey = Hierarchy + ".[" + PropCaption + "]";
			// Property values are cached per connection under the hierarchy name joined with the
			// property caption, so the same value looked up through two different captions gets
			// two separate cache entries.
			if (!_UserCache.TryGetValue(Conn, memberByProperty, cacheKey, cachePolicy, out ConcurrentDictionary<string, string> cachedNames))
			{
				// A newly created map is registered in the cache right away and then filled in
				// place below, so the results of this call reach the cache without a second store.
				cachedNames = new ConcurrentDictionary<string, string>(StringComparer);
				TryCacheValue(Conn, cachePolicy, memberByProperty, cacheKey, cachedNames);
			}
			Dictionary<string, string> propToUn = CreateMetadataDictionary();
			HashSet<string> propValsToQuery = new HashSet<string>(StringComparer);
			// A returned member is stored only for a value still waiting to be resolved. Removing
			// the value from the pending set means the first member that matches it wins, and
			// later members carrying the same caption or property value cannot overwrite it.
			void TryStoreRetrievedMember(MemberInfo mem, string memPropVal)
			{
				if (propValsToQuery.Contains(memPropVal))
				{
					cachedNames[memPropVal] = (propToUn[memPropVal] = mem.UniqueName);
					propValsToQuery.Remove(memPropVal);
				}
			}
			foreach (string requestedValue in PropValues)
			{
				// A cached null marks a value that was already looked up and found to have no
				// member. It is left out of the result, and it is not queried again.
				if (cachedNames.TryGetValue(requestedValue, out var cachedName))
				{
					if (cachedName != null)
					{
						propToUn[requestedValue] = cachedName;
					}
				}
				else
				{
					propValsToQuery.Add(requestedValue);
				}
			}
			// When every requested value is already cached, either as a name or as a null, the
			// server is not contacted at all.
			if (propValsToQuery.Count == 0)
			{
				return propToUn;
			}
			// A member can match a requested value through its caption or through any of its
			// property values, so every one of them is checked against the pending set.
			foreach (MemberInfo member in RetrieveUniqueNamesForPropertyValues(Conn, Hierarchy, propValsToQuery, PropCaption))
			{
				TryStoreRetrievedMember(member, member.Caption);
				if (member.Props != null)
				{
					foreach (string memPropVal in member.Props.Values)
					{
						TryStoreRetrievedMember(member, memPropVal);
					}
				}
			}
			// Values the server did not resolve are cached as null, so a repeated lookup does not
			// query the server for them again. Resolved values were already removed from the set
			// inside TryStoreRetrievedMember.
			foreach (string propVal in propValsToQuery)
			{
				if (!propToUn.ContainsKey(propVal))
				{
					cachedNames[propVal] = null;
				}
			}
			return propToUn;
		}

		/// <summary>Determines if a map between property values and unique name can be found for a given provider and server</summary>
		protected virtual bool CanGetUniqueNamesForPropertyValues(Connection Conn, string Hierarchy)
		{
			// Only the count matters here. The mapping is offered when the hierarchy has at least
			// one member property, with average and slicer-only filtering both turned off.
			return GetMemberPropertiesByHierarchy(Conn, Hierarchy, withAvg: false, OnlySlicerProps: false).Count > 0;
		}

		/// <summary>Gets a map of property values to unique names for a given provider/server.</summary>
		/// <param name="Conn">Connection </param>
		/// <param name="Hierarchy">Hierarchy unique name</param>
		/// <param name="PropValues">Values to retrieve</param>
		/// <returns>Members matching the requested values.</returns>
		public virtual IEnumerable<MemberInfo> RetrieveUniqueNamesForPropertyValues(Connection Conn, string Hierarchy, IEnumerable<string> PropValues, string PropCaption = null)
		{
			throw new NotImplementedException();
		}

		/// <summary>Adds a calculated measure set to null. Used to work around MDX anomalies.</summary>
		/// <returns>false if the server has a problem with that sort of calculation (e.g. ADOMD 100)</returns>
		protected bool TryAddNullMeasure(Report rep, Axes axisMoveTo = Axes.Unknown)
		{
			// The null measure is a WITH MEMBER calculation, so it is added only when the provider
			// reports that it supports them. Otherwise the report is left unchanged.
			if (GetProviderSupportsProp(rep.Connection, "WITH_MEMBERS_SUPPORT"))
			{
				ReportDefinition.Dimension measuresDimension = rep.MeasuresDimension;
				ServerCalculatedMember serverCalculatedMember = new ServerCalculatedMember();
				serverCalculatedMember.Caption = "XL3NullMeasure";
				serverCalculatedMember.UniqueName = FixMemberName("XL3NullMeasure", measuresDimension.UniqueName);
				serverCalculatedMember.Mdx = "Null";
				measuresDimension.MemberSelections.Add(new MemberSelection(serverCalculatedMember));
				// By default this moves the measures dimension to Axes.Undefined, unless the
				// caller names a target axis.
				measuresDimension.Move(axisMoveTo);
				return true;
			}
			return false;
		}

		public virtual string RefreshToken(Connection conn)
		{
			throw new NotImplementedException();
		}

		public virtual DatabaseStatus GetDatabaseStatus(Connection Conn)
		{
			return new DatabaseStatus
			{
				IsAvailable = true
			};
		}

		public virtual void StartDataSource(Connection Conn)
		{
		}

		protected string GetDataProviderName(Connection conn)
		{
			return TextResources.GetString("connType" + conn.Type, LangID);
		}

		public Type GetCalculationDataType(CalculationTypes calcType)
		{
			return null;
		}

		public virtual bool GetProviderSupportsProp(RelationalConnection Conn, string Prop)
		{
			return false;
		}

		public string GetConnectionString(RelationalConnection Conn, bool withCredentials)
		{
			return null;
		}

		public string GetOleDbOrOdbcConnectionString(RelationalConnection conn, bool withCredentials)
		{
			return null;
		}

		public string GetManagedProviderType(RelationalConnection Conn)
		{
			return null;
		}

		public virtual DbConnection GetDbConnection(RelationalConnection Conn)
		{
			return null;
		}

		/// <summary>
		/// The connection is returned already open, and the caller owns it and must close it. This
		/// base class returns null from GetDbConnection, so the Open call throws unless a subclass
		/// overrides it.
		/// </summary>
		public DbConnection GetOpenDbConnection(RelationalConnection Conn)
		{
			DbConnection dbConnection = GetDbConnection(Conn);
			dbConnection.Open();
			return dbConnection;
		}

		/// <summary>
		/// Used for any relational entities that might be dynamically changed, such as stored procedures with return table metadata that is 
		/// generated at run-time based on the current value of some parameter.
		/// Where there is no need to dynamically update a query assume this to be a no op.
		/// </summary>
		/// <param name="Query">Query to refresh</param>
		public virtual void RebuildQuery(ITableQuery Query)
		{
			if (Query is Report rep)
			{
				RebuildReport(rep);
				return;
			}
			if (Query is TabularReport rep2)
			{
				RebuildReport(rep2);
				return;
			}
			throw new NotImplementedException();
		}

		public List<Dictionary<string, string>> GetTables(ITableQuery Query)
		{
			throw new NotImplementedException();
		}

		public virtual RowsetSchema GetColumns(ITableQuery Query)
		{
			if (Query is Report rep)
			{
				return GetColumns(rep);
			}
			if (Query is TabularReport rep2)
			{
				RowsetSchemaReader rowsetSchemaReader = new RowsetSchemaReader();
				RowsetReaderHandler handler = rowsetSchemaReader;
				string mdx = DaxGenerator.GenerateSchemaDax(this, rep2, ref handler);
				ExecuteQueryReader(rep2.Connection, mdx, handler);
				return RowsetSchema.FromRowsetColumns(rowsetSchemaReader.Rowset.Columns);
			}
			throw new NotImplementedException();
		}

		public RowsetSchema GetParameters(ITableQuery Query)
		{
			throw new NotImplementedException();
		}

		public virtual string GetCommandText(ITableQuery Query)
		{
			if (Query is Report rep)
			{
				return GetCommandText(rep);
			}
			if (Query is TabularReport rep2)
			{
				return GetCommandText(rep2);
			}
			throw new NotImplementedException();
		}

		public string GetCommandTextWithoutParameters(ITableQuery Query)
		{
			return GetCommandText(Query);
		}

		public virtual string GetCommandText(RelationalConnection Conn, CustomInstruction Instr)
		{
			throw new NotImplementedException();
		}

		/// <summary>Determines which operations may be performed server-side on the data from certain queries.</summary>
		/// <returns>Ignores PushDownOperations.All</returns>
		public virtual Types GetQuerySupportsPushdownOperations(ITableQuery query)
		{
			return Types.None;
		}

		public virtual void ExecuteQueryReader(ITableQuery Query, RowsetReaderHandler Handler)
		{
			Report report = Query as Report;
			if (report != null)
			{
				ExecuteQueryReader(report, Handler);
				return;
			}
			TabularReport tabularReport = Query as TabularReport;
			if (tabularReport != null)
			{
				ExecuteQueryReader(tabularReport, Handler);
				return;
			}
			MultitpleResultsetQuery multitpleResultsetQuery = Query as MultitpleResultsetQuery;
			if (multitpleResultsetQuery != null && Handler is MultipleRowsetReaderHandler multipleRowsetReaderHandler)
			{
				// Queries and handlers are paired by position, so the two arrays must have the
				// same length. Without this check, Zip below would silently drop the unmatched
				// extras.
				if (multitpleResultsetQuery.Queries.Length != multipleRowsetReaderHandler.Handlers.Length)
				{
					throw new InvalidOperationException("multiQuery.Queries.Length != multiHandler.Handlers.Length");
				}
				ExecuteQueryReader(multitpleResultsetQuery, multipleRowsetReaderHandler);
				return;
			}
			throw new NotImplementedException();
		}

		private void ExecuteQueryReader(MultitpleResultsetQuery multiQuery, MultipleRowsetReaderHandler multiHandler)
		{
			// When the queries can be combined, they run as one batch. Otherwise each query runs
			// on its own with its handler, in array order.
			if (CanCombineQueries(multiQuery))
			{
				ExecuteMultiQueryReader(multiQuery, multiHandler);
				return;
			}
			foreach (var item in multiQuery.Queries.Zip(multiHandler.Handlers, (ITableQuery query, RowsetReaderHandler handler) => (query, handler)))
			{
				ExecuteQueryReader(item.Item1, item.Item2);
			}
		}

		public virtual void ExecuteQueryReader(RelationalConnection Conn, string CommandText, RowsetReaderHandler Handler)
		{
			throw new NotImplementedException();
		}

		public virtual int ExecuteNonQuery(RelationalConnection Conn, CustomInstruction Instruction)
		{
			throw new NotImplementedException();
		}

		public int ExecuteNonQuery(RelationalConnection Conn, string Sql)
		{
			throw new NotImplementedException();
		}

		public virtual void ExecuteDataReader(ITableQuery Query, Action<IDataReader> action)
		{
			Report report = Query as Report;
			if (report != null)
			{
				string mdx;
				using (MdxGeneratorScope mdxGeneratorScope = CreateMdxGenerator())
				{
					mdx = mdxGeneratorScope.GenerateMdx(report);
				}
				ExecuteDataReader(report.Connection, mdx, action);
				return;
			}
			TabularReport tabularReport = Query as TabularReport;
			if (tabularReport != null)
			{
				RowsetReader rowsetReader = new RowsetReader();
				ExecuteQueryReader(tabularReport, rowsetReader);
				// The tabular result is buffered completely in memory first, and then replayed as
				// an IDataReader. The action therefore sees only a finished rowset, not a live
				// stream from the server.
				RowsetCacheReplayer rowsetCacheReplayer = new RowsetCacheReplayer((RowsetReaderHandler)null, rowsetReader.Rowset);
				action(rowsetCacheReplayer.ToDataReader());
				return;
			}
			throw new NotImplementedException();
		}

		public virtual bool TryGetPivotDataDefinition(RelationalConnection Conn, out Database Db)
		{
			Db = null;
			return false;
		}

		public List<Dictionary<string, string>> GetDatabases(RelationalConnection conn)
		{
			throw new NotImplementedException();
		}

		public QueryTypes GetUsableQueryTypes(RelationalConnection conn)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Used to close a database connection if required. Normally, the connection would be pooled so there is no need.
		/// For write-back connections, we might want to forcefully close the session so that any write-temp tables are removed.
		/// </summary>
		public void CloseConnection(RelationalConnection Conn)
		{
		}

		public List<Dictionary<string, string>> GetStoredQueries(RelationalConnection conn)
		{
			throw new NotImplementedException();
		}

		public List<Dictionary<string, string>> GetStoredQueryParameters(QueryStoredInDataSource query)
		{
			throw new NotImplementedException();
		}

		public List<Dictionary<string, string>> GetStoredQueryPicklists(QueryStoredInDataSource query)
		{
			throw new NotImplementedException();
		}

		public virtual string GetSecurityTokenResource(RelationalConnection Conn)
		{
			return null;
		}

		public virtual bool ExecuteRelationalUpdates(ITableQuery query, List<TableDataEntryUpdateInstruction> batchUpdates, List<TableDataEntryDeleteInstruction> batchDeletes, List<TableDataEntryInsertInstruction> batchInserts, List<string> keyColumns, string tableName)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Power products, local retrievers and 2BIM types always accept both languages, and the
		/// Power BI API accepts only DAX. Only MicrosoftAS, OLE and Excel connections go on to the
		/// checks below; every other type falls back to MDX only.
		/// </summary>
		public virtual QueryTypes GetUsableQueryTypes(Connection Conn)
		{
			ConnectionType type = GetServerConnectionType(Conn);
			switch (type)
			{
			case ConnectionType.PowerPivot:
			case ConnectionType.PowerPivotNative:
			case ConnectionType.PowerBiDesktop:
			case ConnectionType.PowerBiCloudXmla:
			case ConnectionType.AnalysisServicesTabularVertipaq:
			case ConnectionType.LocalDataRetrieverModel:
			case ConnectionType.LocalDataRetrieverRawData:
			case ConnectionType.LocalDataRetriever2BIMData:
			case ConnectionType.LocalDataRetriever2BIMMetadata:
			case ConnectionType.MicrosoftAS2BIM:
			case ConnectionType.MicrosoftAS2BIMData:
				return QueryTypes.Mdx | QueryTypes.Dax;
			case ConnectionType.PowerBiCloud:
				return QueryTypes.Dax;
			case ConnectionType.AnalysisServices:
			case ConnectionType.AnalysisServicesCom:
			case ConnectionType.Excel:
				break;
			default:
				return QueryTypes.Mdx;
			}
			// Servers older than SQL Server 2012 are always treated as MDX only, before any mode
			// is read.
			if (GetServerVersion(Conn) < SqlServer2012)
			{
				return QueryTypes.Mdx;
			}
			// The value 2 is compared against the integer cast of ServerMode that GetDatabaseProp
			// returns for this property. Any other mode gives MDX only.
			int serverMode = Convert.ToInt32(GetDatabaseProp(Conn, "CALROTIA_SERVER_MODE"));
			if (serverMode == (int)ServerMode.Tabular)
			{
				switch ((ServerTabularMode)Convert.ToInt32(GetDatabaseProp(Conn, "CALROTIA_TABULAR_MODE")))
				{
				case ServerTabularMode.InMemory:
					return QueryTypes.Mdx | QueryTypes.Dax;
				case ServerTabularMode.InMemoryWithDirectQuery:
					// In the two mixed modes, the DirectQueryMode connection property can override
					// the result. Without that property, in-memory-first allows both languages and
					// direct-query-first allows only DAX.
					return GetConnectionDirectQueryTypes(Conn, QueryTypes.Mdx | QueryTypes.Dax);
				case ServerTabularMode.DirectQueryWithInMemory:
					return GetConnectionDirectQueryTypes(Conn, QueryTypes.Dax);
				case ServerTabularMode.DirectQuery:
					// Pure DirectQuery accepts MDX only from SQL Server 2016 onward; older servers
					// get DAX only.
					if (DirectQuerySupportsMdx(Conn))
					{
						return QueryTypes.Mdx | QueryTypes.Dax;
					}
					return QueryTypes.Dax;
				}
			}
			return QueryTypes.Mdx;
		}

		private bool DirectQuerySupportsMdx(Connection Conn)
		{
			return GetServerVersion(Conn) >= SqlServer2016;
		}

		private bool DaxSupportsVar(Connection Conn)
		{
			return GetServerVersion(Conn) >= SqlServer2016;
		}

		protected QueryTypes GetConnectionDirectQueryTypes(Connection Conn, QueryTypes defaultValue)
		{
			// The property is compared without regard to case. A value other than InMemory or
			// DirectQuery is ignored, and the caller's default is used.
			if (Conn.Properties.TryGetValue("DirectQueryMode", out string value))
			{
				if (string.Equals(value, "InMemory", StringComparison.InvariantCultureIgnoreCase))
				{
					return QueryTypes.Mdx | QueryTypes.Dax;
				}
				if (string.Equals(value, "DirectQuery", StringComparison.InvariantCultureIgnoreCase))
				{
					return QueryTypes.Dax;
				}
			}
			return defaultValue;
		}

		/// <summary>Determines if a connection type can be tabular.  Although a definite answer requires checking the database, this is a useful shortcut.</summary>
		protected bool CouldBeTabular(ConnectionType type)
		{
			if (type != ConnectionType.AnalysisServices && type != ConnectionType.Excel && type != ConnectionType.PowerPivot && type != ConnectionType.PowerBiDesktop && type != ConnectionType.PowerBiCloud && type != ConnectionType.AnalysisServicesCom)
			{
				return false;
			}
			return true;
		}

		/// <summary>Caching version of <see cref="M:TalmeVio.Data.AnalysisServices.DataAccessorBase.GetServerMode(TalmeVio.Data.Connection)" />.</summary>
		/// <param name="Conn">Connection </param>
		/// <returns>Cached version of the server mode; null if it hasn't been required and therefore not discovered yet.</returns>
		protected ServerMode? GetServerModeIfKnown(Connection Conn)
		{
			// This only reads the cache and never contacts the server. It returns null when the
			// server is not cached yet, or when it is cached but its mode has not been found.
			string serverKey = Conn.GetServerKey();
			if (!KnownServers.TryGetValue(serverKey, out var value))
			{
				return null;
			}
			return value.ServerMode;
		}

		/// <summary>Caching version of <see cref="M:TalmeVio.Data.AnalysisServices.DataAccessorBase.RetrieveServerMode(TalmeVio.Data.Connection)" />.</summary>
		/// <param name="Conn">Connection </param>
		/// <returns>The <see cref="T:TalmeVio.Data.ServerMode" /> for the given connection</returns>
		protected ServerMode GetServerMode(Connection Conn)
		{
			string serverKey = Conn.GetServerKey();
			// Modes are cached per server key, not per database, so every database on one server
			// shares a single answer.
			if (!KnownServers.TryGetValue(serverKey, out var value) || !value.ServerMode.HasValue)
			{
				// GetServerVersion runs first, and RetrieveServerMode below also relies on the
				// version. GetOrAdd then keeps one ServerInfo per key even when several threads
				// reach this point together.
				GetServerVersion(Conn);
				value = KnownServers.GetOrAdd(serverKey, new ServerInfo());
				value.ServerMode = RetrieveServerMode(Conn);
			}
			return value.ServerMode.Value;
		}

		/// <summary>Gets the server mode from the server.  Called the first time that an ADOMD connection is made and then cached.</summary>
		/// <returns>The server mode.</returns>
		protected ServerMode RetrieveServerMode(Connection Conn)
		{
			ConnectionType serverConnectionType = GetServerConnectionType(Conn);
			if (serverConnectionType.IsPowerProduct())
			{
				return ServerMode.Tabular;
			}
			if (CouldBeTabular(serverConnectionType))
			{
				if (GetServerVersion(Conn) < SqlServer2012)
				{
					return ServerMode.Multidimensional;
				}
				List<Dictionary<string, string>> metadataRows;
				using (LockConnections())
				{
					using LessSpecificConnection lessSpecificConnection = GetLessSpecificConnection(Conn, readOnly: true, openConnection: true, useLongTimeoutInsteadOfCache: true);
					metadataRows = RetrieveServerModeRowset(lessSpecificConnection.Connection);
				}
				// A missing or empty rowset, or one without METADATA, gives the Default mode
				// instead of an error.
				if (metadataRows == null || metadataRows.Count == 0 || !metadataRows[0].ContainsKey("METADATA"))
				{
					return ServerMode.Multidimensional;
				}
				// An unrecognised ServerMode setting also gives Default.
				string serverModeSetting = DataAccessorBase.ReadSetting(metadataRows[0]["METADATA"], "ddl300:ServerMode");
				if (serverModeSetting == "SharePoint")
				{
					return ServerMode.SharePoint;
				}
				if (serverModeSetting == "Tabular")
				{
					return ServerMode.Tabular;
				}
				return ServerMode.Multidimensional;
			}
			return ServerMode.Multidimensional;
		}

		protected virtual List<Dictionary<string, string>> RetrieveServerModeRowset(Connection Conn)
		{
			return RetrieveOlapRowset(Conn, "DISCOVER_XML_METADATA", Tuple.Create("ObjectExpansion", (object)"ReferenceOnly"));
		}

		protected ServerTabularMode GetDatabaseTabularMode(Connection Conn)
		{
			try
			{
				List<Dictionary<string, string>> metadataRows = RetrieveDatabaseTabularModeRowset(Conn);
				if (metadataRows != null && metadataRows.Count > 0)
				{
					// A missing or unknown DirectQueryMode setting counts as InMemory.
					switch (DataAccessorBase.ReadSetting(metadataRows[0]["METADATA"], "ddl300_300:DirectQueryMode"))
					{
					case "InMemoryWithDirectQuery":
						return ServerTabularMode.InMemoryWithDirectQuery;
					case "DirectQueryWithInMemory":
						return ServerTabularMode.DirectQueryWithInMemory;
					case "DirectQuery":
						return ServerTabularMode.DirectQuery;
					default:
						return ServerTabularMode.InMemory;
					}
				}
				return ServerTabularMode.InMemory;
			}
			catch
			{
				return ServerTabularMode.InMemory;
			}
		}

		protected virtual List<Dictionary<string, string>> RetrieveDatabaseTabularModeRowset(Connection Conn)
		{
			return RetrieveOlapRowset(Conn, "DISCOVER_XML_METADATA", Tuple.Create("DatabaseID", (object)Conn.Database.Value), Tuple.Create("ObjectExpansion", (object)"ObjectProperties"));
		}

		/// <summary>
		/// Updates the connection is any way required due to a server or database rename.  Called when the dialog is about to change the server or database names
		/// Generally only OLAP servers need to check for and fix up any changes
		/// </summary>
		/// <param name="Conn">Connection to update</param>
		public virtual void UpdateRenamedConnection(Connection Conn)
		{
			if (!Conn.Type.IsAnalysisServicesServer())
			{
				return;
			}
			// The mode is read on a best-effort basis. If reading it fails, the connection is left
			// exactly as it is.
			ServerMode mode = ServerMode.Multidimensional;
			bool modeKnown;
			try
			{
				mode = GetServerMode(Conn);
				modeKnown = true;
			}
			catch
			{
				modeKnown = false;
			}
			if (modeKnown && mode == ServerMode.SharePoint)
			{
				List<Dictionary<string, string>> catalogs = GetCatalogs(Conn, null);
				// The database is replaced only when the server lists exactly one catalog and its
				// name differs from the current one. With several catalogs there is no clear
				// rename target, so nothing changes.
				if (catalogs.Count == 1 && catalogs[0]["CATALOG_NAME"] != Conn.Database.Value)
				{
					Conn.Database = new StringVariable(catalogs[0]["CATALOG_NAME"]);
				}
				List<Dictionary<string, string>> cubes = GetCubes(Conn);
				// The cube is replaced only when the current cube no longer exists and exactly one
				// cube remains.
				if (!cubes.Any((Dictionary<string, string> c) => c["CUBE_NAME"] == Conn.Cube.Value) && cubes.Count == 1 && cubes[0]["CUBE_NAME"] != Conn.Cube.Value)
				{
					Conn.Cube = new StringVariable(cubes[0]["CUBE_NAME"]);
				}
			}
		}

		/// <summary>Gets the value of a database property, which includes some technical info not interesting to the user.</summary>
		/// <param name="Conn">Connection </param>
		/// <param name="Prop">Property name</param>
		/// <returns>Selected property value.</returns>
		public string GetDatabaseProp(Connection Conn, string Prop)
		{
			// These two names are computed values, not server properties. GetCustomProp is given a
			// function that works them out as the integer value of the enum, under the catalogs
			// schema for the current database.
			if (Prop == "CALROTIA_SERVER_MODE")
			{
				return GetCustomProp(Conn, Schemas.Catalogs, Conn.Database.Value, 0, Prop, (Dictionary<string, string> Props) => ((int)GetServerMode(Conn)).ToString());
			}
			if (Prop == "CALROTIA_TABULAR_MODE")
			{
				return GetCustomProp(Conn, Schemas.Catalogs, Conn.Database.Value, 0, Prop, (Dictionary<string, string> Props) => ((int)GetDatabaseTabularMode(Conn)).ToString());
			}
			return GetOlapProp(Conn, Schemas.Catalogs, Conn.Database.Value, 0, Prop);
		}

		/// <summary>
		/// This returns the text of the first element whose name exactly matches the given name,
		/// including its prefix, such as ddl300:ServerMode. It returns null when no element
		/// matches, and the match does not depend on the element's position in the document.
		/// </summary>
		protected static string ReadSetting(string xml, string setting)
		{
			using (StringReader input = new StringReader(xml))
			{
				using XmlReader xmlReader = XmlReader.Create(input);
				// MoveToContent places the reader on the root element, and Read then moves past
				// it, so the root element itself is never compared with the name.
				xmlReader.MoveToContent();
				while (xmlReader.Read())
				{
					if (xmlReader.Name == setting)
					{
						return xmlReader.ReadElementContentAsString();
					}
				}
				return null;
			}
		}
	}
}
