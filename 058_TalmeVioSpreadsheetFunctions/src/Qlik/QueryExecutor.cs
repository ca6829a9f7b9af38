/*
 * Runs Qlik-backed spreadsheet queries through per-type executors that write into the caller's
 * result dictionaries. Lookup queries receive the generated WITH and calculated members, and their
 * failures are recorded on the query. Tabular lookups run in batches of tuples, and comment
 * queries go to the shared static comment executor.
 */
using System;
using System.Collections.Generic;

using TalmeVio;
using TalmeVio.Model;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.SpreadsheetFunctions.Qlik.QueryExecutors;

namespace TalmeVio.SpreadsheetFunctions.Qlik
{
	public class QueryExecutor : IQueryExecutor
	{
		Workbook workbook;
		DataEngine dataEngine;

		public QueryExecutor(Workbook wb, DataEngine de)
		{
			this.workbook = wb;
			this.dataEngine = de;
		}

		public void Execute(Connection conn, LookupQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults)
		{
			try
			{
				new LookupQueryExecutor(query)
				{
					NumericResults = numericResults,
					TextResults = textResults
				}.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers);
			}
			catch (Exception ex)
			{
				query.SetException("", ex);
			}
		}

		public void Execute(Connection conn, LookupTabularQuery query, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults)
		{
			// This overload has no try/catch, so an exception in any batch propagates and the
			// later batches are not run.
			var lqe = new LookupTabularQueryExecutor(query);

			lqe.MaxTupleCount = Settings.TwoPassQueryMaxTupleCount;

			// Each pass sets StartIndex and executes once. With 250 tuples and a maximum of 100,
			// passes start at 0, 100 and 200, and every pass is handed the same result
			// dictionaries.
			for (var i = 0; i < lqe.LookupTabularQuery.Tuples.Count; i += Settings.TwoPassQueryMaxTupleCount)
			{
				lqe.StartIndex = i;
				lqe.NumericResults = numericResults;
				lqe.TextResults = textResults;
				lqe.ExecuteReader(dataEngine, conn);
			}
		}

		public void Execute(Connection conn, CubeCommentQuery query, Dictionary<string, Model.CubeComments.CubeComment> commentResults)
		{
			SpreadsheetFunctions.QueryExecutors.CubeCommentQueryExecutor.Execute(dataEngine, workbook, conn, query, commentResults);
		}
	}
}
