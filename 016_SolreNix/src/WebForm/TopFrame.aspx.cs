/*
 * Sends every request for this page to the application root, ending the request without a thread
 * abort.
 */
using System;
using System.Web.UI.HtmlControls;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.WebForm
{
	/// <summary>
	/// Redirects to the application root.
	/// </summary>
	public class TopFrame : Page
	{
		protected void Page_Load(object sender, EventArgs e)
		{
            Response.Redirect("~/", false);
            Context.ApplicationInstance.CompleteRequest();
        }
	}
}
