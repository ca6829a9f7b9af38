/*
 * Wraps a sequence of nullable structs and yields only the values that are present, in order.
 */
using System.Collections;
using System.Collections.Generic;

namespace TalmeVio.View.Statistics.Analysis
{
    internal class NonNullValues<T> : IEnumerable<T> where T : struct
    {
        private IEnumerable<T?> _values;

        internal NonNullValues(IEnumerable<T?> values)
        {
            _values = values;
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Lazy: the source is read again on each enumeration; e.g. 1, null, 3 yields 1, 3.
            foreach (T? value in _values)
            {
                if (!value.HasValue)
                {
                    continue;
                }

                yield return value.Value;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
