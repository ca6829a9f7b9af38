/*
 * Serves OLAP metadata, query and writeback calls for client connections by mapping each client
 * Connection onto a connection from the loaded Config and forwarding the call to a DataEngine.
 * Most public methods follow the same steps. They map the connection, rewrite restrictions or
 * query text so database and cube names match the mapped target, and call the engine. Exceptions
 * are logged with the caller's name and rethrown. In Databases mode the database and cube are
 * looked up in the configured list, and catalog, cube and server listings are answered from that
 * list. In other modes the single server connection is copied and given the requested names.
 * Server and catalog rows are tagged with the proxied connection type.
 */
#region "Using directives"

using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;

using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Proxy.Connections;
using TalmeVio.Identity;
using TalmeVio.Xml.Serialization;

#endregion

namespace TalmeVio.Data.Proxy
{
    public class ProxyAccessor
    {
        /// <summary>
        /// _de and _rawde are the same engine object, used through two different interfaces.
        /// </summary>
        private readonly DataEngine _de;
        private readonly IRawDataEngine _rawde;
        private readonly TalmeVio.TalmeVioLogger _logger;


        /// <summary>
        /// This connection is used to collect schema information when establishing a new connection
        /// e.g. checking password required for the connection
        /// </summary>
        public ProxyAccessor()
        {
            // Config.Instance must already be loaded. Each accessor gets its own engine, built for
            // the current thread culture.
            this._de = Config.Instance.CreateDataEngine(CultureInfo.CurrentCulture);
            this._rawde = this._de;
            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
        }

        public ProxyInformation GetProxyInfo(Connection conn)
        {
            try
            {
                // The returned values come from the mapped connection, not from the caller's
                // request. Type is the integer value of the mapped connection's type.
                var xlconn = MapConnection(conn);
                var sv = this._rawde.GetServerVersionString(xlconn);

                return new ProxyInformation()
                {
                    Type = (int)xlconn.Type,
                    Server = xlconn.Server.Value,
                    Database = xlconn.Database.Value,
                    Cube = xlconn.Cube.Value,
                    ServerVersion = sv,
                    RequiresPassword = xlconn.RequiresPassword.Value
                };
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "Exception in {caller}", _logger.CallerName());
                throw;
            }
        }

        /// <summary>
        /// In Server mode any names can be mapped because they are simply copied onto the server
        /// connection. In every other mode both Database and Cube are needed for the lookup.
        /// </summary>
        private bool CanMapConnection(Connection conn)
        {
            if (Config.Instance.MultidimensionalServer.ServerMode == ServerModes.Server)
            {
                return true;
            }

            return conn.Database != null && conn.Cube != null;
        }

        public TalmeVio.Data.Connection MapConnection(TalmeVio.Data.Connection conn)
        {
            // Database and Cube must be non-null here because their Value is read directly.
            return MapConnection(conn.Database.Value, conn.Cube.Value, conn.SessionID, conn.UserID, conn.Password);
        }

        private TalmeVio.Data.Connection MapConnection(Connection conn)
        {
            return MapConnection(conn.Database, conn.Cube, conn.SessionID, conn.UserID, conn.Password);
        }

        protected virtual TalmeVio.Data.Connection MapConnection(
            string Database, 
            string Cube,
            string SessionID, 
            string UserID, 
            string Password)
        {
            // db and cub are set only in Databases mode; in every other mode they come back null.
            var rawconn = GetMappedConnection(Database, Cube, out var db, out var cub);

            var conn = new TalmeVio.Data.Connection();
            // A new connection is built from the template's XML, so the session, credential and
            // property changes below land on this object and not on the configured template.
            using (new UnknownElementReader(DefaultUnknownElementReader.ReadCustomXml))
                conn.Xml = rawconn.Xml;

            conn.SessionID = SessionID;

            // The caller's UserID and Password are applied only when the mapped connection
            // requires a password; otherwise they are ignored.
            if (conn.RequiresPassword.Value)
            {
                conn.UserID = UserID;
                conn.Password = Password;
            }

            // This needs a current HTTP context with a session. Identity properties are touched
            // only when the session holds an IdentityProviderUser.
            if (HttpContext.Current.Session["IdentityProviderUser"] is IdentityProviderUser ipu)
            {
                // db is null in Server mode, so the ?? true applies the effective user there. In
                // Databases mode the database's ApplyEffectiveUser flag decides. If the user is
                // not applied, any EffectiveUserName copied from the template is removed.
                if ((db?.ApplyEffectiveUser ?? true) && !string.IsNullOrEmpty(ipu.EffectiveUser))
                {
                    conn.Properties["EffectiveUserName"] = ipu.EffectiveUser;
                }
                else if (conn.Properties.ContainsKey("EffectiveUserName"))
                {
                    conn.Properties.Remove("EffectiveUserName");
                }
                // Roles follow the same rule as the effective user: they are applied when allowed
                // and non-empty, and otherwise any Roles value copied from the template is
                // removed.
                if ((db?.ApplyEffectiveRole ?? true) && !string.IsNullOrEmpty(ipu.EffectiveRole))
                {
                    conn.Properties["Roles"] = ipu.EffectiveRole;
                }
                else if (conn.Properties.ContainsKey("Roles"))
                {
                    conn.Properties.Remove("Roles");
                }
            }
            return conn;
        }

