namespace SolreNix.UserControl.Dialogs
{
    using System;
    using System.Web.UI;

    /// <summary>
    /// Advanced Member Search dialog.
    /// </summary>
    public partial class MemberSearchAdvancedDialog : UserControl
    {
        /// <summary>
        /// Page load event handler.
        /// </summary>
        /// <param name="sender">Object sender.</param>
        /// <param name="e">Event args.</param>
        protected void Page_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Gets the advanced search editor.
        /// </summary>
        public MemberSearchAdvanced SearchControl 
        { 
            // Exposes the search editor declared in markup so the host can configure it.
            get
            {
                return searcher;
            }
        }
    }
}
