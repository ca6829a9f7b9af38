/*
 * Enumerates each unordered pair of value columns of one AttributeData and wraps the pair in two
 * column views, one per direction. GetValueIndexes yields the index pairs, and the private
 * GetColumns turns each pair into views through a factory, lazily as the sequence is read.
 */
using System;
using System.Collections.Generic;

namespace TalmeVio.View.Statistics.Analysis
{
    internal class AttributeDataColumnCombinator
    {
        private AttributeData _data;

        public AttributeDataColumnCombinator(AttributeData data)
        {
            _data = data;
        }


        public IEnumerable<Tuple<ColumnView, ColumnView>> GetColumns()
        {
            return GetColumns<ColumnView>((col, other) => new ColumnView(_data, col));
        }
        public IEnumerable<Tuple<ColumnViewNonNull, ColumnViewNonNull>> GetNonNullColumns()
        {
            return GetColumns<ColumnViewNonNull>((col, other) => new ColumnViewNonNull(_data, col));
        }
        public IEnumerable<Tuple<ColumnViewNonNullPair, ColumnViewNonNullPair>> GetNonNullPairColumns()
        {
            return GetColumns<ColumnViewNonNullPair>((col, other) => new ColumnViewNonNullPair(_data, col, other));
        }

        public IEnumerable<Tuple<int, int>> GetValueIndexes()
        {
            // For n columns this yields n(n-1)/2 pairs with first < second; 3 columns give (0,1),
            // (0,2), (1,2), and fewer than 2 columns give none.
            for (int first = 0; first < _data.ValueColumns.Count - 1; first += 1)
            {
                for (int second = first + 1; second < _data.ValueColumns.Count; second += 1)
                {
                    yield return Tuple.Create(first, second);
                }
            }
        }

        private IEnumerable<Tuple<TColumn, TColumn>> GetColumns<TColumn>(Func<int, int, TColumn> makeColumn)
        {
            foreach (var indexes in GetValueIndexes())
            {
                var c1 = makeColumn(indexes.Item1, indexes.Item2);
                // Swapping the arguments gives the second view its partner too, which
                // ColumnViewNonNullPair uses to skip rows that are null in either column.
                var c2 = makeColumn(indexes.Item2, indexes.Item1);

                yield return Tuple.Create(c1, c2);
            }
        }
    }
}
