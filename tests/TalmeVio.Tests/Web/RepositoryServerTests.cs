using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using SolreNix.WebServices;
using TalmeVio.Web.Licensing;
using Xunit;

namespace TalmeVio.Tests.Web {
  public class RepositoryServerTests {
    [Fact]
    public void TheUnlicensedSitesRepositoryServiceListsAFolderOfTheFileRepository() {
      // The site root (016_SolreNix/src) with its Web.config and bin/, as the web host serves it.
      string tests = Path.GetDirectoryName(new Uri(typeof(RepositoryServerTests).Assembly.CodeBase).LocalPath);
      string site = Path.GetFullPath(Path.Combine(tests, "../../../../../016_SolreNix/src"));
      string folder = "Test" + Guid.NewGuid().ToString("N");
      Directory.CreateDirectory(Path.Combine(site, "Repository", folder));
      File.WriteAllText(Path.Combine(site, "Repository", folder, "Budget.url"), "[InternetShortcut]\r\nURL=http://127.0.0.1/budget\r\nName=Budget\r\n");
      File.WriteAllText(Path.Combine(site, "Repository", folder, "Actuals.url"), "[InternetShortcut]\r\nURL=http://127.0.0.1/actuals\r\nName=Actuals\r\n");
      TalmeVio.Tests.Web.SiteBin.PlaceTestAssembly(tests, site);
      try {
        var domain = (SiteDomain)ApplicationHost.CreateApplicationHost(typeof(SiteDomain), "/", site);

        // The first request starts the site (Global.Application_Start). No licence is loaded, so its pages refuse with the
        // error page of their licence check; the repository service itself checks no licence.
        Assert.Contains("The following error has occurred", domain.Get("Default.aspx"));
        Assert.False(domain.IsLicensed());
        Assert.Equal(new[] { folder + "/Actuals.url: Actuals", folder + "/Budget.url: Budget" }, domain.List(folder));
      } finally {
        Directory.Delete(Path.Combine(site, "Repository", folder), true);
      }
    }

    /// <summary>
    /// The site's application domain; each call runs in a request to RepositoryServer.svc, as under aspNetCompatibility.
    /// </summary>
    public class SiteDomain : MarshalByRefObject {
      public bool IsLicensed() => LicenseCheck.IsValid;

      public string Get(string page) => TalmeVio.Tests.Web.SiteRequest.Get(page);

      public string[] List(string folder) {
        HttpContext.Current = new HttpContext(new SimpleWorkerRequest("WebServices/RepositoryServer.svc", "", TextWriter.Null));
        SessionStateUtility.AddHttpSessionStateToContext(HttpContext.Current, new HttpSessionStateContainer("id", new SessionStateItemCollection(),
          new HttpStaticObjectsCollection(), 10, true, HttpCookieMode.AutoDetect, SessionStateMode.InProc, false));
        TalmeVio.Web.Site.WebControls.Session.SetupSessionCollections(HttpContext.Current.Session);
        // The anonymous user the pipeline gives a request that no authentication module signed in.
        HttpContext.Current.User = new GenericPrincipal(new GenericIdentity(""), new string[0]);
        var listing = new RepositoryServer().GetRepository(new[] { "*.murl" }, null, folder, false);
        return listing.Reports.Select(report => report.Path + ": " + report.Name).ToArray();
      }
    }
  }
}
