/*
 * Replays a cellset to a QueryReaderHandler as a fixed sequence of callbacks: begin, axis
 * descriptions, axis tuple members, format information and cells, then end. Each of the three
 * middle sections runs only when the handler's matching Read flag is set, and each is bracketed by
 * its own Before and After calls.
 */
using System;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.MultidimensionalQuery
{
    public class CellsetReader<TMember, TKey>
        where TMember : IMember<TKey>
        where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// Internal, so readers are built inside the assembly around a cellset that is already
        /// filled.
        /// </summary>
        internal CellsetReader(Cellset<TMember, TKey> cellset, QueryReaderHandler handler)
        {
            _cellset = cellset;
            _handler = handler;
        }

        public void ReadAll()
        {
            _handler.OnBegin();

            if (_handler.ReadAxesInfo)
            {
                _handler.OnBeforeAxesInfo();
                // The axis number passed is the index in AxisInfos, not the Axis value stored on
                // the description.
                for (int axis = 0; axis < _cellset.AxisInfos.Count; axis++)
                {
                    foreach (var axisInfo in _cellset.AxisInfos[axis])
                    {
                        _handler.OnAxesInfo(axis
                                        , axisInfo.UniqueName
                                        , axisInfo.Properties);
                    }
                }
                _handler.OnAfterAxesInfo();
            }

            if (_handler.ReadAxes)
            {
                _handler.OnBeforeAxes();
                for (int axis = 0; axis < _cellset.AxisTuples.Count; axis++)
                {
                    var axisTuples = _cellset.AxisTuples[axis];
                    // Members are sent tuple by tuple in axis order, each with its position within
                    // the tuple, so the handler can rebuild tuples from consecutive calls.
                    for (int y = 0; y < axisTuples.Count; y++)
                    {
                        var tuple = axisTuples[y];
                        for (int dimIndex = 0; dimIndex < tuple.Length; dimIndex++)
                        {
                            var memberInfo = tuple[dimIndex];
                                _handler.OnAxes(axis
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
                _handler.OnAfterAxes();
            }

            if (_handler.ReadCellData)
            {
                var defaultMeasureFormat = _cellset.DefaultMeasureFormat;

                var measureFormats = _cellset.MeasureFormats;

                // Format information is sent only together with cell data, and only when at least
                // one of the two values is present.
                if (defaultMeasureFormat != null || measureFormats != null)
                {
                    _handler.OnFormatInfo(defaultMeasureFormat, measureFormats);
                }

                var cellCount = QueryReaderHandler.GetCellCountFromAxisSizes(_cellset.AxesSizes);
                _handler.OnBeforeCells();
                // Every ordinal up to the full cell count is probed; unset positions return null
                // and are skipped.
                for (int positionOfCell = 0; positionOfCell < cellCount; positionOfCell++)
                {
                    var cell = _cellset.GetCellData(positionOfCell);
                    if(cell != null)
                    {
                        // A cell is reported by the first value kind it has, checked as number,
                        // text, bool, then error; a cell with none of these produces no callback.
                        // The ordinal passed is the cell's own CellIndex rather than the loop
                        // position.
                        if (cell.Number.HasValue)
                        {
                            _handler.OnCell(cell.CellIndex, cell.Number, cell.FormatString, cell.Properties);
                        }
                        else if (cell.Text != null)
                        {
                            _handler.OnCell(cell.CellIndex, cell.Text, cell.Properties);
                        }
                        else if (cell.Bool.HasValue)
                        {
                            _handler.OnCell(cell.CellIndex, cell.Bool, cell.Properties);
                        }
                        else if (cell.ErrorDescription != null)
                        {
                            _handler.OnCell(cell.CellIndex, cell.ErrorNumber, cell.ErrorDescription, cell.Properties);
                        }
                    }
                }
                _handler.OnAfterCells();
            }

            _handler.OnEnd();
        }

        private Cellset<TMember, TKey> _cellset;
        private QueryReaderHandler _handler;
    }
}
