/*
 * Builds the inline script that sets up the client side of an analytic workbook page. Page_Load
 * turns the workbook path from Context.Items["Report"], the query string and application settings
 * into JavaScript global assignments, then registers them as one block under the key "abInit". A
 * toolbar is created, and the workbook element moved down, in one of two cases: an open workbook
 * for the given tab has DisplayToolbar set, or, when no tab is given, the query string asks for a
 * toolbar. Values from the request or settings pass through EscapeString(true) before they go into
 * the script.
 */
namespace SolreNix.WebForm
{
    using System;
    using System.Text;
    using System.Web;
    using Newtonsoft.Json;
    using TalmeVio;
    using TalmeVio.Data;
    using TalmeVio.Model;
    using TalmeVio.Repository;
    using TalmeVio.Security.Cryptography;
    using TalmeVio.SpreadsheetFunctions.Client;
    using TalmeVio.Web;
    using TalmeVio.Web.Auth;
    using TalmeVio.Web.Core;
    using TalmeVio.Web.Licensing;
    using TalmeVio.Web.Security;
    using TalmeVio.Web.Site;
    using TalmeVio.Web.Site.WebControls;

    /// <summary>
    /// Page for opening and hosting an Analytic Workbook
    /// </summary>
    public partial class AnalyticsbookMain : Page
    {
        /// <summary>
        /// Handle the page's Load event
        /// </summary>
        /// <param name="sender">the sending control</param>
        /// <param name="e">the event arguments</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            StringBuilder sb = new StringBuilder();
            var strRep = (string)this.Context.Items[@"Report"];

            sb.Append("<script>" + this.GetCommonJsInit(strRep, true));

            // Check for an existing tabid for this Workbook
            if (this.Request.QueryString["tab"] != null)
            {
                // new Guid throws a FormatException for a tab value that isn't a GUID, so a
                // malformed tab parameter aborts the page load.
                Guid tabid = new Guid(this.Request.QueryString["tab"]);
                sb.AppendLine("existingtabid = " + this.Request.QueryString["tab"].EscapeString(true));
                // existingtabid is written even when the tab is not in OpenAnalyticsbooks or maps
                // to null; only the toolbar check is skipped then.
                if (this.OpenAnalyticsbooks.TryGetValue(tabid, out AnalyticsMvcBook rep) && rep != null)
                {
                    // Does this Workbook have a toolbar?
                    if (rep.Book.WebBook.WindowInfo.DisplayToolbar)
                    {
                        this.CreateToolabrAndResize();
                    }
                }
            }
            else
            {
                // Has this function request a toolbar?
                if (this.Request.QueryString["toolbar"] == "true")
                {
                    this.CreateToolabrAndResize();
                }
            }

            // Lowercasing the setting's text makes a boolean come out as the JavaScript literal
            // true or false.
            sb.AppendLine("keepAlive = " + AppSettings.KeepAlive.ToString().ToLower() + ";");

            if (this.Request.QueryString["iApp"] == "true")
            {
                sb.AppendLine("iniApp=true;");
                // The session id is written between literal double quotes without escaping.
                sb.AppendLine("sessionid = \"" + this.Session.SessionID + "\";");
            }

            if (!string.IsNullOrEmpty(this.Request.QueryString["embedded"]))
            {
                sb.AppendLine("embedded = " + this.Request.QueryString["embedded"].EscapeString(true) + ";");
            }

            if (!string.IsNullOrEmpty(AppSettings.SharePointServerUrl))
            {
                sb.AppendLine("sharepointurl = " + AppSettings.SharePointServerUrl.EscapeString(true) + ";");
            }

            if (!string.IsNullOrEmpty(AppSettings.ProgressBarUrl))
            {
                sb.AppendLine("pbUrl = " + AppSettings.ProgressBarUrl.EscapeString(true) + ";");
            }

            if (!string.IsNullOrEmpty(AppSettings.ProgressBarCss))
            {
                sb.AppendLine("pbCss = " + AppSettings.ProgressBarCss.EscapeString(true) + ";");
            }

            sb.Append("</script>");
            // Registration is keyed by type and "abInit", so a second registration with the same
            // pair in one request is ignored by ClientScriptManager.
            this.ClientScript.RegisterClientScriptBlock(typeof(WorkbookMain), "abInit", sb.ToString());
        }

        private void CreateToolabrAndResize()
        {
            this.CreateToolbar();
            // The workbook element is moved 30px down, leaving room above it for the toolbar
            // created just before.
            this.myAnalyBook.Style["top"] = "30px";
        }

        private string GetCommonJsInit(string strRep, bool InMainApp)
        {
            // filepath is quoted by EscapeString, baseurl is wrapped in literal quotes, and
            // inMainApp is lowercased; each assignment ends with ";\n", and this page always
            // passes true.
            return "filepath = " + strRep.EscapeString(true) +
                ";\nbaseurl = \"" + this.ApplicationUrl +
                "\";\ninMainApp = " + InMainApp.ToString().ToLower() + ";\n";
        }
    }
}
