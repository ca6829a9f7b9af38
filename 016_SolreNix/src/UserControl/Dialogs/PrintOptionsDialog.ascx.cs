/*
 * Sets up the print-scope radios from two query flags. Each flag is true only when it equals the
 * exact string "true", so a missing flag counts as false.
 */
namespace SolreNix.UserControl.Dialogs
{
    using System;
    using TalmeVio.Web.Site.WebControls;

    /// <summary>
    /// Print Options dialog.
    /// </summary>
    public partial class PrintOptionsDialog : Dialog
    {
        /// <summary>
        /// Page load event handler.
        /// </summary>
        /// <param name="sender">Object sender.</param>
        /// <param name="e">Event args.</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            bool printActiveOnly = Request.QueryString["printActiveOnly"] == "true";
            bool allowMultisheet = Request.QueryString["allowMultisheet"] == "true";

            // Each label is tied to its radio through the rendered ClientID, which is known only
            // at run time.
            this.lblactivesheet.Attributes["for"] = this.activesheet.ClientID;
            this.lblbook.Attributes["for"] = this.book.ClientID;
            this.lblmultisheet.Attributes["for"] = this.multisheet.ClientID;

            if (printActiveOnly)
            {
                this.book.Disabled = true;
                this.lblbook.Style["color"] = "silver";
            }

            if (allowMultisheet)
            {
                spanmultisheet.Style["visibility"] = "visible";
            }
            else
            {
                // visibility:hidden keeps the span's space in the layout, and disabling the radio
                // stops it from being chosen.
                spanmultisheet.Style["visibility"] = "hidden";
                this.multisheet.Disabled = true;
                this.lblmultisheet.Style["color"] = "silver";
            }
        }
    }
}
