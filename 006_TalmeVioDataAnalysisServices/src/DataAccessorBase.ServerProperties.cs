using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.Cache;
using TalmeVio.Data.Mdx;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Identity;

namespace TalmeVio.Data.AnalysisServices
{
    /// <summary>
    /// Abstract version of an Analysis Accessor
    /// </summary>
    public abstract partial class DataAccessorBase : AccessorBase, IDataAccessor, IRelationalAccessor
    {
        /// <summary>
        /// Closes the connections, optionally keeping the server and/or client sessions.
        /// </summary>
        protected abstract void CloseConnections(bool keepServerSessions, bool keepClientSessions);

        /// <summary>
        /// Closes the connection, optionally keeping its sessions.
        /// </summary>
        protected abstract void CloseConnection(Connection Conn, bool keepSessions);

        protected bool IsSessionExpiredException(Connection conn, Exception connEx, SessionConnection sessionConnection)
        {
            if (IsSessionExpiredExceptionImpl(conn, connEx, sessionConnection))
                return true;

            // The exception chain is walked recursively, so a session-expired message at any depth
            // of InnerException counts; recursion stops when InnerException is null.
            return connEx.InnerException != null && IsSessionExpiredException(conn, connEx.InnerException, sessionConnection);
        }

        protected virtual bool IsSessionExpiredExceptionImpl(Connection conn, Exception connEx, SessionConnection sessionConnection)
        {
            // Without a session ID there is no session that could have expired, so nothing is
            // treated as a session expiry.
            if (sessionConnection == null || string.IsNullOrEmpty(sessionConnection.AdomdSessionID))
                return false;

            // Matching is loose: any message that mentions the session ID, the word "session" at
            // all, or equals "The handle is invalid" is treated as expiry, so unrelated errors
            // with those words also trigger session handling.
            if (connEx.Message.Contains(sessionConnection.AdomdSessionID, StringComparison.CurrentCultureIgnoreCase)
                || connEx.Message.Equals("The handle is invalid", StringComparison.CurrentCultureIgnoreCase)
                || connEx.Message.Contains("session", StringComparison.CurrentCultureIgnoreCase)
                )
                return true;

            // Only a server whose version is already cached is checked here; this path never
            // queries the server for its version, so it cannot fail or block while handling
            // another exception.
            ServerInfo serverInfo;
            // A refused connection counts as session expiry only when the cached version maps this
            // session to the MondrianXMLA type.
            if (KnownServers.TryGetValue(sessionConnection.GetServerKey(), out serverInfo)
                && serverInfo.Version != null
                && GetServerType(sessionConnection, serverInfo.Version) == ServerTypes.Mondrian
                && connEx.Message.Contains("No connection could be made because the target machine actively refused it", StringComparison.CurrentCultureIgnoreCase)
                )
                return true;


            return false;
        }

        /// <summary>
        /// Closes all connections and sessions
        /// </summary>
        public void CloseConnections()
        {
            CloseConnections(false);
        }

        /// <summary>
        /// Closes the connections and the sessions on the server, keeping the client sessions.
        /// </summary>
        public void CloseConnectionsOnServer()
        {
            CloseConnections(false, true);
        }

        protected void CloseConnections(bool keepSessions)
        {
            // The same flag is used for server and client sessions, so passing false closes both.
            CloseConnections(keepSessions, keepSessions);
        }

