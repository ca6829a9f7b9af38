/*
 * Passes the guid query value to the popup's client script as a global Guid string literal. With
 * no guid, no script is emitted.
 */
using System;
using System.Web.UI.WebControls;
using TalmeVio;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.WebForm
{
	/// <summary>
	/// Viewport data popup.
	/// </summary>
	public class ViewportPopup : Page
    {
		protected Literal startupScript;

        protected void Page_Load(object sender, EventArgs e)
        {
            var guid = Request.QueryString["guid"];
            if (guid != null) {
                startupScript.Text = "<script>"
                    + "Guid = " + guid.EscapeString() + ";\n"
                    + "</script>";
            }
        }
    }
}
