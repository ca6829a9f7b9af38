/*
 * Tests the site's spreadsheet HTML serialisers. NewBook registers one logger under its own type
 * and under ITalmeVioLogger, then builds a WebBook over an invariant-culture data engine; other
 * test classes reuse it. One test calls the private GetImageTag through reflection to check that a
 * microchart image URL is built from info passed in for another cell. Two render a
 * RepeaterSerialiser to text and check that horizontal and grid layouts emit white-space:nowrap.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Web.UI;
using Serilog;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Site.UserControl.SpreadsheetControls;
using TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions;
using Xunit;

namespace TalmeVio.Tests.WebSite {
  public class SpreadsheetControlsTests {
    internal static WebBook NewBook() {
      var logger = new TalmeVioLogger(new LoggerConfiguration().CreateLogger());
      ServiceProvider.RegisterSingleton(logger);
      ServiceProvider.RegisterSingleton<ITalmeVioLogger>(logger);
      return new WebBook(new DataEngine(CultureInfo.InvariantCulture, logger), CultureInfo.InvariantCulture);
    }

    // A serialiser in the middle of writing a cell that has no cell info of its own.
    class GridSerialiser : HtmlVirtualGridSerialiser {
      /// <summary>
      /// The base constructor gets zero padding and nulls for its other dependencies; only the
      /// current-cell state is filled in.
      /// </summary>
      public GridSerialiser() : base(new TalmeVioLogger(new LoggerConfiguration().CreateLogger()), null, new Padding(0), null) {
        cellToWriteState = new CurrentCellState();
      }
    }

    [Fact]
    public void TheMicrochartOfAReferencedCellIsFoundFromThatCellsInfo() {
      // The referenced cell B2 holds the microchart; its info is passed in, the cell being written has none.
      var serialiser = new GridSerialiser { Book = NewBook() };
      SpreadsheetGear.IRange b2 = SpreadsheetGear.Factory.GetWorkbookSet(CultureInfo.InvariantCulture).Workbooks.Add().Worksheets[0].Cells["B2"];
      var info = new WebCellInfo {
        CellContentType = WebCellInfo.CellContentTypes.MicrochartFormula,
        FunctionInfo = new MicroChartsFunctionInfo(MicroChartsFunctionType.WinLose, 1, 1f, 1f)
      };
      // The overload is picked by its exact parameter list, whose last entry is a by-ref string
      // that receives the result.
      MethodInfo getImageTag = typeof(HtmlSerialiser).GetMethod("GetImageTag", BindingFlags.Instance | BindingFlags.NonPublic, null,
        new[] { typeof(SpreadsheetGear.IRange), typeof(bool), typeof(WebCellInfo), typeof(string).MakeByRefType() }, null);

      // args[3] starts as null; after Invoke, reflection writes the by-ref string back into that
      // slot of the array.
      var args = new object[] { b2, true, info, null };
      Assert.True((bool)getImageTag.Invoke(serialiser, args));
      Assert.Contains("MicrochartRenderer.aspx?guid=", (string)args[3]);
      Assert.Contains("&c=1&r=1&", (string)args[3]);
    }

    [Fact]
    public void AHorizontalRepeaterKeepsItsItemsOnOneLine() {
      var repeater = new WebRepeater { Layout = Repeater.Layouts.Horizontal, Width = 100, Height = 50 };
      var serialiser = new RepeaterSerialiser(NewBook(), 100, repeater, 0, null, new Padding(0)) { WriteTopLeft = false };

      var html = new StringWriter();
      // RenderControl writes through an HtmlTextWriter into the StringWriter, so the whole markup
      // can be searched as one string.
      serialiser.RenderControl(new HtmlTextWriter(html));

      Assert.Contains("white-space:nowrap", html.ToString());
    }

    [Fact]
    public void AGridRepeaterKeepsEachGridRowOnOneLine() {
      // Grid layout needs two data sources (rows and columns); its rows are broken only by the br written per grid row.
      var repeater = new WebRepeater { Layout = Repeater.Layouts.Grid, Width = 100, Height = 50 };
      // Both sources keep their defaults; the assertion looks only for the nowrap style, not for
      // any item content.
      repeater.DataSources.Add(new Repeater.DataSource());
      repeater.DataSources.Add(new Repeater.DataSource());
      var serialiser = new RepeaterSerialiser(NewBook(), 100, repeater, 0, null, new Padding(0)) { WriteTopLeft = false };

      var html = new StringWriter();
      serialiser.RenderControl(new HtmlTextWriter(html));

      Assert.Contains("white-space:nowrap", html.ToString());
    }
  }
}
