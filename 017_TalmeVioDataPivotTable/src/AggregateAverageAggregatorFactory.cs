using System;
using NReco.PivotData;

namespace TalmeVio.Data.PivotTable
{
    // An avgerage aggregator which uses two different underlying data fields, an non-nul value count and a sim
    // We dont't add the factor - need to have a super-aggregator at the top and known count gets confused with merge.
    // Instead we aggregate count and sum and get the average in Value.
    internal class AggregateAverageAggregator : IAggregator
    {
        decimal total = 0.0M;
        ulong count = 0;

        string countfield = null;
        string sumfield = null;

        public AggregateAverageAggregator(string c, string s)
        {
            countfield = c;
            sumfield = s;
        }

        public AggregateAverageAggregator(string c, string s, object state)
            : this(c, s)
        {
            var _state = state as object[];
            if (_state == null || _state.Length != 2)
                throw new InvalidOperationException("invalid state");
            // State order is count then sum, matching GetState; any other order throws.
            count = Convert.ToUInt64(_state[0]);
            total = Convert.ToDecimal(_state[1]);
        }

        public void Push(object r, Func<object, string, object> getValue)
        {
            // The count field is read even when the sum is missing; a null or unconvertible
            // count also skips the row.
            decimal vc = ConvertHelper.ConvertToDecimal(getValue(r, countfield), decimal.MinValue);
            decimal vs = ConvertHelper.ConvertToDecimal(getValue(r, sumfield), decimal.MinValue);
            // A missing or unconvertible sum skips the whole row, so its count is not added either
            // and the average only covers rows with a sum.
            if (vs != decimal.MinValue && vc != decimal.MinValue)
            {
                total += vs;
                count += (ulong)vc;
            }
        }

        // the value is the average
        public object Value
        {
            // Sums and counts are merged before dividing, so the average stays weighted by row
            // counts: (10 over 2 rows) merged with (30 over 3 rows) gives 40 / 5 = 8, not the mean
            // of 5 and 10.
            get { return count > 0 ? total / count : 0M; }
        }

        public uint Count
        {
            // Narrowing a ulong past uint.MaxValue wraps in the default unchecked context.
            get { return (uint)count; }
        }

        // each query needs to have a single AggregateAverageAggregator at the top, and will show how many non-null rows
        // were counted.
        public void Merge(IAggregator aggr)
        {
            var a = aggr as AggregateAverageAggregator;
            if (a == null)
                throw new ArgumentException("aggr");
            // Merging only accepts another aggregator of this type; counts and sums add, so merge
            // order does not matter.
            count += a.count;
            total += a.total;
        }

        public object GetState()
        {
            return new object[] { count, total };
        }
     }

    public class AggregateAverageAggregatorFactory : IAggregatorFactory
    {
        string cfld;
        string sfld;

        public string CountField
        {
            get { return this.cfld; }
        }

        public string SumField
        {
            get { return this.sfld; }
        }

        public AggregateAverageAggregatorFactory(string countfield, string sumfield)
        {
            this.cfld = countfield;
            this.sfld = sumfield;
        }

        /// <summary>
        /// Each call returns a new aggregator holding no rows, with an average of 0.
        /// </summary>
        public IAggregator Create()
        {
            return new AggregateAverageAggregator(cfld, sfld);
        }

        public IAggregator Create(object state)
        {
            return new AggregateAverageAggregator(cfld, sfld, state);
        }

        /// <summary>
        /// Two factories match when both field names match; this class does not override
        /// GetHashCode.
        /// </summary>
        public override bool Equals(object obj)
        {
            var atlt = obj as AggregateAverageAggregatorFactory;
            if (atlt == null)
                return false;
            return atlt.cfld == cfld && atlt.sfld == sfld;
        }
    }
}
