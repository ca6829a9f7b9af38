/*
 * Turns DataEngine query results, which arrive as one string-keyed dictionary per row, into typed
 * metadata objects for the view layer. Most methods make a single DataEngine call and project each
 * row through the matching metadata constructor with a deferred Select. The engine call itself
 * runs at once, while the projection reruns on every enumeration. GetDimensionsMetadata merges the
 * per-measure-group queries, and the measure and tabular methods combine two queries with LINQ
 * joins and nested from clauses.
 */
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;

namespace TalmeVio.View
{
    internal static class DataEngineExtensions
    {
        #region Dimension

        /// <summary>
        /// Returns a collection of DimensionMetadata objects representing the dimensions
        /// in the currently selected cube.
        /// </summary>
        internal static IEnumerable<DimensionMetadata> GetDimensionsMetadata(
            this DataEngine dataEngine, Connection connection, string measuresUniqueName, IEnumerable<string> measureGroups)
        {
            // The Measures dimension is a special case, because it is not related to any perticular measure group.
            // To keep the MetaData interface usable, this function can be passed in a list of measure groups and will
            // then tailor the Measures and dimensions to that collection.
            // First get the Measures (and any measures with no measure group)
            var dictList = dataEngine.GetDimensions(connection);
            // With no measure groups to filter by, every row of the unfiltered dimension query is
            // returned as is.
            if (measureGroups == null || !measureGroups.Any())
            {
                return dictList.Select(m => new DimensionMetadata(m));
            }

            // Keyed by DIMENSION_UNIQUE_NAME, so a dimension shared by several measure groups
            // appears once. A later group's row replaces an earlier one, and callers such as
            // MetadataSorting impose the final order.
            var dimDict = new Dictionary<string, Dictionary<string, string>>();

            // The Measures dimension belongs to no measure group, so it is picked out of the full
            // list. The indexer throws KeyNotFoundException if any row lacks
            // DIMENSION_UNIQUE_NAME.
            Dictionary<string, string> measuresDict =
                dictList.FirstOrDefault(dim => dim["DIMENSION_UNIQUE_NAME"] == measuresUniqueName);

            // If no Measures row matches, the result holds only the dimensions of the listed
            // measure groups.
            if (measuresDict != null)
            {
                dimDict[measuresUniqueName] = measuresDict;
            }

            // Now get all the dimensions in the selected measures
            foreach (string measureGroup in measureGroups)
            {
                // One engine query per measure group.
                List<Dictionary<string, string>> dictListInner = dataEngine.GetDimensions(connection, measureGroup);
                foreach (Dictionary<string, string> dict in dictListInner)
                {
                    dimDict[dict["DIMENSION_UNIQUE_NAME"]] = dict;
                }
            }

            return dimDict.Values.Select(m => new DimensionMetadata(m));
        }

        internal static DimensionMetadata GetDimPropsMetadata(
            this DataEngine dataEngine, Connection connection, string dimensionUniqueName)
        {
            var dim = dataEngine.GetDimProps(connection, dimensionUniqueName);
            return new DimensionMetadata(dim);
        }

        /// <summary>
        /// The dimension's default hierarchy name is read once and handed to each
        /// HierarchyMetadata, which compares it to its own unique name to set IsDefaultHierarchy.
        /// </summary>
        internal static IEnumerable<HierarchyMetadata> GetDimHiersMetadata(this DataEngine dataEngine, Connection connection, string dimensionUniqueName)
        {
            string defaultHierarchy = dataEngine.GetDimProp(connection, dimensionUniqueName, "XL3_DEFAULT_HIERARCHY");
            var dictList = dataEngine.GetDimHiers(connection, dimensionUniqueName);
            return dictList.Select(m => new HierarchyMetadata(m, defaultHierarchy));
        }

        #endregion Dimension

        #region Hierarchy

        /// <summary>
        /// Returns a collection of HierarchyMetadata objects representing the hierarchies
        /// in the currently selected cube.
        /// </summary>
        internal static IEnumerable<HierarchyMetadata> GetHierarchiesMetadata(this DataEngine dataEngine, Connection connection)
        {
            var dimDictList = dataEngine.GetDimensions(connection);
            // Each hierarchy looks up the default hierarchy of its own dimension. That is one
            // GetDimProp call per hierarchy, repeated each time the returned sequence is
            // enumerated.
            return dataEngine.GetHierarchies(connection).Select(m => new HierarchyMetadata(m, dataEngine.GetDimProp(connection, m["DIMENSION_UNIQUE_NAME"], "XL3_DEFAULT_HIERARCHY")));
        }

        #endregion Hierarchy

        #region Level

        internal static IEnumerable<LevelMetadata> GetHierLevelsMetadata(this DataEngine dataEngine, Connection connection,
                string hierarchyUniqueName)
        {
            // Levels are ordered numerically by LEVEL_NUMBER. Convert.ToInt32 maps a null value to
            // 0 and throws FormatException on non-numeric text; a missing key throws
            // KeyNotFoundException.
            var lvlList = dataEngine.GetHierLevels(connection, hierarchyUniqueName).OrderBy(lvl => System.Convert.ToInt32(lvl["LEVEL_NUMBER"]));
            return lvlList.Select(m => new LevelMetadata(m));
        }

        #endregion Level

        #region NamedSet

        /// <summary>
        /// Named sets of one hierarchy; the overload below returns those of the whole cube.
        /// </summary>
        internal static IEnumerable<NamedSetMetadata> GetNamedSetsMetadata(this DataEngine dataEngine, Connection connection, string hierarchyUniqueName)
        {
            var setList = dataEngine.GetNamedSets(connection, hierarchyUniqueName);
            return setList.Select(m => new NamedSetMetadata(m));
        }

