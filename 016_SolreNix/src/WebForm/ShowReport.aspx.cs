/*
 * Serves report requests. ShowReport reads the query string and splits known option names from
 * report parameters. It then acts on XL3ReportType: it transfers to another page, streams a
 * rendered file as a download, or opens an interactive sheet, which needs a DPI value. When no DPI
 * is known, it saves its state in ViewState and waits for the postback that sub_Click handles.
 * Report, Mode, dpi, the options and Params reach the target page through Context.Items. The two
 * chart classes render PNG images from a workbook looked up by guid, first in OpenWorkbooks and
 * then in Application state, which they cache back into OpenWorkbooks.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using SpreadsheetGear;
using TalmeVio.Security.Cryptography;
using TalmeVio.Web;
using TalmeVio.Web.Auth;
using TalmeVio.Web.Extensions;
using TalmeVio.Web.Licensing;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Mvc.View.Charts;
using TalmeVio.Web.Repository;
using TalmeVio.Web.Site;
using static TalmeVio.Web.Site.PdfRenderer;
using TalmeVio.Web.SpreadsheetFunctions;
using TalmeVio;
using Parameter = TalmeVio.Model.Parameter;
using ParameterCollection = TalmeVio.Model.ParameterCollection;

namespace SolreNix.WebForm
{
	/// <summary>
	/// Request passing does not work on IIS7 integrated mode, it only works in classic mode as the authentication module has already run.
	/// So, we have to use Server.Transfer, which treats the path relative to our directory (WebForm), so page details have to be specified in this form!
	/// </summary>
	public partial class ShowReport : TalmeVio.Web.Site.WebControls.Page
    {
		/// <summary>
		/// AddCommonParametersToRedirect copies these query values onto a redirect address, but
		/// only when that address points into the application directory.
		/// </summary>
		static String[] CommonParameters = new string[] { "iApp", "v9app", "Toolbar" };

		/// <summary>
		/// Options read as booleans. They are kept out of the report parameters and passed on under
		/// the same names, as Context.Items entries or ViewState entries.
		/// </summary>
		static string[] BooleanOptionNames = new string[]
		{ 
			"RefreshData", 
			"HorizontalScrollBar",
			"VerticalScrollBar",
			"SheetTabs",
			"ToolBar",
			"ForExcel"
		};

		/// <summary>
		/// Options passed on as strings, in the same way as BooleanOptionNames.
		/// </summary>
		static string[] StringOptionNames = new string[]
		{ 
			"DefaultTargetFrame" 
		};
		
		protected void Page_Load(object sender, EventArgs e)
		{
			// A postback comes from the DPI form and is handled by sub_Click, so the query-string
			// work must not run a second time.
			if (Page.IsPostBack)
				return;

			try
			{
				// Any query key not in this list becomes a report parameter. For example,
				// ?rep=a&Region=North&dpi=120 gives one parameter, Region.
				List<string> KnownQueryParameters = new List<string>
                {
                    "rep",
                    "dpi",
					"DesignMode",
					"Width",
					"Height",
					"iApp",
					"XL3ReportType"
                };

				foreach (String boolopt in BooleanOptionNames)
					KnownQueryParameters.Add(boolopt);

				foreach (String stropt in StringOptionNames)
					KnownQueryParameters.Add(stropt);

				string strFileName = Request.QueryString["rep"];
				int dpi = 0;
				// A missing or non-numeric dpi gives 0, which the default branch treats as no DPI
				// supplied.
				if (int.TryParse(Request.QueryString["dpi"], out dpi) == false)
					dpi = 0;

				// Only options present with a non-empty value get an entry, so absent options are
				// never written to Context or ViewState.
				var bools = GetBoolsFromQueryString(BooleanOptionNames);
				var strs = GetStringsFromQueryString(StringOptionNames);

				if (string.IsNullOrEmpty(strFileName))
					throw new Exception("No report specified in URL");

				string designMode = Request.QueryString["DesignMode"];

				// Preview reports always show the toolbar, overriding any ToolBar value in the
				// URL.
				if (strFileName.StartsWith("__preview__"))
				{
					bools["ToolBar"] = true;
				}

				ParameterCollection urlParams = new ParameterCollection();
				bool haveParams = false;
				// The loop walks by index so GetValues(i) can fetch every value of a repeated key.
				// Keys that HasMultipleParameters rejects keep a single Value.
				for (int i = 0; i < Request.QueryString.Count; i++)
				{
					String key = Request.QueryString.Keys[i];

					if (KnownQueryParameters.Contains(key))
						continue;

					Parameter param = new Parameter(key);
					if (TalmeVio.Web.Request.HasMultipleParameters(Request, key))
						param.Values = Request.QueryString.GetValues(i);
					else
					{
						param.Value = Request.QueryString[i];
					}
					urlParams.Add(param);
					// Params is stored later only when the URL carried at least one parameter.
					haveParams = true;
				}

				// ToLower makes the type match case-insensitive. A missing type becomes empty and
				// falls to the default branch.
				String opsys = (Request.QueryString["XL3ReportType"] ?? string.Empty).ToLower();

				switch (opsys)
				{
					case "rs":
						{
							// The report name reaches the target page through Context.Items.
							// Passing true to Transfer keeps the query string and form
							// collections.
							this.Context.Items["Report"] = strFileName;
							string url = "ReportingServicesReportMain.aspx";

							this.Server.Transfer(url, true);
							break;
						}
					case "htmlfixed":
						this.Server.Transfer("HtmlReport.aspx", true);
						break;
					// Each of these formats is rendered in-process by PrintRendererServer and
					// written to the response as a downloadable file.
					case "excellive":
					case "pdf":
					case "csv":
					case "txt":
					case "excel":
					case "excelfixed":
					case "offlinepdf":
					case "powerpoint":
						{
							string fileNameWithoutExtension, extension, contentType;
							string[] errors;
							byte[] data;

							var pdfRenderer = PdfRenderers.PdfDocumentServices;
							TalmeVio.Model.Scheduling.RenderAreaType raType;
							string sheetName;
							// A sheet name in the query limits rendering to that sheet. Without
							// one, the whole book is rendered and sheetName is null.
							if (Request.QueryString["XL3ActiveWorksheetName"] != null)
							{
								raType = TalmeVio.Model.Scheduling.RenderAreaType.Sheet;
								sheetName = Request.QueryString["XL3ActiveWorksheetName"];
							}
							else
							{
								raType = TalmeVio.Model.Scheduling.RenderAreaType.Book;
								sheetName = null;
							}
							// Names and values are parallel arrays in urlParams order. Values are
							// read from Value, one entry per parameter.
							string[] paramNames = urlParams.Select(p => p.Name).ToArray();
							string[] paramValues = urlParams.Select(p => p.Value).ToArray();

							var renderer = new SolreNix.WebServices.PrintRendererServer();

							renderer.CalledFromScheduling = false;
							if (opsys == "pdf")
							{
								data = renderer.RenderReportAsPdf(strFileName, (int)raType, sheetName, CurrentCulture.Name, null, paramNames, paramValues, null, null, (int)pdfRenderer, out fileNameWithoutExtension, out errors);
								extension = "pdf";
								contentType = "application/pdf";
							}
							else if (opsys == "offlinepdf")
							{
								// offlinepdf asks for a multisheet render of type Pdf and sends
								// the result as a zip archive.
								data = renderer.RenderReportAsMultisheetFile(strFileName, (int)raType, sheetName, CurrentCulture.Name, null, paramNames, paramValues, null, null, null, true, out fileNameWithoutExtension, out errors, TalmeVio.Model.Scheduling.ReportRenderType.Pdf, false);
								extension = "zip";
								contentType = "application/zip";
							}
							else if (opsys == "powerpoint")
							{
								data = renderer.RenderReportAsPowerPoint(strFileName, (int)raType, CurrentCulture.Name, null, null, paramNames, paramValues, null, null, out fileNameWithoutExtension, out errors);
								extension = "pptx";
								contentType = "application/vnd.openxmlformats-officedocument.presentationml.presentation";
							}
							else
							{
								// These renderers return their own extension through an out
								// parameter, so the content type is looked up from it afterwards.
								// Both excel and excelfixed fall to the static Excel renderer.
								switch (opsys)
								{
									case "csv":
										data = renderer.RenderReportAsCsv(strFileName, sheetName, CurrentCulture.Name, null, paramNames, paramValues, null, null, out fileNameWithoutExtension, out extension, out errors);
										break;
									case "txt":
										data = renderer.RenderReportAsText(strFileName, sheetName, CurrentCulture.Name, null, paramNames, paramValues, null, null, out fileNameWithoutExtension, out extension, out errors);
										break;
									case "excellive":
										data = renderer.RenderReportAsLiveExcel(strFileName, (int)raType, sheetName, CurrentCulture.Name, null, paramNames, paramValues, null, null, out fileNameWithoutExtension, out extension, out errors);
										break;
									default:
										data = renderer.RenderReportAsStaticExcel(strFileName, (int)raType, sheetName, CurrentCulture.Name, null, paramNames, paramValues, null, null, out fileNameWithoutExtension, out extension, out errors);
										break;
								}

								contentType = TalmeVio.MimeTypes.GetMimeType(extension, true);
							}

							// Clearing drops any output buffered so far, so the response body
							// holds only the file bytes.
							this.Response.Clear();

							// With vue=Y a different writer is used, and it receives the extension
							// with a leading dot. WriteAttachment receives it without the dot.
							if (Request.QueryString["vue"] == "Y")
								TalmeVio.Web.Site.MvcShim.Controller.Dispatcher.WriteVueDownloadResponse(this.Response, fileNameWithoutExtension, "." + extension, data);
							else
								TalmeVio.Web.Response.WriteAttachment(this.Response, contentType, fileNameWithoutExtension, extension, data);

							break;
						}
					case "rescue":
						{
							// The request needs the "rescue" permission. The exception thrown
							// otherwise is caught below and written to the response.
							if (!TalmeVio.Web.Security.Permissions.IsAllowed("rescue"))
							{
								throw new Exception("Permission Denied");
							}

							// The report is loaded with the Rescue option and prepared for export.
							// The workbook is then saved in its own file format, not converted.
							var renderer = new WebRenderer(this);
							renderer.LoadReport(strFileName, this, WebRenderer.LoadOptions.Rescue, false);
							renderer.PrepareForExport(true);

							byte[] data = renderer.Book.Workbook.SaveToMemory(renderer.Book.Workbook.FileFormat);
							string filename = System.IO.Path.GetFileName(renderer.Book.Workbook.Name);
							string extension = System.IO.Path.GetExtension(filename);
							// When the workbook name has no extension, the format's extension is
							// appended. For example, "Sales" gets that extension added, so the
							// MIME lookup has something to match.
							if (string.IsNullOrEmpty(extension))
							{
								extension = renderer.Book.Workbook.FileFormat.GetFileExtension();
								filename += extension;
							}
							string contentType = TalmeVio.MimeTypes.GetMimeType(extension, true);

							this.Response.Clear();
							TalmeVio.Web.Response.WriteAttachment(this.Response, contentType, filename, data);

							break;
						}
					case "backup":
						{
							// The backup is always sent as backup.xlsx with the xlsx MIME type,
							// whatever the report name.
							Repository repository = new Repository();
							byte[] data = repository.GetBackup(strFileName);
							this.Response.Clear();
							TalmeVio.Web.Response.WriteAttachment(this.Response, TalmeVio.MimeTypes.GetMimeType(".xlsx", true), "backup.xlsx", data);
							break;
						}
					default:
						{
							// DPI comes from the query. ForExcel overrides it with 96, and the
							// session value fills in when it is still 0. For example, no dpi in
							// the URL with 120 in the session gives 120, and ForExcel=true with
							// dpi=150 gives 96.
							bool ForExcel = bools.ContainsKey("ForExcel") ? bools["ForExcel"] : false;
							if (ForExcel) //USE STANDARD DPI WHEN RENDERING FOR EXCEL.
								dpi = 96;
							if (dpi <= 0 )
							{
								var sessionDpi = Session["Dpi"];
								if (sessionDpi != null)
									dpi = (int)sessionDpi; //USE DPI THAT THE USER HAS!
							}

							// With a DPI known, the sheet page is reached directly. iApp=true is
							// refused when the licence lacks iApp.
							if (dpi > 0)
							{
								if (Request.QueryString["iApp"] == "true" && LicenseCheck.HasiApp == false)
									throw new Exception("iApp disabled.");

								// The DPI is saved in the session so later requests without a dpi
								// value reuse it.
								Session["Dpi"] = dpi;
								this.Context.Items["Report"] = strFileName;
								this.Context.Items["Mode"] = "SHEET";
								this.Context.Items["dpi"] = dpi;

								this.AddOptions(this.Context, bools);
								this.AddOptions(this.Context, strs);
								if (designMode != null && designMode != "")
									this.Context.Items["DesignMode"] = designMode;
								if (haveParams)
									this.Context.Items["Params"] = urlParams;

								// GetTransferUrl returns null after it has already redirected a
								// URL-type report. In that case no transfer follows.
								var url = GetTransferUrl(strFileName, ForExcel);

								if (url != null)
									Server.Transfer(url, true);
							}
							else
							{
								// Without a DPI the page renders its own form instead. Everything
								// sub_Click needs is kept in ViewState, and the parameters are
								// flattened by JoinParameters because GetParameters rebuilds them
								// from a string.
								this.ViewState["QueryString"] = Request.QueryString.ToString();
								this.ViewState["Report"] = strFileName;
								this.ViewState["Mode"] = "SHEET";
								this.ViewState["dpi"] = dpi;

								this.AddOptions(this.ViewState, bools);
								this.AddOptions(this.ViewState, strs);
								if (designMode != null && designMode != "")
									this.ViewState["DesignMode"] = designMode;
								if (haveParams)
									this.ViewState["Params"] = JoinParameters(urlParams);
							}
							break;
						}
				}
			}
			catch (System.Threading.ThreadAbortException)
			{
				// no action - normal behaviour. Thread Abort exception will be thrown by Response.End
			}
			catch (Exception ex)
			{
				// Any other failure, including the exceptions thrown above for a missing report,
				// denied permission or disabled iApp, is logged and written into the response.
				ExceptionHandler.LogAndWriteError(ex, Response);
			}
		}

		/// <summary>
		/// Picks the target page from the report's file format. SharePoint-embedded names starting
		/// with '@' are encrypted: the '@' is stripped and spaces are turned back into '+' before
		/// decrypting, since a raw '+' in a query string decodes to a space.
		/// </summary>
		private string GetTransferUrl(String strFileName, bool ForExcel)
		{
			TalmeVio.Model.PublishedFiles.FileFormats f;

			if (Request.QueryString["embedded"] == "SharePoint" && strFileName.StartsWith("@"))
			{
				f = TalmeVio.Model.PublishedFiles.FileFormat.GetFileFormat(StringCipher.DecryptWithRandomness(strFileName.TrimStart(new[] { '@' }).Replace(' ', '+')));
			}
			else
			{
				f = TalmeVio.Model.PublishedFiles.FileFormat.GetFileFormat(strFileName);
			}

			// For URL-type files, Redirect with false does not end the response. CompleteRequest
			// skips the rest of the pipeline, and null tells callers not to transfer.
			if (f == TalmeVio.Model.PublishedFiles.FileFormats.Url)
			{
				Repository repository = new Repository();
				string redirect = repository.GetUrlFileAddress(strFileName);

				FixSharedWebserverUrl(ref redirect);

				Response.Redirect(redirect, false);
				this.Context.ApplicationInstance.CompleteRequest();
				return null;
			}

			switch (f)
			{
				case TalmeVio.Model.PublishedFiles.FileFormats.Analyticsbook:
				case TalmeVio.Model.PublishedFiles.FileFormats.AnalyticsbookZip:
				case TalmeVio.Model.PublishedFiles.FileFormats.SQLAnalyticsbook:
					return "AnalyticsbookMain.aspx";
				default:
					// The order sets precedence: iApp wins over the portal, and the portal wins
					// over the Excel and workbook choice.
					if (Request.QueryString["iApp"] == "true")
						return "iThing.aspx";
					else if (Request.QueryString["XL3Portal"] == "true" && TalmeVio.Web.Core.AppSettings.UseNewPortal)
						return "../Default.aspx";
					else if (!ForExcel)
						return "WorkbookMain.aspx";
					else
						return "ReportExcel.aspx";
			}
		}

		/// <summary>
		/// Strips the first alternate site prefix that matches case-insensitively and rebuilds the
		/// rest with CombinePath. For example, with alternates "SiteA,SiteB", a redirect
		/// "SiteBreports/x" passes "reports/x" to CombinePath.
		/// </summary>
		private void FixSharedWebserverUrl(ref string redirect)
		{
			var AlternateWebsites = TalmeVio.Web.Core.AppSettings.WebSiteAlternateUrls?.Split(',');
			if (AlternateWebsites != null)
			{
				foreach (string WebSite in AlternateWebsites)
				{
					// we could be situated in the alternative website. Check whether the redirect path is rooted in this site.
					if (!string.IsNullOrEmpty(WebSite) && redirect.StartsWith(WebSite, StringComparison.OrdinalIgnoreCase))
					{
						redirect = TalmeVio.Web.Path.CombinePath(redirect.Substring(WebSite.Length));
						break;
					}
				}
			}

			// Common parameters are added whether or not a prefix was stripped.
			AddCommonParametersToRedirect(ref redirect);
		}

		/// <summary>
		/// Appends each common parameter present in the current query, URL-encoded and joined with
		/// '&amp;'. This happens only when the redirect contains the application directory followed
		/// by a slash.
		/// </summary>
		private void AddCommonParametersToRedirect(ref String redirect)
		{
			//if we are going to XL3Web add back the common paramters
			if (redirect.Contains(TalmeVio.Web.Path.AppDir + "/"))
			{
				foreach (string Param in CommonParameters)
				{
					if (Request.QueryString[Param] != null)
						redirect += "&" + Param + "=" + HttpUtility.UrlEncode(Request.QueryString[Param]);
				}
			}
		}

		protected global::System.Web.UI.HtmlControls.HtmlForm Form1;

		protected global::System.Web.UI.WebControls.Button sub;

		/// <summary>
		/// Hidden field that the page's form posts back with the browser DPI. sub_Click reads it.
		/// </summary>
		protected global::System.Web.UI.HtmlControls.HtmlInputHidden dpi;

		/// <summary>
		/// Resumes the request saved in ViewState by Page_Load once the browser has posted its DPI.
		/// A non-numeric value throws and is written out by ExceptionHandler.
		/// </summary>
		protected void sub_Click(object sender, System.EventArgs e)
		{
			try
			{
				int size = System.Convert.ToInt32(this.dpi.Value);
				this.Session["Dpi"] = size;
				// ForExcel is always false here, so ReportExcel.aspx is never chosen on this path.
				// A null URL means a redirect was already issued.
				var url = GetTransferUrl((string)this.ViewState["Report"], false);
				if (url == null)
					return;
				// The saved original query string is appended to the URL because this transfer
				// passes false and so does not keep the postback's collections.
				var queryString = this.ViewState["QueryString"] as string;
				if (!string.IsNullOrEmpty(queryString))
					url += "?" + queryString;
				this.Context.Items["Report"] = this.ViewState["Report"];
				this.Context.Items["Mode"] = this.ViewState["Mode"];
				this.Context.Items["dpi"] = size;

				var bools = GetOptsFromViewState<bool>(BooleanOptionNames);
				var strs = GetOptsFromViewState<string>(StringOptionNames);

				this.AddOptions(this.Context, bools);
				this.AddOptions(this.Context, strs);
				// DesignMode is copied even when null, unlike in Page_Load.
				this.Context.Items["DesignMode"] = this.ViewState["DesignMode"];
				var queryParams = this.ViewState["Params"] as string;

				if (!string.IsNullOrEmpty(queryParams))
				{
					ParameterCollection urlParams = GetParameters(queryParams);
					this.Context.Items["Params"] = urlParams;
				}

				Server.Transfer(url, false);
			}
			catch (System.Threading.ThreadAbortException)
			{
				// no action - normal behaviour. Thread Abort exception will be thrown by Response.End
			}
			catch (Exception ex)
			{
				ExceptionHandler.LogAndWriteError(ex, Response);
			}
		}

		/// <summary>
		/// Flattens parameters into one string. Name and values are split by char 2, values by char
		/// 3, and parameters by char 1. For example, Region=North,South plus Year=2020 gives
		/// Region,2,North,3,South,1,Year,2,2020 (numbers are the separator chars). Null values
		/// become empty strings.
		/// </summary>
		private string JoinParameters(ParameterCollection parameters)
		{
			var paramString = new System.Text.StringBuilder();
			var nameSep = "";
			var paramSep = System.Convert.ToChar(2).ToString();

			foreach (Parameter p in parameters)
			{
				paramString.Append(nameSep + p.Name + paramSep + string.Join(System.Convert.ToChar(3).ToString(), ((object[])p.Values).Select(v => { return v == null ? "" : v.ToString(); })));
				nameSep = System.Convert.ToChar(1).ToString();
			}

			return paramString.ToString();
		}
		/// <summary>
		/// Reverses JoinParameters. Every value comes back as a string inside Values, even for
		/// parameters that originally held a single Value.
		/// </summary>
		private ParameterCollection GetParameters(string joinedparams)
		{
			var nameSep = System.Convert.ToChar(1);
			var paramSep = System.Convert.ToChar(2);

			var parameters = new ParameterCollection();
			var theParams = joinedparams.Split(nameSep);
			foreach (String nameAndValues in theParams)
			{
				String[] nameAndValue = nameAndValues.Split(paramSep);
				parameters.Add(new Parameter(nameAndValue[0]) { Values = nameAndValue[1].Split(System.Convert.ToChar(3)) });
			}

			return parameters;
		}

		/// <summary>
		/// An option is true only when it equals "true" ignoring case. "TRUE" gives true and "1"
		/// gives false, while an empty or absent option gets no entry.
		/// </summary>
		private Dictionary<string, bool> GetBoolsFromQueryString(params string[] Names)
		{
			var bools = new Dictionary<string, bool>();
			foreach (var name in Names)
			{
				var val = Request.QueryString[name];
				if (!string.IsNullOrEmpty(val))
				{
					bool b = val != null ? val.ToLower() == "true" : false;

					bools.Add(name, b);
				}
			}
			return bools;
		}

		private Dictionary<string, string> GetStringsFromQueryString(params string[] Names)
		{
			var strs = new Dictionary<string, string>();
			foreach (var name in Names)
			{
				var val = Request.QueryString[name];
				if (!string.IsNullOrEmpty(val))
					strs.Add(name, val);
			}
			return strs;
		}

		/// <summary>
		/// Casts each ViewState entry back to TOpt. This works because AddOptions stored them under
		/// the same names with the same types.
		/// </summary>
		private Dictionary<string, TOpt> GetOptsFromViewState<TOpt>(params string[] Names)
		{
			var opts = new Dictionary<string, TOpt>();
			foreach (var name in Names)
			{
				if (ViewState[name] != null)
				{
					TOpt val = (TOpt)ViewState[name];
					opts.Add(name, val);
				}
			}

			return opts;
		}
		/// <summary>
		/// Writes each option into Context.Items under its own name, overwriting any earlier entry.
		/// </summary>
		private void AddOptions<TOpt>(HttpContext context, Dictionary<string, TOpt> vals)
		{
			foreach (var kvPair in vals)
			{
				context.Items[kvPair.Key] = kvPair.Value;
			}
		}
		/// <summary>
		/// Same as the HttpContext overload but targets ViewState for the postback.
		/// </summary>
		private void AddOptions<TOpt>(StateBag viewstate, Dictionary<string, TOpt> vals)
		{
			foreach (var kvPair in vals)
			{
				viewstate[kvPair.Key] = kvPair.Value;
			}
		}
    }

    /// <summary>
    /// This renders a small multiple as an image
    /// </summary>
    public partial class SmallMultipleChartRenderer : TalmeVio.Web.Site.WebControls.Page
    {
        /// <summary>
        /// The image itself is produced in Render. Public cacheability lets clients and proxies
        /// reuse it.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            Response.ContentType = "image/png";
            Response.Cache.SetCacheability(HttpCacheability.Public);
        }

        /// <summary>
        /// Finds the chart from bt, guid, s and sm. bt "a" selects an analytics book, and any other
        /// value selects a workbook, looked up first in OpenWorkbooks and then in the Application
        /// entry keyed by the guid string.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            TalmeVio.Web.Mvc.Controller.IBookController ctrl;
            TalmeVio.Web.Mvc.Model.SmallMultipleChart smc;
            string type = Request.QueryString["bt"];
            Guid guid = new Guid(Request.QueryString["guid"]);
            string sheetName = Request.QueryString["s"];
            int sm = Convert.ToInt32(Request.QueryString["sm"]);

            WebBook wBook;
            if (type == "a")
            {
                AnalyticsMvcBook analyticsBook = OpenAnalyticsbooks[guid];
                wBook = analyticsBook.Book.WebBook;
                ctrl = analyticsBook.Controller;
                smc = (SmallMultipleChart)analyticsBook.Book.Workbook.Worksheets[sheetName].SmallMultipleCharts[sm];
            }
            else
            {
                MvcWorkbook wbk;
                if (!OpenWorkbooks.TryGetValue(guid, out wbk))
                {
                    var sessionBooks = (DisposableObjectDictionary<MvcWorkbook>)Application[guid.ToString()];
                    if ((sessionBooks != null) && sessionBooks.TryGetValue(guid, out wbk))
                    {
                        OpenWorkbooks[guid] = wbk;
                    }
                }
                wBook = wbk.Book;
                ctrl = wbk.Controller;
                smc = (SmallMultipleChart)wbk.Book.WebSheets[sheetName].SmallMultipleCharts[sm];
            }

            // At most one highlight change is applied per request, checked in the order highlight,
            // highlightcats, highlightpoint, highlightpoints, highlightarea.
            string highlights = Request.QueryString["highlight"];
            string highlightCats = Request.QueryString["highlightcats"];
            string highlightpoint = Request.QueryString["highlightpoint"];
            string highlightpoints = Request.QueryString["highlightpoints"];
            string highlightarea = Request.QueryString["highlightarea"];
            if (highlights != null)
            {
                UpdateSmallMultiple(ctrl, () =>
                {
                    // Pipe-separated series indexes: "0|2" gives [0, 2], and an empty value passes
                    // null.
                    int[] indexes = highlights == "" ? null : highlights.Split('|').Select(c => Convert.ToInt32(c)).ToArray();
                    ctrl.HighlightSeries(smc, indexes);
                });
            }
            else if (highlightCats != null)
            {
                UpdateSmallMultiple(ctrl, () =>
                {
                    int[] indexes = highlightCats == "" ? null : highlightCats.Split('|').Select(c => Convert.ToInt32(c)).ToArray();
                    ctrl.HighlightCategories(smc, indexes);
                });
            }
            else if (highlightpoint != null)
            {
                UpdateSmallMultiple(ctrl, () =>
                {
                    // Five pipe-separated ints: the point index, three ints passed to
                    // GetSeriesName as parts[2], parts[3], parts[1], and a flag where 1 means
                    // highlight. For example, "4|1|0|2|1" gives point 4, GetSeriesName(0,2,1),
                    // highlight true.
                    var parts = highlightpoint == "" ? null : highlightpoint.Split('|').Select(c => Convert.ToInt32(c)).ToArray();
                    var seriesName = TalmeVio.Model.SmallMultipleChart.GetSeriesName(parts[2], parts[3], parts[1]);
                    var pointIndex = parts[0];
                    var highlight = parts[4] == 1;

                    ctrl.HighlightDataPoint(smc, seriesName, pointIndex, highlight, true);
                });
            }
            else if (highlightpoints != null)
            {
                UpdateSmallMultiple(ctrl, () =>
                {
                    // Dash-separated groups; the last group is a flag, and 1 clears the existing
                    // highlights first. Each other group reads its first four fields like
                    // highlightpoint. For example, "3|1|0|0-1" clears, then marks point 3 of
                    // GetSeriesName(0,0,1).
                    var pointSet = highlightpoints.Split('-');
                    var clear = Convert.ToInt32(pointSet[pointSet.Length - 1]) == 1;
                    if (clear)
                    {
                        ctrl.ClearHighlights(smc);
                    }

                    for (int h = 0; h < pointSet.Length - 1; h++)
                    {
                        var parts = pointSet[h].Split('|').Select(c => Convert.ToInt32(c)).ToArray();
                        var seriesName = TalmeVio.Model.SmallMultipleChart.GetSeriesName(parts[2], parts[3], parts[1]);
                        var pointIndex = parts[0];

                        ctrl.HighlightDataPoint(smc, seriesName, pointIndex, false, false);
                    }
                });
            }
            else if (highlightarea != null)
            {
                UpdateSmallMultiple(ctrl, () =>
                {
                    // Three ints: the first two build the area name, and the third is inverted
                    // before the call. For example, "0|1|1" calls HighlightArea(smc,
                    // GetChartAreaName(0,1), false).
                    var parts = highlightarea == "" ? null : highlightarea.Split('|').Select(c => Convert.ToInt32(c)).ToArray();
                    var areaName = TalmeVio.Model.SmallMultipleChart.GetChartAreaName(parts[0], parts[1]);
                    var highlight = parts[2] == 1;

                    ctrl.HighlightArea(smc, areaName, !highlight);
                });
            }

            // The chart control is streamed as binary image data. It is added to the page only for
            // this render, and the finally block removes it.
            smc.RenderType = System.Web.UI.DataVisualization.Charting.RenderType.BinaryStreaming;
            this.Controls.Add(smc.Control);
            try
            {
                if (smc != null)
                {
                    // The book's pixel ratio applies only for this render. The finally block
                    // resets it so the stored chart does not keep it.
                    smc.UpdatePointToPixelRatio((double)wBook.WindowInfo.PointToPixelRatio);

                    bool showYTitle, showXTitle, showY2Title, showLegend;
                    // When unused panels are hidden, the renderer decides which titles and legend
                    // need space; otherwise all of them reserve it. The chart size then shrinks by
                    // that non-chart space.
                    if (smc.HideUnusedPanels)
                    {
                        new TalmeVio.View.SmallMultipleCharts.SmallMultipleChartRenderer(DataEngine, wBook, smc).RequiredTitlePositions(smc.YAxisTitle, smc.XAxisTitle, smc.Y2AxisTitle, out showYTitle, out showXTitle, out showY2Title, out showLegend);
                    }
                    else
                    {
                        showYTitle = showXTitle = showY2Title = showLegend = true;
                    }

                    smc.ChartWidth = smc.ChartWidth - smc.GetHorizontalNonChartSpace(wBook.WindowInfo.PointToPixelRatio, showY2Title, showLegend);
                    smc.ChartHeight = smc.ChartHeight - smc.GetVerticalNonChartSpace(wBook.WindowInfo.PointToPixelRatio, showYTitle, showXTitle);
                }

                base.Render(writer);
            }
            catch (TalmeVio.Web.LoggedException ex)
            {
                ex.LogException();
                throw ex;
            }
            catch (Exception ex)
            {
                // Failures are logged once, then rethrown as LoggedException, wrapping any other
                // exception type.
                var loggedex = new TalmeVio.Web.LoggedException(ex);
                loggedex.LogException();
                throw loggedex;
            }
            finally
            {
                smc.ResetPointToPixelRatio();
                this.Controls.Remove(smc.Control);
            }
        }

        /// <summary>
        /// While the action runs, a WebBookController gets this page as its Context. The finally
        /// block clears it even if the action throws.
        /// </summary>
        private void UpdateSmallMultiple(TalmeVio.Web.Mvc.Controller.IBookController ctrl, Action action)
        {
            WebBookController wBookCtrl = null;
            try
            {
                wBookCtrl = ctrl as WebBookController;
                if (wBookCtrl != null)
                {
                    wBookCtrl.Context = this;
                }
                action();
            }
            finally
            {
                if (wBookCtrl != null) { wBookCtrl.Context = null; }
            }
        }
    }

    public partial class SpreadsheetGearChartRenderer : TalmeVio.Web.Site.WebControls.Page
    {
        /// <summary>
        /// Streams one workbook chart as an uncached PNG. It uses the same guid lookup with the
        /// Application fallback as SmallMultipleChartRenderer.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                Response.ContentType = "image/png";
                Response.Cache.SetCacheability(HttpCacheability.NoCache);

                Guid guid = new Guid(Request.QueryString["guid"]);

                MvcWorkbook wbk;
                if (!OpenWorkbooks.TryGetValue(guid, out wbk))
                {
                    var sessionBooks = (DisposableObjectDictionary<MvcWorkbook>)Application[guid.ToString()];
                    if ((sessionBooks != null) && sessionBooks.TryGetValue(guid, out wbk))
                    {
                        OpenWorkbooks[guid] = wbk;
                    }
                }

                WebBook wBook = wbk.Book;
                String sheetName = Request.QueryString["s"];
                int chartIndex = Convert.ToInt32(Request.QueryString["c"]);
                
                // A rep guid marks a repeated chart, which also needs repidx and the reppt offset
                // point from the query.
                String repeaterGuid = Request.QueryString["rep"];
                WebChart.RepeaterInformation repeaterInfo = null;
                if (!repeaterGuid.IsNullOrEmpty())
                {
                    repeaterInfo = new WebChart.RepeaterInformation()
                                        {
                                            Guid = new Guid(repeaterGuid),
                                            ChartIndex = int.Parse(Request.QueryString["repidx"]),
                                            Offset = DrawingExtensions.PointFromXmlString(Request.QueryString["reppt"])
                                        };
                }

                var cInfo = Imaging.GetChartInfo(wBook, sheetName, chartIndex, repeaterInfo);

                object chartLock = null;
                // The lock is released only if it was taken, inside finally, so a throwing render
                // cannot leave the chart locked.
                try
                {
                    if (repeaterInfo != null)
                    {
                        //If this is a repeater type, we must lock the chart between its size setting and rendering.
                        chartLock = cInfo.Item3.Chart;
                        System.Threading.Monitor.Enter(chartLock); 
                    }

                    // High-DPI bitmaps are chosen from the requesting browser's capabilities.
                    bool isHighDpi = Browser.UseHighDpiImages(Request.Browser);
                    Imaging.GetBitmap(DataEngine, wBook, cInfo, isHighDpi, repeaterInfo,
                                        (bmp) =>
                                        {
                                            WriteBitmap(bmp, ImageFormat.Png, Response.OutputStream);
                                        });
                }
                finally
                {
                    if (chartLock != null)
                    {
                        System.Threading.Monitor.Exit(chartLock);
                    }
                }
            }
            catch (LoggedException ex)
            {
                // Errors are logged and not rethrown, so the client receives whatever was written
                // to the response before the failure.
                ex.LogException();
            }
            catch (Exception ex)
            {
                new LoggedException(ex).LogException();
            }
        }

        /// <summary>
        /// Bitmap.Save needs a seekable stream to write PNG, so for a non-seekable output the image
        /// is first saved to a MemoryStream and then copied across.
        /// </summary>
        private void WriteBitmap(Bitmap bmp, ImageFormat format, Stream stream)
        {
            if ((format == ImageFormat.Png) && !stream.CanSeek)
            {
                using (var memStm = new MemoryStream())
                {
                    bmp.Save(memStm, format);
                    memStm.WriteTo(stream);
                }
            }
            else
            {
                bmp.Save(stream, format);
            }
        }
    }
}
