using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using TalmeVio;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Web.Mvc.Model.Reporting;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Web.Site.MvcShim;
using TalmeVio.Web.Site;
using System.Text;
using TalmeVio.Web.Core;
using LoggedException = TalmeVio.Web.LoggedException;

namespace SolreNix.WebForm {
    public partial class ReportDesigner : TalmeVio.Web.Site.WebControls.Page {
        ///<summary>
        ///Loads the report designer, showing either the new or the legacy layout.
        ///</summary>       
        protected void Page_Load(object sender, EventArgs e) {
            try {
                // Exactly one of the two layouts is shown, chosen by UseNewReportDesigner.
                this.formpage.Visible = !this.UseNewReportDesigner;
                this.reportdesignerpage.Visible = this.UseNewReportDesigner;

                // register anti-forgeries token on page
                CheckToken(this.antiforgery);

                // If we're inside PowerBI, we want to look it the same.
                var pbi = Session["EmbeddedInPowerBI"];
                // The session flag is only trusted when present and boolean true; it also decides
                // later whether clicks return a URL or transfer.
                _isEmbedPBI = pbi != null && (bool)pbi;
                if (_isEmbedPBI) {
                    EnableCorsAuth();
                }

                // Both tab and grid IDs are required; a missing or bad value throws and is written
                // as an error.
                Guid tabID = new Guid(Request.QueryString["tab"]);
                Guid gridID = new Guid(Request.QueryString["grid"]);

                MvcWorkbook wbf;
                // A tab not among this session's open workbooks means the session has gone,
                // reported at Information severity.
                if(!this.OpenWorkbooks.TryGetValue(tabID, out wbf)) {
                    throw new LoggedException(new Exception("Your session has expired.")) { Severity = LoggedException.ExceptionSeverity.Information }; ;
                }

                _book = wbf.Book;
                _grid = _book.GetGrid(gridID);

                // Add connection HMs to navigator manager for the current connection
                if (!this.Page.IsPostBack) {
                    this.hiers.Connection = _grid.Report.Connection;
                    this.memsel.Connection = _grid.Report.Connection;
                    this.memsel.Report = _grid.Report;
                    this.memsel.AllowSelectionTypes = true;

                    this.SerialiseAxes(_grid.Report);
                    this.ClientScript.RegisterClientScriptBlock(typeof(ReportDesigner), "wbInit", "<script>baseurl = \"" + this.ApplicationUrl + "\";\n"
                        + "keepAlive = " + TalmeVio.Web.Core.AppSettings.KeepAlive.ToString().ToLower() + ";\n"
                        + "isEmbedPBI = " + _isEmbedPBI.ToString().ToLower() + ";\n"
                        + (_isEmbedPBI ? "sess = " + Session.SessionID.EscapeString(true) + ";\n" : "")
                    + "</script>");
                }
            }
            catch (Exception ex) {
                ExceptionHandler.LogAndWriteError(ex, Response);
            }
        }

        /// <summary>
        /// Serialises axis assignments.
        /// </summary>
        /// <param name="rep">The grid's report.</param>
        private void SerialiseAxes(Report rep) {
            // serialise axis assignments into the hidden variable
            StringBuilder axes = new StringBuilder();
            // Produces {"AxisSelections":[F,C,R]} in that fixed order, each entry made by
            // SerialiseAxis.
            axes.Append("{\"AxisSelections\":[");
            this.SerialiseAxis(rep.Axes[Axes.Filters], axes);
            axes.Append(",");
            this.SerialiseAxis(rep.Axes[Axes.Columns], axes);
            axes.Append(",");
            this.SerialiseAxis(rep.Axes[Axes.Rows], axes);
            axes.Append("]}");

            this.initialaxes.Value = axes.ToString();
        }

        /// <summary>
        /// Serialises an axis' assignments.
        /// </summary>
        /// <param name="axis">The axis being serialised.</param>
        /// <param name="sb">The destination <c>StringBuilder</c>.</param>
        private void SerialiseAxis(Axis axis, StringBuilder sb) {
            // Example: {"Axis":"C","Hierarchies":["[Time]","[Product]"]}; an axis with no
            // dimensions gives an empty array.
            sb.Append("{\"Axis\":\"" + GetAxisInitial(axis.ID) + "\",\"Hierarchies\":[");
            string comma = "";
            foreach (Dimension dim in axis.Dimensions) {
                sb.Append(comma + dim.UniqueName.EscapeString(true));
                comma = ",";
            }
            sb.Append("]}");
        }

        /// <summary>
        /// Gets the initial character representing an axis.
        /// </summary>
        /// <param name="ax">The axis in question.</param>
        /// <returns>The single character string, initial character of the axis.</returns>
        private string GetAxisInitial(Axes ax) {
            switch (ax) {
                case Axes.Filters:
                    return "F";
                case Axes.Columns:
                    return "C";
                case Axes.Rows:
                    return "R";
                // Only Filter, Column and Row have initials; Unused or any other axis throws.
                default:
                    throw new ArgumentOutOfRangeException("ax");
            }
        }

