/*
 * Refreshes the cached Azure OAuth web token every 20 minutes while this object lives. The
 * WinForms timer is started in the constructor and ticks on the UI thread. Each tick starts a
 * BackgroundWorker unless a run is still going, so refreshes never overlap. The worker sends the
 * cached token through a copy of the first Britevio connection in the workbook set and stores
 * whatever token the data engine returns.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Excel.Model;

namespace TalmeVio.Excel.Controller
{
    /// <summary>
    /// Manages a timer which tries to refresh a connection token before it expires
    /// </summary>
    public class AuthTokenController : IDisposable
    {
        BackgroundWorker _tokenWorker;
        Timer _tokenTimer;
        WorkbookSet _workbookSet;
        TalmeVioLogger _logger;

        public AuthTokenController(WorkbookSet wbs)
        {
            _workbookSet = wbs;
            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();

            _tokenWorker = new BackgroundWorker();
            _tokenWorker.DoWork += _tokenWorker_DoWork;
            _tokenTimer = new Timer();
            // 20 minutes is 1,200,000 ms, which fits the int Interval.
            _tokenTimer.Interval = (int)TimeSpan.FromMinutes(20).TotalMilliseconds;
            _tokenTimer.Tick += _tokenTimer_Tick;
            _tokenTimer.Start();
        }

        public void Dispose()
        {
            _tokenWorker.Dispose();
            _tokenTimer.Dispose();
        }

        private void _tokenTimer_Tick(object sender, EventArgs e)
        {
            // Skipping a tick while the worker is busy keeps RunWorkerAsync from throwing on an
            // already-running worker.
            if (_tokenWorker.IsBusy == false)
            {
                _tokenWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Uses the cached Azure token to get a new one through the first Britevio connection in any
        /// open workbook. Any error is logged and the old token is kept.
        /// </summary>
        private void _tokenWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (_workbookSet.UserSettings.WebAuthTokens.TryGetValue(TalmeVio.Model.WebAuthenticationTypes.AzureOAuth, null, null, out string securityToken))
                {
                    Data.Connection connection = _workbookSet.SelectMany(book => book.Connections)?.FirstOrDefault(c => c.Type == Data.ConnectionType.Britevio);
                    if (connection != null)
                    {
                        _logger.Verbose("Try refresh connection token");
                        var refreshedConnection = new Data.Connection();
                        // The token goes on a copy, so the workbook's own connection properties
                        // are left untouched.
                        refreshedConnection.CopyFrom(connection);
                        refreshedConnection.Properties["XL3_SECURITYTOKEN"] = securityToken;
                        string newToken = _workbookSet.DataEngine.RefreshToken(refreshedConnection);
                        if (newToken != null)
                        {
                            // A null result keeps the old token; the next tick tries again.
                            _workbookSet.UserSettings.WebAuthTokens[TalmeVio.Model.WebAuthenticationTypes.AzureOAuth, null, null] = newToken;
                        }
                    }
                }
            }
            catch (Exception except)
            {
                _logger.Error(except, "Error trying to refresh token");
            }
        }
    }
}
