/*
 * Extends Report to keep the report it came from, with calculated members keyed by TKey, a lookup
 * from unique-name strings to those keys, and filter members.
 */
using System.Collections.Generic;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.MultidimensionalQuery
{
    public class TupleQuery<TKey> : Report
    {
        public TupleQuery(Report originalQuery)
        {
            OriginalQuery = originalQuery;
        }
        
        public Report OriginalQuery { get; private set; }
        
        /// <summary>
        /// Setters are internal, so only code in this assembly fills these; until then they are
        /// null.
        /// </summary>
        public IReadOnlyDictionary<TKey, CalculatedMember> NativeCalculations { get; internal set; }
        public Dictionary<string, TKey> NativeCalculationUniqueNames { get; internal set; }
        public List<CalculatedMember> NativeFilters { get; internal set; }
    }
}
