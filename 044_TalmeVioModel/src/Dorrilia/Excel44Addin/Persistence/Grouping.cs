using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Model.Dorrilia.Excel44Addin.Persistence
{
    /// <summary>
    /// Default implementation of <see cref="IGrouping{TKey, TValue}"/>.
    /// </summary>
    /// <typeparam name="TKey">The type of the key of the grouping.</typeparam>
    /// <typeparam name="TValue">The type of the values in the grouping.</typeparam>
    public class Grouping<TKey, TValue> : IGrouping<TKey, TValue>
    {
        /// <summary>
        /// Held by reference and enumerated lazily, so a deferred query is re-run on every
        /// enumeration.
        /// </summary>
        private IEnumerable<TValue> values;

        public TKey Key { get; private set; }

        /// <summary>
        /// Values are not copied or null-checked; a null sequence fails only when enumerated.
        /// </summary>
        public Grouping(TKey key, IEnumerable<TValue> values)
        {
            Key = key;
            this.values = values;
        }

        /// <summary>
        /// Defers to the underlying enumerable.
        /// </summary>
        public IEnumerator<TValue> GetEnumerator()
        {
            return values.GetEnumerator();
        }

        /// <summary>
        /// Defers to the underlying enumerable.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
