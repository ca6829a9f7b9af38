/*
 * Publishes a connection, SQL query or grid file into the repository or into a SharePoint library.
 * Setting File has to come before the form is shown, because it fills the publication control from
 * the file. The Publish button then checks the choices, writes the name and description back into
 * the file, serialises the file's Xml and uploads it. On any failed check or error the form stays
 * open.
 */
using System;
using System.Text;
using System.Windows.Forms;
using TalmeVio.Controller;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Repository;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Forms;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// The publish form (IPublishFile): a connection, grid, table or SQL query file is published under a name into a
    /// folder of the repository (or SharePoint library) chosen in the publication control. Tables go with the grids.
    /// </summary>
    public partial class PublishFileForm : BaseForm, IPublishFile
    {
        private PublishedFile _file;

        public PublishFileForm()
        {
            InitializeComponent();
            BaseForm.UpdateForm(this);
        }

        public PublishedFile File
        {
            get { return _file; }
            // A missing PublicationInfo is created first, so the reads of name and description
            // here, and the writes made on publish, never meet null. The file type is given to the
            // control before its defaults are loaded.
            set
            {
                _file = value;
                _file.PublicationInfo ??= new PublishInfo();
                pubInfo.FileType = FolderType;
                pubInfo.InitDefaults(ServiceProvider.Current.GetInstance<WorkbookSet>());
                pubInfo.PublishName = _file.PublicationInfo.Name;
                pubInfo.PublishDescription = _file.PublicationInfo.Description;
            }
        }

        /// <summary>
        /// Any file that is neither a connection nor a SQL query counts as a grid. This choice
        /// drives both the folder type and the upload call below.
        /// </summary>
        private FileFormats FolderType => _file switch
        {
            PublishedConnection => FileFormats.Connection,
            PublishedSqlQuery => FileFormats.SqlQuery,
            _ => FileFormats.Grid,
        };

        private void butPublish_Click(object sender, EventArgs e)
        {
            // The button's designer DialogResult of OK would close the form on every click.
            // Resetting it here keeps the form open after each failed check, after a refused
            // overwrite and after an error; only the success path sets OK.
            DialogResult = DialogResult.None;
            if (!pubInfo.CheckPermission(RepositoryController.RepositoryAction.Write))
            {
                MessageBox.Show(TextResources.GetString("repoNoPermission"));
                return;
            }

            string path = pubInfo.RepositoryTree.SelectedFolderPath;
            string name = pubInfo.PublishName;
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(name))
            {
                MessageBox.Show(string.IsNullOrEmpty(path) ? "You must select a Folder." : "You must enter a Name.");
                return;
            }

            if (!pubInfo.CheckOverwrite(path, name, _file.FileExtension))
                return;

            try
            {
                // The name and description are stored on the file before its Xml is read for
                // upload.
                _file.PublicationInfo.Name = name;
                _file.PublicationInfo.Description = pubInfo.PublishDescription;
                byte[] xml = Encoding.UTF8.GetBytes(_file.Xml);
                // SharePoint goes through WebDAV, with the format taken from the file extension.
                // Otherwise the repository web service gets the publish call that matches
                // FolderType.
                if (pubInfo.IsSharePoint)
                {
                    new WebDavController().PublishFile(pubInfo.Website, path, name, xml, FileFormat.GetFileFormat(_file.FileExtension));
                }
                else
                {
                    using (var client = WebServiceClient.GetRepositoryClient(pubInfo.Website))
                    {
                        switch (FolderType)
                        {
                            case FileFormats.Connection:
                                client.PublishConnection(path, name, xml);
                                break;
                            case FileFormats.SqlQuery:
                                client.PublishSqlQuery(path, name, xml);
                                break;
                            default:
                                client.PublishGrid(path, name, xml);
                                break;
                        }
                    }
                }
                DialogResult = DialogResult.OK;
            }
            catch (Exception exc)
            {
                // The error is shown and DialogResult stays None, so the user can try again. The
                // name and description already written into the file stay changed.
                MessageBox.Show(exc);
            }
        }

        /// <summary>
        /// Maps the dialog result onto IForm's bool?: true only for OK, false for any other close,
        /// and never null.
        /// </summary>
        bool? IForm.ShowDialog() => ShowDialog() == DialogResult.OK;
    }
}
