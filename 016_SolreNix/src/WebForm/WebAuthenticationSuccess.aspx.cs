/*
 * Code-behind whose load handler is empty, so the page does no server-side work.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.WebForm
{
    public class WebAuthenticationSuccess : TalmeVio.Web.Site.WebControls.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            
        }
    }
}
