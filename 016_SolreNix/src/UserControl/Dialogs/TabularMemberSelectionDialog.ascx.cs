using System;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.UserControl.Dialogs
{
    /// <summary>
    /// Tabular Member Selection Dialog.
    /// </summary>
    public partial class TabularMemberSelectionDialog : Dialog
    {
        /// <summary>
        /// Handler for when the page is about to be redendered.
        /// </summary>
        /// <param name="sender">Parent object.</param>
        /// <param name="e">Event source.</param>
        protected void Page_PreRender(object sender, EventArgs e)
        {
            // Called at prerender, so whatever it writes reflects the final state of the control.
            this.SerialiseOptions();
        }

        /// <summary>
        /// Serialise options into JSON format..
        /// </summary>
        private void SerialiseOptions()
        {
        }

        /// <summary>
        /// Gets the tabular member selector.
        /// </summary>
        public TabularMemberSelector TabularMemberSelector
        {
            get
            {
                // Exposes the selector declared in markup so the host can configure it.
                return this.selector;
            }
        }
    }
}
