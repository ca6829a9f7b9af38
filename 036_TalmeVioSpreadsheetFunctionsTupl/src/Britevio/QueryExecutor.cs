/*
 * Answers lookup-style spreadsheet queries against a data engine connection. It supports plain
 * lookups, tabular lookups and cube comments, and every other query kind throws
 * NotSupportedException. A lookup query is routed by checking the origin of each of its
 * hierarchies: when all are attribute hierarchies a tabular report executor is used, otherwise a
 * tuple-set executor. Both executors fill the caller's numeric and text dictionaries, keyed by
 * cell reference. The synchronous and asynchronous entry points share one implementation and
 * differ only in whether a batch-completion callback is supplied; in both, the work completes on
 * the calling thread before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.SpreadsheetFunctions.QueryExecutors;
using TalmeVio.SpreadsheetFunctions.TupleSetQueries.Britevio.QueryExecutors;

namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.Britevio
{
    public class QueryExecutor : IQueryExecutor, IAsyncBatchAwareQueryExecutor
    {
        /// <summary>
        /// Used only when forwarding cube comment queries.
        /// </summary>
        private readonly Workbook workbook;
        /// <summary>
        /// Shared engine used for hierarchy metadata lookups and for running every query built
        /// here.
        /// </summary>
        private readonly DataEngine dataEngine;

        public QueryExecutor(Workbook wb, DataEngine de)
        {
            workbook = wb;
            dataEngine = de;
        }

        public void Execute(Connection conn, LookupQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults)
        {
            Execute_Impl(conn, query, dynamicMembers, numericResults, textResults, null);
        }

        /// <summary>
        /// Despite the name this completes before returning; the only difference from Execute is
        /// that onBatchComplete is forwarded and invoked once the whole query has been read.
        /// </summary>
        public void ExecuteAsync(Connection conn, LookupQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults, Action<int, int> onBatchComplete)
        {
            Execute_Impl(conn, query, dynamicMembers, numericResults, textResults, onBatchComplete);
        }

        /// <summary>
        /// Enumerable.All returns true for an empty hierarchy list, so a query with no hierarchies
        /// takes the tabular path; origin lookups stop at the first hierarchy that is not an
        /// attribute hierarchy.
        /// </summary>
        private void Execute_Impl(Connection conn, LookupQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults, Action<int, int> onBatchComplete)
        {
            // First determine if we require a Value/Text query, or a Tuple Set Value/Text query
            if (query.Hierarchies.All(h => dataEngine.GetHierOrigin(conn, h).IsAttributeHierarchy))
                ExecuteByTabularQuery(conn, query, dynamicMembers, numericResults, textResults, onBatchComplete);
            else
                ExecuteByTupleSet(conn, query, dynamicMembers, numericResults, textResults, onBatchComplete);
        }

        /// <summary>
        /// Failures are not thrown to the caller: any exception is recorded on the query under an
        /// empty key, and in that case onBatchComplete is never called.
        /// </summary>
        private void ExecuteByTabularQuery(Connection conn, LookupQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults, Action<int, int> onBatchComplete)
        {
            try
            {
                LookupQueryExecutorByTabularReport qe = new LookupQueryExecutorByTabularReport(query)
                {
                    NumericResults = numericResults,
                    TextResults = textResults
                };

                qe.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers);

                // The whole query is reported as one batch, with start index 0 and a count equal
                // to the number of cell references, e.g. (0, 40) for 40 cells.
                if (onBatchComplete != null)
                    onBatchComplete(0, query.CellRefs.Count);

            }
            catch (Exception e)
            {
                query.SetException("", e);
            }
        }

        /// <summary>
        /// Same error handling and batch reporting as the tabular path; only the executor differs.
        /// </summary>
        private void ExecuteByTupleSet(Connection conn, LookupQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults, Action<int, int> onBatchComplete)
        {
            try
            {
                LookupQueryExecutorByTupleSet qe = new LookupQueryExecutorByTupleSet(query)
                {
                    NumericResults = numericResults,
                    TextResults = textResults
                };

                qe.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers);

                if (onBatchComplete != null)
                    onBatchComplete(0, query.CellRefs.Count);

            }
            catch (Exception e)
            {
                query.SetException("", e);
            }
        }

        public void Execute(Connection conn, LookupRWQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults, Dictionary<string, bool> leafResults)
        {
            throw new NotSupportedException();
        }

        public void Execute(Connection conn, RankingQuery query, DynamicallyGeneratedMembers dynamicMembers)
        {
            throw new NotSupportedException();
        }

        public void Execute(Connection conn, SetQuery query, DynamicallyGeneratedMembers dynamicMembers)
        {
            throw new NotSupportedException();
        }

        public void Execute(Connection conn, MdxSetQuery query, DynamicallyGeneratedMembers dynamicMembers)
        {
            throw new NotSupportedException();
        }

        public void Execute(Connection conn, MdxQuery query, DynamicallyGeneratedMembers dynamicMembers)
        {
            throw new NotSupportedException();
        }

        public void Execute(Connection conn, TimeDataSeriesQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?[]> seriesResults)
        {
            throw new NotSupportedException();
        }

        public void Execute(Connection conn, MdxDataSeriesQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?[]> seriesResults)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Splits the tuples into chunks of Settings.TwoPassQueryMaxTupleCount, reusing one
        /// executor and moving its StartIndex; with 250 tuples and a setting of 100 the reader runs
        /// at 0, 100 and 200. Unlike the lookup path, exceptions are not caught here and reach the
        /// caller.
        /// </summary>
        public void Execute(Connection conn, LookupTabularQuery query, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults)
        {
            var qe = new QueryExecutors.LookupTabularQueryExecutor(query);
            qe.MaxTupleCount = Settings.TwoPassQueryMaxTupleCount;

            int startIndex = 0;
            while (startIndex < qe.LookupTabularQuery.Tuples.Count)
            {
                qe.StartIndex = startIndex;
                qe.NumericResults = numericResults;
                qe.TextResults = textResults;
                qe.ExecuteReader(dataEngine, conn);

                startIndex += Settings.TwoPassQueryMaxTupleCount;
            }
        }

        public void Execute(Connection conn, CubeCommentQuery query, Dictionary<string, Model.CubeComments.CubeComment> commentResults)
        {
            // Delegates to the shared static executor; this is the only place the workbook field
            // is used.
            SpreadsheetFunctions.QueryExecutors.CubeCommentQueryExecutor.Execute(dataEngine, workbook, conn, query, commentResults);
        }
    }
}
