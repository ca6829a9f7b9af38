/*
 * Routes each kind of spreadsheet query to the executor that runs it against the data engine, and
 * results land in the dictionaries the caller passes in. Lookup queries use the local lookup
 * executors, ranking uses the pivot table executor, time and MDX series use the Lordanor
 * executors, and cube comments use CubeCommentQueryExecutor. In most routes an exception does not
 * escape. It goes to the query's OnExecutionException with the engine, connection, dynamic members
 * and name fixer, so the query records the failure itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.SpreadsheetFunctions.QueryExecutors;
using TalmeVio.SpreadsheetFunctions.TupleSetQueries.PivotTable.QueryExecutors;
using TalmeVio.SpreadsheetFunctions.TupleSetQueries.Dorrilia.QueryExecutors;
using TalmeVio.SpreadsheetFunctions.TupleSetQueries.Lordanor.QueryExecutors;
using TalmeVio.Model.CubeComments;

namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.Dorrilia
{
    public class QueryExecutor : IQueryExecutor
        , IAsyncBatchAwareQueryExecutor
    {
        /// <summary>
        /// All three are set once by the constructor and shared by every Execute call.
        /// </summary>
        private readonly Workbook workbook;
        private readonly DataEngine dataEngine;
        private readonly IHierarchyNameFixer hierNameFixer;

        public QueryExecutor(Workbook wb, DataEngine de, IHierarchyNameFixer hierNameFixer)
        {
            this.workbook = wb;
            this.dataEngine = de;
            this.hierNameFixer = hierNameFixer;
        }

        public void Execute(Data.Connection conn, LookupQuery query,
			DynamicallyGeneratedMembers dynamicMembers,
            Dictionary<string, double?> numericResults, Dictionary<string, string> textResults)
        {
            this.Execute_Impl(conn, query, dynamicMembers, numericResults, textResults, null);
        }

        /// <summary>
        /// This runs on the calling thread through the same path as Execute. The only difference is
        /// the batch callback.
        /// </summary>
        public void ExecuteAsync(Data.Connection conn, LookupQuery query,
			DynamicallyGeneratedMembers dynamicMembers,
            Dictionary<string, double?> numericResults,
            Dictionary<string, string> textResults,
            Action<int, int> onBatchComplete)
        {
            this.Execute_Impl(conn, query, dynamicMembers, numericResults, textResults, onBatchComplete);
        }

        private void Execute_Impl(Data.Connection conn, LookupQuery query,
			DynamicallyGeneratedMembers dynamicMembers,
            Dictionary<string, double?> numericResults, Dictionary<string, string> textResults,
            Action<int, int> onBatchComplete)
        {
            try
            {
                // The result dictionaries are attached before the read, so the executor fills them
                // in place.
                var qe = new QueryExecutors.LookupQueryExecutor(query, this.hierNameFixer)
                {
                    NumericResults = numericResults,
                    TextResults = textResults
                };

                // The with members and calculated members from the dynamic set are passed in, so
                // the generated query can refer to them.
                qe.ExecuteReader(this.dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers);

                // The callback gets 0 and the query's cell reference count. It is skipped when the
                // read throws, because control jumps to the catch.
                if (onBatchComplete != null) onBatchComplete(0, query.CellRefs.Count);
            }
            catch (Exception ex)
            {
                // An empty query string is passed along with the exception.
                query.OnExecutionException(this.dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers, "", ex, this.hierNameFixer);
            }
        }

        public void Execute(Data.Connection conn, LookupRWQuery query,
			DynamicallyGeneratedMembers dynamicMembers,
			Dictionary<string, double?> numericResults, Dictionary<string, string> textResults, Dictionary<string, bool> leafResults)
        {
            try
            {
                // The read-write executor also fills leafResults after the normal read.
                var qe = new QueryExecutors.LookupQueryRWExecutor(query, this.hierNameFixer)
                {
                    NumericResults = numericResults,
                    TextResults = textResults
                };
                qe.ExecuteReader(this.dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers, leafResults);
            }
            catch (Exception ex)
            {
                query.OnExecutionException(this.dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers, "", ex, this.hierNameFixer);
            }
        }

        public void Execute(Data.Connection conn, RankingQuery query, DynamicallyGeneratedMembers dynamicMembers)
        {
            try
            {
                // Ranking queries use the pivot table executor with the same name fixer.
                var qe = new PivotTable.QueryExecutors.RankingQueryExecutor(query, this.hierNameFixer);
                qe.ExecuteReader(this.dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers);
            }
            catch (Exception ex)
            {
                query.OnExecutionException(this.dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers, "", ex, this.hierNameFixer);
            }
        }

        public void Execute(Data.Connection conn, SetQuery query, DynamicallyGeneratedMembers dynamicMembers)
        {
            throw new NotImplementedException();
        }

        public void Execute(Data.Connection conn, MdxSetQuery query, DynamicallyGeneratedMembers dynamicMembers)
        {
            throw new NotImplementedException();
        }

        public void Execute(Data.Connection conn, MdxQuery query, DynamicallyGeneratedMembers dynamicMembers)
        {
            throw new NotImplementedException();
        }

        public void Execute(Data.Connection conn, TimeDataSeriesQuery query,
			DynamicallyGeneratedMembers dynamicMembers,
            Dictionary<string, double?[]> seriesResults)
        {
            try
            {
                // Time and MDX data series reuse the executors from the Lordanor namespace.
                var qe = new Lordanor.QueryExecutors.TimeDataSeriesQueryExecutor(query) { Results = seriesResults };

                qe.ExecuteReader(this.dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers);
            }
            catch (Exception ex)
            {
                query.OnExecutionException(this.dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers, "", ex, this.hierNameFixer);
            }
        }

        public void Execute(Data.Connection conn, MdxDataSeriesQuery query,
			DynamicallyGeneratedMembers dynamicMembers,
            Dictionary<string, double?[]> seriesResults)
        {
            try
            {
                var qe = new Lordanor.QueryExecutors.MdxDataSeriesQueryExecutor(query) { Results = seriesResults };

                qe.ExecuteReader(this.dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers);
            }
            catch (Exception ex)
            {
                query.OnExecutionException(this.dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers, "", ex, this.hierNameFixer);
            }
        }

        public void Execute(Data.Connection conn, LookupTabularQuery query,
            Dictionary<string, double?> numericResults, Dictionary<string, string> textResults)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Unlike the other routes this call has no catch, so exceptions from the comment executor
        /// reach the caller.
        /// </summary>
        public void Execute(Data.Connection conn, CubeCommentQuery query, Dictionary<string, CubeComment> commentResults)
        {
            CubeCommentQueryExecutor.Execute(this.dataEngine, this.workbook, conn, query, commentResults);
        }
    }
}
