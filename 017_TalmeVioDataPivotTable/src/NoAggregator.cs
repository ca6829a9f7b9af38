/*
 * Reports a field's value only when exactly one convertible value reached it, and otherwise
 * reports null. Push converts each row's field to decimal and keeps the latest value and a count.
 * GetState and the state constructor round-trip the pair as [count, value].
 */
using System;
using NReco.PivotData;

namespace TalmeVio.Data.PivotTable
{
    class NoAggregator : IAggregator
    {
        private decimal value;

        private uint count;

        private string field;

        public NoAggregator(string f)
        {
            field = f;
        }

        public NoAggregator(string f, object state)
            : this(f)
        {
            var arr = state as object[];

            // The state must be the two-element array that GetState produces; anything else is
            // rejected.
            if (arr == null || arr.Length != 2)
            {
                throw new InvalidOperationException("invalid state");
            }

            count = Convert.ToUInt32(arr[0]);
            value = Convert.ToDecimal(arr[1]);
        }

        public void Push(object r, Func<object, string, object> getValue)
        {
            // Decimal.MinValue serves as the marker for "could not convert", so such rows change
            // neither value nor count.
            var val = ConvertHelper.ConvertToDecimal(getValue(r, field), Decimal.MinValue);
            if (val != Decimal.MinValue)
            {
                value = val;
                count++;
            }
        }

        /// <summary>
        /// Only a count of exactly 1 yields a value. With no rows, or with 2 or more, the result is
        /// null.
        /// </summary>
        public object Value { get { return count != 1 ? null : (object)value; } }

        public uint Count { get { return count; } }

        public void Merge(IAggregator aggr)
        {
            var a = aggr as NoAggregator;
            if (a == null)
            {
                throw new ArgumentException("aggr");
            }
            count += a.count;
            // Values are summed while counts add. For example, merging {count 1, value 5} with an
            // empty {0, 0} gives {1, 5}, so Value stays 5.
            value += a.value;
        }

        public object GetState()
        {
            return new object[] { count, value };
        }
    }
}
