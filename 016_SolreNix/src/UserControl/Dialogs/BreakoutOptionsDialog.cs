/*
 * Fills the breakout options at pre-render from BreakoutDefinition: hierarchy, member selection,
 * top or bottom, and count. When the definition is missing or invalid, it falls back to top 10.
 * Setting Connection passes it to both the hierarchy selector and the member selection selector.
 */
using System;

using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.UserControl.Dialogs {
	public partial class BreakoutOptionsDialog : Dialog {
		protected HierarchySelector selector;
		protected MemberSelectionTypeSelector memseltype;
		protected HtmlSelect topbottom;
		protected HtmlInputText count;
		protected HtmlGenericControl bodestoptions;
		protected HtmlInputRadioButton quick;
		protected HtmlInputRadioButton grid;

		public Connection Connection {
			get { return selector.Connection; }
			set {
				selector.Connection = value;
				memseltype.Connection = value;
			}
		}

		public BreakoutDefinition BreakoutDefinition { get; set; }

		public bool ShowBreakoutDestinationOptions { get; set; }

		protected void Page_PreRender(object sender, EventArgs e) {
			SetString(topbottom);
			if (BreakoutDefinition != null && BreakoutDefinition.IsValid) {
				selector.Hierarchy = BreakoutDefinition.HierarchyUniqueName;
				memseltype.Hierarchy = BreakoutDefinition.HierarchyUniqueName;
				// Only the first member selection of the definition is shown in the selector.
				memseltype.MemberSelection = BreakoutDefinition.MemberSelections[0];
				topbottom.Value = BreakoutDefinition.DoTop ? "top" : "bottom";
				count.Value = BreakoutDefinition.Count.ToString();
			} else {
				topbottom.Value = "top";
				// Default count when there is no valid definition to copy from.
				count.Value = "10";
			}

			// The destination options are rendered only when the caller sets
			// ShowBreakoutDestinationOptions; it defaults to false.
			bodestoptions.Visible = ShowBreakoutDestinationOptions;
		}
	}
}
