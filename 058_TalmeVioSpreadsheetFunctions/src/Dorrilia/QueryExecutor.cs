using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.SpreadsheetFunctions.QueryExecutors;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions.Dorrilia
{
	/// <summary>
	/// A class that implements <see cref="IQueryExecutor"/>.
	/// </summary>
	public class QueryExecutor : IQueryExecutor
	{

		#region Members

		private Workbook workbook;
		private DataEngine dataEngine;

		#endregion

		#region Construction

		/// <summary>
		/// CTor.
		/// </summary>
		public QueryExecutor(Workbook wb, DataEngine de)
		{
			workbook = wb;
			dataEngine = de;
		}

		#endregion

		#region IQueryExecutor implementation

		/// <summary>
		/// Execute the lookup query and write the results into supplied dictionaries.
		/// </summary>
		public void Execute(Connection conn, LookupQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults)
		{
			// Every Execute overload stores failures on the query with empty query text instead of
			// throwing, so one failed query does not stop the rest of the calculation.
			try
			{
				var qe = new QueryExecutors.LookupQueryExecutor(query)
				{
					NumericResults = numericResults,
					TextResults = textResults
				};
				// Queries run with the with-members and calculated members generated for this
				// calculation.
				qe.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers);
			}
			catch (System.Exception ex)
			{
				query.SetException("", ex);
			}
		}

		public void Execute(Connection conn, LookupRWQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults,
			Dictionary<string, string> textResults, Dictionary<string, bool> leafResults)
		{
			try
			{
				var qe = new QueryExecutors.LookupQueryRWExecutor(query)
				{
					NumericResults = numericResults,
					TextResults = textResults
				};
				// The read-write variant also fills leafResults, which tells whether each tuple
				// can be written back.
				qe.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers, leafResults);
			}
			catch (System.Exception ex)
			{
				query.SetException("", ex);
			}
		}

		/// <summary>
		/// Execute the ranking query.
		/// </summary>
		public void Execute(Connection conn, RankingQuery query, DynamicallyGeneratedMembers dynamicMembers)
		{
			try
			{
				var qe = new SpreadsheetFunctions.PivotTable.QueryExecutors.RankingQueryExecutor(query);
				qe.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers);
			}
			catch (System.Exception ex)
			{
				query.SetException("", ex);
			}
		}

		/// <summary>
		/// Execute the defined series query and write the results into supplied dictionaries.
		/// </summary>
		public void Execute(Connection conn, TimeDataSeriesQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?[]> seriesResults)
		{
			try
			{
				var qe = new Lordanor.QueryExecutors.TimeDataSeriesQueryExecutor(query)
				{
					Results
					= seriesResults
				};
				qe.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers);
			}
			catch (System.Exception ex)
			{
				query.SetException("", ex);
			}
		}

		/// <summary>
		/// Execute the defined series query and write the results into supplied dictionaries.
		/// </summary>
		public void Execute(Connection conn, MdxDataSeriesQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?[]> seriesResults)
		{
			try
			{
				var qe = new Lordanor.QueryExecutors.MdxDataSeriesQueryExecutor(query)
				{
					Results
					= seriesResults
				};
				qe.ExecuteReader(dataEngine, conn, dynamicMembers.WithMembers, dynamicMembers.CalculatedMembers);
			}
			catch (System.Exception ex)
			{
				query.SetException("", ex);
			}
		}

		/// <summary>
		/// Get comments from the cube and write these into the supplied dictionary.
		/// </summary>
		/// <param name="conn">Connection to cube.</param>
		/// <param name="query">Query to execute.</param>
		/// <param name="commentResults">A dictionary with trails as keys to write the results into.</param>
		public void Execute(Connection conn, CubeCommentQuery query, Dictionary<string, CubeComment> commentResults)
		{
			// Comment queries have no try/catch here, so any failure reaches the caller.
			CubeCommentQueryExecutor.Execute(dataEngine, workbook, conn, query, commentResults);
		}
		#endregion
	}
}
