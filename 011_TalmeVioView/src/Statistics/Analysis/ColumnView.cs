/*
 * Exposes one value column of an AttributeData as a sequence of doubles, one per row in Values
 * order, with null cells read as double.NaN. The enumerator reads the shared data live on each
 * step, so rows added before the enumeration reaches them are seen.
 */
using System.Collections;
using System.Collections.Generic;

namespace TalmeVio.View.Statistics.Analysis
{
    public class ColumnView : IEnumerable<double>
    {
        private AttributeData _data;
        private int _column;

        public string Column
        {
            get { return _data.ValueColumns[_column].FieldName; }
        }

        public ColumnView(AttributeData data, int column)
        {
            _data = data;
            _column = column;
        }
        public ColumnView(AttributeData data, string column)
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
                // Nulls become NaN, so the number of items always equals the row count.
                get { return _data.Values[_row][_column].GetValueOrDefault(double.NaN); }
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
                _row += 1;
                return _row < _data.Values.Count;
            }

            public void Reset()
            {
                // Starting at -1 lets the first MoveNext land on row 0; Dispose resets to this as
                // well.
                _row = -1;
            }
        }
    }
}
