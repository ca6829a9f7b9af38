namespace SolreNix.UserControl.Dialogs
{
    using System;
    using System.Collections.Generic;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using TalmeVio;
    using TalmeVio.Data;
    using TalmeVio.Data.ReportDefinition;
    using TalmeVio.Model;
    using TalmeVio.Web.Repository;
    using TalmeVio.Web.Site.WebControls;

    /// <summary>
    /// Sice Highlight dialog.
    /// </summary>
    public partial class SliceHighlightDialog : Dialog
    {
        /// <summary>
        /// Gets or sets the grid.
        /// </summary>
        public Grid Grid { get; set; }

        /// <summary>
        /// Gets or sets which axis the member appears on.
        /// </summary>
        public Axes Axis { get; set; }

        /// <summary>
        /// Gets or sets the position along the axis where the dropdown would be located.
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// Prerender the control.
        /// </summary>
        /// <param name="sender">Parent object.</param>
        /// <param name="e">Event source.</param>
        protected void Page_PreRender(object sender, EventArgs e)
        {
            // Columns selects column members. Any other axis value selects row members.
            List<MemberInfoList> memberList = this.Axis == Axes.Columns ? this.Grid.MembersOnColumns : this.Grid.MembersOnRows;

            for (int i = 0; i < memberList.Count; i++)
            {
                // Position must be a valid index within every member tuple on the chosen axis.
                string unique = memberList[i][this.Position].UniqueName;
                string caption = memberList[i][this.Position].Caption;

                HtmlGenericControl rw = new HtmlGenericControl("li");
                HtmlInputCheckBox chk = new HtmlInputCheckBox();
                HtmlGenericControl lbl = new HtmlGenericControl("span");

                // The unique name goes in an attribute so client script can map a row to its
                // member.
                rw.Attributes["un"] = unique;
                // Every member starts ticked.
                chk.Checked = true;
                lbl.InnerText = caption;

                rw.Controls.Add(chk);
                rw.Controls.Add(lbl);

                this.members.Controls.Add(rw);
            }
        }

    }
}
