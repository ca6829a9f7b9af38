using ActiveQueryBuilder.Core;
using TalmeVio.Data.Sql.Spark;
using Xunit;

namespace TalmeVio.Tests.Data
{
	public class SparkMetadataFetcherTests
	{
		// A table is filled when its database loads; expanding it again asks the base class, which loads nothing.
		[Fact]
		public void TheBulkFetcherLeavesAnEmptyTableAlone()
		{
			var table = new MetadataContainer().AddDatabase("db").AddSchema("dbo").AddTable("orders");

			new BulkMetadataFetcher(null).FillItem(table, MetadataType.Field);

			Assert.Empty(table.Items);
		}
	}
}
