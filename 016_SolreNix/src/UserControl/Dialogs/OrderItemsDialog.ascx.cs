namespace SolreNix.UserControl.Dialogs
{
    using System;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using TalmeVio;
    using TalmeVio.Data.ReportDefinition;
    using TalmeVio.Model;
    using TalmeVio.Web.Site.WebControls;
    using System.Collections.Generic;

    /// <summary>
    /// Order Items dialog.
    /// </summary>
    public partial class OrderItemsDialog : TalmeVio.Web.Site.WebControls.UserControl
    {
        /// <summary>
        /// Initialises a new instance of the OrderItemsDialog class.
        /// </summary>
        public OrderItemsDialog()
        {
            // Items is never null by default, so prerender can loop over it without a check.
            this.Items = new List<string>();
        }

        /// <summary>
        /// Gets or sets list of all items to be ordered.
        /// </summary>
        public List<string> Items { get; set; }

        /// <summary>
        /// Handler for when the page is about to be redendered.
        /// </summary>
        /// <param name="sender">Parent object.</param>
        /// <param name="e">Event source.</param>
        protected void Page_PreRender(object sender, EventArgs e)
        {
            // Base class does this for Dialog, but not UserControl.
            base.FixImageUrls(this.first, this.prev, this.next, this.last);

            // The idx attribute keeps each item's original position, so the client can report the
            // new order as indices.
            for (int i = 0; i < this.Items.Count; i++)
            {
                ListItem lst = new ListItem(this.Items[i]);
                lst.Attributes["idx"] = i.ToString();
                this.order.Items.Add(lst);
            }
        }
    }
}
