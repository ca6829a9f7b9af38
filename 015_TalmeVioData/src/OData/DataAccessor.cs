/*
 * Exposes an OData service through the relational accessor contract, using Simple.OData.Client.
 * Each operation builds a fresh client from the connection's server and credentials, fetches the
 * service metadata synchronously and wraps it in a model reader for whichever EDM library produced
 * it. For queries, GetQuery chooses between an unbound function call with converted parameters and
 * an entity set query, and SetupQuery applies projection, filters, ordering, skip and top.
 * OnClient then runs either shape, and DataReader pushes the rows to a handler using the schema
 * from GetColumns. Table, column and parameter discovery read the same metadata; the remaining
 * members return fixed values or throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Simple.OData.Client;
using TalmeVio.Data.Access;
using TalmeVio.Data.PivotDefinition;
using TalmeVio.Data.Relational;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using HttpMethod = System.Net.Http.HttpMethod;
using Microsoft.OData.Edm;
using Microsoft.Data.Edm;
using System.Data.SqlClient;
using System.Data.Common;
using System.Dynamic;
using System.Web;
using System.Threading.Tasks;

namespace TalmeVio.Data.OData
{
    /// <summary>
    /// No client, metadata or connection is kept between calls. Every public operation creates what
    /// it needs, so instances hold no per-connection state beyond the two settable properties.
    /// </summary>
    public class DataAccessor : IRelationalAccessor
    {
        /// <summary>
        /// A server value that begins with this placeholder is rewritten by GetServiceUri to the
        /// host's repository data service.
        /// </summary>
        const string SolreNixServer = "{SolreNix}";

        public bool StopImpersonatingDuringDataAccess { get; set; }

        public object Settings { get; set; }

        public Type GetCalculationDataType(Relational.CalculationTypes calcType)
        {
            return null;
        }

        public bool GetProviderSupportsProp(RelationalConnection Conn, string Prop)
        {
            return false;
        }

        /// <summary>
        /// The result carries only the server value, in ODBC key=value syntax from the builder;
        /// database and credentials are not written into it.
        /// </summary>
        public string GetConnectionString(RelationalConnection Conn, bool withCredentials)
        {
            System.Data.Odbc.OdbcConnectionStringBuilder sb = new System.Data.Odbc.OdbcConnectionStringBuilder();

            sb["server"] = Conn.Server;

            return sb.ConnectionString;
        }

        public string GetOleDbOrOdbcConnectionString(RelationalConnection conn, bool withCredentials)
        {
            throw new NotImplementedException();
        }

        public DbConnection GetDbConnection(RelationalConnection Conn)
        {
            return null;
        }

        public DbConnection GetOpenDbConnection(RelationalConnection Conn)
        {
            var conn = GetDbConnection(Conn);
            conn.Open();
            return conn;
        }

        public string GetManagedProviderType(RelationalConnection Conn)
        {
            return null;
        }

        public void RebuildQuery(ITableQuery Query)
        {
        }

        /// <summary>
        /// Gives the service base URI used both to build clients in CreateClient and to prefix the
        /// text returned by GetCommandText.
        /// </summary>
        private static string GetServiceUri(RelationalConnection conn)
        {
            // A server value starting with the placeholder is resolved against the host's own
            // repository service. For example, "{SolreNix}Items" becomes
            // ODataQuery.TalmeVioServer + "/WebServices/RepositoryDataService.svc/Items". The match
            // ignores case.
            if (conn.Server.StartsWith(SolreNixServer, StringComparison.InvariantCultureIgnoreCase))
                return conn.Server.Replace(SolreNixServer, ODataQuery.TalmeVioServer + "/WebServices/RepositoryDataService.svc/", StringComparison.InvariantCultureIgnoreCase);

            return conn.Server;
        }

        /// <summary>
        /// GetQuery returns either a bound client (entity set) or an unbound client (function call)
        /// typed as object. This dispatches on that runtime type so callers write one call covering
        /// both shapes; any other object throws NotImplementedException.
        /// </summary>
        T OnClient<T>(object client, Func<IBoundClient<IDictionary<string, object>>, T> onbound, Func<IUnboundClient<IDictionary<string, object>>, T> onunbound)
        {
            IBoundClient<IDictionary<string, object>> Bclient = null;
            IUnboundClient<IDictionary<string, object>> Uclient = null;

            // The as-cast and null test share one expression; the unbound test is reached only
            // when the bound cast fails.
            if ((Bclient = client as IBoundClient<IDictionary<string, object>>) != null)
                return onbound(Bclient);
            else if ((Uclient = client as IUnboundClient<IDictionary<string, object>>)!=null)
                return onunbound(Uclient);
            else
                throw new NotImplementedException();
        }

        /// <summary>
        /// Only wraps the text in an instruction object; nothing is sent to the service here.
        /// </summary>
        public CustomInstruction CreateInstruction(string InstructionText)
        {
            return new TalmeVio.Data.Access.SqlInstruction(InstructionText);
        }

        public int ExecuteNonQuery(RelationalConnection Conn, CustomInstruction Instruction)
        {
            throw new NotImplementedException();
        }

        public int ExecuteNonQuery(RelationalConnection Conn, string Sql)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The cast throws InvalidCastException for any ITableQuery that is not an ODataQuery; the
        /// other interface overloads follow the same pattern.
        /// </summary>
        public void ExecuteQueryReader(ITableQuery Query, RowsetReaderHandler Handler)
        {
            ExecuteQueryReader((ODataQuery)Query, Handler);
        }

        /// <summary>
        /// The async find or function execution is run to completion through RunSync before any row
        /// is read. GetQuery and GetColumns each create their own client, so metadata is fetched
        /// twice per execution.
        /// </summary>
        public void ExecuteQueryReader(ODataQuery Query, RowsetReaderHandler Handler)
        {
            var q = GetQuery(Query);

            var data = TalmeVio.TaskExtensions.RunSync(() =>
            {
                return OnClient(q, select => select.FindEntriesAsync(), func => func.ExecuteAsEnumerableAsync());
            });

            // GetColumns follows the query's select list and order, so the reader's schema matches
            // the projected shape of each entry.
            DataReader reader = new DataReader(GetColumns(Query), Handler, data);

            reader.ReadAll();
        }

        public void ExecuteQueryReader(RelationalConnection Conn, string CommandText, RowsetReaderHandler Handler)
        {
            throw new NotImplementedException();
        }

        public string GetCommandText(ITableQuery Query)
        {
            return GetCommandText((ODataQuery)Query);
        }

        /// <summary>
        /// Joins the service base URI with the relative text the client generates for the same
        /// query structure that ExecuteQueryReader would run.
        /// </summary>
        public string GetCommandText(ODataQuery Query)
        {
            string cmd = GetServiceUri(Query.RelationalConnection);

            // Adds a separator only when it is missing, so a base URI that already ends in a slash
            // does not get a second one.
            if (!cmd.EndsWith("/"))
                cmd += "/";

            var queryStructure = GetQuery(Query);

            var commandText = TalmeVio.TaskExtensions.RunSync(() =>
            {
                return OnClient(queryStructure, select => select.GetCommandTextAsync(), func => func.GetCommandTextAsync());
            });

            cmd += commandText;

            return cmd;
        }

        /// <summary>
        /// No separate parameter-free form is produced; the text is identical to GetCommandText.
        /// </summary>
        public string GetCommandTextWithoutParameters(ITableQuery Query)
        {
            return this.GetCommandText(Query);
        }

        public string GetCommandText(RelationalConnection Conn, CustomInstruction Instruction)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns object because the two branches produce different client types; OnClient
        /// resolves them again.
        /// </summary>
        private object GetQuery(ODataQuery Query)
        {
            var client = CreateClient(Query.RelationalConnection);

            var metadata = RetrieveMetadata(client);



            // The metadata decides whether the table name refers to a function rather than an
            // entity set.
            if (metadata.IsFunction(Query.Table))
            {
                var func = client.Unbound<IDictionary<string, object>>().Function(Query.Table.Name);

                if (Query.Parameters.Any())
                {
                    // Parameter definitions come from metadata and are matched to query parameters
                    // by exact, case-sensitive name. Query parameters with no matching definition
                    // are left out of the call.
                    var parms = metadata.ReadParameters(Query.Table);

                    Dictionary<string, object> funcparms = new Dictionary<string, object>();

                    foreach (var parm in Query.Parameters)
                    {
                        var parmcol = parms.FirstOrDefault(p => p.FieldName == parm.Name);
                        if (parmcol != null)
                        {
                            var val = parm.Value.UnderlyingValue;

                            object convVal;

                            //convert the value
                            switch (parmcol.DataType)
                            {
                                case DataTypes.Numeric:
                                    convVal = ReaderHelper.GetNumber(val);
                                    break;
                                case DataTypes.Boolean:
                                    convVal = ReaderHelper.GetBoolean(val);
                                    break;
                                case DataTypes.DateTime:
                                    convVal = ReaderHelper.GetDateTime(val);
                                    break;
                                default:
                                    convVal = ReaderHelper.GetString(val);
                                    break;
                            }

                            // Keyed by name, so a second query parameter with the same name
                            // replaces the first.
                            funcparms[parm.Name] = convVal;
                        }
                    }

                    // All converted values are set in a single call after the loop.
                    func.Set(funcparms);
                }

                // Function results go through the same select, filter, order, skip and top options
                // as entity sets.
                this.SetupQuery(Query, func);

                return func;
            }
            else
            {
                var q = client.For(Query.Table.Name);

                this.SetupQuery(Query, q);

                return q;
            }
        }

        /// <summary>
        /// Each fluent call returns a new client reference, which is cast back to TClient and
        /// reassigned so later options build on earlier ones. OrderColumns are applied in list
        /// order, giving primary then secondary sort keys.
        /// </summary>
        void SetupQuery<T,TClient>(ODataQuery Query, IFluentClient<T, TClient> q) where T: class where TClient: IFluentClient<T, TClient>
        { 
            // With no select columns, no projection is requested and all properties come back.
            if (Query.SelectColumns.Any())
                q = (TClient)q.Select(Query.SelectColumns.Select(sel => (string)sel.Name));

            // Each filter expression is added in turn, in FilterColumns order.
            foreach (var filter in Query.FilterColumns)
                q = (TClient)q.Filter(filter.Expression);

            foreach (var order in Query.OrderColumns)
            {
                if (order.Direction == SortingDirection.Ascending)
                    q = (TClient)q.OrderBy(order.Column.Name);
                else
                    q = (TClient)q.OrderByDescending(order.Column.Name);
            }

            // A null Skip or Top adds no option. Under OData semantics the service applies skip
            // before top, so Skip 10 with Top 5 returns rows 11 to 15.
            if (Query.Skip != null)
                q = (TClient)q.Skip(Query.Skip.Value);
           
            if (Query.Top != null)
                q = (TClient)q.Top(Query.Top.Value);
        }

        public List<Dictionary<string, string>> GetTables(ITableQuery Query)
        {
            return GetTables((ODataQuery)Query);
        }

        private List<Dictionary<string, string>> GetTables(ODataQuery Query)
        {
            return GetTables(Query.RelationalConnection);
        }

        /// <summary>
        /// Merges entity sets and functions into one list and shifts function indexes past the
        /// largest table index so indexes stay distinct. With table indexes 0 to 4, funcStartIndx
        /// is 5, so function indexes 0 and 1 become 5 and 6.
        /// </summary>
        private List<Dictionary<string, string>> GetTables(RelationalConnection Conn)
        {
            var cachedConn = this.GetConnectionForCache(Conn);

            var tables = RetrieveTables(Conn);
            var funcs = RetrieveFunctions(Conn);

            // Max throws InvalidOperationException when the service exposes no entity sets, and
            // int.Parse throws on a non-integer index.
            var funcStartIndx = tables.Max(tbl => int.Parse(tbl["XL3_TABLE_INDEX"]))+1;

            // Updates the function dictionaries in place before they are merged.
            funcs.ForEach(func => func["XL3_TABLE_INDEX"] = (int.Parse(func["XL3_TABLE_INDEX"])+funcStartIndx).ToString());

            return tables.Union(funcs).ToList();
        }

        /// <summary>
        /// Identifies the source by type, server and database only; credentials are not part of it.
        /// </summary>
        private Connection GetConnectionForCache(RelationalConnection Conn)
        {
            return new Connection(ConnectionType.OData, Conn.Server, Conn.Database, null);
        }

        private List<Dictionary<string, string>> RetrieveTables(RelationalConnection Conn)
        {
            var client = CreateClient(Conn);

            var metadata = RetrieveMetadata(client);

            return metadata.ReadTables();
        }

        private List<Dictionary<string, string>> RetrieveFunctions(RelationalConnection Conn)
        {
            var client = CreateClient(Conn);

            var metadata = RetrieveMetadata(client);

            return metadata.ReadFunctions();
        }

        /// <summary>
        /// A new client is built on every call. Prompted user ID and password are used when
        /// PromptCredentials is set; otherwise it uses the default network credentials of the
        /// current process identity.
        /// </summary>
        static ODataClient CreateClient(RelationalConnection Conn)
        {
            string serviceUri = GetServiceUri(Conn);

            ICredentials credentials;
            if (Conn.PromptCredentials)
                credentials = new NetworkCredential(Conn.PromptedUserID, Conn.PromptedPassword);
            else
                credentials = CredentialCache.DefaultNetworkCredentials;

            return new ODataClient(new ODataClientSettings(serviceUri, credentials));
        }

        /// <summary>
        /// The metadata object's type depends on the protocol the service speaks:
        /// Microsoft.OData.Edm for OData v4, Microsoft.Data.Edm for earlier versions. Both are
        /// wrapped behind the same reader interface; any other type throws with the type name in
        /// the message.
        /// </summary>
        static IEdmModelReader RetrieveMetadata(ODataClient client)
        {
            IEdmModelReader metadata = null;

            var r = TalmeVio.TaskExtensions.RunSync(() => client.GetMetadataAsync());

            if (r is Microsoft.OData.Edm.IEdmModel)
                metadata = new ODataIEdmModelReader((Microsoft.OData.Edm.IEdmModel)r);
            else if (r is Microsoft.Data.Edm.IEdmModel)
                metadata = new DataIEdmModelReader((Microsoft.Data.Edm.IEdmModel)r);
            else
                throw new NotImplementedException("Unknown metadata type:" + r.GetType().FullName);

            return metadata;
        }

        public void ExecuteDataReader(ITableQuery Query, Action<IDataReader> action)
        {
            ExecuteDataReader((ODataQuery)Query, action);
        }

        /// <summary>
        /// The whole result is buffered into a rowset by RowsetReader and then replayed as an
        /// IDataReader, so all rows are in memory before the action runs.
        /// </summary>
        public void ExecuteDataReader(ODataQuery Query, Action<IDataReader> action)
        {
            var rh = new RowsetReader();

            ExecuteQueryReader(Query, rh);

            var rsrc = new RowsetCacheReplayer(null, rh.Rowset);

            action(rsrc.ToDataReader());
        }

        public RowsetSchema GetColumns(ITableQuery Query)
        {
            return GetColumns((ODataQuery)Query);
        }

        public RowsetSchema GetColumns(ODataQuery Query)
        {
            return RetrieveColumns(Query);
        }

        public RowsetSchema GetParameters(ITableQuery Query)
        {
            return GetParameters((ODataQuery)Query);
        }
        public RowsetSchema GetParameters(ODataQuery Query)
        {
            return RetrieveParameters(Query);
        }

        /// <summary>
        /// With a select list, the columns are rebuilt in select order with fresh indexes.
        /// Selecting Name then Id gives Name index 0 and Id index 1, whatever their order in
        /// metadata.
        /// </summary>
        private RowsetSchema RetrieveColumns(ODataQuery Query)
        {
            var client = CreateClient(Query.RelationalConnection);

            var metadata = RetrieveMetadata(client);

            var schema = metadata.ReadColumns(Query.Table);

            if (Query.SelectColumns.Any())
            {
                var select = new RowsetSchema();

                for (int i = 0; i < Query.SelectColumns.Count; i++)
                {
                    select.Add((RowsetSchemaColumn)schema[Query.SelectColumns[i].Name].CloneWithNewIndex(i));
                }
                return select;
            }
            else
                return schema;
        }

        /// <summary>
        /// An entity set has no parameters, so an empty schema is returned for any table that
        /// metadata does not mark as a function.
        /// </summary>
        private RowsetSchema RetrieveParameters(ODataQuery Query)
        {
            var client = CreateClient(Query.RelationalConnection);

            var metadata = RetrieveMetadata(client);

            if(!metadata.IsFunction(Query.Table))
                return new RowsetSchema();

            return   metadata.ReadParameters(Query.Table);
        }

        /// <summary>
        /// No pivot definition is produced; Db is always null and the result is false.
        /// </summary>
        public bool TryGetPivotDataDefinition(RelationalConnection Conn, out Database Db)
        {
            Db = null;
            return false;
        }

        public List<Dictionary<string, string>> GetDatabases(RelationalConnection conn)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Only relational queries are offered for this source.
        /// </summary>
        public QueryTypes GetUsableQueryTypes(RelationalConnection conn)
        {
            return QueryTypes.Relational;
        }

        /// <summary>
        /// Clients are created per operation and not retained, so there is nothing here to close or
        /// clear.
        /// </summary>
        public void CloseConnections()
        {
        }

        public void CloseConnection(RelationalConnection Conn)
        {
        }

        public void ClearCache()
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



        public string GetSecurityTokenResource(RelationalConnection Conn)
        {
            return null;
        }

        public bool ExecuteRelationalUpdates(ITableQuery query, List<TableDataEntryUpdateInstruction> batchUpdates, List<TableDataEntryDeleteInstruction> batchDeletes, List<TableDataEntryInsertInstruction> batchInserts, List<string> keyColumns, string tableName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reports that no operations can be pushed down to the service.
        /// </summary>
        public PushDownOperations.Types GetQuerySupportsPushdownOperations(ITableQuery query)
        {
            return PushDownOperations.Types.None;
        }

        /// <summary>
        /// Has no effect; a RunSync call already in progress runs to completion.
        /// </summary>
        public void Cancel()
        {

        }
    }
}
