/*
 * Filters a set's members in memory. Each member's caption, taken from the first hierarchy's
 * metadata, is matched against the search text with the wildcard predicate and case sensitivity
 * chosen by the Search definition.
 */
using TalmeVio.Data.ReportDefinition;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Data.PivotTable.QueryExecution
{
    using static TalmeVio.Data.PivotTable.DataAccessor;
    internal class SearchProcessor : ISetFunctionProcessor
    {
        string[] _hierarchies;
        Search _search;
        DataAccessor.PivotMetadata _md;

        internal SearchProcessor(string[] hierarchies, Search search, DataAccessor.PivotMetadata md)
        {
            _hierarchies = hierarchies;
            _search = search;
            _md = md;
        }

        public IEnumerable<object> Process(IEnumerable<object> members)
        {
            HierarchyMetadata meta = _md.HierarchyMetadata[_hierarchies[0]];
            string txt = _search.Text.Value;
            var caseSens = WildcardHelper.GetCaseSensitivity(_search.CaseSensitivity);
            var pred = WildcardHelper.GetPredicate(_search.SearchStringType);

            // Where is lazy, so the predicate runs only as the caller enumerates the result.
            return members.Where(mem => pred(meta.ToCap(mem), txt, caseSens));
        }

        public IEnumerable<object[]> Process(IEnumerable<object[]> tuples)
        {
            throw new NotImplementedException();
        }
    }
}
