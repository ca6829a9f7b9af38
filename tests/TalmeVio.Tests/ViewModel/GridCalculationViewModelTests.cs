using System;
using System.Collections.Generic;
using System.Globalization;
using Serilog;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Features;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.ViewModels.Calculations;
using Xunit;

namespace TalmeVio.Tests.ViewModel
{
	public class GridCalculationViewModelTests
	{
		// A cube whose connection drops on every member lookup; it lists no hierarchies.
		private class DroppingCubeAccessor : TalmeVio.Data.TM1.DataAccessor
		{
			public DroppingCubeAccessor() : base(CultureInfo.InvariantCulture) { }
			protected override Dictionary<string, string> RetrieveOlapRowImpl(Connection Conn, Guid Schema, object[] Restrictions) =>
				throw new LostConnectionException("The connection to the server was lost.");
			protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, Guid Schema, object[] Restrictions) =>
				new List<Dictionary<string, string>>();
		}

		// A lost connection while reading a linked member is reported, not taken as "no such member".
		[Fact]
		public void ALostConnectionWhileReadingALinkedMemberReachesTheCaller()
		{
			var logger = new TalmeVioLogger(new LoggerConfiguration().CreateLogger());
			ServiceProvider.RegisterSingleton<ITalmeVioLogger>(logger);
			var de = new DataEngine(CultureInfo.InvariantCulture, logger);
			((IDataAccessorRegistrar)de).Register(ConnectionType.TM1, c => new DroppingCubeAccessor());
			// The calculation editor takes its context from the service provider.
			ServiceProvider.RegisterSingleton(new ApplicationContext(de, null, null, null, null, logger, new LaunchDarklyFeatureService(null)));
			var grid = new Grid();
			grid.Report.Connection = new Connection(ConnectionType.TM1, "127.0.0.1", "Sales", "LinkedCalcs");
			var calc = new ClientCalculatedMember(new List<string> { "[Region].[North]" }, "[Calc].[Growth]", "Growth");

			Assert.Throws<LostConnectionException>(() => new GridCalculationViewModel(calc, grid));
		}
	}
}
