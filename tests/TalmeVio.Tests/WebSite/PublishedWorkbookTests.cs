using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using SolreNix.WebServices;
using TalmeVio.Web.Licensing;
using Xunit;

namespace TalmeVio.Tests.WebSite {
  public class PublishedWorkbookTests {
    [Fact]
    public void APublishedWorkbookOpensRecalculatesAndExportsItsTotal() {
      // CodeBase gives the folder the tests were built to, not a shadow copy, so the relative path
      // to the site holds.
      string tests = Path.GetDirectoryName(new Uri(typeof(PublishedWorkbookTests).Assembly.CodeBase).LocalPath);
      // The site root lies five levels up from the test output folder.
      string site = Path.GetFullPath(Path.Combine(tests, "../../../../../016_SolreNix/src"));
      // A fresh folder each run, so files left by an earlier run cannot clash; deleted in finally.
      string folder = "Test" + Guid.NewGuid().ToString("N");
      Directory.CreateDirectory(Path.Combine(site, "Repository", folder));
      // ApplicationHost loads SiteDomain inside the site, so the test assembly must be in the
      // site's bin.
      TalmeVio.Tests.Web.SiteBin.PlaceTestAssembly(tests, site);
      try {
        // A new application domain rooted at the site; SiteDomain is a MarshalByRefObject, so each
        // call crosses into it.
        var domain = (SiteDomain)ApplicationHost.CreateApplicationHost(typeof(SiteDomain), "/", site);
        // The site starts unlicensed: its pages and the workbook service refuse.
        Assert.Contains("The following error has occurred", domain.Get("Default.aspx"));
        Assert.False(domain.IsLicensed());

        string report = domain.Publish(folder, BudgetXlsx());
        // Unlicensed, the plain WorkbookService is used; exceptions come back as text.
        string refused = string.Join("", domain.Open(report, licensed: false));
        Assert.Contains("ClientException", refused);
        // The refusal must carry no value from the workbook.
        Assert.DoesNotContain("3999.5", refused);
        // Export by path loads the report itself, behind the scheduling licence check.
        Assert.Contains("Invalid License", domain.ExportByPath(report));

        // Behind the check: B3 (=SUM(B1:B2)*2, no cached value) is calculated on opening.
        string[] opened = domain.Open(report, licensed: true);
        // (1234.5 + 765.25) × 2 = 1999.75 × 2 = 3999.5.
        Assert.Contains(">3999.5<", opened[0]);
        // Any non-word characters, such as quotes or escapes, may sit between "tabid" and the
        // 36-character GUID.
        string tab = Regex.Match(string.Join("", opened), "(?i)tabid\\W+([0-9a-f-]{36})").Groups[1].Value;
        Assert.NotEqual("", tab);

        Assert.Contains("3999.5", Text(domain.ExportExcel(new Guid(tab))));
        Assert.Contains("3999.5", Text(domain.ExportPdf(new Guid(tab))));

        // B1 edited in the browser: the book is recalculated and rendered again.
        string[] updated = domain.EditCell(new Guid(tab), report, "Budget?1,0\u00022000");
        // With B1 at 2000: (2000 + 765.25) × 2 = 5530.5.
        Assert.Contains(">5530.5<", string.Join("", updated));
      } finally {
        Directory.Delete(Path.Combine(site, "Repository", folder), true);
      }
    }

    /// <summary>The text of an .xlsx (its parts unzipped) or a PDF (with its streams inflated).</summary>
    static string Text(byte[] file) {
      // .xlsx is a zip, whose files start with "PK".
      if (file.Length > 1 && file[0] == 'P' && file[1] == 'K')
        using (var zip = new ZipArchive(new MemoryStream(file)))
          return string.Concat(zip.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()));
      // Latin-1 maps each byte to one character, so offsets in raw are offsets in the file.
      var latin1 = Encoding.GetEncoding(28591);
      string raw = latin1.GetString(file);
      var text = new StringBuilder(raw);
      // The lookbehind keeps "endstream" from counting as the start of a stream.
      foreach (Match stream in Regex.Matches(raw, "(?<!end)stream\r?\n")) {
        // +2 skips the two-byte zlib header, since DeflateStream reads raw deflate data.
        int start = stream.Index + stream.Length + 2, end = raw.IndexOf("endstream", start);
        // Inflated as far as the data goes (the zlib checksum after it is not read).
        var inflated = new MemoryStream();
        // A stream that is not deflate data stops the read and keeps whatever was inflated before
        // the error.
        try {
          using (var deflate = new DeflateStream(new MemoryStream(file, start, end - start), CompressionMode.Decompress))
            for (int b = deflate.ReadByte(); b >= 0; b = deflate.ReadByte())
              inflated.WriteByte((byte)b);
        } catch (Exception e) when (e is IOException || e is InvalidDataException) {
        }
        // Added after the raw text, so a value is found whether its stream was compressed or not.
        text.Append(latin1.GetString(inflated.ToArray()));
      }
      return text.ToString();
    }

