/*
 * Exposes one value column of an AttributeData as doubles, skipping rows whose cell in that column
 * is null. MoveNext advances past null cells, so Current can read .Value directly. The sequence is
 * therefore shorter than the row count whenever the column has nulls, and row positions are not
 * kept.
 */
using System.Collections;
using System.Collections.Generic;

namespace TalmeVio.View.Statistics.Analysis
{
    public class ColumnViewNonNull : IEnumerable<double>
    {
        private AttributeData _data;
        private int _column;

        public string Column
        {
            get { return _data.ValueColumns[_column].FieldName; }
        }

        public ColumnViewNonNull(AttributeData data, int column)
        {
            _data = data;
            _column = column;
        }
        public ColumnViewNonNull(AttributeData data, string column)
        {
            _data = data;
            // A name that matches no field gives -1 from FindIndex, which the indexers then
            // reject.
            _column = _data.ValueColumns.FindIndex(c => c.FieldName == column);
        }

        public IEnumerator<double> GetEnumerator()
        {
            return new Enumerator(_data, _column);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private class Enumerator : IEnumerator<double>
        {
            private AttributeData _data;
            private int _column;
            private int _row;

            public Enumerator(AttributeData data, int column)
            {
                _data = data;
                _column = column;
                Reset();
            }

            public double Current
            {
                get { return _data.Values[_row][_column].Value; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public void Dispose()
            {
                Reset();
            }

            public bool MoveNext()
            {
                // Advances at least once, then keeps going while the row exists and is null; e.g.
                // column values 1, null, null, 4 yield 1 and then 4.
                do
                {
                    _row += 1;
                }
                while (_row < _data.Values.Count && 
                        !_data.Values[_row][_column].HasValue);

                // Ending past the last row means all remaining rows were null.
                return _row < _data.Values.Count;
            }

            public void Reset()
            {
                _row = -1;
            }
        }
    }
}
