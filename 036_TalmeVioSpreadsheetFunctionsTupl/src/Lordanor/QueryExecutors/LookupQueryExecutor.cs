/*
 * Lordanor lookup executors built on the unordered tuple-set base, with multiple filter selections
 * enabled. The read-write variant runs the normal read first and only then fills leaf flags for
 * the query's tuples.
 */
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.SpreadsheetFunctions.TupleSetQueries.Common.QueryExecutors;

namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.Lordanor.QueryExecutors
{
   internal class LookupQueryExecutor : LookupQueryExecutorByUnorderedTupleSet
   {
      public LookupQueryExecutor(LookupQuery query) : base(query) { }

      protected override bool SupportsMultipleFilterSelections => true;
   }

   /// <summary>
   /// Lookup executor that also reports which tuples are leaf tuples.
   /// </summary>
   internal class LookupQueryRWExecutor : LookupQueryExecutor
   {
      public LookupQueryRWExecutor(LookupQuery query) : base(query) { }

      /// <summary>
      /// The read must finish before CheckLeafTuples fills leafResults, and an exception during the
      /// read skips the leaf check.
      /// </summary>
      internal void ExecuteReader(DataEngine dataEngine, Connection conn, IDictionary<string, List<WithMember>> withMembers, IDictionary<string, CalcMemberFunctionBase> calculatedMembers, Dictionary<string, bool> leafResults)
      {
         ExecuteReader(dataEngine, conn, withMembers, calculatedMembers);

         var utils = new LookupQueryUtils(query);
         utils.CheckLeafTuples(dataEngine, conn, leafResults);
      }
   }
}
