using System.Linq;
using System.Windows.Input;
using TalmeVio.Data;
using TalmeVio.Data.Lordanor;
using TalmeVio.Identity;
using TalmeVio.Repository;

namespace TalmeVio.ViewModel.ViewModels.Lordanor
{
    /// <summary>
    /// Display the logs for a Lordanor server
    /// </summary>
    public class LordanorLoggingViewModel : ViewModelBase
    {
        /// <summary>
        /// Defaults the server and tenant to the workbook's first Lordanor connection, if it has
        /// one.
        /// </summary>
        public LordanorLoggingViewModel(ApplicationContext ctx) : base(ctx) 
        {
            // Refreshing is possible only while a logging id is set.
            RefreshLogs = new RelayCommand(_ => OnRefreshLogs(), _ => IsLoggingEnabled);

            var conn = ctx.Workbook.Connections.FirstOrDefault(c => c.Type == ConnectionType.Lordanor);
            if (conn != null)
            {
                ServerAddress = conn.Server.FormattedValue;
                Tenant = conn.Database.FormattedValue;
            }
        }

        private string _serverAddress;
        /// <summary>
        /// Gets or sets the server address
        /// </summary>
        public string ServerAddress
        {
            get => _serverAddress;
            set
            {
                if (_serverAddress != value)
                {
                    _serverAddress = value;
                    OnPropertyChanged(nameof(ServerAddress));
                }
            }
        }

        private string _tenant;
        /// <summary>
        /// Gets or sets the tenant
        /// </summary>
        public string Tenant
        {
            get => _tenant;
            set
            {
                if (_tenant != value)
                {
                    _tenant = value;
                    OnPropertyChanged(nameof(Tenant));
                }
            }
        }


        /// <summary>
        /// Called when to refresh logs based on current settings
        /// </summary>
        private void OnRefreshLogs()
        {
            var server = ServerAddress;

            LordanorRepository repo = new LordanorRepository(_ctx.DataEngine.CurrentCulture, null);
            repo.BaseUrl = server;

            // Throws UriFormatException before any request when ServerAddress is not an absolute
            // URI.
            var uri = new System.Uri(server);

            // Passes false to the token request; every refresh asks for a new access token.
            var accessToken = ServiceProvider.Current.GetInstance<ActiveDirectoryAuthentication>().GetLordanorAccessTokenInteractive(false);

            repo.AccessToken = accessToken;

            Log = repo.GetServerLogging(Tenant, LoggingID);
        }

        string _log;
        /// <summary>
        /// Gets the log
        /// </summary>
        public string Log
        {
            get => _log;
            set
            {
                if (Log != value)
                {
                    _log = value;
                    OnPropertyChanged(nameof(Log));
                }
            }
        }

        /// <summary>
        /// Gets or sets if logging is enabled.
        /// </summary>
        public bool IsLoggingEnabled
        {
            // Enabled means a logging id exists; turning it on assigns a new GUID, turning it off
            // clears the id.
            get => !string.IsNullOrEmpty(LoggingID);
            set
            {
                if (IsLoggingEnabled != value)
                {
                    LoggingID = value ? System.Guid.NewGuid().ToString() : null;
                }
            }
        }

        /// <summary>
        /// Gets or sets the current logging id.
        /// </summary>
        public string LoggingID
        {
            // The id lives in a static on LordanorDataAccessor, so it is shared by every instance
            // and survives closing this view.
            get => LordanorDataAccessor.LogId;
            set
            {
                if (LoggingID != value)
                {
                    LordanorDataAccessor.LogId = value;
                    OnPropertyChanged(nameof(LoggingID));
                    // IsLoggingEnabled comes from the id, so it is notified as well.
                    OnPropertyChanged(nameof(IsLoggingEnabled));
                }
            }
        }


        #region Commands
        ICommand _refreshLogs;
        /// <summary>
        /// Gets or sets the command to refresh the logs
        /// </summary>
        public ICommand RefreshLogs
        {
            get => _refreshLogs;
            set => _refreshLogs = value;
        }


        #endregion

    }
}
