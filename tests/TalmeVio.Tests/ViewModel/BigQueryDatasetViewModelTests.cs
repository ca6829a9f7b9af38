/*
 * Checks that a BigQuery dataset node narrows a project-wide table list down to its own dataset's
 * tables. The accessor subclass returns the tables of two datasets for any query. It is registered
 * with the DataEngine under the BigQuery connection type, so the view model reaches it through the
 * query's connection rather than directly.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Serilog;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Relational;
using TalmeVio.Features;
using TalmeVio.ViewModel;
using Xunit;

namespace TalmeVio.Tests.ViewModel
{
	public class BigQueryDatasetViewModelTests
	{
		// A project with two datasets of one table each; the accessor lists the tables of all of them, as BigQuery's does.
		private class TwoDatasetAccessor : TalmeVio.Data.Google.BigQuery.DataAccessor
		{
			public TwoDatasetAccessor() : base(CultureInfo.InvariantCulture) { }

			/// <summary>
			/// Builds one table row with the keys the accessor returns. The id joins project,
			/// dataset and table, as in shop:sales.orders.
			/// </summary>
			private static Dictionary<string, string> Table(string dataset, string name) => new Dictionary<string, string>
			{
				{ "GBQ_TABLE_ID", "shop:" + dataset + "." + name }, { "GBQ_TABLE_NAME", name },
				{ "GBQ_TABLE_PROJECT_ID", "shop" }, { "GBQ_TABLE_DATASET_ID", dataset },
			};

			public override List<Dictionary<string, string>> GetTables(ITableQuery Query) =>
				new List<Dictionary<string, string>> { Table("sales", "orders"), Table("staff", "people") };
		}

		[Fact]
		public void ADatasetNodeListsOnlyItsOwnTables()
		{
			var logger = new TalmeVioLogger(new LoggerConfiguration().CreateLogger());
			ServiceProvider.RegisterSingleton<ITalmeVioLogger>(logger);
			var de = new DataEngine(CultureInfo.InvariantCulture, logger);
			((IDataAccessorRegistrar)de).Register(RelationalConnectionType.GoogleBigQuery, c => new TwoDatasetAccessor());
			// The context is built on the engine that holds the registration, so lookups from the
			// view model reach TwoDatasetAccessor.
			var ctx = new ApplicationContext(de, null, null, null, null, logger, new LaunchDarklyFeatureService(null));
			var query = new SqlQuery(new RelationalConnection(RelationalConnectionType.GoogleBigQuery, "", "shop", false), null);

			var sales = new BigQueryDatasetViewModel(ctx, query, new Dictionary<string, string> { { "GBQ_DATASET_ID", "shop:sales" }, { "GBQ_DATASET_NAME", "sales" } });

			// Only orders belongs to the sales dataset, so people, from staff, must be filtered
			// out.
			Assert.Equal(new[] { "orders" }, sales.GetChildren().Select(t => t.Caption));
		}
	}
}
