/*
 * Wraps a query handler so that each axis can be paged. Axis info passes through while the number
 * of axes is counted. During the axes, tuples are numbered per axis, and only members of tuples
 * inside that axis's pager range are forwarded. Cells are decoded from full-result coordinates,
 * dropped if any coordinate is outside its range, and renumbered within the page window. Calls
 * must come in order: OnBeforeAxesInfo, OnAxesInfo, OnBeforeAxes, OnAxes, OnAfterAxes, then the
 * cells, since each stage builds state the next one reads. Pagers must be filled before
 * OnBeforeAxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data.ReportDefinition;
using Tuple = System.Tuple;

namespace TalmeVio.Data.Access
{
    public class PagingQueryReaderHandler : QueryReaderHandler
    {
        private QueryReaderHandler _originalHandler;

        /// <summary>
        /// Per axis, the number of tuples seen in the full result and the number forwarded to the
        /// wrapped handler.
        /// </summary>
        private List<int> _axisTotalSizes;
        private List<int> _axisPagedSizes;

        public PagingQueryReaderHandler(QueryReaderHandler originalHandler)
        {
            _originalHandler = originalHandler;
            Pagers = new Dictionary<Axes, PagingBase>();
        }

        public Dictionary<Axes, PagingBase> Pagers { get; private set; }

        public override bool ReadAxesInfo
        {
            get
            {
                return _originalHandler.ReadAxesInfo;
            }
        }

        public override bool ReadAxes
        {
            get
            {
                return _originalHandler.ReadAxes;
            }
        }

        public override bool ReadAxesFilters
        {
            get
            {
                return _originalHandler.ReadAxesFilters;
            }
        }

        public override bool ReadCellData
        {
            get
            {
                return _originalHandler.ReadCellData;
            }
        }

        public override void OnBegin()
        {
            _originalHandler.OnBegin();
        }

        public override void OnBeforeAxesInfo()
        {
            _axisTotalSizes = new List<int>();

            _originalHandler.OnBeforeAxesInfo();
        }

        public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
        {
            // Grows the list with zeros until index Axis exists; e.g. info for axis 1 on an empty
            // list adds two entries, and repeat calls for an axis add nothing.
            while (Axis >= _axisTotalSizes.Count)
            {
                _axisTotalSizes.Add(0);
            }
            _originalHandler.OnAxesInfo(Axis, UniqueName, Properties);
        }

        public override void OnAfterAxesInfo()
        {
            _originalHandler.OnAfterAxesInfo();
        }

        public override void OnBeforeAxes()
        {
            _axisPagedSizes = new List<int>();
            _fromToIndexes = new List<Tuple<int, int>>();
            // Builds an inclusive range of tuple indexes for each axis: a pager at position 10
            // with size 5 gives 10 to 14, and a missing or null pager gives 0 to int.MaxValue, the
            // whole axis.
            for (int axis = 0; axis < _axisTotalSizes.Count; axis++)
            {
                Axes ax = Axis.GetAxisEnum(axis);
                _axisPagedSizes.Add(0);
                PagingBase paging;
                if (Pagers.TryGetValue(ax, out paging) && paging != null)
                {
                    _fromToIndexes.Add(Tuple.Create(paging.Position, paging.Position + paging.PageSize.Value - 1));
                }
                else
                {
                    _fromToIndexes.Add(Tuple.Create(0, int.MaxValue));
                }
            }
            _originalHandler.OnBeforeAxes();
        }

        public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
        {
            // DimensionIndex 0 starts a new tuple, so it takes the count before the increment;
            // later dimensions belong to the tuple just counted, so they take count minus one.
            // E.g. count 3 with dimension 0 gives index 3 and count 4, then dimension 1 gives 4 -
            // 1 = 3.
            int memberIndex = _axisTotalSizes[Axis];
            if (DimensionIndex == 0)
            {
                _axisTotalSizes[Axis]++;
            }
            else
            {
                memberIndex--;
            }

            Tuple<int, int> range = _fromToIndexes[Axis];
            if (memberIndex >= range.Item1 && memberIndex <= range.Item2)
            {
                // Only a tuple's first member adds to the paged size, so each forwarded tuple is
                // counted once.
                if (DimensionIndex == 0)
                {
                    _axisPagedSizes[Axis]++;
                }
                _originalHandler.OnAxes(Axis, DimensionIndex, UniqueName, Caption, LevelName, LevelNumber, DisplayInfo, Properties);
            }
        }

        public override void OnAfterAxes()
        {
            // The full sizes decode incoming cell ordinals and the paged sizes encode the
            // renumbered ones in EmitCell.
            _totalSizes = QueryReaderHandler.GetTotalSizes(_axisTotalSizes.ToArray());
            _emmitedTotalSizes = QueryReaderHandler.GetTotalSizes(_axisPagedSizes.ToArray());
            _originalHandler.OnAfterAxes();
        }

        private int[] _totalSizes;
        private int[] _emmitedTotalSizes;

        private List<Tuple<int, int>> _fromToIndexes;

        /// <summary>
        /// Decodes cellIdx into one coordinate per axis using the full sizes. It returns false if
        /// any coordinate is outside its axis range. Otherwise it shifts each coordinate by its
        /// range start and re-encodes the ordinal against the paged sizes, writing it back through
        /// ref. E.g. with columns paged 10 to 14, a cell at column 12, row 3 becomes column 2, row
        /// 3.
        /// </summary>
        private bool EmitCell(ref int cellIdx)
        {
            int[] coords = QueryReaderHandler.GetCoordinatesFromTotalSizes(_totalSizes, cellIdx);
            int[] newCoords = new int[coords.Length];
            for (int axis = 0; axis < coords.Length; axis++)
            {
                int coord = coords[axis];
                Tuple<int, int> range = _fromToIndexes[axis];
                if (coord >= range.Item1 && coord <= range.Item2)
                {
                    newCoords[axis] = coord - range.Item1;
                }
                else
                {
                    return false;
                }
            }

            cellIdx = QueryReaderHandler.GetCellOrdinalFromTotalSizes(_emmitedTotalSizes, newCoords);

            return true;
        }

        public override void OnBeforeCells()
        {
            _originalHandler.OnBeforeCells();
        }

        /// <summary>
        /// Each OnCell overload forwards only cells inside the page, with the renumbered index.
        /// </summary>
        public override void OnCell(int CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties)
        {
            if (EmitCell(ref CellIndex))
            {
                _originalHandler.OnCell(CellIndex, Value, FormatString, Properties);
            }
        }

        public override void OnCell(int CellIndex, string Text, OrderedDictionary<string, string> Properties)
        {
            if (EmitCell(ref CellIndex))
            {
                _originalHandler.OnCell(CellIndex, Text, Properties);
            }
        }

        public override void OnCell(int CellIndex, bool? Value, OrderedDictionary<string, string> Properties)
        {
            if (EmitCell(ref CellIndex))
            {
                _originalHandler.OnCell(CellIndex, Value, Properties);
            }
        }

        public override void OnCell(int CellIndex, long ErrorNumber, string ErrorDescription, OrderedDictionary<string, string> Properties)
        {
            if (EmitCell(ref CellIndex))
            {
                _originalHandler.OnCell(CellIndex, ErrorNumber, ErrorDescription, Properties);
            }
        }

        public override void OnAfterCells()
        {
            _originalHandler.OnAfterCells();
        }

        public override void OnEnd()
        {
            _originalHandler.OnEnd();
        }
    }

}
