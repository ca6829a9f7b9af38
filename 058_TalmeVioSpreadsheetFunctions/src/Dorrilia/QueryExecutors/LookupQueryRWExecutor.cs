using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.SpreadsheetFunctions.Common.QueryExecutors;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions.Dorrilia.QueryExecutors
{
	/// <summary>
	/// A range of tuples executer with writeback checking
	/// </summary>
	internal class LookupQueryRWExecutor : LookupQueryExecutor
	{
		public LookupQueryRWExecutor(LookupQuery query) : base(query)
		{
		}

		internal void ExecuteReader(DataEngine dataEngine, Connection conn, IDictionary<string, List<WithMember>> withMembers,
			IDictionary<string, CalcMemberFunctionBase> calculatedMembers, Dictionary<string, bool> leafResults)
		{
			// make the cube query and fill pivot at the same time
			ExecuteReader(dataEngine, conn, withMembers, calculatedMembers);

			var lqu = new LookupQueryUtils(query);
			lqu.CheckLeafTuples(dataEngine, conn, leafResults);
		}
	}
}
