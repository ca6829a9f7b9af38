/*
 * Displays a Reporting Services report in a ReportViewer in remote mode. Page_Init switches the
 * thread culture and UI culture to the page's CurrentCulture, and Page_Unload restores the saved
 * values so the thread returns to its previous state. On first load, the report path and tab id
 * come from the query string or from Context.Items and are also passed to client script.
 */
using System;
using System.Globalization;
using System.Threading;
using TalmeVio;
using TalmeVio.Web.Core;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.WebForm
{
    public class ReportingServicesReportMain : Page
    {
        private CultureInfo _culture;
        private CultureInfo _uiculture;

        protected System.Web.UI.HtmlControls.HtmlForm form1;
        protected System.Web.UI.ScriptManager ScriptManager1;
        protected Microsoft.Reporting.WebForms.ReportViewer ReportViewer1;

        protected void Page_Init(object sender, EventArgs e)
        {
            _culture = Thread.CurrentThread.CurrentCulture;
            _uiculture = Thread.CurrentThread.CurrentUICulture;

            Thread.CurrentThread.CurrentCulture = CurrentCulture;
            Thread.CurrentThread.CurrentUICulture = CurrentCulture;
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            if (Page.IsPostBack)
            {
                return;
            }

            string path;
            Guid id;
            if (Request.QueryString["tab"] != null)
            {
                path = Request.QueryString["rep"];
                // Throws a FormatException when the tab value is not a valid Guid.
                id = new Guid(Request.QueryString["tab"]);
            }
            else
            {
                path = (string)Context.Items["Report"];
                id = Guid.NewGuid();
            }

            if (path == null)
            {
                throw new NullReferenceException();
            }

            // Removes every occurrence of .rslink in the path, not only a trailing extension.
            path = path.Replace(".rslink", "");
            ReportViewer1.ProcessingMode = Microsoft.Reporting.WebForms.ProcessingMode.Remote;
            ReportViewer1.ServerReport.ReportServerUrl = new Uri(AppSettings.ReportingServicesServerUrl);
            ReportViewer1.ServerReport.ReportPath = path;

            // For example, /Finance/Monthly Sales gives Monthly Sales as the title.
            var splitPathing = path.Split('/');
            // name is the last element in the path
            var name = splitPathing[splitPathing.Length - 1];

            // A Guid's string form contains only hex digits and hyphens, so it is quoted directly,
            // while the title and path go through EscapeString.
            var initText
                = "srv_tabid = \"" + id + "\";" +
                  "srv_title = " + name.EscapeString(true) + ";" +
                  "srv_path= " + path.EscapeString(true) + ";";
            
            Page.ClientScript.RegisterClientScriptBlock(typeof(ReportingServicesReportMain), "init", "<script>" + initText + "</script>");
        }

        protected void Page_Unload(object sender, EventArgs e)
        {
            if (_culture != null)
            {
                Thread.CurrentThread.CurrentCulture = _culture;
            }
            
            if (_uiculture != null)
            {
                Thread.CurrentThread.CurrentUICulture = _uiculture;
            }
        }
    }
}
