using System;
using System.Threading;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;

// ReSharper disable AssignNullToNotNullAttribute

namespace TalmeVio.Data.Dorrilia
{
    public partial class DorriliaDataAccessor : HttpJsonDataAccessorBase, IMdqDataAccessor<Member, string>, ICubeDefinitionChangeDataAccessor
    {
        /// <summary>
        /// This monitor will prompt the user to cancel when the targeted model is unavailable.
        /// This is typically caused by a long import task.
        /// Short imports (less than the Timeout) do not cause the unavailable prompt during imports because no progress messages are shown.
        /// </summary>
        private partial class HttpRequestTimeoutMonitor : TalmeVio.Data.HttpRequestTimeoutMonitor
        {
            public HttpRequestTimeoutMonitor(ITalmeVioLogger logger, TimeSpan timeout, TimeSpan repeat, CancellationTokenSource cancellationTokenSource,
                DorriliaDataAccessor accessor, Connection conn) : base(logger, timeout, repeat, cancellationTokenSource)
            {
                // The accessor and connection are kept so that each time the monitor fires it can
                // query the status of the same model the pending request targets.
                _accessor = accessor;
                _conn = conn;
            }

            /// <summary>
            /// Called to determine if when the monitor fires the user
            /// should be prompted to cancel.
            /// (Default behaviour is to always prompt.)
            /// </summary>
            /// <remarks>Overridden to also prompt the user to cancel if the targeted model
            /// is unavailable (which is typically caused by an import taking place on the same model.
            /// This can be used to stop a model that is taking too long to save, or its availability
            /// is blocked by some other import, while leaving imports and saves that are only delayed slightly
            /// because there is an interleaving import.</remarks>
            protected override bool ShouldPromptForCancel()
            {
                try
                {
                    // The status check runs while the monitored request is still pending, so it is
                    // a second call against the same connection; any exception from it is caught
                    // below rather than escaping the monitor.
                    DatabaseStatus stats = _accessor.GetDatabaseStatus(_conn);

                    // prompt for cancel if the model is not available
                    return !stats.IsAvailable;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error in ShouldPromptForCancel");
                    // Returning false means a failed status check never prompts the user; the
                    // error is logged and the pending request keeps waiting, so a status endpoint
                    // that is itself down cannot trigger cancel prompts.
                    return false;
                }
            }
        }
    }
}
