/*
 * Backs a prompt shown for a version check. SetVersions stores the installed and latest versions
 * and refreshes WarningSummary, a localised message formatted with both. Three commands each
 * record a result (continue, ignore this version or disable all checks) and close the view with
 * true. The fourth command opens the downloads URL from resources and leaves the prompt open.
 */
using TalmeVio.Resources;
using System;
using System.Windows.Input;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.ViewModels
{
    public class OnlineVersionCheckPromptViewModel : ViewModelBase
    {
        private Version _installedVersion;
        private Version _latestVersion;

        public OnlineVersionCheckPromptViewModel(ApplicationContext ctx) : base(ctx)
        {
            // The standard OK and Cancel buttons are hidden; the choices come from the commands
            // below.
            IsOkVisible = false;
            IsCancelVisible = false;

            ContinueCommand = new RelayCommand(_ =>
            {
                SetResultAndClose(OnlineVersionCheckPromptResult.Continue);
            });

            IgnoreThisVersionCommand = new RelayCommand(_ =>
            {
                SetResultAndClose(OnlineVersionCheckPromptResult.IgnoreThisVersion);
            });

            DisableAllChecksCommand = new RelayCommand(_ =>
            {
                SetResultAndClose(OnlineVersionCheckPromptResult.DisableAllChecks);
            });

            OpenDownloadsPageCommand = new RelayCommand(_ =>
            {
                OpenBrowser(TextResources.GetString("OnlineVersionCheck_DownloadsLinkUrl"));
            });
        }

        /// <summary>
        /// Holds the enum's default value until one of the three closing commands sets it.
        /// </summary>
        public OnlineVersionCheckPromptResult Result { get; private set; }

        public ICommand ContinueCommand { get; }

        public ICommand IgnoreThisVersionCommand { get; }

        public ICommand DisableAllChecksCommand { get; }

        public ICommand OpenDownloadsPageCommand { get; }

        /// <summary>
        /// The installed version is argument 0 and the latest is argument 1. Before SetVersions
        /// runs, both are null and format as empty text.
        /// </summary>
        public string WarningSummary => 
            string.Format(TextResources.GetString("OnlineVersionCheck_MessageBody"),
                _installedVersion, _latestVersion);

        public void SetVersions(Version installed, Version latest)
        {
            _installedVersion = installed;
            _latestVersion= latest;

            // WarningSummary is computed on read, so its change has to be raised by hand.
            OnPropertyChanged(nameof(WarningSummary));
        }

        private void SetResultAndClose(OnlineVersionCheckPromptResult result)
        {
            Result = result;
            CloseView(true);
        }

        /// <summary>
        /// A failure to launch is logged and swallowed, so the prompt stays open and usable.
        /// </summary>
        private void OpenBrowser(string url)
        {
            try
            {
                LaunchUrlInBrowser(url);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to open browser with URL: {Url}", url);
            }
        }

        /// <summary>
        /// Virtual, so a subclass can replace how the URL is launched.
        /// </summary>
        protected virtual void LaunchUrlInBrowser(string url)
        {
            System.Diagnostics.Process.Start(url);
        }
    }
}