    /// <summary>Sheet "Budget": A1 Rent 1234.5, A2 Travel 765.25, A3 Total =SUM(B1:B2)*2 with no cached value.</summary>
    static byte[] BudgetXlsx() {
      // The least package that opens: content types, package and workbook relationships, the
      // workbook and one sheet.
      var parts = new (string, string)[] {
        ("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>"),
        ("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>"),
        ("xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Budget\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>"),
        ("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>"),
        ("xl/worksheets/sheet1.xml", "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>"
          + "<row r=\"1\"><c r=\"A1\" t=\"inlineStr\"><is><t>Rent</t></is></c><c r=\"B1\"><v>1234.5</v></c></row>"
          + "<row r=\"2\"><c r=\"A2\" t=\"inlineStr\"><is><t>Travel</t></is></c><c r=\"B2\"><v>765.25</v></c></row>"
          + "<row r=\"3\"><c r=\"A3\" t=\"inlineStr\"><is><t>Total</t></is></c><c r=\"B3\"><f>SUM(B1:B2)*2</f></c></row>"
          + "</sheetData></worksheet>"),
      };
      var stream = new MemoryStream();
      // leaveOpen keeps stream usable after the archive is disposed; the disposal writes the zip's
      // directory, so ToArray comes after it.
      using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        foreach (var (name, xml) in parts)
          using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
            writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
      return stream.ToArray();
    }

    /// <summary>
    /// The site's application domain; each call runs in a request of one session, as the site's services run under
    /// aspNetCompatibility.
    /// </summary>
    public class SiteDomain : MarshalByRefObject {
      /// <summary>
      /// One session for every call on this instance, so the tab opened by Open is found by
      /// EditCell and the exports.
      /// </summary>
      HttpSessionStateContainer _session;

      public bool IsLicensed() => LicenseCheck.IsValid;

      public string Get(string page) => TalmeVio.Tests.Web.SiteRequest.Get(page);

      void Request(string service) {
        // A fake request to the named service file; its output is thrown away.
        HttpContext.Current = new HttpContext(new SimpleWorkerRequest("WebServices/" + service, "", TextWriter.Null));
        // Created on the first call only and reused by every later one.
        if (_session == null) {
          _session = new HttpSessionStateContainer("id", new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 10, true,
            HttpCookieMode.AutoDetect, SessionStateMode.InProc, false);
        }
        SessionStateUtility.AddHttpSessionStateToContext(HttpContext.Current, _session);
        // The site's session collections are set up once, on the first request of the session.
        if (HttpContext.Current.Session[TalmeVio.Web.Site.WebControls.Session.Passwords] == null)
          TalmeVio.Web.Site.WebControls.Session.SetupSessionCollections(HttpContext.Current.Session);
        // An anonymous user: empty name, no roles.
        HttpContext.Current.User = new GenericPrincipal(new GenericIdentity(""), new string[0]);
      }

      /// <summary>What the add-in's publisher sends: the .xlsx as it is, the XML and the CSS deflated.</summary>
      public string Publish(string folder, byte[] xlsx) {
        Request("RepositoryServer.svc");
        string xml = "<book><publishinfo><name>Budget</name><desc></desc><datepublished>2026-12-01 09:00:00</datepublished><publishedby>Tester</publishedby></publishinfo>"
          + "<sheets><sheet name=\"Budget\" /></sheets><settings><excel><calculation originalmode=\"auto\" /></excel></settings></book>";
        string css = ".s0 { font-family: Calibri; font-size: 11pt; }";
        // The report path returned here is what later calls open and export.
        return new RepositoryServer().PublishWorkbook(folder, "Budget", true, xlsx, Deflate(xml), Deflate(css));
      }

      static byte[] Deflate(string text) {
        var stream = new MemoryStream();
        // leaveOpen keeps stream readable; the final block is only written when the deflate stream
        // is disposed, so ToArray follows it.
        using (var deflate = new DeflateStream(stream, CompressionMode.Compress, true))
          deflate.Write(Encoding.UTF8.GetBytes(text), 0, Encoding.UTF8.GetByteCount(text));
        return stream.ToArray();
      }

      public string[] Open(string report, bool licensed) {
        Request("WorkbookService.svc");
        var service = licensed ? new BehindTheLicenceCheck() : new WorkbookService();
        try {
          // Any exception is returned as its text, so a refusal can be searched like a rendered
          // page.
          return service.LoadAndRender("<div path=\"" + report + "\" renderparts=\"3\" width=\"1200\" height=\"800\" containerhassize=\"true\" />", 0, 96, new string[0], new object[0][]);
        } catch (Exception e) {
          return new[] { e.ToString() };
        }
      }

      public string[] EditCell(Guid tab, string report, string edit) {
        Request("WorkbookService.svc");
        try {
          return new BehindTheLicenceCheck().UpdateAndRender("<div tabid=\"" + tab + "\" path=\"" + report + "\" renderparts=\"3\" width=\"1200\" height=\"800\" containerhassize=\"true\" />", "CellsEdited", new[] { "_EditedCells" }, new[] { edit });
        } catch (Exception e) {
          return new[] { e.ToString() };
        }
      }

      public byte[] ExportExcel(Guid tab) {
        Request("PrintRendererServer.svc");
        return new PrintRendererServer().RenderOpenReportAsStaticExcel(tab, "Budget", out _, out _);
      }

      public string ExportByPath(string report) {
        Request("PrintRendererServer.svc");
        try {
          // The result is not used; only whether the call throws matters.
          new PrintRendererServer().RenderReportAsStaticExcel(report, 0, "Budget", null, null, new string[0], new object[0][], null, null, out _, out _, out _);
          return "rendered";
        } catch (Exception e) {
          return e.ToString();
        }
      }

      public byte[] ExportPdf(Guid tab) {
        Request("PrintRendererServer.svc");
        return new PrintRendererServer().RenderOpenReportAsPdf(tab, "Budget", out _);
      }
    }

    /// <summary>The workbook service entered past its licence check, as after the check passed.</summary>
    public class BehindTheLicenceCheck : WorkbookService {
      protected override bool CheckLicense => false;
    }
  }
}
