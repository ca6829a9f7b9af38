namespace SolreNix.UserControl.Dialogs
{
    using System;
    using System.Linq;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using TalmeVio;
    using TalmeVio.Data.ReportDefinition;
    using TalmeVio.Model;
    using TalmeVio.Web.Site.WebControls;
    using System.Web.UI.HtmlControls;

    /// <summary>
    /// Grid Member Properies dialog.
    /// </summary>
    public partial class GridMemberPropertiesDialog : Dialog
    {
        /// <summary>
        /// Gets or sets the connection.
        /// </summary>
        public TalmeVio.Data.Connection Connection { get; set; }

        /// <summary>
        /// Gets or sets the member.
        /// </summary>
        public string Member { get; set; }

        /// <summary>
        /// Gets or sets the grid.
        /// </summary>
        public Grid Grid { get; set; }

        /// <summary>
        /// Handler for when the page is about to be redendered.
        /// </summary>
        /// <param name="sender">Parent object.</param>
        /// <param name="e">Event source.</param>
        protected void Page_PreRender(object sender, EventArgs e)
        {
            // Connection, Member and Grid must all be set before prerender; each is used without a
            // check.
            this.membercaption.Value = this.DataEngine.GetMemberProp(this.Connection, this.Member, "MEMBER_CAPTION");
            string hierarchy = this.DataEngine.GetMemberProp(this.Connection, this.Member, "HIERARCHY_UNIQUE_NAME");

            // The dimension found here decides which property checkboxes start ticked.
            Dimension targetDimension = this.Grid.Report.FindDimension(hierarchy);

            // One row per custom property, holding its name, its value and a checkbox.
            foreach (var prop in this.DataEngine.GetMemberCustomProperties(this.Connection, this.Member))
            {
                TableRow rw = new TableRow();
                // The propname attribute lets client script identify the row without reading cell
                // text.
                rw.Attributes["propname"] = prop.Key;

                TableCell namecell = new TableCell();
                namecell.Text = prop.Key;
                rw.Cells.Add(namecell);

                TableCell valuecell = new TableCell();
                valuecell.Text = prop.Value;
                rw.Cells.Add(valuecell);

                TableCell colcell = new TableCell();
                HtmlInputCheckBox chkinput = new HtmlInputCheckBox();
                // Ticked when the dimension already lists a member property of the same name.
                chkinput.Checked = targetDimension.MemberProperties.Any(p => p.Name == prop.Key);
                colcell.Controls.Add(chkinput);
                rw.Cells.Add(colcell);

                this.propertytable.Rows.Add(rw);
            }
        }
    }
}
