/*
 * Runs a lookup query asynchronously. Numeric and text results go into caller-supplied
 * dictionaries, and each finished batch is reported through a callback that takes two integers.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions
{
	public interface IAsyncBatchAwareQueryExecutor
	{
		void ExecuteAsync(Connection conn, LookupQuery query, DynamicallyGeneratedMembers dynamicMembers, Dictionary<string, double?> numericResults, Dictionary<string, string> textResults, Action<int, int> onBatchComplete);
	}
}
