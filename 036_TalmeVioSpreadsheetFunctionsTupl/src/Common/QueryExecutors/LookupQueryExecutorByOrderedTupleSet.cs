/*
 * Locates results by grid position alone. Each (column, row) point owns one lazily created list of
 * cell refs, and data cells find their refs by the same point.
 */
using System.Collections.Generic;
using System.Drawing;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.Common.QueryExecutors
{
    internal abstract class LookupQueryExecutorByOrderedTupleSet : LookupQueryExecutorByTupleSet
    {
        public LookupQueryExecutorByOrderedTupleSet(LookupQuery query)
            : base(query)
        {
            _cellRefResultLocations = new Dictionary<Point, List<string>>();
        }

        #region Results map

        private Dictionary<Point, List<string>> _cellRefResultLocations;

        /// <summary>
        /// Keyed only by position; rowTup plays no part. Repeated calls for a point return the same
        /// list, so callers append to it.
        /// </summary>
        protected override List<string> GetCellRefsForTuple(int colIdx, int rowIdx, string[] rowTup)
        {
            var pt = new Point(colIdx, rowIdx);
            if (!_cellRefResultLocations.TryGetValue(pt, out var lst))
            {
                lst = new List<string>();
                _cellRefResultLocations[pt] = lst;
            }
            return lst;
        }

        #endregion

        /// <summary>
        /// Returns false when no tuple registered that point.
        /// </summary>
        protected override bool GetCellRefsForDataCell(Point pt, out List<string> cellRefs)
        {
            return _cellRefResultLocations.TryGetValue(pt, out cellRefs);
        }
    }
}
