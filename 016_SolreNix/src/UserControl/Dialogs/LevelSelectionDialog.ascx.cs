namespace SolreNix.UserControl.Dialogs
{
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using TalmeVio.Web.Site.WebControls;
    using System.Web.UI.HtmlControls;

    /// <summary>
    /// Level Selection dialog.
    /// </summary>
    public partial class LevelSelectionDialog : Dialog
    {
        /// <summary>
        /// Gets the level selector grid.
        /// </summary>
        public LevelSelectorGrid LevelGrid
        {
            // Exposes the grid declared in markup so the host can configure it.
            get
            {
                return this.grid;
            }
        }
    }
}
