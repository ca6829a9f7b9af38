namespace SolreNix.UserControl.Dialogs
{
    using System.Linq;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using TalmeVio.Data.ReportDefinition;
    using TalmeVio.Model;
    using TalmeVio.View;
    using TalmeVio.Web.Mvc.Model;
    using TalmeVio.Web.Mvc.View;
    using TalmeVio.Web.Site.WebControls;
    using TalmeVio.Web.Auth;
    using System;

    /// <summary>
    /// Multisheet Options dialog.
    /// </summary>
    public partial class MultisheetOptionsDialog : Dialog
    {
        /// <summary>
        /// Gets or sets the actual workbook to create the multisheet workbook from.
        /// </summary>
        public WebBook Book { get; set; }

        /// <summary>
        /// Prepare link cells for slicers by copying in the settings needed to evaluate the cube.
        /// </summary>
        private void PrepareSlicers()
        {
            // The renderer works on the current Book, so Book must be set before this runs.
            WebRenderer ren = new WebRenderer(this)
            {
                Book = this.Book
            };

            ren.PrepareReport( true );
        }

        /// <summary>
        /// Gets the guid to be used for the new workbook.
        /// </summary>
        protected Guid NewWorkbookGuid { get; private set; }
    }
}
