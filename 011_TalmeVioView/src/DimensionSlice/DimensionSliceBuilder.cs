/*
 * Builds the member list a dimension slicer shows, from one of four sources: a cube report, a
 * worksheet range, a table query, or a pivot-view database parameter. It then reconciles the
 * slicer's current selection against the rebuilt list. RebuildMembers is the entry point: it
 * dispatches to a per-source rebuild that fills either the flat Members list or the TreeNodes
 * forest (UseTreeNodes says which), adds the optional all item, applies the configured initial
 * selection, and runs a source-specific check that drops or clamps selected values no longer
 * offered. MemberNodes, GetChildren and EnableNodesForLevel read the lists and slicer settings
 * left by the last rebuild, so they should follow it. Date slicers treat the first three members
 * as lower bound, upper bound and a date-type letter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Relational;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using Parameter = TalmeVio.Data.Relational.Parameter;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View.Reports;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.View.DimensionSlice
{
    public partial class DimensionSliceBuilder
    {
        /// <summary>
        /// Query handler that records every axis member a cube query reports, as its unique name
        /// and level number in arrival order; CheckAndRemoveTreeMembers uses the list to test
        /// whether each selected member still exists and how deep it lies.
        /// </summary>
        class TreeMemberReader : QueryReaderHandler
        {
            /// <summary>
            /// Each entry pairs a member unique name (Item1) with its level number (Item2);
            /// duplicates are kept.
            /// </summary>
            internal List<Tuple<string, int>> Members
            {
                get; private set;
            }
            internal TreeMemberReader()
            {
                Members = new List<Tuple<string, int>>();
            }

            /// <summary>
            /// OnAxes is the only callback this handler overrides, so axis reading must stay on for
            /// Members to fill.
            /// </summary>
            public override bool ReadAxes => true;

            public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
            {
                Members.Add(System.Tuple.Create(UniqueName, LevelNumber));
            }
        }

        /// <summary>
        /// Adapter that lets the generic tree builder read slicer rows given as object arrays: it
        /// says which columns hold key, caption, parent key and depth, and how keys and captions
        /// are converted. Layout is taken from the slicer, so the tree shape follows its
        /// TreeTableLayout setting.
        /// </summary>
        class TreeBuilder : TreeViewBuilder<KeyValueTreeNode, object[]>
        {
            DimensionSlicer _slicer;
            CultureInfo _currentCulture;
            DataTypes _keyColDataType, _capColDataType;
            int _keyColIdx, _capColIdx, _parentColIdx, _depthColIdx;

            /// <summary>
            /// Default column map: key in column 0, caption in column 1, and column 2 used as both
            /// parent key and depth, matching the three-column Key, Value, ParentKey rows that
            /// RebuildTreeFromParentColumn requires.
            /// </summary>
            internal TreeBuilder(DimensionSlicer slicer, CultureInfo currentCulture, DataTypes keyColDataType, DataTypes capColDataType) : this(slicer, currentCulture, keyColDataType, capColDataType, 0, 1, 2, 2)
            {
            }

            /// <summary>
            /// When false, keys are turned into strings by DimensionSlicerVariable.ToString using
            /// the key column type, so parent and child keys compare as strings instead of as boxed
            /// values.
            /// </summary>
            internal bool KeyAsObject { get; set; } = true;
            /// <summary>
            /// When true, captions come from the tabular caption helper; when false, they go
            /// through plain culture-aware type conversion with no format.
            /// </summary>
            internal bool CaptionUseTabular { get; set; } = true;

            internal TreeBuilder(DimensionSlicer slicer, CultureInfo currentCulture, DataTypes keyColDataType, DataTypes capColDataType,
                int keyColIdx, int capColIdx, int parentColIdx, int depthColIdx)
            {
                _slicer = slicer; _currentCulture = currentCulture;
                _keyColDataType = keyColDataType; _capColDataType = capColDataType;
                _keyColIdx = keyColIdx; _capColIdx = capColIdx; _parentColIdx = parentColIdx; _depthColIdx = depthColIdx;
            }

            /// <summary>
            /// Used by both GetKey and GetParentKey, so a child's parent key and its parent's own
            /// key are converted the same way and can match.
            /// </summary>
            object ConvertKey(object key)
            {
                return !KeyAsObject ? DimensionSlicerVariable.ToString(_keyColDataType, key) : key;
            }

            protected override DimensionSlicer.TreeTableLayouts Layout => _slicer.TreeTableLayout;

            protected override object GetKey(object[] data)
            {
                return ConvertKey(data[_keyColIdx]);
            }

            protected override object GetParentKey(object[] data)
            {
                return ConvertKey(data[_parentColIdx]);
            }

            /// <summary>
            /// Depth is read only when the cell holds a double and is truncated toward zero (2.9
            /// gives 2); a missing column (index -1), null or any other type yields 0.
            /// </summary>
            protected override int GetDepth(object[] data)
            {
                object depth = _depthColIdx == -1 ? null : data[_depthColIdx];
                if (depth is double)
                {
                    return (int)((double)depth);
                }
                return 0;
            }

            string GetCaption(object[] data)
            {
                return CaptionUseTabular ? Tabular.TabularCaptionHelper.GetCaption(_currentCulture, data[_capColIdx], _capColDataType)
                    : DataTypeConversion.ToString(_currentCulture, data[_capColIdx], _capColDataType, null);
            }

            /// <summary>
            /// The node keeps the raw key cell as its value, not the converted key used for
            /// linking, so consumers see the source type even when KeyAsObject is false.
            /// </summary>
            protected override KeyValueTreeNode CreateNode(object[] data)
            {
                return new KeyValueTreeNode(GetCaption(data), data[_keyColIdx]);
            }
        }

		/// <summary>
		/// Logger resolved from the service provider in the constructor; used for rebuild tracing
		/// and DAX caption errors.
		/// </summary>
		protected TalmeVioLogger _logger;
		protected DimensionSlicer m_oSlicer;
        protected DataEngine m_oDataEngine;
        protected Workbook m_oWorkbook;
        /// <summary>
        /// Culture captured from the workbook at construction, used for captions and the all-item
        /// text; key conversion uses the data engine's culture instead.
        /// </summary>
        protected CultureInfo m_oCurrentCulture;
        public int LangID { get { return m_oWorkbook.LangID; } }
        /// <summary>
        /// Flat member list from the last rebuild; null until the first rebuild, and not reassigned
        /// by the star-schema and parent-column tree paths.
        /// </summary>
        List<MemberInfo> m_Members;
        /// <summary>
        /// Root nodes of the tree built by the last rebuild that used tree nodes; read instead of
        /// Members when UseTreeNodes is true.
        /// </summary>
        List<KeyValueTreeNode> m_TreeNodes;

        /// <summary>
        /// Key written into a member's property bag to mark it as not selectable; IsEnabled and
        /// MemberNodes test it.
        /// </summary>
        public const string MemberDisabled = "CALROTIA_DIMSLICER_DISABLED";
        /// <summary>
        /// Selection-level value meaning that only leaf members, those without children, may be
        /// picked.
        /// </summary>
        public const string LeavesLevelName = "LEAVES";

        public List<MemberInfo> Members { get { return m_Members; } }
        public List<KeyValueTreeNode> TreeNodes { get { return m_TreeNodes; } }

        /// <summary>
        /// The culture is copied once here, so a later culture change on the workbook is not seen
        /// by this builder.
        /// </summary>
        public DimensionSliceBuilder(DimensionSlicer DimSlicer, DataEngine oDataEngine, Workbook oWorkbook)
        {
            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
            m_oSlicer = DimSlicer;
            m_oDataEngine = oDataEngine;
            m_oWorkbook = oWorkbook;
            m_oCurrentCulture = oWorkbook.CurrentCulture;
        }

        /// <summary>
        /// Rebuilds the members and then reconciles the selection; SelectionChanged reports whether
        /// the slicer's selection was altered. SetInitialSelection requests the initial selection
        /// in Startup mode, and it decides whether the later validity check is skipped.
        /// </summary>
        public virtual void RebuildMembers(out bool SelectionChanged, bool SetInitialSelection)
        {
            // Reset first because only some rebuild paths set it; every other source must start
            // from the flat list.
            UseTreeNodes = false;
            if (m_oSlicer == null) { SelectionChanged = false; return; }
            _logger.Debug("RebuildMembers slicer {caption} ({guid})", m_oSlicer.Caption, m_oSlicer.Guid);
            var curUseInitialSelection = false;
            List<Extensions.IMember> curMems = null;
            // Snapshot of the members offered before this rebuild, taken only in MembersChanged
            // mode so it can be compared with the new list below; it stays null when the slicer
            // reports no available members.
            if (m_oSlicer.ApplyInitialSelection == DimensionSlicer.InitialSelectionMode.MembersChanged)
            {
                var curMemsEnum = ((Extensions.ISlicer)m_oSlicer).AvailableMembers;
                if (curMemsEnum != null)
                {
                    curMems = new List<Extensions.IMember>();
                    curMems.AddRange(curMemsEnum);
                }
            }

            switch (m_oSlicer.DataSourceType)
            {
                case DataSourceTypes.Cube:
                    RebuildCubeMembers();
                    break;
                case DataSourceTypes.Range:
                    RebuildRangeMembers();
                    break;
                case DataSourceTypes.TableQuery:
                    RebuildTableQueryMembers(m_oSlicer.Query);
                    break;
                case DataSourceTypes.PivotViewSource:
                    RebuildPivotViewSourceMembers();
                    break;
                default:
                    throw new NotImplementedException("Unknown InputType.");
            }

            // The all item goes at index 0 of whichever list is filled, after the rebuild, so
            // FirstSelection and the fallback selection of m_Members[0] pick it.
            if (m_oSlicer.ShowAllItem)
            {
                string cap = Tabular.TabularCaptionHelper.GetAllCaption(m_oCurrentCulture);

                const string allitem = "CALROTIA_ALL_ITEM";

                if (m_TreeNodes != null)
                    m_TreeNodes.Insert(0, new KeyValueTreeNode(cap, allitem));
                if (m_Members != null)
                    m_Members.Insert(0, new MemberInfo(allitem, cap, -1, MemberDisplayInfo.None, null));
            }
            SelectionChanged = false;

            // The member set counts as changed when there was no snapshot, or when a unique name
            // appears in one list but not the other; order and duplicates are ignored. Example:
            // old {A, B} and new {A, C} give true; old {A, B} and new {B, A} give false.
            if (m_oSlicer.ApplyInitialSelection == DimensionSlicer.InitialSelectionMode.MembersChanged)
                curUseInitialSelection = curMems == null || m_Members.Exists(
                    a => !curMems.Exists(b => a.UniqueName == b.UniqueName))
                    || curMems.Exists(a => !m_Members.Exists(b => a.UniqueName == b.UniqueName));

            // Initial selection runs in Startup mode only when the caller asks for it, and in
            // MembersChanged mode only when the set differs. Setting SetInitialSelection
            // afterwards lets the check below be skipped if this step already changed the
            // selection.
            if ((m_oSlicer.ApplyInitialSelection == DimensionSlicer.InitialSelectionMode.Startup && SetInitialSelection)
				|| (m_oSlicer.ApplyInitialSelection == DimensionSlicer.InitialSelectionMode.MembersChanged && curUseInitialSelection))
			{
                SetInitialMembersSelected(out SelectionChanged);
                SetInitialSelection = true;
            }

            // A single-select slicer keeps only its first selected value, so [X, Y] becomes [X].
            if (!m_oSlicer.MultiSelect && m_oSlicer.MembersSelected.Count > 1)
            {
                m_oSlicer.SetMembersSelected(m_oSlicer.MembersSelected[0]);
                SelectionChanged = true;
            }

            // Validation is skipped only when SetInitialSelection is true and the selection has
            // already changed during this call.
            if (!SetInitialSelection || !SelectionChanged)
            {
                Func<bool> has_changed = null;
                // Picks the check by slicer type. Date slicers are clamped into range, cube-backed
                // tree slicers are rechecked by query, tree slicers over other sources get no
                // check, and every other type drops members missing from m_Members.
                switch (m_oSlicer.SlicerType)
                {
                    case DimensionSlicer.DimensionSlicerType.Date:
                        has_changed = CheckDateMembers;
                        break;
                    case DimensionSlicer.DimensionSlicerType.DropDownTree:
                    case DimensionSlicer.DimensionSlicerType.Listbox:
                    case DimensionSlicer.DimensionSlicerType.TreeviewListbox:
                    case DimensionSlicer.DimensionSlicerType.ComboTree:
                        if (m_oSlicer.DataSourceType == DataSourceTypes.Cube)
                            has_changed = CheckAndRemoveTreeMembers;
                        break;
                    default:
                        has_changed = CheckAndRemoveMembers;
                        break;
                }
                if (has_changed != null)
                {
                    SelectionChanged = has_changed();

                    // If the check left nothing selected while members exist, a selection is
                    // restored only when the check changed something or the slicer must always
                    // have one.
                    if (m_oSlicer.MembersSelected.Count == 0 && m_Members.Count > 0)
                    {
                        if (SelectionChanged || m_oSlicer.MustHaveSelection)
                        {
                            // In SelectionInvalid mode the configured initial selection replaces
                            // the invalid one and the method returns, reporting a change even if
                            // SetInitialMembersSelected found nothing to select.
                            if (m_oSlicer.ApplyInitialSelection == DimensionSlicer.InitialSelectionMode.SelectionInvalid)
                            {
                                SetInitialMembersSelected(out SelectionChanged);
                                SelectionChanged = true;

                                return;
                            }

                            // Otherwise the first member is selected, which is the all item when
                            // ShowAllItem is on.
                            m_oSlicer.SetMembersSelected(m_Members[0].UniqueName);
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Gets and returns the unique name, as a OA date string, if the value is DateTime.
        /// </summary>
        /// <param name="uniqueName">Any string.</param>
        /// <returns>String containing the OA date unique name.</returns>
        private string GetOADateString(string uniqueName)
        {
            // Returns null when the text does not convert to a DateTime; otherwise the OLE
            // Automation date number in invariant culture, the form date slicers store as selected
            // values.
            object dmslvar = DimensionSlicerVariable.FromString(DataTypes.DateTime, uniqueName);
            if (dmslvar == null) { return null; }
            var dt = (DateTime)dmslvar;
            return dt.ToOADate().ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Works out candidate unique names (uns) from the InitialSelection setting and applies
        /// them to the slicer; SelectionChanged is true only when the stored selection was
        /// replaced.
        /// </summary>
        private void SetInitialMembersSelected(out bool SelectionChanged)
        {
            string dummy, dax;
            SelectionChanged = false;
            List<string> uns = new List<string>();
            // Set when the candidate comes from the built list itself or is a date value, which
            // lets it be applied below without being matched against m_Members.
            bool uniqueNameListsExclusiveDescendants = false;
            switch (m_oSlicer.InitialSelection)
			{
                // Takes the first tree node's value when a tree was built, else the first member.
                // For date slicers that member is the lower bound and is stored as an OA date
                // string, and an unparseable value adds nothing.
                case DimensionSlicer.InitialSelectionType.FirstSelection:
					if (UseTreeNodes)
					{
						if (m_TreeNodes.Count > 0) { uns.Add(m_TreeNodes[0].Value == null ? null : m_TreeNodes[0].Value.ToString()); uniqueNameListsExclusiveDescendants = true; }
					}
					else
					{
						if (m_Members.Count > 0)
						{
							if (m_oSlicer.SlicerType == DimensionSlicer.DimensionSlicerType.Date)
							{
								var oadt = GetOADateString(m_Members[0].UniqueName);
								if (oadt != null) { uns.Add(oadt); }
							}
							else { uns.Add(m_Members[0].UniqueName); }
							uniqueNameListsExclusiveDescendants = true;
						}
					}
                    break;
                // Date slicers take the second member, which GetDateSlicerMinMax reads as the
                // upper bound, and need at least two members; other slicers take the last tree
                // node or the last member.
                case DimensionSlicer.InitialSelectionType.LastSelection:
                    if (m_oSlicer.SlicerType == DimensionSlicer.DimensionSlicerType.Date)
                    {
                        if (m_Members.Count > 1)
                        {
                            var oadt = GetOADateString(m_Members[1].UniqueName);
                            if (oadt != null) { uns.Add(oadt); }
                            uniqueNameListsExclusiveDescendants = true;
                        }
                    }
                    else if (UseTreeNodes)
					{
						if (m_TreeNodes.Count > 0) { var o = m_TreeNodes[m_TreeNodes.Count - 1].Value; uns.Add(o == null ? null : o.ToString()); uniqueNameListsExclusiveDescendants = true; }
					}
					else
					{
						if (m_Members.Count > 0) { uns.Add(m_Members[m_Members.Count - 1].UniqueName); uniqueNameListsExclusiveDescendants = true; }
					}
                    break;
                // Cube slicers ask the row dimension's hierarchy for its DEFAULT_MEMBER property,
                // and date slicers use today. Other sources add nothing, leaving the selection
                // unchanged. The cube value is not flagged, so below it must match a member unless
                // the slicer allows descendants.
                case DimensionSlicer.InitialSelectionType.DefaultMember:
					if (m_oSlicer.DataSourceType == DataSourceTypes.Cube)
						uns.Add(m_oDataEngine.GetHierProp(m_oSlicer.Report.Connection,
							m_oSlicer.Report.Axes[Axes.Rows].Dimensions[0].UniqueName, "DEFAULT_MEMBER"));
                    else if (m_oSlicer.SlicerType == DimensionSlicer.DimensionSlicerType.Date)
                    {
                        uns.Add(DateTime.Today.ToOADate().ToString(CultureInfo.InvariantCulture));
                        uniqueNameListsExclusiveDescendants = true;
                    }
                    break;
                // Each non-null cell of InitialRange adds zero or more candidates, taken from the
                // cell value's text.
                case DimensionSlicer.InitialSelectionType.Range:
                    if (m_oSlicer.InitialRange != null)
                    {
                        foreach (Model.Range item in m_oSlicer.InitialRange)
                        {
                            var val = item.Value;
                            if (val == null)
                            {
                                continue;
                            }
                            string cap = val.ToString();
							// A cube value is either a colon-set name or a member name to resolve;
							// a MetadataException while handling one value skips just that value.
							if (m_oSlicer.DataSourceType == DataSourceTypes.Cube)
							{
	                            try
	                            {
	                                if (m_oDataEngine.IsMdxColonSet(m_oSlicer.Report.Connection, cap, out dummy, out dax))
	                                {
                                        if (m_Members.Any(mi => mi.UniqueName == cap))
                                        {
                                            // if the mi exists in m_Members then it is most likely a user-appended member
                                            uns.Add(cap);
                                        }
                                        else
                                        {
                                            // Evaluate the set to update the m_Members,
                                            // so that the initial members selected call works properly
                                            Report rep = m_oDataEngine.BuildReport(m_oSlicer.Report.Connection, false);
                                            Dimension dim = rep.FindDimension(m_oSlicer.Report.Axes[Axes.Rows].Dimensions[0].UniqueName);
                                            dim.Move(Axes.Rows);
                                            dim.MemberSelections.Add(new MemberSelection(new NamedSet(dummy)));

                                            var mr = new TalmeVio.Data.Readers.MemberReader();
                                            m_oDataEngine.ExecuteQueryReader(rep, mr);

                                            if (mr.AxisDimensions.TryGetValue(Axes.Rows, out var mems) &&
                                                 0 < mems.Count)
                                            {
                                                uns.AddRange(mems[0]);
                                            }
                                        }
									}
									else
									{
										// A plain value is first fixed into a member name within
										// the row dimension, then resolved to its
										// MEMBER_UNIQUE_NAME property.
										uns.Add(m_oDataEngine.GetMemberProp(m_oSlicer.Report.Connection, m_oDataEngine.FixMemberName(m_oSlicer.Report.Connection, cap,
						                    m_oSlicer.Report.Axes[Axes.Rows].Dimensions[0].UniqueName), DimProps.MemberUniqueName));
	                            	}
								}
								catch (MetadataException) { }
							}
							else if (m_oSlicer.SlicerType == DimensionSlicer.DimensionSlicerType.Date)
							{
								DateTime dt;
								double doubleVal;
								const DateTimeStyles style = DateTimeStyles.AllowInnerWhite | DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AssumeLocal;
								// A value that parses as a number in the workbook culture is kept
								// as typed and treated as an OA date. Other text is tried against
								// every date and time pattern of that culture and stored as an
								// invariant OA date string; text that matches none is dropped.
								if (double.TryParse(cap, NumberStyles.Any, m_oWorkbook.CurrentCulture, out doubleVal))
									{ uns.Add(cap); }
								else if (DateTime.TryParseExact(cap, m_oWorkbook.CurrentCulture.DateTimeFormat.GetAllDateTimePatterns(), m_oWorkbook.CurrentCulture, style, out dt))
									{ uns.Add(dt.ToOADate().ToString(CultureInfo.InvariantCulture)); }
							}
							else { uns.Add(cap); }
                        }
                    }
                    break;
            }

            if (uns.Count > 0)
            {
                // Single-select slicers keep only the first candidate.
                if (!m_oSlicer.MultiSelect && uns.Count > 1)
                    uns.RemoveRange(1, uns.Count - 1);

                // Date candidates are stored without matching against members and then clamped
                // into the min/max range; the change flag is set even if the values equal the old
                // ones.
                if (m_oSlicer.SlicerType == DimensionSlicer.DimensionSlicerType.Date)
                {
                    m_oSlicer.SetMembersSelected(uns);
                    CheckDateMembers();
                    SelectionChanged = true;
                }
                else if ((uniqueNameListsExclusiveDescendants
                        || m_oSlicer.SlicerTypeAllowsDescendants
                        || uns.Any(mem => m_Members.Exists(mi => mi.UniqueName == mem)
                    )))
                {
                    // The candidates are applied only if one of three holds: they came from the
                    // list itself, the slicer type accepts descendants, or at least one is a known
                    // member. Unless descendants are allowed, unknown names are then dropped, so
                    // [A, Z] with only A listed becomes [A].
                    if (!m_oSlicer.SlicerTypeAllowsDescendants)
                        uns = uns.Where(mem => m_Members.Exists(mi => mi.UniqueName == mem)).ToList();

                    // Equal counts are compared as ';'-joined strings, so the same names in the
                    // same order report no change; a different order does.
                    if (m_oSlicer.MembersSelected.Count == uns.Count)
                    {
                        if (m_oSlicer.MembersSelected.Join(";") != uns.Join(";"))
                        {
                            m_oSlicer.SetMembersSelected(uns);
                            SelectionChanged = true;
                        }
                    }
                    else
                    {
                        m_oSlicer.SetMembersSelected(uns);
                        SelectionChanged = true;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the first three entries of a date slicer's members as lower bound, upper bound and
        /// date type. Later entries are ignored, and missing or unparseable ones fall back to
        /// defaults.
        /// </summary>
        public static void GetDateSlicerMinMax(string[] members, out DateTime dtMin, out DateTime dtMax, out string strDateType)
        {
            dtMin = DateTime.MinValue;
            dtMax = DateTime.MinValue;
            strDateType = "D";

            int i = 0;
            foreach (string memuqn in members)
            {
                switch (i)
                {
                    case 0:
                        dtMin = GetDate(memuqn);
                        break;
                    case 1:
                        dtMax = GetDate(memuqn);
                        break;
                    case 2:
                        strDateType = GetDateType(memuqn);
                        break;
                    default:
                        break;
                }
                i++;
                if (i > 2)
                    break;
            }

            // Fallback bounds when an entry is absent or unparseable.
            if (dtMin == DateTime.MinValue)
                dtMin = new DateTime(1753, 01, 01);

            if (dtMax == DateTime.MinValue)
                dtMax = new DateTime(9998, 12, 31);

            // Reversed bounds are swapped, so a first entry later than the second still yields min
            // <= max.
            var temp = dtMax;
            dtMax = dtMin > dtMax ? dtMin : dtMax;
            dtMin = temp < dtMin ? temp : dtMin;
        }

        /// <summary>
        /// Normalizes a date granularity letter case-insensitively to Y, M or D; null, empty and
        /// any other text give D.
        /// </summary>
        public static string GetDateType(string strValue)
        {
            if (string.IsNullOrEmpty(strValue))
                return "D";

            switch (strValue.ToUpper())
            {
                case "Y":
                    return "Y";
                case "M":
                    return "M";
                case "D":
                    return "D";
                default:
                    return "D";
            }
        }

        /// <summary>
        /// Parses a value as a date without its time part. Numbers, parsed in the current culture,
        /// are read as OA dates, and other text goes through general date parsing. Unparseable text
        /// or an out-of-range OA number returns DateTime.MinValue, which callers treat as no date.
        /// </summary>
        public static DateTime GetDate(string strValue)
        {
            double doubleDate;
            // A failed TryParse also leaves dtValue at default(DateTime), which equals MinValue,
            // so both failure routes return the same value.
            DateTime dtValue = DateTime.MinValue;

            try
            {
                if (double.TryParse(strValue, out doubleDate))
                {
                    dtValue = DateTime.FromOADate(doubleDate).Date;
                }
                else if (DateTime.TryParse(strValue, out dtValue))
                {
                    dtValue = dtValue.Date;
                }
            }
            catch
            {
            }

            return dtValue;
        }

        /// <summary>
        /// Drops selected names that are not unique names in m_Members, keeps the order of the
        /// rest, and writes the selection back only if something was dropped. Example: selected [A,
        /// B] with members {A} gives [A] and returns true.
        /// </summary>
        private bool CheckAndRemoveMembers()
        {
            var selected = m_oSlicer.MembersSelected;
            var newSel = new List<string>(selected.Count);
            bool memberRemoved = false;
            foreach (var un in selected)
            {
                if (!m_Members.Exists((mem) => mem.UniqueName == un))
                    memberRemoved = true;
                else
                    newSel.Add(un);
            }

            if (memberRemoved)
            {
                m_oSlicer.SetMembersSelected(newSel);
            }

            return memberRemoved;
        }

        /// <summary>
        /// Keeps a date slicer's selection inside the members' bounds. Only the first selected
        /// value is checked, and when it moves the selection becomes that single value.
        /// </summary>
        private bool CheckDateMembers()
        {
            var selected = m_oSlicer.MembersSelected;
            if (selected.Count == 0) { return false; }
            // An unparseable first value clears the selection and reports a change.
            var date = GetDate(selected[0]);
            if (date == DateTime.MinValue)
            {
                m_oSlicer.ClearMembersSelected();
                return true;
            }

            var newdate = date;

            DateTime dtMin, dtMax;
            string dateType;
            // Example: a selected date before the lower bound is replaced by the lower bound as an
            // invariant OA date string and true is returned; a date within the bounds returns
            // false.
            GetDateSlicerMinMax(Members.Select(mem => mem.UniqueName).ToArray(), out dtMin, out dtMax, out dateType);
            if (dtMin != DateTime.MinValue && newdate < dtMin) { newdate = dtMin; }
            if (dtMax != DateTime.MinValue && newdate > dtMax) { newdate = dtMax; }

            if (date != newdate)
            {
                m_oSlicer.SetMembersSelected(newdate.ToOADate().ToString(System.Globalization.CultureInfo.InvariantCulture));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rechecks a cube tree slicer's selection by querying the cube. Named sets and DAX measure
        /// references are kept as they are; each other selected member is kept only if the query
        /// returns it within the restricted level.
        /// </summary>
        private bool CheckAndRemoveTreeMembers()
        {
            // A MetadataException anywhere in the check clears the whole selection and reports a
            // change.
            try
            {
                var selected = m_oSlicer.MembersSelected;
                if (selected.Count == 0) { return false; }

                string dummy, dax;
                var namedSets = new List<string>();
                var otherSelections = new List<string>();
                foreach (var un in selected)
                {
                    // Colon sets and DAX measure references are not members the query can return,
                    // so they bypass the lookup and are kept.
                    if(m_oDataEngine.IsMdxColonSet(m_oSlicer.Report.Connection, un, out dummy, out dax) || m_oDataEngine.IsDaxColonMeasure(m_oSlicer.Report.Connection, un, out dax, out dummy))
                    {
                        namedSets.Add(un);
                    }
                    else
                    {
                        otherSelections.Add(un);
                    }
                }

                // A fresh report over a copy of the slicer's connection, sharing its session, so
                // the slicer's own report and its row selections are not altered by the check.
                Report rep = new Report();
                rep.Connection = new Connection();
                rep.Connection.CopyFrom(m_oSlicer.Report.Connection);
                rep.Connection.SessionID = m_oSlicer.Report.Connection.SessionID;

                m_oDataEngine.RebuildReport(rep);

                Dimension dim = rep.FindDimension(m_oSlicer.Report.Axes[Axes.Rows].Dimensions[0].UniqueName);
                dim.Move(Axes.Rows);
                // Each selected member is added as a Range selection. A name that no longer
                // resolves throws MetadataException and is not queried, so it is dropped below.
                foreach (var opt in otherSelections)
                {
                    try
                    {
                        var member = m_oDataEngine.InitMember(m_oSlicer.Report.Connection, opt);
                        dim.MemberSelections.Add(new MemberSelection(member, MemberSelectionType.Range));
                    }
                    catch (MetadataException) { }
                }

                var tmr = new TreeMemberReader();
                // The null-measure wrapper is applied only when the row dimension is the measures
                // dimension.
                using (rep.WithNullMeasure(m_oDataEngine, () => dim.DimensionType == DimensionTypes.Measures))
				{
					m_oDataEngine.ExecuteQueryReader(rep, tmr);
				}

                bool memberRemoved = false;
                var newSel = new List<string>(selected.Count);
                foreach (var un in selected)
                {
                    if (namedSets.Contains(un)) { continue; }

                    // Membership is tested against the names the query returned. With
                    // RestrictLevels, a member deeper than RestrictLevelNumber is dropped too, so
                    // level 3 with a limit of 2 is removed.
                    var resrep = tmr.Members.FirstOrDefault(x => x.Item1 == un);
                    if(resrep == null || (m_oSlicer.RestrictLevels && resrep.Item2 > m_oSlicer.RestrictLevelNumber)) { memberRemoved = true; continue; }

                    newSel.Add(un);
                }

                if (memberRemoved)
                {
                    m_oSlicer.SetMembersSelected(newSel);
                }

                return memberRemoved;
            }
            catch (MetadataException) { m_oSlicer.ClearMembersSelected();
            return true; }
          
        }

        /// <summary>
        /// Load-on-demand children for a pivot view source: reruns the parameter's value query with
        /// the parent value bound, which replaces Members, and returns that list. Every child is
        /// reported as possibly having children.
        /// </summary>
        private List<MemberInfo> GetPivotViewSourceChildren(string uniqueName, out bool couldHaveChildren)
        {
            var sqlQuery = CreatePivotViewQuery(uniqueName, out _);

            RebuildTableQueryMembers(sqlQuery);
            couldHaveChildren = true;
            return Members;
        }

        /// <summary>
        /// Configures the slicer from the pivot database parameter before the shared table-query
        /// rebuild, since that rebuild reads SlicerType and TreeTableLayout to choose its path.
        /// </summary>
        private void RebuildPivotViewSourceMembers()
        {
            var sqlQuery = CreatePivotViewQuery(null, out Parameter p);

            m_oSlicer.MultiSelect = p.MultiValue != 0;

            // Parent-column layout is the default; LoadOnDemand overrides it below, so the rebuild
            // produces a flat list flagged with children.
            m_oSlicer.TreeTableLayout = DimensionSlicer.TreeTableLayouts.ParentColumn;
            if (p.ValueSelectionType == Parameter.ValueSelectionTypes.DateRange)
            {
                m_oSlicer.SlicerType = DimensionSlicer.DimensionSlicerType.DateRange;
            }
            if (p.LoadOnDemand)
            {
                m_oSlicer.TreeTableLayout = DimensionSlicer.TreeTableLayouts.LoadOnDemand;
                m_oSlicer.RunQueryForChildren = true;
            }
            RebuildTableQueryMembers(sqlQuery);
        }

        /// <summary>
        /// Builds the SQL query that lists a pivot parameter's values on the pivot database's
        /// relational connection; parm returns the parameter found under the slicer's PivotDBField.
        /// </summary>
        private SqlQuery CreatePivotViewQuery(string loadondemandvalue, out Parameter parm)
        {
            SqlQuery query = new SqlQuery();
            // The connection must carry an CALROTIA_DB_GUID property naming the pivot database, and
            // that database's source must be a SqlQuery.
            var srcquery = m_oWorkbook.PivotDatabases[new Guid(m_oSlicer.Report.Connection.Properties["CALROTIA_DB_GUID"])].DataSource as SqlQuery;
            query.RelationalConnection = srcquery.RelationalConnection;

            parm = srcquery.Parameters[m_oSlicer.PivotDBField];

            if (!string.IsNullOrEmpty(parm.ValueQuery))
            {
                query.CommandText = parm.ValueQuery;
            }
            else
            {
                // Without a value query the command still runs and returns a single null value.
                query.CommandText = "select null";
            }
            // On demand, the parent value (null for the top level) is bound under the parameter's
            // OnDemandParameter name.
            if (parm.LoadOnDemand)
            {
                var childParm = new Parameter();
                childParm.Variable = new StringVariable(loadondemandvalue);
                childParm.Name = parm.OnDemandParameter;

                query.Parameters.Add(childParm);
            }

            // A dependent parameter binds the current Value2 of the report connection's variable
            // for this field, or a null string when it has none, under the DependsOnVariable name.
            if(!string.IsNullOrEmpty(parm.DependsOnVariable))
            {
                var dependsChildParm = new Parameter();

                var depVar = m_oSlicer.Report.Connection.Variables[m_oSlicer.PivotDBField];
                if (depVar.Value2 != null)
                    dependsChildParm.Variable = depVar.Value2;
                else
                    dependsChildParm.Variable = new StringVariable((string)null);

                dependsChildParm.Name = parm.DependsOnVariable;

                query.Parameters.Add(dependsChildParm);
            }

            return query;
        }

        /// <summary>
        /// Shared rebuild for table queries, range tables and pivot view queries. It labels the
        /// query, applies any custom text, then fills either the tree or the flat member list from
        /// the rows the query returns.
        /// </summary>
        private void RebuildTableQueryMembers(TalmeVio.Data.ITableQuery srcquery)
        {
            srcquery.Comment = "Slicer - " + this.GetTitle();

            if (srcquery.SupportsCustomQueryText)
            {
                string cqt = m_oSlicer.HasCustomQueryText ? m_oSlicer.CustomQueryText.Value : null;
                srcquery.SetCustomQueryText(cqt);
            }

            // Tree output is used only for tree slicer types, and never in load-on-demand layout,
            // where children are fetched later through GetChildren.
            UseTreeNodes = (m_oSlicer.SlicerType == DimensionSlicer.DimensionSlicerType.DropDownTree ||
                            m_oSlicer.SlicerType == DimensionSlicer.DimensionSlicerType.TreeviewListbox ||
                            m_oSlicer.SlicerType == DimensionSlicer.DimensionSlicerType.ComboTree) &&
                           m_oSlicer.TreeTableLayout != DimensionSlicer.TreeTableLayouts.LoadOnDemand;
            if (UseTreeNodes)
            {
                // Column-per-level and parent-column layouts have dedicated builders; other
                // layouts fall through to the generic path below.
                if (m_oSlicer.TreeTableLayout == DimensionSlicer.TreeTableLayouts.ColumnPerLevelWithKeys ||
                    m_oSlicer.TreeTableLayout == DimensionSlicer.TreeTableLayouts.ColumnPerLevelNoKeys)
                {
                    RebuildTreeFromStarSchema(srcquery);
                    return;
                }
            }

            if (UseTreeNodes && m_oSlicer.TreeTableLayout == DimensionSlicer.TreeTableLayouts.ParentColumn)
            {
                RebuildTreeFromParentColumn(srcquery);
                return;
            }

            m_Members = new List<MemberInfo>();

            var reader = new TalmeVio.Data.Readers.TableQueryReader();
            m_oDataEngine.ExecuteQueryReader(srcquery, reader);

            // Column roles follow the column count: one column serves as both key and caption, two
            // give key then caption, and three or more add a depth column at index 2.
            int keyIdx = 0;
            int capIdx = reader.Columns.Count == 1 ? 0 : 1;
            int depthIdx = reader.Columns.Count >= 3 ? 2 : -1;

            if (UseTreeNodes)
            {
                InitTreeNodes();
            }

            DataTypes keyDataType = reader.Columns[keyIdx].DataType;
            DataTypes capDataType = reader.Columns[capIdx].DataType;

            // CanUseTabularTree decides whether tree keys stay as typed objects or become strings.
            bool keyAsObj = m_oSlicer.CanUseTabularTree;
            if (UseTreeNodes)
            {
                // No parent column is mapped here (-1); depths, when present, come from column 2.
                var builder = new TreeBuilder(m_oSlicer, m_oDataEngine.CurrentCulture, keyDataType, capDataType, keyIdx, capIdx, -1, depthIdx) { KeyAsObject = keyAsObj, CaptionUseTabular = true };
                m_TreeNodes = builder.BuildTree(reader.Data);
            }
            else
            {
                // Each flat member's unique name is its key converted to text by the key column
                // type, and its caption comes from the tabular caption helper; in load-on-demand
                // layout every member is flagged as having children.
                foreach (object[] arr in reader.Data)
                {
                    object key = arr[keyIdx];
                    string cap = Tabular.TabularCaptionHelper.GetCaption(m_oCurrentCulture, arr[capIdx], capDataType);
                    string strKey = DimensionSlicerVariable.ToString(keyDataType, key);

                    m_Members.Add(new MemberInfo(strKey, cap, -1,
                        m_oSlicer.TreeTableLayout == DimensionSlicer.TreeTableLayouts.LoadOnDemand ? MemberDisplayInfo.HasChildren : MemberDisplayInfo.None, null));
                }
            }

            // For range tables with distinct values on, duplicates by unique name are removed,
            // keeping the first occurrence.
            if (srcquery is RangeTable && m_oSlicer.RangeDistinctValues)
                m_Members = m_Members.DistinctBy(mi => mi.UniqueName).ToList();
        }

        /// <summary>
        /// Builds members from a worksheet range, read either from DataRange or from the range
        /// behind the slicer's RangeTable query: column 0 holds keys, column 1 captions and column
        /// 2 tree depth.
        /// </summary>
        private void RebuildRangeMembers()
        {
            bool gotKeyType = false;
            // Only drop-down tree and treeview list slicers build trees from ranges; ComboTree is
            // not included here.
            UseTreeNodes = (m_oSlicer.SlicerType == DimensionSlicer.DimensionSlicerType.DropDownTree || m_oSlicer.SlicerType == DimensionSlicer.DimensionSlicerType.TreeviewListbox);
            if (UseTreeNodes)
            {
                if (m_oSlicer.TreeTableLayout == DimensionSlicer.TreeTableLayouts.ColumnPerLevelWithKeys ||
                    m_oSlicer.TreeTableLayout == DimensionSlicer.TreeTableLayouts.ColumnPerLevelNoKeys)
                {
                    RebuildTreeFromStarSchema();
                    return;
                }
            }

            if (UseTreeNodes && m_oSlicer.TreeTableLayout == DimensionSlicer.TreeTableLayouts.ParentColumn)
            {
                RebuildTreeFromParentColumn();
                return;
            }

            m_Members = new List<MemberInfo>();
            var range = m_oSlicer.DataSourceType == DataSourceTypes.Range ? m_oSlicer.DataRange :
				((RangeContainer)(m_oSlicer.Query as RangeTable)).Range;
            // An absent or invalid range leaves an empty flat list.
            if (range == null || !range.IsValid) { return; }

            int rngColumns = range.ColumnCount;
            int rngRows = range.RowCount;
            bool hasCaption = rngColumns > 1;
            int depthIdx = rngColumns >= 3 ? 2 : -1;

            if (UseTreeNodes)
            {
                InitTreeNodes();
            }

            // A single-cell range's value is not a 2-D array, so it is wrapped in a 1x1 array to
            // share the loop below.
            var values = range.Value;
            object[,] cellValues = values as object[,];
            if (cellValues == null)
            {
                cellValues = new object[1, 1];
                cellValues[0, 0] = values;
            }
            // The value array need not start at 0, so its lower bounds are added to every array
            // index, while range[n, c] indexing stays zero-based.
            var rngRowOffset = cellValues.GetLowerBound(0);
            var rngColOffset = cellValues.GetLowerBound(1);

            for (int n = 0; n < rngRows; n++)
            {
                object oKey = cellValues[n + rngRowOffset, rngColOffset];

                string key = GetKey(ref gotKeyType, oKey);

                int depth = 0;
                // Rows with an empty key are skipped, except that a date slicer keeps them while
                // it has fewer than three members, so the min, max and type slots keep their
                // positions.
                if (!string.IsNullOrEmpty(key) || m_oSlicer.SlicerType == DimensionSlicer.DimensionSlicerType.Date && Members.Count < 3)
                {
                    string cap;
                    if (hasCaption)
                    {
                        // A null caption cell gives an empty caption; otherwise the cell's
                        // displayed text is preferred, falling back to the raw value when that
                        // text is empty or made only of '#' characters.
                        var oCap = cellValues[n + rngRowOffset, 1 + rngColOffset];
                        if (oCap == null)
                        {
                            cap = "";
                        }
                        else
                        {
                            try { cap = range[n, 1].Text; }
                            catch { cap = null; }
                            if (!IsCellCaptionOK(cap))
                            {
                                cap = oCap.ToString();
                            }
                        }

                        if (UseTreeNodes)
                        {
                            // Depth is read only for trees that have a caption column, and only
                            // from a double cell; anything else counts as 0.
                            object oDepth = depthIdx == -1 ? null : cellValues[n + rngRowOffset, 2 + rngColOffset];
                            depth = oDepth is double ? (int)(double)oDepth : 0;
                        }
                    }
                    else
                    {
                        // In a single-column range the key cell's displayed text is the caption,
                        // falling back to the key value or to empty text.
                        try { cap = range[n, 0].Text; }
                        catch { cap = null; }
                        if (!IsCellCaptionOK(cap))
                        {
                            cap = oKey == null ? "" : oKey.ToString();
                        }
                    }
                    // Tree rows go to AddTreeNode. In flat mode with RangeDistinctValues on, a key
                    // already in Members is skipped, so the first caption wins.
                    if (UseTreeNodes)
                    {
                        AddTreeNode(key, cap, depth);
                    }
					else if (m_oSlicer.RangeDistinctValues && Members.Exists(mem => mem.UniqueName == key)) { }
					else
					{
						m_Members.Add(new MemberInfo(key, cap, -1, MemberDisplayInfo.None, null));
					}
                }
            }
        }

        /// <summary>
        /// Turns a range key cell into text. The first non-null cell of a rebuild fixes
        /// SourceKeyType through gotKeyType, and later keys are converted with that type in the
        /// data engine culture. A conversion that throws keeps the plain ToString text, and a null
        /// cell gives null.
        /// </summary>
        private string GetKey(ref bool gotKeyType, object oKey)
        {
            string key = oKey == null ? null : oKey.ToString();

            if (oKey != null && !gotKeyType)
            {
                m_oSlicer.SourceKeyType = Data.ConstTypes.GetDataType(oKey);
                gotKeyType = true;
            }
            if(gotKeyType && oKey != null)
            {
                // single quotes around our "keys" causes duplicate members, therefore we need to do the conversion from wire string to our key
                try
                {
                    key = DataTypeConversion.ToString(m_oDataEngine.CurrentCulture, oKey, m_oSlicer.SourceKeyType, null);
                }
                catch
                {
                }
            }

            return key;
        }

        /// <summary>
        /// Builds the tree from rows of key, caption and parent key, read from the given query or,
        /// when none is given, from the slicer's worksheet range; any other column count throws.
        /// </summary>
        private void RebuildTreeFromParentColumn(TalmeVio.Data.ITableQuery srcQuery = null)
        {
            InitTreeNodes();

            var reader = new TalmeVio.Data.Readers.TableQueryReader();

            if (srcQuery != null)
                m_oDataEngine.ExecuteQueryReader(srcQuery, reader);
            else
            {
                var dataExec = new TalmeVio.View.DataView.ExcelDataReader(m_oSlicer, m_oWorkbook.CurrentCulture, reader);
                dataExec.ReadAll();
            }

            if (reader.Columns.Count != 3) { throw new Exception("Query must return 3 columns, Key - Value - ParentKey."); }
            // The key column's type becomes the slicer's SourceKeyType.
            m_oSlicer.SourceKeyType = reader.Columns[0].DataType;

            var builder = new TreeBuilder(m_oSlicer, m_oDataEngine.CurrentCulture,
                reader.Columns[0].DataType, reader.Columns[1].DataType) { KeyAsObject = true, CaptionUseTabular = false };
            m_TreeNodes = builder.BuildTree(reader.Data);
        }

		/// <summary>
		/// Builds a tree from one column per level: key and caption pairs with keys, or one column
		/// per level without. Each row is a path from the top level down, and a node is reused only
		/// when its key equals the current parent's last child. Example without keys: rows (A, x),
		/// (A, y), (B, z) give A{x, y} and B{z}, while (A, x), (B, z), (A, y) give two separate A
		/// nodes.
		/// </summary>
		private void RebuildTreeFromStarSchema(TalmeVio.Data.ITableQuery srcQuery = null)
		{
			InitTreeNodes();

			var reader = new TalmeVio.Data.Readers.TableQueryReader();

			// When a source query is given, the rows come from the slicer's Query; otherwise they
			// come from the worksheet range.
			if (srcQuery != null)
                m_oDataEngine.ExecuteQueryReader(m_oSlicer.Query, reader);
            else
            { 
                var dataExec = new TalmeVio.View.DataView.ExcelDataReader(m_oSlicer, m_oWorkbook.CurrentCulture, reader);
                dataExec.ReadAll();
            }

			bool inclParKey = m_oSlicer.TreeTableLayout == DimensionSlicer.TreeTableLayouts.ColumnPerLevelWithKeys;
			// Unseen root whose children become the result.
			var root = new KeyValueTreeNode();

			// With keys, columns are read in pairs, c as key and c + 1 as caption; without keys,
			// parentOffset 0 makes each key its own caption.
			int step = inclParKey ? 2 : 1;
			int parentOffset = inclParKey ? 1 : 0;
			for (int n = 0; n < reader.Data.Count; n++)
			{
				KeyValueTreeNode par = root;
				for (int c = 0; c < reader.Columns.Count; c += step)
				{
					object Key = reader.Data[n][c];
					object par_Key = reader.Data[n][c + parentOffset];
					string Caption = par_Key == null ? null : par_Key.ToString();

					KeyValueTreeNode cur;
					if (par.HasChildren && object.Equals(par.ChildNodes.Last().Value, Key))
					{
						cur = par.ChildNodes.Last();
					}
					else
					{
						cur = new KeyValueTreeNode(Caption, Key);
						par.ChildNodes.Add(cur);
					}
					par = cur;
				}
			}

			m_TreeNodes = root.ChildNodes;
		}

        /// <summary>
        /// A cell caption is usable when it is non-empty and not made only of '#' characters: "###"
        /// is rejected and "#1" accepted.
        /// </summary>
        bool IsCellCaptionOK(string cap)
        {
            if (string.IsNullOrEmpty(cap)) { return false; }
            for (int n=0; n<cap.Length; ++n)
            {
                if (cap[n] != '#')
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Member properties must be read whenever a selection level is set, since
        /// EnableNodesForLevel writes disabled marks into those property bags.
        /// </summary>
        private bool RequireMemberInfoProps =>
            !m_oSlicer.SelectionLevel.IsNullOrEmpty();

        /// <summary>
        /// Runs the slicer's cube report and turns the row axis members into m_Members. It first
        /// adjusts the report for the read (custom MDX, extra member properties, temporary set
        /// captions, default selections) and undoes the temporary parts afterwards. It then
        /// post-processes the members: hierarchizing, restoring set members, substituting
        /// calculated names and marking disabled ones.
        /// </summary>
        private void RebuildCubeMembers()
        {
            m_oSlicer.Report.Comment = "Slicer - " + this.GetTitle();

            string cqt = m_oSlicer.HasCustomQueryText ? m_oSlicer.CustomQueryText.Value : null;
            m_oSlicer.Report.MdxOverride = cqt;

            // A report without a row dimension cannot list members; the availability check runs
            // first, so an unreachable cube gets the chance to report its own error before the
            // generic one.
            if (m_oSlicer.Report.Axes[Axes.Rows].Dimensions.Count == 0)
            {
                m_oDataEngine.CheckCubeIsAvailable(m_oSlicer.Report.Connection);

                throw new Exception("No Hierarchy selected for slicer '" + GetTitle() + "'.");
            }

            var mps = m_oSlicer.Report.Axes[Axes.Rows].Dimensions[0].MemberProperties;
            // MEMBER_TYPE is added when the provider supports it and it is not already requested;
            // unlike the parent property below, it stays on the report.
            if (m_oDataEngine.GetProviderSupportsProp(m_oSlicer.Report.Connection, DimProps.MemberType))
            {
                if (!mps.Any(mp => mp.MemberPropertyType == MemberPropertyTypes.System && mp.Name == DimProps.MemberType))
                {
                    mps.Add(new MemberProperty(null, DimProps.MemberType));
                }
            }

            // Included named sets are the set aggregates; SafeConvertSetCaptions swaps their
            // captions for unique GUID strings so the members they produce can be recognized after
            // the query.
            var setAggregates = m_oSlicer.Report.Axes[Axes.Rows].Dimensions[0].MemberSelections
                .Where(IsSetAggregateSelection).Select(sel => (NamedSet)sel.Item).ToList();
            var originalCaptions = SafeConvertSetCaptions(setAggregates);

            // Maps member unique names to the names stored for calculations; applied to the
            // members after the read.
            var calcLookup = Formulae.MemberLookupSerialiser.GetCalculations(
                m_oDataEngine, m_oSlicer.Report.Connection, m_oSlicer.Report.Axes[Axes.Rows].Dimensions[0]);

            TalmeVio.Data.Readers.MemberInfoReader meminfo;

            // The data reader is used when members without data must be disabled, and it always
            // creates member property bags so the disabled mark can be written; duplicates are
            // kept in both readers.
            if (m_oSlicer.DisableMembersWithNoData)
            {
                meminfo = new TalmeVio.Data.Readers.MemberInfoAndDataReader();
                meminfo.RemoveDuplicates = false;
                meminfo.AlwaysCreateMemberInfoProperties = true;
            }
            else
            {
                meminfo = new TalmeVio.Data.Readers.MemberInfoReader();
                meminfo.RemoveDuplicates = false;
            }
            if (RequireMemberInfoProps)
            {
                meminfo.AlwaysCreateMemberInfoProperties = true;
            }

            // PARENT_UNIQUE_NAME is needed to hierarchize; when not already requested it is added
            // only for this read and removed right after.
            MemberProperty tempParentProp = null;
            if (m_oSlicer.HierarchizeMembers)
            {
                if (!mps.Any(mp => mp.MemberPropertyType == MemberPropertyTypes.System && mp.Name == "PARENT_UNIQUE_NAME"))
                {
                    tempParentProp = new MemberProperty(null, DimProps.ParentUniqueName);
                    mps.Add(tempParentProp);
                }
            }

            // Both wrappers are disposed after the read: added default selections are removed, and
            // the null measure applies only when SlicerSettingsRequireMeasure is true.
            using (AddDefaultSelections())
            {
                using (m_oSlicer.Report.WithNullMeasure(m_oDataEngine, SlicerSettingsRequireMeasure))
                {
                    m_oDataEngine.ExecuteQueryReader(m_oSlicer.Report, meminfo);
            }
            }

            if (tempParentProp != null)
            {
                mps.Remove(tempParentProp);
            }

            // The report's set objects get their original captions back right after the read,
            // whatever it returned.
            RevertSetNames(setAggregates, originalCaptions);

            if (meminfo.AxisMembers.TryGetValue(Axes.Rows, out var mms))
            {
                // Only the first row dimension's member list is used.
                List<MemberInfo> mis = mms[0];
                // When hierarchizing, the full list is kept on the slicer for later GetChildren
                // calls, and only the top-level members are listed now.
                if (m_oSlicer.HierarchizeMembers)
                {
                    m_oSlicer.HierarchizableMembers = mis;
                    mis = GetHierarchizedTopLevelMembers(mis);
                }
                if (setAggregates.Any())
                {
                    mis = mis.Select(mi =>
                        FixupMemberInfo(mi, originalCaptions)
                    ).ToList();
                }
                // Members whose unique name is in calcLookup are replaced by copies under the
                // looked-up name that keep caption, level, display info, properties and member
                // type.
                if (calcLookup.Any())
                {
                    for(int imis = 0; imis<mis.Count; imis++)
                    {
                        var mi = mis[imis];
                        if (calcLookup.TryGetValue(mi.UniqueName, out var un))
                        {
                            mis[imis] = new MemberInfo(un, mi.Caption, mi.LevelNumber, mi.LevelName, mi.DisplayInfo, mi.Props, mi.MemberType);
                        }
                    }
                }
                m_Members = mis;
            }
            else
            {
                m_Members = new List<MemberInfo>();
            }

            if (m_oSlicer.DisableMembersWithNoData)
            {
                var mimoreader = (TalmeVio.Data.Readers.MemberInfoAndDataReader)meminfo;
                // The reader's own row list keeps the query order, which the data rows follow.
                var rowMembers = mms != null ? mms[0] : m_Members;
                //Any members in the result, that were not supplied, were not intersected with a data point
                for (int n=0; n<rowMembers.Count; ++n)
                {
                    // Example: three row members with data rows [row, null] disable the second and
                    // third members.
                    if (n >= mimoreader.Data.Count || mimoreader.Data[n] == null)
                    {
                        rowMembers[n].Props[MemberDisabled] = SerialisableObject.BoolToString(true);
                    }
                }

            }

            // Members outside the configured selection level are disabled.
            if (!m_oSlicer.SelectionLevel.IsNullOrEmpty())
            {
                EnableNodesForLevel(m_Members);
            }
        }

        /// <summary>
        /// Top-level members of a hierarchized list are those with no property bag, no parent
        /// property, a null parent, or a parent not in the list, sorted by level number with ties
        /// kept in query order. Example: A (level 0), B with parent A, and C with parent X not in
        /// the list (level 2) give [A, C].
        /// </summary>
        List<MemberInfo> GetHierarchizedTopLevelMembers(List<MemberInfo> infos)
        {
            var rows = m_oSlicer.Report.Axes[Axes.Rows].Dimensions[0];
            var memPropName = m_oDataEngine.FixAttributeName(m_oSlicer.Report.Connection, DimProps.ParentUniqueName, rows.UniqueName);
            var allUns = infos.Select(i => i.UniqueName).ToHashSet();
            return infos.Where(info =>
                info.Props is null || !info.Props.TryGetValue(memPropName, out string parent) || parent is null || !allUns.Contains(parent)
            ).OrderBy(mem => mem.LevelNumber).ToList();
        }
        /// <summary>
        /// Direct children of parentUniqueName in the full hierarchized list, in list order;
        /// members without properties are never children.
        /// </summary>
        List<MemberInfo> GetHierarchizedChildMembers(List<MemberInfo> infos, string parentUniqueName)
        {
            var rows = m_oSlicer.Report.Axes[Axes.Rows].Dimensions[0];
            var memPropName = m_oDataEngine.FixAttributeName(m_oSlicer.Report.Connection, DimProps.ParentUniqueName, rows.UniqueName);
            return infos.Where(info =>
                info.Props is object && info.Props.TryGetValue(memPropName, out string parent) && parent == parentUniqueName
            ).ToList();
        }

        /// <summary>
        /// Disables members that may not be picked at the selection level: with LEAVES, those
        /// flagged as having children; otherwise, those whose level name differs. It only adds
        /// disabled marks, never clears them, and needs property bags on the members.
        /// </summary>
        public void EnableNodesForLevel(IEnumerable<MemberInfo> members)
        {
            foreach (var mem in members)
            {
                if (m_oSlicer.SelectionLevel == LeavesLevelName)
                {
                    // only allow leaves (members with no children)
                    if (mem.DisplayInfo.HasFlag(MemberDisplayInfo.HasChildren))
                    {
                        mem.Props[MemberDisabled] = SerialisableObject.BoolToString(true);
                    }
                }
                else if (mem.LevelName != m_oSlicer.SelectionLevel)
                {
                    mem.Props[MemberDisabled] = SerialisableObject.BoolToString(true);
                }
            }
        }
        /// <summary>
        /// Same rule for member nodes: the selection level's number is looked up once (skipped for
        /// LEAVES) and compared with each node's level number; nodes other than MemberNode are left
        /// as they are.
        /// </summary>
        public void EnableNodesForLevel(IEnumerable<OlapNode> nodes)
        {
            int levelNumber = -1;
            if (m_oSlicer.SelectionLevel != LeavesLevelName)
            {
                levelNumber = int.Parse(m_oDataEngine.GetLevelProp(m_oSlicer.Report.Connection, m_oSlicer.SelectionLevel, DimProps.LevelNumber), CultureInfo.InvariantCulture);
            }
            foreach (var node in nodes.OfType<MemberNode>())
            {
                if (m_oSlicer.SelectionLevel == LeavesLevelName)
                {
                    if (node.ChildCount > 0)
                    {
                        node.Enabled = false;
                    }
                }
                else if (node.LevelNumber != levelNumber)
                {
                    node.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Same rule over raw member property dictionaries, using CHILDREN_CARDINALITY for LEAVES
        /// and LEVEL_UNIQUE_NAME otherwise; a dictionary without a cardinality entry counts as a
        /// leaf.
        /// </summary>
        public void EnableNodesForLevel(List<Dictionary<string, string>> members)
        {
            foreach (var mem in members)
            {
                if (m_oSlicer.SelectionLevel == LeavesLevelName)
                {
                    // only allow leaves (members with no children)
                    if (mem.TryGetValue("CHILDREN_CARDINALITY", out string val) && int.Parse(val, CultureInfo.InvariantCulture) > 0)
                    {
                        mem[MemberDisabled] = SerialisableObject.BoolToString(true);
                    }
                }
                else if (mem["LEVEL_UNIQUE_NAME"] != m_oSlicer.SelectionLevel)
                {
                    mem[MemberDisabled] = SerialisableObject.BoolToString(true);
                }
            }
        }

        /// <summary>
        /// Decides whether the cube read runs with the null-measure wrapper: true only when members
        /// without data are to be disabled.
        /// </summary>
        private bool SlicerSettingsRequireMeasure()
        {
            if (m_oSlicer.DisableMembersWithNoData)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gives each set a fresh GUID caption and returns a map from that GUID back to the
        /// original caption, for RevertSetNames and FixupMemberInfo; every call needs a matching
        /// RevertSetNames.
        /// </summary>
        Dictionary<string, string> SafeConvertSetCaptions(List<NamedSet> setAggregates)
        {
            var originalCaptions = new Dictionary<string, string>(setAggregates.Count);
            foreach (var ns in setAggregates)
            {
                var safeCaption = Guid.NewGuid().ToString();
                originalCaptions[safeCaption] = ns.Caption;
                ns.Caption = safeCaption;
            }
            return originalCaptions;
        }
        /// <summary>
        /// Restores each set whose caption is still a key of the map; a set renamed in between
        /// keeps its new caption.
        /// </summary>
        void RevertSetNames(List<NamedSet> setAggregates, Dictionary<string, string> originalCaptions)
        {
            foreach (var ns in setAggregates)
            {
                if (originalCaptions.TryGetValue(ns.Caption, out var origCaption))
                {
                    ns.Caption = origCaption;
                }
            }
        }

        /// <summary>
        /// A member whose caption is one of the temporary GUIDs came from a set aggregate. It
        /// becomes a colon-set member named after the original caption in brackets, with that
        /// caption, keeping level, display info, properties and type. Other members are returned
        /// unchanged.
        /// </summary>
        private MemberInfo FixupMemberInfo(MemberInfo mi, Dictionary<string,string> originalCaptions)
        {
            if (originalCaptions.TryGetValue(mi.Caption, out var origCaption))
            {
                return new MemberInfo(m_oDataEngine.CreateMdxColonSet(m_oSlicer.Report.Connection, "[" + origCaption + "]", origCaption),
                    origCaption, mi.LevelNumber, mi.DisplayInfo, mi.Props, mi.MemberType);
            }
            return mi;
        }

        /// <summary>
        /// True when the last rebuild filled TreeNodes instead of Members; reset at the start of
        /// each RebuildMembers.
        /// </summary>
        public bool UseTreeNodes { get; private set; }

        /// <summary>
        /// Node options for the workbook language; cube slicers with RestrictLevels cap the member
        /// level at RestrictLevelNumber.
        /// </summary>
        public OlapNodeOptions CreateNodeOptions()
        {
            var ret = new OlapNodeOptions(LangID);
            if (m_oSlicer.DataSourceType == DataSourceTypes.Cube)
            {
                ret.MaxMemberLevel = m_oSlicer.RestrictLevels ? new int?(m_oSlicer.RestrictLevelNumber) : null;
            }

            return ret;
        }

        /// <summary>
        /// Yields display nodes lazily, so nothing runs until enumeration, including the
        /// unknown-source exception. Cube members become named-set or member nodes carrying their
        /// enabled state; other sources become dummy member nodes from the flat list or the
        /// flattened tree.
        /// </summary>
        public IEnumerable<OlapNode> MemberNodes
        {
            get
            {
                var opts = CreateNodeOptions();

                switch (m_oSlicer.DataSourceType)
                {
                    case DataSourceTypes.Cube:
                        if (m_Members != null)
                        {
                            var rowdim = m_oSlicer.Report.Axes[Axes.Rows].Dimensions[0];
                            // The hierarchy's level count is parsed once per enumeration and
                            // passed into each member's metadata.
                            int levelcount = int.Parse(
                                m_oDataEngine.GetHierProp(m_oSlicer.Report.Connection, rowdim.UniqueName, "CALROTIA_LEVEL_COUNT"),
                                CultureInfo.InvariantCulture);

                            foreach (var mem in Members)
                            {
                                var enabled = IsEnabled(mem);
                                // Colon-set names become named-set nodes, so set aggregates are
                                // shown as sets rather than members.
                                if (m_oDataEngine.IsMdxColonSet(m_oSlicer.Report.Connection, mem.UniqueName, out _, out _))
                                {
                                    yield return new NamedSetNode(m_oDataEngine, m_oSlicer.Report.Connection, new NamedSetMetadata(mem.UniqueName, mem.Caption), opts) { Enabled = enabled };
                                }
                                else
                                {
                                    yield return new MemberNode(m_oDataEngine, m_oSlicer.Report.Connection, m_oDataEngine.GetMemberInfoMetadata(
                                        m_oSlicer.Report.Connection, mem, levelcount), opts, null) { Enabled = enabled };
                                }
                            }
                        }
                        break;
                    case DataSourceTypes.Range:
                    case DataSourceTypes.TableQuery:
                    case DataSourceTypes.PivotViewSource:
                        {
                            var src = !UseTreeNodes ? Members : GetMembersFromTreeNodes();
                            foreach (var mem in src)
                            {
                                yield return new MemberNode(null, null, CreateDummyMetadata(mem.UniqueName, mem.Caption, mem.HasChildren), opts, null);
                            }
                        }
                        break;
                    default:
                        throw new NotImplementedException("Unknown InputType.");
                }
            }
        }

        /// <summary>
        /// A null property bag means enabled; otherwise any disabled entry, whatever its stored
        /// value, makes the member disabled.
        /// </summary>
        public static bool IsEnabled(MemberInfo oMem)
        {
            return oMem.Props == null || !oMem.Props.TryGetValue(MemberDisabled, out string val) && !SerialisableObject.IsTrue(val);
        }

        /// <summary>
        /// Same rule for a raw property dictionary, which must not be null.
        /// </summary>
        public static bool IsEnabled(Dictionary<string, string> oMem)
        {
            return !oMem.TryGetValue(MemberDisabled, out string val) && !SerialisableObject.IsTrue(val);
        }

        /// <summary>
        /// Only Include selections of a named set count as set aggregates.
        /// </summary>
        private bool IsSetAggregateSelection(MemberSelection selection)
        {
            if (selection.SelectionType != MemberSelectionType.Include)
                return false;

            return selection.Item is NamedSet;
        }

        /// <summary>
        /// Resets the tree and the parent stack used by AddTreeNode; the minDepth sentinel makes
        /// the next node's depth the base level.
        /// </summary>
        void InitTreeNodes()
        {
            m_TreeNodes = new List<KeyValueTreeNode>();
            m_parents = new List<KeyValueTreeNode>();
            minDepth = int.MinValue;
        }
        /// <summary>
        /// m_parents[d] is the last node added at relative depth d, or null for a skipped depth;
        /// entries deeper than the last node are removed.
        /// </summary>
        List<KeyValueTreeNode> m_parents;
        int minDepth;
        /// <summary>
        /// Adds a node under the nearest earlier ancestor, using depths relative to the first
        /// node's depth, and makes nodes at a relative depth of 0 or less roots. Example: depths 1,
        /// 2, 3, 2 give A, B under A, C under B, and D under A; a jump from depth 1 to 3 attaches
        /// to the deepest existing parent.
        /// </summary>
        private void AddTreeNode(object key, string caption, int depth)
        {
            if (minDepth == int.MinValue) { minDepth = depth; }
            int curDepth = Math.Max(depth - minDepth, 0);

            var newNode = new KeyValueTreeNode(caption, key);

            if (curDepth == 0) { m_TreeNodes.Add(newNode); }
            else
            {
                // The search starts at the expected parent depth, capped at the stack's end, and
                // moves up past null slots; if none is found the node becomes a root.
                int pardep = Math.Min(curDepth - 1, m_parents.Count - 1);
                KeyValueTreeNode par = null;
                for (; par == null && pardep >= 0; --pardep)
                {
                    par = m_parents[pardep];
                }

                if (par != null) { par.ChildNodes.Add(newNode); }
                else
                {
                    // no parent, so new node is at root
                    m_TreeNodes.Add(newNode);
                }
            }

            // Slots between the old end and curDepth stay null, and deeper entries are then
            // dropped so later siblings cannot attach to a stale child.
            while (m_parents.Count <= curDepth) { m_parents.Add(null); }
            m_parents[curDepth] = newNode;

            if (m_parents.Count > curDepth + 1)
                m_parents.RemoveRange(curDepth + 1, m_parents.Count - curDepth - 1);
        }

        /// <summary>
        /// Flattens TreeNodes depth first in pre-order, so A{B, C}, D gives A, B, C, D; values
        /// become strings (null stays null) and levels are -1.
        /// </summary>
        public IEnumerable<MemberInfo> GetMembersFromTreeNodes()
        {
            foreach (var node in GetMembersFromTreeNodes(TreeNodes))
            {
                yield return node;
            }
        }

        private IEnumerable<MemberInfo> GetMembersFromTreeNodes(List<KeyValueTreeNode> nodes)
        {
            foreach (var node in nodes)
            {
                yield return new MemberInfo(node.Value == null ? null : node.Value.ToString(), node.Caption, -1, MemberDisplayInfo.None, null);
                if (node.HasChildren)
                {
                    foreach (var mi in GetMembersFromTreeNodes(node.ChildNodes))
                    {
                        yield return mi;
                    }
                }
            }
        }

        /// <summary>
        /// Minimal metadata for non-cube nodes: unique name, caption, the has-children flag as "1"
        /// or "0", a zero children count and level -1.
        /// </summary>
        private MemberMetadata CreateDummyMetadata(string un, string cap, bool canHaveChildren)
        {
            return new MemberMetadata(new Dictionary<string, string>
            {
                {DimProps.MemberUniqueName, un},
                {DimProps.MemberCaption, cap},
                {DimProps.CALROTIA_HAS_CHILDREN, canHaveChildren ? "1" : "0"},
                {"CHILDREN_CARDINALITY", "0"},
                {DimProps.LevelNumber, "-1"},
            });
        }

        /// <summary>
        /// Display title: the slicer's Title when set, otherwise a default based on the source. It
        /// also labels the queries sent for this slicer, and is empty when there is no slicer.
        /// </summary>
        public string GetTitle()
        {
            if (m_oSlicer == null) { return ""; }
            if (!String.IsNullOrEmpty(m_oSlicer.Title)) { return m_oSlicer.Title; }

            switch (m_oSlicer.DataSourceType)
            {
                case Model.DataSourceTypes.Cube:
                    Dimension dim = m_oSlicer.Report.Axes[Axes.Rows].Dimensions.FirstOrDefault();
                    if (dim == null) { return ""; }
                    return dim.Caption;
                case Model.DataSourceTypes.Range:
                    return GetTitle(m_oSlicer.DataRange);
                case Model.DataSourceTypes.TableQuery:
                    // A tabular report uses its first column's caption, a range table uses its
                    // range's title, and any other table query gets the fixed text "TableQuery".
                    var tabrep = m_oSlicer.Query as TalmeVio.Data.TabularDefinition.TabularReport;
                    if (tabrep != null && tabrep.SelectColumns.Count > 0)
                    {
                        return tabrep.SelectColumns[0].Caption;
                    }
                    var rab = m_oSlicer.Query as RangeTable;
                    if (rab != null)
                    {
                        return GetTitle(rab.Range);
                    }
                    return "TableQuery";
                case DataSourceTypes.PivotViewSource:
                    return m_oSlicer.PivotDBField;
                default:
                    throw new NotImplementedException("Unknown InputType.");
            }
        }

        /// <summary>
        /// A range's name if it has one, else its address; empty for a null or invalid range.
        /// </summary>
        private static string GetTitle(TalmeVio.Model.Range rng)
        {
            if (rng == null || rng.IsValid == false) { return ""; }
            if (!rng.Name.IsNullOrEmpty()) { return rng.Name; }
            return rng.GetAddress(true, true, true);
        }

        /// <summary>
        /// Children for drill-down, chosen in this order: pivot view sources rerun their value
        /// query, attribute-path reports read the next attribute's members, hierarchized cube
        /// slicers filter the stored full list, and everything else asks the slicer itself.
        /// </summary>
        public List<MemberInfo> GetChildren(string UniqueName, string[] ancestors, out bool couldHaveChildren)
        {
            if (m_oSlicer.DataSourceType == DataSourceTypes.PivotViewSource)
            {
                return GetPivotViewSourceChildren(UniqueName, out couldHaveChildren);
            }

            if (m_oSlicer.Report.UseDrillableAttributePaths)
            {
                return GetDrillableAttributePathsChildren(ancestors, out couldHaveChildren);
            }

            if (m_oSlicer.HierarchizeMembers && m_oSlicer.HierarchizableMembers != null)
            {
                var mems = GetHierarchizedChildMembers(m_oSlicer.HierarchizableMembers, UniqueName);

                // The flag follows the first child only: children are possible when the result is
                // non-empty and its first member is flagged.
                couldHaveChildren = mems.Count > 0 &&
                    MemberDisplay.IsFlagSet(mems[0].DisplayInfo, MemberDisplayInfo.HasChildren);

                return mems;
            }

            return m_oSlicer.GetChildren(m_oDataEngine, m_oWorkbook, UniqueName,
                RequireMemberInfoProps, out couldHaveChildren);
        }

        /// <summary>
        /// Children in an attribute path: the members of the lowest level of the attribute that
        /// follows the ancestors (the slicer report's row dimension at that depth). They can have
        /// children while another attribute follows in the path.
        /// </summary>
        private List<MemberInfo> GetDrillableAttributePathsChildren(string[] ancestors, out bool couldHaveChildren)
        {
            var conn = m_oSlicer.Report.Connection;
            var path = m_oSlicer.Report.Axes[Axes.Rows].Dimensions;
            // Example: with three row dimensions and one ancestor, depth is 1, children come from
            // the last level of the second dimension, and they can have children because a third
            // follows; three or more ancestors give an empty list.
            int depth = ancestors?.Length ?? 0;
            couldHaveChildren = depth + 1 < path.Count;
            if (depth >= path.Count)
                return new List<MemberInfo>();

            var levelUn = m_oDataEngine.GetHierLevelsOrdered(conn, path[depth].UniqueName).Last()["LEVEL_UNIQUE_NAME"];
            var display = couldHaveChildren ? MemberDisplayInfo.HasChildren : MemberDisplayInfo.None;
            return m_oDataEngine.GetLevelMembers(conn, levelUn)
                .Select(m => new MemberInfo(m["MEMBER_UNIQUE_NAME"], m["MEMBER_CAPTION"],
                    int.Parse(m["LEVEL_NUMBER"], CultureInfo.InvariantCulture), display, null))
                .ToList();
        }

        /// <summary>
        /// Limits a member search to what the slicer offers: its selection level, or the levels down
        /// to its restricted level.
        /// </summary>
        public void ConfigureSearch(MemberSearchParameters searchParams)
        {
            var conn = m_oSlicer.Report.Connection;
            // A specific selection level pins both bounds to that level. LEAVES or no level leaves
            // the minimum open and, with RestrictLevels, caps the maximum at the unique name of
            // level RestrictLevelNumber.
            if (!m_oSlicer.SelectionLevel.IsNullOrEmpty() && m_oSlicer.SelectionLevel != LeavesLevelName)
            {
                searchParams.MinimumLevel = m_oSlicer.SelectionLevel;
                searchParams.MaximumLevel = m_oSlicer.SelectionLevel;
            }
            else if (m_oSlicer.RestrictLevels && m_oSlicer.Report.Axes[Axes.Rows].Dimensions.Count > 0)
            {
                searchParams.MaximumLevel = m_oDataEngine.GetLevelProp(conn, m_oSlicer.Report.Axes[Axes.Rows].Dimensions[0].UniqueName,
                    m_oSlicer.RestrictLevelNumber, "LEVEL_UNIQUE_NAME");
            }
        }

        /// <summary>
        /// Children keyed by parent values, forwarded unchanged to the slicer along with the data
        /// engine and workbook.
        /// </summary>
        public List<object> GetChildren(Dictionary<string, object> parents,
            out LevelColumn childLevel, out bool couldHaveChildren)
        {
            return m_oSlicer.GetChildren(m_oDataEngine, m_oWorkbook,
                parents, out childLevel, out couldHaveChildren);
        }

        /// <summary>
        /// In-place search is refused only for a table query whose first select column is a
        /// hierarchy column; a query that is not a tabular report, or one with no columns, allows
        /// it.
        /// </summary>
        public static bool QueryCanHaveInPlaceSearch(Model.DimensionSlicer slicer)
        {
            if (slicer.DataSourceType == DataSourceTypes.TableQuery)
            {
                var tabRep = slicer.Query as TalmeVio.Data.TabularDefinition.TabularReport;
                if (tabRep?.SelectColumns.FirstOrDefault() is TalmeVio.Data.TabularDefinition.HierarchyColumn)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// For a tabular slicer with a single hierarchy column, turns a DAX colon filter name into
        /// a caption by parsing the filter into column and value pairs. Returns null when any
        /// condition fails, and the name itself if the lookup throws.
        /// </summary>
        public string GetDaxColonCaption(string name)
        {
            if (m_oSlicer.DataSourceType == DataSourceTypes.TableQuery)
            {
                var tblRep = (m_oSlicer.Query as TalmeVio.Data.TabularDefinition.TabularReport);

                if (tblRep != null && tblRep.Connection != null && tblRep.SelectColumns.Count == 1 &&
                    tblRep.SelectColumns[0] is TalmeVio.Data.TabularDefinition.HierarchyColumn selCol &&
                    m_oDataEngine.IsDaxColonFilter(tblRep.Connection, name, out _, out var selFilter) &&
                    m_oDataEngine.TryParseDaxFilter(tblRep.Connection, selFilter, out var filters))
                {
                    try
                    {
                        var hierLvls = m_oDataEngine.GetTableHierarchyLevels(
                            tblRep.Connection, selCol.TableName, selCol.HierarchyName);

                        // Each filter is ranked by the hierarchy level number of its column, -1
                        // when the column is not in the hierarchy, and the chosen filter's value
                        // is returned as text. Example: filters on Year (level 1) and Month (level
                        // 2) return the Month value.
                        var highFilter = filters.ItemWithMaxOrDefault(kvp =>
                        {
                            var colMeta = m_oDataEngine.GetTableColumn(tblRep.Connection, kvp.Key);
                            var hierLvl = hierLvls.FirstOrDefault(hl =>
                              hl[DimProps.CALROTIA_TABLEHIERLVL_TABLENAME] == colMeta[DimProps.CALROTIA_TABLE_NAME]
                              && hl[DimProps.CALROTIA_TABLEHIERLVL_COLUMN] == colMeta[DimProps.CALROTIA_COLUMN_NAME]
                            );
                            if (hierLvl != null)
                            {
                                return int.Parse(hierLvl[DimProps.CALROTIA_TABLEHIERLVL_NUMBER], CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                return -1;
                            }
                        });
                        return highFilter.Value?.ToString();
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Error getting DAX: column for {filter}", selFilter);
                        return name;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Temporary default selections for the cube read. Returns null when the report has a
        /// custom MDX override or IsLordanor is false for the connection type, and a using
        /// statement accepts that null and disposes nothing.
        /// </summary>
        private IDisposable AddDefaultSelections()
        {
            if (!m_oSlicer.Report.MdxOverride.IsNullOrEmpty()) return null;

            if (m_oSlicer.Report.Connection.Type.IsLordanor()) return AddDefaultLordanorSelections();
            return null;
        }

        /// <summary>
        /// Adds the row dimension's level 0 as a selection only when the report has no default
        /// member type value and the dimension has no selection items; the returned disposer
        /// removes exactly that selection.
        /// </summary>
        private IDisposable AddDefaultLordanorSelections()
        {
            // A null DefaultMemberType counts as empty, so the default selection is still added.
            if (!m_oSlicer.Report.DefaultMemberType?.Value.IsNullOrEmpty() ?? false) return null;

            var dim = m_oSlicer.Report.Axes[Axes.Rows].Dimensions[0];
            if (dim.HasSelectionItems()) return null;

            var levelUn = m_oDataEngine.GetLevelProp(m_oSlicer.Report.Connection, dim.UniqueName, 0, DimProps.LevelUniqueName);
            var memSel = new MemberSelection(m_oDataEngine.InitLevel(m_oSlicer.Report.Connection, levelUn));
            dim.MemberSelections.Add(memSel);
            return new AddDefaultSelectionsDisposer(dim, memSel);
        }

        /// <summary>
        /// Removes the one selection it was given from its dimension when disposed.
        /// </summary>
        class AddDefaultSelectionsDisposer : IDisposable
        {
            Dimension _dim;
            MemberSelection _sel;
            internal AddDefaultSelectionsDisposer(Dimension dim, MemberSelection sel)
            {
                _dim = dim;
                _sel = sel;
            }
            public void Dispose()
            {
                _dim.MemberSelections.Remove(_sel);
            }
        }
    

        /// <summary>Schema property names of members, levels and tabular columns that the slicer reads.</summary>
        private static class DimProps
        {
            public const string MemberUniqueName = "MEMBER_UNIQUE_NAME";
            public const string MemberCaption = "MEMBER_CAPTION";
            public const string MemberType = "MEMBER_TYPE";
            public const string ParentUniqueName = "PARENT_UNIQUE_NAME";
            public const string LevelNumber = "LEVEL_NUMBER";
            public const string LevelUniqueName = "LEVEL_UNIQUE_NAME";
            /// <summary>
            /// CALROTIA_HAS_CHILDREN feeds dummy node metadata; the five names after it match a
            /// tabular hierarchy level to a column's table and column in GetDaxColonCaption.
            /// </summary>
            public const string CALROTIA_HAS_CHILDREN = "CALROTIA_HAS_CHILDREN";
            public const string CALROTIA_TABLE_NAME = "CALROTIA_TABLE_NAME";
            public const string CALROTIA_COLUMN_NAME = "CALROTIA_COLUMN_NAME";
            public const string CALROTIA_TABLEHIERLVL_TABLENAME = "CALROTIA_TABLEHIERLVL_TABLENAME";
            public const string CALROTIA_TABLEHIERLVL_COLUMN = "CALROTIA_TABLEHIERLVL_COLUMN";
            public const string CALROTIA_TABLEHIERLVL_NUMBER = "CALROTIA_TABLEHIERLVL_NUMBER";
        }
    }
}