        private static TalmeVio.Data.Connection GetMappedConnection(string Database, string Cube)
        {
            return GetMappedConnection(Database, Cube, out var _, out var _);
        }

        private static TalmeVio.Data.Connection GetMappedConnection(
            string Database,
            string Cube,
            out MultidimensionalDatabase db,
            out Cube cub)
        {
            // In Databases mode the configured cube's own connection is returned, and the caller
            // copies it. A missing database or cube throws with the name that was asked for.
            if (Config.Instance.MultidimensionalServer.ServerMode == ServerModes.Databases)
            {
                db = Config.Instance.MultidimensionalServer.Databases[Database];
                if (db == null)
                    throw new Exception("Could not map the database " + Database);

                cub = db.Cubes[Cube];
                if (cub == null)
                    throw new Exception("Could not map the cube " + Cube);

                return cub.Connection;
            }
            else
            {
                db = null;
                cub = null;
                // In every mode other than Databases, the shared server connection is copied and
                // the requested names are set on the copy. For example, Database "Sales" and Cube
                // "C1" become the copy's Database and Cube values.
                TalmeVio.Data.Connection c = Config.Instance.MultidimensionalServer.ServerConnection;
                var conn = new TalmeVio.Data.Connection();
                using (new UnknownElementReader(DefaultUnknownElementReader.ReadCustomXml))
                    conn.Xml = c.Xml;

                conn.Database = new StringVariable(Database);
                conn.Cube = new StringVariable(Cube);
                return conn;
            }
        }

        /// <summary>
        /// Rewrites the positional restrictions in place, in the caller's array. Slot 0 gets the
        /// mapped database name and slot 2 the mapped cube name, but only when the slot exists and
        /// is non-null, so an unrestricted slot stays unrestricted. For example, {"Sales", null,
        /// "C1"} mapped to SalesDb and Cube1 becomes {"SalesDb", null, "Cube1"}.
        /// </summary>
        private void UpdateRestrictions(TalmeVio.Data.Connection Conn, object[] restrictions)
        {
            if (restrictions == null)
                return;

            if (restrictions.Length > 0 && restrictions[0] != null)
                restrictions[0] = Conn.Database.Value;

            if (restrictions.Length > 2 && restrictions[2] != null)
                restrictions[2] = Conn.Cube.Value;

        }

        /// <summary>
        /// Tuples cannot be changed, so each DatabaseID or CATALOG_NAME entry is replaced by a new
        /// tuple carrying the mapped database name. Cube entries are left as they are.
        /// </summary>
        private void UpdateRestrictions(TalmeVio.Data.Connection Conn, System.Tuple<string, object>[] restrictions)
        {
            for (int i = 0; i < restrictions.Length; ++i)
            {
                var restr = restrictions[i].Item1;
                if (restr == "DatabaseID" || restr == "CATALOG_NAME")
                {
                    restrictions[i] = System.Tuple.Create(restrictions[i].Item1, (object)Conn.Database.Value);
                }
            }
        }

        private string UpdateQuery(TalmeVio.Data.Connection Conn, string Mdx)
        {
            // Every occurrence of the placeholder becomes the mapped cube name. For example,
            // SELECT FROM [__xl3_dataproxy_cubename__] becomes SELECT FROM [Cube1].
            return Mdx.Replace("__xl3_dataproxy_cubename__", Conn.Cube.Value);
        }

