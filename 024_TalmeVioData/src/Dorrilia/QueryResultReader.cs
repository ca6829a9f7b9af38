/*
 * Streams a query's JSON result into a QueryReaderHandler in a fixed order of callbacks: begin,
 * axis layout (filter hierarchies, then each result axis's hierarchies and requested member
 * properties), axis tuples, format strings, cells, end. Each phase runs only if the handler's
 * matching Read flag is set. While the axis phases run, ReadAll records where the measures
 * hierarchy sits and keeps measure metadata in instance fields. ReadItems' local functions then
 * use that metadata per cell ordinal to decide the date or period formatting, whether a cell is
 * writeable and whether it has a picklist. ReadAll must therefore finish its axis phases before
 * any cells are read, and one instance serves one read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.Alias;
using TalmeVio.Data.MultidimensionalQuery;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.Dorrilia
{
    /// <summary>
    /// Reads the JSON result of an Dorrilia query and passes axes and cells to a query reader handler.
    /// </summary>
    internal class QueryResultReader
    {
        private readonly DorriliaDataAccessor _accessor;
        private readonly Report _report;
        private readonly QueryDataRequest _query;
        private readonly QueryReaderHandler _handler;
        /// <summary>
        /// Fixed at construction: when the report asks for the UPDATEABLE cell property, every
        /// emitted cell carries it and gaps in cell ordinals are filled with empty cells.
        /// </summary>
        private readonly bool _updateableRequested;

        /// <summary>
        /// Set only when the measures hierarchy is on the filter axis with exactly one selected
        /// member; these then apply to every cell.
        /// </summary>
        private bool filterMeasureHasPicklist;
        private bool filterMeasureIsSubsidiaryView;
        /// <summary>
        /// Indices of tuples on the measures axis whose measure has a picklist or is a subsidiary
        /// view. They are created only when measures are on a result axis, and ReadAll sets them
        /// back to null if they stay empty.
        /// </summary>
        private HashSet<int> axisTuplesWithPicklist;
        private HashSet<int> subsidiaryViews;
        /// <summary>
        /// Cumulative axis sizes used with GetCoordinatesFromTotalSizes to split a flat cell
        /// ordinal into one coordinate per result axis.
        /// </summary>
        private int[] axesTotalSizes;
        /// <summary>
        /// Metadata of the single filter measure or of the hierarchy's default measure, used when
        /// no per-tuple metadata applies.
        /// </summary>
        private Dictionary<string, string> measureMeta;
        /// <summary>
        /// Measure metadata per tuple position on the measures axis, filled while axis tuples are
        /// read.
        /// </summary>
        private Dictionary<string, string>[] axisMeasureMetas;

        private Report OriginalQuery
        {
            get
            {
                // A TupleQuery wraps another report; drill state and member properties are taken
                // from the wrapped report rather than the tuple query itself.
                if ((object)_report is TupleQuery<string> tupleQuery)
                {
                    return tupleQuery.OriginalQuery;
                }
                return _report;
            }
        }

        /// <summary>
        /// Unused and -1 mean the measures hierarchy has not yet been found on an axis; ReadAll
        /// sets both once the hierarchy is located.
        /// </summary>
        private Axes measAxis = Axes.Unused;
        private int measHierIdx = -1;

        public QueryResultReader(DorriliaDataAccessor accessor, Report report, QueryDataRequest query, QueryReaderHandler handler)
        {
            _accessor = accessor;
            _report = report;
            _query = query;
            _handler = handler;
            _updateableRequested = _report.CellProperties.Contains("UPDATEABLE");
        }

        /// <summary>
        /// Drives the whole read. The reader is passed on to ReadCells only when the handler wants
        /// cell data and every axis up to the last one with dimensions produced at least one tuple.
        /// </summary>
        internal void ReadAll(JsonTextReader reader)
        {
            Connection conn = _report.Connection;
            // Query axes name their dimensions by ANA_ID; this maps each ANA_ID to a hierarchy
            // unique name, and the next line gives the reverse map. ToDictionary throws if either
            // side repeats.
            Dictionary<string, string> hierLookup = _accessor.GetHierarchies(conn).ToDictionary(h => h["ANA_ID"], h => h["HIERARCHY_UNIQUE_NAME"]);
            Dictionary<string, string> anaIdLookup = hierLookup.ToDictionary(kvp => kvp.Value, kvp => kvp.Key);
            Dictionary<string, Dictionary<string, string>> measuresByUniqueName = _accessor.GetMeasures(conn).ToDictionary(m => m["MEASURE_UNIQUE_NAME"]);
            var drilledKeysByAxis = new List<HashSet<string>[]>();
            var memberPropsByAxis = new List<MemberPropInfo[][]>();
            // Position 0 is the filter axis; the remaining positions become result axes numbered
            // from 0, which Axis.GetAxisEnum turns into the axis enum.
            QueryAxis filterAxis = _query.axesByAxisPosition[0];
            QueryAxis[] axes = _query.axesByAxisPosition.Skip(1).ToArray();
            bool[] axisHasDimensions = new bool[axes.Length];
            bool[] axisHasTuples = new bool[axes.Length];
            // For example, result axes with 3 and 4 tuples give sizes 3 and 4. Their totals let
            // each cell ordinal be mapped back to a tuple on each axis.
            int[] axisSizes = axes.Select(GetAxisSize).ToArray();
            axesTotalSizes = QueryReaderHandler.GetTotalSizes(axisSizes);
            bool fontFlagsRequested = _report.CellProperties.Contains("FONT_FLAGS");

            _handler.OnBegin();

            if (_handler.ReadAxesInfo)
            {
                _handler.OnBeforeAxesInfo();

                if (_handler.ReadAxesFilters)
                {
                    for (int i = 0; i < filterAxis.dimensions.Length; i++)
                    {
                        _handler.OnFilterAxes(i, hierLookup[filterAxis.dimensions[i]]);
                    }
                }

                for (int axisIdx = 0; axisIdx < axes.Length; axisIdx++)
                {
                    Axes axisEnum = Axis.GetAxisEnum(axisIdx);
                    Report originalQuery = OriginalQuery;
                    Axis reportAxis = originalQuery?.Axes?[axisEnum];
                    QueryAxis queryAxis = axes[axisIdx];
                    var drilledKeys = new HashSet<string>[queryAxis.dimensions.Length];
                    var memberProps = new MemberPropInfo[queryAxis.dimensions.Length][];

                    // A values axis reports a single hierarchy with no member properties, so its
                    // drilled-key and member-property slots stay null.
                    if (queryAxis.hasValuesDimension)
                    {
                        string valuesHierUn = hierLookup["XL3Values"];
                        _handler.OnAxesInfo(axisIdx, valuesHierUn, (List<string>)null);
                    }
                    else
                    {
                        // When the axis does not keep per-dimension selections, drilled members of
                        // the whole axis are sorted into sets by the dimension of their hierarchy.
                        // Members whose hierarchy is not on this axis give index -1 and are
                        // dropped. The anaIdLookup indexer throws for an unknown hierarchy.
                        if (reportAxis?.UsingDimensionSelections == false)
                        {
                            // Every slot gets a set so later Contains checks on this axis have one
                            // per dimension.
                            for (int i = 0; i < drilledKeys.Length; i++)
                            {
                                drilledKeys[i] = new HashSet<string>();
                            }

                            foreach (DrilledMember drilled in ReportExtensions.GetDistinctDrilledMembers(reportAxis, originalQuery.DrillMode))
                            {
                                string drilledHierUn = _accessor.GetMemberProp(conn, drilled.UniqueName, "HIERARCHY_UNIQUE_NAME");
                                int drilledDimIdx = Array.IndexOf(queryAxis.dimensions, anaIdLookup[drilledHierUn]);
                                if (drilledDimIdx != -1)
                                {
                                    drilledKeys[drilledDimIdx].Add(DorriliaDataAccessor.GetKeyFromUniqueName(drilled.UniqueName));
                                }
                            }
                        }

                        for (int dimIdx = 0; dimIdx < queryAxis.dimensions.Length; dimIdx++)
                        {
                            // Marks an axis as having dimensions only when the loop runs at least
                            // once; an axis with none stays false and is ignored by the later
                            // all-axes-have-tuples check.
                            axisHasDimensions[axisIdx] = true;

                            // Per-dimension selections give each dimension its own drilled set,
                            // built from the keys of that dimension's distinct drilled members.
                            if (reportAxis?.UsingDimensionSelections == true)
                            {
                                DrilledMemberCollection drilledMembers = ReportExtensions.GetDistinctDrilledMembers(reportAxis.Dimensions[dimIdx], originalQuery.DrillMode);
                                drilledKeys[dimIdx] = drilledMembers.Select(dm => DorriliaDataAccessor.GetKeyFromUniqueName(dm.UniqueName)).ToHashSet();
                            }

                            MemberPropertyCollection props = reportAxis?.UsingDimensionSelections == true
                                ? reportAxis.Dimensions[dimIdx].MemberProperties
                                : reportAxis.MemberProperties;
                            string hierUn = hierLookup[queryAxis.dimensions[dimIdx]];

                            // When no properties are requested, memberProps stays null for this
                            // dimension, the handler receives null names, and no properties are
                            // gathered for its members later.
                            if (props.Any())
                            {
                                // Name is the raw property name used to look values up on members;
                                // UniqueName comes from FixAttributeName with this hierarchy and
                                // is the name the handler sees.
                                memberProps[dimIdx] = props.Select(prop => new MemberPropInfo(prop.Name, _accessor.FixAttributeName(prop.Name, hierUn), MemberProperty.GetSystemPropertyDataType(prop.Name))).ToArray();
                            }

                            List<string> propNames = memberProps[dimIdx] != null
                                ? new List<string>(memberProps[dimIdx].Select(mpi => mpi.UniqueName))
                                : null;
                            _handler.OnAxesInfo(axisIdx, hierUn, propNames);

                            // Remembers where the measures hierarchy is; if several axes match,
                            // the last match wins.
                            if (hierUn == _report.MeasuresHierarchyUniqueName)
                            {
                                measAxis = axisEnum;
                                measHierIdx = dimIdx;
                            }
                        }
                    }

                    drilledKeysByAxis.Add(drilledKeys);
                    memberPropsByAxis.Add(memberProps);
                }

                _handler.OnAfterAxesInfo();
            }

            // Measures were not found on a result axis, either because they are absent there or
            // because axis info was not read, so the filter axis is searched by the measures
            // hierarchy's ANA_ID.
            if (measAxis == Axes.Unused)
            {
                string measAnaId = _accessor.GetHierProp(conn, _report.MeasuresHierarchyUniqueName, "ANA_ID");
                measHierIdx = Array.IndexOf(_query.axesByAxisPosition[0].dimensions, measAnaId);
                if (measHierIdx != -1)
                {
                    measAxis = Axes.Filters;
                    // Filter-level metadata is taken only for a single selected measure. With
                    // several measures selected, measureMeta stays null and both filter flags stay
                    // false.
                    if (_query.axesByAxisPosition[0].members[measHierIdx].Length == 1)
                    {
                        HierarchyMembers measMembers = _accessor.GetHierarchyMembers(conn, _report.MeasuresHierarchyUniqueName);
                        // The key is looked up among the hierarchy's members, turned into a member
                        // record, and its unique name selects the measure metadata. Each lookup
                        // throws if the entry is missing.
                        Dictionary<string, string> measMember = _accessor.CreateMember(conn, _report.MeasuresHierarchyUniqueName, measMembers.memberLookupByKey[_query.axesByAxisPosition[0].members[measHierIdx][0]]);
                        measureMeta = measuresByUniqueName[measMember["MEMBER_UNIQUE_NAME"]];
                        filterMeasureHasPicklist = measureMeta.ContainsKey(Properties.Dorrilia.Measure.DimensionPicklist);
                        filterMeasureIsSubsidiaryView = AccessorBase.SchemaStringToBool(measureMeta[Properties.Dorrilia.Measure.IsSubsidiaryView]);
                    }
                }
                else
                {
                    // The measures hierarchy is on no axis, so the default measure's metadata is
                    // used for date typing only. The picklist and subsidiary flags stay false.
                    string defaultMeasure = _accessor.GetHierProp(conn, _report.MeasuresHierarchyUniqueName, "DEFAULT_MEMBER");
                    if (defaultMeasure != null)
                    {
                        measureMeta = measuresByUniqueName[defaultMeasure];
                    }
                }
            }
            else
            {
                // One metadata slot per tuple on the measures axis. If the position falls outside
                // the result axes, the array stays null.
                int measAxisPos = Axis.GetAxisPosition(measAxis);
                if (measAxisPos > -1 && measAxisPos < axisSizes.Length)
                {
                    axisMeasureMetas = new Dictionary<string, string>[axisSizes[measAxisPos]];
                }
                axisTuplesWithPicklist = new HashSet<int>();
                subsidiaryViews = new HashSet<int>();
            }

            if (_handler.ReadAxes)
            {
                _handler.OnBeforeAxes();

                // Member captions are aliased only when the store has member aliases of the
                // by-level kind. Another alias type makes the as-cast give null, and aliasing is
                // skipped.
                SchemaAliasByLevel memberAliases = _accessor.Aliases.TryGetAliases(conn, Schemas.Members, out SchemaAlias aliases) && aliases.HasAliases
                    ? aliases as SchemaAliasByLevel
                    : null;

                for (int axisIdx = 0; axisIdx < axes.Length; axisIdx++)
                {
                    Axes axisEnum = Axis.GetAxisEnum(axisIdx);
                    QueryAxis queryAxis = axes[axisIdx];

                    // A values axis emits exactly one member at dimension 0: the first member of
                    // the values hierarchy, writeable, with no properties.
                    if (queryAxis.hasValuesDimension)
                    {
                        axisHasTuples[axisIdx] = true;
                        string valuesHierUn = hierLookup["XL3Values"];
                        HierarchyMembers valuesMembers = _accessor.GetHierarchyMembers(conn, valuesHierUn);
                        Dictionary<string, string> valuesMember = _accessor.CreateMember(conn, valuesHierUn, valuesMembers.members[0]);
                        _handler.OnAxes(axisIdx, 0, valuesMember["MEMBER_UNIQUE_NAME"], valuesMember["MEMBER_CAPTION"], valuesMember["LEVEL_UNIQUE_NAME"], int.Parse(valuesMember["LEVEL_NUMBER"], CultureInfo.InvariantCulture), MemberDisplayInfo.IsWriteable, (PropertyCollection)null);
                    }
                    else
                    {
                        string[] dims = queryAxis.dimensions;
                        HierarchyMembers[] dimMembers = dims.Select(h => _accessor.GetHierarchyMembers(conn, hierLookup[h])).ToArray();
                        // Per-dimension cache, so CreateMember runs once per distinct key even
                        // though a key repeats across many tuples of a cross join.
                        Dictionary<string, Dictionary<string, string>>[] createdMembers = dims.Select(_ => new Dictionary<string, Dictionary<string, string>>()).ToArray();
                        int tupleIdx = 0;
                        IEnumerable<string[]> tuples = queryAxis.tuples;

                        // Explicit tuples are used when present. Otherwise each member list is
                        // cross joined; for example, lists of 2 and 3 members give 6 tuples,
                        // matching GetAxisSize.
                        foreach (string[] tuple in tuples ?? SetExtenstions.Crossjoin<string>(queryAxis.members, true))
                        {
                            axisHasTuples[axisIdx] = true;

                            for (int dimIdx = 0; dimIdx < tuple.Length; dimIdx++)
                            {
                                string key = tuple[dimIdx];
                                if (!dimMembers[dimIdx].memberLookupByKey.TryGetValue(key, out Member member))
                                {
                                    // A tuple key unknown to its hierarchy aborts the whole read.
                                    throw new ArgumentOutOfRangeException("Could not find member " + key + " in " + dims[dimIdx] + ".");
                                }

                                if (!createdMembers[dimIdx].TryGetValue(key, out Dictionary<string, string> memberInfo))
                                {
                                    memberInfo = _accessor.CreateMember(conn, hierLookup[dims[dimIdx]], member);
                                    createdMembers[dimIdx].Add(key, memberInfo);
                                }

                                // Every member starts writeable. HasChildren is added when
                                // CHILDREN_CARDINALITY is above 0, and IsDrilled only for such
                                // members whose key is in the axis dimension's drilled set.
                                MemberDisplayInfo displayInfo = MemberDisplayInfo.IsWriteable;
                                if (int.Parse(memberInfo["CHILDREN_CARDINALITY"], CultureInfo.InvariantCulture) > 0)
                                {
                                    displayInfo |= MemberDisplayInfo.HasChildren;
                                    if (drilledKeysByAxis[axisIdx][dimIdx].Contains(key))
                                    {
                                        displayInfo |= MemberDisplayInfo.IsDrilled;
                                    }
                                }

                                string uniqueName = memberInfo["MEMBER_UNIQUE_NAME"];
                                string caption = memberInfo["MEMBER_CAPTION"];
                                string levelUniqueName = memberInfo["LEVEL_UNIQUE_NAME"];
                                int levelNumber = int.Parse(memberInfo["LEVEL_NUMBER"], CultureInfo.InvariantCulture);
                                // The member at measHierIdx on the measures axis is the tuple's
                                // measure; only that member carries measure metadata and style
                                // properties.
                                bool isMeasure = axisEnum == measAxis && dimIdx == measHierIdx;
                                PropertyCollection props = null;

                                if (isMeasure)
                                {
                                    // Stored by tuple position so that a cell's coordinate on this
                                    // axis later finds its measure.
                                    Dictionary<string, string> meta = axisMeasureMetas[tupleIdx] = measuresByUniqueName[uniqueName];

                                    if (meta.ContainsKey(Properties.Dorrilia.Measure.DimensionPicklist))
                                    {
                                        axisTuplesWithPicklist.Add(tupleIdx);
                                    }

                                    // Subsidiary-view measures are shown read-only, and their
                                    // tuple is recorded so their cells are emitted read-only as
                                    // well.
                                    if (AccessorBase.SchemaStringToBool(meta[Properties.Dorrilia.Measure.IsSubsidiaryView]))
                                    {
                                        subsidiaryViews.Add(tupleIdx);
                                        displayInfo &= ~MemberDisplayInfo.IsWriteable;
                                    }

                                    if (fontFlagsRequested && meta.TryGetValue(Properties.Dorrilia.Measure.Style, out string styleId))
                                    {
                                        LineItemStyle style = _accessor.GetLineItemStyle(styleId);
                                        // Bit 1 marks bold and bit 2 italic. Bold counts as set
                                        // unless it compares equal to false; for example, bold
                                        // unset and italic true gives 3.
                                        int fontFlags = (style.bold != false ? 1 : 0) | (style.italic ? 2 : 0);
                                        if (fontFlags > 0 || style.indent > 0)
                                        {
                                            props = new PropertyCollection();
                                            if (fontFlags > 0)
                                            {
                                                props.Add("FONT_FLAGS", fontFlags.ToString(CultureInfo.InvariantCulture));
                                            }
                                            if (style.indent > 0)
                                            {
                                                props.Add("INDENT", style.indent.ToString(CultureInfo.InvariantCulture));
                                            }
                                        }
                                    }
                                }

                                // Requested properties come first from the member's own property
                                // values, formatted in the accessor's culture with the raw value
                                // kept. Otherwise they come from the created member record, and a
                                // property found in neither is left out.
                                MemberPropInfo[] propInfos = memberPropsByAxis[axisIdx][dimIdx];
                                if (propInfos != null)
                                {
                                    if (props == null)
                                    {
                                        props = new PropertyCollection();
                                    }

                                    for (int p = 0; p < propInfos.Length; p++)
                                    {
                                        string propName = propInfos[p].Name;
                                        object propValue = null;
                                        if (member.MemberProperties?.TryGetValue(propName, out propValue) ?? false)
                                        {
                                            string propText = PropertyCollection.PropValToString(propValue, _accessor.CurrentCulture);
                                            props.Add(propInfos[p].UniqueName, propText, propValue);
                                        }
                                        else if (memberInfo.TryGetValue(propName, out string infoText))
                                        {
                                            props.Add(propInfos[p].UniqueName, infoText);
                                        }
                                    }
                                }

                                // Alias resolution can use the properties gathered above, so it
                                // must run after them.
                                if (memberAliases != null)
                                {
                                    caption = memberAliases.Resolve(uniqueName, caption, levelUniqueName, props);
                                }

                                _handler.OnAxes(axisIdx, dimIdx, uniqueName, caption, levelUniqueName, levelNumber, displayInfo, props);
                            }

                            // Counts tuples, not members, so tupleIdx is the tuple's position on
                            // this axis starting at 0.
                            tupleIdx++;
                        }
                    }
                }

                _handler.OnAfterAxes();
            }

            // Empty sets become null so the per-cell checks skip the coordinate computation.
            if (axisTuplesWithPicklist?.Count == 0)
            {
                axisTuplesWithPicklist = null;
            }
            if (subsidiaryViews?.Count == 0)
            {
                subsidiaryViews = null;
            }

            // For example, [true, false] gives 0, so only axis 0 must have tuples. If no axis has
            // dimensions, the result is -1, nothing is taken, and All returns true.
            int lastAxisWithDimensions = Array.LastIndexOf(axisHasDimensions, true);
            bool allAxesHaveTuples = axisHasTuples.Take(lastAxisWithDimensions + 1).All(b => b);

            if (_handler.ReadCellData)
            {
                string filterFormatString = null;
                // Every measure's default format string is passed on. A separate filter format
                // string is given only when the measures dimension is on the filter axis with at
                // least one member, and then the first member is used.
                Dictionary<string, string> formatStrings = _accessor.GetMeasures(conn).ToDictionary(m => m["MEASURE_UNIQUE_NAME"], m => m["DEFAULT_FORMAT_STRING"]);
                var measuresDim = _report.MeasuresDimension;

                if ((int)measuresDim.Dimensions.Axis.ID == (int)Axes.Filters)
                {
                    string measAnaId = _accessor.GetHierProp(conn, measuresDim.UniqueName, "ANA_ID");
                    int filterIdx = Array.IndexOf(filterAxis.dimensions, measAnaId);
                    if (filterIdx > -1 && filterAxis.members[filterIdx].Length != 0)
                    {
                        string measKey = filterAxis.members[filterIdx][0];
                        string measUniqueName = DorriliaDataAccessor.GetMemberUniqueName(measuresDim.UniqueName, measKey);
                        filterFormatString = _accessor.GetMeasureProp(conn, measUniqueName, "DEFAULT_FORMAT_STRING");
                    }
                }

                _handler.OnFormatInfo(filterFormatString, formatStrings);
                _handler.OnBeforeCells();
                // When a needed axis has no tuples, the before and after cell callbacks still fire
                // but the JSON cells are not read.
                if (allAxesHaveTuples)
                {
                    ReadCells(reader);
                }
                _handler.OnAfterCells();
            }

            _handler.OnEnd();
        }

        /// <summary>
        /// A values axis counts as 1 and explicit tuples count themselves. Otherwise the size is
        /// the product of the member counts: lists of 2 and 3 give 6, any empty list gives 0, and
        /// no lists give 0.
        /// </summary>
        private int GetAxisSize(QueryAxis queryAxis)
        {
            if (queryAxis.hasValuesDimension)
            {
                return 1;
            }
            if (queryAxis.tuples != null)
            {
                return queryAxis.tuples.Length;
            }
            if (queryAxis.members == null || queryAxis.members.Length == 0)
            {
                return 0;
            }

            int size = 1;
            for (int i = 0; i < queryAxis.members.Length; i++)
            {
                size *= queryAxis.members[i].Length;
            }
            return size;
        }

        /// <summary>
        /// Moves forward token by token, remembering the last property name, until an array opens
        /// under "items"; ReadItems then consumes it. If no such array exists, the reader runs to
        /// the end and no cells are emitted.
        /// </summary>
        private void ReadCells(JsonTextReader reader)
        {
            string propertyName = null;
            while (reader.Read())
            {
                JsonToken token = reader.TokenType;
                if (token == JsonToken.StartArray)
                {
                    if (propertyName == "items")
                    {
                        ReadItems(reader);
                        return;
                    }
                }
                else if (token == JsonToken.PropertyName)
                {
                    propertyName = (string)reader.Value;
                }
            }
        }

        /// <summary>
        /// Each item is an array of cell ordinal, updateable flag and value, and position counts
        /// the tokens within the current item. measAxisIdx is 0 for columns, 1 for rows and -1
        /// otherwise; only columns and rows take part in per-tuple date typing.
        /// </summary>
        private void ReadItems(JsonTextReader reader)
        {
            int measAxisIdx = measAxis == Axes.Columns ? 0 : measAxis == Axes.Rows ? 1 : -1;
            // ReadCells has already consumed the items array's opening token, so each item raises
            // depth to 1, and the items array's closing token brings depth to -1 and ends the
            // read.
            int depth = 0;
            int position = 0;
            int ordinal = 0;
            int lastOutputtedOrdinal = -1;
            // Computed with ordinal 0 before any item is read. Each item's flag replaces it before
            // its value is emitted.
            bool updateable = !IsSubsidiaryView();

            OrderedDictionary<string, string> readCellProps = null;
            if (_updateableRequested)
            {
                readCellProps = new OrderedDictionary<string, string>();
                // Read-only cells carry UPDATEABLE with this fixed value and writeable cells carry
                // 0; both stay null when UPDATEABLE was not requested.
                readCellProps.Add("UPDATEABLE", 268435456.ToString(CultureInfo.InvariantCulture));
            }

            OrderedDictionary<string, string> writeCellProps = null;
            if (_updateableRequested)
            {
                writeCellProps = new OrderedDictionary<string, string>();
                writeCellProps.Add("UPDATEABLE", 0.ToString(CultureInfo.InvariantCulture));
            }

            // Shared HASPICKLIST set, merged into the props of each cell whose measure has a
            // picklist.
            var hasPicklistCellProps = new OrderedDictionary<string, string>();
            hasPicklistCellProps.Add("HASPICKLIST", AccessorBase.BoolToSchemaString(true));

            while (reader.Read())
            {
                switch (reader.TokenType)
                {
                    case JsonToken.StartArray:
                        depth++;
                        position = 0;
                        break;

                    case JsonToken.EndArray:
                        // An item that ends after its ordinal and flag has no value. When it is
                        // updateable, an empty text cell is still emitted so the cell can be
                        // written.
                        if (position == 2 && updateable)
                        {
                            OutputText(null);
                        }
                        depth--;
                        if (depth == -1)
                        {
                            return;
                        }
                        break;

                    case JsonToken.Integer:
                        // Json.NET reports integer tokens as long. Only flag value 1 makes the
                        // item updateable.
                        long intValue = (long)reader.Value;
                        switch (position)
                        {
                            case 0:
                                ordinal = (int)intValue;
                                break;
                            case 1:
                                updateable = intValue == 1L;
                                break;
                            case 2:
                                OutputNumber(intValue);
                                break;
                        }
                        position++;
                        break;

                    case JsonToken.Float:
                        if (position == 2)
                        {
                            OutputNumber((double)reader.Value);
                        }
                        position++;
                        break;

                    case JsonToken.String:
                        if (position == 2)
                        {
                            string text = (string)reader.Value;
                            // A DATE measure's "yyyy-MM-dd" text becomes an OLE Automation date
                            // number. A DATETIME measure's text goes through period formatting,
                            // and any other text is passed on as it is.
                            if (TryParseDate(text, out DateTime date))
                            {
                                OutputNumber(date.ToOADate());
                            }
                            else if (TryFormatPeriod(text, out string period))
                            {
                                OutputText(period);
                            }
                            else
                            {
                                OutputText(text);
                            }
                        }
                        position++;
                        break;

                    case JsonToken.Boolean:
                        if (position == 2)
                        {
                            OutputBoolean((bool)reader.Value);
                        }
                        position++;
                        break;
                }
            }

            void OutputNumber(double value)
            {
                // Each output first fills any ordinal gap, then sends the cell, then advances
                // lastOutputtedOrdinal, so ordinals are expected in ascending order.
                OutputSkippedCells();
                OrderedDictionary<string, string> props = GetCellProps();
                _handler.OnCell(ordinal, (double?)value, (string)null, props);
                lastOutputtedOrdinal = ordinal;
            }

            void OutputText(string value)
            {
                OutputSkippedCells();
                OrderedDictionary<string, string> props = GetCellProps();
                _handler.OnCell(ordinal, value, props);
                lastOutputtedOrdinal = ordinal;
            }

            void OutputBoolean(bool value)
            {
                OutputSkippedCells();
                OrderedDictionary<string, string> props = GetCellProps();
                _handler.OnCell(ordinal, (bool?)value, props);
                lastOutputtedOrdinal = ordinal;
            }

            // Only when UPDATEABLE is requested, gaps become empty read-only cells: with 3 last
            // emitted and 6 current, cells 4 and 5 are sent. Ordinals after the final item are not
            // filled.
            void OutputSkippedCells()
            {
                if (ordinal > lastOutputtedOrdinal + 1 && _updateableRequested)
                {
                    for (int skipped = lastOutputtedOrdinal + 1; skipped < ordinal; skipped++)
                    {
                        _handler.OnCell(skipped, (double?)null, (string)null, readCellProps);
                    }
                }
            }

            OrderedDictionary<string, string> GetCellProps()
            {
                // Writeable props need both the item's flag and a measure that is not a subsidiary
                // view. When UPDATEABLE was not requested, both sets are null, and a picklist cell
                // then gets only the HASPICKLIST set.
                OrderedDictionary<string, string> props = updateable && !IsSubsidiaryView() ? writeCellProps : readCellProps;
                AddPicklistProps(ref props);
                return props;
            }

            bool TryParseDate(string str, out DateTime dt)
            {
                if (str != null && IsDateMeasure() && DateTime.TryParseExact(str, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                {
                    return true;
                }
                dt = default(DateTime);
                return false;
            }

            // Returns true for any DATETIME measure and false otherwise. A MONTH text of year,
            // dash and month becomes the culture's abbreviated month name, a space and the year
            // minus its first two characters. For QUARTER and HALF_YEAR, text such as YYYYQn
            // becomes Qn YYYY. Other or missing period types keep the text unchanged.
            bool TryFormatPeriod(string str, out string period)
            {
                if (str != null && IsDateTimeMeasure(out Dictionary<string, string> meta))
                {
                    period = str;
                    if (meta.TryGetValue(Properties.Dorrilia.Measure.PeriodType, out string periodType))
                    {
                        switch (periodType)
                        {
                            case "MONTH":
                                int dash = str.IndexOf('-');
                                if (dash != -1)
                                {
                                    // int.Parse throws on a non-numeric year or month part, and a
                                    // month outside 1 to 12 falls outside the month-name array.
                                    int year = int.Parse(str.Substring(0, dash), CultureInfo.InvariantCulture);
                                    int month = int.Parse(str.Substring(dash + 1), CultureInfo.InvariantCulture);
                                    period = _accessor.CurrentCulture.DateTimeFormat.AbbreviatedMonthNames[month - 1] + " " + year.ToString(_accessor.CurrentCulture).Substring(2);
                                }
                                break;

                            case "QUARTER":
                            case "HALF_YEAR":
                                char marker = periodType == "QUARTER" ? 'Q' : 'H';
                                int markerIdx = str.IndexOf(marker);
                                if (markerIdx != -1)
                                {
                                    period = str.Substring(markerIdx) + " " + str.Substring(0, markerIdx);
                                }
                                break;

                            default:
                                period = str;
                                break;
                        }
                    }
                    return true;
                }
                period = null;
                return false;
            }

            bool IsDateMeasure()
            {
                return IsMeasureOfType("DATE", out _);
            }

            bool IsDateTimeMeasure(out Dictionary<string, string> meta)
            {
                return IsMeasureOfType("DATETIME", out meta);
            }

            // The filter or default measure is checked first. Otherwise the cell ordinal is split
            // into axis coordinates, and the coordinate on the measures axis selects that tuple's
            // metadata, with bounds checks on both arrays.
            bool IsMeasureOfType(string measureType, out Dictionary<string, string> meta)
            {
                if (measureMeta != null && measureMeta[Properties.Dorrilia.Measure.DataType] == measureType)
                {
                    meta = measureMeta;
                    return true;
                }

                if (axisMeasureMetas != null && measAxisIdx != -1)
                {
                    int[] coords = QueryReaderHandler.GetCoordinatesFromTotalSizes(axesTotalSizes, ordinal);
                    if (measAxisIdx < coords.Length && coords[measAxisIdx] < axisMeasureMetas.Length && axisMeasureMetas[coords[measAxisIdx]][Properties.Dorrilia.Measure.DataType] == measureType)
                    {
                        meta = axisMeasureMetas[coords[measAxisIdx]];
                        return true;
                    }
                }

                meta = null;
                return false;
            }

            // A single filter measure with a picklist marks every cell. Otherwise the ordinal's
            // coordinate on the measures axis must be one of the recorded picklist tuples.
            bool HasPicklist()
            {
                if (filterMeasureHasPicklist)
                {
                    return true;
                }
                if (axisTuplesWithPicklist != null)
                {
                    int tuple = QueryReaderHandler.GetCoordinatesFromTotalSizes(axesTotalSizes, ordinal)[Axis.GetAxisPosition(measAxis)];
                    if (axisTuplesWithPicklist.Contains(tuple))
                    {
                        return true;
                    }
                }
                return false;
            }

            // Same lookup as HasPicklist, but against the subsidiary-view flag and tuples; these
            // cells are emitted read-only whatever their item flag says.
            bool IsSubsidiaryView()
            {
                if (filterMeasureIsSubsidiaryView)
                {
                    return true;
                }
                if (subsidiaryViews != null)
                {
                    int tuple = QueryReaderHandler.GetCoordinatesFromTotalSizes(axesTotalSizes, ordinal)[Axis.GetAxisPosition(measAxis)];
                    if (subsidiaryViews.Contains(tuple))
                    {
                        return true;
                    }
                }
                return false;
            }

            void AddPicklistProps(ref OrderedDictionary<string, string> props)
            {
                if (HasPicklist())
                {
                    props = MergeProps(props, hasPicklistCellProps);
                }
            }
        }

        /// <summary>
        /// If either argument is null, the other is returned as the same instance. Otherwise a new
        /// dictionary holds props followed by propsToAdd, and neither input is modified.
        /// </summary>
        internal static OrderedDictionary<string, string> MergeProps(OrderedDictionary<string, string> props, OrderedDictionary<string, string> propsToAdd)
        {
            if (props == null)
            {
                return propsToAdd;
            }
            if (propsToAdd == null)
            {
                return props;
            }

            var merged = new OrderedDictionary<string, string>();
            foreach (KeyValuePair<string, string> prop in props)
            {
                merged.Add(prop.Key, prop.Value);
            }
            foreach (KeyValuePair<string, string> prop in propsToAdd)
            {
                merged.Add(prop.Key, prop.Value);
            }
            return merged;
        }

        /// <summary>
        /// Name is the raw property name used to read values from members, and UniqueName is the
        /// name under which the value is handed to the handler.
        /// </summary>
        private struct MemberPropInfo
        {
            internal string Name;
            internal string UniqueName;
            internal DataTypes DataType;

            internal MemberPropInfo(string n, string un, DataTypes dt)
            {
                Name = n;
                UniqueName = un;
                DataType = dt;
            }
        }
    }
}
