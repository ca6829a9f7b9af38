namespace SolreNix.UserControl
{
    using System;
    using System.Web.UI;
    using System.Web.UI.WebControls;

    /// <summary>
    /// Mobile context menu user control.
    /// </summary>
    public partial class MobileContextMenu : System.Web.UI.UserControl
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
