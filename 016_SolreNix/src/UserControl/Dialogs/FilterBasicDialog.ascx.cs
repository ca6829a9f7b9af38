using System.Web.UI.HtmlControls;
using SolreNix.Site;

namespace SolreNix.UserControl.Dialogs
{
	/// <summary>
	/// One operator plus one value.
	/// </summary>
	public class FilterBasicDialog : SolreNix.Site.WebControls.Dialog
	{
		protected HtmlSelect op;
		protected HtmlInputText val;
	}
}
