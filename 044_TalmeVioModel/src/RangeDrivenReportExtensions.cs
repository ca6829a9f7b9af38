/*
 * Collects and rewrites the worksheet ranges that drive variables in a report, using three
 * subclasses of ReportObjectIterator whose overrides run as the base walk visits axes, dimensions,
 * set functions, rankings, filters, searches, sortings, subsets and member selections. The
 * collecting iterator keeps only non-null, valid ranges in a list. The update iterator passes
 * every range-bearing object to an IRangeUpdater; the public overload that is called picks the
 * updater: sheet-to-sheet, shift or offset. The third iterator asks a DataEngine whether members
 * read from custom range selections resolve, and records the ones that fail. Excluded tuples are
 * visited in the collecting iterator's constructor, but in the update path only through
 * FindExcludedTuples, which runs before FindObjects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data;
using System.Drawing;

namespace TalmeVio.Model
{
    /// <summary>
    /// These Report extension add features around the ability to update ranges in a report as we update the underlying sheets.
    /// 
    /// Because range references drive an individual variable, we only need to keep track of the variable objects, rather than the entire
    /// report object hierachy. This means we can update the references to objects as they change, without updating the entire report.
    /// 
    /// </summary>
    public static class RangeDrivenReportExtensions
    {
        /// <summary>
        /// Gathers ranges into Ranges in visit order as the base walk calls these overrides;
        /// duplicates are not removed, so the same range met twice appears twice.
        /// </summary>
        class RangeObjectIterator : ReportObjectIterator
        {
            /// <summary>
            /// Filled first by the constructor and then by FindObjects, and returned as-is by the
            /// GetDrivingRanges overloads, so each caller receives this list itself.
            /// </summary>
            public List<Range> Ranges { get; private set; }
            public RangeObjectIterator(Report rep):base(rep)
            {
                this.Ranges = new List<Range>();

                // Excluded tuples are walked here in the constructor, so their ranges come first
                // in Ranges and are included whatever filter FindObjects is given later; a null or
                // empty collection is skipped.
                if (rep.ExcludedTuples != null && rep.ExcludedTuples.Count > 0)
                {
                    foreach (var item in rep.ExcludedTuples)
                    {
                        GetSelectionItems<RangeSelectionItem>(item);
                    }
                }
            }

            /// <summary>
            /// Drops null ranges and ranges whose IsValid is false without any signal, so the list
            /// can be shorter than the number of range variables found.
            /// </summary>
            void AddRange(Range r)
            {
                if ((r != null) && r.IsValid) Ranges.Add(r);
            }

            /// <summary>
            /// Unwraps the selection item's range so that the null and IsValid filter above applies
            /// to it too.
            /// </summary>
            void AddRange(RangeSelectionItem rngsel)
            {
                AddRange(rngsel.Range);
            }

            protected override void OnAxis(Axis axis)
            {
                // An MdxOverride adds a range only when it is a StringRangeVariable; either way
                // the axis's member sets are still scanned.
                if (axis.MdxOverride != null)
                {
                    if (axis.MdxOverride is StringRangeVariable svr)
                        AddRange(svr.Range);
                }

                OnMemberSets(axis.MemberSets);
            }

            protected override void OnDimension(Dimension dim)
            {
                OnMemberSets(dim.MemberSets);
            }

            protected override void OnOtherSetFunction(SetFunction setfunc)
            {
                // Set functions not covered by the specific overrides expose their driving
                // variables, and only those that are IRangeVariable contribute a range.
                if (setfunc is IVariableDrivenObject vdr)
                {
                    foreach (var r in vdr.GetDrivingVariables().OfType<IRangeVariable>())
                        AddRange(r.Range);
                }
            }

            protected override void OnRanking(Ranking rank)
            {
                // Count and IsTop each add a range only when backed by a range variable; a fixed
                // value adds nothing.
                if ((rank.Count is IntRangeVariable))
                    AddRange(((IntRangeVariable)rank.Count).Range);
                if ((rank.IsTop is BoolRangeVariable))
                    AddRange(((BoolRangeVariable)rank.IsTop).Range);
            }

            protected override void OnFilter(Filter filt)
            {
                // One filter can add up to six ranges; for example, if Value and FilterOperation
                // are range variables and the rest are fixed values, exactly two ranges are added.
                if ((filt.Value is DoubleRangeVariable))
                    AddRange(((DoubleRangeVariable)filt.Value).Range);
                if ((filt.Value2 is DoubleRangeVariable))
                    AddRange(((DoubleRangeVariable)filt.Value2).Range);
                if ((filt.FilterOperation is ComparisonOperatorRangeVariable))
                    AddRange(((ComparisonOperatorRangeVariable)filt.FilterOperation).Range);
                if ((filt.Texts is IRangeVariable))
                    AddRange(((IRangeVariable)filt.Texts).Range);
                if ((filt.SearchType is IRangeVariable))
                    AddRange(((IRangeVariable)filt.SearchType).Range);
                if ((filt.CaseSensitivity is IRangeVariable))
                    AddRange(((IRangeVariable)filt.CaseSensitivity).Range);
                
            }

            protected override void OnSearch(Search search)
            {
                // Text and Texts are checked independently, so a search can add zero, one or two
                // ranges.
                if ((search.Text is StringRangeVariable))
                    AddRange(((StringRangeVariable)search.Text).Range);
                if ((search.Texts is StringRangeVariableArray))
                    AddRange(((StringRangeVariableArray)search.Texts).Range);
            }

            protected override void OnSorting(Sorting sort)
            {
                // Direction and Property each add a range only when range-backed.
                if (sort.Direction is SortingDirectionRangeVariable)
                    AddRange(((SortingDirectionRangeVariable)sort.Direction).Range);
                if (sort.Property is StringRangeVariable)
                    AddRange(((StringRangeVariable)sort.Property).Range);
            }

            protected override void OnSubsetGrouping(SubsetGrouping subsetGrouping)
            {
                // Only an AlwaysShowMember that is a RangeSelectionItem adds a range here.
                if (subsetGrouping.AlwaysShowMember != null && subsetGrouping.AlwaysShowMember is RangeSelectionItem)
                {
                    AddRange(((RangeSelectionItem)subsetGrouping.AlwaysShowMember).Range);
                }
            }

            protected override void OnSubset(Subset subset)
            {
                // Start and Count each add a range only when they are IntRangeVariable.
                if ((subset.Start is IntRangeVariable))
                    AddRange(((IntRangeVariable)subset.Start).Range);
                if ((subset.Count is IntRangeVariable))
                    AddRange(((IntRangeVariable)subset.Count).Range);
            }

            /// <summary>
            /// Axis and dimension member sets both go through GetSelectionItems with
            /// RangeSelectionItem and StringRangeVariable as type arguments.
            /// </summary>
            void OnMemberSets(MemberSetCollection sets)
            {
                GetSelectionItems<RangeSelectionItem, StringRangeVariable>(sets);
            }

            protected override void OnMemberSelection(MemberSelection sel)
            {
                // Offsets are read only when the selection reports that it uses them; Offset and
                // Offset2 then each add a range if range-backed.
                if (sel.UsesOffset())
                {
                    if (sel.Offset is IRangeVariable)
			            AddRange(((IRangeVariable)sel.Offset).Range);

		            if (sel.Offset2 is IRangeVariable)
			            AddRange(((IRangeVariable)sel.Offset2).Range);
                }
            }

            protected override void OnSelectionItem(SelectionItem item)
            {
                // The direct cast throws InvalidCastException for any item that is not a
                // RangeSelectionItem, unlike the is-checks used elsewhere.
                AddRange((RangeSelectionItem)item);
            }

            protected override void OnVariable(IVariable v)
            {
                // A variable handed to this override adds its range only when it implements
                // IRangeVariable.
                if (v is IRangeVariable) AddRange(((IRangeVariable)v).Range);
            }

        }

        /// <summary>
        /// Get all the dinamicaly driving ranges in a report
        /// </summary>
        /// <param name="report"></param>
        /// <returns></returns>
        public static List<Range> GetDrivingRanges(this Report report, bool IncludeUnused)
        {
            // A new iterator on every call means no ranges carry over between calls;
            // excluded-tuple ranges are collected whatever IncludeUnused is.
            var iter = new RangeObjectIterator(report);
            iter.FindObjects(ReportObjectIterator.ObjectTypes.All, IncludeUnused);

            return iter.Ranges;
        }

        /// <summary>
        /// Get only the driving ranges that are on certain axes.
        /// </summary>
        /// <param name="report"></param>
        /// <returns></returns>
        public static List<Range> GetDrivingRanges(this Report report, params Axes[] axes)
        {
            // The axes argument narrows only the FindObjects walk; ranges from excluded tuples,
            // gathered in the constructor, are returned regardless of axis.
            var iter = new RangeObjectIterator(report);
            iter.FindObjects(ReportObjectIterator.ObjectTypes.All, axes);

            return iter.Ranges;
        }

        /// <summary>
        /// Get the driving ranges for each dimension
        /// </summary>
        /// <param name="report"></param>
        /// <returns></returns>
        public static List<Range> GetDrivingRanges(this Report report, bool includeInvalidRanges, DimensionCollection dims)
        {
            // The walk covers only the given dimensions, plus the excluded-tuple ranges already
            // gathered by the constructor.
            var iter = new RangeObjectIterator(report);
            iter.FindObjects(dims);

            return iter.Ranges;
        }

        /// <summary>
        /// Applies no IsValid filter of its own: each range-bearing object found is passed to the
        /// updater given at construction, which alone decides whether and how it changes.
        /// </summary>
        class RangeObjectUpdateIterator : ReportObjectIterator
        {
            IRangeUpdater _updater;

            public RangeObjectUpdateIterator(Report rep, IRangeUpdater updater) : base(rep)
            {
                _updater = updater;
            }

            /// <summary>
            /// Must run as a separate step because this iterator's constructor does not touch
            /// excluded tuples; each selection in each tuple is passed to the updater only if it is
            /// an IRangeContainer.
            /// </summary>
            public void FindExcludedTuples()
            {
                if (_report.ExcludedTuples != null && _report.ExcludedTuples.Count > 0)
                {
                    foreach (var tuple in _report.ExcludedTuples)
                    {
                        foreach (var sel in tuple.Selections)
                        {
                            CheckAndUpdateRange(sel);
                        }
                    }
                }                         
            }

            protected override void OnAxis(Axis axis)
            {
                if (axis.MdxOverride != null)
                {
                    if (axis.MdxOverride is StringRangeVariable svr)
                        CheckAndUpdateRange(svr);
                }

                // Axis member sets are scanned inline: for a TupleSet, every selection in every
                // tuple is checked; for a TupleArray, only its Dimensionality and Tuples are
                // checked, and only when they are range variables.
                foreach (var set in axis.MemberSets)
                {
                    foreach (var item in set.MemberSelections)
                    {
                        if (item.Item is TupleSet)
                        {
                            foreach (var tuple in (TupleSet)item.Item)
                            {
                                foreach (var sel in tuple.Selections)
                                {
                                    CheckAndUpdateRange(sel);
                                }
                            }
                        }

                        else if (item.Item is TupleArray)
                        {
                            TupleArray array = item.Item as TupleArray;
                            if (array.Dimensionality is IRangeVariable)
                                CheckAndUpdateRange((IRangeVariable)array.Dimensionality);

                            if (array.Tuples is IRangeVariable)
                                CheckAndUpdateRange((IRangeVariable)array.Tuples);
                        }
                    }
                }
            }

            protected override void OnDimension(Dimension dim)
            {
                foreach (var set in dim.MemberSets)
                {
                    foreach (var item in set.MemberSelections)
                    {
                        // On dimensions, only custom member selections are offered to the updater;
                        // non-custom selections are left unchanged.
                        if (item.IsCustom)
                        {
                            CheckAndUpdateRange(item.Item);
                        }
                    }
                }
            }

            /// <summary>
            /// Silently ignores selection items that do not carry a range, so callers can pass any
            /// item.
            /// </summary>
            void CheckAndUpdateRange(SelectionItem item)
            {
                if (item is IRangeContainer rc)
                    CheckAndUpdateRange(rc);
            }

            /// <summary>
            /// Every update path ends here, so the outcome of the whole walk depends on which
            /// IRangeUpdater was supplied.
            /// </summary>
            protected void CheckAndUpdateRange(IRangeContainer oRange)
            {
                _updater.CheckAndUpdateRange(oRange);
            }

            protected override void OnOtherSetFunction(SetFunction setfunc)
            {
                if (setfunc is IVariableDrivenObject vdr)
                {
                    // Mirrors the collecting walk: only driving variables that implement
                    // IRangeVariable reach the updater.
                    foreach (var r in vdr.GetDrivingVariables().OfType<IRangeVariable>())
                        CheckAndUpdateRange(r);
                }
            }

            protected override void OnRanking(Ranking rank)
            {
                if ((rank.Count is IntRangeVariable))
                    CheckAndUpdateRange(((IntRangeVariable)rank.Count));
                if ((rank.IsTop is BoolRangeVariable))
                    CheckAndUpdateRange(((BoolRangeVariable)rank.IsTop));
            }

            protected override void OnFilter(Filter filt)
            {
                // The update walk covers the same filter inputs as the collecting walk.
                if ((filt.Value is DoubleRangeVariable))
                    CheckAndUpdateRange(((DoubleRangeVariable)filt.Value));
                if ((filt.Value2 is DoubleRangeVariable))
                    CheckAndUpdateRange(((DoubleRangeVariable)filt.Value2));
                if ((filt.FilterOperation is ComparisonOperatorRangeVariable))
                    CheckAndUpdateRange(((ComparisonOperatorRangeVariable)filt.FilterOperation));
                if ((filt.Texts is IRangeVariable))
                    CheckAndUpdateRange(((IRangeVariable)filt.Texts));
                if ((filt.SearchType is IRangeVariable))
                    CheckAndUpdateRange(((IRangeVariable)filt.SearchType));
                if ((filt.CaseSensitivity is IRangeVariable))
                    CheckAndUpdateRange(((IRangeVariable)filt.CaseSensitivity));
            }

            protected override void OnSearch(Search search)
            {
                if ((search.Text is StringRangeVariable))
                    CheckAndUpdateRange(((StringRangeVariable)search.Text));

                if ((search.Texts is StringRangeVariableArray))
                    CheckAndUpdateRange(((StringRangeVariableArray)search.Texts));
            }

            protected override void OnSorting(Sorting sort)
            {
                if (sort.Direction is SortingDirectionRangeVariable)
                    CheckAndUpdateRange(((SortingDirectionRangeVariable)sort.Direction));

                if(sort.Property is StringRangeVariable)
                    CheckAndUpdateRange(((StringRangeVariable)sort.Property));
            }

            protected override void OnSubsetGrouping(SubsetGrouping subsetGrouping)
            {
                if (subsetGrouping.AlwaysShowMember != null)
                {
                    // Any non-null AlwaysShowMember is offered for updating, not only
                    // RangeSelectionItem values as in the collecting walk.
                    CheckAndUpdateRange(subsetGrouping.AlwaysShowMember);
                }
            }

            protected override void OnSubset(Subset subset)
            {
                if ((subset.Start is IntRangeVariable))
                    CheckAndUpdateRange(((IntRangeVariable)subset.Start));
                if ((subset.Count is IntRangeVariable))
                    CheckAndUpdateRange(((IntRangeVariable)subset.Count));
            }
        }

        /// <summary>
        /// Update range driving variables
        /// </summary>
        /// <param name="report"></param>
        /// <param name="oSourceSheet"></param>
        /// <param name="oDestSheet"></param>
        public static void UpdateDrivingRanges(this Report report, Worksheet oSourceSheet, Worksheet oDestSheet, bool IncludeUnused = false)
        {
            // Builds an updater from the source and destination sheets; the rules for which ranges
            // move live in RangeSheetUpdater.
            var rangeUpdater = new RangeSheetUpdater(oSourceSheet, oDestSheet);
            RangeObjectUpdateIterator iter = new RangeObjectUpdateIterator(report, rangeUpdater);

            UpdateDrivingRanges(iter, IncludeUnused);
        }

        /// <summary>
        /// Shift any driving ranges referring to rangeToCheck, by the offset given.
        /// </summary>
        /// <param name="rangeToCheck"></param>
        /// <param name="report"></param>
        /// <param name="shiftTo"></param>
        public static void UpdateDrivingRanges(this Report report, Range rangeToCheck, Range shiftTo, bool IncludeUnused = false)
        {
            // Builds an updater from the range to look for and the range to move it to; the
            // iterator only feeds it candidates.
            var rangeUpdater = new RangeShiftUpdater(rangeToCheck, shiftTo);
            RangeObjectUpdateIterator iter = new RangeObjectUpdateIterator(report, rangeUpdater);

            UpdateDrivingRanges(iter, IncludeUnused);
        }

        /// <summary>
        /// Update the ranges in the driving variables for the report (probably because we've inserted columns/rows) AFTER this
        /// range - so that the reference is maintained if we include more rows/columns
        /// Only tests ranges on the sheet given
        /// </summary>
        /// <param name="report"></param>
        public static void UpdateDrivingRanges(this Report report, string sheetName, Size distance, bool IncludeUnused = false)
        {
            // Builds an updater from a sheet name and a distance; per the summary above, only
            // ranges on that sheet are meant to be affected.
            var rangeUpdater = new RangeOffsetUpdater(sheetName, distance);
            RangeObjectUpdateIterator iter = new RangeObjectUpdateIterator(report, rangeUpdater);

            UpdateDrivingRanges(iter, IncludeUnused);
        }

        /// <summary>
        /// Excluded tuples are processed before the main walk, and both steps share one iterator
        /// and so the same updater instance.
        /// </summary>
        static void UpdateDrivingRanges(RangeObjectUpdateIterator iter, bool IncludeUnused)
        {
            // Skipping this call would leave ranges inside excluded tuples pointing at their old
            // locations.
            iter.FindExcludedTuples();
            iter.FindObjects(ReportObjectIterator.ObjectTypes.All, IncludeUnused);
        }

        /// <summary>
        /// Finds members named in custom range selections on dimensions that the data engine cannot
        /// resolve. Only OnDimension is overridden here, so only dimension member sets are
        /// examined.
        /// </summary>
        class InvalidRangeMemberIterator : ReportObjectIterator
        {
            DataEngine _dataEngine;

            /// <summary>
            /// Maps dimension unique name to range address to the list of distinct failing member
            /// captions or keys.
            /// </summary>
            public Dictionary<string, Dictionary<string, List<string>>> InvalidRangeMembers { get; private set; }

            public InvalidRangeMemberIterator(Report rep, DataEngine dataEngine) : base(rep)
            {
                _dataEngine = dataEngine;
                InvalidRangeMembers = new Dictionary<string, Dictionary<string, List<string>>>();
            }

            /// <summary>
            /// For example, adding ("H","A1","X") twice and then ("H","A1","Y") gives {"H": {"A1":
            /// ["X","Y"]}}; keys and captions are compared with the default case-sensitive string
            /// equality.
            /// </summary>
            public void AddInvalidMember(string HierUniqueName, string Address, string Caption)
            {
                Dictionary<string, List<string>> AddressList;
                if (!InvalidRangeMembers.TryGetValue(HierUniqueName, out AddressList))
                {
                    AddressList = new Dictionary<string, List<string>>();
                    InvalidRangeMembers.Add(HierUniqueName, AddressList);
                }

                List<string> CaptionList;
                if (!AddressList.TryGetValue(Address, out CaptionList))
                {
                    CaptionList = new List<string>();
                    AddressList.Add(Address, CaptionList);
                }

                // A caption is added only once per address, so repeated failures of the same
                // member do not grow the list.
                if (!CaptionList.Contains(Caption))
                    CaptionList.Add(Caption);
            }

            protected override void OnDimension(Dimension dim)
            {
                foreach (var set in dim.MemberSets)
                {
                    foreach (var item in set.MemberSelections)
                    {
                        // Only custom selections whose item is a RangeSelectionItem are tested;
                        // GetMembers supplies the strings read from that range.
                        if (item.IsCustom && item.Item is RangeSelectionItem)
                        {
                            RangeSelectionItem rngsel = (RangeSelectionItem)item.Item;
                            foreach (var m in rngsel.GetMembers())
                            {
                                string dummy1, dummy2;
                                bool dummy3;

                                // Strings that the engine reports as MDX colon members or sets are
                                // skipped entirely; the out values are not used.
                                if (!_dataEngine.IsMdxColonMemberOrSet(_report.Connection, m, out dummy1, out dummy2, out dummy3))
                                {

                                    // These two lookups are made only to see whether a
                                    // MetadataException is thrown; their results are discarded,
                                    // and other exception types propagate to the caller.
                                    try
                                    {
                                        string uniquename = _dataEngine.GetMemberUniqueNameFromCaptionOrKey(_report.Connection, dim.UniqueName, m);
                                        string item_uniqueName = _dataEngine.GetMemberProp(_report.Connection, uniquename, "MEMBER_UNIQUE_NAME");
                                    }
                                    catch(TalmeVio.Data.Access.MetadataException)
                                    {
                                        // Keyed by the dimension's UniqueName and the selection's
                                        // address, so every failing string from the same range is
                                        // grouped together.
                                        AddInvalidMember(dim.UniqueName, rngsel.Address, m);
                                    }
                                }
                            }
                        }
                    }
                }
            }

        }


        /// <summary>
        /// This method iterates through the report, and generates a set of all the invalid range members in all ranges. report.GetDrivingRanges should
        /// be able to give an up to date set of ranges
        /// The problem that it attempts to solve is that some ranges driving a MemberSelection may not be valid.
        /// 
        /// The show member feature in dropdowns includes any member selected in this selection - whether it is valid or not.
        /// 
        /// If we don't fix the Member Selection ranges to be valid, then for example if a dropdown uses the address of another dropdown,
        /// its invalid members will not appear in the datasource so they will disappear.
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, Dictionary<string, List<string>>> GetInvalidRangeMembers(this Report report, DataEngine dataEngine, bool IncludeUnused)
        {
            // A new iterator on each call yields a fresh dictionary; IncludeUnused is passed
            // straight to FindObjects to control which objects are visited.
            var iter = new InvalidRangeMemberIterator(report, dataEngine);
            iter.FindObjects(ReportObjectIterator.ObjectTypes.All, IncludeUnused);

            return iter.InvalidRangeMembers;
        }

    }
}
