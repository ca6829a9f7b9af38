/*
 * Executes each kind of formula query against a connection. The overload is chosen by the static
 * type of the query. Lookup, read-write, series, tabular and cube comment queries write into
 * result dictionaries that the caller supplies. Ranking, set and MDX queries take no result
 * collection, so their outcome can only land on the query objects themselves. RankingQuery and
 * SetQuery expose settable lists for this. Tabular and cube comment queries take no
 * DynamicallyGeneratedMembers. Implementations are registered per ConnectionType through
 * IQueryEngineRegistrar.RegisterExecutor.
 */
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Model.CubeComments;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions
{
	public interface IQueryExecutor
	{
		void Execute(Connection conn, LookupQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults);
		void Execute(Connection conn, LookupRWQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults, Dictionary<string, bool> leafResults);
		void Execute(Connection conn, TimeDataSeriesQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?[]> seriesResults);
		void Execute(Connection conn, RankingQuery query, DynamicallyGeneratedMembers dynamicMembers);
		void Execute(Connection conn, SetQuery query, DynamicallyGeneratedMembers dynamicMembers);
		void Execute(Connection conn, MdxSetQuery query, DynamicallyGeneratedMembers dynamicMembers);
		void Execute(Connection conn, MdxQuery query, DynamicallyGeneratedMembers dynamicMembers);
		void Execute(Connection conn, MdxDataSeriesQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?[]> seriesResults);
		void Execute(Connection conn, LookupTabularQuery query, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults);
		void Execute(Connection conn, CubeCommentQuery query, Dictionary<string, CubeComment> commentResults);
	}
}
