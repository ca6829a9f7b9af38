using System;
using System.Web.UI.HtmlControls;
using SolreNix.Core;
using SolreNix.Site;

namespace SolreNix.UserControl.Dialogs
{
	/// <summary>
	/// Offers the default maximum row count; the absolute maximum is passed hidden so the client
	/// can cap what is entered.
	/// </summary>
	public class DrillthroughOptionsDialog : SolreNix.Site.WebControls.Dialog
	{
		protected HtmlInputText maxrows;
		protected HtmlInputCheckBox useapos;
		protected HtmlInputHidden absmaxrows;

		protected void Page_Load(object sender, EventArgs e)
		{
			maxrows.Value = AppSettings.DrillthroughDefaultMaxRows.ToString();
			absmaxrows.Value = AppSettings.DrillthroughAbsoluteMaxRows.ToString();
		}
	}
}
