using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using Tuple = System.Tuple;

namespace TalmeVio.Data.Access
{
    /// <summary>
    /// QueryReaderHandler to extend Tuples with PARENT_UNIQUE_NAME property and to extend DrilledMemember with required attributes when
    /// a Member appears as single in the axis. Following three cases occur:
    /// CASE 1: DrilledMember handling with Dimension Selections: When DrilledMembersAsym has valid entries, for Dimensions
    ///         with members other than IncludeAll, PARENT_UNIQUE_NAME is added to MemberProperties of a Dimension as
    ///         there can't be multiple DrilledMember entries for a single Dimension. If PARENT_UNIQUE_NAME is
    ///         already in MemberProperties no action is performed.
    /// CASE 2: DrilledMember handling with Member Selections: When DrilledMembersAsym has valid entries, for Axes with single
    ///         member set and member selection, call accessor to get dimensionality of the selected set. For each level,
    ///         the accessor retrieves the MemberProperty name for PARENT_UNIQUE_NAME to be used while querying for
    ///         properties.
    ///         Like this information to MemberProperties of Report Axis.
    /// CASE 3: DrilledMember where the Member is added as single member of a Set: This is SAP BW wider case where user Drills
    ///         and define single long Set of members by expanding Visibility Condition UI. In this scenario, the message
    ///         needs to be extended to include properties like OUTERMEMBERS
    ///
    /// As per properties Obtained, the member needs to be replaced with uniqueName without Drill information (XL3_DRILL_SUPPRESS).
    /// After the properties are obtained, Member reverts to Drilled information.
    /// Member which is hidden while drilling (like if 12 Values members are present and drilled member qualifies for drilling from remaining
    /// 10 items of current display items (12items - 2 visible ones),  the member the visible member pair is removed from display items which includes
    /// identifying ancestor-descendant relationship while writing the display items to report.
    /// </summary>
    public abstract class AsymmetricDrillQueryReaderHandler : QueryReaderFilterHandler, IDisposable
    {
        private Report _report;

        private List<Tuple<Dimension, MemberProperty>> _dimsAddedParentPropTo;
        private List<Tuple<Axis, MemberProperty>> _axesAddedParentPropTo;
        private HashSet<HiddenTuple> _hiddenTuples;
        private List<List<bool>> _addedPropsByPosition;

        private bool _removeAllParentUniqueNames;

        /// <summary>
        /// Returns right handler as per Connection Type. Calls Init for Setup.
        /// </summary>
        public static AsymmetricDrillQueryReaderHandler CreateAndInit(IDataAccessor accessor, Report report, QueryReaderHandler originalHandler)
        {
            AsymmetricDrillQueryReaderHandler handler;
            if (report.Connection.Type.IsQlik())
            {
                handler = new QlikAsymmetricDrillQueryReaderHandler(report, originalHandler);
            }
            else
            {
                handler = new XmlaAsymmetricDrillQueryReaderHandler(report, originalHandler);
            }
            handler.Init(accessor);
            return handler;
        }

        public AsymmetricDrillQueryReaderHandler(Report report, QueryReaderHandler originalHandler) : base(originalHandler)
        {
            _report = report;
            _dimsAddedParentPropTo = new List<Tuple<Dimension, MemberProperty>>();
            _axesAddedParentPropTo = new List<Tuple<Axis, MemberProperty>>();
            _hiddenTuples = new HashSet<HiddenTuple>();
            _addedPropsByPosition = new List<List<bool>>();
        }

        private int _currAxis = -1;
        private int _currDimIdx = -1;

        private bool RemoveParentProp(int ax, int dim)
        {
            // Indices past the recorded lists mean nothing was added at that position, so the
            // property is kept rather than throwing.
            return ax < _addedPropsByPosition.Count
                && dim < _addedPropsByPosition[ax].Count
                && _addedPropsByPosition[ax][dim];
        }

        public virtual void Init(IDataAccessor accessor)
        {
            // A provider without HIER_UN_IN_DIM_PROPS support makes every PARENT_UNIQUE_NAME value
            // be stripped from member properties later, not only the ones this handler added.
            bool hasSupportProp = accessor.GetProviderSupportsProp(_report.Connection, "HIER_UN_IN_DIM_PROPS");
            _removeAllParentUniqueNames = !hasSupportProp;
        }

