/*
 * Splits the last axis of a cellset into several axes. The leading dimensions of that axis stay
 * together on one axis, each count in the pivot list becomes a further axis of that many
 * dimensions, and every earlier axis is carried over unchanged. Pivot stores its inputs in fields
 * and then runs four steps whose order matters: axis descriptions, then axis tuples (which also
 * build a map from each old tuple to its new coordinates), then formats, then cell data, which
 * needs that map and the new axis sizes. Each call to Pivot overwrites these fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Data.MultidimensionalQuery
{
    class CellsetPivoter<TMember, TKey>
        where TMember : IMember<TKey>
        where TKey : IEquatable<TKey>
    {

        public CellsetPivoter(ReportToTupleQueryConvertor<TMember, TKey> convertor)
        {
            _convertor = convertor;
        }

        //Input parameters
        private ReportToTupleQueryConvertor<TMember, TKey> _convertor;
        private Cellset<TMember, TKey> _unpivotedCellset;
        private Cellset<TMember, TKey> _pivotedCellset;
        /// <summary>
        /// Dimension counts of the new axes that follow the kept one, taken in order from the end
        /// part of the last axis's dimensions.
        /// </summary>
        private List<int> _pivotedDimensions;

        private int _axisToPivot;
        private int _pivotDimCount;
        private int _nonpivotDimCount;

        /// <summary>
        /// Yields one count per new axis: first the dimensions left on the original axis, then each
        /// pivot count. Example: 4 dimensions with pivot list [1, 2] gives 1, 1, 2, so three axes
        /// replace the last one.
        /// </summary>
        private IEnumerable<int> PivotAxisDimCounts
        {
            get
            {
                yield return _nonpivotDimCount;
                foreach (var dimCount in _pivotedDimensions)
                {
                    yield return dimCount;
                }
            }
        }

        internal Cellset<TMember, TKey> Pivot(Cellset<TMember, TKey> unpivotedCellset, List<int> pivotedDimensions)
        {

            _unpivotedCellset = unpivotedCellset;
            _pivotedCellset = new Cellset<TMember, TKey>(_convertor);
            _pivotedDimensions = pivotedDimensions;

            // Only the last axis is pivoted; its dimensions beyond the pivoted ones remain as the
            // leading, non-pivot group.
            _axisToPivot = _unpivotedCellset.AxisInfos.Count - 1;
            _pivotDimCount = _pivotedDimensions.Sum();
            _nonpivotDimCount = _unpivotedCellset.AxisInfos[_axisToPivot].Count - _pivotDimCount;

            PivotAxisInfos();
            PivotAxes();
            PivotFormatInfo();
            PivotCellData();

            return _pivotedCellset;
        }

        private void PivotAxisInfos()
        {

            _pivotedCellset.AxisInfos = new List<List<AxisInfo>>();
            // Axes before the pivoted one keep their position, so their description lists are
            // added as they are.
            for (var axis = 0; axis < _axisToPivot; axis++)
            {
                _pivotedCellset.AxisInfos.Add(_unpivotedCellset.AxisInfos[axis]);
            }

            var pivotAxisNum = 0;
            var pivotAxisInfoIndex = 0;
            // Walks the last axis's descriptions in order and hands out consecutive runs, one run
            // per new axis; each description gets the number of the new axis it lands on.
            // pivotAxisInfoIndex is declared outside the loop, so the runs never overlap.
            foreach (var pivotedAxisDimCount in PivotAxisDimCounts)
            {
                var hierAxisNum = _axisToPivot + pivotAxisNum;
                var axisInfos = new List<AxisInfo>();
                for (int i = 0; i < pivotedAxisDimCount; i++)
                {
                    var axisInfo = _unpivotedCellset.AxisInfos[_axisToPivot][pivotAxisInfoIndex];
                    axisInfo.Axis = hierAxisNum;
                    axisInfos.Add(axisInfo);
                    pivotAxisInfoIndex++;
                }

                _pivotedCellset.AxisInfos.Add(axisInfos);
                pivotAxisNum++;
            }
        }

        private void PivotAxes()
        {
            _pivotedCellset.AxisTuples = new List<List<MemberInfo<TMember>[]>>();
            _pivotedCellset.AxisTupleLookup = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<TMember[], int>>();
            for (int axis = 0; axis < _axisToPivot; axis++)
            {
                _pivotedCellset.AxisTuples.Add(_unpivotedCellset.AxisTuples[axis]);
                _pivotedCellset.AxisTupleLookup.Add(_unpivotedCellset.AxisTupleLookup[axis]);
            }

            // Number of axes that replace the pivoted one, which is one more than the length of
            // the pivot list.
            var pivotAxisCount = PivotAxisDimCounts.Count();

            for (int axisNum = 0; axisNum < pivotAxisCount; axisNum++)
            {
                _pivotedCellset.AxisTuples.Add(new List<MemberInfo<TMember>[]>());
                // Each new axis gets its own lookup keyed by member array, using the convertor's
                // comparer so that equal member sequences map to one tuple.
                _pivotedCellset.AxisTupleLookup.Add(new System.Collections.Generic.Dictionary<TMember[], int>(_convertor.MemberArrayEqualityComparer));
            }

            var initialTuples = _unpivotedCellset.AxisTuples[_axisToPivot];
            // For each tuple ordinal on the old last axis, holds its tuple index on every new
            // axis; PivotCellData reads this to relocate cells.
            _pivotAxisTupleCoordinates = new int[initialTuples.Count][];

            for (var i = 0; i < initialTuples.Count; i++)
            {
                var tuple = initialTuples[i];
                var pivotAxisInfoIndex = 0;
                var pivotAxisNum = 0;
                var pivotedTupleIndex = new int[pivotAxisCount];
                // Cuts the old tuple into one slice per new axis. Example with pivot list [1] on
                // tuples (A,X), (A,Y), (B,X): the first new axis gets A then B, the second gets X
                // then Y, and the coordinates are [0,0], [0,1], [1,0].
                foreach (var pivotedAxisDimCount in PivotAxisDimCounts)
                {
                    var hierAxisNum = _axisToPivot + pivotAxisNum;

                    //Copy for pivoted tuple
                    var pivotedTuple = new MemberInfo<TMember>[pivotedAxisDimCount];
                    var pivotedTupleMembers = new TMember[pivotedAxisDimCount];
                    for (int d = 0; d < pivotedAxisDimCount; d++)
                    {
                        var tupleMember = tuple[pivotAxisInfoIndex];
                        tupleMember.Axis = hierAxisNum;
                        tupleMember.DimensionIndex = d;
                        pivotedTuple[d] = tupleMember;
                        pivotedTupleMembers[d] = tupleMember.Member;
                        pivotAxisInfoIndex++;
                    }

                    //Lookup position in the pivoted axis tuples list
                    var pivotedTupleLookup = _pivotedCellset.AxisTupleLookup[hierAxisNum];
                    int pivoteTupleIndex;
                    // A slice seen before reuses its index and a new one is appended, so indexes
                    // follow first appearance and each distinct slice appears once per axis.
                    if (!pivotedTupleLookup.TryGetValue(pivotedTupleMembers, out pivoteTupleIndex))
                    {
                        pivoteTupleIndex = pivotedTupleLookup.Count;
                        _pivotedCellset.AxisTuples[hierAxisNum].Add(pivotedTuple);
                        pivotedTupleLookup.Add(pivotedTupleMembers, pivoteTupleIndex);
                    }

                    pivotedTupleIndex[pivotAxisNum] = pivoteTupleIndex;
                    pivotAxisNum++;
                }

                _pivotAxisTupleCoordinates[i] = pivotedTupleIndex;
            }

            // Must run after all tuples are added, because PivotCellData relies on the resulting
            // AxesSizes.
            _pivotedCellset.InitAxesSizes();
        }

        private void PivotFormatInfo()
        {
            _pivotedCellset.DefaultMeasureFormat = _unpivotedCellset.DefaultMeasureFormat;
            _pivotedCellset.MeasureFormats = _unpivotedCellset.MeasureFormats;
        }


        private void PivotCellData()
        {
            _pivotedCellset.InitCellData();

            // Total sizes for both layouts let a flat cell ordinal be split into per-axis
            // coordinates and rebuilt under the new axes.
            var unpivotedTotalSizes = Access.QueryReaderHandler.GetTotalSizes(_unpivotedCellset.AxesSizes);
            var pivotedTotalSizes = Access.QueryReaderHandler.GetTotalSizes(_pivotedCellset.AxesSizes);

            // Reused for every cell; every position is rewritten each time, the leading ones from
            // the old coordinate and the rest from the tuple map.
            var newCoord = new int[_pivotedCellset.AxesSizes.Length];

            var unpivotedCellCount = Access.QueryReaderHandler.GetCellCountFromAxisSizes(_unpivotedCellset.AxesSizes);
            // Every ordinal of the old cellset is visited; positions in the new layout that match
            // no old cell are left unset.
            for (var unpivotedCellIndex = 0; unpivotedCellIndex < unpivotedCellCount; unpivotedCellIndex++)
            {
                var cell = _unpivotedCellset.GetCellData(unpivotedCellIndex);

                //Ignore any empty cells
                if (cell != null)
                {
                    var unpivotedCoord = Access.QueryReaderHandler.GetCoordinatesFromTotalSizes(unpivotedTotalSizes, unpivotedCellIndex);
                    var unpivotedAxisOrdinal = unpivotedCoord[_axisToPivot];

                    Array.Copy(unpivotedCoord, newCoord, _axisToPivot);
                    var pivotAxisCoord = _pivotAxisTupleCoordinates[unpivotedAxisOrdinal];
                    Array.Copy(pivotAxisCoord, 0, newCoord, _axisToPivot, pivotAxisCoord.Length);

                    var pivotoctedCellIndex = Access.QueryReaderHandler.GetCellOrdinalFromTotalSizes(pivotedTotalSizes, newCoord);
                    // The cell keeps its data but gets its ordinal in the pivoted layout before it
                    // is stored.
                    cell.CellIndex = pivotoctedCellIndex;
                    _pivotedCellset.SetCell(cell);
                }
            }
        }

        private int[][] _pivotAxisTupleCoordinates;
    }
}
