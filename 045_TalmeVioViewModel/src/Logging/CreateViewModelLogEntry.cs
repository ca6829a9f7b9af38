using System.Diagnostics;
using TalmeVio.ViewModel;

namespace TalmeVio.Logging
{
    /// <summary>
    /// The log entry of a view model a Vue request creates: how long it took, and whether it is a new connection or a
    /// refresh of one saved in a workbook.
    /// </summary>
    public class CreateViewModelLogEntry : ILoggable
    {
        private readonly string _kind;
        private readonly long _elapsed;
        private readonly string _workbookId;
        private readonly string _connectionId;

        private CreateViewModelLogEntry(string kind, long elapsed, string workbookId, string connectionId)
        {
            _kind = kind;
            _elapsed = elapsed;
            _workbookId = workbookId;
            _connectionId = connectionId;
        }

        public static CreateViewModelLogEntry CreateNewConnectionEntry(long elapsedMilliseconds) =>
            new CreateViewModelLogEntry("New connection", elapsedMilliseconds, null, null);

        public static CreateViewModelLogEntry RefreshConnectionEntry(long elapsedMilliseconds, string workbookId, string connectionId) =>
            new CreateViewModelLogEntry("Refresh connection", elapsedMilliseconds, workbookId, connectionId);

        public TalmeVioLogger.LogEventLevel? Level => TalmeVioLogger.LogEventLevel.Information;

        public string MessageTemplate =>
            "{Kind} {ConnectionId} of workbook {WorkbookId} for request {RequestId} (session {Session}) took {Elapsed} ms: {Type} {Server} {Database}, used by {UsedBy} objects";

        public object[] Parameters { get; private set; }

        /// <summary>
        /// Writes the entry with the view model's connection (type, server, database and how many workbook objects use
        /// it) to the view model's log, and starts the timer again.
        /// </summary>
        public void WriteSerialisedData(ref Stopwatch timer, ConnectionViewModel vm, string requestId, string session)
        {
            Parameters = new object[] { _kind, _connectionId, _workbookId, requestId, session, _elapsed,
                vm.ConnectionType, vm.Server, vm.Database?.Name, vm.UsageStats?.Count ?? 0 };
            vm.Core.Application.Logger.Write(Level.Value, null, MessageTemplate, Parameters);
            timer.Restart();
        }
    }
}
