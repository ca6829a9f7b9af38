/*
 * Parses a JSON cellset response token by token from the base reader and replays it into a
 * QueryReaderHandler as events: begin, axis info, axis members, cells, end. Read walks the
 * top-level properties. It collects each axis's hierarchies, with per-position member metadata,
 * into a dictionary keyed by axis, and records the member count of each axis. When the "data"
 * array arrives it outputs the axes and then the cells. Hierarchy names, levels, aliases, drill
 * state and member properties are resolved through the data accessor against the connection. Cells
 * are mapped to ordinals, and under write security, gaps are padded with null cells and each
 * cell's UPDATEABLE value is computed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.Alias;
using TalmeVio.Data.Lordanor.Queries;
using TalmeVio.Data.MultidimensionalQuery;
using TalmeVio.Data.ReportDefinition;
using static TalmeVio.Data.ReportDefinition.Axis;
using Filter = TalmeVio.Data.ReportDefinition.Filter;

namespace TalmeVio.Data.Lordanor
{
    internal class ModelQueryReader : QueryReaderBase
    {
        /// <summary>
        /// Member count per axis in position order: index 0 columns, 1 rows, then any extra axes
        /// appended when "data" is reached. Example: 3 columns, 4 rows and one extra axis of 2 give
        /// {3, 4, 2}.
        /// </summary>
        private int[] _axisSizes;

        /// <summary>
        /// Derived from _axisSizes by QueryReaderHandler.GetTotalSizes just before cells are read.
        /// It is used both to turn coordinates into ordinals and to turn ordinals back into
        /// coordinates when padding missing cells.
        /// </summary>
        private int[] _axisTotalSizes;

        /// <summary>
        /// One hierarchy on one axis. name comes from the JSON "name" string, hierarchyName and
        /// uniqueName are filled by FixAxisHierarchy from connection metadata, and metaData holds
        /// one item per axis position.
        /// </summary>
        private class AxisHierarchy
        {
            public string name { get; set; }
            public string hierarchyName { get; set; }

            public MetadataItem[] metaData { get; set; }

            public string uniqueName { get; set; }

        }

        /// <summary>
        /// One member at one axis position. attributes keep JSON order and hold entries such as
        /// Key, Name, Caption, Level, ParentKey and BaseKey after UpdateAttributeKey has stripped
        /// any hierarchy-name prefix.
        /// </summary>
        private class MetadataItem
        {
            public int index;
            public OrderedDictionary<string, object> attributes = new OrderedDictionary<string, object>();
        }

        private readonly LordanorDataAccessor _accessor;

        private readonly Report _rep;
        private readonly Connection _conn;

        private readonly QueryReaderHandler _handler;
        private readonly ModelQuery _query;

        private readonly LordanorDataAccessor.WriteSecurityData _security;

        /// <summary>
        /// Cache from hierarchy unique name to drilled member unique names, filled lazily by
        /// IsDrilled for TupleQuery reports so the original query's drill lists are scanned once
        /// per hierarchy rather than once per member.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _tupQryDrilledMembers;

        /// <summary>
        /// When false, GetCellProperties returns null and no write-security check runs for any
        /// cell.
        /// </summary>
        private readonly bool _cellUpdateEnabledRequested;

        /// <summary>
        /// Only stores its dependencies; nothing is parsed until Read is called.
        /// </summary>
        public ModelQueryReader(LordanorDataAccessor accessor, Report rep, JsonTextReader reader, QueryReaderHandler handler, ModelQuery query, LordanorDataAccessor.WriteSecurityData security) : base(reader)
        {
            _accessor = accessor;
            _rep = rep;
            _conn = rep.Connection;
            _handler = handler;
            _query = query;
            _security = security;

            _tupQryDrilledMembers = new Dictionary<string, HashSet<string>>();

            _cellUpdateEnabledRequested = rep.CellProperties.Contains("UPDATEABLE");
        }

        /// <summary>
        /// Dispatches on the last property name seen. Integers under "columns" and "rows" seed the
        /// axis sizes, which the matching dimension arrays then overwrite. Arrays go to the helper
        /// for their property, and unknown arrays are skipped. The dimension arrays must precede
        /// "data", because that branch relies on the hierarchy dictionary and sizes already being
        /// filled.
        /// </summary>
        public void Read()
        {
            _handler.OnBegin();
            string propName = null;
            Dictionary<Axes, AxisHierarchy[]> cellsetHiers = new Dictionary<Axes, AxisHierarchy[]>();
            // Fixed at two slots for columns and rows. Extra axes are appended from axCoords when
            // "data" is reached.
            _axisSizes = new int[2];
            int[] axCoords = null;

            while (_reader.Read())
            {
                switch (_reader.TokenType)
                {

                    case JsonToken.PropertyName:
                        propName = (string)_reader.Value;
                        break;
                    case JsonToken.Integer:
                        // Json.NET reports JSON integers as long, so the value is unboxed as long
                        // and then narrowed to int.
                        int value = (int)(long)_reader.Value;
                        switch (propName)
                        {
                            case "columns":
                                _axisSizes[0] = value;
                                break;
                            case "rows":
                                _axisSizes[1] = value;
                                break;
                        }
                        break;
                    case JsonToken.StartArray:
                        if (propName == "axes")
                        {
                            // One slot per extra axis. The values are overwritten with member
                            // counts when "axisDimensions" is read.
                            axCoords = HttpJsonDataAccessorBase.ReadIntArray(_reader);
                        }
                        else if (propName == "axisDimensions")
                        {
                            // currentAxis starts at Rows and is advanced by NextAxis before each
                            // element is read, so every element is resolved against the axis after
                            // the previous one. Entry i is stored under GetAxisEnum(i + 2),
                            // because positions 0 and 1 belong to columns and rows.
                            Axes currentAxis = Axes.Rows;
                            var axisHiers = HttpJsonDataAccessorBase.ReadArray(_reader, _ => { currentAxis = currentAxis.NextAxis(); return ReadAxisHierarchies(currentAxis); });
                            for (int i = 0; i < axisHiers.Length; i++)
                            {
                                // The extra axis's size is the member count of its first
                                // hierarchy, or 0 when it has none.
                                axCoords[i] = axisHiers[i].FirstOrDefault()?.metaData?.Length ?? 0;
                                cellsetHiers[GetAxisEnum(i+2)] = axisHiers[i];
                            }
                        }
                        else if (propName.EndsWith("Dimensions"))
                        {
                            // Maps "columnDimensions", "rowDimensions" and "slicerDimensions"; any
                            // other name ending in "Dimensions" throws there.
                            Axes axis = GetAxisFromPropertyName(propName);
                            AxisHierarchy[] curCellSetHier = ReadAxisHierarchies(axis);
                            // Add throws if the same axis appears twice in the response.
                            cellsetHiers.Add(axis, curCellSetHier);
                            if (axis!= Axes.Filters)
                            {
                                // Instead of using Count() of the cellsetHiers, move the derived array position (as all axis will be included in a query)
                                int axisPos = ReportDefinition.Axis.GetAxisPosition(axis);
                                // The size comes from the first hierarchy only. OutputAxes reads
                                // that many positions from every hierarchy on the axis.
                                _axisSizes[axisPos] = curCellSetHier.FirstOrDefault()?.metaData?.Length ?? 0;
                            }
                        }
                        else if (propName == "data")
                        {
                            // Should only happen in model queries and drill across
                            OutputAxes(cellsetHiers);

                            // Appends the extra axis sizes after columns and rows. Example: {3, 4}
                            // plus axCoords {2} becomes {3, 4, 2}.
                            if (axCoords != null)
                            {
                                var localSizes = new int[_axisSizes.Length + axCoords.Length];
                                System.Array.Copy(_axisSizes, localSizes, _axisSizes.Length);
                                System.Array.Copy(axCoords, 0, localSizes, _axisSizes.Length, axCoords.Length);
                                _axisSizes = localSizes;
                            }
                            // Must be set before ReadData, since every ordinal computation and the
                            // padding of missing cells read it.
                            _axisTotalSizes = QueryReaderHandler.GetTotalSizes(_axisSizes);

                            if (_handler.ReadCellData)
                            {
                                _handler.OnBeforeCells();

                                ReadData(cellsetHiers);
                                _handler.OnAfterCells();
                            }
                        }
                        else
                        {
                            Skip();
                        }
                        break;
                }
            }
            _handler.OnEnd();
        }

        /// <summary>
        /// Makes two passes over QueryAxes, each gated by a handler flag: first one axis-info call
        /// per hierarchy, then one call per member. In both passes an axis is skipped when it has
        /// no entry in the dictionary, has no hierarchies, or its query spec is flagged
        /// XL3AddedDimension. The index passed to the handler comes from GetAxisPosition, not from
        /// the loop.
        /// </summary>
        private void OutputAxes(Dictionary<Axes, AxisHierarchy[]> cellsetHiers)
        {
            if (_handler.ReadAxesInfo)
            {
                _handler.OnBeforeAxesInfo();
                foreach (Axes curAxis in QueryAxes)
                {
                    int axIdx = ReportDefinition.Axis.GetAxisPosition(curAxis);
                    bool hasHier = cellsetHiers.TryGetValue(curAxis, out AxisHierarchy[] hiers);
                    if (!hasHier || hiers.Length == 0 || _query.GetQueryAxisSpec(curAxis).XL3AddedDimension)
                    {
                        continue;
                    }

                    // The hierarchy's position on its axis, used to pick the dimension spec whose
                    // attributes name the member properties.
                    int hCount = 0;
                    foreach (AxisHierarchy axisHier in hiers)
                    {
                        List<string> propNames = GetMemberPropertiesNames(axisHier, curAxis, hCount++);
                        _handler.OnAxesInfo(axIdx, axisHier.uniqueName, propNames);
                    }
                }
                _handler.OnAfterAxesInfo();
            }

            if (_handler.ReadAxes)
            {
                _handler.OnBeforeAxes();
                foreach (Axes curAxis in QueryAxes)
                {
                    int axIdx = ReportDefinition.Axis.GetAxisPosition(curAxis);
                    bool hasHier = cellsetHiers.TryGetValue(curAxis, out AxisHierarchy[] hiers);
                    if (!hasHier || hiers.Length == 0 || _query.GetQueryAxisSpec(curAxis).XL3AddedDimension)
                    {
                        continue;
                    }

                    // The number of positions is taken from the first hierarchy; each other
                    // hierarchy is indexed with the same position.
                    int memCounts = hiers[0].metaData.Length;
                    // For each hierarchy, its level unique names in accessor order, so a member's
                    // one-based Level attribute can be turned into a level name.
                    var levPropsArr = hiers.Select(h => _accessor.GetHierLevelsOrdered(_conn, h.uniqueName).Select(l => l["LEVEL_UNIQUE_NAME"]).ToArray()).ToArray();
                    var hierMems = hiers.Select(h => _accessor.GetHierarchyMembers(_conn, h.uniqueName)).ToArray();

                    var useDimKeys = hiers.Select(h => _accessor.UseDimensionKeys(_conn, h.uniqueName)).ToArray();

                    // Caption aliasing applies only when the accessor holds member aliases for
                    // this connection and they are a SchemaAliasByLevel; otherwise aliases is null
                    // and captions pass through unchanged.
                    var aliases = _accessor.Aliases.TryGetAliases(_conn, Schemas.Members, out var schemaAlias) && schemaAlias.HasAliases ? schemaAlias as SchemaAliasByLevel : null;

                    // Members are emitted position by position, and within each position hierarchy
                    // by hierarchy. Example: 2 hierarchies over 3 positions give 6 OnAxes calls in
                    // the order (p0,h0), (p0,h1), (p1,h0) and so on.
                    for (int mc = 0; mc < memCounts; mc++)
                    {
                        for (int hIdx = 0; hIdx < hiers.Length; hIdx++)
                        {
                            var curMems = hierMems[hIdx];
                            AxisHierarchy axisHier = hiers[hIdx];
                            MetadataItem mem = axisHier.metaData[mc];

                            int key = (int)mem.attributes["Key"];
                            string name = mem.attributes["Name"].ToString();
                            // Depending on the hierarchy's UseDimensionKeys setting, the unique
                            // name is built from the member key or from its name.
                            string uName = LordanorDataAccessor.GetMemberUniqueName(useDimKeys[hIdx], axisHier.uniqueName, key, name);
                            string caption = mem.attributes["Caption"]?.ToString() ?? "";

                            // Level is one-based in the JSON: Level 1 gives level 0 and the first
                            // level name. A level outside the ordered list gives an empty level
                            // name.
                            int level = (int)mem.attributes["Level"] - 1;
                            string levName = level >= 0 && levPropsArr[hIdx].Length > level ? levPropsArr[hIdx][level] : "";

                            // Properties are computed before alias resolution, so the alias
                            // resolver can read them.
                            PropertyCollection memProps = GetMemberProperties(axisHier, mem, curMems, curAxis, hIdx, useDimKeys[hIdx]);


                            if (aliases is not null)
                            {
                                caption = aliases.Resolve(uName, caption, axisHier.uniqueName, levName, memProps);
                            }

                            // Flags start empty. HasChildren and IsDrilled are set only for
                            // members found by key whose children list is not null; IsLeaf is set
                            // independently from the same lookup.
                            MemberDisplayInfo mdi = 0;

                            if (curMems.memberLookupByKey.TryGetValue(key, out MemberInfo mi))
                            {
                                if (mi.children is not null)
                                {
                                    mdi |= MemberDisplayInfo.HasChildren;

                                    if (IsDrilled(curAxis, axisHier, uName, name))
                                    {
                                        mdi |= MemberDisplayInfo.IsDrilled;
                                    }
                                }

                                if (mi.IsLeaf)
                                {
                                    mdi |= MemberDisplayInfo.IsLeaf;
                                }

                            }

                            _handler.OnAxes(axIdx, hIdx, uName, caption, levName, level, mdi, memProps);
                        }
                    }

                }
                _handler.OnAfterAxes();
            }
        }

        /// <summary>
        /// Uses two sources. For TupleQuery&lt;int&gt; reports, targets come from the original
        /// query: the dimension's drilled selections when the axis uses dimension selections,
        /// otherwise the axis's drilled members filtered to those whose HIERARCHY_UNIQUE_NAME
        /// matches. These are cached and compared by unique name. For other reports, the model
        /// query's DrillMembers are compared by dimension, hierarchy name and member name.
        /// </summary>
        private bool IsDrilled(Axes axis, AxisHierarchy hier, string un, string name)
        {
            if (_rep is TupleQuery<int>)
            {
                if (!_tupQryDrilledMembers.TryGetValue(hier.uniqueName, out var dmTargets))
                {
                    var repQ = ((TupleQuery<int>)_rep).OriginalQuery;
                    if (repQ.Axes[axis].UsingDimensionSelections)
                    {
                        dmTargets = repQ.FindDimension(hier.uniqueName).GetDistinctDrilledMembers(repQ.DrillMode).Select(x => x.UniqueName).ToHashSet();
                    }
                    else
                    {
                        dmTargets = repQ.Axes[axis].GetDistinctDrilledMembers(repQ.DrillMode).Select(x => x.UniqueName)
                        .Where(xun => _accessor.GetMemberProp(_conn, xun, "HIERARCHY_UNIQUE_NAME") == hier.uniqueName)
                        .ToHashSet();
                    }
                    _tupQryDrilledMembers[hier.uniqueName] = dmTargets;
                }
                return dmTargets.Contains(un);
            }

            return _query.DrillMembers.Any(x =>
              x.Dimension == hier.name
              && x.Hierarchy == hier.hierarchyName
              && x.Name == name);
        }

        /// <summary>
        /// Uses the same spec attributes, in the same order, with the same FixAttributeName mapping
        /// as GetMemberProperties, so the names announced in axis info line up with the property
        /// values sent for each member.
        /// </summary>
        private List<string> GetMemberPropertiesNames(AxisHierarchy hier, Axes axis, int hindex)
        {
            var dimSpec = _query.GetQueryAxisSpec(axis).Dimensions[hindex];
            var properties = new List<string>();
            foreach (var attr in dimSpec.Attributes)
            {
                var propName = _accessor.FixAttributeName(attr.MdxName, hier.uniqueName);
                properties.Add(propName);
            }

            return properties;
        }

        /// <summary>
        /// Returns null when the dimension spec has no attributes. Otherwise it returns one entry
        /// per spec attribute, in spec order, keyed by the fixed attribute name and holding both a
        /// culture-formatted string and the raw value. Values come from the member's attributes,
        /// the hierarchy member lookup, or connection and accessor metadata, depending on the
        /// property.
        /// </summary>
        private PropertyCollection GetMemberProperties(AxisHierarchy hier, MetadataItem mem, HierarchyMembers hierMems, Axes axis, int hindex, bool useDimKeys)
        {
            var dimSpec = _query.GetQueryAxisSpec(axis).Dimensions[hindex];
            if (dimSpec.Attributes.Count == 0)
            {
                return null;
            }

            var items = new PropertyCollection();

            // Resolves a key attribute to a member and then to its unique name. It fails,
            // returning a null name, when the attribute is absent, is not an int, or has no entry
            // in the hierarchy lookup.
            bool TryGetMemberUniqueName(string keyPropName, out string un)
            {
                if (TryGetMemberInfo(keyPropName, out var keyMi))
                {
                    un = LordanorDataAccessor.GetMemberUniqueName(useDimKeys, hier.uniqueName, keyMi);
                    return true;
                }
                un = null;
                return false;
            }

            bool TryGetMemberInfo(string keyPropName, out MemberInfo memberInfo)
            {
                if (mem.attributes.TryGetValue(keyPropName, out var objKey) && objKey is int key)
                {
                    if (hierMems.memberLookupByKey.TryGetValue(key, out memberInfo))
                    {
                        return true;
                    }
                }

                memberInfo = null;
                return false;
            }

            for (int index = 0; index < dimSpec.Attributes.Count; index++)
            {
                var attr = dimSpec.Attributes[index];

                var propName = attr.MdxName;
                var originalName = _accessor.FixAttributeName(propName, hier.uniqueName);

                object value = null;

                // Well-known MDX property names are mapped to JSON attributes or metadata. Any
                // other name is looked up directly as an attribute and stays null if absent.
                switch (propName)
                {
                    case "MEMBER_CAPTION":
                        mem.attributes.TryGetValue("Caption", out value);
                        break;
                    case "MEMBER_KEY":
                        mem.attributes.TryGetValue("Key", out value);
                        break;
                    case "MEMBER_NAME":
                        mem.attributes.TryGetValue("Name", out value);
                        break;
                    case "MEMBER_UNIQUE_NAME":
                        // A member whose Key cannot be resolved yields a null unique name rather
                        // than an error.
                        TryGetMemberUniqueName("Key", out var memberUniqueName);
                        value = memberUniqueName;
                        break;
                    case "PARENT_UNIQUE_NAME":
                        TryGetMemberUniqueName("ParentKey", out var parentUniqueName);
                        value = parentUniqueName;
                        break;
                    case "CATALOG_NAME":
                        value = _conn.Database.Value;
                        break;
                    case "CUBE_NAME":
                        value = _conn.Cube.Value;
                        break;
                    case "DIMENSION_UNIQUE_NAME":
                        value = _accessor.GetHierProp(_conn, hier.uniqueName, "DIMENSION_UNIQUE_NAME");
                        break;
                    case "HIERARCHY_UNIQUE_NAME":
                        value = hier.uniqueName;
                        break;
                    case "LEVEL_NUMBER":
                    case "LEVEL_UNIQUE_NAME":
                        {

                            // LEVEL_NUMBER is zero-based: JSON Level 3 gives 2. LEVEL_UNIQUE_NAME
                            // is read from the accessor's level properties at that zero-based
                            // level. A missing Level leaves the value null, and a non-int Level
                            // keeps the raw attribute value.
                            if (mem.attributes.TryGetValue("Level", out value))
                            {
                                if (value is int level)
                                {
                                    level--;
                                    if (propName == "LEVEL_NUMBER")
                                    {
                                        value = level;
                                    }
                                    else
                                    {
                                        value = _accessor.GetLevelProps(_conn, hier.uniqueName, level)[propName];
                                    }

                                }
                            }
                            break;
                        }
                    case "CHILDREN_CARDINALITY":
                        {
                            if (!TryGetMemberInfo("Key", out var keyMi))
                            {
                                break;
                            }
                            // The number of children, with 0 when the children list is null; the
                            // value stays null when the member's key is not found.
                            value = keyMi.children?.Count ?? 0;
                            break;
                        }
                    case "MEMBER_TYPE":
                        // A member counts as a measure only when its hierarchy's unique name
                        // equals the cube's measures-hierarchy property.
                        if (hier.uniqueName == _accessor.GetCubeProp(_conn, "CALROTIA_MEASURES_HIERARCHY_UNIQUE_NAME"))
                        {
                            value = Properties.MemberType.Measure;
                        }
                        else
                        {
                            value = Properties.MemberType.Regular;
                        }
                        break;
                    case "BaseCaption":
                    case "BaseName":
                        {
                            // BaseName and BaseCaption are resolved by looking up the member's
                            // BaseKey in the same hierarchy's member lookup.
                            if (!mem.attributes.TryGetValue("BaseKey", out value) || value is not int basekey) { break; }
                            if (!hierMems.memberLookupByKey.TryGetValue(basekey, out MemberInfo basemi)) { break; }
                            if (propName == "BaseName") { value = basemi.Name; break; }
                            if (propName == "BaseCaption") { value = basemi.Caption; break; }
                            break;
                        }
                    default:
                        mem.attributes.TryGetValue(propName, out value);
                        break;
                }

                // IFormattable values such as numbers are formatted with the accessor's culture,
                // other values use ToString, and null stays null.
                var resultAsString = value is IFormattable formattable ? formattable.ToString(null, _accessor.CurrentCulture) : value != null ? value.ToString() : null;
                items.Add(originalName, resultAsString, value);
            }

            return items;
        }

        /// <summary>
        /// Handles only the three top-level per-axis dimension properties; "axisDimensions" is
        /// handled in Read before this is reached.
        /// </summary>
        private Axes GetAxisFromPropertyName(string axisJsonName)
        {
            switch (axisJsonName)
            {
                case "columnDimensions":
                    return Axes.Columns;
                case "rowDimensions":
                    return Axes.Rows;
                case "slicerDimensions":
                    return Axes.Filters;
                default:
                    throw new ArgumentOutOfRangeException("Invalid axis " + axisJsonName);
            }
        }

        /// <summary>
        /// Expects the reader on a StartArray. Each object becomes one hierarchy, resolved by its
        /// position on the axis, and CheckAxisHierarchies may add placeholders at the closing
        /// bracket. Reaching the end of input first throws.
        /// </summary>
        private AxisHierarchy[] ReadAxisHierarchies(Axes axis)
        {
            if (_reader.TokenType != JsonToken.StartArray)
            {
                throw new InvalidOperationException();
            }

            List<AxisHierarchy> hiers = new List<AxisHierarchy>();
            int hindex = 0;

            while (_reader.Read())
            {
                switch (_reader.TokenType)
                {
                    case JsonToken.StartObject:
                        AxisHierarchy hier = ReadAxisHierarchy();

                        FixAxisHierarchy(hier, axis, hindex);

                        hiers.Add(hier);

                        hindex++;
                        break;
                    case JsonToken.EndArray:
                        CheckAxisHierarchies(axis, hiers);
                        return hiers.ToArray();
                }
            }

            throw new InvalidOperationException("Read to end in ReadAxisHierarchies");
        }

        /// <summary>
        /// When a non-filter axis comes back with no hierarchies, adds one member-less hierarchy
        /// per dimension in the query spec, so axis info can still list them while the axis size
        /// stays 0.
        /// </summary>
        private void CheckAxisHierarchies(Axes axis, List<AxisHierarchy> hiers)
        {
            if (hiers.Count <= 0 && axis != Axes.Filters)
            {
                var axispecs = _query.GetQueryAxisSpec(axis);


                hiers.AddRange(axispecs.Dimensions.Select((dim, idx) =>
                {
                    var hier = new AxisHierarchy { name = dim.Dimension, hierarchyName = dim.Hierarchy, metaData = new MetadataItem[0] };
                    FixAxisHierarchy(hier, axis, idx);
                    return hier;
                }));
            }
        }

        /// <summary>
        /// Filters, and axes with no spec dimensions, match the hierarchy named DefaultHierarchy
        /// whose dimension name equals the JSON name. Other axes match by position against the
        /// spec's dimension and its hierarchy, with a null hierarchy treated as DefaultHierarchy.
        /// Both paths throw when nothing matches.
        /// </summary>
        private void FixAxisHierarchy(AxisHierarchy hier, Axes axis, int index)
        {
            if (axis == Axes.Filters || _query.GetQueryAxisSpec(axis).Dimensions.Count == 0)
            {
                var defaultHier = _accessor.GetHierarchies(_conn).FirstOrDefault(h => "DefaultHierarchy" == h["HIERARCHY_NAME"] && hier.name == _accessor.GetDimProp(_conn, h["DIMENSION_UNIQUE_NAME"], "DIMENSION_NAME"));
                if (defaultHier == null)
                {
                    throw new ArgumentOutOfRangeException("Could not find hierarchy name " + hier.name);
                }

                // A default hierarchy is stored with a null hierarchyName, and IsDrilled compares
                // DrillMembers' Hierarchy against this value.
                hier.hierarchyName = null;
                hier.uniqueName = defaultHier["HIERARCHY_UNIQUE_NAME"];
                return;
            }

            var axHier = _query.GetQueryAxisSpec(axis).Dimensions[index];
            var properHier = _accessor.GetHierarchies(_conn).FirstOrDefault(h => (axHier.Hierarchy ?? "DefaultHierarchy") == h["HIERARCHY_NAME"] && axHier.Dimension == _accessor.GetDimProp(_conn, h["DIMENSION_UNIQUE_NAME"], "DIMENSION_NAME"));
            if (properHier == null)
            {
                throw new ArgumentOutOfRangeException("Could not find hierarchy name " + hier.name);
            }

            // Here the JSON name plays no part in the match; it appears only in the error message.
            hier.hierarchyName = properHier["HIERARCHY_NAME"] == "DefaultHierarchy" ? null : properHier["HIERARCHY_NAME"];
            hier.uniqueName = properHier["HIERARCHY_UNIQUE_NAME"];
        }

        /// <summary>
        /// Reads one hierarchy object: the "name" string and the "metaData" array, skipping other
        /// arrays. "name" must come before "metaData", because its value is passed along to strip
        /// attribute prefixes.
        /// </summary>
        private AxisHierarchy ReadAxisHierarchy()
        {
            if (_reader.TokenType != JsonToken.StartObject)
            {
                throw new InvalidOperationException();
            }

            string propName = null;
            AxisHierarchy hier = new AxisHierarchy();

            while (_reader.Read())
            {
                switch (_reader.TokenType)
                {
                    case JsonToken.PropertyName:
                        propName = (string)_reader.Value;
                        break;
                    case JsonToken.StartArray:
                        {
                            if (propName == "metaData")
                            {
                                hier.metaData = ReadAxisHierarchyMetadata(hier.name);
                            }
                            else
                            {
                                Skip();
                            }
                            break;
                        }
                    case JsonToken.String:
                        string value = (string)_reader.Value;
                        if (propName == "name")
                        {
                            hier.name = value;
                        }
                        break;
                    case JsonToken.EndObject:
                        return hier;
                }
            }

            throw new InvalidOperationException("Read to end in ReadAxisHierarchy");
        }

        /// <summary>
        /// Reads an array of member objects. A nested object under "attributes" replaces the
        /// current item's dictionary, and any other object starts a new item. Each EndObject adds
        /// the current item and clears propName, so the next object is not mistaken for attributes.
        /// </summary>
        private MetadataItem[] ReadAxisHierarchyMetadata(string hierName)
        {
            if (_reader.TokenType != JsonToken.StartArray)
            {
                throw new InvalidOperationException();
            }

            string propName = null;
            var mems = new List<MetadataItem>();
            MetadataItem cur = null;

            string UpdateKey(string key) => UpdateAttributeKey(hierName, key);

            while (_reader.Read())
            {
                switch (_reader.TokenType)
                {
                    case JsonToken.PropertyName:
                        propName = (string)_reader.Value;
                        break;
                    case JsonToken.StartObject:
                        if (propName == "attributes")
                        {
                            cur.attributes = ReadOrderedObjectDictionary(UpdateKey);
                        }
                        else
                        {
                            cur = new MetadataItem();
                        }
                        break;
                    case JsonToken.Integer:
                        int value = (int)(long)_reader.Value;
                        if (propName == "index") { cur.index = value; }
                        break;
                    case JsonToken.EndObject:
                        mems.Add(cur);
                        propName = null;
                        break;
                    case JsonToken.EndArray:
                        return mems.ToArray();
                }
            }

            throw new InvalidOperationException("Read to end in ReadAxisHierarchyMetadata");
        }

        /// <summary>
        /// Strips the hierarchy name plus one separator character. Example: hierarchy "Product" and
        /// key "Product.Color" give "Color". Keys without that prefix are returned unchanged.
        /// </summary>
        private static string UpdateAttributeKey(string hierName, string propName)
        {
            if (!propName.StartsWith(hierName))
            {
                return propName;
            }

            return propName.Substring(hierName.Length + 1);
        }

        /// <summary>
        /// Sets the ordinal cap and a fresh duplicate set, then gathers each cell object's fields
        /// and emits the cell at its EndObject. At the closing bracket, when padding is on, it pads
        /// with null cells up to the total cell count.
        /// </summary>
        private void ReadData(Dictionary<Axes, AxisHierarchy[]> cellsetHiers)
        {
            if (_reader.TokenType != JsonToken.StartArray)
            {
                throw new InvalidOperationException();
            }

            if (_query.Columns.XL3AddedDimension) // Special for XL3Measures only (excess data)
            {
                _maxCellOrdinal = 0; // Columns
            }
            else if (_query.Rows.XL3AddedDimension)
            {
                // When the rows axis is the added one, only ordinals below the column position
                // count are emitted.
                _maxCellOrdinal = cellsetHiers.TryGetValue(Axes.Columns, out var columnHiers) ? columnHiers.FirstOrDefault()?.metaData?.Length ?? 0 : 0;
            }
            else
            {
                _maxCellOrdinal = int.MaxValue; // No break - uninitiated coordinates represented by ordinal -1
            }

            _handledIdx = new HashSet<int>();

            string propName = null;

            // col, row and axisCoords are not reset per cell object; only the value and updateable
            // fields are.
            int col = -1, row = -1;
            int[] axisCoords = null;
            double? num = null;
            string text = null;
            bool? updateable = null;

            while (_reader.Read())
            {
                switch (_reader.TokenType)
                {
                    case JsonToken.EndArray:
                        if (SendMissingCells)
                        {
                            OutputMissingNullCells(QueryReaderHandler.GetCellCountFromAxisSizes(_axisSizes), cellsetHiers);
                        }
                        return;
                    case JsonToken.StartObject:
                        num = null;
                        text = null;
                        updateable = null;
                        break;
                    case JsonToken.PropertyName:
                        propName = (string)_reader.Value;
                        break;
                    case JsonToken.StartArray:
                        if (propName == "axisIndex")
                        {
                            axisCoords = HttpJsonDataAccessorBase.ReadIntArray(_reader);
                        }
                        else
                        {
                            Skip();
                        }
                        break;
                    case JsonToken.Integer:
                        int value = (int)(long)_reader.Value;
                        switch (propName)
                        {
                            case "columnIndex":
                                col = value;
                                break;
                            case "rowIndex":
                                row = value;
                                break;
                            case "data":
                                // Integer cell values are widened to double, so whole and
                                // fractional numbers reach the handler the same way.
                                num = value;
                                break;
                        }
                        break;
                    case JsonToken.Float:
                        double dValue = (double)_reader.Value;
                        if (propName == "data")
                        {
                            num = dValue;
                        }
                        break;
                    case JsonToken.String:
                        string strValue = (string)_reader.Value;
                        if (propName == "data")
                        {
                            text = strValue;
                        }
                        break;
                    case JsonToken.Boolean:
                        bool checkstr = (bool)_reader.Value;
                        switch (propName)
                        {
                            case "data":
                                // A boolean cell value is sent as text formatted with the
                                // accessor's culture.
                                text = checkstr.ToString(_accessor.CurrentCulture);
                                break;
                            case "updateable":
                                updateable = checkstr;
                                break;
                        }
                        break;
                    case JsonToken.EndObject:
                        // A text value takes precedence over a number. A cell with neither is
                        // still emitted, with a null number.
                        if (text != null)
                        {
                            OnData(col, row, axisCoords, text, updateable, cellsetHiers);
                        }
                        else
                        {
                            OnData(col, row, axisCoords, num, updateable, cellsetHiers);
                        }
                        break;
                }
            }

            throw new InvalidOperationException("Read to end in ReadData");
        }

        /// <summary>
        /// Returns null unless UPDATEABLE was requested. An explicit updateable flag from the cell
        /// wins; otherwise the value is computed from security when a security object exists, and
        /// it defaults to not updateable when neither is available. The value is formatted with the
        /// invariant culture.
        /// </summary>
        private OrderedDictionary<string, string> GetCellProperties(int col, int row, int[] axisCoords, bool? updateable,
            Dictionary<Axes, AxisHierarchy[]> cellsetHiers)
        {
            if (!_cellUpdateEnabledRequested) // Only send UPDATEABLE property if users have availed of it
            {
                return null;
            }

            if (!updateable.HasValue && _security is not null)
            {
                updateable = GetUpdateable(col, row, axisCoords, cellsetHiers);
            }

            var value = updateable.GetValueOrDefault() ? Properties.CellProperties.UpdateableValues.UpdateEnabled : Properties.CellProperties.UpdateableValues.UpdateNotEnabledCannotUpdate;
            var props = new OrderedDictionary<string, string>();
            props.Add("UPDATEABLE", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return props;
        }

        /// <summary>
        /// Builds the cell's slice as hierarchy name to key string: the column member at col, the
        /// row member at row, and all filter members joined by commas. The slice is then checked
        /// against allowed tuples, and after that against allowed members. The dictionary must
        /// contain Columns, Rows and Filters entries.
        /// </summary>
        private bool GetUpdateable(int col, int row, int[] axisCoords, Dictionary<Axes, AxisHierarchy[]> cellsetHiers)
        {
            // We are not security trimming
            if (_security?.RestrictTuples != true && _security?.RestrictMembers != true)
            {
                return true;
            }

            var thisslice = new Dictionary<string, string>();
            foreach (var hier in cellsetHiers[Axes.Columns])
            {
                thisslice[hier.name] = hier.metaData[col].attributes["Key"]?.ToString() ?? "";
            }
            foreach (var hier in cellsetHiers[Axes.Rows])
            {
                thisslice[hier.name] = hier.metaData[row].attributes["Key"]?.ToString() ?? "";
            }
            foreach (var hier in cellsetHiers[Axes.Filters])
            {
                thisslice[hier.name] = string.Join(",", hier.metaData.Select(m => m.attributes["Key"]?.ToString() ?? ""));
            }

            bool inAllowedTuples = false;
            if (_security.RestrictTuples)
            {
                foreach (var tup in _security.AllowedTuples)
                {
                    // Counts consecutive matches of the tuple's member ids against the slice; a
                    // mismatch resets the count. Example: a slice {Region:"5", Product:"12"} and a
                    // tuple (Region, Product)/(5, 12) give 2 matches for 2 hierarchies, so the
                    // tuple is accepted.
                    int tupleMemberMatches = 0;
                    
                    // Item1 = List<string> hierarchy unique names, Item2 List<int> member ids ordered by hierarchy
                    for (int j = 0; j <= tup.Item1.Length; j++)
                    {
                        if (tup.Item2.Length > j)
                        {
                            var curHier = tup.Item1[j];
                            var curMem = tup.Item2[j];
                            if (thisslice.ContainsKey(curHier) && thisslice[curHier] == curMem.ToString())
                            {
                                tupleMemberMatches++;
                            }
                            else
                            {
                                tupleMemberMatches = 0;
                            }
                        }
                    }

                    if (tupleMemberMatches == tup.Item1.Length)
                    {
                        inAllowedTuples = true;
                        break;
                    }
                }
            }
            else
            {
                inAllowedTuples = true;
            }

            // Each restricted hierarchy that appears in the slice must hold one of its allowed
            // keys; restricted hierarchies absent from the slice are not checked.
            if (inAllowedTuples && _security.RestrictMembers && _security.AllowedMembers is not null)
            {
                // Member Write security is an &&, so a false may terminate the sequence of checks
                foreach (var memlist in _security.AllowedMembers)
                {
                    if (thisslice.ContainsKey(memlist.Key) && !memlist.Value.Any(k => thisslice[memlist.Key] == k.ToString()))
                    {
                        inAllowedTuples = false;
                        break;
                    }
                }
            }

            return inAllowedTuples;
        }

        private int _maxCellOrdinal;

        private HashSet<int> _handledIdx;

        /// <summary>
        /// Returns true for an ordinal already emitted and otherwise records it, so a repeated
        /// ordinal is output only the first time.
        /// </summary>
        private bool CheckForHandledIdx(int idx)
        {
            if (_handledIdx.Contains(idx)) { return true; }
            _handledIdx.Add(idx);
            return false;
        }
        /// <summary>
        /// Padding with null cells happens only when tuples or members are write-restricted.
        /// </summary>
        public bool SendMissingCells => _security?.RestrictTuples == true || _security?.RestrictMembers == true;

        /// <summary>
        /// Emits a null cell for each ordinal after the last one output and before idx. Each
        /// ordinal is converted back to coordinates so its UPDATEABLE value can still be computed.
        /// Example: last 2 and idx 6 emit 3, 4 and 5.
        /// </summary>
        private void OutputMissingNullCells(int idx, Dictionary<Axes, AxisHierarchy[]> cellsetHiers)
        {
            int[] GetCoordsWithoutColsAndRows(int[] allCoords)
            {
                var rest = new int[allCoords.Length - 2];
                System.Array.Copy(allCoords, 2, rest, 0, rest.Length);
                return rest;
            }

            if (!SendMissingCells) { return; }

            for (int cIdx = _lastOutputtedCellIndex + 1; cIdx < idx; cIdx++)
            {
                int[] cellXY = QueryReaderHandler.GetCoordinatesFromTotalSizes(_axisTotalSizes, cIdx);
                int c = cellXY[0];
                int r = cellXY.Length > 1 ? cellXY[1] : 0;
                // Coordinates after columns and rows belong to the extra axes; with only two
                // coordinates, no extra array is passed.
                int[] rc = cellXY.Length > 2 ? GetCoordsWithoutColsAndRows(cellXY) : null;
                var removeProps = GetCellProperties(c, r, rc, null, cellsetHiers); // Ensure Number Formatting doesn't show over **** in Grid
                _handler.OnCell(cIdx, null, null, removeProps);
            }
        }

        /// <summary>
        /// Starts at -1 so that padding begins at ordinal 0.
        /// </summary>
        private int _lastOutputtedCellIndex = -1;

        /// <summary>
        /// Filters the cell by the ordinal cap and the duplicate set, pads any gap before it, emits
        /// it, and then records it as the last output. Padding before emitting keeps ordinals
        /// increasing for cells that arrive in order.
        /// </summary>
        private void OnData(int col, int row, int[] axisCoords, double? data, bool? updateable,
            Dictionary<Axes, AxisHierarchy[]> cellsetHiers)
        {
            int idx = GetCellOrdinalFromTotalSizes(col, row, axisCoords);
            if (idx < _maxCellOrdinal && !CheckForHandledIdx(idx))
            {
                OutputMissingNullCells(idx, cellsetHiers);
                _handler.OnCell(idx, data, null, GetCellProperties(col, row, axisCoords, updateable, cellsetHiers));
                _lastOutputtedCellIndex = idx;
            }
        }

        /// <summary>
        /// Same flow as the numeric overload, but passes a text value.
        /// </summary>
        private void OnData(int col, int row, int[] axisCoords, string data, bool? updateable, Dictionary<Axes, AxisHierarchy[]> cellsetHiers)
        {
            int idx = GetCellOrdinalFromTotalSizes(col, row, axisCoords);
            if (idx < _maxCellOrdinal && !CheckForHandledIdx(idx))
            {
                OutputMissingNullCells(idx, cellsetHiers);
                _handler.OnCell(idx, data, GetCellProperties(col, row, axisCoords, updateable, cellsetHiers));
                _lastOutputtedCellIndex = idx;
            }
        }

        /// <summary>
        /// Builds the coordinate array and lets QueryReaderHandler turn it into an ordinal using
        /// the total sizes.
        /// </summary>
        private int GetCellOrdinalFromTotalSizes(int col, int row, int[] axisCoords)
        {
            int[] cellInds = GetCellCoordinates(col, row, axisCoords);
            return QueryReaderHandler.GetCellOrdinalFromTotalSizes(_axisTotalSizes, cellInds);
        }

        /// <summary>
        /// Produces {col, row, extra...}. Example: col 2, row 1 and axisCoords {0} give {2, 1, 0}.
        /// It returns null when col, row or any extra coordinate is -1.
        /// </summary>
        private int[] GetCellCoordinates(int col, int row, int[] axisCoords)
        {
            if (col == -1 || row == -1 || axisCoords is not null && System.Array.IndexOf(axisCoords, -1) != -1) { return null; }
            if ((axisCoords is null) || (axisCoords.Length == 0)) { return new int[] { col, row }; }

            int[] retVal = new int[axisCoords.Length + 2];
            retVal[0] = col;
            retVal[1] = row;
            System.Array.Copy(axisCoords, 0, retVal, 2, axisCoords.Length);
            return retVal;
        }
    }
}
