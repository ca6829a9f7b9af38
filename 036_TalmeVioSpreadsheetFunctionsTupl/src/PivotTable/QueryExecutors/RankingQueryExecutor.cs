/*
 * Fills a ranking query's results by reading them through a PivotTable cell reader. The connection
 * string gets extra reader options, and the measure and axis come from the hierarchy name fixer.
 * With-members generated for the query's based-on tuple are combined with the caller's. The
 * combined set becomes spreadsheet calculated members sent with the query. Each result key is then
 * overwritten with the reader's value for that key and measure.
 */
namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.PivotTable.QueryExecutors
{
    using System;
    using System.Collections.Generic;
    using TalmeVio.Collections;
    using TalmeVio.Data;
    using TalmeVio.Data.PivotTableInterop.PivotTableHelpers;
    using TalmeVio.SpreadsheetFunctions.Queries;
    using TalmeVio.SpreadsheetFunctions.TupleSetQueries.Common.QueryExecutors;
    using TalmeVio.TupleSets;

    /// <summary>
    /// Executees a ranking query using PivotTable
    /// </summary>
    class RankingQueryExecutor : IPivotTableQueryExecutor
    {
        RankingQuery _query;
        readonly IHierarchyNameFixer hierNameFixer;

        public RankingQueryExecutor(RankingQuery q, IHierarchyNameFixer h)
        {
            hierNameFixer = h ?? throw new ArgumentNullException(nameof(h));
            _query = q;
        }

        public void ExecuteReader(DataEngine de, Connection conn, Dictionary<string, WithMember> withMems, Dictionary<string, CalculatedMember> calcMems)
        {
            var providerName = de.Provider.ToLower();

            string connString = CellReader.GetConnectionStringForConnection(de, conn);
            connString += ";LastMemberFirst=YES" + ";ProviderString=" + providerName + ";DisplayMemberProperties=YES";

            var measures = hierNameFixer.FixNames(conn, _query);

            // The based-on tuple is wrapped as a one-element array so TupleExpression can generate
            // hidden members for its hierarchy.
            string[] basedOnMemsArray = new string[] { _query.BasedOnTuple };
            var texpr = new TupleExpression(de, conn, basedOnMemsArray, TupleExpressionOptions.GeneratedHiddenMembersForHier).GenerateTupleExpression();
            var basedOnMemsWithMemsExprs = texpr.WithMemberExpressions;


            var withMemsTotal = new Dictionary<string, WithMember>();

            // The based-on with-members are combined before the caller's ones.
            WithMember.Combine(withMemsTotal, basedOnMemsWithMemsExprs);
            WithMember.Combine(withMemsTotal, withMems);

            Dictionary<string, string> experimentalCalcs = TwoPassRankingQueryHelpers.GenerateSpreadsheetCalculatedMembers(withMemsTotal, calcMems);

            CellReader reader = new CellReader();
            reader.Execute(connString, experimentalCalcs, _query, measures.Measure, measures.Axis, hierNameFixer);

            // Only keys already in Results are filled, each looked up with the same measure that
            // was passed to the reader.
            foreach (var res in _query.Results)
            {
                var val = reader.GetRankingResult(res.Key, measures.Measure);
                _query.Results[res.Key] = val;
            }
        }
    }
}
