/*
 * Counts non-null entries by adding up a pre-counted field, but only for rows where that field
 * holds neither null nor DBNull. Aggregators merge by summing their totals and persist through a
 * one-element state array that the state constructor reads back. The factory passes its single
 * field name to each aggregator it creates and compares equal to another factory with the same
 * field.
 */
using System;
using NReco.PivotData;

namespace TalmeVio.Data.PivotTable
{
    internal class AggregateCountNonNullAggregator : IAggregator
    {
        ulong count = 0;

        string countfield = null;

        public AggregateCountNonNullAggregator(string c)
        {
            countfield = c;
        }

        public AggregateCountNonNullAggregator(string c, object state)
            : this(c)
        {
            // Expects exactly the one-element array produced by GetState; any other shape throws.
            var _state = state as object[];
            if (_state == null || _state.Length != 1)
                throw new InvalidOperationException("invalid state");
            count = Convert.ToUInt64(_state[0]);
        }

        public void Push(object r, Func<object, string, object> getValue)
        {
            object v = getValue(r, countfield);
            // Rows holding null or DBNull skip conversion entirely, so they add nothing to the
            // total.
            if (v != null && !(System.DBNull.Value.Equals(v)))
            {
                // A non-null value that does not convert adds nothing.
                ulong vc = (ulong)ConvertHelper.ConvertToDecimal(v, 0M);
                // The cast truncates toward zero, so a value of 3.5 adds 3.
                count += vc;
            }
        }

        public object Value
        {
            get { return count; }
        }

        public uint Count
        {
            get { return (uint)count; }
        }

        public void Merge(IAggregator aggr)
        {
            var a = aggr as AggregateCountNonNullAggregator;
            // Merging a different aggregator type throws instead of mixing counts.
            if (a == null)
                throw new ArgumentException("aggr");
            count += a.count;
        }

        public object GetState()
        {
            return new object[] { count };
        }
     }

    public class AggregateCountNonNullAggregatorFactory : IAggregatorFactory
    {
        string cfld;

        public string CountField
        {
            get { return this.cfld; }
        }

        public AggregateCountNonNullAggregatorFactory(string countfield)
        {
            this.cfld = countfield;
        }

        public IAggregator Create()
        {
            return new AggregateCountNonNullAggregator(cfld);
        }

        public IAggregator Create(object state)
        {
            return new AggregateCountNonNullAggregator(cfld, state);
        }

        public override bool Equals(object obj)
        {
            var atlt = obj as AggregateCountNonNullAggregatorFactory;
            if (atlt == null)
                return false;
            return atlt.cfld == cfld;
        }
    }
}
