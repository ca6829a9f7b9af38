namespace SolreNix.UserControl.Dialogs
{
    using System;
    using TalmeVio.Web.Site.WebControls;
    using System.Web.UI.HtmlControls;
    using TalmeVio.Controller;
    using TalmeVio.Data.ReportDefinition;
    using TalmeVio.Model;
    using Newtonsoft.Json;
    using System.Web.UI.WebControls;

    /// <summary>
    /// Member Selection dialog.
    /// </summary>
    public partial class MemberSelectionDialog : Dialog
    {
        /// <summary>
        /// Handler for when the page is about to be redendered.
        /// </summary>
        /// <param name="sender">Parent object.</param>
        /// <param name="e">Event source.</param>
        protected void Page_PreRender(object sender, EventArgs e)
        {
            // Runs at prerender, so a MoreChanges value set by the host during earlier events is
            // included.
            this.SerialiseOptions();
        }

        /// <summary>
        /// Serialise options into JSON format..
        /// </summary>
        private void SerialiseOptions()
        {
            // The JSON is built by hand. ToLower turns "True"/"False" into JSON literals, e.g.
            // {"MoreChanges":true}.
            string json = "{\"MoreChanges\":";

            json += this.MoreChanges.ToString().ToLower();

            json += "}";

            this.options.Value = json;
        }

        /// <summary>
        /// Gets or sets the indicator that further member selection changes are expected.
        /// </summary>
        public bool MoreChanges { get; set; }

        /// <summary>
        /// Gets the memder selector.
        /// </summary>
        public MemberSelector MemberSelector
        {
            get
            {
                // Exposes the selector declared in markup so the host can configure it.
                return this.selector;
            }
        }
    }
}
