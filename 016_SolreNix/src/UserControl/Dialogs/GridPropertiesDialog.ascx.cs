namespace SolreNix.UserControl.Dialogs
{
    using TalmeVio.Web.Site.WebControls;

    /// <summary>
    /// Grid Properties dialog.
    /// </summary>
    public partial class GridPropertiesDialog : Dialog
    {
        /// <summary>
        /// Gets the grid options editor.
        /// </summary>
        public GridOptionsEditor OptionsEditor
        {
            // Exposes the editor declared in markup so the host can configure it.
            get
            {
                return this.gridopts;
            }
        }
    }
}
