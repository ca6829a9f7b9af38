/*
 * Runs a list of by-dimension lookup queries one after another on the connection fixed at
 * construction. Each query gets a fresh QueryExecutor and an empty DynamicallyGeneratedMembers,
 * and all of them share the caller's numeric and text result dictionaries.
 */
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.SpreadsheetFunctions.AnalysisServices.Queries;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.QueryExecutors
{
    public class FreeStyleReportExecutor
    {
        private readonly Model.Workbook _wb;
        private readonly DataEngine _de;
        private readonly Connection _conn;

        private readonly IHierarchyNameFixer _hierNameFixer;

        public FreeStyleReportExecutor(Model.Workbook wb, DataEngine de, Connection conn, IHierarchyNameFixer hierNameFixer)
        {
            this._wb = wb;
            this._de = de;
            this._conn = conn;

            this._hierNameFixer = hierNameFixer;
        }

        public void Execute(List<LookupQueryByDimension> queries, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults)
        {
            foreach (var query in queries)
            {
                // With empty dynamic members no WITH or calculated members are sent, and the
                // lookup overload used passes no batch callback.
                var executor = new QueryExecutor(_wb, _de, _hierNameFixer);
                executor.Execute(_conn, query, new DynamicallyGeneratedMembers(), numericResults, textResults);
            }
        }
    }
}