        #region Handler Overrides
        public override void OnBegin()
        {
            // ResetReport runs at most once, so whichever of these callbacks fires first removes
            // the added properties; the later calls do nothing.
            ResetReport();
            base.OnBegin();
        }

        public override void OnBeforeAxesInfo()
        {
            ResetReport();
            base.OnBeforeAxesInfo();
        }

        public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
        {
            // The dimension index restarts whenever a new axis begins, so callbacks must arrive
            // grouped by axis and in dimension order to line up with _addedPropsByPosition.
            if (Axis != _currAxis)
            {
                _currAxis = Axis;
                _currDimIdx = 0;
            }

            if (Properties != null && RemoveParentProp(_currAxis, _currDimIdx))
            {
                // Matches by substring, so any property whose name contains PARENT_UNIQUE_NAME is
                // dropped for a position where the handler added it.
                Properties = Properties.Where(p => !p.Contains("PARENT_UNIQUE_NAME")).ToList();
            }
            base.OnAxesInfo(Axis, UniqueName, Properties);

            // Advances even when nothing was filtered, keeping the index aligned with the flags
            // recorded per dimension in Init.
            _currDimIdx++;
        }

        public override void OnBeforeAxes()
        {
            ResetReport();
            base.OnBeforeAxes();
        }

        public override void OnBeforeCells()
        {
            ResetReport();
            base.OnBeforeCells();
        }


        private bool _disposed;
        private bool _reportreset;

        public void Dispose()
        {
            if (!_disposed)
            {
                ResetReport();
                _disposed = true;
            }
        }

        private void ResetReport()
        {
            // _reportreset guards against removing the same property twice when several callbacks
            // and Dispose each call this.
            if (!_reportreset)
            {
                // Reset report properties
                foreach (var tup in _dimsAddedParentPropTo)
                {
                    // Removes only the instances this handler added; properties the report already
                    // had stay untouched.
                    tup.Item1.MemberProperties.Remove(tup.Item2);
                }
                foreach (var tup in _axesAddedParentPropTo)
                {
                    tup.Item1.MemberProperties.Remove(tup.Item2);
                }

                _reportreset = true;
            }
        }
        #endregion

        protected static MemberInfo GetUndrilledMember(MemberInfo mem)
        {
            // Clears only the IsDrilled bit and keeps every other display flag; for example
            // Drilled|X becomes X.
            return new MemberInfo(mem.UniqueName, mem.Caption, mem.LevelNumber, mem.DisplayInfo & ~MemberDisplayInfo.IsDrilled, mem.Props, mem.MemberType);
        }

        #region Xmla

        private class HiddenTuple
        {
            private string _un;
            private List<string> _outerTuple;
            private int _hash;
            public HiddenTuple(string un, List<string> outerTuple)
            {
                _un = un;
                _outerTuple = outerTuple;
                // The hash is computed once from the member name followed by the outer members, so
                // the outer list must not change after construction or lookups in _hiddenTuples
                // will fail.
                _hash = HashCodeExtensions.GetHashCode(new string[] { _un }.Concat(_outerTuple), 17, 31);
            }

            public override int GetHashCode()
            {
                return _hash;
            }

            public override bool Equals(object obj)
            {
                var other = obj as HiddenTuple;
                return other != null
                    && _un == other._un
                    && TalmeVio.Collections.IList.Equals<string>(_outerTuple, other._outerTuple);
            }
        }

        private class XmlaAsymmetricDrillQueryReaderHandler : AsymmetricDrillQueryReaderHandler
        {
            public XmlaAsymmetricDrillQueryReaderHandler(Report report, QueryReaderHandler originalHandler) : base(report, originalHandler)
            {
            }

