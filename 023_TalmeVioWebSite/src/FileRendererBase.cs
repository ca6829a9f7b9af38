/*
 * Shared helpers for renderers that export a workbook to a file. PrepareReport picks how much of
 * the book to prepare from an area string and stores the open workbooks in application state under
 * the report id. It returns a ReportRemover that removes that entry when disposed; ConvertArea
 * first turns a popup viewport area into a range area. FillOutputParameters reads an optional gate
 * parameter and an optional email list from the workbook's parameters. The other helpers choose
 * the output name, set a session cookie for an external PDF converter, and map a URL to a file on
 * disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Web;
using TalmeVio.Model;
using TalmeVio.Web.Core;
using TalmeVio.Web.Licensing;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;

namespace TalmeVio.Web.Site
{
	public abstract class FileRendererBase
	{
		/// <summary>
		/// Example: "popupviewport:&lt;guid&gt;" becomes "range:" plus the address of that
		/// viewport's range. Any other area comes back unchanged, and a malformed guid makes the
		/// Guid constructor throw.
		/// </summary>
		protected static string ConvertArea(MvcWorkbook book, string area)
		{
			if (area.StartsWith("popupviewport:"))
			{
				//We need to find the original viewport as popups won't have a parameter sheet.
				Guid viewportid = new Guid(area.Substring("popupviewport:".Length));
				ViewportWithTrigger viewport = book.Book.FindViewportWithTrigger(viewportid);
				area = "range:" + viewport.Viewport.Range.GetAddress(true, true, true);
			}
			return area;
		}

		protected static IDisposable PrepareReport(Mvc.Model.IContext context, DisposableObjectDictionary<MvcWorkbook> openWorkbooks, MvcWorkbook book, string area, bool forcePrepareReport, Guid reportId, bool updatePasswords = true)
		{
			var oldContext = HttpContext.Current;
			// Answers the book's ContextRequired event with the HttpContext captured on the
			// calling thread.
			EventHandler<EventArgsWithReturnValue<HttpContext>> setHttpContext = (sender, e) => e.Value = oldContext;
			try
			{
				// Full preparation happens when it is forced, or when the area is the whole book
				// and the book renders as a book; otherwise the area prefix picks a narrower
				// preparation.
				var prepare = forcePrepareReport || (area == "book" && book.Book.RenderAreaType == WebBook.RenderAreaTypes.Book);
				var renderer = new WebRenderer(context);
				renderer.Book = book.Book;
				renderer.RenderType = RangeRenderType.Area;
				book.Book.ContextRequired += setHttpContext;
				using (var helper = RendererEventHelper.AttachRendererEventHelper(book, renderer, context))
				{
					if (updatePasswords)
						renderer.UpdatePasswords();

					if (prepare)
						renderer.PrepareReport(true);
					else if (area.StartsWith("sheets:"))
						renderer.PrepareReport(new HashSet<string>(area.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries).Skip(1)));
					else if (area.StartsWith("range:"))
					{
						// The address is evaluated against the active worksheet, and the whole
						// worksheet holding that range is prepared.
						var range = book.Book.ActiveWorksheet.EvaluateRange(area.Substring("range:".Length));
						renderer.PrepareReport(range.Worksheet.Name);
					}
					else
						renderer.PrepareReport(false);
				}
				// The entry stays in application state until the returned ReportRemover is
				// disposed, so callers keep it open for the whole render.
				if (context.Application != null)
				{
					context.Application[reportId.ToString()] = openWorkbooks;
				}
				return new ReportRemover(context, reportId);
			}
			finally
			{
				// Unsubscribed in finally so the book does not keep the captured context after
				// this call, even when preparation throws.
				book.Book.ContextRequired -= setHttpContext;
			}
		}

		protected static IDisposable StaticifyWorkbook(IContext context, WebBook book, bool staticCharts = false, bool convertFormulaToValues = false, bool textIncellCharts = false, bool allImagesToMoveAndSize = false, bool supportsNegativeInlineFont = true)
		{
			// Callers can set only the trailing options; the first two PrepareStaticWorkbook
			// arguments are fixed here.
			return new WebRendererWS(context){Book = book}.PrepareStaticWorkbook(true, false, staticCharts, convertFormulaToValues, textIncellCharts, allImagesToMoveAndSize, supportsNegativeInlineFont);
		}

		/// <summary>
		/// Returns false only when the gate parameter exists, holds a logical value, and that value
		/// is false; a missing or non-logical parameter lets output go ahead. The email array is
		/// filled only from a text-typed parameter and otherwise stays null.
		/// </summary>
		protected static bool FillOutputParameters(MvcWorkbook book, string mustBeTrueParamName, string emailAddressesParamName, out string[] emailAddressesValue)
		{
			emailAddressesValue = null;
			if (mustBeTrueParamName != null)
			{
				var pm = book.Book.Parameters[mustBeTrueParamName] as Mvc.Model.CellParameter;
				if (pm != null && pm.Range.ValueType == CellValueTypes.Logical && !(bool)pm.Range.Value)
				{
					return false;
				}
			}

			if (emailAddressesParamName != null)
			{
				var pm = book.Book.Parameters[emailAddressesParamName] as Mvc.Model.CellParameter;
				if (pm != null && pm.Range.ValueType == CellValueTypes.Text)
				{
					emailAddressesValue = ParseEmailAddresses((string)pm.Range.Value);
				}
			}
			return true;
		}

		public static string[] ParseEmailAddresses(string emailAddressesValue)
		{
			if (string.IsNullOrWhiteSpace(emailAddressesValue))
				return null;

			var arr = emailAddressesValue
				.Split(new[]{',',';'},StringSplitOptions.RemoveEmptyEntries)
				.Select(addr => addr.Trim())
				.Where(addr => !string.IsNullOrWhiteSpace(addr))
				.ToArray();
			if (arr.Length == 0)
				return null;

			return arr;
		}

		protected static string GetOutputFileName(MvcWorkbook book, IVariable<string> overrideName)
		{
			// Without a non-empty override, the publication name is used, falling back to "My
			// Report"; with one, the name comes from the book's WebDownloadFilename.
			if (overrideName == null || string.IsNullOrEmpty(overrideName.Value))
				return book.Book.PublicationInfo.Name ?? "My Report";

			return book.Book.WebDownloadFilename.Value;
		}

		protected static void SetPdfCookies(IContext context, string applicationUrl, out string pdfUserName, out string pdfPassword, out bool hasUNPW)
		{
			pdfUserName = AppSettings.PdfConverterUserName;
			pdfPassword = AppSettings.PdfConverterPassword;
			// hasUNPW is true only when both settings are non-empty. PdfSetCookie "new" fetches a
			// fresh session cookie and "existing" copies the caller's; any other value sets no
			// cookie.
			hasUNPW = !string.IsNullOrEmpty(pdfUserName) && !string.IsNullOrEmpty(pdfPassword);
			switch (AppSettings.PdfSetCookie)
			{
				case "new":
					{
						SetNewCookie(context.Request, applicationUrl, pdfUserName, pdfPassword);
						break;
					}
				case "existing":
					{
						SetExistingCookie(context.Request);
						break;
					}
			}
		}


		private static void SetNewCookie(HttpRequest request, string applicationUrl, string pdfUserName, string pdfPassword)
		{
			// Browser requests cookie from server
			string domain = pdfUserName.Substring(0, pdfUserName.IndexOf('\\'));
			string user = pdfUserName.Substring(pdfUserName.IndexOf('\\') + 1);
			var webRequest = (HttpWebRequest)WebRequest.Create(Net.SanitizeUri(applicationUrl + "/webform/tabs.aspx"));
			webRequest.Timeout = 60000;
			webRequest.Method = "GET";
			webRequest.SendChunked = false;
			webRequest.Credentials = new NetworkCredential(user, pdfPassword, domain);
			var sessionId = request.Cookies["ASP.NET_SessionId"].Value;
			bool existingCookie = false;
			using (var webResponse = webRequest.GetResponse())
			{
				var result = webResponse.Headers.Get("Set-Cookie");
				// The session id is cut from the Set-Cookie header, between "ASP.NET_SessionId="
				// and the next semicolon; "ASP.NET_SessionId=abc123; path=/" gives "abc123".
				var start = result.IndexOf("ASP.NET_SessionId=") + "ASP.NET_SessionId=".Length;
				var end = result.IndexOf(';', start);
				sessionId = result.Substring(start, end - start);
			}
			// Cookie needs to be shared with converter process
			string cookieUrl = request.Url.AbsoluteUri.Substring(0, request.Url.AbsoluteUri.IndexOf(Path.AppDir, StringComparison.InvariantCultureIgnoreCase));  // http://serveraddress
			string cookieData = "ASP.NET_SessionId = " + sessionId;
			if (existingCookie)
				cookieData += "; expires = " + DateTime.Now.AddDays(7).ToString("D") + " 00:00:00 GMT";
			// A false return becomes an exception carrying the code from GetLastWin32Error.
			if (!TalmeVio.Core.Interop.DllImports.InternetSetCookie(cookieUrl, null, cookieData))
			{
				int error = Marshal.GetLastWin32Error();
				throw new Exception("Win32 err no:" + error);
			}
		}

		private static void SetExistingCookie(HttpRequest request)
		{
			// Cookie needs to be shared with converter process
			string cookieUrl = request.Url.AbsoluteUri.Substring(0, request.Url.AbsoluteUri.IndexOf(Path.AppDir, StringComparison.InvariantCultureIgnoreCase));  // http://serveraddress
			// Unlike SetNewCookie, this always adds an expiry seven days ahead: a long-format date
			// followed by midnight GMT.
			string cookieData = "ASP.NET_SessionId = " + request.Cookies["ASP.NET_SessionId"].Value + "; expires = " + DateTime.Now.AddDays(7).ToString("D") + " 00:00:00 GMT";
			if (!TalmeVio.Core.Interop.DllImports.InternetSetCookie(cookieUrl, null, cookieData))
			{
				int error = Marshal.GetLastWin32Error();
				throw new Exception("Win32 err no:" + error);
			}
		}

		protected static bool TryGetFilePath(IContext context, string urlPath, out string path)
		{
			// Looks under /WebForm/ first, then at the application root. The first file that
			// exists wins, and path is null when neither exists.
			path = context.Server.MapPath(Path.CombinePath(Path.CombinePath("/WebForm/", urlPath)));

			if (File.Exists(path))
				return true;

			path = context.Server.MapPath( "~/" + urlPath.TrimStart('/'));

			if (File.Exists(path))
				return true;

			path = null;
			return false;
		}

		/// <summary>
		/// Removes the application-state entry that PrepareReport added under the report id string.
		/// Like PrepareReport, it does nothing when there is no application state.
		/// </summary>
		class ReportRemover : IDisposable
		{
			IContext _context;
			Guid _reportId;
			public ReportRemover(IContext context, Guid reportId)
			{
				_context = context;
				_reportId = reportId;
			}
			public void Dispose()
			{
				if (_context.Application != null)
				{
					_context.Application.Remove(_reportId.ToString());
				}
			}
		}
	}
}
