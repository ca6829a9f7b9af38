/*
 * A cellset that records, while cells are being stored, which tuple positions on each NonEmpty
 * axis hold at least one non-empty cell. It can later emit itself with the positions that never
 * did removed. OnBeforeCells must run before SetCell, because it sets up the per-axis sets and the
 * total sizes that SetCell and ReadAll use. ReadAll then compacts each such axis, renumbers kept
 * tuples and cells to the smaller layout, and sends the result to a handler in the same callback
 * order as the plain cellset reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.MultidimensionalQuery
{
    class CellsetWithNonEmptyChecks<TMember, TKey> : Cellset<TMember, TKey>
        where TMember : IMember<TKey>
        where TKey : IEquatable<TKey>
    {
        public CellsetWithNonEmptyChecks(ReportToTupleQueryConvertor<TMember, TKey> convertor)
            : base(convertor)
        { }

        /// <summary>
        /// An axis takes part in emptiness filtering only when the report definition marks that
        /// axis NonEmpty.
        /// </summary>
        private bool IsNonEmpty(int ax) => _convertor.ReportConvertor.Axes[ax].Axis.NonEmpty;

        public override void OnBeforeCells()
        {
            _axisTotalSizes = QueryReaderHandler.GetTotalSizes(AxesSizes);
            // Axes not marked NonEmpty get null instead of a set, which later code treats as "keep
            // every position".
            _axisTuplePositions = Enumerable.Range(0, AxesSizes.Length)
                .Select(ax => IsNonEmpty(ax) ? new HashSet<int>() : null)
                .ToArray();

            base.OnBeforeCells();
        }

        internal override void SetCell(CellInfo cell)
        {
            // Only non-empty cells mark positions, yet every cell is still passed to the base, so
            // empty ones are stored too.
            if (!_convertor.IsEmpty(cell))
            {
                var coordinate = QueryReaderHandler.GetCoordinatesFromTotalSizes(_axisTotalSizes, cell.CellIndex);

                // A non-empty cell marks its position on every filtered axis at once, so a
                // position stays unmarked only if all cells crossing it are empty.
                for (int ax = 0; ax < coordinate.Length; ax++)
                {
                    var positions = _axisTuplePositions[ax];
                    if (positions != null) positions.Add(coordinate[ax]);
                }
            }

            base.SetCell(cell);
        }

        /// <summary>
        /// True when any filtered axis has at least one position with no non-empty cell, that is,
        /// when ReadAll would drop something.
        /// </summary>
        internal bool HasNonEmptyTuples
        {
            get
            {
                for(int ax=0; ax<AxesSizes.Length; ax++)
                {
                    var positions = _axisTuplePositions[ax];
                    if (positions != null && positions.Count < AxesSizes[ax]) return true;
                }
                return false;
            }
        }

        internal void ReadAll(QueryReaderHandler handler)
        {
            int[][] axisTuplePositionAdjustments = new int[AxesSizes.Length][];
            int[] nonEmptyAxesSizes = new int[AxesSizes.Length];
            for (int ax=0; ax<AxesSizes.Length; ax++)
            {
                int[] adj;
                int size;

                var positions = _axisTuplePositions[ax];
                if (positions == null)
                {
                    adj = null;
                    size = AxesSizes[ax];
                }
                else
                {
                    // Maps each old position to its compacted index, with -1 for a dropped
                    // position; kept positions are numbered in ascending order. Example: size 5
                    // with marked positions {1, 3} gives [-1, 0, -1, 1, -1] and a new size of 2.
                    adj = CreateEmptyPositionArray(AxesSizes[ax]);

                    int ax_size = 0;
                    foreach (int position in positions.OrderBy(x => x))
                    {
                        adj[position] = ax_size++;
                    }

                    size = ax_size;
                }

                axisTuplePositionAdjustments[ax] = adj;
                nonEmptyAxesSizes[ax] = size;
            }

            // Total sizes of the compacted layout, used to turn adjusted coordinates back into
            // cell ordinals.
            var nonEmptyAxisTotalSizes = QueryReaderHandler.GetTotalSizes(nonEmptyAxesSizes);

            handler.OnBegin();

            if (handler.ReadAxesInfo)
            {
                handler.OnBeforeAxesInfo();
                foreach (var axisInfo in AxisInfos.SelectMany(axis=>axis, (axis, hierInfo)=>hierInfo))
                {
                    // Unlike axis tuples, descriptions are not filtered, and each one reports the
                    // Axis value stored on it.
                    handler.OnAxesInfo(axisInfo.Axis, axisInfo.UniqueName, axisInfo.Properties);
                }
                handler.OnAfterAxesInfo();
            }

            if (handler.ReadAxes)
            {
                handler.OnBeforeAxes();

                for (int axis = 0; axis < AxisTuples.Count; axis++)
                {
                    var axisTuples = AxisTuples[axis];
                    var axisPositionAdjustments = axisTuplePositionAdjustments[axis];

                    for (int y = 0; y < axisTuples.Count; y++)
                    {
                        // Dropped tuples are skipped entirely; kept tuples stay in their order, so
                        // the handler sees them in compacted index order.
                        if (axisPositionAdjustments == null || axisPositionAdjustments[y] != -1)
                        {
                            var tuple = axisTuples[y];
                            for (int dimIndex = 0; dimIndex < tuple.Length; dimIndex++)
                            {
                                var memberInfo = tuple[dimIndex];
                                handler.OnAxes(axis
                                                , dimIndex
                                                , memberInfo.UniqueName
                                                , memberInfo.Caption
                                                , memberInfo.LevelName
                                                , memberInfo.LevelNumber
                                                , memberInfo.DisplayInfo
                                                , memberInfo.Properties);
                            }
                        }
                    }
                }

                handler.OnAfterAxes();
            }

            // Sent every time, even when the handler does not read cell data or both values are
            // null.
            handler.OnFormatInfo(DefaultMeasureFormat, MeasureFormats);

            if (handler.ReadCellData)
            {
                handler.OnBeforeCells();
                // Walks the stored cells directly rather than probing every ordinal; null entries
                // are skipped.
                foreach (var cell in CellData)
                {
                    if (cell != null)
                    {
                        var coord = QueryReaderHandler.GetCoordinatesFromTotalSizes(_axisTotalSizes, cell.CellIndex);

                        bool is_empty = false;
                        int[] nonEmptyCoord = new int[coord.Length];

                        for (int i = 0; i < coord.Length; i++)
                        {
                            int[] adj = axisTuplePositionAdjustments[i];

                            int position = coord[i];
                            int nonEmptyPosition;

                            if (adj == null)
                            {
                                nonEmptyPosition = position;
                            }
                            else
                            {
                                nonEmptyPosition = adj[position];
                                if (nonEmptyPosition == -1)
                                {
                                    // Any coordinate on a dropped position discards the whole
                                    // cell. Such a cell is always empty, because a non-empty cell
                                    // would have marked that position.
                                    is_empty = true;
                                    break;
                                }
                            }

                            nonEmptyCoord[i] = nonEmptyPosition;
                        }

                        if (!is_empty)
                        {
                            var positionOfCell = QueryReaderHandler.GetCellOrdinalFromTotalSizes(nonEmptyAxisTotalSizes, nonEmptyCoord);
                            // Value kinds are checked in a different order from the plain reader:
                            // text, bool, error (a non-zero number or a description), and
                            // otherwise the number, which is sent even when it has no value.
                            if (cell.Text != null)
                            {
                                handler.OnCell(positionOfCell, cell.Text, cell.Properties);
                            }
                            else if (cell.Bool.HasValue)
                            {
                                handler.OnCell(positionOfCell, cell.Bool, cell.Properties);
                            }
                            else if (cell.ErrorNumber != 0 || cell.ErrorDescription != null)
                            {
                                handler.OnCell(positionOfCell, cell.ErrorNumber, cell.ErrorDescription, cell.Properties);
                            }
                            else
                            {
                                handler.OnCell(positionOfCell, cell.Number, cell.FormatString, cell.Properties);
                            }
                        }
                    }
                }

                handler.OnAfterCells();
            }

            handler.OnEnd();
        }

        /// <summary>
        /// Builds the adjustment array with every position marked dropped until ReadAll fills in
        /// the kept ones.
        /// </summary>
        private static int[] CreateEmptyPositionArray(int size)
        {
            int[] array = new int[size];
            for (int i = 0; i < size; ++i)
            {
                array[i] = -1;
            }
            return array;
        }

        private int[] _axisTotalSizes;
        private HashSet<int>[] _axisTuplePositions;
    }
}
