namespace SolreNix.UserControl.Dialogs
{
    using TalmeVio.Web.Core;
    using TalmeVio.Web.Repository;
    using TalmeVio.Web.Site.WebControls;

    using TalmeVio.Model;
    using TalmeVio.Model.PublishedFiles;

    /// <summary>
    /// Repository Picker for dialogs that also allows the selection of report parameters.
    /// </summary>
    public partial class RepositoryPickerWithParametersDialog : Dialog
    {
        /// <summary>
        /// Initializes a new instance of the RepositoryPickerWithParametersDialog class.
        /// </summary>
        public RepositoryPickerWithParametersDialog()
        {
            // Defaults to workbook files only. The host may replace this before Page_Load.
            this.FileTypes = new string[] { "*." + FileFormat.GetFileExtension( FileFormats.Workbook ) };
        }

        /// <summary>
        /// Gets or sets the file types to display.
        /// </summary>
        public string[] FileTypes { get; set; }

        /// <summary>
        /// Load the repository tree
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

        /// <summary>
        /// Gets the path.
        /// </summary>
        public string PathString
        {
            // This and the accessors below return an empty string, never null, when the query
            // value is absent.
            get
            {
                return this.Request.QueryString["path"] ?? "";
            }
        }

        /// <summary>
        /// Gets the report parameters.
        /// </summary>
        public string ParamsString
        {
            get
            {
                return this.Request.QueryString["params"] ?? "";
            }
        }

        /// <summary>
        /// Gets the roles.
        /// </summary>
        public string RolesString
        {
            get
            {
                return this.Request.QueryString["roles"] ?? "";
            }
        }

        /// <summary>
        /// Gets publish to email link indicator.
        /// </summary>
        public string EmailLinkString
        {
            get
            {
                return this.Request.QueryString["emailLink"] ?? "";
            }
        }

        /// <summary>
        /// Gets publish to email file indicator.
        /// </summary>
        public string EmailReportString
        {
            get
            {
                return this.Request.QueryString["emailReport"] ?? "";
            }
        }
        
        /// <summary>
        /// Gets publish to save indicator.
        /// </summary>
        public string SaveReportString
        {
            get
            {
                return this.Request.QueryString["saveReport"] ?? "";
            }
        }
        

        /// <summary>
        /// Gets publish to save path.
        /// </summary>
        public string SaveReportPathString
        {
            get
            {
                return this.Request.QueryString["saveReportPath"] ?? "";
            }
        }

        /// <summary>
        /// Gets publish to email savepath.
        /// </summary>
        public string EmailSavedPathString
        {
            get
            {
                return this.Request.QueryString["emailSavedPath"] ?? "";
            }
        }

        /// <summary>
        /// Gets string representing which file format the email should attach.
        /// </summary>
        public string AttachAsString
        {
            get
            {
                return this.Request.QueryString["attachAs"] ?? "";
            }
        }

        /// <summary>
        /// Gets a strig representing which sheets should be attached to the email the email.
        /// </summary>
        public string AttachSheetString
        {
            get
            {
                return this.Request.QueryString["attachSheet"] ?? "";
            }
        }
    }
}
