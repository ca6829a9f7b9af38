using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using TalmeVio.Controller;
using TalmeVio.Web.Core;

namespace SolreNix.UserControl.Dialogs
{
    /// <summary>
    /// Control for the Power BI OAuth2 authentication process.
    /// </summary>
    public partial class PowerBIAuthenticationDialog : System.Web.UI.UserControl
    {
        /// <summary>
        /// Page load event handler.
        /// </summary>
        /// <param name="sender">Object sender.</param>
        /// <param name="e">Event args.</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            // The redirect URI must match the one registered for the application, because the
            // authorization code is returned there.
            this.authFrame.Src = "https://login.windows.net/common/oauth2/authorize?response_type=code" +
                "&client_id=" + AppSettings.PowerBiClientID +
                "&resource=" + PowerBIController.Resource + 
                "&redirect_uri=" + AppSettings.PowerBiRedirectUrl; // Must match the redirect URI of the application
        }
    }
}
