/*
 * Dialog with an operator drop-down and a value text box.
 */
using System.Web.UI.HtmlControls;
using TalmeVio.Web.Site;

namespace SolreNix.UserControl.Dialogs
{
	public class FilterBasicDialog : TalmeVio.Web.Site.WebControls.Dialog
	{
		protected HtmlSelect op;
		protected HtmlInputText val;
	}
}
