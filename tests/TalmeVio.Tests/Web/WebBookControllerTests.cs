using System.Reflection;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Mvc.Model;
using Xunit;

namespace TalmeVio.Tests.Web {
  public class WebBookControllerTests {
    // A site book over a blank workbook, set up as the site sets one up before its controller is built.
    static WebBook NewBook() {
      var book = TalmeVio.Tests.WebSite.SpreadsheetControlsTests.NewBook();
      book.SetupWorkbook(null);
      return book;
    }

    [Fact]
    public void AnAspectSavedUnderAnExistingNameIsKeptOnce() {
      var book = NewBook();
      book.AllowUserAspects = true;
      var controller = new WebBookController(book);

      // Each save ends by writing the list through the site's repository, which has no request here; the list is
      // built before that write, so whatever the write does is set aside.
      Record.Exception(() => controller.AddAspect("Budget", false));
      Record.Exception(() => controller.AddAspect("budget", false));

      Assert.Equal("budget", Assert.Single(book.UserAspects).Name);
    }

    [Fact]
    public void DeletingAChartOutsideAnyGridBuildsTheDeleteCommand() {
      var book = NewBook();
      var sheet = (WebSheet)book.Worksheets.Add("Report");
      sheet.Charts.Add(new WebChart { Name = "Chart 1" });
      var controller = new WebBookController(book);
      var action = new TalmeVio.Controller.Action(0, "Delete Chart");

      // The command is built but not run: running it deletes the sheet's chart shape, which the stand-in workbook does not keep.
      MethodInfo deleteChart = typeof(WebBookController).GetMethod("DeleteChart", BindingFlags.Instance | BindingFlags.NonPublic);
      deleteChart.Invoke(controller, new object[] { "Report", 0, action });

      Assert.Single(action.Commands);
    }
  }
}
