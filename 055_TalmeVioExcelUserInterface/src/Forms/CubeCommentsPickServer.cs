using System;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Excel.Model;

namespace TalmeVio.Excel.UserInterface.Forms
{
    /// <summary>
    /// Asks which web server holds the workbook's intelligent (cube) comments: one of the servers used before, or
    /// another address typed in.
    /// </summary>
    public partial class CubeCommentsPickServer : BaseForm
    {
        public CubeCommentsPickServer(WorkbookSet workbookSet)
        {
            InitializeComponent();
            BaseForm.UpdateForm(this);

            var settings = workbookSet.UserSettings;
            var servers = settings.WebServerHistory.Select(s => s.URL).ToList();
            if (!string.IsNullOrEmpty(settings.WebServerAddress) && !servers.Contains(settings.WebServerAddress))
                servers.Insert(0, settings.WebServerAddress);
            ddlbServer.Items.AddRange(servers.ToArray());
            if (ddlbServer.Items.Count > 0)
                ddlbServer.SelectedIndex = 0;
        }

        /// <summary>The chosen web server address.</summary>
        public string WebServer => ddlbServer.Text.Trim();

        private void butOK_Click(object sender, EventArgs e)
        {
            // An empty address is no choice: the form stays open.
            if (WebServer.Length == 0)
                DialogResult = DialogResult.None;
        }
    }
}
