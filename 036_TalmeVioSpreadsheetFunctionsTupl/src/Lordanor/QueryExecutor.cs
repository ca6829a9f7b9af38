/*
 * Dispatches each query kind on a Lordanor connection to a dedicated executor bound to this data
 * engine. Each supported run builds the executor, attaches the caller's result dictionaries and
 * calls ExecuteReader with the dynamically generated with-members and calculated members. Cube
 * comments are the exception: every other run catches any exception and hands it to the query's
 * OnExecutionException with the hierarchy name fixer, so it does not propagate. Set, MDX set, MDX
 * and tabular lookup queries throw NotSupportedException, and cube comments go straight to the
 * shared comment executor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.SpreadsheetFunctions.TupleSetQueries.Lordanor.QueryExecutors;
using TalmeVio.SpreadsheetFunctions.TupleSetQueries.PivotTable.QueryExecutors;

namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.Lordanor
{
   /// <summary>
   /// Lordanor executor: runs lookup, write-back, ranking, data-series and comment queries, and
   /// refuses set, MDX and tabular queries.
   /// </summary>
   public class QueryExecutor : IQueryExecutor, IAsyncBatchAwareQueryExecutor
   {
      /// <summary>
      /// Used only for cube comment queries.
      /// </summary>
      private readonly Workbook workbook;
      private readonly DataEngine dataEngine;
      /// <summary>
      /// Passed to every OnExecutionException call and to the ranking executor.
      /// </summary>
      private readonly IHierarchyNameFixer hierNameFixer;

      public QueryExecutor(Workbook wb, DataEngine de, IHierarchyNameFixer hierNameFixer)
      {
         workbook = wb;
         dataEngine = de;
         this.hierNameFixer = hierNameFixer;
      }

      /// <summary>
      /// Shares Execute_Impl with ExecuteAsync and passes no completion callback.
      /// </summary>
      public void Execute(Connection conn, LookupQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults)
      {
         Execute_Impl(conn, query, dynamicMembers, numericResults, textResults, null);
      }

      /// <summary>
      /// Runs synchronously like Execute; the only difference is the completion callback.
      /// </summary>
      public void ExecuteAsync(Connection conn, LookupQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults, Action<int, int> onBatchComplete)
      {
         Execute_Impl(conn, query, dynamicMembers, numericResults, textResults, onBatchComplete);
      }

      /// <summary>
      /// The whole lookup is reported as one batch: after a successful read, the callback receives
      /// 0 and query.CellRefs.Count. If the read throws, the callback is skipped and the exception
      /// goes to the query's handler with an empty string argument.
      /// </summary>
      private void Execute_Impl(Connection conn, LookupQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults, Action<int, int> onBatchComplete)
      {
         try
         {
            // The qualified name selects the Lordanor LookupQueryExecutor, which allows multiple
            // filter selections.
            var executor = new QueryExecutors.LookupQueryExecutor(query)
            {
               NumericResults = numericResults, // numericResults (Optional) - out
               TextResults = textResults // textResults (Optional) - out
            };
            executor.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers);

            onBatchComplete?.Invoke(0, query.CellRefs.Count);
         }
         catch (Exception e)
         {
            query.OnExecutionException(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers, "", e, hierNameFixer);
         }
      }

      /// <summary>
      /// Values are read as in a plain lookup and leafResults is then filled with leaf flags for
      /// the query's tuples. A failure in either step goes to the query's exception handler.
      /// </summary>
      public void Execute(Connection conn, SpreadsheetFunctions.Queries.LookupRWQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults, Dictionary<string, bool> leafResults)
      {
         try
         {
            var executor = new LookupQueryRWExecutor(query)
            {
               NumericResults = numericResults, // numericResults (Optional) - out
               TextResults = textResults // textResults (Optional) - out
            };
            executor.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers, leafResults);
         }
         catch (Exception e)
         {
            query.OnExecutionException(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers, "", e, hierNameFixer);
         }
      }

      public void Execute(Connection conn, RankingQuery query, DynamicallyGeneratedMembers dynamicMembers)
      {
         try
         {
            var executor = new RankingQueryExecutor(query, hierNameFixer);
            executor.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers);
         }
         catch (Exception e)
         {
            query.OnExecutionException(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers, "", e, hierNameFixer);
         }
      }



      public void Execute(Connection conn, SetQuery query, DynamicallyGeneratedMembers dynamicMembers)
      {
         // NOT SUPPORTED
         throw new NotSupportedException();
      }

      public void Execute(Connection conn, MdxSetQuery query, DynamicallyGeneratedMembers dynamicMembers)
      {
         // NOT SUPPORTED
         throw new NotSupportedException();
      }

      public void Execute(Connection conn, MdxQuery query, DynamicallyGeneratedMembers dynamicMembers)
      {
         // NOT SUPPORTED
         throw new NotSupportedException();
      }

      /// <summary>
      /// The time and MDX data-series queries follow the same pattern, writing one nullable-double
      /// array per key into seriesResults.
      /// </summary>
      public void Execute(Connection conn, TimeDataSeriesQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?[]> seriesResults)
      {
         try
         {
            var executor = new TimeDataSeriesQueryExecutor(query)
            {
               Results = seriesResults
            };
            executor.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers);
         }
         catch (Exception e)
         {
            query.OnExecutionException(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers, "", e, hierNameFixer);
         }
      }

      public void Execute(Connection conn, MdxDataSeriesQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?[]> seriesResults)
      {
         try
         {
            var executor = new QueryExecutors.MdxDataSeriesQueryExecutor(query)
            {
               Results = seriesResults
            };
            executor.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers);
         }
         catch (Exception e)
         {
            query.OnExecutionException(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers, "", e, hierNameFixer);
         }
      }

      public void Execute(Connection conn, LookupTabularQuery query, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults)
      {
         // NOT SUPPORTED
         throw new NotSupportedException();
      }

      /// <summary>
      /// Unlike the other supported queries, this has no catch, so a comment query failure reaches
      /// the caller.
      /// </summary>
      public void Execute(Connection conn, Queries.CubeCommentQuery query, Dictionary<string, TalmeVio.Model.CubeComments.CubeComment> commentResults)
      {
         SpreadsheetFunctions.QueryExecutors.CubeCommentQueryExecutor.Execute(dataEngine, workbook, conn, query, commentResults);
      }
   }
}
