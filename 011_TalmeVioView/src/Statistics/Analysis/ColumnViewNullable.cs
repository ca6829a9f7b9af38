/*
 * Exposes one value column of an AttributeData as nullable doubles, one item per row in Values
 * order, with null cells passed through as null. Unlike ColumnView it does no NaN substitution,
 * and unlike the non-null views it never skips rows, so item i always belongs to row i.
 */
using System.Collections;
using System.Collections.Generic;

namespace TalmeVio.View.Statistics.Analysis
{
    public class ColumnViewNullable : IEnumerable<double?>
    {
        private AttributeData _data;
        private int _column;

        public string Column
        {
            get { return _data.ValueColumns[_column].FieldName; }
        }

        public ColumnViewNullable(AttributeData data, int column)
        {
            _data = data;
            _column = column;
        }
        public ColumnViewNullable(AttributeData data, string column)
        {
            _data = data;
            // A name that matches no field gives -1 from FindIndex, which the indexers then
            // reject.
            _column = _data.ValueColumns.FindIndex(c => c.FieldName == column);
        }

        public IEnumerator<double?> GetEnumerator()
        {
            return new Enumerator(_data, _column);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private class Enumerator : IEnumerator<double?>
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

            public double? Current
            {
                get { return _data.Values[_row][_column]; }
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
                // Each call moves exactly one row, so an empty Values ends the sequence at once.
                _row += 1;
                return _row < _data.Values.Count;
            }

            public void Reset()
            {
                // Set to -1 so the first MoveNext lands on row 0.
                _row = -1;
            }
        }
    }
}
