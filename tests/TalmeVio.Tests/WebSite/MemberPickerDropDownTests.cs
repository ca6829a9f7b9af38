/*
 * Renders a MemberPickerDropDown outside any page and checks that pre-render puts the member's
 * unique name in a hidden field and its caption, read from the data accessor, in the text box. The
 * test registers a logger, builds a data engine whose TM1 connections get an accessor with fixed
 * metadata, and stores that engine in a session on a hand-built HttpContext. The control's
 * declared children are set by reflection before PreRender is called.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.SessionState;
using System.Web.UI.HtmlControls;
using Serilog;
using SolreNix.UserControl;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using Xunit;

namespace TalmeVio.Tests.WebSite {
  public class MemberPickerDropDownTests {
    // A cube whose metadata gives the member's caption and hierarchy.
    private class CubeAccessor : TalmeVio.Data.TM1.DataAccessor {
      public CubeAccessor() : base(CultureInfo.InvariantCulture) { }
      /// <summary>
      /// Any property other than the caption answers with the hierarchy name, so the caption lookup
      /// for the member yields Budget.
      /// </summary>
      public override string GetMemberProp(Connection conn, string uniqueName, string prop) => prop == "MEMBER_CAPTION" ? "Budget" : "[Scenario]";
    }

    private static void SetField(object control, string name, object value) =>
      typeof(MemberPickerDropDown).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(control, value);

    [Fact]
    public void APickerShowingAMemberCarriesItsUniqueName() {
      var logger = new TalmeVioLogger(new LoggerConfiguration().CreateLogger());
      ServiceProvider.RegisterSingleton<ITalmeVioLogger>(logger);
      var de = new DataEngine(CultureInfo.InvariantCulture, logger);
      ((IDataAccessorRegistrar)de).Register(ConnectionType.TM1, ctx => new CubeAccessor());
      // The request the control renders in; with no page, it takes the data engine from the session.
      HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1/", ""), new HttpResponse(TextWriter.Null));
      // An in-process session is attached so that the Session indexer on the next line has a store
      // to hold the engine.
      SessionStateUtility.AddHttpSessionStateToContext(HttpContext.Current, new HttpSessionStateContainer("id", new SessionStateItemCollection(),
        new HttpStaticObjectsCollection(), 10, true, HttpCookieMode.AutoDetect, SessionStateMode.InProc, false));
      HttpContext.Current.Session[TalmeVio.Web.Site.WebControls.Session.DataEngine] = de;
      try {
        // The child controls the .ascx declares, as the page parser makes them.
        var picker = new MemberPickerDropDown { ID = "mpdd0", ClientIDMode = System.Web.UI.ClientIDMode.Static };
        SetField(picker, "lbl", new HtmlGenericControl("div"));
        SetField(picker, "mem", new HtmlInputText());
        SetField(picker, "ddbutton", new HtmlImage());
        SetField(picker, "hierun", new HtmlInputHidden());
        SetField(picker, "memun", new HtmlInputHidden());
        SetField(picker, "memtree", new MemberTree());
        // baseurl is a private field of the base UserControl type, so it has to be looked up on
        // that type rather than on MemberPickerDropDown.
        typeof(TalmeVio.Web.Site.WebControls.UserControl).GetField("baseurl", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(picker, "");

        picker.Connection = new Connection(ConnectionType.TM1, "127.0.0.1", "Sales", "Budget");
        picker.Member = "[Scenario].[Budget]";
        picker.LabelText = "Scenario";
        // Page_PreRender is private, so it is invoked by reflection with the picker as sender, in
        // place of a page lifecycle.
        typeof(MemberPickerDropDown).GetMethod("Page_PreRender", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(picker, new object[] { picker, EventArgs.Empty });

        // The field is read back through reflection because it is private; its value must be the
        // unique name set on Member.
        Assert.Equal("[Scenario].[Budget]", ((HtmlInputHidden)typeof(MemberPickerDropDown).GetField("memun", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(picker)).Value);
        Assert.Equal("Budget", ((HtmlInputText)typeof(MemberPickerDropDown).GetField("mem", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(picker)).Value);
      } finally {
        // HttpContext.Current is shared by the code that runs after this test, so it is reset even
        // when an assertion fails.
        HttpContext.Current = null;
      }
    }
  }
}
