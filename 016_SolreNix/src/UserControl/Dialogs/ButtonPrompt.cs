using System;

using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.UserControl.Dialogs {
	public partial class ButtonPrompt : TalmeVio.Web.Site.WebControls.UserControl {
		protected HtmlGenericControl buttonsDiv;

		/// <summary>
		/// Initializes a new instance of the <see cref="ButtonPrompt"/> class.
		/// </summary>
		public ButtonPrompt() {
			Buttons = new System.Collections.Generic.List<string>();
		}

		/// <summary>
		/// Gets the buttons which will be added to the dialog.
		/// </summary>
		public System.Collections.Generic.List<string> Buttons { get; private set; }

		/// <summary>
		/// Adds the buttons to the dialog on pre-render.
		/// </summary>
		protected void Page_PreRender(object sender, EventArgs e) {
			// Only the first button is checked, so a choice is always made when any buttons exist.
			bool first = true;
			foreach (string buttonId in Buttons) {
				var r = new System.Web.UI.WebControls.RadioButton();
				// The client reads the chosen button's id from this attribute; the text is only
				// its localized caption.
				r.Attributes["button"] = buttonId;
				r.Text = GetString(buttonId);
				r.CssClass = "control newline";
				// A shared group name makes the buttons mutually exclusive.
				r.GroupName = "promptbuttons";
				r.Checked = first;
				buttonsDiv.Controls.Add(r);
				first = false;
			}
		}
	}
}
