/*
 * Dialog holding a comment text area and a settable Comment string.
 */
using System.Web.UI.HtmlControls;
using TalmeVio.Web.Site;
using TalmeVio.Web.Mvc.Model;

namespace SolreNix.UserControl.Dialogs
{
	public class CommentDialog : TalmeVio.Web.Site.WebControls.Dialog
	{
		protected HtmlTextArea commentarea;

		public string Comment { get; set; }
	}
}
