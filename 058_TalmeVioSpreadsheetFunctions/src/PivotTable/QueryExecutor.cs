/*
 * Runs pivot-table queries against the data engine by giving each query type its own executor,
 * along with the caller's result dictionaries for that executor to fill. Lookup, ranking and
 * data-series runs pass along the dynamically generated WITH members and calculated members. Any
 * exception from those three is recorded on the query and is not rethrown. Comment queries go to a
 * shared static executor, which also receives the workbook.
 */
using System;
using System.Collections.Generic;

using TalmeVio.Model;
using TalmeVio.Data;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.SpreadsheetFunctions.PivotTable.QueryExecutors;

namespace TalmeVio.SpreadsheetFunctions.PivotTable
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

		public void Execute(Data.Connection conn, LookupQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults)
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
				// The exception is attached to the query and does not propagate, so a caller finds
				// out about the failure only by inspecting the query.
				query.SetException("", ex);
			}
		}

		public void Execute(Data.Connection conn, RankingQuery query, DynamicallyGeneratedMembers dynamicMembers)
		{
			try
			{
				var rnk = new RankingQueryExecutor(query);

				rnk.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers);
			}
			catch (Exception ex)
			{
				query.SetException("", ex);
			}
		}

		public void Execute(Data.Connection conn, MdxDataSeriesQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?[]> seriesResults)
		{
			try
			{
				new MdxDataSeriesQueryExecutor(query) { Results = seriesResults }.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers);
			}
			catch (Exception ex)
			{
				query.SetException("", ex);
			}
		}

		/// <summary>
		/// Unlike the other overloads, this one has no try/catch, so exceptions from the comment
		/// executor reach the caller.
		/// </summary>
		public void Execute(Data.Connection conn, CubeCommentQuery query, Dictionary<string, Model.CubeComments.CubeComment> commentResults)
		{
			SpreadsheetFunctions.QueryExecutors.CubeCommentQueryExecutor.Execute(dataEngine, workbook, conn, query, commentResults);
		}
	}
}
