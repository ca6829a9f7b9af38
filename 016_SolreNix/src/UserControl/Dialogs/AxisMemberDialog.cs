/*
 * Lists one radio button per dimension of the chosen grid axis, each labelled with the caption of
 * that dimension's member at Position. Grid, Axis and Position must be set before Page_Load.
 */
using System;

using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.UserControl.Dialogs {
	public partial class AxisMemberDialog : Dialog {
		protected HtmlTable memberstable;

		public Grid Grid { get; set; }

		public Axes Axis { get; set; }

		public int Position { get; set; }

		protected void Page_Load(object sender, EventArgs e) {
			var axis = Grid.Report.Axes[Axis];
			var members = Axis == Axes.Columns ? Grid.MembersOnColumns : Grid.MembersOnRows;
			// The loop counts the grid's member lists but reads axis.Dimensions with the same
			// index. The report axis therefore needs at least as many dimensions as there are
			// member lists.
			for (int i = 0; i < members.Count; i++) {
				var memberInfoList = members[i];
				var tr = new HtmlTableRow();
				var td = new HtmlTableCell();
				var rb = new HtmlInputRadioButton();
				var lbl = new HtmlGenericControl("label");

				tr.Attributes["index"] = i.ToString();
				tr.Attributes["un"] = axis.Dimensions[i].UniqueName;
				rb.Name = "axismem";
				rb.ID = "axismem" + i.ToString();
				// Only the first row starts checked, and the shared name "axismem" makes the
				// buttons one group.
				rb.Checked = i == 0;
				lbl.InnerText = memberInfoList[Position].Caption;

				td.Controls.Add(rb);
				td.Controls.Add(lbl);
				tr.Cells.Add(td);
				memberstable.Rows.Add(tr);
				// The label's "for" attribute is set after the row is in the table, once the
				// button's ClientID includes its container prefix.
				lbl.Attributes["for"] = rb.ClientID;
			}
		}
	}
}
