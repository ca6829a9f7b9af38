/*
 * Turns a chosen data connection into a new report or analytics book and hands the request on to
 * the designer page. Page_Load first shows one of two panels, rejects users without adhoc
 * permission, and sends the auth-callback mode to AuthenticateGoogle. On a postback that carries a
 * connection value, it builds the connection either from a published repository file (through
 * OpenConnectionFromFile) or by deserialising the posted value. It then registers the new book
 * under its Guid and server-transfers to a URL that carries that Guid and the incoming query
 * string.
 */
using System;
using System.Data.Services.Client;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Web.Repository;
using TalmeVio.Web.Site.Data;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.MvcShim.Controller;
using TalmeVio.Web.Security;
using TalmeVio.Data.ReportDefinition;
using SolreNix.UserControl;
using TalmeVio.Web.Mvc.Model.Analytics;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Model;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SqlServer.Server;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Xml.Serialization;
using System.Xml;

namespace SolreNix.WebForm
{
	public partial class Connect : Page
	{
		protected void Page_Load(object sender, EventArgs e)
		{
			try
			{
				// Both panels hang off the one flag, so exactly one of them is visible.
				formpage.Visible = !UseNewReportDesigner;
				connectpage.Visible = UseNewReportDesigner;

				// The selectors are hidden before the throw so they stay off the page; the
				// exception is caught below and written out by ExceptionHandler.
				if (!Permissions.IsAllowed("adhoc"))
				{
					RecConSel.Visible = false;
					ConSel.Visible = false;
					throw new UnauthorizedAccessException("You do not have access to Adhoc reporting.");
				}

				// The query-string mode is stored in the hidden field, and the branches below read
				// it back from that field.
				mode.Value = Request.QueryString["Mode"];
				if (mode.Value == "authgoogle")
				{
					// The return skips all connection handling, because AuthenticateGoogle ends
					// the response with a redirect.
					AuthenticateGoogle();
					return;
				}

				// A book is created only on a postback with a non-empty connection value; a first
				// visit falls to the else branch.
				if (IsPostBack && !String.IsNullOrEmpty(connection.Value))
				{
					Connection conn;
					SessionCalculationCollection calcs;
					if (connection.Value.StartsWith("XL3PublishedConnection:"))
					{
						// The text after the prefix is the repository path, e.g.
						// "XL3PublishedConnection:a/b.xml" gives "a/b.xml"; this route also yields
						// the file's calculations.
						conn = OpenConnectionFromFile(connection.Value.Substring("XL3PublishedConnection:".Length), this.ApplicationUrl, out calcs);
					}
					else
					{
						conn = connection.Value.Deserialise(this, this.UserPasswords);
						// With calcs null, the RunCalculations step below is skipped for posted
						// connections.
						calcs = null;
					}

					if (conn.RequiresPassword.Value)
					{
						UserPassword.SetupStoredPassword(this.UserPasswords, conn);
					}

					TalmeVio.Web.Mvc.View.WebRendererWS.UpdateConnectionsForAuthProvider(Context.Session, new Connection[] { conn }, new RelationalConnection[0]);

					String Redirect;
					WebBook book;

					if (mode.Value == "AnalyticsBook")
					{
						// We're going straight to the analytics book

						Book aBook = ((IRendererWS)new WebRenderer(this)).CreateBlankAnalyticsbook(this);
						aBook.Connections.Add(conn);

						AnalyticsbookController bookController = new AnalyticsbookController(DataEngine, aBook);
						// An orient of "h" gives a horizontal sheet; any other value, including
						// empty, gives vertical.
						bookController.AddSheet(name.Value, type.Value, orient.Value == "h" ? Directions.Horizontal : Directions.Vertical);

						AnalyticsMvcBook abook = new AnalyticsMvcBook(bookController);

						// The key is the book's Guid, the same value the redirect passes as tab.
						OpenAnalyticsbooks.Add(aBook.Guid, abook);

						book = (WebBook)aBook.Workbook;

						Redirect = "~/WebForm/AnalyticsbookMain.aspx?tab=" + aBook.Guid.ToString();
					}
					else
					{

						// This is the standard report route
						// Create this report

						WebBook newBook = TalmeVio.Web.Site.MvcShim.Controller.WorkbookCreator.CreateNewBookWithGrid(this, Convert.ToInt32(dpi.Value), DataEngine, conn);
						MvcWorkbook wb = new MvcWorkbook(new WebBookController(newBook));
						OpenWorkbooks.Add(newBook.Guid, wb);

						// This flattens the grids of every sheet and takes the first; First()
						// throws if the new book has no grid.
						Grid firstGrid = newBook.Worksheets.SelectMany(sheet => sheet.Grids,
							(sheet, grid) => grid).First();

						book = newBook;

						Redirect = "~/WebForm/ReportDesigner.aspx?tab=" + newBook.Guid.ToString() +
							"&grid=" + firstGrid.Guid.ToString();
					}

					// Do we want the report designer toolbar?

					if (String.Equals(Request.QueryString["toolbar"], "true", StringComparison.InvariantCultureIgnoreCase))
					{
						// Add a toolbar
						book.WindowInfo.DisplayToolbar = true;
					}

					// Transfer any parameters in the querystring to the book
					foreach (String key in Request.QueryString.AllKeys)
					{
						// Redirect already holds "?tab=…", so each key is appended with "&"; e.g.
						// ?Mode=AnalyticsBook adds "&Mode=AnalyticsBook" after the tab.
						Redirect += "&" + key + "=" + Request.QueryString[key];
					}

					// If there's calculations then run them
					if (calcs != null)
					{
						// The calculations run after the book exists and before control passes to
						// the target page.
						DataEngine.RunCalculations(conn, calcs);
					}

					// Go to the book
					this.Server.Transfer(Redirect, false);
				}
				else
				{
					// Loads that create no book get a script that sets the client-side baseurl
					// from ApplicationUrl.
					ClientScript.RegisterClientScriptBlock(typeof(WorkbookMain), "wbInit", "<script>baseurl = \"" + ApplicationUrl + "\";\n" + "</script>");
				}
			}
			catch (System.Threading.ThreadAbortException) { }
			catch (Exception exception)
			{
				// Server.Transfer and Response.Redirect(…, true) end the request with a
				// ThreadAbortException, so the empty catch above keeps normal transfers from being
				// logged as errors.
				ExceptionHandler.LogAndWriteError(exception, Response);
			}

		}

