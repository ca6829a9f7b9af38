/*
 * Lists one web server's schedules in a list view and runs or deletes the selected ones through
 * the repository service. Connect has to be called before the form loads, because
 * LoadSchedulesAsync runs on Load and lists nothing without a server. Each row's Tag carries the
 * schedule's Guid, which Run Now and Delete pass back to the service. Try shows any failure in a
 * message box, so the exception never leaves the async void handlers.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using TalmeVio.Model;
using TalmeVio.Model.PublishedFiles;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// The older scheduling form, for web servers that the schedule overview cannot manage: lists the server's
    /// schedules by folder, to run one now or delete it.
    /// </summary>
    public partial class ManageScheduling : BaseForm
    {
        private readonly IRepositoryService _repository;
        private string _webServer;

        public ManageScheduling(WorkbookSet workbookSet)
        {
            InitializeComponent();
            BaseForm.UpdateForm(this);

            _repository = ServiceProvider.Current.GetInstance<IRepositoryService>();
            // Loading here rather than in the constructor lets Connect supply the server after
            // construction.
            Load += async (s, e) => await LoadSchedulesAsync();
        }

        /// <summary>Sets the web server whose schedules are listed when the form opens.</summary>
        public void Connect(string webServer)
        {
            _webServer = webServer;
            Text = Text + " - " + webServer;
        }

        private async Task LoadSchedulesAsync()
        {
            lvSchedules.Items.Clear();
            if (string.IsNullOrEmpty(_webServer))
                return;
            try
            {
                // The whole folder tree arrives in one call, and AddFolder flattens it into rows.
                var root = await _repository.GetFolderContentsAsync(RepositoryItemTypes.Schedule, _webServer, false, "", true);
                AddFolder(root);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Recurses depth-first. A folder's own files come before those of its subfolders, and each
        /// row shows the folder that directly holds it.
        /// </summary>
        private void AddFolder(RepositoryFolder folder)
        {
            foreach (var file in folder.Files)
            {
                var item = new ListViewItem(new[] { file.GetName(System.Globalization.CultureInfo.CurrentCulture), folder.Name, file.PublishedBy })
                {
                    // The schedule's Guid is its file name without the extension.
                    Tag = System.IO.Path.GetFileNameWithoutExtension(file.Path),
                };
                lvSchedules.Items.Add(item);
            }
            foreach (var sub in folder.SubFolders)
                AddFolder(sub);
        }

        private async void butRunNow_Click(object sender, EventArgs e)
        {
            // Runs are awaited one after another. A failure on one schedule is reported, and the
            // remaining selected schedules still run.
            foreach (ListViewItem item in lvSchedules.SelectedItems)
                await Try(() => _repository.RunScheduleNowAsync(_webServer, (string)item.Tag));
        }

        private async void butDelete_Click(object sender, EventArgs e)
        {
            foreach (ListViewItem item in lvSchedules.SelectedItems)
                await Try(() => _repository.DeleteScheduleAsync(_webServer, (string)item.Tag));
            // The list is reloaded only after deleting, so removed schedules disappear. Run Now
            // leaves the list as it was.
            await LoadSchedulesAsync();
        }

        private async Task Try(Func<Task> action)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK);
            }
        }
    }
}
