/*
 * Extends AutoSyntaxProvider so the query builder treats BigQuery queries as supporting LIMIT
 * count and offset.
 */
using System.Data.OleDb;
using ActiveQueryBuilder.Core;
using static ActiveQueryBuilder.Core.SQL2003SyntaxProvider;


namespace TalmeVio.Data.Sql.Google.BigQuery
{
	public class BigQuerySyntaxProvider : AutoSyntaxProvider
	{
		public override bool IsSupportLimitCount()
		{
			return true;
		}
		public override bool IsSupportLimitOffset()
		{
			return true;
		}
	}
}
