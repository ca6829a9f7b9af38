/*
 * Lets the user type or choose a repository site address, connects by asking the site's repository
 * client for its application directory, and reports the outcome through WebServiceConnected.
 * InitDefaults fills the list from the user settings' history and may connect straight away.
 * Connect stores a successful site only once InitDefaults has set the workbook set. On success the
 * address is added to the history if it is not already there, saved as the default with its
 * SharePoint flag, and the settings are written.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Excel.Model;

namespace TalmeVio.Excel.UserInterface.Controls.Repository
{
    /// <summary>
    /// Picks a repository web site (typed or from the recent list), connects to it and reports the
    /// result through WebServiceConnected. A site that answers is kept in the recent list and
    /// becomes the default.
    /// </summary>
    public class WebSitePicker : UserControl
    {
        private readonly ComboBox _site = new ComboBox { Dock = DockStyle.Fill };
        private readonly CheckBox _sharePoint = new CheckBox { Dock = DockStyle.Right, Text = "SharePoint", AutoSize = true };
        private readonly Button _connect = new Button { Dock = DockStyle.Right, Text = "Connect", AutoSize = true };
        private WorkbookSet _wbs;

        public WebSitePicker()
        {
            Height = 24;
            Controls.AddRange(new Control[] { _site, _sharePoint, _connect });
            _connect.Click += (s, e) => Connect();
            _site.SelectedIndexChanged += (s, e) =>
            {
                // Choosing a remembered site restores its SharePoint flag; this lookup compares
                // the text exactly.
                var recent = _wbs?.UserSettings.WebServerHistory.FirstOrDefault(w => w.URL == _site.Text);
                if (recent != null)
                    _sharePoint.Checked = recent.IsSharePoint;
            };
        }

        public void InitDefaults(WorkbookSet workbookset)
        {
            // Starts from the saved default site and does not connect.
            InitDefaults(workbookset, workbookset.UserSettings.WebServerAddress, workbookset.UserSettings.WebServerIsSharepoint, false);
        }

        /// <summary>Starts on the given site and connects to it straight away.</summary>
        public void InitDefaults(WorkbookSet workbookset, string usewebsite, bool isSharepoint)
        {
            // A null or empty address skips the connect.
            InitDefaults(workbookset, usewebsite, isSharepoint, !string.IsNullOrEmpty(usewebsite));
        }

        private void InitDefaults(WorkbookSet workbookset, string website, bool isSharepoint, bool connect)
        {
            _wbs = workbookset;
            _site.Items.Clear();
            _site.Items.AddRange(workbookset.UserSettings.WebServerHistory.Select(w => (object)w.URL).ToArray());
            _site.Text = website ?? string.Empty;
            _sharePoint.Checked = isSharepoint;
            if (connect)
                Connect();
        }

        public string WebSiteAddress => _site.Text.Trim();

        public void Connect()
        {
            // The address and flag are read once, so the event and the saved settings get the same
            // values.
            string site = WebSiteAddress;
            bool isSharePoint = _sharePoint.Checked;
            string appDir = null;
            try
            {
                Cursor = Cursors.WaitCursor;
                // The client is disposed right after its one call.
                using (var client = WebServiceClient.GetRepositoryClient(site))
                    appDir = client.GetAppDir();
            }
            catch (Exception ex)
            {
                // A failure is shown to the user and leaves appDir null, which counts as not
                // connected; the event is still raised.
                TalmeVioMessageBox.Show(ex.Message);
            }
            finally
            {
                Cursor = Cursors.Default;
            }

            // Success means only that a non-null directory came back.
            bool connected = appDir != null;
            if (connected && _wbs != null)
            {
                var settings = _wbs.UserSettings;
                // The history check ignores case, so a site differing only in case is not added
                // again, yet it is still saved as the default in the form typed.
                if (!settings.WebServerHistory.Any(w => string.Equals(w.URL, site, StringComparison.CurrentCultureIgnoreCase)))
                {
                    settings.WebServerHistory.Add(site, isSharePoint);
                    _site.Items.Add(site);
                }
                settings.WebServerAddress = site;
                settings.WebServerIsSharepoint = isSharePoint;
                settings.SaveSettings();
            }
            OnWebServiceConnected(new WebServiceConnectedEventArgs(connected, site, appDir, isSharePoint));
        }

        public event EventHandler<WebServiceConnectedEventArgs> WebServiceConnected;

        protected virtual void OnWebServiceConnected(WebServiceConnectedEventArgs e)
        {
            WebServiceConnected?.Invoke(this, e);
        }
    }
}
