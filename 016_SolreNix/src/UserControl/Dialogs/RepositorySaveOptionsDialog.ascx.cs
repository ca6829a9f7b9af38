namespace SolreNix.UserControl.Dialogs
{
    using System;
    using System.Linq;
    using System.Xml.XPath;
    using TalmeVio;
    using TalmeVio.Controller;
    using TalmeVio.Web.Core;
    using TalmeVio.Web.Repository;
    using TalmeVio.Web.Site.WebControls;
    using TalmeVio.Model;
    using TalmeVio.Model.IO;
    using TalmeVio.Model.PublishedFiles;

    /// <summary>
    /// Repository Save Options dialog.
    /// </summary>
    public partial class RepositorySaveOptionsDialog : Dialog
    {
        /// <summary>
        /// Initializes a new instance of the RepositorySaveOptionsDialog class.
        /// </summary>
        public RepositorySaveOptionsDialog()
        {
            this.FileTypes = new string[] { "*." + FileFormat.GetFileExtension( FileFormats.Workbook ) };
        }

        /// <summary>
        /// Gets or sets the file types to display.
        /// </summary>
        public string[] FileTypes { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether in SharePoint form.
        /// </summary>
        public string EmbeddedIn { get; set; }

        /// <summary>
        /// Gets or sets the repository XML passed from the workbook properties dialog.
        /// </summary>
        public string RepositoryXml { get; set; }

        /// <summary>
        /// Load the repository tree.
        /// </summary>
        /// <param name="sender">Parent object.</param>
        /// <param name="e">Event source.</param>
        protected void Page_Load(object sender, System.EventArgs e)
        {
            this.RepTree.EnableViewState = false;

            Repository repository = new Repository();

            IFolder rootFolder;

            // Sources are checked in order: explicit repository XML first, then SharePoint, then
            // the local repository.
            if (!string.IsNullOrEmpty( this.RepositoryXml ))
            {
                rootFolder = repository.ReadXml( this.RepositoryXml );
            }
            else if (this.EmbeddedIn == "SharePoint")
            {
                // Converts the local extensions to their SharePoint form before the dots are added
                // below.
                string[] fileTypes = FileFormat.ConvertFileExtensionsToSharePoint( this.FileTypes );
                for (int i = 0; i < fileTypes.Length; i++)
                {
                    fileTypes[i] = "." + fileTypes[i];      // SharePoint filters are stored with dots if multiple or dot and wildcard if single.
                }
                rootFolder = new WebDavController().GetRepository( AppSettings.SharePointServerUrl, fileTypes, true );
            }
            else
            {
                rootFolder = repository.GetRepositoryLayout( this.FileTypes );
            }

            // The renderer uses the local repository object even when the tree came from XML or
            // SharePoint.
            RepositoryRenderer rr = new RepositoryRenderer( repository, this.ApplicationUrl, this.LangID, this.CurrentCulture );
            this.RepTree.InnerHtml = rr.GetRepositoryTreeHtml( new RepositoryRenderer.TreeHmlSettings( false, true, true ), rootFolder );
        }

        /// <summary>
        /// Gets the save-to-repository type.
        /// </summary>
        protected string SaveType
        {
            get
            {
                // Taken from application settings on every read; it is not stored on the dialog.
                return AppSettings.SaveToRepositoryDefaultLocation;
            }
        }
    }
}
