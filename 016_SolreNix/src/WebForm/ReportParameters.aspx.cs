/*
 * Shows a repository report's parameters, with the report path taken from the "rep" query value.
 * The rescue button is hidden without the "rescue" permission, and the backup button is hidden
 * when the repository returns no backup bytes. Button labels are localised, and the application
 * URL and path go into hidden fields for the client. ParamTable then gets either a single message
 * row, or a header row plus one row per parameter with its encoded name and an empty TextBox.
 */
using System;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using TalmeVio.Model;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Web.Repository;
using TalmeVio.Web.Security;

namespace SolreNix.WebForm {
    public partial class ReportParameters : TalmeVio.Web.Site.WebControls.Page {
        protected void Page_Load(object sender, EventArgs e) {
            if (!Permissions.IsAllowed("rescue"))
                this.DisplayRescueLinkButton.Visible = false;
            this.DisplayRescueLinkButton.Value = this.GetString("Get Rescue Url");
            this.DisplayBackupLinkButton.Value = this.GetString("Get Backup");
            this.AppPath.Value = this.ApplicationUrl;
            string path = Request.QueryString["rep"];
            this.Path.Value = path;

            Repository repository = new Repository();
            byte[] data = repository.GetBackup(path);
            // Null and zero-length backups both count as no backup.
            if (data == null || data.Length == 0) {
                this.DisplayBackupLinkButton.Visible = false;
            }

            TalmeVio.Model.ParameterCollection filters = repository.GetParameters(path);
            // The table is rebuilt on every load, so its view state is turned off.
            this.ParamTable.EnableViewState = false;
            this.WriteParameters(filters);
        }

        private void WriteParameters(TalmeVio.Model.ParameterCollection parms) {
            // A null or empty collection gets only one message row, with no header, and returns
            // here.
            if (parms == null || parms.Count == 0) {
                // no params, say so
                TableRow noRow = new TableRow();
                TableCell noCell = new TableCell();
                noCell.Text = this.GetString("RepNoParams");
                noRow.Cells.Add(noCell);
                this.ParamTable.Rows.Add(noRow);
                return;
            }

            // header
            TableRow headers = new TableRow();
            TableCell hname = new TableHeaderCell();
            hname.Text = this.GetString("Name");
            // The name and value columns split the table width 50/50.
            hname.Width = new Unit(50, UnitType.Percentage);
            TableCell hvalue = new TableHeaderCell();
            hvalue.Text = this.GetString("Value");
            hvalue.Width = new Unit(50, UnitType.Percentage);
            headers.Cells.Add(hname);
            headers.Cells.Add(hvalue);
            this.ParamTable.Rows.Add(headers);

            for (int i = 0; i < parms.Count; i++) {
                TalmeVio.Model.Parameter p = parms[i];
                TableRow row = new TableRow();
                // The same name is attribute-encoded for the row's name attribute and HTML-encoded
                // for the cell text, because each context needs its own escaping.
                row.Attributes["name"] = HttpUtility.HtmlAttributeEncode(p.Name);
                TableCell nam = new TableCell();
                nam.Text = HttpUtility.HtmlEncode(p.Name);

                row.Cells.Add(nam);

                TableCell val = new TableCell();
                // The value cell holds an empty TextBox; no ID or initial value is set here.
                TextBox tb = new TextBox();
                val.Controls.Add(tb);
                
                row.Cells.Add(val);
                this.ParamTable.Rows.Add(row);
            }
        }
    }
}
