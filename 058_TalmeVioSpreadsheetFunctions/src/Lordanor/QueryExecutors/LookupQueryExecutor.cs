/*
 * Provides the Lordanor lookup executors. The plain one reuses the unordered tuple-set lookup and
 * allows several filter selections. The read-write one runs that same lookup and then checks leaf
 * tuples, writing the outcome into leafResults.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.SpreadsheetFunctions.Common.QueryExecutors;

namespace TalmeVio.SpreadsheetFunctions.Lordanor.QueryExecutors
{
    internal class LookupQueryExecutor : SpreadsheetFunctions.Common.QueryExecutors.LookupQueryExecutorByUnorderedTupleSet
    {
        public LookupQueryExecutor(LookupQuery query)
            : base(query)
        {
        }

        protected override bool SupportsMultipleFilterSelections
        {
            // Lets a lookup filter carry more than one selection per hierarchy on Lordanor
            // connections.
            get { return true; }
        }
    }

    internal class LookupQueryRWExecutor : LookupQueryExecutor
    {
        public LookupQueryRWExecutor(LookupQuery query)
            : base(query)
        {
        }

        internal void ExecuteReader(DataEngine dataEngine, Connection conn, IDictionary<string, List<WithMember>> withMembers, IDictionary<string, CalcMemberFunctionBase> calculatedMembers, Dictionary<string,Boolean> leafResults)
        {
            // Values are read first; the leaf check then runs on the same query and writes into
            // the caller's dictionary.
            ExecuteReader(dataEngine, conn, withMembers, calculatedMembers);
            var utils = new LookupQueryUtils(query);
            utils.CheckLeafTuples(dataEngine, conn, leafResults);
        }

    }
}
