using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Collections
{
    /// <summary>
    /// Values keyed by row or column number (for example row heights) that move with the rows or
    /// columns as they are inserted and deleted, like ShiftableGrid does for cells.
    /// </summary>
    public class ShiftableList<T> : SortedList<int, T> where T : class, ICopyClass<T>
    {
        /// <summary>
        /// Makes room for the positions from..to: later entries move down by their number. When
        /// the handling copies the values before, each new position gets a copy of the entry
        /// just before from.
        /// </summary>
        public void Insert(int from, int to, InsertedValueHandling valueHandling)
        {
            int n = to - from + 1;
            Move(Keys.Where(k => k >= from).ToList(), n);
            bool copiesBefore = valueHandling == InsertedValueHandling.UseBeforeValues
                || valueHandling == InsertedValueHandling.FormatFromPrevious
                || valueHandling == InsertedValueHandling.AllFormatting;
            if (copiesBefore && from > 0 && TryGetValue(from - 1, out T before))
            {
                for (int i = from; i <= to; i++)
                    this[i] = before.GetCopy();
            }
        }

        /// <summary>
        /// Removes the positions from..to; later entries move up to close the gap.
        /// </summary>
        public void Delete(int from, int to)
        {
            int n = to - from + 1;
            foreach (int k in Keys.Where(k => k >= from && k <= to).ToList())
                Remove(k);
            Move(Keys.Where(k => k > to).ToList(), -n);
        }

        private void Move(List<int> keys, int by)
        {
            var moved = keys.Select(k => new KeyValuePair<int, T>(k + by, this[k])).ToList();
            foreach (int k in keys)
                Remove(k);
            foreach (var kvp in moved)
                this[kvp.Key] = kvp.Value;
        }
    }
}
