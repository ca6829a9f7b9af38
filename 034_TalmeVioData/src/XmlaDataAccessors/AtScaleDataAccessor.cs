/*
 * Handles data access for AtScale by sending SQL queries and query modifiers to a nested ODBC
 * relational accessor, while every other query goes through the XMLA base class. OLAP metadata
 * lookups add fallbacks. A member lookup by unique name that misses tries the measures hierarchy
 * and then session metadata. A dimension, hierarchy or level lookup that misses scans the full
 * metadata list. Level, child and measure rowsets get calculations appended after the base call.
 * Both fields are built once in the constructor and shared by every routing method.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using TalmeVio;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.AnalysisServices.Xmla;
using TalmeVio.Data.Relational;
using TalmeVio.Data.Sql;
using TalmeVio.Data.Sql.Hadoop.Hive;

namespace TalmeVio.Data.XmlaDataAccessors
{
    /// <summary>
    /// This class provides advanced access to AtScale Data Warehouses and a traditional XMLA connection to AtScale OLAP.
    /// </summary>
    public class AtScaleDataAccessor : AdomdDataAccessor
    {
        /// <summary>
        /// Handles all SQL-side work: connection building, command text, rebuilding and execution
        /// for queries routed away from XMLA.
        /// </summary>
        private RelationalAccessor _relationalAccessor;
        /// <summary>
        /// Declared as the relational generator type but created as the Hive generator, so SQL
        /// instructions come out in Hive dialect.
        /// </summary>
        private Data.Relational.SqlGenerator _sqlgen;

        public AtScaleDataAccessor(System.Globalization.CultureInfo currentCulture, IXmlaProviderFactory factory)
            : base(currentCulture, factory)
        {
            _relationalAccessor = new RelationalAccessor(currentCulture);
            _sqlgen = new Data.Sql.Hadoop.Hive.SqlGenerator(currentCulture);
        }

        /// <summary>
        /// Advertises SQL and custom instructions for every connection; the Conn argument is not
        /// consulted.
        /// </summary>
        public override Data.Access.QueryTypes GetUsableQueryTypes(Connection Conn)
        {
            return Data.Access.QueryTypes.Sql | Data.Access.QueryTypes.CustomInstruction;
        }

        /// <summary>
        /// Single routing test shared by GetCommandText and both Execute methods; RebuildQuery uses
        /// a narrower test that only matches SqlQuery.
        /// </summary>
        private bool UseRelationalAccessorForQuery(ITableQuery Query)
        {
            return Query is SqlQuery || Query is Data.Relational.QueryModifier;
        }

        public override RelationalConnection GetRelationalConnection(Connection conn)
        {
            return _relationalAccessor.GetRelationalConnection(conn);
        }

        public override DbConnection GetDbConnection(RelationalConnection Conn)
        {
            return _relationalAccessor.GetDbConnection(Conn);
        }

        public override string GetCommandText(ITableQuery Query)
        {
            if (UseRelationalAccessorForQuery(Query))
            {
                return _relationalAccessor.GetCommandText(Query);
            }
            return base.GetCommandText(Query);
        }

        /// <summary>
        /// SQL instruction types are rendered by the Hive generator, and all other instructions
        /// fall back to the base XMLA handling.
        /// </summary>
        public override string GetCommandText(Connection Conn, CustomInstruction Instruction)
        {
            switch (Instruction)
            {
                case SqlInstructionBase _:
                    return _sqlgen.GenerateSql(Instruction);
                default:
                    return base.GetCommandText(Conn, Instruction);
            }
        }

        public override bool GetProviderSupportsProp(RelationalConnection Conn, string Prop)
        {
            return _relationalAccessor.GetProviderSupportsProp(Conn, Prop);
        }

        /// <summary>
        /// Only SqlQuery is rebuilt relationally, so a QueryModifier is rebuilt by the base even
        /// though it executes through the relational accessor.
        /// </summary>
        public override void RebuildQuery(ITableQuery Query)
        {
            switch (Query)
            {
                case SqlQuery _:
                    _relationalAccessor.RebuildQuery(Query);
                    break;
                default:
                    base.RebuildQuery(Query);
                    break;
            }
        }

        public override void ExecuteQueryReader(ITableQuery Query, RowsetReaderHandler Handler)
        {
            if (UseRelationalAccessorForQuery(Query))
                _relationalAccessor.ExecuteQueryReader(Query, Handler);
            else
                base.ExecuteQueryReader(Query, Handler);
        }

        public override void ExecuteDataReader(ITableQuery Query, Action<IDataReader> action)
        {
            if (UseRelationalAccessorForQuery(Query))
                _relationalAccessor.ExecuteDataReader(Query, action);
            else
                base.ExecuteDataReader(Query, action);
        }

        /// <summary>
        /// Raw command text always runs over the relational connection, with no XMLA path.
        /// </summary>
        public override void ExecuteQueryReader(RelationalConnection Conn, string CommandText, RowsetReaderHandler Handler)
        {
            _relationalAccessor.ExecuteQueryReader(Conn, CommandText, Handler);
        }

        protected override Dictionary<string, string> RetrieveOlapRowImpl(Connection Conn, Guid Schema, object[] Restrictions)
        {
            Dictionary<string, string> olapRow;
            if (Schema == Access.Schemas.Members && Restrictions.RestrictionIsType<string>(8) && !Restrictions.RestrictionIsType<int>(11))
            {
                //for some reason Member_Type is needed to return measure member information - without it "XL3__Hierarchies" doesn't get put in the Response from the Xmla call
                //So this code is adding the Member_Type return value (anything other than "4")
                object[] tempRestrictions = new object[Math.Max(Restrictions.Length, 12)];
                // The restrictions are copied into a new array, so the caller's array is never
                // changed; for example, 9 restrictions become 12 slots with 9 copied and index 11
                // filled.
                Array.Copy(Restrictions, tempRestrictions, Restrictions.Length);
                tempRestrictions[11] = 8;
                Restrictions = tempRestrictions;
            }

            // The lookup uses the padded restrictions when padding applied; a null result means
            // not found and triggers the fallbacks below.
            olapRow = base.RetrieveOlapRowImpl(Conn, Schema, Restrictions);
            if (olapRow == null)
            {
                if (Schema == Access.Schemas.Members)
                {
                    if (Restrictions.RestrictionIsType<string>(8))
                    {
                        // It failed to find a cached member by its UniqueName.
                        // Try to find the member in the MEASURES dimension.
                        var MeasuresDimName = GetCubeProp(Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
                        // Level 0 of the measures hierarchy holds the measure members searched
                        // below.
                        var MeasureMembers = GetLevelMembers(Conn, MeasuresDimName, 0);

                        // Caching them under MEMBER_UNIQUE_NAME lets later lookups of any measure
                        // hit the cache instead of falling through again.
                        TryCacheOlapRowset(Conn, Access.Schemas.Members, "MEMBER_UNIQUE_NAME", MeasureMembers);

                        var UName = (string)Restrictions[8];
                        // Uses exact, case-sensitive string equality and takes the first matching
                        // member.
                        var CachedMember = MeasureMembers.FirstOrDefault(m => m["MEMBER_UNIQUE_NAME"] == UName);

                        // When neither the measures search nor the session lookup finds the
                        // member, the null from the base call is returned.
                        if (CachedMember != null)
                            return CachedMember;

                        //then look for member in session table variable


                        if (this.TryCreateSessionMemberMetadata(Conn, UName, out var member))
                            return member;


                    }
                }
                else
                {
                    // These stay null and -1 for any schema other than dimensions, hierarchies or
                    // levels, so the result stays null.
                    List<Dictionary<string, string>> metadata = null;
                    var index = -1;
                    string nameKey = null;

                    if (Schema == Access.Schemas.Dimensions)
                    {
                        metadata = GetDimensions(Conn);
                        index = 4; // 4 = DIMENSION_UNIQUE_NAME
                        nameKey = "DIMENSION_UNIQUE_NAME";
                    }
                    else if (Schema == Access.Schemas.Hierarchies)
                    {
                        metadata = GetHierarchies(Conn);
                        index = 5; // 5 = HIERARCHY_UNIQUE_NAME
                        nameKey = "HIERARCHY_UNIQUE_NAME";
                    }
                    else if (Schema == Access.Schemas.Levels)
                    {
                        metadata = GetLevels(Conn);
                        index = 6; // 6 = LEVEL_UNIQUE_NAME
                        nameKey = "LEVEL_UNIQUE_NAME";
                    }

                    // The null check short-circuits before index -1 could reach RestrictionIsType.
                    if (metadata != null && Restrictions.RestrictionIsType<string>(index))
                    {
                        var UName = (string)Restrictions[index];
                        // Linear scan returning the first row whose unique name matches exactly,
                        // or null.
                        olapRow = metadata.FirstOrDefault(r => r[nameKey] == UName);
                    }
                }
            }
            // May still be null when every fallback misses.
            return olapRow;
        }

        protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, Guid Schema, object[] Restrictions)
        {
            if (Schema == Access.Schemas.Members && this.AreRestrictionsForMeasuresLevel(Conn, Restrictions))
                return this.CreateMeasureMembers(Conn); // Avoid the MDSchemaMembers XMLA call, we know what's coming back.

            var rowset = base.RetrieveOlapRowsetImpl(Conn, Schema, Restrictions);

            // Calculations are merged into the measures rowset only after the base XMLA call
            // returns.
            if (Schema == Access.Schemas.Measures)
                this.AddCalculationsToMeasures(Conn, rowset);

            return rowset;
        }



        /// <summary>
        /// All three overloads fetch children from the base and then append calculations tied to
        /// the parent UniqueName, so paging arguments do not limit the added calculations.
        /// </summary>
        protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName)
        {
            var children = base.GetMemberChildrenImpl(Conn, UniqueName);
            this.AddCalculationsToChildren(Conn, UniqueName, children);
            return children;
        }

        protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName, long start, long count)
        {
            var children = base.GetMemberChildrenImpl(Conn, UniqueName, start, count);
            this.AddCalculationsToChildren(Conn, UniqueName, children);
            return children;
        }

        protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName, long start, long count, string[] props)
        {
            var children = base.GetMemberChildrenImpl(Conn, UniqueName, start, count, props);
            this.AddCalculationsToChildren(Conn, UniqueName, children);
            return children;
        }

        protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string Hierarchy, int LevelNumber)
        {
            // Measures-hierarchy check is done before the base call; calculations are added only
            // for non-measures hierarchies.
            var isMeasuresHierarchy = Hierarchy == GetCubeProp(Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
            var members = base.GetLevelMembersImpl(Conn, Hierarchy, LevelNumber);

            if (!isMeasuresHierarchy)
                this.AddCalculationsToLevel(Conn, Hierarchy, LevelNumber, members);

            return members;
        }

        protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName)
        {
            // The level's owning hierarchy is looked up through its HIERARCHY_UNIQUE_NAME property
            // to decide whether calculations apply.
            var isMeasuresHierarchy = GetLevelProp(Conn, UniqueName, "HIERARCHY_UNIQUE_NAME") == GetCubeProp(Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
            var members = base.GetLevelMembersImpl(Conn, UniqueName);

            if (!isMeasuresHierarchy)
                this.AddCalculationsToLevel(Conn, UniqueName, members);

            return members;
        }

        protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName, long start, long count)
        {
            // Same check as the unpaged overload; added calculations are not limited by start or
            // count.
            var isMeasuresHierarchy = GetLevelProp(Conn, UniqueName, "HIERARCHY_UNIQUE_NAME") == GetCubeProp(Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
            var members = base.GetLevelMembersImpl(Conn, UniqueName, start, count);

            if (!isMeasuresHierarchy)
                this.AddCalculationsToLevel(Conn, UniqueName, members);

            return members;
        }

        /// <summary>
        /// Nested SQL accessor that turns an XMLA Connection into an ODBC RelationalConnection.
        /// </summary>
        private class RelationalAccessor : Data.Sql.DataAccessor
        {
            public RelationalAccessor(System.Globalization.CultureInfo currentCulture)
                : base(currentCulture)
            {
            }

            protected override List<string> GetDatabases(RelationalConnection conn, DbConnection connection)
            {
                // Database enumeration always yields an empty list.
                return new List<string>(); // no need for now
            }

            public override RelationalConnection GetRelationalConnection(ITableQuery Query)
            {
                // A relational connection already attached to the query takes priority; otherwise
                // one is built from the query's XMLA connection.
                return Query.RelationalConnection ?? GetRelationalConnection(Query.Connection);
            }

            /// <summary>
            /// Builds a fresh ODBC relational connection on every call; no instance is reused.
            /// </summary>
            public RelationalConnection GetRelationalConnection(Connection conn)
            {
                string prev;
                System.Data.Odbc.OdbcConnectionStringBuilder cs;
                // An explicit XL3ConnectionString property is used as the full ODBC string, and
                // the server is ignored.
                if (conn.Properties.TryGetValue("XL3ConnectionString", out prev))
                {
                    cs = new System.Data.Odbc.OdbcConnectionStringBuilder(prev);
                }
                else
                {
                    cs = new System.Data.Odbc.OdbcConnectionStringBuilder();
                    if (conn.Server != null)
                    {
                        // The Uri constructor throws UriFormatException if the server value is not
                        // a valid absolute URI.
                        var uri = new Uri(conn.Server.Value);
                        cs["Host"] = uri.Host; // Host is just the address, without protocol, path and port
                    }
                }

                var r = new RelationalConnection(RelationalConnectionType.ODBC, new StringVariable(cs.ToString()));
                // Credentials are passed as prompted values only when the XMLA connection requires
                // a password.
                if (conn.RequiresPassword.Value)
                {
                    r.PromptCredentials = true;
                    r.PromptedUserID = conn.UserID;
                    r.PromptedPassword = conn.Password;
                }

                // Copies every property whose key starts with the case-sensitive prefix XL3,
                // including XL3ConnectionString itself.
                foreach (var kvp in conn.Properties)
                    if (kvp.Key.StartsWith("XL3"))
                        r.Properties[kvp.Key] = kvp.Value;

                // Keeps the SQL timeout matched to the XMLA connection's timeout.
                r.CommandTimeout = conn.CommandTimeout;

                return r;
            }
        }



    }
}