            /// <summary>
            /// Extends PARENT_UNIQUE_NAME in Report object for Dimensions/Axes and removes the same while handling Display.
            /// </summary>
            override public void Init(IDataAccessor accessor)
            {
                base.Init(accessor);
                _addedPropsByPosition = new List<List<bool>>();
                bool hasSupportProp = accessor.GetProviderSupportsProp(_report.Connection, "HIER_UN_IN_DIM_PROPS");

                // One flag list is added per query axis even when nothing is added, so the outer
                // index of _addedPropsByPosition always matches the axis order.
                foreach (Axes axesposition in Axis.QueryAxes)
                {
                    List<bool> addedProps = new List<bool>();
                    _addedPropsByPosition.Add(addedProps);

                    var axis = _report.Axes[axesposition];

                    if (axis.UsingDimensionSelections)
                    {
                        // A single-dimension axis gets one false flag and no property; parent
                        // names are only needed to tell apart nested dimensions.
                        if (axis.Dimensions.Count > 1)
                        {
                            foreach (var dim in axis.Dimensions)
                            {
                                bool addHierUnInDimProps = false;

                                if (dim.DrilledMembersAsym.Count > 0)
                                {
                                    if (dim.MemberProperties.Any(p => p.Name == "PARENT_UNIQUE_NAME") == false)
                                    {
                                        // Without provider support, the property is added only if
                                        // no dimension on the axis already requests it, so at most
                                        // one dimension receives it from here.
                                        if (hasSupportProp || !axis.Dimensions.Any(d => d.MemberProperties.Any(p => p.Name == "PARENT_UNIQUE_NAME")))
                                        {
                                            var prop = new MemberProperty(null, "PARENT_UNIQUE_NAME");
                                            dim.MemberProperties.Add(prop);
                                            _dimsAddedParentPropTo.Add(Tuple.Create(dim, prop));
                                            addHierUnInDimProps = true;
                                        }
                                    }
                                }

                                // Exactly one flag is recorded per dimension, keeping flag
                                // positions aligned with dimension positions for OnAxesInfo.
                                addedProps.Add(addHierUnInDimProps);
                            }
                        }
                        else
                        {
                            addedProps.Add(false);
                        }
                    }
                    else if (axis.DrilledMembersAsym.Count > 0)
                    {
                        // When we have z-selection
                        // Find actual number of dimensions of a Tuple by setting it as a set and querying the set's dimensionality

                        SelectionItem set = null;

                        // Only a single set holding a single selection is passed on; in any other
                        // case set stays null.
                        if (axis.MemberSets.Count == 1 && axis.MemberSets[0].MemberSelections.Count == 1)
                        {
                            set = axis.MemberSets[0].MemberSelections[0].Item;
                        }

                        string[] levels = accessor.GetSetDimensionality(_report.Connection, set);
                        // A null result adds neither properties nor flags for this axis, so
                        // RemoveParentProp later treats every position as not added.
                        if (levels != null)
                        {
                            foreach (var level in levels)
                            {
                                bool addHierUnInDimProps = false;
                                var parentProp = new MemberProperty(null, "PARENT_UNIQUE_NAME");
                                var parentPropUN = accessor.GetMemberPropertyUniqueName(_report.Connection, level, parentProp);
                                var reportProp = new MemberProperty(null, parentPropUN);
                                // Uses the provider-qualified property name from the accessor, so
                                // an existing property with that name is not added again.
                                if (!axis.MemberProperties.Contains(reportProp))
                                {
                                    axis.MemberProperties.Add(reportProp);
                                    _axesAddedParentPropTo.Add(Tuple.Create(axis, reportProp));
                                    addHierUnInDimProps = true;
                                }

                                addedProps.Add(addHierUnInDimProps);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// For each member, replaces PARENT_UNIQUE_NAME in Member's Properties with PROPERTY_HIER_UN knowing the report's Dimension or Axis.
            /// Also determines if member is a member of drilled with OUTERMEMBERS, retains the "XL3_DRILL_INFO=xxx:OUTERMEMBERS:YYY;YYY;."
            /// If member is not of type drilled with OUTERMEMBERS, it removes "XL3_DRILL_INFO".
            /// Member's child which is AFTER drilled member in tuple is removed from tuple.
            /// After required display info is retained, member is replaced with non drilled information.
            /// </summary>
            override protected bool DisplayTuple(int axis, MemberInfo[] tuple)
            {
                // Tuples with fewer than two members have no outer context for asymmetric drilling
                // and are shown unchanged.
                if (tuple.Length < 2)
                {
                    return true;
                }

                var ax = _report.Axes[Axis.GetAxisEnum(axis)];

                /// Keep track of members encountered while traversing tuple
                var outerMembers = new List<string>();

                /// Process each member of tuple
                for (int m = 0; m < tuple.Length; m++)
                {
                    var mem = tuple[m];

                    /// Is the member removed as parent in this (or a previous) tuple
                    KeyValuePair<string, string> parentProp = default(KeyValuePair<string, string>);
                    // With dimension selections, each tuple position maps to the dimension at the
                    // same index; otherwise the axis holds the drill list.
                    IDrillable drillable = ax.UsingDimensionSelections ? ax.Dimensions[m] as IDrillable : ax as IDrillable;
                    Dimension dim =  ax.UsingDimensionSelections ? ax.Dimensions[m] : null;

                    if (mem.Props != null)
                    {
                        parentProp = mem.Props.FirstOrDefault(p => p.Key.EndsWith("[PARENT_UNIQUE_NAME]"));
                        if (string.IsNullOrEmpty(parentProp.Value) == false)
                        {
                            /// Tuple Members to be hidden if
                            /// 1. Member is the hidden pair of parent member.
                            /// 2. Member is Drilled and this is the result of asymmetric pair of already hidden drill operation.
                            IsMemberDrilledWithOuterMatch(outerMembers, drillable, parentProp.Value, out bool parentDrilled, out bool parentDrilledWithOuterMatch);
                            // The tuple is hidden if its parent is drilled only under other outer
                            // members, or if the parent together with the same outer members was
                            // hidden before.
                            if ((parentDrilled && !parentDrilledWithOuterMatch) || IsParentTupleHidden(parentProp.Value, outerMembers))
                            {
                                /// Save the following member in the list as ancestor descendant pair to skip that from tuple
                                _hiddenTuples.Add(new HiddenTuple(mem.UniqueName, outerMembers));
                                return false;
                            }

                            /// Check if the PARENT_UNIQUE_NAME was added as additional property and remove it if yes.
                            if (_removeAllParentUniqueNames || _dimsAddedParentPropTo.Any(t => t.Item1 == dim) || _axesAddedParentPropTo.Any(t => t.Item1 == ax))
                            {
                                // Removes the parent entry so the added property never reaches the
                                // report output.
                                mem.Props.Remove(parentProp.Key);
                            }

                        }
                    }

                    // If it is a Drilled Member, check if it is drilled with matching outer members;
                    // then retain the drilled information else remove it by copying it to an instance of
                    // Undrilled member.
                    if (MemberDisplay.IsFlagSet(mem.DisplayInfo, MemberDisplayInfo.IsDrilled))
                    {
                        IsMemberDrilledWithOuterMatch(outerMembers, drillable, mem.UniqueName, out bool memberDrilled, out bool memberDrilledWithOuterMatch);
                        if (memberDrilled && !memberDrilledWithOuterMatch)
                        {
                            // It is a Drilled member but drilled with missing OUTERMEMBERS
                            // It is asymmetric pair of already hidden operation, hence replacing it with Undrilled member.
                            // We will still need the Item in tuple to check for hidden tuple in next line.
                            // OnTuple will handle removal of Item from tuple, we avoid the condition in DisplayTuple to avoid multiple calls to OnTuple
                            mem = GetUndrilledMember(mem);
                            // Writing the undrilled copy back into the array changes what later
                            // handlers see for this tuple.
                            tuple[m] = mem;
                        }
                    }
                    // Adds the possibly replaced member, so later positions compare against the
                    // members actually kept.
                    outerMembers.Add(mem.UniqueName);
                }
                return true;
            }

            private bool IsParentTupleHidden(string un, List<string> outerMembers)
            {
                return _hiddenTuples.Contains(new HiddenTuple(un, outerMembers));
            }

            private static void IsMemberDrilledWithOuterMatch(List<string> outerMembers, IDrillable drillable, string uniqueName, out bool parentDrilled, out bool parentDrilledWithOuterMatch)
            {
                parentDrilled = false;
                parentDrilledWithOuterMatch = false;
                foreach (var drilled in drillable.DrilledMembersAsym)
                {
                    if (drilled.UniqueName == uniqueName)
                    {
                        parentDrilled = true;
                        // A match on name alone is not enough; the loop stops only at an entry
                        // whose outer members equal the current path, so a later entry can still
                        // set the match flag.
                        parentDrilledWithOuterMatch = outerMembers.ContainsSameItems(drilled.OuterMembers);
                        if (parentDrilledWithOuterMatch)
                        {
                            break;
                        }
                    }
                }
            }
        }
        #endregion

        #region Qlik
        /// <summary>
        /// For last tuple member, if dimension is drilled, this handler treats the tuple with TUPLE_1_LEVEL, TUPLE_1_TYPE, TUPLE_1_N
        /// memberproperties. This requires member replacement as last member is always not drilled. When only single member is present in axis
        /// and individual members are drilled, this handler checks for matching DrilledMemberAsym entries in DrilledMembersAsym and updates tuple with drill information.
        /// When any of the previous members is drilled, the tuple is normal tuple, like multiple dimension without dimension selection, so the member is not replaced.
        /// </summary>
        private class QlikAsymmetricDrillQueryReaderHandler : AsymmetricDrillQueryReaderHandler
        {
            public QlikAsymmetricDrillQueryReaderHandler(Report report, QueryReaderHandler originalHandler) : base(report, originalHandler)
            {
            }

            /// <summary>
            /// For each member, check validity of tuple and update the member with right drill informaion.
            /// </summary>
            override protected bool DisplayTuple(int axis, MemberInfo[] tuple)
            {
                if (tuple.Length < 2)
                {
                    return true;
                }
                // For the last level = skip
                var ax = _report.Axes[Axis.GetAxisEnum(axis)];

                /// Keep tack of members while traversing the tuple members
                var outerMembers = new List<string>();

                // The last member is never checked or undrilled.
                for (int m = 0; m < tuple.Length - 1; m++)
                {
                    var mem = tuple[m];
                    // The first member has no outer members and is always accepted.
                    if (m > 0)
                    {
                        IDrillable drillable = ax.UsingDimensionSelections ? ax.Dimensions[m] as IDrillable : ax as IDrillable;

                        // A cell-type placeholder ends the check and shows the tuple as is.
                        if (mem.UniqueName.Contains("XL3_CELLTYPE_"))
                        {
                            return true;
                        }

                        bool drilled = IsMemberDrilled(mem, outerMembers, drillable);
                        bool blnAllMembersAfter = AllMembersAfter(tuple, m);

                        if (drilled == false)
                        {
                            /// Exit when any member other than firstmember(0) is not drilled and it it is not combination of AllMember
                            if (blnAllMembersAfter == false)
                            {
                                // An undrilled inner member followed by real members hides the
                                // tuple.
                                return false;
                            }
                            /// Was originally partly drilled and is now simulated to have a path e.g. AllMember child of AllMember is simulated to have path..
                            // Check whether member is effectively an all member, if not check whether it's flagged as drilled, which if so must be transient
                            // and should remove the flag
                            if (MemberDisplay.IsFlagSet(mem.DisplayInfo, MemberDisplayInfo.IsDrilled))
                            {
                                tuple[m] = GetUndrilledMember(mem);
                            }
                        }
                    }

                    outerMembers.Add(mem.UniqueName);
                }

                return true;
            }

            // Find Drilled Member in the complete path.
            private bool IsMemberDrilled(MemberInfo mem, List<string> outerMembers, IDrillable drillable)
            {
                return drillable.DrilledMembersAsym.Any(dma => dma.UniqueName == mem.UniqueName && outerMembers.ContainsSameItems(dma.OuterMembers));
            }

            // Check in the rest of the tuple of one member.
            private bool AllMembersAfter(MemberInfo[] tuple, int d)
            {
                for (int m = d + 1; m < tuple.Length; m++)
                {
                    // True only when every later member is a cell-type placeholder; for the last
                    // index the loop is empty and returns true.
                    if (tuple[m].UniqueName.Contains("XL3_CELLTYPE_") == false)
                    {
                        return false;
                    }
                }
                return true;
            }
        }
        #endregion
    }
}
