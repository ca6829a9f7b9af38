/*
 * Tracks two numbers per cell: how many rows were pushed and how many of them had a non-null,
 * non-DBNull value in one field. Value reports the non-null figure while Count reports all rows.
 * Merge sums both, and GetState saves them as a two-element array in count, nonNullCount order.
 * The factory hands its field name to every aggregator it creates.
 */
using System;
using NReco.PivotData;

namespace TalmeVio.Data.PivotTable
{
    internal class CountNonNullAggregator : IAggregator
    {
        uint count = 0;
        uint nonNullCount = 0;
        string field = null;

        public CountNonNullAggregator(string f)
        {
            this.field = f;
        }

        public CountNonNullAggregator(string f, object state)
            : this(f)
        {
            // The array must match GetState's order: element 0 is the row count, element 1 the
            // non-null count.
            var _state = state as object[];
            if (_state == null || _state.Length != 2)
                throw new InvalidOperationException("invalid state");
            this.count = Convert.ToUInt32(_state[0]);
            this.nonNullCount = Convert.ToUInt32(_state[1]);
        }

        public void Push(object r, Func<object, string, object> getValue)
        {
            // Every row is counted before its value is read; for values 5, null and DBNull the
            // result is count 3, nonNullCount 1.
            count++;
            var v = getValue(r, field);
            if (v != null && !(DBNull.Value.Equals(v)))
                nonNullCount++;
        }

        public object Value
        {
            get { return nonNullCount; }
        }

        public uint Count
        {
            get { return count; }
        }

        public void Merge(IAggregator aggr)
        {
            var a = aggr as CountNonNullAggregator;
            // Only a CountNonNullAggregator can be merged; anything else throws.
            if (a == null)
                throw new ArgumentException("aggr");
            count += a.count;
            nonNullCount += a.nonNullCount;
        }

        public object GetState()
        {
            return new object[] { count, nonNullCount };
        }
    }

    public class CountNonNullAggregatorFactory : IAggregatorFactory
    {
        string fld;

        public string Field
        {
            get { return this.fld; }
        }

        public CountNonNullAggregatorFactory(string field)
        {
            this.fld = field;
        }

        public IAggregator Create()
        {
            return new CountNonNullAggregator(fld);
        }

        public IAggregator Create(object state)
        {
            return new CountNonNullAggregator(fld, state);
        }

        public override bool Equals(object obj)
        {
            var atlt = obj as CountNonNullAggregatorFactory;
            if (atlt == null)
                return false;
            return atlt.fld == fld;
        }
    }
}
