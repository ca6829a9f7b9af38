using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using TalmeVio.Controller;

namespace SolreNix.UserControl.Dialogs
{
    /// <summary>
    /// Control for the  OAuth2 authentication process.
    /// </summary>
    public partial class WebAuthenticationDialog : System.Web.UI.UserControl
    {
        /// <summary>
        /// Page load event handler.
        /// </summary>
        /// <param name="sender">Object sender.</param>
        /// <param name="e">Event args.</param>
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
