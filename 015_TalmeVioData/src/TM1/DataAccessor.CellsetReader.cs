/*
 * Reads one TM1 cellset response and replays it to a QueryReaderHandler as a fixed sequence of
 * callbacks: begin, hierarchy info per axis, axis members, cells, end. Each phase runs only when
 * the handler's matching flag asks for it. The last axis is treated as a filter axis either
 * because SelectAxisCount says so, or because the reader infers it from the last axis's tuple
 * count and the cellset's cell count. Member captions go through property building and alias
 * resolution before they reach the handler. A nested member-list reader builds member rows from
 * hierarchy metadata cached per hierarchy, and small types describe the server security and client
 * authorization modes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;

using TalmeVio;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Alias;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Formatting;
using TalmeVio.Data.Sql;
using TalmeVio.Json;
using TalmeVio.Resources;

namespace TalmeVio.Data.TM1
{
    public partial class DataAccessor : HttpJsonDataAccessorBase, ICubeDefinitionChangeDataAccessor
    {
        /// <summary>
        /// Security mode of the server
        /// </summary>
        private enum SecurityModes
        {
            /// <summary>
            /// Security mode basic; username and password
            /// </summary>
            Basic = 1,

            /// <summary>
            /// Security mode mixed; basic or windows
            /// </summary>
            Mixed = 2,

            /// <summary>
            /// Security mode windows; active windows credentials
            /// </summary>
            Windows = 3,

            /// <summary>
            /// IBM Cognos TM1 supports SSO using the IBM Cognos Gateway and CAM Passport and IBM Cognos BI 10.x for authentication and authorization
            /// </summary>
            IbmCognosBI = 4,

            /// <summary>
            /// IBM Cognos TM1 supports Common Access Management (CAM) authentication within an IBM Cognos BI installation
            /// </summary>
            CAM = 5
        }

        /// <summary>
        /// The authorization mode for server connection
        /// </summary>
        private enum AuthorizationModes
        {
            /// <summary>
            /// The default mode, username and pasword on connection string
            /// </summary>
            Basic,

            /// <summary>
            /// Windows credentials
            /// </summary>
            Windows,

            /// <summary>
            /// IBM CAM Passport from Cognos BI Gateway
            /// </summary>
            CAMPassport,

            /// <summary>
            /// IBM CAM Namespace authentication within an IBM Cognos BI installation
            /// </summary>
            CAMNamespace
        };

        private partial class CellsetStreamReader : CellsetReader
        {
            internal partial class MemberListReader
            {
                /// <summary>
                /// Must be called before OnMember for the same hierarchy, because OnMember reads
                /// hierUN, dimUN and hierLevelCount from here; each call overwrites them, so
                /// members always use the most recently announced hierarchy.
                /// </summary>
                internal void OnHierarchy(Hierarchy hierarchy)
                {
                    // Keeps the unique names returned in the hierarchy properties rather than
                    // reusing the name passed in, so member rows carry the server's own hierarchy
                    // and dimension names.
                    var hierProps = _accessor.GetHierProps(
                        _conn, hierarchy.UniqueName);
                    hierUN = hierProps["HIERARCHY_UNIQUE_NAME"];
                    dimUN = hierProps["DIMENSION_UNIQUE_NAME"];
                    hierLevelCount = _accessor.GetHierLevels(_conn, hierUN).Count;
                }

                /// <summary>
                /// Builds the row from the hierarchy state cached by the last OnHierarchy call and
                /// appends it to members in arrival order.
                /// </summary>
                internal void OnMember(Member mem)
                {
                    var memberRow = _accessor.CreateMember(_conn, mem, hierUN, dimUN, hierLevelCount);
                    members.Add(memberRow);
                }
            }
        }

        /// <summary>
        /// Walks one CellsetResponse and forwards its content to Handler; Cellset and Handler must
        /// both be set, by the five-argument constructor or the properties, before ReadAll is
        /// called.
        /// </summary>
        private class CellsetReader
        {
            internal DataAccessor _accessor;

            internal Connection _conn;

            /// <summary>
            /// Requested properties and alias names, indexed by axis and then by hierarchy
            /// position; may be null, in which case no properties are built and no alias column is
            /// used.
            /// </summary>
            internal CellsetPropertyInfo _props;

            // may be null
            protected SchemaAliasByLevel _memberAliases;

            /// <summary>
            /// -1 means the number of report axes is unknown, so any filter axis is inferred from
            /// the cellset; any other value is the report axis count, and one further trailing axis
            /// is the filter axis.
            /// </summary>
            internal int SelectAxisCount { get; set; } = -1;

            internal CellsetResponse Cellset { get; set; }

            internal QueryReaderHandler Handler { get; set; }

            /// <summary>
            /// Member aliases are kept only when they exist and have entries; the cast assumes the
            /// member alias set is always a SchemaAliasByLevel.
            /// </summary>
            internal CellsetReader(DataAccessor accessor, Connection conn, CellsetPropertyInfo props)
            {
                _accessor = accessor;
                _props = props;
                _conn = conn;
                if (_accessor.Aliases.TryGetAliases(conn, Schemas.Members, out SchemaAlias memberAliases)
                    && memberAliases.HasAliases)
                {
                    _memberAliases = (SchemaAliasByLevel)memberAliases;
                }
            }

            internal CellsetReader(DataAccessor accessor, Connection conn, CellsetPropertyInfo props,
                CellsetResponse cellset, QueryReaderHandler handler)
                : this(accessor, conn, props)
            {
                Cellset = cellset;
                Handler = handler;
            }

            /// <summary>
            /// The phase order is fixed: hierarchy info comes before members so a handler can size
            /// per-axis structures, and cells come last.
            /// </summary>
            internal void ReadAll()
            {
                Handler.OnBegin();
                ReadAxesInfo();
                ReadAxes();
                ReadCellData();
                Handler.OnEnd();
            }

            protected void ReadAxesInfo()
            {
                if (Handler.ReadAxesInfo)
                {
                    Handler.OnBeforeAxesInfo();
                    ReadAxesHierarchies();
                    Handler.OnAfterAxesInfo();
                }
            }

            protected void ReadAxes()
            {
                if (Handler.ReadAxes)
                {
                    Handler.OnBeforeAxes();
                    // The filter axis is read with axis id -1, which ReadAxis uses to send its
                    // members to OnFilterAxes instead of OnAxes.
                    if (Handler.ReadAxesFilters && FilterAxis != null)
                    {
                        ReadAxis(FilterAxis, -1);
                    }

                    foreach (var axis in ReportAxes)
                    {
                        ReadAxis(axis, axis.Ordinal);
                    }

                    Handler.OnAfterAxes();
                }
            }

            private void ReadCellData()
            {
                if (Handler.ReadCellData)
                {
                    Handler.OnBeforeCells();
                    // When any axis has zero tuples, no cells are read, but OnBeforeCells and
                    // OnAfterCells still fire so the handler sees a complete, empty cell phase.
                    if (IsEmptyCellset(Cellset) == false)
                    {
                        ReadCells();
                    }

                    Handler.OnAfterCells();
                }
            }

            /// <summary>
            /// Filled on first use of HasFilterAxis and then reused, so the check runs at most once
            /// per reader.
            /// </summary>
            private bool? _hasFilterAxis;

            private bool HasFilterAxis
            {
                get
                {
                    if (!_hasFilterAxis.HasValue)
                    {
                        _hasFilterAxis = CheckCellsetForFilterAxis();
                    }

                    return _hasFilterAxis.Value;
                }
            }
            /// <summary>
            /// Requires at least one axis. The last axis counts as a filter axis only when it has
            /// at most one tuple and the cell count does not exceed the count
            /// GetCellCountFromAxisSizes derives from the tuple counts of the other axes.
            /// </summary>
            private bool CheckCellsetForFilterAxis()
            {
                if (Cellset.Axes[Cellset.Axes.Length - 1].Cardinality > 1) // Excel can deal with a one tuple filter axis. In theory though, this isn't legal MDX
                {
                    return false;
                }

                int cellCount = Cellset.Cells?.Length ?? 0;
                int[] axisSizes = new int[Cellset.Axes.Length - 1];
                for (int i = 0; i < Cellset.Axes.Length - 1; i++)
                {
                    axisSizes[i] = Cellset.Axes[i].Tuples.Length;
                }

                int expectedCellCount = QueryReaderHandler.GetCellCountFromAxisSizes(axisSizes);
                // More cells than the other axes account for means the last axis takes part in
                // cell addressing, so it is a report axis.
                if (cellCount > expectedCellCount)
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// When SelectAxisCount is set, there is a filter axis whenever the cellset has a
            /// different number of axes than that count; otherwise the inferred HasFilterAxis
            /// decides.
            /// </summary>
            private CellsetAxis FilterAxis
            {
                get
                {
                    if (SelectAxisCount != -1)
                    {
                        return Cellset.Axes.Length == SelectAxisCount ? null : Cellset.Axes[Cellset.Axes.Length - 1];
                    }
                    if (HasFilterAxis)
                    {
                        return Cellset.Axes[Cellset.Axes.Length - 1];
                    }
                    return null;
                }
            }

            /// <summary>
            /// Yields the first N axes in order: N is SelectAxisCount when set, otherwise all axes,
            /// minus one when a filter axis was inferred. The getter is lazy, so each foreach
            /// re-evaluates it.
            /// </summary>
            private IEnumerable<CellsetAxis> ReportAxes
            {
                get
                {
                    int repAxesCount;
                    if (SelectAxisCount != -1)
                    {
                        repAxesCount = SelectAxisCount;
                    }
                    else
                    {
                        repAxesCount = Cellset.Axes.Length;
                        if (HasFilterAxis)
                        {
                            repAxesCount--;
                        }
                    }

                    for (int i = 0; i < repAxesCount; ++i)
                    {
                        yield return Cellset.Axes[i];
                    }
                }
            }

            /// <summary>
            /// Announces every hierarchy of every report axis in axis order, then in hierarchy
            /// order, so a handler can count the hierarchies per axis.
            /// </summary>
            private void ReadAxesHierarchies()
            {
                foreach (var ax in ReportAxes)
                {
                    for (int dim = 0; dim < ax.Hierarchies.Length; dim++)
                    {
                        var h = ax.Hierarchies[dim];
                        // Holds the output names of the properties requested for this axis and
                        // hierarchy position, or null when none were requested.
                        var props = GetMemberProperties(ax.Ordinal, dim, h.UniqueName);
                        // list is not used if props are null, so don't need to copy XML version of properties
                        var propsList = props == null ? null : new List<string>(props);
                        Handler.OnAxesInfo(ax.Ordinal, h.UniqueName, propsList);
                    }
                }
            }

            /// <summary>
            /// axisID -1 marks the filter axis. Members are sent tuple by tuple, and the dimension
            /// index restarts at 0 for each tuple.
            /// </summary>
            private void ReadAxis(CellsetAxis cellsetAxis, int axisID)
            {
                for (int tup = 0; tup < cellsetAxis.Tuples.Length; ++tup)
                {
                    for (int dim = 0; dim < cellsetAxis.Tuples[tup].Members.Length; ++dim)
                    {
                        var member = cellsetAxis.Tuples[tup].Members[dim];
                        // Only selected bits of the server's display value are translated.
                        // NotDeletable is then always added, and HasChildren is added when the
                        // member has at least one child.
                        var displayInfo = GetTM1MemberDisplayInfo(member.DisplayInfo);
                        // not deletable in TM1
                        displayInfo |= MemberDisplayInfo.NotDeletable;
                        if (GetChildCardinality(member) > 0)
                        {
                            //TM1 UI will only drill consolidated elements
                            displayInfo |= MemberDisplayInfo.HasChildren;
                        }

                        if (axisID == -1)
                        {
                            Handler.OnFilterAxes(dim, member.UniqueName);
                        }
                        else
                        {
                            bool createdProps = false;
                            // When no properties were requested, all member attributes are
                            // converted temporarily so that alias resolution in GetCaption can use
                            // them. They are then dropped, so the handler still receives null.
                            var props = GetMemberProperties(axisID, dim, member);
                            if (props == null) // didn't ask for props
                            {
                                props = CreateMemberProperties(cellsetAxis.Hierarchies[dim].UniqueName, member);
                                createdProps = true;
                            }
                            var caption = GetCaption(axisID, dim, member, props);
                            if (createdProps)
                            {
                                props = null;
                            }
                            Handler.OnAxes(axisID, dim, member.UniqueName, caption, member.Level.UniqueName, member.Level.Number, displayInfo, props);
                        }
                    }
                }
            }

            /// <summary>
            /// Caption precedence: start from the base caption, replace it with the value of this
            /// position's alias attribute when present and non-null, then let member aliases have
            /// the final say. Example: alias column "Desc" with attribute Desc = "North" yields
            /// "North" unless a member alias resolves it otherwise.
            /// </summary>
            private string GetCaption(int axisID, int dim, TupleMember mem, Access.PropertyCollection props)
            {
                var caption = DataAccessor.GetCaption(_conn, mem);
                var aliasColName = GetAlias(axisID, dim);
                if (aliasColName != null && mem.Attributes != null && mem.Attributes.TryGetValue(aliasColName, out object aliasValue) && aliasValue != null)
                {
                    caption = aliasValue.ToString();
                }
                if (_memberAliases != null)
                {
                    caption = _memberAliases.Resolve(mem.UniqueName, caption, mem.Level.UniqueName, props);
                }
                return caption;
            }

            /// <summary>
            /// Returns true only when properties exist for this axis and position and list at least
            /// one member property. The bounds checks make an axis or position beyond the
            /// configured arrays fall back to false.
            /// </summary>
            private bool HasProps(int ax, int dim)
            {
                if (_props == null)
                {
                    return false;
                }
                var hierPropArr = _props.Hierarchies;
                // this test is called for every tuple member in heavy filter axis and pivot axes, so needs to be quick
                if (ax < hierPropArr.Length && hierPropArr[ax] != null
                    && dim < hierPropArr[ax].Length
                    && hierPropArr[ax][dim]?.MemberProperties?.Length > 0)
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Hierarchy-level overload: returns only the output names of the requested properties,
            /// or null when none apply.
            /// </summary>
            protected string[] GetMemberProperties(int ax, int dim, string un)
            {
                if (!HasProps(ax, dim))
                {
                    return null;
                }
                return _props.Hierarchies[ax][dim].PropertyOutputUniqueNames;
            }

            /// <summary>
            /// Member-level overload: returns the values of the requested properties for this tuple
            /// member, or null when none were requested.
            /// </summary>
            protected Access.PropertyCollection GetMemberProperties(int ax, int dim, TupleMember mem)
            {
                if (!HasProps(ax, dim))
                {
                    return null;
                }
                return CreateMemberProperties(ax, dim, mem);
            }

            /// <summary>
            /// Returns the alias column configured for the axis and position, or null when there is
            /// no configuration or the position is out of range.
            /// </summary>
            private string GetAlias(int ax, int dim)
            {
                if (_props == null)
                {
                    return null;
                }
                var hierPropArr = _props.Hierarchies;
                if (ax < hierPropArr.Length && hierPropArr[ax] != null
                    && dim < hierPropArr[ax].Length
                    && hierPropArr[ax][dim] != null)
                {
                    return hierPropArr[ax][dim].Alias;
                }
                return null;
            }

            /// <summary>
            /// Builds values in the order of the requested MemberProperties, each keyed by the
            /// output name at the same index, so both arrays must have the same length. Standard
            /// schema names are filled from the tuple member itself, and any other name is looked
            /// up in the member's attributes.
            /// </summary>
            private Access.PropertyCollection CreateMemberProperties(int ax, int dim, TupleMember mem)
            {
                var propInfo = _props.Hierarchies[ax][dim].MemberProperties;
                var propOutputNames = _props.Hierarchies[ax][dim].PropertyOutputUniqueNames;
                var props = new Access.PropertyCollection();
                for (int i = 0; i < propInfo.Length; ++i)
                {
                    var propName = propInfo[i].Name;
                    var outputPropName = propOutputNames[i];
                    string stringVal = null;
                    object untypedVal = null;
                    switch (propName)
                    {
                        case "MEMBER_UNIQUE_NAME":
                            stringVal = mem.UniqueName;
                            untypedVal = mem.UniqueName;
                            break;
                        case "MEMBER_TYPE":
                            stringVal = mem.Type;
                            untypedVal = mem.Type;
                            break;
                        case "PARENT_UNIQUE_NAME":
                            Member parent = mem.Parent;
                            stringVal = (parent != null) ? parent.UniqueName : null;
                            untypedVal = stringVal;
                            break;
                        case "LEVEL_UNIQUE_NAME":
                            stringVal = mem.Level.UniqueName;
                            untypedVal = mem.Level.UniqueName;
                            break;
                        case "LEVEL_NUMBER":
                            untypedVal = mem.Level.Number;
                            // Formatted with the accessor's current culture, while the untyped
                            // value keeps the raw number.
                            stringVal = mem.Level.Number.ToString(_accessor.CurrentCulture);
                            break;
                        case "CHILDREN_CARDINALITY":
                            var childCount = GetChildCardinality(mem);
                            untypedVal = childCount;
                            stringVal = childCount.ToString(_accessor.CurrentCulture);
                            break;

                        default:
                            // A missing attribute still adds an entry, with null string and
                            // untyped values, so the output keeps one entry per requested
                            // property.
                            if (mem.Attributes != null && mem.Attributes.TryGetValue(propName, out untypedVal))
                            {
                                stringVal = _accessor.AttributeValueToString(untypedVal);
                            }
                            break;
                    }
                    props.Add(outputPropName, stringVal, untypedVal);
                }
                return props;
            }


            /// <summary>
            /// Converts every attribute into a property keyed by the unique name that
            /// ConvertPropertiesToUniqueNames gives for this hierarchy. Returns null when there are
            /// no attributes.
            /// </summary>
            private Access.PropertyCollection CreateMemberProperties(string hierarchy, TupleMember mem)
            {
                if (mem.Attributes == null || mem.Attributes.Count == 0)
                {
                    return null;
                }
                var newProps = new Access.PropertyCollection();
                foreach (var attr in mem.Attributes)
                {
                    var hier = ConvertPropertiesToUniqueNames(_accessor, hierarchy, new string[] { attr.Key }).First();
                    var val = attr.Value;
                    var stringVal = _accessor.AttributeValueToString(val);
                    newProps.Add(hier, stringVal, val);
                }

                return newProps;

            }

            /// <summary>
            /// A cellset whose Axes is null is not treated as empty here; only an axis with zero
            /// cardinality makes it empty.
            /// </summary>
            protected static bool IsEmptyCellset(CellsetResponse cellset)
            {
                return cellset.Axes != null && cellset.Axes.Any(ax => ax.Cardinality == 0);
            }

            /// <summary>
            /// cellIndex counts up from 0 but jumps to a cell's own ordinal whenever that ordinal
            /// is positive, then continues from there. Example: ordinals 0, 0, 5, 0 give indices 0,
            /// 1, 5, 6.
            /// </summary>
            private void ReadCells()
            {
                int cellIndex = 0;
                for (int i = 0; i < Cellset.Cells.Length; i++)
                {
                    var cell = Cellset.Cells[i];
                    if (cell.Ordinal > 0)
                    {
                        // This compensates for the fact that TM1 Custom MDX functions can add additional cells to a cellset out of sync with the rows and columns dims
                        cellIndex = cell.Ordinal;
                    }

                    var cp = GetCellProps(cell);

                    // A null value goes to the numeric overload with no format string; the cast
                    // picks that overload over the text one.
                    if (cell.Value == null)
                    {
                        Handler.OnCell(cellIndex, null as double? /*null is ambiguous*/, null, cp);
                    }
                    else
                    {
                        // Doubles and longs go to the numeric overload with the cell's format
                        // string, with longs widened to double. Any other value type is sent as
                        // text through ToString, without a format.
                        if (cell.Value is double)
                        {
                            Handler.OnCell(cellIndex, (double)cell.Value, cell.FormatString, cp);
                        }
                        else if (cell.Value is long)
                        {
                            Handler.OnCell(cellIndex, (double)(long)cell.Value, cell.FormatString, cp);
                        }
                        else
                        {
                            Handler.OnCell(cellIndex, cell.Value.ToString(), cp);
                        }
                    }

                    cellIndex++;
                }
            }

            /// <summary>
            /// Returns null when no flag is worth reporting, so cells without flags allocate
            /// nothing.
            /// </summary>
            private static OrderedDictionary<string, string> GetCellProps(CellsetCell cell)
            {
                if (ShouldAddCellProps(cell.Updateable, cell.HasPicklist, cell.HasDrillthrough, cell.Annotated))
                {
                    var cp = new OrderedDictionary<string, string>();
                    AddCellProps(cp, cell.Updateable, cell.HasPicklist, cell.HasDrillthrough, cell.Annotated);
                    return cp;
                }

                return null;
            }

            /// <summary>
            /// An updateable value counts whenever it is present, even 0, while the boolean flags
            /// count only when true.
            /// </summary>
            protected static bool ShouldAddCellProps(int? updateable, bool? hasPicklist, bool? hasDrillthrough, bool? annotated)
            {
                return updateable.HasValue || (hasPicklist ?? false) || (hasDrillthrough ?? false) || (annotated ?? false);
            }

            /// <summary>
            /// Once any flag triggers, every flag that has a value is added, including false ones.
            /// Example: updateable 0 and hasPicklist false give UPDATEABLE "0" plus a HASPICKLIST
            /// entry. Keys always appear in this fixed order.
            /// </summary>
            protected static void AddCellProps(OrderedDictionary<string, string> dict, int? updateable, bool? hasPicklist, bool? hasDrillthrough, bool? annotated)
            {
                if (updateable.HasValue)
                {
                    dict.Add("UPDATEABLE", updateable.Value.ToString(CultureInfo.InvariantCulture));
                }
                if (hasPicklist.HasValue)
                {
                    dict.Add("HASPICKLIST", AccessorBase.BoolToSchemaString(hasPicklist.Value));
                }
                if (hasDrillthrough.HasValue)
                {
                    dict.Add("HASDRILLTHROUGH", AccessorBase.BoolToSchemaString(hasDrillthrough.Value));
                }
                if (annotated.HasValue)
                {
                    dict.Add("HASDATACOMMENTS", AccessorBase.BoolToSchemaString(annotated.Value));
                }
            }

            internal const int TM1_CELL_NOT_ENABLED_SECURE = 1; //If a cell is enabled for security by virtue of being associated with an element security rule, the TM1_CELL_NOT_ENABLED_SECURE flag will be set
            internal const int TM1_CELL_UPDATE = 2;
            internal const int TM1_CELL_RULEDERIVED = 4; //If a cell has been calculated using a rule, the TM1_CELL_RULEDERIVED flag will be set
            internal const int TM1_CELL_HASPICKLIST = 8;
            internal const int TM1_CELL_DIFFERS_FROM_BASE = 16; //If the cell has a value that differs from that in the base cube.
            internal const int TM1_SPREAD_NOHOLD = 256;
            internal const int TM1_SPREAD_LEAFHOLD = 512;
            internal const int TM1_SPREAD_CONSOLIDATIONHOLD = 1024;
            internal const int TM1_SPREAD_TEMPORARYHOLD = 2048;
            internal const int TM1_CELL_NOT_UPDATEABLE = 268435456; //When a user wants to update a cell but is not allowed to
            /// <summary>
            /// The union of the leaf, consolidation and temporary hold bits; IsHold tests against
            /// this mask.
            /// </summary>
            internal const int TM1_SPREAD_ANYHOLD = TM1_SPREAD_LEAFHOLD | TM1_SPREAD_CONSOLIDATIONHOLD | TM1_SPREAD_TEMPORARYHOLD;
            /// <summary>
            /// Reads only the two bits that map to IsDrilled and Attribute; all other bits of the
            /// value are ignored.
            /// </summary>
            public static MemberDisplayInfo GetTM1MemberDisplayInfo(int nVal)
            {
                var result = MemberDisplayInfo.None;

                var isDrilled = IsSet(nVal, 65536);
                var isAttribute = IsSet(nVal, 131072);

                if (isDrilled)
                {
                    result |= MemberDisplayInfo.IsDrilled;
                }
                if (isAttribute)
                {
                    result |= MemberDisplayInfo.Attribute;
                }
                return result;
            }
            /// <summary>
            /// True only when every bit of flag is set in num; a flag of 0 is therefore always
            /// reported as set.
            /// </summary>
            internal static bool IsSet(int num, int flag)
            {
                return (num & flag) == flag;
            }

            /// <summary>
            /// True when any one of the hold bits is set.
            /// </summary>
            internal static bool IsHold(int num)
            {
                return (num & TM1_SPREAD_ANYHOLD) > 0;
            }
        }

        // per request, right now
        private class SecurityInfo
        {
            /// <summary>
            /// Bundles the server security mode, the client authorization mode and the header to
            /// send. After construction only TM1Mode can change; the other two are read-only.
            /// </summary>
            internal SecurityInfo(SecurityModes tm1Mode, AuthorizationModes authMode, AuthenticationHeaderValue header)
            {
                TM1Mode = tm1Mode;
                AuthMode = authMode;
                Header = header;
            }

            internal SecurityModes TM1Mode
            {
                get;
                set;
            }

            internal AuthorizationModes AuthMode
            {
                get;
                private set;
            }

            internal AuthenticationHeaderValue Header
            {
                get;
                private set;
            }
        }
    }
}
