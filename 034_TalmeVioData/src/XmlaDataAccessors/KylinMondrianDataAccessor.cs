using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.AnalysisServices.Xmla;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.XmlaDataAccessors
{
    public class KylinMondrianDataAccessor : AdomdDataAccessor
    {
        public KylinMondrianDataAccessor(System.Globalization.CultureInfo currentCulture, IXmlaProviderFactory factory) : base(currentCulture, factory)
        {
        }


        /// <summary>
        /// The base lookup runs first. The fallbacks treat restriction 4 (Measures) or 8 (Members)
        /// as a level unique name. The length checks keep the index in range, and a non-string
        /// value skips the fallback.
        /// </summary>
        protected override Dictionary<string, string> RetrieveOlapRowImpl(Connection Conn, Guid Schema, object[] Restrictions)
        {
            var ret = base.RetrieveOlapRowImpl(Conn, Schema, Restrictions);
            if (ret != null)
            {
                return ret;
            }

            if (Schema == Schemas.Measures && Restrictions.Length > 4)
            {
                if (Restrictions[4] is string levelUname
                    && this.TryCreateSessionMeasureMetadata(Conn, levelUname, out var props))
                    return props;
            }
            else if (Schema == Schemas.Members && Restrictions.Length > 8)
            {
                if (Restrictions[8] is string levelUname
                    && this.TryCreateSessionMemberMetadata(Conn, levelUname, out var props))
                    return props;
            }

            return null;
        }

        /// <summary>
        /// Converted restrictions go straight to the connection, so the request the server receives
        /// is the trimmed list from TryConvertRestrictions. If conversion fails, the base class
        /// handles the raw restrictions.
        /// </summary>
        protected override DataSet GetSchemaDataSet(Connection conn, IXmlaConnection connection, Guid Schema, object[] Restrictions)
        { 
            if (!TryConvertRestrictions(Schema, Restrictions, out string convertedName, out IXmlaRestrictionCollection convertedRestritions))
            { 
                return base.GetSchemaDataSet(conn, connection, Schema, Restrictions);
            }
            else 
            { 
                return connection.GetSchemaDataSet(convertedName, convertedRestritions);
            } 
        }

        protected override bool TryConvertRestrictions(Guid Schema, object[] Restrictions, out string convertedName, out IXmlaRestrictionCollection convertedRestritions)
        {
            // Only successful MemberProperties conversions are trimmed, and only the first
            // PROPERTY_VISIBILITY entry is removed.
            var ret = base.TryConvertRestrictions(Schema, Restrictions, out convertedName, out convertedRestritions);

            // we've seen Kylin throw an exception when passed a PROPERTY_VISIBILITY restriction for the MemberProperties schema
            if (ret && Schema == Schemas.MemberProperties 
                && convertedRestritions != null)
            {
                var rest = convertedRestritions.FirstOrDefault(r => r.Name == "PROPERTY_VISIBILITY");
                if (rest != null)
                {
                    convertedRestritions.Remove(rest);
                }
            }

            return ret;
        }
      
        protected override void FixMetadata(Connection Conn, Guid Schema, List<Dictionary<string, string>> Rowset)
        {
            if (Schema == Schemas.Dimensions)
            {
                // Only the list overload adds calculations to Measures rows; the single-row
                // overload does not.
                FixMetadataList(Conn, Rowset, FixDimensionsMetadata);
            }
            else if (Schema == Schemas.MemberProperties)
            {
                FixMetadataList(Conn, Rowset, FixMemberPropertiesMetadata);
            }
            else if (Schema == Schemas.Measures)
            {
                this.AddCalculationsToMeasures(Conn, Rowset);
            }
            base.FixMetadata(Conn, Schema, Rowset);
        }

        protected override void FixMetadata(Connection Conn, Guid Schema, Dictionary<string, string> Row)
        {
            if (Schema == Schemas.Dimensions)
            {
                FixDimensionsMetadata(Conn, Row);
            }
            else if (Schema == Schemas.MemberProperties)
            {
                FixMemberPropertiesMetadata(Conn, Row);
            }
            base.FixMetadata(Conn, Schema, Row);
        }


        private void FixMemberPropertiesMetadata(Connection conn, Dictionary<string, string> Row)
        {
            // AddDefault is given the schema-string form of true for PROPERTY_IS_VISIBLE.
            AddDefault(Row, "PROPERTY_IS_VISIBLE", BoolToSchemaString(true));
        }

        private void FixDimensionsMetadata(Connection conn, Dictionary<string, string> Row)
        {
            var defHier = Row["DEFAULT_HIERARCHY"];
            var hiers = GetDimHiers(conn, Row["DIMENSION_UNIQUE_NAME"]);
            // The fix applies only when DEFAULT_HIERARCHY is not among the dimension's
            // hierarchies. Multi-level hierarchies sort before attribute hierarchies, then by
            // unique name. Example: attribute "[D].[A]" and multi-level "[D].[Z]" picks "[D].[Z]".
            // With only attribute hierarchies "[D].[B]" and "[D].[A]", it picks "[D].[A]". An
            // empty hierarchy list leaves the row unchanged.
            if (!hiers.Any(h => h["HIERARCHY_UNIQUE_NAME"] == defHier))
            {
                var attr = hiers
                    .OrderBy(h => GetHierOrigin(h).IsAttributeHierarchy ? 1 : 0) // prefer a multi-level hierarchy
                    .ThenBy(h => h["HIERARCHY_UNIQUE_NAME"]).FirstOrDefault();
                if (attr != null)
                {
                    Row["DEFAULT_HIERARCHY"] = attr["HIERARCHY_UNIQUE_NAME"];
                }
            }
        }

        protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName)
        {
            // Same pattern as every member-list override below: children are zeroed at the last
            // level first, then calculated members are added for this parent.
            var mems = base.GetMemberChildrenImpl(Conn, UniqueName);
            FixChildrenMetadata(Conn, mems);
            this.AddCalculationsToChildren(Conn, UniqueName, mems);
            return mems;
        }

        protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName, long start, long count)
        {
            var mems = base.GetMemberChildrenImpl(Conn, UniqueName, start, count);
            FixChildrenMetadata(Conn, mems);
            this.AddCalculationsToChildren(Conn, UniqueName, mems);
            return mems;
        }


        protected override List<Dictionary<string, string>> GetMemberChildrenImpl(Connection Conn, string UniqueName, long start, long count, string[] props)
        {
            var mems = base.GetMemberChildrenImpl(Conn, UniqueName, start, count, props);
            FixChildrenMetadata(Conn, mems);
            this.AddCalculationsToChildren(Conn, UniqueName, mems);
            return mems;
        }

        protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string Hierarchy, int LevelNumber)
        {
            // Calculated members are added for the requested level after the last-level children
            // fix.
            var mems = base.GetLevelMembersImpl(Conn, Hierarchy, LevelNumber);
            FixChildrenMetadata(Conn, mems);
            this.AddCalculationsToLevel(Conn, Hierarchy, LevelNumber, mems);
            return mems;
        }

        protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName)
        {
            var mems = base.GetLevelMembersImpl(Conn, UniqueName);
            FixChildrenMetadata(Conn, mems);
            this.AddCalculationsToLevel(Conn, UniqueName, mems);
            return mems;
        }

        protected override List<Dictionary<string, string>> GetLevelMembersImpl(Connection Conn, string UniqueName, long start, long count)
        {
            var mems = base.GetLevelMembersImpl(Conn, UniqueName, start, count);
            FixChildrenMetadata(Conn, mems);
            this.AddCalculationsToLevel(Conn, UniqueName, mems);
            return mems;
        }


        /// <summary>
        /// Workaround - make sure members of the last level report no children.
        /// </summary>
        private void FixChildrenMetadata(Connection Conn, List<Dictionary<string, string>> mems)
        {

            if (mems.Count == 0)
                return;

            // The first member is arbitrary - the rest are the same
            var firstMem = mems[0];
            // The level count comes from the hierarchy's XL3_LEVEL_COUNT property, parsed with the
            // invariant culture.
            var levelCount =
                int.Parse(GetHierProp(Conn, firstMem["HIERARCHY_UNIQUE_NAME"], "XL3_LEVEL_COUNT"),
                    System.Globalization.CultureInfo.InvariantCulture);

            // Example: with 3 levels (numbers 0 to 2), a list at level 2 gets CHILDREN_CARDINALITY
            // "0" on every member, while a list at level 1 is left alone.
            if (int.Parse(firstMem["LEVEL_NUMBER"], System.Globalization.CultureInfo.InvariantCulture) < levelCount - 1)
                return;

            foreach (var mem in mems)
                mem["CHILDREN_CARDINALITY"] = 0.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
