/*
 * Holds two view-model checks. An axis options editor must leave the interval automatic (NaN) when
 * automatic is ticked after a value is typed. A connection editor must offer personal access token
 * authentication for this connection type.
 */
using Serilog;
using TalmeVio.Features;
using TalmeVio.Model.Charting;
using TalmeVio.ViewModel;
using Xunit;

namespace TalmeVio.Tests.ViewModel
{
	public class ChartAxisOptionsTests
	{
		[Fact]
		public void TickingAutomaticIntervalAfterTypingOneLeavesTheAxisAutomatic()
		{
			var logger = new TalmeVioLogger(new LoggerConfiguration().CreateLogger());
			var ctx = new ApplicationContext(null, null, null, null, null, logger, new LaunchDarklyFeatureService(null));
			var axis = new AxisTemplate("axisy");
			var options = new ChartAxisOptionsViewModel(ctx, axis);

			options.Interval = 5;
			// Ticking automatic after typing 5 must win when the edit is accepted, and the
			// assertion reads NaN on the axis as automatic.
			options.IsIntervalAuto = true;
			options.AcceptEdit();

			Assert.True(double.IsNaN(axis.Interval));
		}
	}

	public class ConnectionAuthenticationTypesTests
	{
		[Fact]
		public void ThePersonalAccessTokenChoiceIsTokenAuthentication()
		{
			var book = StandInWorkbook.Create(out var de);
			var logger = new TalmeVioLogger(new LoggerConfiguration().CreateLogger());
			ServiceProvider.RegisterSingleton<ITalmeVioLogger>(logger);
			// Runs the view-model registrations before the ConnectionViewModel is built.
			TalmeVio.ViewModel.DependencyInjection.Inject();
			var ctx = new ApplicationContext(de, book, new TalmeVio.Excel.Model.Settings.UserSettings(), null, null, logger, new LaunchDarklyFeatureService(null));
			ServiceProvider.RegisterSingleton(ctx);

			// The authentication choices are read straight from the new view model, with no
			// further setup.
			var vm = new ConnectionViewModel(ctx, new TalmeVio.Data.Connection(TalmeVio.Data.ConnectionType.Britevio, "https://britevio.example", "", ""));

			Assert.Contains(vm.AuthenticationTypes, t => t.Key == TalmeVio.Data.AuthenticationTypes.Pat);
		}
	}
}
