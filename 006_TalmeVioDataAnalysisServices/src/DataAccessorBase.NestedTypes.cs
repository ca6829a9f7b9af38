/*
 * Nested helpers for the data accessor that mostly work as disposable scopes. One marks a
 * connection for less-specific use. On dispose it closes that connection, restores its usage
 * marker and copies selected changed properties back to the connection it was derived from.
 * Another forces the retry-sign-in property to false for the length of a using block. A static map
 * turns schema GUIDs into rowset names and ordered restriction columns. A generator scope
 * registers itself as the accessor's current MDX generator until disposed.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices.Mdx;

namespace TalmeVio.Data.AnalysisServices
{
    public abstract partial class DataAccessorBase : AccessorBase, IDataAccessor, IRawDataAccessor, IDisposable, IRelationalAccessor
    {
        #region Constants

        protected internal partial class LessSpecificConnection : IDisposable
        {
            /// <summary>
            /// Returns true only when the "XL3_USAGE" property is present and equals
            /// "LessSpecificConnection". A missing key yields false rather than an exception.
            /// </summary>
            public static bool IsLessSpecific(Connection Conn)
            {
                string usage;
                return ((IDictionary<string, string>)Conn.Properties).TryGetValue("XL3_USAGE", out usage) && usage == "LessSpecificConnection";
            }

            /// <summary>
            /// The steps run in a fixed order: close the connection, restore or remove the usage
            /// marker, then copy properties back. Because the marker is restored first, the second
            /// pass of CopyUpdatedProperties compares the original connection against the restored
            /// marker, not the temporary one.
            /// </summary>
            public virtual void Dispose()
            {
                _da.CloseConnection(Connection);
                if (_originalUsage == null)
                    ((IDictionary<string, string>)Connection.Properties).Remove("XL3_USAGE");
                else
                    ((IDictionary<string, string>)Connection.Properties)["XL3_USAGE"] = _originalUsage;

                CopyUpdatedProperties();
            }

            private void CopyUpdatedProperties()
            {
                // A hash set of the allowed keys, so each property check in the loop below is a
                // constant-time lookup.
                var LessSpecificConnectionPropsSet = _da.LessSpecificConnectionPropsToCopy.ToHashSet();
                foreach (var prop in (IEnumerable<KeyValuePair<string, string>>)Connection.Properties)
                {
                    // A key is written back only if it is in the allowed set and is either absent
                    // on the original or holds a different value. For example, with allowed keys
                    // {"Token"}, this connection having Token="b" and the original having
                    // Token="a", the original becomes "b". Keys outside the set are never copied
                    // by this loop.
                    if (LessSpecificConnectionPropsSet.Contains(prop.Key) && (!((IDictionary<string, string>)_originalConnection.Properties).TryGetValue(prop.Key, out var origVal) || origVal != prop.Value))
                    {
                        ((IDictionary<string, string>)_originalConnection.Properties)[prop.Key] = prop.Value;
                        // The non-persisted flag is added only for keys written back here. Flags
                        // that already exist on the original are never cleared.
                        if (Connection.Properties.NonPersistedKeys.Contains(prop.Key))
                            _originalConnection.Properties.NonPersistedKeys.Add(prop.Key);
                    }
                }

                // tricky bit - need to remove those props that have been removed
                foreach (var k in ((IDictionary<string, string>)_originalConnection.Properties).Keys.ToArray())
                {
                    // This pass is not filtered by the allowed set: any key on the original that
                    // is missing from this connection is deleted. It loops over a snapshot array
                    // of the keys, so removing entries does not disturb the enumeration.
                    if (!((IDictionary<string, string>)Connection.Properties).ContainsKey(k))
                        ((IDictionary<string, string>)_originalConnection.Properties).Remove(k);
                }
            }

        }

        /// <summary>
        /// Makes sure the retry-sign-in property is false while the scope is alive, but leaves a
        /// value the caller already set untouched.
        /// </summary>
        private class NoRetryHandler: IDisposable
        {
            private readonly Connection _conn;
            /// <summary>
            /// True only when this instance added the property, so Dispose removes just what it
            /// added and never a caller's own setting.
            /// </summary>
            private readonly bool _addedProp;

            internal NoRetryHandler(Connection conn)
            {
                _conn = conn;
                // If the key already exists it is kept as is, even when its value is true, so the
                // scope has no effect in that case.
                if (!((IDictionary<string, string>)_conn.Properties).ContainsKey(RetrySignInIfUnauthorizedProp))
                {
                    ((IDictionary<string, string>)_conn.Properties).Add(RetrySignInIfUnauthorizedProp, BoolToSchemaString(false));
                    _addedProp = true;
                }
            }
            public void Dispose()
            {
                if (_addedProp)
                    ((IDictionary<string, string>)_conn.Properties).Remove(RetrySignInIfUnauthorizedProp);
            }
        }
        protected enum ServerTabularMode
        {
            InMemory,
            InMemoryWithDirectQuery,
            DirectQueryWithInMemory,
            DirectQuery
        }

        protected enum SessionHandling
        {
            ReconnectSession,
            AbandonSession,
            CreateNew
        }

        /// <summary>
        /// Maps a schema GUID and a positional array of restriction values to a rowset name plus
        /// named restriction pairs.
        /// </summary>
        public static class SchemaRestrictionConvertor
        {
            private class SchemaRestrictionInfo
            {
                internal string Name;
                internal string[] Columns;
            }

            /// <summary>
            /// Keyed by schema GUID. Each entry's Columns array gives the column name for each
            /// restriction position.
            /// </summary>
            private static Dictionary<Guid, SchemaRestrictionInfo> _restrictionMap;

            /// <summary>
            /// Fills the map once, before any static member of the converter is first used.
            /// </summary>
            static SchemaRestrictionConvertor()
            {
                InitCollections();
            }

            public class SchemaRestriction
            {
                public string Name            { get; internal set; }
                public List<Tuple<string,object>> Restrictions { get; internal set; }
            }

            /// <summary>
            /// Returns null for an unknown schema and an empty list when Restrictions is null. Null
            /// values are skipped, but the index still advances, so names stay aligned with
            /// positions. For example, Cubes with {"Sales", null, "Budget"} gives
            /// [("CATALOG_NAME","Sales"), ("CUBE_NAME","Budget")]. Restrictions must not be longer
            /// than the schema's column list, because Columns[i] is read for each non-null entry.
            /// </summary>
            public static SchemaRestriction Convert(Guid Schema, Object[] Restrictions)
            {
                SchemaRestrictionInfo info;
                if (!_restrictionMap.TryGetValue(Schema, out info))
                    return null;

                var res = new SchemaRestriction();
                res.Name = info.Name;
                res.Restrictions = new List<Tuple<string, object>>();
                if (Restrictions != null)
                    for (int i = 0; i < Restrictions.Length; i++)
                        if (Restrictions[i] != null) 
                            res.Restrictions.Add(System.Tuple.Create(info.Columns[i],Restrictions[i]));

                return res;
            }

            /// <summary>
            /// Returns null for an unknown schema. Otherwise it returns the map's own array, so any
            /// change a caller makes to it also changes later conversions.
            /// </summary>
            public static string[] GetRestrictionColumnNames(Guid Schema)
            {
                _restrictionMap.TryGetValue(Schema, out SchemaRestrictionInfo info);
                return info?.Columns;
            }

            private static void InitCollections()
            {
                // The order of each Columns array must match the restriction positions callers
                // pass to Convert. Reordering a list silently shifts which column each value
                // restricts.
                _restrictionMap = new Dictionary<Guid, SchemaRestrictionInfo>()
                {
                    { Schemas.Actions,                    new SchemaRestrictionInfo{Name="MDSCHEMA_ACTIONS",                   Columns=new string[]{"CATALOG_NAME", "SCHEMA_NAME", "CUBE_NAME", "ACTION_NAME", "ACTION_TYPE", "COORDINATE", "COORDINATE_TYPE", "INVOCATION", "CUBE_SOURCE"}} },
                    { Schemas.Catalogs,                   new SchemaRestrictionInfo{Name="DBSCHEMA_CATALOGS",                  Columns=new string[]{"CATALOG_NAME"}} },
                    { Schemas.Cubes,                      new SchemaRestrictionInfo{Name="MDSCHEMA_CUBES",                     Columns=new string[]{"CATALOG_NAME", "SCHEMA_NAME", "CUBE_NAME", "CUBE_SOURCE", "Base Cube_Name"}} }, 
                    { Schemas.DataSources,                new SchemaRestrictionInfo{Name="DISCOVER_DATASOURCES",               Columns=new string[]{"DataSourceName", "URL", "ProviderName", "ProviderType", "AuthenticationMode"}} }, 
                    { Schemas.Dimensions,                 new SchemaRestrictionInfo{Name="MDSCHEMA_DIMENSIONS",                Columns=new string[]{"CATALOG_NAME", "SCHEMA_NAME", "CUBE_NAME", "DIMENSION_NAME", "DIMENSION_UNIQUE_NAME", "CUBE_SOURCE", "DIMENSION_VISIBILITY"}} }, 
                    { Schemas.Hierarchies,                new SchemaRestrictionInfo{Name="MDSCHEMA_HIERARCHIES",               Columns=new string[]{"CATALOG_NAME", "SCHEMA_NAME", "CUBE_NAME", "DIMENSION_UNIQUE_NAME", "HIERARCHY_NAME", "HIERARCHY_UNIQUE_NAME", "HIERARCHY_ORIGIN", "CUBE_SOURCE", "HIERARCHY_VISIBILITY"}} }, 
                    { Schemas.Kpis,                       new SchemaRestrictionInfo{Name="MDSCHEMA_KPIS",                      Columns=new string[]{"CATALOG_NAME", "SCHEMA_NAME", "CUBE_NAME", "KPI_NAME", "CUBE_SOURCE"}} },
                    { Schemas.Levels,                     new SchemaRestrictionInfo{Name="MDSCHEMA_LEVELS",                    Columns=new string[]{"CATALOG_NAME", "SCHEMA_NAME", "CUBE_NAME", "DIMENSION_UNIQUE_NAME", "HIERARCHY_UNIQUE_NAME", "LEVEL_NAME", "LEVEL_UNIQUE_NAME", "LEVEL_ORIGIN", "CUBE_SOURCE", "LEVEL_VISIBILITY"}} }, 
                    { Schemas.MeasureGroupDimensions,     new SchemaRestrictionInfo{Name="MDSCHEMA_MEASUREGROUP_DIMENSIONS",   Columns=new string[]{"CATALOG_NAME", "SCHEMA_NAME", "CUBE_NAME", "MEASUREGROUP_NAME", "DIMENSION_UNIQUE_NAME", "DIMENSION_VISIBILITY"}} }, 
                    { Schemas.MeasureGroups,              new SchemaRestrictionInfo{Name="MDSCHEMA_MEASUREGROUPS",             Columns=new string[]{"CATALOG_NAME", "SCHEMA_NAME", "CUBE_NAME", "MEASUREGROUP_NAME"}} }, 
                    { Schemas.Measures,                   new SchemaRestrictionInfo{Name="MDSCHEMA_MEASURES",                  Columns=new string[]{"CATALOG_NAME", "SCHEMA_NAME", "CUBE_NAME", "MEASURE_NAME", "MEASURE_UNIQUE_NAME", "MEASUREGROUP_NAME", "CUBE_SOURCE", "MEASURE_VISIBILITY"}} }, 
                    { Schemas.Members,                    new SchemaRestrictionInfo{Name="MDSCHEMA_MEMBERS",                   Columns=new string[]{"CATALOG_NAME", "SCHEMA_NAME", "CUBE_NAME", "DIMENSION_UNIQUE_NAME", "HIERARCHY_UNIQUE_NAME", "LEVEL_UNIQUE_NAME", "LEVEL_NUMBER", "MEMBER_NAME", "MEMBER_UNIQUE_NAME", "MEMBER_CAPTION", "MEMBER_TYPE", "TREE_OP", "CUBE_SOURCE"}} }, 
                    { Schemas.MemberProperties,           new SchemaRestrictionInfo{Name="MDSCHEMA_PROPERTIES",                Columns=new string[]{"CATALOG_NAME", "SCHEMA_NAME", "CUBE_NAME", "DIMENSION_UNIQUE_NAME", "HIERARCHY_UNIQUE_NAME", "LEVEL_UNIQUE_NAME", "MEMBER_UNIQUE_NAME", "PROPERTY_NAME", "PROPERTY_TYPE", "PROPERTY_CONTENT_TYPE", "PROPERTY_ORIGIN", "CUBE_SOURCE", "PROPERTY_VISIBILITY"}} }, 
                    { Schemas.Sets,                       new SchemaRestrictionInfo{Name="MDSCHEMA_SETS",                      Columns=new string[]{"CATALOG_NAME", "SCHEMA_NAME", "CUBE_NAME", "SET_NAME", "SCOPE", "HIERARCHY_UNIQUE_NAME", "CUBE_SOURCE"}} },
                    { Schemas.DiscoverProperties,         new SchemaRestrictionInfo{Name="DISCOVER_PROPERTIES",                Columns=new string[]{"PropertyName"}} }, 
                    { Schemas.Variables,                  new SchemaRestrictionInfo{Name="MDSCHEMA_SAP_VARIABLES",             Columns=new string[]{"CATALOG_NAME", "SCHEMA_NAME", "CUBE_NAME", "VARIABLE_NAME"}} },
                    { Schemas.Functions,                  new SchemaRestrictionInfo{Name="MDSCHEMA_FUNCTIONS",                 Columns=new string[]{"LIBRARY_NAME", "INTERFACE_NAME", "FUNCTION_NAME", "ORIGIN"}} },
                };
            }
        }

        /// <summary> Creates an MdxGenerator instance for this DataAccessor </summary>
        private class MdxGeneratorScope: MdxGenerator
        {
            private readonly DataAccessorBase _da;
            /// <summary>
            /// Creating the scope makes it the accessor's current generator, replacing any
            /// generator that was already set.
            /// </summary>
            internal MdxGeneratorScope(DataAccessorBase da) : base(da)
            {
                da._currentMdxGenerator = this;
                _da = da;
            }

            protected override void Dispose(bool disposing)
            {
                // Resets the current generator to null instead of restoring an earlier one. After
                // a nested scope ends, the accessor therefore has no current generator, even if an
                // outer scope is still alive.
                _da._currentMdxGenerator = null;
                base.Dispose(disposing);
            }
        }

        protected enum MdxObjectTypes
        {
            Member,
            Set,
            DaxMeasure,
            Script
        }

        #endregion
    }
}
