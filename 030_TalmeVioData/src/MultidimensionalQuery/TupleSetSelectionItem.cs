using System.Collections.Generic;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.MultidimensionalQuery
{
    public class TupleSetSelectionItem<TKey> : SelectionItem
    {
        public TupleSetSelectionItem()
        {

        }
        public TupleSetSelectionItem(string[] dimensionality, HashSet<TKey[]> keys)
        {
            Dimensionality = dimensionality;
            TupleKeys = keys;
        }

        public string[] Dimensionality { get; set; }
        /// <summary>
        /// Arrays are hashed by reference unless the set has its own comparer, so two arrays with
        /// equal contents are both kept.
        /// </summary>
        public HashSet<TKey[]> TupleKeys { get; set; }
        public HashSet<TKey>[] DrilledKeys { get; set; }
    }
}
