using System.Collections.Generic;
using System.Linq;
using Serilog;
using TalmeVio.Data.Access;
using TalmeVio.Features;
using TalmeVio.Model;
using TalmeVio.View.Treemaps;
using TalmeVio.ViewModel;
using Xunit;

namespace TalmeVio.Tests.ViewModel
{
	public class TreemapViewModelTests
	{
		private static TreemapValue Area(TreemapValue parent, string caption, double size)
		{
			var area = new TreemapValue(parent) { Size = size };
			area.Captions.Add(caption);
			area.UniqueNames.Add("[" + caption + "]");
			if (parent != null)
				(parent.Children ?? (parent.Children = new List<TreemapValue>())).Add(area);
			return area;
		}

		// After a drill the cached areas start one level down, and the depth limit moves down with them.
		[Fact]
		public void AfterADrillOnlyTheLowestAreasAreDrawnWhenParentsAreNotPlotted()
		{
			var book = StandInWorkbook.Create(out var de);
			var logger = new TalmeVioLogger(new LoggerConfiguration().CreateLogger());
			ServiceProvider.RegisterSingleton<TalmeVio.View.ICaptionProvider>(new TalmeVio.Web.Mvc.View.CaptionProvider());
			var ctx = new ApplicationContext(de, book, new TalmeVio.Excel.Model.Settings.UserSettings(), null, null, logger, new LaunchDarklyFeatureService(null));
			// A worksheet treemap of regions, countries and cities: two levels plotted, parents not drawn.
			var treemap = new Treemap { DataSourceType = DataSourceTypes.Tabular, PlotMaxLevels = 2, ParentPlottingMode = Treemap.ParentPlottingModes.LowestOnly, Width = 200, Height = 100 };
			var europe = Area(null, "Europe", 6);
			var france = Area(europe, "France", 4);
			Area(france, "Paris", 3);
			Area(france, "Lyon", 1);
			Area(Area(europe, "Spain", 2), "Madrid", 2);
			var all = new List<TreemapValue> { europe };
			var vm = new TreemapViewModel(ctx, treemap);
			vm.Redraw(b => b.CalculateLayoutForDrilledPath(new List<RowsetColumn>(), all, 1f));

			// Drilled into Europe and redrawn from the cached areas, as RefreshTreemap does.
			treemap.DrillPath.Add("Europe");
			vm.Redraw(b => b.CalculateLayoutForDrilledPath(new List<RowsetColumn>(), all, 1f));

			Assert.Equal(new[] { "Paris", "Lyon", "Madrid" }, vm.Values.Select(v => v.TreeMapValue.Captions[0]));
		}
	}
}
