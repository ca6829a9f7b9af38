/*
 * Totals a pre-counted field over pivot rows: each pushed row adds its count value, partial
 * results combine through Merge, and GetState with the state constructor round-trips the total as
 * a one-element array. The factory carries its field name into every aggregator it creates.
 */
using System;
using NReco.PivotData;

namespace TalmeVio.Data.PivotTable
{
    internal class AggregateCountAggregator : IAggregator
    {
        ulong count = 0;

        string countfield = null;

        public AggregateCountAggregator(string c)
        {
            countfield = c;
        }

        /// <summary>
        /// Rebuilds an aggregator from GetState output; anything other than a one-element object
        /// array throws.
        /// </summary>
        public AggregateCountAggregator(string c, object state)
            : this(c)
        {
            var _state = state as object[];
            if (_state == null || _state.Length != 1)
                throw new InvalidOperationException("invalid state");
            count = Convert.ToUInt64(_state[0]);
        }

        public void Push(object r, Func<object, string, object> getValue)
        {
            // The value passes through ConvertHelper with 0M as the fallback, and the
            // decimal-to-ulong cast truncates toward zero, so a value of 2.9 adds 2.
            ulong vc = (ulong)ConvertHelper.ConvertToDecimal(getValue(r, countfield), 0M);
            count += vc;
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
            // Only another aggregator of the same type can be merged; any other kind throws.
            var a = aggr as AggregateCountAggregator;
            if (a == null)
                throw new ArgumentException("aggr");
            count += a.count;
        }

        public object GetState()
        {
            return new object[] { count };
        }
     }

    public class AggregateCountAggregatorFactory : IAggregatorFactory
    {
        string cfld;

        public string CountField
        {
            get { return this.cfld; }
        }

        public AggregateCountAggregatorFactory(string countfield)
        {
            this.cfld = countfield;
        }

        public IAggregator Create()
        {
            return new AggregateCountAggregator(cfld);
        }

        public IAggregator Create(object state)
        {
            return new AggregateCountAggregator(cfld, state);
        }

        /// <summary>
        /// Two factories compare equal when they name the same count field.
        /// </summary>
        public override bool Equals(object obj)
        {
            var atlt = obj as AggregateCountAggregatorFactory;
            if (atlt == null)
                return false;
            return atlt.cfld == cfld;
        }
    }
}
