using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Serilog;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Features;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.ReportDefinition;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;
using TalmeVio.ViewModel.VueControllers;
using Xunit;

namespace TalmeVio.Tests.ViewModel
{
	public class ReportVueControllerTests
	{
		// A cube that knows every hierarchy by the name it is asked for.
		private class CubeAccessor : TalmeVio.Data.TM1.DataAccessor
		{
			public CubeAccessor() : base(CultureInfo.InvariantCulture) { }
			public override string GetHierProp(Connection conn, string uniqueName, string prop) => uniqueName;
		}

		// The report editor's controller over a report that has only its connection (the view model is made without
		// a report, so it asks the cube for nothing, and then given it).
		private class ReportCtrl : ReportVueController
		{
			public ReportCtrl(ApplicationContext ctx, Report report) : base(ctx, null, null, null, null)
			{
				Report = new ReportViewModel(ctx, null);
				typeof(ReportViewModel).GetProperty(nameof(ReportViewModel.Report)).SetValue(Report, report);
			}

			protected override HierarchyViewModel GetSelectedHierarchy(Dictionary<string, string> query) => null;

			public IEnumerable<IEnumerable<object>> Tuples(Axes axis, TupleArray arr) => GetTupleArrayDef(axis, arr).TupleMembers;
		}

		[Fact]
		public void ATupleArrayWithNoTuplesSerializesAsNoTuples()
		{
			var logger = new TalmeVioLogger(new LoggerConfiguration().CreateLogger());
			ServiceProvider.RegisterSingleton<ITalmeVioLogger>(logger);
			var de = new DataEngine(CultureInfo.InvariantCulture, logger);
			((IDataAccessorRegistrar)de).Register(ConnectionType.TM1, ctx => new CubeAccessor());
			var ctx = new ApplicationContext(de, null, null, null, null, logger, new LaunchDarklyFeatureService(null));
			var ctrl = new ReportCtrl(ctx, new Report { Connection = new Connection(ConnectionType.TM1, "127.0.0.1", "Sales", "Budget") });
			var arr = new TupleArray { Dimensionality = new StringArrayVariable(new[] { "[Region]" }), Tuples = new StringVariableArray2D() };

			Assert.Equal("[]", JsonConvert.SerializeObject(ctrl.Tuples(Axes.Rows, arr)));
		}
	}
}
