/*
 * Dispatches queries on Qlik connections to Qlik-specific readers. Lookup queries, synchronous or
 * with a batch callback, run through a tabular-report lookup executor and record failures on the
 * query. Tabular lookups are read in slices of at most Settings.TwoPassQueryMaxTupleCount tuples.
 * Cube comments go to the shared static executor along with the workbook. Unlike the PivotTable
 * executor, this one takes no optimiser or name fixer.
 */
namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.Qlik
{
    using System;
    using System.Collections.Generic;
    using TalmeVio.Collections;
    using TalmeVio.Data;
    using TalmeVio.Model;
    using TalmeVio.SpreadsheetFunctions.Queries;
    using TalmeVio.SpreadsheetFunctions.TupleSetQueries.Qlik.QueryExecutors;

    public class QueryExecutor : IQueryExecutor, IAsyncBatchAwareQueryExecutor
    {
        /// <summary>
        /// Used only by the cube comment path.
        /// </summary>
        private readonly Workbook workbook;
        private readonly DataEngine dataEngine;

        public QueryExecutor(Workbook wb, DataEngine de)
        {
            workbook = wb;
            dataEngine = de;
        }

        public void Execute(Connection conn, LookupQuery query, DynamicallyGeneratedMembers dynamicMembers,
                            Dictionary<string, double?> numericResults, Dictionary<string, string> textResults)
        {
            // No callback is passed, so no progress is reported.
            Execute_Impl(conn, query, dynamicMembers, numericResults, textResults, null);
        }
        public void ExecuteAsync(Connection conn, LookupQuery query, DynamicallyGeneratedMembers dynamicMembers,
                                 Dictionary<string, double?> numericResults, Dictionary<string, string> textResults, Action<int, int> onBatchComplete)
        {
            Execute_Impl(conn, query, dynamicMembers, numericResults, textResults, onBatchComplete);
        }
        private void Execute_Impl(Connection conn, LookupQuery query, DynamicallyGeneratedMembers dynamicMembers,
                                  Dictionary<string, double?> numericResults, Dictionary<string, string> textResults, Action<int, int> onBatchComplete)
        {
            try
            {
                // The caller's dictionaries are attached so the reader writes results into them in
                // place.
                var executor = new LookupQueryExecutor(query) { NumericResults = numericResults, TextResults = textResults };
                executor.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers);
                // Fires once, after the whole lookup has been read, with 0 and the number of cell
                // references; a failure skips it.
                onBatchComplete?.Invoke(0, query.CellRefs.Count);
            }
            catch (Exception e)
            {
                // Errors are stored on the query under an empty key instead of being thrown.
                query.SetException("", e);
                return;
            }
        }

        public void Execute(Connection conn, LookupRWQuery query, DynamicallyGeneratedMembers dynamicMembers,
                            Dictionary<string, double?> numericResults, Dictionary<string, string> textResults, Dictionary<string, bool> leafResults)
        {
            throw new NotImplementedException();
        }
        public void Execute(Connection conn, RankingQuery query, DynamicallyGeneratedMembers dynamicMembers)
        {
            throw new NotImplementedException();
        }
        public void Execute(Connection conn, SetQuery query, DynamicallyGeneratedMembers dynamicMembers)
        {
            throw new NotImplementedException();
        }
        public void Execute(Connection conn, MdxSetQuery query, DynamicallyGeneratedMembers dynamicMembers)
        {
            throw new NotImplementedException();
        }
        public void Execute(Connection conn, MdxQuery query, DynamicallyGeneratedMembers dynamicMembers)
        {
            throw new NotImplementedException();
        }
        public void Execute(Connection conn, TimeDataSeriesQuery query, DynamicallyGeneratedMembers dynamicMembers,
                            Dictionary<string, double?[]> seriesResults)
        {
            throw new NotImplementedException();
        }
        public void Execute(Connection conn, MdxDataSeriesQuery query, DynamicallyGeneratedMembers dynamicMembers,
                            Dictionary<string, double?[]> seriesResults)
        {
            throw new NotImplementedException();
        }
        public void Execute(Connection conn, LookupTabularQuery query, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults)
        {
            // One executor serves every slice; MaxTupleCount caps how many tuples each read takes.
            var executor = new LookupTabularQueryExecutor(query)
            { MaxTupleCount = Settings.TwoPassQueryMaxTupleCount };
            // StartIndex steps by the cap: with 250 tuples and a cap of 100, reads start at 0, 100
            // and 200. With no tuples, nothing is read.
            for (var index = 0; index < executor.LookupTabularQuery.Tuples.Count; index += Settings.TwoPassQueryMaxTupleCount)
            {
                executor.StartIndex = index;
                // The same dictionaries are handed over for every slice, so results from all
                // slices accumulate in them.
                executor.NumericResults = numericResults;
                executor.TextResults = textResults;

                // Unlike the lookup path, nothing is caught here, so a failing slice stops the
                // loop and its exception reaches the caller.
                executor.ExecuteReader(dataEngine, conn);
            }
        }
        public void Execute(Connection conn, CubeCommentQuery query, Dictionary<string, Model.CubeComments.CubeComment> commentResults)
        {
            SpreadsheetFunctions.QueryExecutors.CubeCommentQueryExecutor.Execute(dataEngine, workbook, conn, query, commentResults);
        }
    }
}
