using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio;
using TalmeVio.Model;
using TalmeVio.Model.PowerBI;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Web.Site.MvcShim.Controller;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Core;
using TalmeVio.Web.Site;
using TalmeVio.Web.Repository;


// Disable "Missing XML comment" for controller actions-- 
#pragma warning disable 1591, 0105

namespace SolreNix.WebForm
{
    public partial class PowerBITalmeVioGrid : PowerBIEmbeddedPage
    {
        protected System.Web.UI.HtmlControls.HtmlHead Head1;
        protected System.Web.UI.HtmlControls.HtmlForm Form1;

        protected void Page_Load(object sender, EventArgs e)
        {
            var reportPath = Request["reportPath"]; //get query parameters from reports tab - either reportPath or wbpath (existing tab)
            var tabId = Request["tab"];

            // The values are written into a script block as JavaScript literals, so each goes
            // through EscapeString rather than being concatenated raw; empty or missing values
            // leave their variable unset.
            var initialisationText = 
                "<script>" +
                (!reportPath.IsNullOrEmpty() ? "reportPath = " + reportPath.EscapeString(true) + ";\n" : "") +
                (!tabId.IsNullOrEmpty() ? "existingtabid = " + tabId.EscapeString(true) + ";\n" : "") +
                "</script>";
            ClientScript.RegisterClientScriptBlock(
                typeof(PowerBITalmeVioGrid),
                "xl3_pbigridinit",
                initialisationText
            );

            // A tab id means the workbook already exists on the client, so no key, connection or
            // grid setup is needed here.
            if (!tabId.IsNullOrEmpty())
            {
                //existing wb - do normal PBI load report stuff
                LoadReport();
                return;
            }

            //load a new grid
            var key = Request["key"];

            //create a new workbook if no report path was given
            WebBook wb = null;
            // The client can send the literal strings "undefined" or "null" for a missing path, so
            // those count as no path and a new book is created.
            if (string.IsNullOrEmpty(reportPath) || reportPath == "undefined" || reportPath == "null")
            {
                wb = WorkbookCreator.CreateNewBook(this, 96);
            }

            // Without a key the controller cannot be built, so the response ends with only the
            // init script registered.
            if (string.IsNullOrEmpty(key))
            {
                Response.End();
                return;
            }

            //controller deals with:
            //  - initial grid path
            //  - setting connection properly
            //  - setting rows, cols, filters
            //  - refreshing data

            PowerBIGridController ctlr = new PowerBIGridController(reportPath, this, wb, key, AppSettings.PowerBIConnectConnectionString);
            List<PbiConnection> availableConns;
            // One available connection is taken without asking; zero or several go to the picker,
            // and this load stops until the user chooses.
            if (!ctlr.IsConnectionSelected(out availableConns))
            {
                if (availableConns.Count == 1)
                     ctlr.SetConnection(availableConns[0]);
                else
                {
                    //ask the user....
                    HandleConnectionPicking(availableConns);
                    return;
                }
            }

            // Each list is '~' separated; a missing parameter stays null rather than becoming an
            // empty array.
            var filters = Request["filters"]?.Split(new[] {'~' });
            var rows = Request["rows"]?.Split(new[] { '~' });
            var cols = Request["cols"]?.Split(new[] {'~' });
            ctlr.UpdateWorkbook(filters, rows, cols); //this method will refresh the data

            // A new workbook is handed back to the client by path through sendReport instead of
            // being loaded here.
            if (ctlr.IsNewWorkbook)
            {
                var pathOfReport = ctlr.WorkbookPath;
                // Same script key as in LoadReport, so only one of the two blocks can be
                // registered per request.
                ClientScript.RegisterClientScriptBlock(GetType(), "XL3PowerBIGrid_SetReport", "<script>sendReport(" + pathOfReport.EscapeString(true) + ")</script>");
                return;
            }
            else
            {
                //load up the workbook
                LoadReport();
            }
        }

        /// <summary>
        /// Hands the available connections (descriptions, the default first) to the page's
        /// connection picker; the user's choice reloads the page.
        /// </summary>
        private void HandleConnectionPicking(List<PbiConnection> availableConns)
        {
            var names = availableConns.OrderByDescending(c => c.IsDefault).Select(c => c.Description.EscapeString(true));
            ClientScript.RegisterClientScriptBlock(GetType(), "XL3PowerBIGrid_PickConnection", "<script>pickConnection([" + string.Join(",", names) + "])</script>");
        }

        private void LoadReport()
        {
            // Runs loadReport once the document is ready, using the TalmeVio-scoped jQuery
            // instance.
            var defaultTabScript = @"
                        (function($) {
                            $(document).ready(function() {
                                    loadReport();

                                    })})(TalmeVio.jQuery);";

            ClientScript.RegisterClientScriptBlock(GetType(), "XL3PowerBIGrid_SetReport", "<script>" + defaultTabScript + "</script>");
        }
    }
}
