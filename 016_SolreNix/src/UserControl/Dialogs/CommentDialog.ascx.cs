using System.Web.UI.HtmlControls;
using SolreNix.Site;
using SolreNix.Mvc.Model;

namespace SolreNix.UserControl.Dialogs
{
	/// <summary>
	/// Plain-text comment entry dialog.
	/// </summary>
	public class CommentDialog : SolreNix.Site.WebControls.Dialog
	{
		protected HtmlTextArea commentarea;

		public string Comment { get; set; }
	}
}
