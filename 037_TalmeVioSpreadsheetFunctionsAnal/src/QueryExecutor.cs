/*
 * Runs each kind of spreadsheet query by building a matching per-query executor over the shared
 * workbook and calling its ExecuteReader against the data engine on the given connection. The
 * Lookup, LookupRW, time data series, MDX data series and tabular lookup paths run in batches.
 * Each walks the executor's tuple list in steps of Settings.TwoPassQueryMaxTupleCount and sets
 * StartIndex and the caller's result dictionaries before every ExecuteReader call, so all batches
 * add into the same dictionaries. Ranking, set, MDX set and MDX queries run in a single call. The
 * MDX-based paths receive the WITH and calculated members from DynamicallyGeneratedMembers plus
 * the hierarchy-name fixer; the tabular and cube comment paths receive neither.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.SpreadsheetFunctions.AnalysisServices.Queries;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.SpreadsheetFunctions.QueryExecutors;

namespace TalmeVio.SpreadsheetFunctions.AnalysisServices
{
    public class QueryExecutor : IQueryExecutor, IAsyncBatchAwareQueryExecutor
    {
        private readonly Workbook workbook;
        private readonly DataEngine dataEngine;

        /// <summary>
        /// Passed unchanged to every MDX-based ExecuteReader call; the tabular and cube comment
        /// paths do not use it.
        /// </summary>
        private readonly IHierarchyNameFixer hierNameFixer;

        public QueryExecutor(Workbook wb, DataEngine de, IHierarchyNameFixer hierNameFixer)
        {
            workbook = wb;
            dataEngine = de;

            this.hierNameFixer = hierNameFixer;
        }

        //--------------------------------------
        // Lookup
        public void Execute(Connection conn, LookupQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults)
        {
            // Passing a null callback means the `?.Invoke` in Execute_Impl does nothing, so no
            // batch progress is reported.
            Execute_Impl(conn, query, dynamicMembers, numericResults, textResults, null);
        }

        public void ExecuteAsync(Connection conn, LookupQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults, Action<int, int> onBatchComplete)
        {
            // Same path as the synchronous overload, and the work still runs within this call; the
            // only difference is that onBatchComplete is invoked after each batch finishes.
            Execute_Impl(conn, query, dynamicMembers, numericResults, textResults, onBatchComplete);
        }

        private void Execute_Impl(Connection conn, LookupQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults, Action<int, int> onBatchComplete)
        {
            LookupQueryExecutor r;

            // The type tests run in order, and the first match chooses the executor. Any
            // LookupQuery that is neither by-dimension nor rows-in-select falls back to the base
            // LookupQueryExecutor.
            var dimQuery = query as LookupQueryByDimension;
            var wrsQuery = query as LookupQueryWithRowsInSelect;
            if (dimQuery != null)
            {
                r = new LookupQueryByDimensionExecutor(workbook, dimQuery);
            }
            else if (wrsQuery != null)
            {
                r = new LookupQueryWithRowsInSelectExecutor(workbook, wrsQuery);
            }
            else
            {
                r = new LookupQueryExecutor(workbook, query);
            }

            // MaxTupleCount limits how many tuples one ExecuteReader call takes from StartIndex.
            // The loop steps by the same setting, so batches neither overlap nor leave gaps.
            r.MaxTupleCount = Settings.TwoPassQueryMaxTupleCount;

            // Example: with 2500 tuples and a limit of 1000, i takes the values 0, 1000 and 2000.
            // With zero tuples the body never runs and the dictionaries are left untouched.
            for(var i = 0; i < r.TwoPassQuery.Tuples.Count; i += Settings.TwoPassQueryMaxTupleCount)
            {
                r.StartIndex = i;
                // The same dictionary instances are assigned on every pass, so each batch adds its
                // results to what earlier batches wrote.
                r.NumericResults = numericResults;
                r.TextResults = textResults;
                r.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers, hierNameFixer);

                // The last batch may be short: for 2500 tuples at 1000 per batch, the final
                // callback receives (2000, 500).
                var tupleCount = Math.Min(Settings.TwoPassQueryMaxTupleCount, r.TwoPassQuery.Tuples.Count - i);
                onBatchComplete?.Invoke(i, tupleCount);
            }
        }

        //--------------------------------------
        // LookupRW
        public void Execute(Connection conn, LookupRWQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults, Dictionary<string, bool> leafResults)
        {
            // Batches the same way as the lookup path but has no progress callback. It also hands
            // leafResults to the executor on every pass.
            LookupRWQueryExecutor r;

            var dimQuery = query as LookupRWQueryByDimension;
            if (dimQuery != null)
            {
                r = new LookupRWQueryByDimensionExecutor(workbook, dimQuery);
            }
            else
            {
                r = new LookupRWQueryExecutor(workbook, query);
            }

            r.MaxTupleCount = Settings.TwoPassQueryMaxTupleCount;

            for (var i = 0; i < r.TwoPassQuery.Tuples.Count; i += Settings.TwoPassQueryMaxTupleCount)
            {
                r.StartIndex = i;
                r.NumericResults = numericResults;
                r.TextResults = textResults;
                r.LeafResults = leafResults;
                r.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers, hierNameFixer);
            }
        }

        //--------------------------------------
        // Time Data Series
        public void Execute(Connection conn, TimeDataSeriesQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?[]> seriesResults)
        {
            // Batching here counts TimeDataSeriesQuery.Tuples, and every batch writes into the one
            // seriesResults dictionary.
            var r = new TimeDataSeriesQueryExecutor(workbook, query);

            r.MaxTupleCount = Settings.TwoPassQueryMaxTupleCount;

            for (var i = 0; i < r.TimeDataSeriesQuery.Tuples.Count; i += Settings.TwoPassQueryMaxTupleCount)
            {
                r.StartIndex = i;
                r.Results = seriesResults;
                r.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers, hierNameFixer);
            }
        }

        //--------------------------------------
        // Ranking
        public void Execute(Connection conn, RankingQuery query, DynamicallyGeneratedMembers dynamicMembers)
        {
            // Runs in one ExecuteReader call, with no batching and no result dictionary argument.
            var r = new RankingQueryExecutor(workbook, query);
            r.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers, hierNameFixer);
        }

        //--------------------------------------
        // Set
        public void Execute(Connection conn, SetQuery query, DynamicallyGeneratedMembers dynamicMembers)
        {
            var r = new SetQueryExecutor(workbook, query);
            r.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers, hierNameFixer);
        }
        public void Execute(Connection conn, MdxSetQuery query, DynamicallyGeneratedMembers dynamicMembers)
        {
            var r = new MdxSetQueryExecutor(workbook, query);
            r.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers, hierNameFixer);
        }
        
        //--------------------------------------
        // Mdx
        public void Execute(Connection conn, MdxQuery query, DynamicallyGeneratedMembers dynamicMembers)
        {
            var r = new MdxQueryExecutor(workbook, query);
            r.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers, hierNameFixer);
        }

        //--------------------------------------
        // Mdx Dataseries
        public void Execute(Connection conn, MdxDataSeriesQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?[]> seriesResults)
        {
            // Batched like the time series path, counting MdxDataSeriesQuery.Tuples.
            var r = new MdxDataSeriesQueryExecutor(workbook, query);

            r.MaxTupleCount = Settings.TwoPassQueryMaxTupleCount;

            for (var i = 0; i < r.MdxDataSeriesQuery.Tuples.Count; i += Settings.TwoPassQueryMaxTupleCount)
            {
                r.StartIndex = i;
                r.Results = seriesResults;
                r.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers, hierNameFixer);
            }
        }

        //--------------------------------------
        // Lookup - Tabular
        public void Execute(Connection conn, LookupTabularQuery query, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults)
        {
            // Built from the query alone, without the workbook. Its ExecuteReader takes no dynamic
            // members and no name fixer.
            var r = new Queries.LookupTabularQueryExecutor(query);

            r.MaxTupleCount = Settings.TwoPassQueryMaxTupleCount;

            for (var i = 0; i < r.LookupTabularQuery.Tuples.Count; i += Settings.TwoPassQueryMaxTupleCount)
            {
                r.StartIndex = i;
                r.NumericResults = numericResults;
                r.TextResults = textResults;
                r.ExecuteReader(dataEngine, conn);
            }
        }

        //--------------------------------------
        // Cube Comment query
        public void Execute(Connection conn, CubeCommentQuery query, Dictionary<string, CubeComment> commentResults)
        {
            // Delegates to a static executor in SpreadsheetFunctions.QueryExecutors, which
            // receives the engine, workbook and commentResults in a single call without batching.
            SpreadsheetFunctions.QueryExecutors.CubeCommentQueryExecutor.Execute(dataEngine, workbook, conn, query, commentResults);
        }
    }
}
