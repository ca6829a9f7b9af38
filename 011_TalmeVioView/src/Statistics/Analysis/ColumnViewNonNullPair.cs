/*
 * Exposes the values of one column of an AttributeData, keeping only rows where both that column
 * and a second column are non-null. Two views built with the columns swapped therefore yield
 * aligned sequences of equal length. This is how AttributeDataColumnCombinator pairs them.
 */
using System.Collections;
using System.Collections.Generic;

namespace TalmeVio.View.Statistics.Analysis
{
    public class ColumnViewNonNullPair : IEnumerable<double>
    {
        private AttributeData _data;
        private int _column;
        private int _column2;

        public string Column
        {
            get { return _data.ValueColumns[_column].FieldName; }
        }

        public ColumnViewNonNullPair(AttributeData data, int column, int column2)
        {
            _data = data;
            _column = column;
            _column2 = column2;
        }
        public ColumnViewNonNullPair(AttributeData data, string column, string column2)
        {
            _data = data;
            _column = _data.ValueColumns.FindIndex(c => c.FieldName == column);
            // Each name is looked up separately; one that matches no field gives -1.
            _column2 = _data.ValueColumns.FindIndex(c => c.FieldName == column2);
        }

        public IEnumerator<double> GetEnumerator()
        {
            return new Enumerator(_data, _column, _column2);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private class Enumerator : IEnumerator<double>
        {
            private AttributeData _data;
            private int _column;
            private int _column2;
            private int _row;

            public Enumerator(AttributeData data, int column, int column2)
            {
                _data = data;
                _column = column;
                _column2 = column2;
                Reset();
            }

            public double Current
            {
                // Only the first column is returned; the second column only filters rows.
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
                do
                {
                    _row += 1;
                }
                // A row is skipped when either cell is null; e.g. rows (1,5), (null,6), (3,null),
                // (4,8) yield 1, 4 for this view and 5, 8 for the swapped one.
                while (_row < _data.Values.Count && 
                        (!_data.Values[_row][_column].HasValue || !_data.Values[_row][_column2].HasValue));

                return _row < _data.Values.Count;
            }

            public void Reset()
            {
                _row = -1;
            }
        }
    }
}
