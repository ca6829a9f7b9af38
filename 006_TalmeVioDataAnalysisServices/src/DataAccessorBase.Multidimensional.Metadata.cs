/*
 * Serves the multidimensional metadata of the data accessor: catalogs, cubes, hierarchies, levels,
 * measures, KPIs, actions and members, read as schema rowsets whose rows are string dictionaries.
 * Most lookups go through GetOlapRowset, GetOlapProps or GetOlapProp, given the schema, the
 * unique-name column and its restriction position, and then filter the rows in memory. Server-wide
 * rowsets (catalogs, cubes) are read inside LockConnections through a less specific connection.
 * Member lists come from a report built with a row-axis selection and a subset, read by a
 * MemberInfoReader and turned into rows by MembersToList. Computed properties are added lazily to
 * cached rows by GetCustomProp, and level cardinalities and caption-or-key resolutions are kept in
 * per-user caches so later calls can skip the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Collections.Concurrent;
using System.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.Alias;
using TalmeVio.Data.Cache;
using TalmeVio.Data.Readers;
using TalmeVio.Collections;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Logging;

namespace TalmeVio.Data.AnalysisServices
{
    public abstract partial class DataAccessorBase : AccessorBase, IDataAccessor
    {
        /// <summary>
        /// Entries resolved from a caption or key are kept until changed (set in the static constructor).
        /// </summary>
        private static PolicyItem MemberFromCaptionOrKey_CachePolicy;



        /* ** GENERIC ADODB STUFF ** */

        /// <summary>
        /// Get the list of catalog folders in this database, at FolderPath. For
        /// providers which support catalogs
        /// </summary>
        public virtual List<Folder> GetCatalogFolders(Connection Conn, string FolderPath = null)
        {
            // The base accessor offers no folder listing, so any call reaching it ends in
            // NotImplementedException.
            throw new NotImplementedException();
        }

        /// <summary>
        /// When true, GetCatalogs takes the keyed read (CATALOG_NAME at restriction position 0);
        /// the base returns false and uses the overload without a key column.
        /// </summary>
        protected virtual bool CacheCatalogMetadataList { get { return false; } }

        /// <summary>
        /// Get the list of catalogs in this database
        /// </summary>
        public virtual List<Dictionary<string, string>> GetCatalogs(Connection Conn, string FolderPath = null)
        {
            // Only the root is handled, and any folder path is rejected before a connection is
            // locked or derived.
            if (FolderPath != null)
                throw new ArgumentException("Unhandled FolderPath requested.");

            using (LockConnections())
            {
                // Database and cube are both cleared and a new session is requested, because the
                // catalog list belongs to the server rather than to one database.
                using (var lsConn = GetLessSpecificConnection(Conn, clearDatabase: true, clearCube: true, newSession: true))
                {
                    // The less specific connection is disposed when the using block ends, after
                    // the rowset has been read.
                    return (CacheCatalogMetadataList) ?
                        GetOlapRowset(lsConn.Connection, Schemas.Catalogs, "CATALOG_NAME", 0) :
                        GetOlapRowset(lsConn.Connection, Schemas.Catalogs);
                }
            }
        }

        public virtual void TestConnectivity(Connection Conn)
        {
            // Retries are turned off only for this call, so a connection that cannot list catalogs
            // fails at once with its own exception.
            using (NoRetry(Conn))
                GetCatalogs(Conn);
        }

        /// <summary>
        /// Return properties of current catalog, as supplied by DISCOVER_CATALOGS
        /// </summary>
        public virtual Dictionary<string, string> GetCatalogProps(Connection Conn)
        {
            // CATALOG_NAME is compared to the connection's database with ordinal, case-sensitive
            // equality; the first match wins and no match leaves null.
            var res = GetCatalogs(Conn).FirstOrDefault(c => c["CATALOG_NAME"] == Conn.Database.Value);

            if (res == null)
            {
                // A missing database becomes a MetadataException whose localized message names the
                // database.
                throw new MetadataException(String.Format(Resources.TextResources.GetString("exObjectNotFound", LangID), Conn.Database.Value));
            }

            return res;
        }

        /// <summary>
        /// Return hashable version of the schema/catalog. This is the schema by
        /// default, but may also contain the timestamp for the schema file
        /// </summary>
        public virtual Dictionary<string, string> GetCatalogCubeMetadataProps(Connection Conn)
        {
            // By default this is the row found by GetCatalogProps, so it throws the same
            // MetadataException when the database is absent.
            return GetCatalogProps(Conn);
        }

        internal protected virtual LessSpecificConnection GetLessSpecificConnection(Connection conn, bool clearDatabase, bool clearCube, bool newSession)
        {
            // Virtual factory, so a derived accessor can return its own LessSpecificConnection;
            // every less specific connection in this file is created through it.
            return new LessSpecificConnection(this, conn, clearDatabase, clearCube, newSession);
        }

        /// <summary>
        /// A connection to the server alone (no database or cube) for reading server-wide rowsets. A
        /// smart one keeps the caller's session (and the properties copied with it); otherwise it gets
        /// a session of its own. readOnly, openConnection and useLongTimeoutInsteadOfCache change
        /// nothing: a less specific connection is only read from, the accessor opens it on first use,
        /// and no timeout is kept on connections here.
        /// </summary>
        internal protected LessSpecificConnection GetLessSpecificConnection(Connection conn, bool readOnly = false, bool openConnection = false, bool useLongTimeoutInsteadOfCache = false, bool smart = false)
        {
            // Database and cube are always cleared; smart only flips newSession, so smart true
            // keeps the caller's session and false opens a new one.
            return GetLessSpecificConnection(conn, true, true, !smart);
        }

        /// <summary>
        /// The base copies no settings between the two connections.
        /// </summary>
        protected virtual void CopyLessSpecificConnectionSettings(Connection from, Connection to)
        {
        }

        /// <summary>
        /// Connection property names to carry over to a less specific connection; the base yields
        /// only XL3_TENANT.
        /// </summary>
        protected virtual IEnumerable<string> LessSpecificConnectionPropsToCopy { get { yield return "XL3_TENANT"; } }

        public virtual List<Dictionary<string, string>> GetMemberParents(Connection Conn, string UniqueName)
        {
            // A null parent unique name gives an empty list; otherwise the list holds one row with
            // the parent's full member properties.
            var p = GetMemberProp(Conn, UniqueName, "PARENT_UNIQUE_NAME");
            if (p == null)
                return new List<Dictionary<string, string>>();

            return new List<Dictionary<string, string>>() { GetMemberProps(Conn, p) };
        }

        /// <summary>
        /// Get list of children of member
        /// </summary>
        public List<Dictionary<string, string>> GetMemberChildren(Connection Conn, string UniqueName)
        {
            // When level aliases apply to the members schema, that path already returns every
            // child with the alias properties filled in.
            if (TryGetMemberChildrenWithAliases(Conn, UniqueName, out var rows))
                return rows;

            // The debug timer wraps only the regular lookup, not the alias attempt.
            using (_logger.DebugTimer("GetMemberChildrenImpl for {UniqueName}", UniqueName).WithCallerName())
            {
                return GetMemberChildrenImpl(Conn, UniqueName);
            }
        }

        public List<Dictionary<string, string>> GetMemberChildren(Connection Conn, string UniqueName, long start, long count)
        {
            // The alias path ignores start and count and returns every child, so a paged caller
            // may get more rows than it asked for.
            if (TryGetMemberChildrenWithAliases(Conn, UniqueName, out var rows))
                return rows;

            using (_logger.DebugTimer("GetMemberChildrenImpl for {UniqueName}", UniqueName).WithCallerName())
            {
                return GetMemberChildrenImpl(Conn, UniqueName, start, count);
            }
        }

        protected virtual List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName, long start, long count, string[] props)
        {
            // The hierarchy comes from the member's own HIERARCHY_UNIQUE_NAME, so an unknown
            // member fails here before any query is built.
            var hierUn = GetMemberProp(Conn, UniqueName, "HIERARCHY_UNIQUE_NAME");
            // The selection asks for the member's children, passing 0 as the third argument.
            var selection = new MemberSelection(InitMember(Conn, UniqueName), MemberSelectionType.Children, 0);
            return GetMembersImpl(Conn, hierUn, selection, start, count, props);
        }

        /// <summary>
        /// get list of members in a hierarchy. Selection specifies members to select from, select type specifies how to select them,
        /// and start and count specify the subset to return
        /// </summary>
        protected virtual List<Dictionary<string, string>> GetMembersImpl(Connection Conn, string HierarchyUniqueName, MemberSelection selection, long start, long count, string[] props)
        {
            // use ReportInterface here instead of MDX, cannot guarantee queries returning members will
            // ever have correct metadata.
            var r = BuildReport(Conn);

            // The hierarchy is found in a fresh report and moved to rows, so the members come back
            // as row-axis members.
            var dim = r.FindDimension(HierarchyUniqueName);
            dim.Move(Axes.Rows);

            dim.MemberSelections.Add(selection);
            // Start and count are narrowed to int; the alias path passes int.MaxValue as count,
            // which fits exactly.
            dim.SetFunctions.Add(new Subset()
            {
                TakeFrom = Subset.TakeFromPlaces.Middle,
                Start = new IntVariable((int)start),
                Count = new IntVariable((int)count)
            });

            // Each requested property is looked up in the member-property metadata; it is added
            // with its level only when it belongs to this hierarchy and is skipped without notice
            // when it belongs to another.
            if (props != null)
            {
                foreach (var p in props)
                {
                    try
                    {
                        var prp = GetMemberPropertyProps(Conn, p);
                        if (prp["HIERARCHY_UNIQUE_NAME"] == dim.UniqueName)
                        {
                            dim.MemberProperties.Add(new MemberProperty(prp["LEVEL_UNIQUE_NAME"], prp["PROPERTY_NAME"]));
                        }
                    }
                    catch
                    {
                        // When the lookup throws for any reason, the name is still added as a
                        // property with no level.
                        dim.MemberProperties.Add(new MemberProperty(null, p));
                    }
                }
            }

            // Columns are forced to the empty set so the query returns row members and no cell
            // values.
            r.Axes[Axes.Columns].MdxOverride = new StringVariable("{ }");

            var reader = new MemberInfoReader();
            // The reader collects the members while the report executes; MembersToList then turns
            // them into rows.
            ExecuteQueryReader(r, reader);

            return MembersToList(Conn, reader);
        }

        /// <summary>
        /// Tries to retrieve member children with given aliases
        /// </summary>
        private bool TryGetMemberChildrenWithAliases(Connection Conn, string UniqueName, out List<Dictionary<string, string>> rows)
        {
            try
            {
                // Only a by-level alias with at least one alias property takes this path; any
                // other alias kind returns false.
                if (Aliases.TryGetAliases(Conn, Schemas.Members, out SchemaAlias alias))
                {
                    if (alias is SchemaAliasByLevel ba && ba.AliasPropertiesUniqueNames.Count > 0)
                    {
                        // Every child (start 0, count int.MaxValue) is requested, carrying each
                        // distinct alias property unique name once.
                        rows = GetMemberChildrenImpl(Conn, UniqueName, 0, int.MaxValue, ba.AliasPropertiesUniqueNames.Values.Distinct().ToArray());
                        FixMetadata(Conn, Schemas.Members, rows);
                        return true;
                    }
                }
            }
            catch
            {
                // ignore error - filling member properties will be handled differently
            }

            // Reached when no level alias applies or the alias query threw; the caller then falls
            // back to the regular child lookup.
            rows = null;
            return false;
        }

        protected List<Dictionary<string, string>> MembersToList(Connection Conn, MemberInfoReader mems)
        {
            List<Dictionary<string, string>> items = new List<Dictionary<string, string>>();
            // Members are walked axis by axis, then hierarchy by hierarchy, so the row order
            // follows the reader's collections.
            foreach (var axem in mems.AxisMembers.Values)
            {
                foreach (var mh in axem)
                {
                    foreach (var mi in mh)
                    {
                        Dictionary<string, string> item = CreateMetadataDictionary();
                        item["MEMBER_UNIQUE_NAME"] = mi.UniqueName;
                        item["MEMBER_CAPTION"] = mi.Caption;
                        // CHILDREN_CARDINALITY is only a has-children flag (1 or 0), not a real
                        // child count.
                        item["CHILDREN_CARDINALITY"] = (mi.HasChildren ? 1 : 0).ToString();
                        item["LEVEL_NUMBER"] = mi.LevelNumber.ToString();
                        item["LEVEL_UNIQUE_NAME"] = mi.LevelName;
                        // Every member is reported as a regular member, whatever its real type.
                        item["MEMBER_TYPE"] = ((int)TalmeVio.View.MemberType.MDMEMBER_TYPE_REGULAR).ToString();
                        // Extra member properties are copied after the standard columns, so a
                        // property with the same key replaces the standard value.
                        if (mi.Props.IsNotNullOrEmpty())
                        {
                            foreach (var kp in mi.Props)
                            {
                                item[kp.Key] = kp.Value;
                            }
                        }
                        items.Add(item);
                    }
                }
            }
            FixMetadata(Conn, Schemas.Members, items);
            return items;
        }

        /// <summary>
        /// Goes to get all the members for the given level. No start/count so use with caution!
        /// </summary>
        public List<Dictionary<string, string>> GetLevelMembers(Connection Conn, string UniqueName)
        {
            // A level known to hold a single All member is answered from the cache without a
            // query.
            if (TryGetCachedLevelMembers(Conn, UniqueName, out var members))
                return members;

            using (_logger.DebugTimer("GetLevelMembersImpl for {UniqueName}", UniqueName).WithCallerName())
            {
                var items = GetLevelMembersImpl(Conn, UniqueName);
                // The row count is stored as this user's LEVEL_CARDINALITY for the level, which is
                // what TryGetCachedLevelMembers reads later.
                TryCacheLevelMembersCount(Conn, UniqueName, items.Count);
                return items;
            }
        }

        /// <summary>
        /// retrieve a list of members in a level by specifying a uniqueName and a range
        /// </summary>
        public List<Dictionary<string, string>> GetLevelMembers(Connection Conn, string UniqueName, long start, long count)
        {
            // Same cache shortcut as the unpaged overload; when it hits, start and count are not
            // applied.
            if (TryGetCachedLevelMembers(Conn, UniqueName, out var members))
                return members;

            using (_logger.DebugTimer("GetLevelMembersImpl for {UniqueName}", UniqueName).WithCallerName())
            {
                var items = GetLevelMembersImpl(Conn, UniqueName, start, count);
                // items.Count here is the size of the returned page and is cached as the level
                // cardinality.
                TryCacheLevelMembersCount(Conn, UniqueName, items.Count);
                return items;
            }
        }

        /// <summary>
        /// retrieve a list of members in a level, by specifying the hierarchy and the level number.
        /// </summary>
        public List<Dictionary<string, string>> GetLevelMembers(Connection Conn, string Hierarchy, int LevelNumber)
        {
            // The level unique name is resolved first because both the cache lookup and the
            // cardinality entry are keyed by it.
            string uniqueName = GetLevelProp(Conn, Hierarchy, LevelNumber, "LEVEL_UNIQUE_NAME");

            // The cache shortcut is tried only for level 0; other levels always query, though
            // their counts are still cached.
            if (LevelNumber == 0 && TryGetCachedLevelMembers(Conn, uniqueName, out var members))
                return members;

            using (_logger.DebugTimer("GetLevelMembersImpl for {UniqueName}", uniqueName).WithCallerName())
            {
                var items = GetLevelMembersImpl(Conn, Hierarchy, LevelNumber);
                TryCacheLevelMembersCount(Conn, uniqueName, items.Count);
                return items;
            }
        }

        private bool TryGetCachedLevelMembers(Connection Conn, string UniqueName, out List<Dictionary<string, string>> members)
        {
            // Applies only when this user's cached row for the level holds LEVEL_CARDINALITY
            // exactly 1; int.Parse throws if the cached text is not an integer.
            if (TryGetCachedRow(Conn, Schemas.LevelsPerUserInfo, UniqueName, out var levelUserInfo) &&
                levelUserInfo.TryGetValue("LEVEL_CARDINALITY", out var cardinalityString) &&
                int.Parse(cardinalityString, CultureInfo.InvariantCulture) == 1)
            {
                var levelProps = GetLevelProps(Conn, UniqueName);
                // Example: a cached cardinality of "1" with LEVEL_TYPE "1" goes on to read the
                // ALL_MEMBER; a cardinality of "5", or a level of another type, returns false and
                // leaves a query to the caller.
                if (int.Parse(levelProps["LEVEL_TYPE"], CultureInfo.InvariantCulture) == 1 /*MDLEVEL_TYPE_ALL*/)
                {
                    var allMbrUniqueName = GetHierProp(Conn, levelProps["HIERARCHY_UNIQUE_NAME"], "ALL_MEMBER");
                    // The All member's row is read from the members schema keyed at position 8; a
                    // null ALL_MEMBER or a failed read also gives false.
                    if (allMbrUniqueName != null && TryGetOlapRow(Conn, Schemas.Members, allMbrUniqueName, 8, out var allMbrProps))
                    {
                        members = new List<Dictionary<string, string>>() { allMbrProps };
                        return true;
                    }
                }
            }

            members = null;
            return false;
        }

        private bool TryCacheLevelMembersCount(Connection conn, string uniqueName, int count)
        {
            // The cached row has only the level unique name and its count, written with the
            // invariant culture so TryGetCachedLevelMembers can parse it back.
            Dictionary<string, string> props = CreateMetadataDictionary();
            props["LEVEL_UNIQUE_NAME"] = uniqueName;
            props["LEVEL_CARDINALITY"] = count.ToString(CultureInfo.InvariantCulture);
            return TryCacheOlapRow(conn, Schemas.LevelsPerUserInfo, "LEVEL_UNIQUE_NAME", props);
        }

        public Dictionary<string, string> GetHierarchyFirstMember(Connection Conn, string UniqueName)
        {
            // UniqueName is passed on as a level unique name with start 0 and count 1; an empty
            // result gives null, and the cache shortcut may return the All member instead.
            return GetLevelMembers(Conn, UniqueName, 0, 1).FirstOrDefault();
        }

        /// <summary>
        /// Search for members in the given hierarchy.
        /// </summary>
        public virtual List<Dictionary<string, string>> SearchMembers(Connection Conn, string Hierarchy, MemberSearchParameters parameters, MemberProperty[] AdditionalProperties)
        {
            // The searcher builds its rows with this accessor's CreateMetadataDictionary, and its
            // FoundMembers list is returned as is.
            var s = new MemberSearcher(CreateMetadataDictionary) { AdditionalProperties = AdditionalProperties };
            s.SearchMembers(this, Conn, Hierarchy, parameters);
            return s.FoundMembers;
        }

        public List<Dictionary<string, string>> GetDimHiers(Connection Conn, string UniqueName)
        {
            // Rows are filtered by an ordinal match on DIMENSION_UNIQUE_NAME.
            return GetHierarchies(Conn).Where(hier => hier["DIMENSION_UNIQUE_NAME"] == UniqueName).ToList();
        }

        internal List<Dictionary<string, string>> GetHierarchiesIncludingHidden(Connection Conn)
        {
            // Nine restrictions: database at 0, cube at 2 and DimensionInclusions.AllDims at 8 so
            // hidden hierarchies are included; the rowset is read with RetrieveOlapRowset rather
            // than the keyed GetOlapRowset.
            object[] fields = new object[] { Conn.Database.Value, null, Conn.Cube.Value, null, null, null, null, null, (int)DimensionInclusions.AllDims };
            FixRestrictions(Conn, fields);
            return RetrieveOlapRowset(Conn, Schemas.Hierarchies, fields);
        }

        internal List<Dictionary<string, string>> GetDimHiersIncludingHidden(Connection Conn, string UniqueName)
        {
            return GetHierarchiesIncludingHidden(Conn).Where(hier => hier["DIMENSION_UNIQUE_NAME"] == UniqueName).ToList();
        }

        public List<Dictionary<string, string>> GetLevels(Connection Conn)
        {
            // Keyed by LEVEL_UNIQUE_NAME, with restriction position 6.
            return GetOlapRowset(Conn, Schemas.Levels, "LEVEL_UNIQUE_NAME", 6);
        }

        public virtual List<Dictionary<string, string>> GetHierLevels(Connection Conn, string UniqueName)
        {
            return GetLevels(Conn).Where(level => level["HIERARCHY_UNIQUE_NAME"] == UniqueName).ToList();
        }

        public List<Dictionary<string, string>> GetHierLevelsOrdered(Connection Conn, string UniqueName)
        {
            // LEVEL_NUMBER is parsed as an integer, so "2" sorts before "10"; a non-numeric value
            // throws.
            return GetHierLevels(Conn, UniqueName).OrderBy(lvl => int.Parse(lvl["LEVEL_NUMBER"], CultureInfo.InvariantCulture)).ToList();
        }

        /// <summary>
        /// Return list of KPIs in current cube
        /// </summary>
        public List<Dictionary<string, string>> GetKpis(Connection Conn)
        {
            // A provider without KPI_SUPPORT gets an empty list and no rowset request.
            if (!GetProviderSupportsProp(Conn, "KPI_SUPPORT"))
                return new List<Dictionary<string, string>>();

            return GetOlapRowset(Conn, Schemas.Kpis, "KPI_NAME", 3);
        }

        public List<Dictionary<string, string>> GetActions(Connection Conn, CoordinateTypes CoordinateType, string Coordinate)
        {
            if (!GetProviderSupportsProp(Conn, "ACTIONS"))
                return new List<Dictionary<string, string>>();

            // Seven restrictions: database at 0, cube at 2, the coordinate at 5 and its type as an
            // integer at 6.
            var fields = new object[] { Conn.Database.Value, null, Conn.Cube.Value, null, null, Coordinate, (int)CoordinateType };
            FixRestrictions(Conn, fields);
            return GetOlapRowset(Conn, Schemas.Actions, fields, "ACTION_NAME");
        }

        public List<Dictionary<string, string>> GetMeasures(Connection Conn)
        {
            return GetOlapRowset(Conn, Schemas.Measures, "MEASURE_UNIQUE_NAME", 4);
        }

        public List<Dictionary<string, string>> GetCubes(Connection Conn)
        {
            using (LockConnections())
            {
                // must use a less specific connection here cause you cannot use a cube restriction (unlike PowerBI)
                using (var lsConn = GetLessSpecificConnection(Conn, clearDatabase: false, clearCube: true, newSession: false))
                {
                    // The database is kept and the cube cleared, and the caller's session is
                    // reused, because the cube rowset here cannot take a cube restriction.
                    return GetOlapRowset(lsConn.Connection, Schemas.Cubes, "CUBE_NAME", 2);
                }
            }
        }

        public virtual List<Dictionary<string, string>> GetCubeViews(Connection Conn)
        {
            // Keyed by CUBEVIEW_NAME, with restriction position 3.
            return GetOlapRowset(Conn, Schemas.CubeViews, "CUBEVIEW_NAME", 3);
        }

        /// <summary>
        /// retrieve a cube property value
        /// </summary>
        public string GetCubeProp(Connection Conn, string Prop)
        {
            // This value is computed once and then stored in the cube's cached row by
            // GetCustomProp.
            if (Prop == "XL3_MEASURES_HIERARCHY_UNIQUE_NAME")
            {
                return GetCustomProp(Conn, Schemas.Cubes, Conn.Cube.Value, 2, Prop, Props =>
                {
                    // Servers that accept DAX take the hierarchy whose dimension type is Measures;
                    // a cube without one throws MetadataException.
                    if (GetUsableQueryTypes(Conn).HasFlag(QueryTypes.Dax))
                    {
                        var hier = GetCubeMeasureHier(Conn);
                        if (hier == null)
                            throw new MetadataException("The cube does not have a Measures dimension.");

                        return hier["HIERARCHY_UNIQUE_NAME"];
                    }
                    else
                    {
                        // get measures from OLAP DB metadata - assuming they are on a dimension
                        var cubeMeasure = GetMeasures(Conn).FirstOrDefault();
                        if (cubeMeasure != null)
                        {
                            // strip off dimension part of member unique name
                            var cubeMeasureUn = cubeMeasure["MEASURE_UNIQUE_NAME"];
                            // Example: "[Measures].[Sales]" has "].[" at index 9, so Substring(0,
                            // 10) gives "[Measures]".
                            int measuredimdotpos = cubeMeasureUn.IndexOf("].[");
                            if (measuredimdotpos > -1)
                            {
                                return cubeMeasureUn.Substring(0, measuredimdotpos + 1);
                            }
                        }

                        // default fallback to "[Measures]", used to work in OLE-DB for OLAP providers
                        return "[Measures]";
                    }
                });
            }
            else if (Prop == "LAST_DATA_UPDATE") // dynamic updates so always go back to original
            {
                // LAST_DATA_UPDATE skips the cache and rereads the cube row on every call; a
                // missing row gives null.
                var Props = RetrieveOlapRow(Conn, Schemas.Cubes, Conn.Cube.Value, 2);
                if (Props == null)
                {
                    return null;
                }
                // The fresh value is written back into the cached cube row so GetCubeProps shows
                // it too.
                GetOlapProps(Conn, Schemas.Cubes, Conn.Cube.Value, 2)[Prop] = Props[Prop];

                return Props[Prop];
            }
            else if (Prop == "CREATE_GLOBAL_CUBE")
            {
                return GetCustomProp(Conn, Schemas.Cubes, Conn.Cube.Value, 2, Prop, Props =>
                {
                    // Reported true only when the server runs in multidimensional mode, as a
                    // schema boolean string.
                    return BoolToSchemaString(GetServerMode(Conn) == ServerMode.Multidimensional);
                });
            }

            // Any other property is read from the cached cube row at restriction position 2.
            return GetOlapProp(Conn, Schemas.Cubes, Conn.Cube.Value, 2, Prop);
        }

        public Dictionary<string, string> GetCubeProps(Connection Conn)
        {
            return GetOlapProps(Conn, Schemas.Cubes, Conn.Cube.Value, 2);
        }

        protected string GetCustomProp(Connection Conn, Guid Schema, string UniqueName, int UniqueNamePosition, string Prop, Func<Dictionary<string, string>, string> GetProp)
        {
            Dictionary<string, string> Props;
            string Value;

            try
            {
                // A missing row throws the not-found exception for UniqueName, and it goes through
                // the same conversion as any other failure.
                if (!TryGetOlapRow(Conn, Schema, UniqueName, UniqueNamePosition, out Props))
                {
                    ThrowObjectNotFoundException(UniqueName);
                }
            }
            catch (Exception ex)
            {
                // Exceptions that TryConvertException maps are thrown in converted form; all
                // others are rethrown unchanged.
                if (TryConvertException(ex, out Exception newEx))
                    throw newEx;

                throw;
            }

            // Double-checked locking on the row dictionary: a present value is returned without
            // locking, and under the lock it is checked again so concurrent callers compute
            // GetProp only once.
            if (!Props.TryGetValue(Prop, out Value))
            {
                lock (Props)
                {
                    if (!Props.TryGetValue(Prop, out Value))
                    {
                        Value = GetProp(Props);
                        // The computed value is added to the shared row itself, so later reads of
                        // the row see it as an ordinary property.
                        Props.Add(Prop, Value);
                    }
                }
            }

            return Value;
        }

        /// <summary>
        /// query measures hierarchy metadata
        /// </summary>
        protected virtual Dictionary<string, string> GetCubeMeasureHier(Connection Conn)
        {
            // need to get the measures hierarchy to set the report default properly
            var hierarchies = GetOlapRowset(Conn, Schemas.Hierarchies, "HIERARCHY_UNIQUE_NAME", 5);
            // Returns the first hierarchy whose provider dimension type maps to Measures, in
            // rowset order, or null when none does.
            foreach (var hier in hierarchies)
            {
                if (DimensionTypeFromProvider(hier["DIMENSION_TYPE"]) == DimensionTypes.Measures)
                {
                    return hier;
                }
            }
            return null;
        }

        #region Metadata

        /// <summary>
        /// Retrieve a member property. 
        /// </summary>
        public virtual string GetMemberProp(Connection Conn, string UniqueName, string Prop)
        {
            if (Prop == "XL3_HAS_CHILDREN")
            {
                // XL3_HAS_CHILDREN is computed on first request and stored in the member's cached
                // row as a schema boolean string.
                return GetCustomProp(Conn, Schemas.Members, UniqueName, 8, Prop, Props =>
                    {
                        return BoolToSchemaString(HasChildren(Conn, UniqueName, Props));
                    });
            }
            else
            {
                // Any other property is read from the cached member row at restriction position 8.
                return GetOlapProp(Conn, Schemas.Members, UniqueName, 8, Prop);
            }
        }

        protected virtual bool HasChildren(Connection Conn, string UniqueName, Dictionary<string, string> Props)
        {
            int level = Convert.ToInt32(Props["LEVEL_NUMBER"]);
            string Prop = Props["HIERARCHY_UNIQUE_NAME"];
            int max_level = Convert.ToInt32(GetHierProp(Conn, Prop, "XL3_LEVEL_COUNT"));

            // Example: with XL3_LEVEL_COUNT 3, a member at LEVEL_NUMBER 2 is on the last level and
            // returns false without a query; members at 0 or 1 are probed.
            if (level == max_level - 1)
            {
                return false;
            }

            string Name = Props["MEMBER_UNIQUE_NAME"];
            // One child is enough to answer, so only a page of size 1 is requested.
            var children = GetMemberChildren(Conn, Name, 0, 1);
            return (children.Count > 0);
        }

        public Dictionary<string, string> GetMemberProps(Connection Conn, string UniqueName)
        {
            return GetOlapProps(Conn, Schemas.Members, UniqueName, 8);
        }

        /// <summary>
        /// Get list of members with particular caption
        /// </summary>
        protected List<Dictionary<string, string>> GetMembersFromCaption(Connection Conn, string Hierarchy, string Caption)
        {
            // Ten restrictions: database at 0, cube at 2, hierarchy at 4 and caption at 9; several
            // members can share a caption, so a list is returned.
            var fields = new object[] { Conn.Database.Value, null, Conn.Cube.Value, null, Hierarchy, null, null, null, null, Caption }; // 10 fields
            FixRestrictions(Conn, fields);
            return RetrieveOlapRowset(Conn, Schemas.Members, fields);
        }

        /// <summary>
        /// Get list of members with a particular name (not the caption)
        /// </summary>
        protected List<Dictionary<string, string>> GetMembersFromName(Connection Conn, string Hierarchy, string Name)
        {
            // Eight restrictions, with the member name at 7 instead of the caption at 9.
            var fields = new object[] { Conn.Database.Value, null, Conn.Cube.Value, null, Hierarchy, null, null, Name }; // 8 fields
            FixRestrictions(Conn, fields);
            return RetrieveOlapRowset(Conn, Schemas.Members, fields);
        }

        public virtual Dictionary<string, string> GetEdgeProps(Connection Conn, string HierarchyUniqueName, string ParentName, string ChildName)
        {
            throw new NotImplementedException();
        }

        public string GetMemberFromAlias(Connection conn, string hier, string un)
        {
            return GetOlapProps(conn, Schemas.Alias, hier + "\u0001" + un, 4)["MEMBER_UNIQUE_NAME"];
        }

        private static string MemberFromCaptionOrKey_CacheKey(string Hierarchy, string CaptionOrKey)
        {
            return Hierarchy + Convert.ToChar(1).ToString() + CaptionOrKey;
        }

        /// <summary>
        /// Looking for the member given the hier and unicode key/caption
        /// Look for the member in the CACHE, Hash lookup of string {Hierachy + \u01 + CaptionOrKey}
        ///   return Member.MEMBER_UNIQUE_NAME = resolved un value
        /// </summary>
        protected bool TryGetMemberUniqueNameFromCaptionOrKeyFromCache(Connection Conn, string Hierarchy, string CaptionOrKey, out string un, out bool fromCache)
        {
            un = null;
            var cKey = MemberFromCaptionOrKey_CacheKey(Hierarchy, CaptionOrKey);     // key lookup (hier+key)
            // fromCache is true whenever a cached row exists, even when its unique name is null;
            // the return value is true only for a non-null unique name.
            if (fromCache = _UserCache.TryGetValues(Conn, Schemas.MembersByCaptionOrKey, cKey, MemberFromCaptionOrKey_CachePolicy, out var row))
            {
                un = row["MEMBER_UNIQUE_NAME"];
            }
            return (un != null);
        }

        /// <summary>
        /// Cache member incase we need to resolve it again (odds are we will in the grid recalc)
        /// </summary>
        protected bool TryCacheMemberUniqueNameFromCaptionOrKey(Connection Conn, string Hierarchy, string CaptionOrKey, string un)
        {
            var key = MemberFromCaptionOrKey_CacheKey(Hierarchy, CaptionOrKey);
            // The cached row holds a single entry, the member unique name, under the same key and
            // policy the lookup uses.
            return TryCacheOlapRow(Conn, Schemas.MembersByCaptionOrKey, key, MemberFromCaptionOrKey_CachePolicy, new Dictionary<string, string>() {
                { Properties.Member.UniqueName, un }
            });
        }

        /// <summary>
        /// The base caches nothing.
        /// </summary>
        public virtual void TryCacheMemberInfo(Connection connection, string dimUN, Data.MemberInfo oMem) { }
        #endregion
    }
}
