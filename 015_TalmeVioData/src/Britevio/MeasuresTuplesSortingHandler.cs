using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.Britevio
{
    /// <summary>
    /// Query Sorting Handler to sort Measures within each Tuple
    /// </summary>
    /// <remarks>
    /// In the britevio API, each measure is presented in a different hierarchy.
    /// The logic to sort tuples only expects hierarhies to be sorting.  This class
    /// sorts measures within each tuple of each hierarchy.
    /// </remarks>
    class MeasuresTuplesSortingHandler : QuerySortingHandler
    {
        /// <summary>
        /// Position the measure hierarchy must take on the column axis in the output.
        /// </summary>
        int _measureHierIdxOnAxis;
        int[] _colHierMap = null;
        int _inputColIdx;
        List<int> _colHierWorkingMap;
        List<(string, List<string>)> _colHierInfos;
        MemberInfo[] _colTuple;
        Dictionary<string, int>[] _memberIndexes;

        public MeasuresTuplesSortingHandler(QueryReaderHandler originalHandler, int measureHierIdxOnAxis) : base(originalHandler) { _measureHierIdxOnAxis = measureHierIdxOnAxis; }

        public override void OnBeforeAxesInfo()
        {
            _inputColIdx = 0;
            _colHierWorkingMap = new List<int>();
            _colHierInfos = new List<(string, List<string>)>();
            base.OnBeforeAxesInfo();
        }

        public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
        {
            // Column hierarchies are buffered and not forwarded, so they can be put in order once
            // all of them are known.
            if (Axis == 0)
            {
                // Each row of column hierarchy maps to 1 value
                // Insert a padding value (-1) if needed to shift the measures
                if (_colHierWorkingMap.Count == _measureHierIdxOnAxis)
                {
                    _colHierWorkingMap.Add(-1);
                }

                _colHierWorkingMap.Add(_inputColIdx);
                _inputColIdx++;
                _colHierInfos.Add((UniqueName, Properties));
            }
            else
            {
                OutputColumnAxesInfo();
                base.OnAxesInfo(Axis, UniqueName, Properties);
            }
        }

        public override void OnAfterAxesInfo()
        {
            OutputColumnAxesInfo();
            base.OnAfterAxesInfo();
        }

        /// <summary>
        /// Output axes info for Column using _colHierMap
        /// </summary>
        /// <remarks>
        /// Can also now finalize colHierMap as we now have all the info
        /// </remarks>
        private void OutputColumnAxesInfo()
        {
            // Prevent trying to call twice
            if (_colHierWorkingMap != null)
            {
                // Drops the last entry, which is the measure input index that the padding pushed
                // past the end. Example: [0,-1,1,2] becomes [0,-1,1], and then the measure slot is
                // set to give [0,2,1].
                _colHierMap = _colHierWorkingMap.Take(_colHierWorkingMap.Count - 1).ToArray();
                // Final map for putting measures back in position
                _colHierMap[_measureHierIdxOnAxis] = _colHierMap.Length - 1;
                var sortedColInfo = new (string, List<string>)[_colHierMap.Length];
                for (int i = 0; i < _colHierMap.Length; i++)
                {
                    // The map tells which input hierarchy goes in each output position.
                    sortedColInfo[i] = _colHierInfos[_colHierMap[i]];
                }

                foreach (var (UniqueName, Properties) in sortedColInfo)
                {
                    base.OnAxesInfo(0, UniqueName, Properties);
                }

                // Setting this to null stops a second call, since this runs both on the first
                // non-column axis and in OnAfterAxesInfo.
                _colHierWorkingMap = null;
            }
        }

        public override void OnBeforeAxes()
        {
            // Tuples come in one member at a time, so a tuple is buffered until its last dimension
            // arrives.
            _colTuple = new MemberInfo[_colHierMap.Length];
            _memberIndexes = _colHierMap.Select(_ => new Dictionary<string, int>()).ToArray();
            base.OnBeforeAxes();
        }

        public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
        {
            if (Axis == 0)
            {
                _colTuple[DimensionIndex] = new MemberInfo(UniqueName, Caption, LevelNumber, LevelName, DisplayInfo, Properties, MemberInfo.MemberTypes.Member);
                var memberIndex = _memberIndexes[DimensionIndex];
                if (!memberIndex.ContainsKey(UniqueName))
                {
                    // Records the order in which each member is first seen for each input
                    // hierarchy; the sort uses this order to restore the original member order.
                    memberIndex.Add(UniqueName, memberIndex.Count);
                }
                // When the tuple is complete, the buffered members are sent out in the reordered
                // hierarchy positions.
                if (DimensionIndex == _colTuple.Length - 1)
                {
                    for (int i = 0; i < _colHierMap.Length; i++)
                    {
                        var member = _colTuple[_colHierMap[i]];
                        base.OnAxes(0, i, member.UniqueName, member.Caption, member.LevelName, member.LevelNumber, member.DisplayInfo, member.Props);
                    }
                }
            }
            else
            {
                base.OnAxes(Axis, DimensionIndex, UniqueName, Caption, LevelName, LevelNumber, DisplayInfo, Properties);
            }
        }

        public override void OnAfterAxes()
        {
            // Reorders the first-seen indexes from input order to output order, so they line up
            // with the tuple members that SortAxes compares.
            var memberIndexes = new Dictionary<string, int>[_colHierMap.Length];
            for (int i = 0; i < _colHierMap.Length; i++)
            {
                memberIndexes[i] = _memberIndexes[_colHierMap[i]];
            }
            _memberIndexes = memberIndexes;
            base.OnAfterAxes();
        }

        protected override void SortAxes()
        {
            // Not a pivot
            if (_members.Length == 0) { return; }
            // Only the column axis, _members[0], is sorted here.
            _members[0].Sort(CompareTuples);
        }

        /// <remarks>
        /// Based on the logic in QueryExecutionRowsetResult
        /// </remarks>
        private int CompareTuples(CellsetTuple tup1, CellsetTuple tup2)
        {
            MemberInfo[] tuple1 = tup1.Members;
            MemberInfo[] tuple2 = tup2.Members;
            for (int iMemb = 0; iMemb < tuple1.Length; iMemb++)
            {     // Should be same number for both tuples
                // Each member must already be in the index for its position; a member that was
                // never seen throws KeyNotFoundException.
                int index1 = _memberIndexes[iMemb][tuple1[iMemb].UniqueName];
                int index2 = _memberIndexes[iMemb][tuple2[iMemb].UniqueName];
                int comp = index1.CompareTo(index2);

                if (comp != 0)
                {
                    return comp;
                }
            }
            return 0;
        }
    }
}