        /// <summary>
        /// Closes the connections and session from the pool
        /// Depending on the <c>KeepOpen</c> and <c>KeepSession</c> settings
        /// </summary>
        public void CheckAndCloseConnections()
        {
            // When KeepOpen is set nothing is closed; otherwise sessions survive only if
            // KeepSession is set.
            if (!KeepOpen)
                CloseConnections(KeepSession);
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        /// <param name="Conn">The connection.</param>
        public void CloseConnection(Connection Conn)
        {
            CloseConnection(Conn, false);
        }

        internal ServerTypes GetServerType(Connection Conn)
        {
            // This can query the server for its version, which throws ConnectionException when the
            // server is unavailable.
            return GetServerType(Conn, GetServerVersion(Conn));
        }

        /// <summary>
        /// Gets the Server Type.
        /// </summary>
        /// <param name="Conn">The connection.</param>
        /// <param name="v">The server version.</param>
        /// <returns></returns>
        public ServerTypes GetServerType(Connection Conn, Version v)
        {
            // The connection type goes through the virtual hook so subclasses can change which
            // server type a connection maps to.
            ConnectionType type = GetServerConnectionType(Conn);
            return GetServerType(type, v);
        }

        /// <summary>
        /// Will allow a subclass to override the usual behaviour of returning
        /// <c>Conn.Type</c> 
        /// </summary>
        protected virtual ConnectionType GetServerConnectionType(Connection Conn)
        {
            return Conn.Type;
        }

        /// <summary>
        /// Gets the type of the server.
        /// </summary>
        /// <param name="connType">The type of the connection.</param>
        /// <param name="v">The server version, used when the connection type is not recognised.</param>
        /// <returns>The server type required to interact with the connection.</returns>
        internal ServerTypes GetServerType(ConnectionType connType, Version v)
        {
            // An explicit connection type always wins; the version is read only for types not
            // listed here.
            switch (connType)
            {
                case ConnectionType.SapBW:
                    return ServerTypes.EssbaseRest;
                case ConnectionType.ISOLAPUtil:
                    return ServerTypes.OLE;
                case ConnectionType.DirectQueryAdoXmlaUnsecure:
                    return ServerTypes.DirectQueryXMLA;
                case ConnectionType.MondrianXmlaUnsecure:
                    return ServerTypes.MondrianXmlaUnsecure;
                case ConnectionType.AdomdNet:
                    return ServerTypes.SicsOLEDB;
                case ConnectionType.AdoXmlaUnsecure:
                case ConnectionType.AdoXmlaSSO:
                case ConnectionType.AdoXmlaKerberos:
                    return ServerTypes.AS2008;
                case ConnectionType.XmlaUnsecure:
                case ConnectionType.TalmeVioRemoting:
                    return ServerTypes.Unknown;
                case ConnectionType.Mdds:
                    return ServerTypes.MDDSXMLA;
                case ConnectionType.Dummy:
                case ConnectionType.DummyLocked:
                    return ServerTypes.Dummy;
                case ConnectionType.BWDM:
                    return ServerTypes.BWDM;
                case ConnectionType.Mock:
                    return ServerTypes.Mock;
                case ConnectionType.MockSpreadLocked:
                    return ServerTypes.MockSpreadLocked;
                case ConnectionType.Thinktank:
                    return ServerTypes.Thinktank;
                case ConnectionType.AdoNetUnsecure:
                    return ServerTypes.AdoNetUnsecure;
                case ConnectionType.AdoNetWindows:
                    return ServerTypes.AdoNetWindows;
                case ConnectionType.AdoXmlaWindows:
                    return ServerTypes.AdoXmlaWindows;
                case ConnectionType.AdoMdWindows:
                    return ServerTypes.AdoMdWindows;
                case ConnectionType.PowerBiCloudXmla:
                    return ServerTypes.PowerBiXmla;
                case ConnectionType.AacAdoXmlaUnsecure:
                    return ServerTypes.AacAdoXmlaUnsecure;
                case ConnectionType.BpcAdoXmlaUnsecure:
                    return ServerTypes.BpcAdoXmlaUnsecure;
                case ConnectionType.LocalDevelopment:
                case ConnectionType.LocalDevelopmentLocked:
                    return ServerTypes.LocalDevelopment;
                case ConnectionType.PowerBiABFAdsUserAccessTokenXmla:
                    return ServerTypes.PowerBiABFAdsUserAccessTokenXmla;
                case ConnectionType.BigQuery:
                    return ServerTypes.BigQuery;
                case ConnectionType.SnowflakeXmla:
                    return ServerTypes.SnowflakeXmla;
                case ConnectionType.BigQueryWindows:
                    return ServerTypes.BigQueryWindows;
                case ConnectionType.DatabricksXmla:
                    return ServerTypes.DatabricksXmla;

                default:
                    // A connection type named as a server type is that server (the pivot engine,
                    // icCube, Jedox, TM1…); the others go by version.
                    if (System.Enum.TryParse(connType.ToString(), out ServerTypes named))
                        return named;
                    // Only major versions 8 and 9 map to a specific type, for example version 9.0
                    // gives MondrianXMLA4. Every other version, including 10 to 14, gives Unknown.
                    switch (v.Major)
                    {
                        case 8:
                            return ServerTypes.Mondrian;
                        case 9:
                            return ServerTypes.MondrianXMLA4;
                        case 10:
                        case 11:
                        case 12:
                        case 13:
                        case 14:
                            return ServerTypes.Unknown;
                        default:
                            return ServerTypes.Unknown;
                    }
            }
        }

        /// <summary>
        /// Gets the server props.
        /// </summary>
        /// <param name="Conn">The connection.</param>
        /// <returns></returns>
        public virtual Dictionary<string, string> GetServerProps(Connection Conn)
        {
            var rv = CreateMetadataDictionary();
            // The value is the numeric enum value as an invariant-culture string, so it does not
            // depend on the current culture.
            rv["XL3_TYPE"] = ((int)GetServerType(Conn)).ToString(CultureInfo.InvariantCulture);
            return rv;
        }

        /// <summary>
        /// Gets the server prop.
        /// </summary>
        /// <param name="Conn">The connection.</param>
        /// <param name="Prop">The prop.</param>
        /// <returns></returns>
        public virtual string GetServerProp(Connection Conn, string Prop)
        {
            // The lookup uses the indexer, so asking for a property that GetServerProps did not
            // add throws instead of returning null.
            return GetServerProps(Conn)[Prop];
        }

        /// <summary>
        /// Get the version of the server the connection is pointed at.
        /// </summary>
        /// <param name="Conn">The connection.</param>
        /// <returns></returns>
        public virtual Version GetServerVersion(Connection Conn)
        {
            // Versions are cached per server key in KnownServers, so all connections with the same
            // key share one version lookup.
            string serverKey = GetServerVersionKey(Conn);
            ServerInfo si;

            if (!KnownServers.TryGetValue(serverKey, out si) || si.Version == null)
            {
                // Ensure it exists at least once, so none of the bits of code below need a null check.
                si = si ?? KnownServers.GetOrAdd(serverKey, new ServerInfo());

                // Checked again after GetOrAdd because an entry found in the cache may already
                // have a version.
                if (si.Version == null)
                {
                    Exception ex;
                    // A server already known to be down fails fast with ConnectionException before
                    // any connection is attempted.
                    if (!_UserCache.IsServerOK(Conn, out ex)) throw new ConnectionException("The connection to the server is unavailable.", ex);
                    
                    string versionString;
                    try
                    {
                        // The version query runs while connections are locked.
                        using (LockConnections())
                        {
                            if (UseServerConnectionForVersionString)
                            {
                                // By default a less specific connection to the same server is used
                                // for the version query; it is disposed straight after.
                                using (var conn = GetLessSpecificConnection(Conn, true, true, true))
                                {
                                    versionString = GetServerVersionString(conn.Connection);
                                }
                            }
                            else
                            {
                                versionString = GetServerVersionString(Conn);
                            }
                        }
                    }
                    catch (ConnectionException cex)
                    {
                        // A failed version query sets the server state to Unknown before the
                        // exception is rethrown, so later calls can check the server again.
                        _UserCache.SetServerState(Conn, ServerStates.Unknown, cex);
                        throw;
                    }
                    if (!Version.TryParse(versionString, out var v))
                    {
                        v = new Version(1, 0, 0, 0);
                    }

                    // The version is written only after success, so a failed query leaves Version
                    // null and the next call tries again.
                    si.Version = v;
                }
            }

            return si.Version;
        }

        protected virtual string GetServerVersionKey(Connection Conn)
        {
            return Conn.GetServerKey();
        }

        /// <summary>
        /// Subclasses return false to read the version through the caller's own connection instead.
        /// </summary>
        protected virtual bool UseServerConnectionForVersionString { get { return true; } }
        /// <summary>
        /// Queries provider properties, returning true if supported.
        /// Used during report rebuilding to eliminate issues if the target doesn't support that type.
        /// </summary>
        public bool GetProviderSupportsProp(Connection Conn, string Property)
        {
            string newProperty;
            // Some feature names map to the rowset column that shows the feature; for example
            // MEASUREGROUP_SUPPORT is answered by checking for MEASUREGROUP_NAME.
            switch (Property)
            {
                case "ATTRIBUTE_HIERARCHY_SUPPORT":
                    newProperty = "HIERARCHY_ORIGIN"; break;
                case "DISPLAY_FOLDER_SUPPORT":
                    newProperty = "HIERARCHY_DISPLAY_FOLDER"; break;
                case "MEASUREGROUP_SUPPORT":
                    newProperty = "MEASUREGROUP_NAME"; break;
                case "SPREADING_METHODS":
                    // Spreading methods are always reported as unsupported, whatever the server.
                    return false;
                default:
                    newProperty = Property; break;
            }

            return (ProviderSupportsRowsetProperty(GetServerType(Conn), newProperty));
        }

        /// <summary>
        /// Gets a provider-specific property value.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Property">The property name</param>
        /// <returns></returns>
        public virtual string GetProviderProp(Connection Conn, string Property)
        {
            switch (Property)
            {
                // Both the mask and the flags return the same value, "8".
                case "WRITEABLE_DISPINFO_MASK":
                case "WRITEABLE_DISPINFO_FLAGS":
                    return 8.ToString(CultureInfo.InvariantCulture);
                case "UPDATEABLE_HOLD_MASK":
                    return "0";
            }
            // Any other property throws; subclasses must override to support more names.
            throw new NotImplementedException();
        }


        /// <summary>
        /// Gets the security token endpoint for the connection.
        /// </summary>
        /// <param name="Conn">The connection.</param>
        /// <returns>The relevant security token endpoint, if appropriate for the accessor and connection</returns>
        public virtual string GetSecurityTokenEndpoint(Connection Conn)
        {
            return null;
        }

        /// <summary>
        /// Gets the security token resource for the connection.
        /// </summary>
        /// <param name="Conn">The connection.</param>
        /// <returns>The relevant security token resource, if appropriate for the accessor and connection</returns>
        public virtual string GetSecurityTokenResource(Connection Conn)
        {
            return null;
        }

        /// <inheritdoc />
        public virtual IOAuthConfiguration GetOAuthConfig(Connection Conn)
        {
            return null;
        }

        /// <inheritdoc />
        public virtual OpenIdConnectConfiguration GetOidcConfig(Connection Conn)
        {
            return null;
        }

        public virtual UserInformation GetUserInformation(Connection Conn)
        {
            return new UserInformation();
        }

        /// <inheritdoc/>
        public virtual UserAuthenticationConfiguration GetUserAuthenticationConfig(Connection Conn)
        {
            return new UserAuthenticationConfiguration(false, null);
        }

        /// <summary>
        /// Queries connection properties, returning true if supported.
        /// Used during report rebuilding to eliminate issues if the target doesn't support that type.
        /// </summary>
        /// <param name="Conn"></param>
        /// <param name="Property"></param>
        /// <returns></returns>
        public virtual bool GetConnectionSupportsProp(Connection Conn, string Property)
        {
            ConnectionType type = GetServerConnectionType(Conn);
            switch (Property)
            {
                case "SESSION_CALCS":
                    // The property is read with Convert.ToInt32, so a tabular database with
                    // XL3_TABULAR_MODE 3 has no session calculations even though it is Analysis
                    // Services.
                    if (type.IsAnalysisServices() && (GetServerMode(Conn) == ServerMode.Tabular) && Convert.ToInt32(GetDatabaseProp(Conn, "XL3_TABULAR_MODE")) == 3)
                    {
                        return false;
                    }
                    return (type.IsAnalysisServices()
                    || type == ConnectionType.BpcAdoXmlaUnsecure
                    || type == ConnectionType.DatabricksXmla
                    || type.IsTalmeVioMultidimensional());
                case "DAX_VAR":
                    return ((type.IsAnalysisServices()) && (GetServerMode(Conn) == ServerMode.Tabular) && (DaxSupportsVar(Conn)));
                case "CALC_MEM_IN_AGG":
                        // Calculated members in aggregates are allowed everywhere except on
                        // Analysis Services in tabular mode.
                        return !((type.IsAnalysisServices()) && (GetServerMode(Conn) == ServerMode.Tabular));
                case "WRITEBACK_BATCH_COMMENT":
                    return (Conn.WritebackType == ConnectionWritebackType.Relational);
            }
            // Any unrecognised property is reported as unsupported.
            return (false);
        }

        /// <summary>
        /// Initialises a <see cref="Report"/> with the supplied connection information
        /// </summary>
        /// <param name="Conn">A <see cref="Connection" /></param>
        /// <returns>A <see cref="Report" /></returns>
        public Report BuildReport(Connection Conn)
        {
            var Rep = new Report();
            Rep.Connection = Conn;
            ServerTypes serverType = (GetServerType(Conn));

            List<Dictionary<string, string>> Hiers = GetHierarchies(Conn);
            // A new report puts every visible hierarchy on the column axis.
            var axis = Rep.Axes[Axes.Columns];
            foreach (Dictionary<string, string> hierRowSet in Hiers)
            {
                var newD = new Dimension();
                newD.UniqueName = hierRowSet[Properties.Hierarchy.UniqueName];
                SetDimensionProps(Conn, newD, hierRowSet, serverType);
                axis.Dimensions.Add(newD);
            }

            // Report properties are rebuilt only after all dimensions are added.
            RebuildReportProps(Rep);
            return Rep;
        }

        /// <inheritdoc />
        public List<Dictionary<string, string>> GetNamedSets(Connection Conn, string HierarchyUniqueName)
        {
            return GetNamedSets(Conn).Where(set =>
            {
                // Sets with no DIMENSIONS value never match, so they are left out instead of
                // causing an error.
                string dims = set["DIMENSIONS"];
                return !string.IsNullOrEmpty(dims) && FixHierarchyNameInternal(dims) == HierarchyUniqueName;
            }).ToList();
        }

        /// <inheritdoc />
        public List<Dictionary<string, string>> GetNamedSets(Connection Conn)
        {
            // The trailing number is passed through to the rowset reader unchanged; each schema
            // here uses its own value.
            return GetOlapRowset(Conn, Schemas.Sets, Properties.Set.Name, 3);
        }

        /// <inheritdoc />
        public Dictionary<string, string> GetNamedSetProps(Connection Conn, string UniqueName)
        {
            return GetOlapProps(Conn, Schemas.Sets, UniqueName, 3);
        }

        /// <inheritdoc />
        public virtual string GetNamedSetProp(Connection Conn, string UniqueName, string Prop)
        {
            return GetOlapProp(Conn, Schemas.Sets, UniqueName, 3, Prop);
        }

        /// <inheritdoc />
        public string[] GetSetDimensionality(Connection Conn, SelectionItem Item)
        {
            // Named sets are looked up on the server, tuple sets keep their stored dimensionality,
            // and tuple arrays have their hierarchy names resolved. Any other item gives null.
            if (Item is NamedSet) return GetSetDimensionality(Conn, Item.UniqueName);
            if (Item is TupleSet tupleSet) return tupleSet.Dimensionality;
            if (Item is TupleArray tupleArray)
            {
                string[] hierarchies = tupleArray.Dimensionality?.Value;
                if (hierarchies != null)
                {
                    for (int i = 0; i < hierarchies.Length; i++)
                    {
                        // The names are replaced in the array that came from the tuple array, so
                        // the tuple array's own dimensionality is changed too.
                        hierarchies[i] = FixHierarchyNameOrCaption(Conn, hierarchies[i]);
                    }
                }

                return hierarchies;
            }
            return null;
        }

        /// <inheritdoc />
        public string[] GetSetDimensionality(Connection Conn, string SetUniqueName)
        {
            var hierarchies = MdxParser.ParseUniqueNames(GetNamedSetProp(Conn, SetUniqueName, "DIMENSIONS"), ',');
            return hierarchies.ToArray();
        }

        private string FixHierarchyNameOrCaption(Connection conn, string hierNameOrCaption)
        {
            try
            {
                // The name is first tried as a unique name.
                return GetHierProp(conn, hierNameOrCaption, Properties.Hierarchy.UniqueName);
            }
            catch (MetadataException)
            {
                // unique name approach error-ed, fallback to look up the hierarchy by Caption (the only other info we have at this point)
                Dictionary<string, string> hierResult = GetHierarchies(conn).FirstOrDefault(h => string.Equals(h[Properties.Hierarchy.Caption], hierNameOrCaption, StringComparison.CurrentCultureIgnoreCase));
                // If no caption matches either, the input is returned unchanged, so callers always
                // get a string back.
                return hierResult == null ? hierNameOrCaption : hierResult[Properties.Hierarchy.UniqueName];
            }
        }

        /// <inheritdoc />
        public List<Dictionary<string, string>> GetDimensions(Connection Conn)
        {
            return GetOlapRowset(Conn, Schemas.Dimensions, Properties.Dimension.UniqueName, 4);
        }

        /// <inheritdoc />
        public List<Dictionary<string, string>> GetMeasureGroupDimensions(Connection Conn)
        {
            var restrictions = new object[] { Conn.Database.Value, null, Conn.Cube.Value };
            // The restrictions are database, a null slot, then cube; FixRestrictions may change
            // them for the provider before the query.
            FixRestrictions(Conn, restrictions);
            return GetOlapRowset(Conn, Schemas.MeasureGroupDimensions, restrictions);
        }

        /// <summary>
        /// Gets all dimension unique names for specified measuregroup
        /// </summary>
        /// <param name="Conn">The connection.</param>
        /// <param name="MeasureGroup">The measure group.</param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetDimensions(Connection Conn, string MeasureGroup)
        {
            var allDims = GetDimensions(Conn);
            // An inner join: dimension links with no matching dimension row are dropped. Filtering
            // happens after the join.
            return GetMeasureGroupDimensions(Conn).Join(allDims, measToDim => measToDim[Properties.MeasureGroupDimension.DimensionUniqueName], dim => dim[Properties.Dimension.UniqueName],
                    (measToDim, dim) => new { measToDim, dim })
                .Where(a => a.measToDim[Properties.MeasureGroupDimension.MeasureGroupName] == MeasureGroup)
                .Select(a => a.dim).ToList();
        }

        /// <summary>
        /// Gets all measure group unique names for specified dimension
        /// </summary>
        /// <param name="Conn">The connection.</param>
        /// <param name="Dimension">The dimension.</param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetMeasureGroups(Connection Conn, string Dimension)
        {
            var allMGs = GetMeasureGroups(Conn);
            return GetMeasureGroupDimensions(Conn).Join(allMGs, measToDim => measToDim[Properties.MeasureGroupDimension.MeasureGroupName], measGrp => measGrp[Properties.MeasureGroup.Name],
                    (measToDim, measGrp) => new { measToDim, measGrp })
                .Where(a => a.measToDim[Properties.MeasureGroupDimension.DimensionUniqueName] == Dimension)
                .Select(a => a.measGrp).ToList();
        }

        /// <summary>
        /// Gets all measure unique names (not calc measures) for specified measure group
        /// </summary>
        /// <param name="Conn">The connection.</param>
        /// <param name="MeasureGroup">The measure group.</param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetMeasureGroupMeasures(Connection Conn, string MeasureGroup)
        {
            return GetMeasures(Conn).Where(meas => meas[Properties.Measure.MeasureGroup] == MeasureGroup).ToList();
        }

        /// <summary>
        /// Gets all the hierarchies shown for the current connection.
        /// </summary>
        /// <param name="Conn">The connection.</param>
        /// <returns>Hierarchies rowset</returns>
        public List<Dictionary<string, string>> GetHierarchies(Connection Conn)
        {
            // Hierarchies that ShowHierarchy rejects are removed, so every caller that uses this,
            // including report building, never sees them.
            return GetOlapRowset(Conn, Schemas.Hierarchies, Properties.Hierarchy.UniqueName, 5).Where(h => ShowHierarchy(Conn, h)).ToList();
        }

        /// <summary>
        /// Gets all the measure groups.
        /// </summary>
        /// <param name="Conn">The connection.</param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetMeasureGroups(Connection Conn)
        {
            return GetOlapRowset(Conn, Schemas.MeasureGroups, Properties.MeasureGroup.Name, 3);
        }

        /// <summary>
        /// Gets whether a function is supported by the accessor.
        /// </summary>
        /// <param name="Conn">The connection.</param>
        /// <param name="function">The function.</param>
        /// <returns></returns>
        protected internal bool GetFunctionSupported(Connection Conn, string function)
        {
            // Function names are compared ignoring case.
            return GetFunctions(Conn).Any(f => string.Equals(f[Properties.Function.Name],
                function, StringComparison.OrdinalIgnoreCase));
        }
        internal List<Dictionary<string, string>> GetFunctions(Connection Conn)
        {
            return GetOlapRowsetFromCache(Conn, Schemas.Functions, null);
        }

        /// <summary>
        /// Gets whether a keyword is supported by the accessor.
        /// </summary>
        /// <param name="Conn">The connection.</param>
        /// <param name="keyword">The keyword.</param>
        /// <returns></returns>
        internal bool GetKeywordSupported(Connection Conn, string keyword)
        {
            // The keyword is upper-cased and then compared exactly, so a match needs the rowset to
            // hold upper-case keywords.
            string kw = keyword.ToUpperInvariant();
            return GetKeywords(Conn).Any(k => k["Keyword"] == kw);
        }

        /// <summary>
        /// Gets the keywords.
        /// </summary>
        /// <param name="Conn">The connection.</param>
        /// <returns></returns>
        internal List<Dictionary<string, string>> GetKeywords(Connection Conn)
        {
            return GetOlapRowsetFromCache(Conn, Schemas.Keywords, null);
        }

        /// <summary>
        /// Rebuilds a <see cref="Report"/> against the server metadata, including its <see cref="SubCube"/> and variables
        /// </summary>
        public void RebuildReport(Report Rep)
        {
            ServerTypes serverType = GetServerType(Rep.Connection);

            List<Dictionary<string, string>> Hiers = GetHierarchies(Rep.Connection);
            // The lookup is null when the whole hierarchy rowset is cached.
            Dictionary<string, Dictionary<string, string>> hierLookup = GetHierarchiesLookupIfRequired(Rep.Connection, Hiers);
            // Collects the unique names of hierarchies already placed on an axis, so they are not
            // appended a second time below.
            List<string> done = new List<string>();

            foreach (Axis axis in Rep.Axes)
            {
                RebuildAxis(Rep, axis, serverType, hierLookup, done);

            }
            Rep.Axes.CheckAxesPopulated();
            // Appending is needed only when some server hierarchies were not placed on any axis.
            // The counts compare names, so a rebuilt name that appears twice could skip this step.
            if (done.Count < Hiers.Count)
            {
                // Hierarchies that are new on the server go on the Dimensions axis, not on the
                // visible axes.
                var axis = Rep.Axes[Axes.Unused];
                // Append new hiers to the report
                foreach (var hierRowSet in Hiers)
                {
                    if (!done.Contains(hierRowSet[Properties.Hierarchy.UniqueName]))
                    {
                        var newD = new Dimension();
                        SetDimensionProps(Rep.Connection, newD, hierRowSet, serverType);
                        RebuildDimensionAndMembers(Rep.Connection, newD);
                        axis.Dimensions.Add(newD);
                    }
                }

            }

            //Iterate backwards so that removing them does not break the loop
            for (int i = Rep.ExcludedTuples.Count - 1; i >= 0; i--)
            {
                // Excluded tuples that can no longer be rebuilt against the server are dropped.
                if (!TryRebuildTuple(Rep.Connection, Rep.ExcludedTuples[i]))
                    Rep.ExcludedTuples.RemoveAt(i);
            }
            // Props are rebuilt after the axes and excluded tuples, and before the subcube and
            // variables that depend on them.
            RebuildReportProps(Rep);
            RebuildSubCube(Rep, Rep.SubCube, serverType, hierLookup);
            RebuildVariables(Rep);

            // View rebuilding runs last so it sees the fully rebuilt report.
            if (Rep.View != null) RebuildReportWithView(Rep);
        }

        /// <summary>
        /// Rebuilds the report with the View.
        /// </summary>
        /// <param name="rep">The rep.</param>
        protected virtual void RebuildReportWithView(Report rep)
        {
        }

        /// <summary>
        /// Rebuilds the variables on the report, removing unknown ones.
        /// </summary>
        private void RebuildVariables(Report Rep)
        {
            // Variables are left untouched when the provider does not support them.
            if (!GetProviderSupportsProp(Rep.Connection, "VARIABLES")) return;

            var allVars = GetVariables(Rep.Connection);
            // Both the report's variables and the connection's variables are cut to the names the
            // server knows.
            RebuildVariables(allVars, Rep.Variables);
            RebuildVariables(allVars, Rep.Connection.Variables);
        }

        private void RebuildVariables(List<Dictionary<string, string>> variables, ReportDefinition.VariableCollection setVars)
        {
            //Iterate backwards so that removing them does not break the loop
            for (int i = setVars.Count - 1; i >= 0; i--)
            {
                // Names are compared exactly, case included.
                if (!variables.Any(v => v["VARIABLE_NAME"] == setVars[i].Name)) setVars.RemoveAt(i);
            }
        }

        /// <summary>
        /// Gets a lookup of the hierarchies by unique name, unless the entire hierarchies rowset is cached.
        /// </summary>
        /// <param name="conn">The connection.</param>
        /// <param name="Hiers">The hierarchies.</param>
        /// <returns>The hierarchies keyed by unique name, or null if the entire rowset is cached</returns>
        private Dictionary<string, Dictionary<string, string>> GetHierarchiesLookupIfRequired(Connection conn, List<Dictionary<string, string>> Hiers)
        {
            Guid type = Schemas.Hierarchies;
            PolicyItem policy = GetCachePolicy(conn, type);
            // When the whole rowset is cached, lookups are presumably served by the cache, so no
            // dictionary is built.
            if (_UserCache.GetEntireRowsetCached(conn, type, policy, out _))
                return null;
            // ToDictionary throws if two hierarchies share a unique name under this comparer.
            return Hiers.ToDictionary(h => h[Properties.Hierarchy.UniqueName], StringComparer);
        }

    }
}
