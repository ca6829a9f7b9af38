using System.Collections.Generic;
using System.Globalization;
using Serilog;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Features;
using TalmeVio.ViewModel;
using Xunit;

namespace TalmeVio.Tests.ViewModel
{
	public class SessionCalculationSettingsViewModelTests
	{
		// A cube whose session settings (those of another connection to it) use the calendar hierarchy.
		private class CubeAccessor : TalmeVio.Data.TM1.DataAccessor
		{
			public CubeAccessor() : base(CultureInfo.InvariantCulture) { }
			protected override SessionConnection GetSessionConnection(Connection conn) => new SessionConnection("s")
			{
				CalculationSettings = new SessionCalculationSettings { TimeHierarchy = "[Date].[Calendar]", YearsLevel = "[Date].[Calendar].[Year]", QuartersLevel = "", MonthsLevel = "" }
			};
			public override List<Dictionary<string, string>> GetHierLevels(Connection conn, string hierarchy) => new List<Dictionary<string, string>>
			{
				new Dictionary<string, string> { ["LEVEL_UNIQUE_NAME"] = hierarchy + ".[Year]", ["LEVEL_CAPTION"] = "Year", ["LEVEL_NUMBER"] = "1" }
			};
		}

		// The detected settings reach the picker and the level choices.
		[Fact]
		public void AutoDetectShowsTheHierarchyAndLevelsItCopied()
		{
			var book = StandInWorkbook.Create(out var de);
			((IDataAccessorRegistrar)de).Register(ConnectionType.TM1, c => new CubeAccessor());
			var logger = new TalmeVioLogger(new LoggerConfiguration().CreateLogger());
			var ctx = new ApplicationContext(de, book, new TalmeVio.Excel.Model.Settings.UserSettings(), null, null, logger, new LaunchDarklyFeatureService(null));
			var other = new Connection(ConnectionType.TM1, "127.0.0.1", "Sales", "Budget") { Id = book.GetAvailableConnectionID() };
			book.Connections.Add(other);

			// Blank settings, as the session calculations form starts them. The editor's connection is set
			// after construction so that its hierarchy picker, built without one, reads no cube tree.
			var vm = new SessionCalculationSettingsViewModel(ctx, null, new SessionCalculationSettings());
			typeof(SessionCalculationSettingsViewModel).GetProperty("Connection").SetValue(vm, new Connection(ConnectionType.TM1, "127.0.0.1", "Sales", "Budget") { Id = other.Id + 1 });
			vm.AutoDetectSettings();

			Assert.Equal("[Date].[Calendar]", vm.HierarchyPicker.SelectedHierarchy);
			Assert.Equal("[Date].[Calendar].[Year]", vm.YearsLevel?.Name);
		}
	}
}
