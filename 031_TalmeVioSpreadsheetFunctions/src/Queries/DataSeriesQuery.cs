/*
 * Abstract MDX two-pass query that only passes its connection ID and hierarchies to the base.
 */
using System.Linq.Expressions;
using TalmeVio.Data;
using TalmeVio.Data.Access;

namespace TalmeVio.SpreadsheetFunctions.Queries
{
	public abstract class DataSeriesQuery : MdxTwoPassQuery
	{
		internal DataSeriesQuery(int ConnectionID, string[] Hierarchies)
			: base(ConnectionID, Hierarchies)
		{
		}
	}
}