		/// <summary>
		/// This overload is for callers that need only the connection; it discards the
		/// calculations.
		/// </summary>
		internal static TalmeVio.Data.Connection OpenConnectionFromFile(string path, string appUrl)
		{
			SessionCalculationCollection calcs;
			return OpenConnectionFromFile(path, appUrl, out calcs);
		}

		internal static TalmeVio.Data.Connection OpenConnectionFromFile(string path, string appUrl, out SessionCalculationCollection calcs)
		{
			Repository repository = new Repository();
			//  Find the connection definition file and load a connection and calculations from it
			TalmeVio.Model.PublishedFiles.PublishedConnection pubConn = new TalmeVio.Model.PublishedFiles.PublishedConnection();
			// The Xml assignment runs inside the using block, so the UnknownElementReader scope is
			// active while the downloaded file is applied.
			using (new UnknownElementReader(DetachedUnknownElementReader.ReadCustomXml))
			{
				pubConn.Xml = repository.DownloadFile(path);
			}
			Connection conn = pubConn.Connection;
			// The connection is tied to the application URL and to the repository path it came
			// from.
			conn.SetupFromPublishedFile(appUrl, path);

			calcs = pubConn.Calculations;
			return conn;

		}

		private void AuthenticateGoogle()
		{
			string code = Request["code"];
			string state = Request["state"];

			// The code and state query values go to SubmitAuthCode, and its result is the URI the
			// browser is sent to next.
			var redirectUri = Authentication.SubmitAuthCode(code, state);

			this.Response.Redirect(redirectUri, true);
		}
	}
}
