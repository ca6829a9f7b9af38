/*
 * Runs XMLA schema queries and commands through one open IXmlaConnection per connection session
 * key. GetConnection opens a connection on first use through CreateConnectionObject, which builds
 * it from the factory, reattaches a recorded server session when asked to reconnect, and calls the
 * virtual Open. Discover and Execute calls both go through ExecuteCommandWithRetry, fetch the
 * connection and lock on it, so each connection runs one request at a time. Schema results become
 * lists of string dictionaries through ToRows. Query results are read by a query reader or rowset
 * reader, or copied into a memory stream. Writeback statements run one by one, inside BEGIN/COMMIT
 * TRANSACTION when SupportsTransactions is true.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.AnalysisServices.Xmla;

namespace TalmeVio.Data.XmlaDataAccessors
{
    /// <summary>
    /// Base of the XMLA accessors: one <see cref="IXmlaConnection"/> (and server session) per
    /// connection session key, made by the <see cref="IXmlaProviderFactory"/>; schema rowsets
    /// through Discover, MDX through Execute, read by <see cref="QueryReader"/> or
    /// <see cref="RowsetXmlReader"/>.
    /// </summary>
    public abstract class XmlaDataAccessor : DataAccessorBase
    {
        /// <summary>
        /// Makes the connections, commands and restriction collections; the constructor guarantees
        /// it is not null.
        /// </summary>
        protected readonly IXmlaProviderFactory _factory;

        /// <summary>Feature flags read by accessors (resolved when first read).</summary>
        protected TalmeVio.Features.ILaunchDarklyFeatureService _features => ServiceProvider.Current.GetInstance<TalmeVio.Features.ILaunchDarklyFeatureService>();
        /// <summary>
        /// Open connections by session key. Every read and write of this dictionary happens under a
        /// lock on the dictionary itself. The base's m_Sessions keeps the server session ID for the
        /// same keys, so a later reconnect can find it.
        /// </summary>
        private readonly Dictionary<string, IXmlaConnection> _connections = new Dictionary<string, IXmlaConnection>();

        protected XmlaDataAccessor(System.Globalization.CultureInfo currentCulture, IXmlaProviderFactory factory) : base(currentCulture)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        #region Connections

        /// <summary>The open XMLA connection of <paramref name="Conn"/>'s session, opened on first use.</summary>
        protected IXmlaConnection GetConnection(Connection Conn)
        {
            // Connections that give the same session key share one XMLA connection.
            var key = GetConnectionSessionKey(Conn);
            // The check, create and store steps happen under one lock, so two threads can't both
            // open a connection for the same key. While a connection is being opened, callers for
            // other keys wait as well.
            lock (_connections)
            {
                if (!_connections.TryGetValue(key, out var xmlaConn))
                {
                    // CreateNew is passed, so this path never reattaches a recorded session (see
                    // the check in CreateConnectionObject).
                    xmlaConn = (IXmlaConnection)CreateConnectionObject(Conn, SessionHandling.CreateNew);
                    _connections[key] = xmlaConn;
                    // Records the session the server gave, so a later CreateConnectionObject with
                    // ReconnectSession can reattach to it.
                    m_Sessions[key] = new SessionConnection(xmlaConn.SessionID);
                    OnConnectionOpened(Conn, true);
                }
                return xmlaConn;
            }
        }

        protected override object CreateConnectionObject(Connection Conn, SessionHandling sessionHandling)
        {
            var xmlaConn = _factory.CreateConnection(GetAdomdConnectionString(Conn));
            // A session is reattached only when all three hold: the subclass supports sessions,
            // the caller asks to reconnect, and an ID was recorded for this key. Otherwise the
            // connection starts without a session ID.
            if (SupportsConnectionSessions && sessionHandling == SessionHandling.ReconnectSession && m_Sessions.TryGetValue(GetConnectionSessionKey(Conn), out var sess))
            {
                xmlaConn.SessionID = sess.AdomdSessionID;
            }
            // The activity-id flag exists only on the concrete XmlaConnection, so other
            // IXmlaConnection implementations are left as they are.
            if (xmlaConn is XmlaConnection talmeVioConn)
            {
                talmeVioConn.SendActivityId = SendActivityId(Conn);
            }
            // Open is virtual, so subclasses can check or add settings before the connection
            // opens.
            Open(Conn, xmlaConn);
            return xmlaConn;
        }

        /// <summary>Opens the connection; subclasses check or add what their server needs first.</summary>
        protected virtual void Open(Connection conn, IXmlaConnection xmlaConn)
        {
            xmlaConn.Open();
        }

        /// <summary>Whether a server session is reconnected to when a connection is made again.</summary>
        protected virtual bool SupportsConnectionSessions => true;

        /// <summary>Whether writeback statements run inside BEGIN/COMMIT TRANSACTION.</summary>
        protected virtual bool SupportsTransactions => true;

        /// <summary>Whether the client's activity id is sent with each request.</summary>
        protected virtual bool SendActivityId(Connection conn)
        {
            return false;
        }

        protected override void InitSession(Connection Conn, string key)
        {
            // Makes sure a connection and session exist for this connection.
            GetConnection(Conn);
        }

        protected override void CloseConnections(bool keepServerSessions, bool keepClientSessions)
        {
            // Keys are copied under the lock. CloseConnection removes entries from the dictionary,
            // which would break a live enumeration.
            string[] keys;
            lock (_connections)
                keys = _connections.Keys.ToArray();
            foreach (var key in keys)
                CloseConnection(key, keepServerSessions);
        }

        protected override void CloseConnection(Connection Conn, bool keepSessions)
        {
            CloseConnection(GetConnectionSessionKey(Conn), keepSessions);
        }

        /// <summary>
        /// The entry is removed under the lock, but Close runs outside it, so a slow close doesn't
        /// block other keys. An unknown key returns quietly, so closing twice has no effect.
        /// </summary>
        private void CloseConnection(string key, bool keepSessions)
        {
            IXmlaConnection xmlaConn;
            lock (_connections)
            {
                if (!_connections.TryGetValue(key, out xmlaConn))
                    return;
                _connections.Remove(key);
            }
            // The flag is the inverse of keepSessions: it is true when the server session is not
            // to be kept.
            xmlaConn.Close(!keepSessions);
            // Once the session is dropped, a later reconnect starts a new session instead of
            // reattaching to this one.
            if (!keepSessions)
                m_Sessions.Remove(key);
        }

        public override string GetServerVersionString(Connection Conn)
        {
            // Opens the connection if it isn't open yet, just to read the version.
            return GetConnection(Conn).ServerVersion;
        }

        #endregion

        #region Discover

        protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, Guid Schema, object[] Restrictions)
        {
            List<Dictionary<string, string>> rows = null;
            // rows is assigned inside the callback and read after ExecuteCommandWithRetry returns.
            // If the callback runs more than once, the last assignment wins.
            ExecuteCommandWithRetry(Conn, c =>
            {
                var xmlaConn = GetConnection(c);
                // Locks the same object as Execute, so a schema query and a command never run
                // together on one connection.
                lock (xmlaConn)
                    rows = ToRows(GetSchemaDataSet(c, xmlaConn, Schema, Restrictions));
                // Runs after the lock is released, so fixing up the rows doesn't hold the
                // connection.
                FixMetadata(Conn, Schema, rows);
            });
            return rows;
        }

        protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, string Schema, params Tuple<string, object>[] Restrictions)
        {
            List<Dictionary<string, string>> rows = null;
            ExecuteCommandWithRetry(Conn, c =>
            {
                // A new collection is built on each run of the callback, so a repeated run doesn't
                // add the restrictions twice.
                var restrictions = _factory.CreateRestrictionCollection();
                // Null restrictions mean no restrictions.
                foreach (var r in Restrictions ?? new Tuple<string, object>[0])
                    restrictions.Add(r.Item1, r.Item2);
                var xmlaConn = GetConnection(c);
                lock (xmlaConn)
                    rows = ToRows(GetSchemaDataSet(c, xmlaConn, Schema, restrictions));
            });
            return rows;
        }

        protected override Dictionary<string, string> RetrieveOlapRowImpl(Connection Conn, Guid Schema, object[] Restrictions)
        {
            // Returns null when the rowset is empty.
            return RetrieveOlapRowsetImpl(Conn, Schema, Restrictions).FirstOrDefault();
        }

        protected virtual DataSet GetSchemaDataSet(Connection conn, IXmlaConnection connection, Guid Schema, object[] Restrictions)
        {
            // When the GUID schema has no known name, the positional restrictions go straight to
            // the connection. Otherwise the named overload is used, which subclasses can override.
            if (!TryConvertRestrictions(Schema, Restrictions, out var name, out var restrictions))
                return connection.GetSchemaDataSet(Schema, Restrictions);
            return GetSchemaDataSet(conn, connection, name, restrictions);
        }

        protected virtual DataSet GetSchemaDataSet(Connection conn, IXmlaConnection connection, string Schema, IXmlaRestrictionCollection restrictions)
        {
            return connection.GetSchemaDataSet(Schema, restrictions);
        }

        /// <summary>Names the schema rowset and turns its positional restrictions into named ones.</summary>
        protected virtual bool TryConvertRestrictions(Guid Schema, object[] Restrictions, out string convertedName, out IXmlaRestrictionCollection convertedRestritions)
        {
            return TryConvertRestrictions(Schema, Restrictions, _factory.CreateRestrictionCollection, out convertedName, out convertedRestritions);
        }

        public static bool TryConvertRestrictions(Guid Schema, object[] Restrictions, Func<IXmlaRestrictionCollection> createCollection, out string convertedName, out IXmlaRestrictionCollection convertedRestritions)
        {
            // Returns null for schemas it can't convert; this method then reports false and sets
            // both outputs to null.
            var converted = SchemaRestrictionConvertor.Convert(Schema, Restrictions);
            if (converted == null)
            {
                convertedName = null;
                convertedRestritions = null;
                return false;
            }
            convertedName = converted.Name;
            // The collection comes from the delegate, so callers without an accessor instance can
            // use this static method.
            convertedRestritions = createCollection();
            foreach (var r in converted.Restrictions)
                convertedRestritions.Add(r.Item1, r.Item2);
            return true;
        }

        private List<Dictionary<string, string>> ToRows(DataSet ds)
        {
            var rows = new List<Dictionary<string, string>>();
            // A null DataSet or one with no tables gives an empty list, not null.
            if (ds == null || ds.Tables.Count == 0)
                return rows;
            // Only the first table is read; any other tables are ignored.
            var table = ds.Tables[0];
            foreach (DataRow dr in table.Rows)
            {
                var row = CreateMetadataDictionary(table.Columns.Count);
                foreach (DataColumn col in table.Columns)
                    row[col.ColumnName] = dr.IsNull(col) ? null : Convert.ToString(dr[col], System.Globalization.CultureInfo.InvariantCulture);
                rows.Add(row);
            }
            return rows;
        }

        #endregion

        #region Members

        // MDSCHEMA_MEMBERS TREE_OP values.
        private const int MDTREEOP_CHILDREN = 1;

        protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName)
        {
            // TREE_OP 1 asks for the member's direct children only.
            return GetMembers(Conn, Tuple.Create<string, object>("MEMBER_UNIQUE_NAME", UniqueName), Tuple.Create<string, object>("TREE_OP", MDTREEOP_CHILDREN));
        }

        protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName, long start, long count)
        {
            return GetMemberChildrenImpl(Conn, UniqueName, start, count, null);
        }

        protected virtual List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName, long start, long count, string[] props)
        {
            // Paging is done on the client: every child is fetched, then sliced. Example: start
            // 10, count 5 returns rows 10 to 14.
            return Page(GetMemberChildrenImpl(Conn, UniqueName), start, count);
        }

        protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName)
        {
            return GetMembers(Conn, Tuple.Create<string, object>("LEVEL_UNIQUE_NAME", UniqueName));
        }

        protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName, long start, long count)
        {
            return Page(GetLevelMembersImpl(Conn, UniqueName), start, count);
        }

        protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string Hierarchy, int LevelNumber)
        {
            // Restricts by hierarchy and level depth together.
            return GetMembers(Conn, Tuple.Create<string, object>("HIERARCHY_UNIQUE_NAME", Hierarchy), Tuple.Create<string, object>("LEVEL_NUMBER", LevelNumber));
        }

        private List<Dictionary<string, string>> GetMembers(Connection Conn, params Tuple<string, object>[] restrictions)
        {
            // Catalog and cube from the connection are added in front of every member restriction.
            var all = new List<Tuple<string, object>> { Tuple.Create<string, object>("CATALOG_NAME", Conn.Database.Value), Tuple.Create<string, object>("CUBE_NAME", Conn.Cube.Value) };
            all.AddRange(restrictions);
            var rows = RetrieveOlapRowsetImpl(Conn, "MDSCHEMA_MEMBERS", all.ToArray());
            FixMetadata(Conn, Schemas.Members, rows);
            return rows;
        }

        private static List<Dictionary<string, string>> Page(List<Dictionary<string, string>> rows, long start, long count)
        {
            // A negative start is treated as 0, and a negative count means all rows. Example: 10
            // rows, start 2, count 3 gives rows 2, 3 and 4; start -3, count -1 gives all 10.
            return rows.Skip((int)Math.Max(0, start)).Take(count < 0 ? int.MaxValue : (int)Math.Min(count, int.MaxValue)).ToList();
        }

        #endregion

        #region Execute

        /// <summary>Sets the command's properties for the kind of query and the caller's command properties.</summary>
        protected virtual void ConfigureCommand(Connection conn, IXmlaCommand cmd, QueryTypes queryType, MdxCommandPropertyCollection commandProperties = null)
        {
            // With no caller properties, the command keeps the properties the factory set.
            if (commandProperties == null)
                return;
            foreach (var prop in commandProperties.Values)
                cmd.Properties.Add(prop.Name, prop.Value);
        }

        /// <summary>
        /// Analysis Services commands (SSAS, Azure, Power Pivot, Power BI) need nothing beyond the
        /// connection's properties here; kept as the one place their commands are set up.
        /// </summary>
        public static void ConfigureAnalysisServicesCommand(IXmlaCommand cmd)
        {
        }

        /// <summary>
        /// Shared path for every command. Getting the connection, locking it, creating the command,
        /// configuring it and running it all happen inside the retry callback, so a repeated run
        /// starts with a new command.
        /// </summary>
        private T Execute<T>(Connection Conn, string commandText, QueryTypes queryType, MdxCommandPropertyCollection commandProperties, Func<IXmlaCommand, T> run)
        {
            T result = default(T);
            ExecuteCommandWithRetry(Conn, c =>
            {
                var xmlaConn = GetConnection(c);
                lock (xmlaConn)
                {
                    // The command is disposed even if run throws, and this happens before the lock
                    // is released.
                    using (var cmd = _factory.CreateCommand(commandText, xmlaConn))
                    {
                        ConfigureCommand(c, cmd, queryType, commandProperties);
                        // The result of the run that finished last is the one returned.
                        result = run(cmd);
                    }
                }
            });
            return result;
        }

        public override object ExecuteNonQuery(Connection Conn, string Mdx)
        {
            return Execute(Conn, Mdx, QueryTypes.Mdx, null, cmd => (object)cmd.ExecuteNonQuery());
        }

        protected override void ExecuteQueryReader(Connection Conn, string Mdx, QueryReaderHandler Handler, MdxCommandPropertyCollection commandProperties = null)
        {
            Execute(Conn, Mdx, QueryTypes.Mdx, commandProperties, cmd =>
            {
                // The reader is disposed as soon as ReadAll returns, so the handler has to finish
                // all its reading during ReadAll.
                using (var reader = cmd.ExecuteXmlReader())
                {
                    var qr = CreateQueryReader(Conn, reader);
                    qr.Handler = Handler;
                    qr.ReadAll();
                }
                // The value is ignored; it is there only because Execute needs a result type.
                return true;
            });
        }

        public override Stream ExecuteQueryReader(Connection Conn, string Mdx)
        {
            // The stream holds the whole response, read as an MDX query.
            return ExecuteToStream(Conn, Mdx, QueryTypes.Mdx);
        }

        public override Stream ExecuteQueryRowsetReader(Connection Conn, string Mdx)
        {
            // Same as the MDX stream, but the command is configured as a Dax query.
            return ExecuteToStream(Conn, Mdx, QueryTypes.Dax);
        }

        private Stream ExecuteToStream(Connection Conn, string Mdx, QueryTypes queryType)
        {
            return Execute(Conn, Mdx, queryType, null, cmd =>
            {
                using (var reader = cmd.ExecuteXmlReader())
                {
                    // Moves to the root element, so ReadOuterXml returns the whole result element
                    // and not the XML declaration.
                    reader.MoveToContent();
                    // The whole result is held in memory as UTF-8 bytes, and the stream starts at
                    // position 0. The caller owns the stream and must dispose it.
                    return (Stream)new MemoryStream(Encoding.UTF8.GetBytes(reader.ReadOuterXml()));
                }
            });
        }

        protected override void ExecuteQueryReader(Connection Conn, string Mdx, RowsetReaderHandler Handler, bool isDrillthrough)
        {
            // Drillthrough and other queries take the same rowset path.
            ExecuteQueryRowsetReader(Conn, Mdx, Handler);
        }

        protected override void ExecuteQueryRowsetReader(Connection Conn, string Mdx, RowsetReaderHandler Handler)
        {
            Execute(Conn, Mdx, QueryTypes.Dax, null, cmd =>
            {
                using (var reader = cmd.ExecuteXmlReader())
                {
                    var rr = CreateRowsetQueryReader(Conn, reader);
                    rr.Handler = Handler;
                    rr.ReadAll();
                }
                return true;
            });
        }

        protected override void ExecuteDataReader(Connection Conn, string Mdx, Action<IDataReader> action)
        {
            // Every row is buffered into a DataTable first. OnBegin and OnEnd bracket the read, as
            // a streaming handler would get.
            var table = new RowsetDataTableReaderHandler();
            table.OnBegin();
            ExecuteQueryRowsetReader(Conn, Mdx, table);
            table.OnEnd();
            // The reader is disposed after the action, so the action must not keep it.
            using (var reader = table.Table.CreateDataReader())
                action(reader);
        }

        public override void ExecuteWriteback(Connection Conn, IEnumerable<CustomInstruction> Instructions)
        {
            // ToList builds every command text before anything is sent, so an error from
            // GetCommandText stops the writeback before BEGIN TRANSACTION.
            ExecuteWritebackStatements(Conn, Instructions.Select(instruction => GetCommandText(Conn, instruction)).ToList());
        }

        private void ExecuteWritebackStatements(Connection Conn, IEnumerable<string> statements)
        {
            // Each statement goes through ExecuteNonQuery on its own. If one throws, the loop
            // stops and COMMIT TRANSACTION is not sent.
            if (SupportsTransactions)
                ExecuteNonQuery(Conn, "BEGIN TRANSACTION");
            foreach (var mdx in statements)
                ExecuteNonQuery(Conn, mdx);
            if (SupportsTransactions)
                ExecuteNonQuery(Conn, "COMMIT TRANSACTION");
        }

        protected override void DoExecuteWritebackAsync(object args)
        {
            // Runs on a pool thread under the caller's identity; the outcome goes to the result.
            var ar = (AsyncMdxResult)args;
            try
            {
                // Impersonates only when a user is given. using allows a null resource, and the
                // scope ends before the result is completed.
                using (ar.User == null ? null : WindowsImpersonationScope.Impersonate(ar.User))
                {
                    ExecuteWritebackStatements(ar.Connection, ar.Mdx);
                }
                // A null exception marks the result as succeeded.
                ar.SetAsCompleted(null, false);
            }
            catch (Exception ex)
            {
                // The exception is stored in the result and not thrown on the pool thread, so the
                // caller sees it through the async result.
                ar.SetAsCompleted(ex, false);
            }
        }

        #endregion

        #region Exceptions

        protected override bool TryConvertException(Exception originalEx, out Exception newException)
        {
            // No conversion is done; the original exception is used.
            newException = null;
            return false;
        }

        protected override bool IsAdomdException(Exception ex)
        {
            // Counts as an ADOMD error when the exception is an XmlException, or when its type's
            // full name starts with the AdomdClient namespace, compared ordinally.
            return ex is XmlException || ex.GetType().FullName.StartsWith("Microsoft.AnalysisServices.AdomdClient.", StringComparison.Ordinal);
        }

        protected override bool TryGetExceptionErrorCodeImpl(Connection conn, Exception ex, out int errorCode)
        {
            // No error code is taken from the exception; 0 is returned with false.
            errorCode = 0;
            return false;
        }

        #endregion
    }
}
