using System;

using System.Linq;
using TalmeVio;
using TalmeVio.Collections;
using System.Collections.Generic;
using NReco.PivotData;
using TalmeVio.Data.PivotTable.QueryExecution;

namespace TalmeVio.Data.PivotTable.DataAccess
{
    /// <summary>
    /// Maps a 2-d query to the underlying cube.  A thin wrapper around the pivotdata object.
    /// </summary>
    internal class PivotDataView
    {
        public IPivotData _pd;
        public object[] _where;
        private CellsetDefinition _cs;
        private int[] _indexmap;

        /// <summary>
        /// When cs or its Axes is null no index map is built, so only the object[] indexer can be
        /// used on such a view.
        /// </summary>
        internal PivotDataView(IPivotData pd, object[] where, CellsetDefinition cs)
        {
            _pd = pd;
            _where = where;
            _cs = cs;

            // Create index mapping
            if (_cs != null && _cs.Axes != null)
            {
                List<int> indexmap = new List<int>();

                // Indexmap is union of all hierarchies in tuples within each axis (due to WHERE clause) of report
                // Note - depends on the columns, rows, pages, chapters ordering of the AxisScope enum
                foreach (var axis in _cs.Axes)
                    foreach (var d in axis.Dimensions)
                        indexmap.Add(Array.IndexOf(_pd.Dimensions, d.UniqueName));
                // One entry per axis dimension in axis order; -1 marks a dimension absent from the
                // pivot data, and Get leaves that tuple slot at its WHERE value.
                _indexmap = indexmap.ToArray();
            }
        }

        /// <summary>
        /// coords holds one tuple position per axis, in the same order as _cs.Axes; idx walks
        /// _indexmap across axes, so the tuple lengths must match each axis's Dimensions count.
        /// </summary>
        public IAggregator Get(int[] coords, out object[] tuple)
        {
            // The WHERE values are copied rather than written in place, so fixed slicer members
            // persist across calls and only axis members are overlaid.
            tuple = new object[_where.Length];
            Array.Copy(_where, tuple, _where.Length);
            int idx = 0;
            for (int axes = 0; axes < coords.Length; axes++)
            {
                var axisTuple = _cs.Axes[axes].Tuples[coords[axes]];
                for (int tp = 0; tp < axisTuple.Length; tp++)
                {
                    if (_indexmap[idx] > -1)
                        tuple[_indexmap[idx]] = axisTuple[tp];
                    idx++;
                }
            }

            return _pd[tuple];
        }

        public IAggregator this[int[] coords]
        {
            get
            {
                object[] tuple;
                return Get(coords, out tuple);
            }
        }

        public IAggregator this[object[] cell]
        {
            get
            {
                // next line needed since where[i] could be NReco.PivotData.Key.Empty or null (from a WHERE clause)
                // we only want overwrite with non null values from cell
                object[] dimensions = new object[_where.Length];
                Array.Copy(_where, dimensions, _where.Length);
                for (int i = 0; i < cell.Length; ++i)
                    if (cell[i] != null)
                        dimensions[i] = cell[i];

                return _pd[dimensions];
            }
        }
    }
}
