using System;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Model.PublishedFiles;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// Publishes one of the workbook's connections to the repository, so that reports can refer to the published
    /// connection instead of a server: the connection is chosen here and the publish form does the rest.
    /// </summary>
    public partial class PublishConnection : BaseForm
    {
        private readonly WorkbookSet _workbookSet;

        public PublishConnection(WorkbookSet workbookSet, Workbook workbook)
        {
            InitializeComponent();
            BaseForm.UpdateForm(this);

            _workbookSet = workbookSet;
            ddlbConnection.Format += (s, e) => e.Value = ((Connection)e.ListItem).Server + " - " + ((Connection)e.ListItem).Database;
            ddlbConnection.Items.AddRange(workbook.Connections.Cast<object>().ToArray());
            if (ddlbConnection.Items.Count > 0)
                ddlbConnection.SelectedIndex = 0;
            butOK.Enabled = ddlbConnection.Items.Count > 0;
        }

        private void butOK_Click(object sender, EventArgs e)
        {
            var file = new PublishedConnection
            {
                Connection = (Connection)ddlbConnection.SelectedItem,
                PublicationInfo = new PublishInfo(),
            };
            using (var publish = new PublishFile(_workbookSet, file))
            {
                // Cancelling the publish form leaves this one open to choose again.
                if (publish.ShowDialog() != DialogResult.OK)
                    DialogResult = DialogResult.None;
            }
        }
    }
}
