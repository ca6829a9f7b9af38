using System;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.UserControl.Dialogs
{
    /// <summary>
    /// Tabular Hierarchy Member Selection Dialog.
    /// </summary>
    public partial class TabularHierarchyMemberSelectionDialog : Dialog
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
        /// Exposes the selector declared in markup so the host can configure it.
        /// </summary>
        public TabularHierarchyMemberSelector TabularHierarchyMemberSelector
        {
            get
            {
                return this.selector;
            }
        }
    }
}