        public void CloseConnections(bool keepSessions)
        {
            try
            {
                // Closes the connections held by this accessor's own engine instance.
                this._de.CloseConnections();
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "Exception in {caller}", _logger.CallerName());
                throw;
            }
        }

        public void CloseConnections(bool keepServerSessions, bool keepClientSessions)
        {
            try
            {
                this._de.CloseConnections();
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "Exception in {caller}", _logger.CallerName());
                throw;
            }
        }

        public void CloseConnection(Connection Conn, bool keepSessions)
        {
            try
            {
                // A request with no Server, Database or Cube, as judged by IsNullOrEmpty, returns
                // without contacting the engine.
                if (Conn.Server.IsNullOrEmpty() ||
                    Conn.Database.IsNullOrEmpty() ||
                    Conn.Cube.IsNullOrEmpty())
                {
                    return;
                }

                // The connection is mapped first, so the engine is asked to close the mapped
                // target rather than the caller's raw names.
                this._de.CloseConnection(MapConnection(Conn));
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "Exception in {caller}", _logger.CallerName());
                throw;
            }
        }

        #region "Calls to DataEngine"

        public System.String GetServerVersionString(Connection Conn)
        {
            try
            {
                if (!CanMapConnection(Conn))
                {
                    return "0.0.0.0";
                }

                return this._rawde.GetServerVersionString(MapConnection(Conn));
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "Exception in {caller}", _logger.CallerName());
                throw;
            }
        }

        public System.Boolean GetProviderSupportsProp(Connection Conn, System.String Prop)
        {
            try
            {
                var conn = MapConnection(Conn);
                return this._de.GetProviderSupportsProp(conn, Prop);
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "Exception in {caller}", _logger.CallerName());
                throw;
            }
        }

        public List<Dictionary<string, string>> RetrieveOlapRowset(Connection Conn, System.Guid Schema, object[] Restrictions)
        {
            try
            {
                // In Databases mode the catalog and cube schemas are answered from the
                // configuration instead of from a single server.
                if (Config.Instance.MultidimensionalServer.ServerMode == ServerModes.Databases)
                {
                    if (Schema == Schemas.Catalogs)
                    {
                        var list = new List<Dictionary<string, string>>();
                        // Each configured database gives one row with its name as CATALOG_NAME and
                        // null description, modified date and roles.
                        foreach (var db in Config.Instance.MultidimensionalServer.Databases)
                        {
                            var row = new Dictionary<string, string>();
                            row["CATALOG_NAME"] = db.Name;
                            row["DESCRIPTION"] = null;
                            row["DATE_MODIFIED"] = null;
                            row["ROLES"] = null;
                            list.Add(row);
                        }
                        return list;
                    }
                    else if (Schema == Schemas.Cubes)
                    {
                        var list = new List<Dictionary<string, string>>();
                        // Conn.Database must name a configured database; its cubes are listed one
                        // by one.
                        foreach (var cube in Config.Instance.MultidimensionalServer.Databases[Conn.Database].Cubes)
                        {
                            var cubeconn = new Connection()
                            {
                                Server = Conn.Server,
                                Database = Conn.Database,
                                Cube = cube.Name
                            };
                            var cubedataconn = MapConnection(cubeconn);
                            UpdateRestrictions(cubedataconn, Restrictions);
                            try
                            {
                                // Cube properties come from the engine. The catalog name, cube
                                // name and caption are then overwritten with the configured names.
                                // A cube that fails is logged and left out, so the rest of the
                                // list is still returned.
                                var row = this._de.GetCubeProps(cubedataconn);
                                row["CATALOG_NAME"] = cubeconn.Database;
                                row["CUBE_NAME"] = cubeconn.Cube;
                                row["CUBE_CAPTION"] = cubeconn.Cube;
                                list.Add(row);
                            }
                            catch (Exception ex)
                            {
                                this._logger.Error(ex, "Could not connect to {server} {database} {cube}", cubeconn.Server, cubeconn.Database, cubeconn.Cube);
                            }
                        }
                        return list;
                    }
                }

                // For all other schemas and modes the request is forwarded after mapping, and
                // server and catalog rows are then tagged.
                var conn = MapConnection(Conn);
                UpdateRestrictions(conn, Restrictions);
                var rowset = this._rawde.RetrieveOlapRowset(conn, Schema, Restrictions);
                FixMetadata(Conn, Schema, rowset);
                return rowset;
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "Exception in {caller}", _logger.CallerName());
                throw;
            }
        }

        /// <summary>
        /// Retrieves a query result set that contains data from a specified data source and schema. 
        /// </summary>
        /// <param name="Schema">The type of schema to request.</param>
        /// <param name="Restrictions">
        /// A criteria that is used to limit the amount of schema information that is returned.
        /// </param>
        public List<Dictionary<string, string>> RetrieveOlapRowsetStringSchema(Connection Conn, string Schema, params Tuple<string, object>[] Restrictions)
        {
            try
            {
                // This overload takes the schema by name and its restrictions as name/value pairs.
                // No metadata tagging is applied to the result.
                var conn = MapConnection(Conn);
                UpdateRestrictions(conn, Restrictions);
                return this._rawde.RetrieveOlapRowset(conn, Schema, Restrictions);
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "Exception in {caller}", _logger.CallerName());
                throw;
            }
        }

        /// <summary>
        /// Only the Server and Catalogs schemas are changed: each of their rows gets
        /// XL3_PROXY_TO_TYPE, and other schemas are returned untouched.
        /// </summary>
        private void FixMetadata(Connection Conn, Guid Schema, List<Dictionary<string, string>> Rowset)
        {
            if (Schema == Schemas.Server)
            {
                FixMetadataList(Conn, Rowset, FixServerMetadata);
            }
            else if (Schema == Schemas.Catalogs)
            {
                FixMetadataList(Conn, Rowset, FixCatalogMetadata);
            }
        }

        /// <summary>
        /// Tags a single row for the Server and Catalogs schemas. It is used by RetrieveOlapRow,
        /// and subclasses can override it to change per-row fixes.
        /// </summary>
        protected virtual void FixMetadata(Connection Conn, Guid Schema, Dictionary<string, string> Row)
        {
            if (Schema == Schemas.Server)
            {
                FixServerMetadata(Conn, Row);
            }
            else if (Schema == Schemas.Catalogs)
            {
                FixServerMetadata(Conn, Row);
            }
        }

        /// <summary>
        /// Applies update to each row in place; the list itself is not replaced.
        /// </summary>
        protected void FixMetadataList(Connection Conn, List<Dictionary<string, string>> Rowset, Action<Connection, Dictionary<string, string>> update)
        {
            foreach (var row in Rowset)
            {
                update.Invoke(Conn, row);
            }
        }

        private void FixServerMetadata(Connection Conn, Dictionary<string, string> Row)
        {
            // Sets the proxied connection type, formatted by GetServerConnectionType.
            Row["XL3_PROXY_TO_TYPE"] = GetServerConnectionType();
        }

        private void FixCatalogMetadata(Connection Conn, Dictionary<string, string> Row)
        {
            Row["XL3_PROXY_TO_TYPE"] = GetServerConnectionType();
        }

        private string GetServerConnectionType()
        {
            // Outside Server mode there is no single configured connection, so the tag is an empty
            // string.
            if (Config.Instance.MultidimensionalServer.ServerMode != ServerModes.Server)
            {
                return "";
            }

            // The enum's integer value is written with invariant culture; for example, a type
            // value of 3 gives "3".
            return ((int)Config.Instance.MultidimensionalServer.ServerConnection.Type).ToString(CultureInfo.InvariantCulture);
        }

        public Dictionary<string, string> RetrieveOlapRow(Connection Conn, Guid Schema, object[] Restrictions)
        {
            try
            {
                // With no database or cube in Databases mode, there is no single connection to
                // map, so a summary row for all configured cubes is returned instead.
                if (Schema == Schemas.Server && Config.Instance.MultidimensionalServer.ServerMode == ServerModes.Databases)
                {
                    if (Conn.Database == null || Conn.Cube == null)
                    {
                        return GetMultiDatabaseServerInfo();
                    }
                }

                var conn = MapConnection(Conn);
                Dictionary<string, string> row;
                if (Schema == Schemas.Server)
                {
                    // Server properties come from the engine's dedicated call, and the
                    // restrictions are not used for this schema.
                    row = this._de.GetServerProps(conn);
                }
                else
                {
                    UpdateRestrictions(conn, Restrictions);
                    row = this._rawde.RetrieveOlapRow(conn, Schema, Restrictions);
                }
                FixMetadata(Conn, Schema, row);
                return row;
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "Exception in {caller}", _logger.CallerName());
                throw;
            }
        }

        /// <summary>
        /// Asks for the server type behind each configured cube connection and counts any failure
        /// as Unknown. A type is reported only when every answer agrees. For example, {A, A} gives
        /// A, {A, A, Unknown} gives Unknown, and no cubes at all gives Unknown.
        /// </summary>
        private Dictionary<string, string> GetMultiDatabaseServerInfo()
        {
            var type = ServerTypes.Unknown;
            var serverTypes = Config.Instance.MultidimensionalServer.Databases
                .SelectMany(db => db.Cubes, (db, cub) => cub.Connection)
                .Select(conn => 
                { 
                    try
                    {
                        return this._de.GetServerType(conn);
                    }
                    catch
                    {
                        return ServerTypes.Unknown;
                    }
                })
                .ToArray();

            if (serverTypes.Any())
            {
                var targetType = serverTypes[0];
                if (serverTypes.All(st => st == targetType))
                {
                    type = targetType;
                }
            }

            // XL3_NAME is fixed and XL3_TYPE holds the agreed type as an invariant-culture
            // integer.
            var result = new Dictionary<string, string>() {
                { "XL3_NAME", "Proxy Server"},
                { "XL3_TYPE", ((int)type).ToString(CultureInfo.InvariantCulture)}
            };

            return result;
        }

        /// <summary>
        /// Retrieves a set of child dimension members from an OLAP dimension, as described by the parent unique name.
        /// </summary>
        /// <param name="UniqueName">The unique name of the parent member for which to retrieve a list of descendant members.</param>
        public List<Dictionary<string, string>> GetMemberChildren(Connection Conn, string UniqueName)
        {
            try
            {
                // UniqueName is forwarded as given; unlike query text, it gets no cube-name
                // substitution.
                return this._de.GetMemberChildren(MapConnection(Conn), UniqueName);
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "Exception in {caller}", _logger.CallerName());
                throw;
            }
        }

        /// <summary>
        /// Retrieves a set of child dimension members from an OLAP dimension, as described by the parent unique name.
        /// </summary>
        /// <param name="UniqueName">The unique name of the parent member for which to retrieve a list of descendant members.</param>
        /// <param name="start">The starting ordinal.</param>
        /// <param name="count">The number of ordinals to retrieve. -1 will return all remaining ordinals.</param>
        public List<Dictionary<string, string>> GetMemberChildrenFromRange(Connection Conn, string UniqueName, long start, long count)
        {
            try
            {
                // start and count are passed to the engine unchanged.
                return this._de.GetMemberChildren(MapConnection(Conn), UniqueName, start, count);
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "Exception in {caller}", _logger.CallerName());
                throw;
            }
        }

        /// <summary>
        /// Retrieves an OLE DB for OLAP cube all member list at a specified level that is described by a unique name.
        /// </summary>
        /// <param name="UniqueName">The unique name of the level for which to retrieve member information.</param>
        public List<Dictionary<string, string>> GetLevelMembers(Connection Conn, string UniqueName)
        {
            try
            {
                // Only the connection is mapped; the level name passes through unchanged.
                return this._de.GetLevelMembers(MapConnection(Conn), UniqueName);
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "Exception in {caller}", _logger.CallerName());
                throw;
            }
        }

        /// <summary>
        /// Retrieves an OLE DB for OLAP cube all member list at a specified level that is described by a unique name.
        /// </summary>
        /// <param name="UniqueName">The unique name of the level for which to retrieve member information.</param>
        /// <param name="start">The starting ordinal.</param>
        /// <param name="count">The number of ordinals to retrieve. -1 will return all remaining ordinals.</param>
        public List<Dictionary<string, string>> GetLevelMembersFromRange(Connection Conn, string UniqueName, long start, long count)
        {
            try
            {
                return this._de.GetLevelMembers(MapConnection(Conn), UniqueName, start, count);
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "Exception in {caller}", _logger.CallerName());
                throw;
            }
        }

        /// <summary>
        /// Retrieves level members for a specified level and hierarchy in a cube dimension.
        /// </summary>
        /// <param name="Hierarchy">The unique name of a dimension hierarchy.</param>
        /// <param name="LevelNumber">A dimension level number.</param>
        public List<Dictionary<string, string>> GetLevelMembersFromHierarchyAndLevelNumber(Connection Conn, string Hierarchy, int LevelNumber)
        {
            try
            {
                // Hierarchy and LevelNumber are forwarded without any rewriting.
                return this._de.GetLevelMembers(MapConnection(Conn), Hierarchy, LevelNumber);
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "Exception in {caller}", _logger.CallerName());
                throw;
            }
        }

        public Int32 ExecuteNonQuery(Connection Conn, string Mdx)
        {
            try
            {
                var conn = MapConnection(Conn);
                // The placeholder is replaced before execution, so the query runs against the
                // mapped cube name.
                Mdx = UpdateQuery(conn, Mdx);
                var result = this._rawde.ExecuteNonQuery(conn, Mdx);
                // A null or non-Int32 result from the engine is reported as 0.
                return (result as Int32?) ?? 0;
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "Exception in {caller}", _logger.CallerName());
                throw;
            }
        }

        /// <summary>
        /// Executes a query that returns a cube.
        /// </summary>
        public Stream ExecuteQueryReader(Connection Conn, string Mdx)
        {
            try
            {
                var conn = MapConnection(Conn);
                Mdx = UpdateQuery(conn, Mdx);
                // The engine's stream is returned as it is, after the placeholder has been
                // replaced.
                return this._rawde.ExecuteQueryReader(conn, Mdx);
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "Exception in {caller}", _logger.CallerName());
                throw;
            }
        }

        /// <summary>
        /// Executes a query that returns cells.
        /// </summary>
        public CellsetWcf ExecuteQueryCellset(Connection Conn, string Mdx)
        {
            try
            {
                var reader = new CellsetWcf();
                var conn = MapConnection(Conn);
                Mdx = UpdateQuery(conn, Mdx);
                // The CellsetWcf is given to the engine as the reader to fill, and it is returned
                // once execution completes.
                this._de.ExecuteQueryReader(conn, new Data.AnalysisServices.MdxInstruction(Mdx), reader);
                return reader;
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "Exception in {caller}", _logger.CallerName());
                throw;
            }
        }

        /// <summary>
        /// Executes a query that returns a rowset.
        /// </summary>
        public Stream ExecuteQueryRowsetReader(Connection Conn, string Mdx)
        {
            try
            {
                var conn = MapConnection(Conn);
                Mdx = UpdateQuery(conn, Mdx);
                return this._rawde.ExecuteQueryRowsetReader(conn, Mdx);
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "Exception in {caller}", _logger.CallerName());
                throw;
            }
        }

        /// <summary>
        /// Executes a query that returns a rowset.
        /// </summary>
        public RowsetWcf ExecuteQueryRowset(Connection Conn, string Mdx)
        {
            try
            {
                var reader = new RowsetWcf();
                // The engine writes through the RowsetReader adapter, which fills the RowsetWcf
                // that is returned.
                var handler = new RowsetReader()
                {
                    Rowset = reader
                };
                var conn = MapConnection(Conn);
                Mdx = UpdateQuery(conn, Mdx);
                this._de.ExecuteQueryReader(conn, new Data.AnalysisServices.MdxInstruction(Mdx), handler);
                return reader;
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "Exception in {caller}", _logger.CallerName());
                throw;
            }
        }

        /// <summary>
        /// Executes a Writeback.
        /// </summary>
        /// <param name="Instructions">The writeback instructions, each an MDX instruction.</param>
        public void ExecuteWriteback(Connection Conn, IEnumerable<CustomInstruction> Instructions)
        {
            try
            {
                var conn = MapConnection(Conn);
                // Cast and Select are deferred, so each instruction is checked and rewritten only
                // when the engine enumerates the sequence. An instruction that is not an
                // MdxInstruction throws InvalidCastException at that point.
                var newInst = Instructions
                    .Cast<MdxInstruction>()
                    .Select(inst => new MdxInstruction(UpdateQuery(conn, inst.Mdx)));
                this._de.ExecuteWriteback(conn, newInst);
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "Exception in {caller}", _logger.CallerName());
                throw;
            }
        }

        public void Dispose()
        {
        }

        public bool Test()
        {
            // Returns true without touching the engine or the configuration.
            return true;
        }

        #endregion
    }
}
