namespace SolreNix.UserControl.Dialogs
{
    using TalmeVio.Web.Site.WebControls;
    using TalmeVio.Web.Repository;
    using TalmeVio.Model;
    using TalmeVio.Model.PublishedFiles;

    /// <summary>
    /// Repository Picker dialog.
    /// </summary>
    public partial class RepositoryPickerDialog : Dialog
    {
        /// <summary>
        /// Initializes a new instance of the RepositoryPickerDialog class.
        /// </summary>
        public RepositoryPickerDialog()
        {
            // Defaults to workbook files only. The host may replace this before Page_Load.
            this.FileTypes = new string[] { "*." + FileFormat.GetFileExtension( FileFormats.Workbook ) };
        }

        /// <summary>
        /// Gets or sets the file types to display.
        /// </summary>
        public string[] FileTypes { get; set; }

        /// <summary>
        /// Load the repository tree.
        /// </summary>
        /// <param name="sender">Parent object.</param>
        /// <param name="e">Event source.</param>
        protected void Page_Load(object sender, System.EventArgs e)
        {
            // The tree is rebuilt on every request, so view state is not needed for it.
            this.RepTree.EnableViewState = false;

            Repository repository = new Repository();
            RepositoryRenderer rr = new RepositoryRenderer(repository, this.ApplicationUrl, this.LangID, this.CurrentCulture);

            Folder rootFolder = repository.GetRepositoryLayout(this.FileTypes);
            this.RepTree.InnerHtml = rr.GetRepositoryTreeHtml(new RepositoryRenderer.TreeHmlSettings(false, true, true), rootFolder);
        }
    }
}
