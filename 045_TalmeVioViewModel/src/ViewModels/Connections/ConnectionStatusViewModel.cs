using Serilog;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.ViewModels.Connections
{
    /// <summary>
    /// View model to display the Connection status
    /// </summary>
    public class ConnectionStatusViewModel : ViewModelBase
    {
        private IConnection _conn;

        public ConnectionStatusViewModel(ApplicationContext ctx, IConnection conn) : base(ctx)
        {
            _conn = conn;
        }

        // Called by IViewService - Required for Unit Tests to work
        public ConnectionStatusViewModel(IConnection conn)
        {
            _conn = conn;
        }

        /// <summary>
        /// Explicitly request the connection status.
        /// </summary>
        /// <param name="throwIfDbNotAvailable">If TRUE, and the result is DISABLE, throw a <see cref="DatabaseStatusException"/> so that .XL3CONNECTIONSTATUS does not get updated</param>
        public bool CheckStatus(bool throwIfDbNotAvailable)
        {
            // When the database is available, nothing is shown and the method returns true.
            DatabaseStatus st = DataEngine.GetDatabaseStatus(_conn);
            if (!st.IsAvailable)
            {
                Logger.Information("Connection {conn} is not available {@status}", _conn, st);
                // Show wait or disable message
                WaitOrDisablePromptViewModel.WaitOrDisableResult result = WaitOrDisablePromptViewModel.WaitOrDisableResult.DisableWorkbook;
                Forms.FormExtensions.ShowDialog<IWaitOrDisablePrompt>(
                    f => f.Initialise(_conn),
                    f => result = f.Result
                );
                if (result != WaitOrDisablePromptViewModel.WaitOrDisableResult.WaitForModels)
                {
                    Logger.Information("User doesn't want to wait");
                    // Any .DisableAndWaitForModels behaviour belongs in the Excel layer Ribbon_RefreshDatabaseStatus
                    // if not, then during automation we never know when to start updating the data
                    if (throwIfDbNotAvailable)
                    {
                        // The exception records whether the user chose to disable and wait for
                        // models; the caller acts on that choice.
                        throw new DatabaseStatusException(_conn, st, result == WaitOrDisablePromptViewModel.WaitOrDisableResult.DisableAndWaitForModels);
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