        /// <summary>
        /// Handles navigating away from the report designer without running.
        /// </summary>
        protected void dontrun_Click(object sender, EventArgs e) {
            try {
                string url = this.GetTransferUrl();

                // When embedded, the client gets the absolute URL as plain text and navigates
                // itself instead of being server-transferred.
                if (_isEmbedPBI) {
                    Response.Clear();
                    Response.Write(System.Web.VirtualPathUtility.ToAbsolute(url));
                    Response.End();
                }
                else {
                    Server.Transfer(url, false);
                }
            }
            catch (System.Threading.ThreadAbortException) {
                // caused by a transfer, ignore it
            }
            catch (Exception ex) {
                ExceptionHandler.LogAndWriteError(ex, Response);
            }
        }
        /// <summary>
        /// Handles running a report from the report designer.
        /// </summary>
        protected void run_Click(object sender, EventArgs e) {
            try {
                // Load failed to find the workbook or grid, so there is nothing to apply.
                if (_book == null || _grid == null)
                    return;

                // move all the dims back to unused (to delete them), then move the correct dims to the correct axes
                this.MoveToUnused(Axes.Filters);
                // Every axis is emptied before any is refilled, so a dimension moved between axes
                // is never left on its old axis.
                this.MoveToUnused(Axes.Columns);
                this.MoveToUnused(Axes.Rows);
                this.MoveToAxis(Axes.Filters);
                this.MoveToAxis(Axes.Columns);
                this.MoveToAxis(Axes.Rows);
                
                // now recreate all the modified dims, using the Form vars the member selector client has set
                foreach (string key in Request.Form.Keys) {
                    // The client posts hName_ followed by the dimension name for each hierarchy
                    // whose member selection changed; the 6 in Substring skips that prefix.
                    if (key.StartsWith("hName_")) {
                        // this is a modified hierarchy, build it
                        string dimName = key.Substring(6);
                        DimensionHelper.RecreateDimension(new FormDictionaryWrapper(Request.Form), this.DataEngine, _book, _grid, _grid.Report.Connection, _grid.Report.FindDimension(dimName));
                    }
                }

                // do nothing until run is pressed, then run the report
                _book.GridChanged(_grid);

                // move on and show the report
                string url = this.GetTransferUrl();

                if (_isEmbedPBI) {
                    Response.Clear();
                    Response.Write(System.Web.VirtualPathUtility.ToAbsolute(url));
                    Response.End();
                }
                else {
                    Server.Transfer(url, false);
                }
            }
            catch (System.Threading.ThreadAbortException) {
                // caused by a transfer, ignore it
            }
            catch (Exception ex) {
                ExceptionHandler.LogAndWriteError(ex, Response);
            }
        }
        /// <summary>
        /// Gets the URL the ASP.Net Server will redirect to.
        /// </summary>
        private string GetTransferUrl() {
            // The incoming query string is passed on unchanged, so the target page gets the same
            // tab and grid IDs.
            string url = _isEmbedPBI ? "~/WebForm/PowerBITalmeVioGrid.aspx" : "~/WebForm/WorkbookMain.aspx";
            string q = "?";
            // add the query params on
            foreach (string key in Request.QueryString.AllKeys) {
                // Values are added as they were decoded, without being encoded again.
                url += q + key + "=" + Request.QueryString[key];
                q = "&";
            }
            return url;
        }

        /// <summary>
        /// Moves all the dimensions on an axis to the unused dimensions axis.
        /// </summary>
        /// <param name="ax">The axis whose members should be moved.</param>
        private void MoveToUnused(Axes ax) {
            Axis fil = _grid.Report.Axes[ax];
            // Moving a dimension removes it from this axis, so index 0 is taken each time until
            // the axis is empty.
            while (fil.Dimensions.Count > 0) {
                fil.Dimensions[0].Move(Axes.Unused);
            }
        }
        
        /// <summary>
        /// Moves dimensions from unused to a chosen axis.
        /// </summary>
        /// <param name="ax">The axis the dimensions should be moved onto.</param>
        private void MoveToAxis(Axes ax) {
            // now move the correct names onto the correct axes
            string ahs = Request.Form["Axis" + GetAxisInitial(ax)];
            // A missing or empty form field leaves the axis empty after MoveToUnused.
            if (string.IsNullOrEmpty(ahs))
                return; // nothing to move

            // get the items
            foreach (string uniquename in ahs.Split(Convert.ToChar(1))) {
                // get the dim

                Dimension hie = _grid.Report.FindDimension(uniquename);

                hie.Move(ax);
            }
        }

        /// <summary>
        /// Keeps track of whether or not the report designer should present itself as embedded in PowerBI.
        /// </summary>
        bool _isEmbedPBI;
        /// <summary>
        /// The WebBook being accessed.
        /// </summary>
        private TalmeVio.Web.Mvc.Model.WebBook _book;
        /// <summary>
        /// The grid being worked on.
        /// </summary>
        private Grid _grid;
    }
}
