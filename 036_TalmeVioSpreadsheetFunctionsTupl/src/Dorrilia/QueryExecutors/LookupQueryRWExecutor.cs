/*
 * Read-write lookup executor that runs the normal lookup read and then checks the query's tuples
 * for leaves, writing the outcome to leafResults.
 */
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.SpreadsheetFunctions.TupleSetQueries.Common.QueryExecutors;
using Connection = TalmeVio.Data.Connection;


namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.Dorrilia.QueryExecutors
{
	internal class LookupQueryRWExecutor : LookupQueryExecutor
	{
		public LookupQueryRWExecutor(LookupQuery query, IHierarchyNameFixer hierNameFixer)
			: base(query, hierNameFixer) { }

		internal void ExecuteReader(DataEngine dataEngine, Connection conn,
			IDictionary<string, List<WithMember>> withMembers, IDictionary<string, CalcMemberFunctionBase> calculatedMembers,
			Dictionary<string, bool> leafResults)
		{
			base.ExecuteReader(dataEngine, conn, withMembers, calculatedMembers);

			// The leaf check runs only after the base read returns, through a helper built over
			// the same query.
			var queryHelper = new LookupQueryUtils(this.query);
			queryHelper.CheckLeafTuples(dataEngine, conn, leafResults);
		}
	}
}
