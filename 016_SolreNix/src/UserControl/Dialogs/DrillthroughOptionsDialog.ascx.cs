/*
 * Prefills drillthrough options from AppSettings: the default maximum row count as editable text,
 * and the absolute maximum in a hidden field.
 */
using System;
using System.Web.UI.HtmlControls;
using TalmeVio.Web.Core;
using TalmeVio.Web.Site;

namespace SolreNix.UserControl.Dialogs
{
	public class DrillthroughOptionsDialog : TalmeVio.Web.Site.WebControls.Dialog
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
