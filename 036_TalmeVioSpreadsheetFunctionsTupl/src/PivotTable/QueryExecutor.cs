/*
 * Routes each query kind from a PivotTable-style connection to a dedicated reader and records
 * failures on the query itself. Lookup, ranking and MDX data series queries each build a fresh
 * executor. Each executor gets the data engine, the connection, and the with-members and
 * calculated members from DynamicallyGeneratedMembers. It then writes into the caller's result
 * dictionaries or the query's own results. Cube comment queries go to a shared static executor
 * that also takes the workbook.
 */
namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.PivotTable
{
    using System;
    using System.Collections.Generic;
    using TalmeVio.Collections;
    using TalmeVio.Data;
    using TalmeVio.Data.TabularDefinition;
    using TalmeVio.Model;
    using TalmeVio.SpreadsheetFunctions.Queries;
    using TalmeVio.SpreadsheetFunctions.TupleSetQueries.PivotTable.QueryExecutors;

    public class QueryExecutor : IQueryExecutor, IAsyncBatchAwareQueryExecutor
    {
        /// <summary>
        /// Used only to pass the workbook to the cube comment executor.
        /// </summary>
        private readonly Workbook workbook;
        private readonly DataEngine dataEngine;
        /// <summary>
        /// Handed only to the ranking executor, which derives the query's measure and axis from it.
        /// </summary>
        private readonly IHierarchyNameFixer hierNameFixer;
        public QueryExecutor(Workbook wb, DataEngine de, IHierarchyNameFixer hierNameFixer)
        {
            this.workbook = wb;
            this.dataEngine = de;
            this.hierNameFixer = hierNameFixer;
        }
        public void Execute(Connection conn, LookupQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults)
        {
            // Passes no callback, so the synchronous path reports no progress.
            Execute_Impl(conn, query, dynamicMembers, numericResults, textResults, null);
        }
        public void ExecuteAsync(Connection conn, LookupQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults, Action<int, int> onBatchComplete)
        {
            // Runs the same code as the synchronous call, but the callback fires only once, after
            // the whole lookup has been read.
            Execute_Impl(conn, query, dynamicMembers, numericResults, textResults, onBatchComplete);
        }
        private void Execute_Impl(Connection conn, LookupQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults, Action<int, int> onBatchComplete)
        {
            try
            {
                // A new executor per call, with the caller's dictionaries attached so the reader
                // fills them in place.
                var executor = new LookupQueryExecutor(query) { NumericResults = numericResults, TextResults = textResults };
                executor.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers);
                // Invoked with 0 and the query's cell reference count after the reader returns; if
                // the reader throws, control jumps to the catch and this is skipped.
                onBatchComplete?.Invoke(0, query.CellRefs.Count);
            }
            catch (Exception e)
            {
                // Failures are stored on the query under an empty key instead of propagating, so
                // callers must inspect the query for errors.
                query.SetException("", e);
                return;
            }
        }
        public void Execute(Connection conn, LookupRWQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults, Dictionary<string, bool> leafResults)
        {
            throw new NotImplementedException();
        }
        public void Execute(Connection conn, TimeDataSeriesQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?[]> seriesResults)
        {
            throw new NotImplementedException();
        }
        public void Execute(Connection conn, RankingQuery query, DynamicallyGeneratedMembers dynamicMembers)
        {
            try
            {
                // The ranking executor writes its values straight into the query's Results, so no
                // result dictionary is passed.
                var executor = new RankingQueryExecutor(query, hierNameFixer);
                executor.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers);
            }
            catch (Exception e)
            {
                query.SetException("", e);
                return;
            }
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
        public void Execute(Connection conn, MdxDataSeriesQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?[]> seriesResults)
        {
            try
            {
                // Results must already hold one key per wanted series; each value is replaced with
                // an array read back from the server.
                var executor = new MdxDataSeriesQueryExecutor(query) { Results = seriesResults };
                executor.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers);
            }
            catch (Exception e)
            {
                query.SetException("", e);
                return;
            }
        }
        public void Execute(Connection conn, LookupTabularQuery query, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults)
        {
            throw new NotImplementedException();
        }
        public void Execute(Connection conn, CubeCommentQuery query, Dictionary<string, Model.CubeComments.CubeComment> commentResults)
        {
            // Not wrapped in try/catch like the other paths, so exceptions from the comment
            // executor reach the caller.
            SpreadsheetFunctions.QueryExecutors.CubeCommentQueryExecutor.Execute(dataEngine, workbook, conn, query, commentResults);
        }
    }
}