        internal static IEnumerable<NamedSetMetadata> GetNamedSetsMetadata(this DataEngine dataEngine, Connection connection)
        {
            var setList = dataEngine.GetNamedSets(connection);
            return setList.Select(m => new NamedSetMetadata(m));
        }

        #endregion NamedSet

        #region Member

        internal static IEnumerable<MemberMetadata> GetLevelMembersMetadata(
            this DataEngine dataEngine, Connection connection, string levelUniqueName)
        {
            var dictList = dataEngine.GetLevelMembers(connection, levelUniqueName);
            return dictList.Select(m => new MemberMetadata(m));
        }

        /// <summary>
        /// Paged variant. count is widened to long and passed after start, matching the argument
        /// order of the engine call, and start defaults to the first member.
        /// </summary>
        internal static IEnumerable<MemberMetadata> GetLevelMembersMetadata(this DataEngine dataEngine, Connection connection, string levelUniqueName, int count, long start = 0)
        {
            var dictList = dataEngine.GetLevelMembers(connection, levelUniqueName, start, (long)count);
            return dictList.Select(m => new MemberMetadata(m));
        }

        /// <summary>
        /// Selects members by hierarchy and level number rather than by level unique name.
        /// </summary>
        internal static IEnumerable<MemberMetadata> GetHierarchyLevelMembersMetadata(this DataEngine dataEngine, Connection connection, string hierarchyUniqueName, int levelNumber)
        {
            var dictList = dataEngine.GetLevelMembers(connection, hierarchyUniqueName, levelNumber);
            return dictList.Select(m => new MemberMetadata(m));
        }

        internal static IEnumerable<MemberMetadata> GetMemberChildrenMetadata(this DataEngine dataEngine, Connection connection, string memberUniqueName)
        {
            var dictList = dataEngine.GetMemberChildren(connection, memberUniqueName);
            return dictList.Select(d => new MemberMetadata(d));
        }

        /// <summary>
        /// Paged variant, with the same start/count handling as the level-members overload.
        /// </summary>
        internal static IEnumerable<MemberMetadata> GetMemberChildrenMetadata(this DataEngine dataEngine, Connection connection, string memberUniqueName, int count, long start = 0)
        {
            var dictList = dataEngine.GetMemberChildren(connection, memberUniqueName, start, (long)count);
            return dictList.Select(d => new MemberMetadata(d));
        }

        internal static MemberMetadata GetMemberPropsMetadata(this DataEngine dataEngine, Connection connection, string memberUniqueName)
        {
            return new MemberMetadata(dataEngine.GetMemberProps(connection, memberUniqueName));
        }

        /// <summary>
        /// Wraps an already obtained MemberInfo together with levelcount in a MemberMetadata.
        /// </summary>
        internal static MemberMetadata GetMemberInfoMetadata(this DataEngine dataEngine, Connection connection, MemberInfo info, int levelcount)
        {
            return new MemberMetadata(info, levelcount);
        }

        #endregion Member

        #region Measure

        /// <summary>
        /// The measures are the level-0 members of the measures hierarchy, whose name comes from a
        /// cube property, inner-joined with the measure rows on unique name. Only measures present
        /// in both queries are returned, in member order. A measure row without MEASURE_UNIQUE_NAME
        /// throws when the join reads its key.
        /// </summary>
        internal static IEnumerable<MeasureMetadata> GetMeasuresMetadata(this DataEngine dataEngine, Connection connection)
        {
            return from mem in dataEngine.GetHierarchyLevelMembersMetadata(connection, dataEngine.GetCubeProp(connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"), 0)
                   join mea in dataEngine.GetMeasures(connection) on mem.UniqueName equals mea["MEASURE_UNIQUE_NAME"]
                   select new MeasureMetadata(mea);
        }

        internal static MeasureMetadata GetMeasurePropsMetadata(this DataEngine dataEngine, Connection connection, string measureUniqueName)
        {
            return new MeasureMetadata(dataEngine.GetMeasureProps(connection, measureUniqueName));
        }

        #endregion Measure

        #region Kpi

        internal static IEnumerable<KpiMetadata> GetKpisMetadata(this DataEngine dataEngine, Connection connection)
        {
            return dataEngine.GetKpis(connection).Select(m => new KpiMetadata(m));
        }

        #endregion Kpi

        #region TabularAggregateMeasure

        internal static IEnumerable<TabularAggregateMeasureMetadata> GetTabularAggregateMeasuresMetadata(this DataEngine dataEngine, Connection connection)
        {
            // Tables are fetched when the query is built, while each table's columns are fetched
            // during enumeration. A column becomes an aggregate measure only when
            // XL3_COLUMN_DEF_AGG_FUNC is present with a non-null value.
            return from table in dataEngine.GetTables(connection, false)
                   from column in dataEngine.GetTableColumns(connection, table["XL3_TABLE_NAME"], false)
                   where column.TryGetValue("XL3_COLUMN_DEF_AGG_FUNC", out string aggFunc) && aggFunc != null
                   select new TabularAggregateMeasureMetadata(dataEngine, connection, table, column);
        }

        #endregion TabularAggregateMeasure

        #region Properties

        internal static bool DisplayMeasuresAsStandardHierarchy(this DataEngine dataEngine, Connection connection)
        {
            // The answer comes from a provider capability check, not from cube metadata.
            return dataEngine.GetProviderSupportsProp(connection, "MEASURES_MULTI_LEVEL");
        }

        #endregion Properties
    }
}
