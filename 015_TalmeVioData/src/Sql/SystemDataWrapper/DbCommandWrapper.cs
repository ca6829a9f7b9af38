/*
 * Decorates a provider's command so that every Execute method writes the command text to the log
 * just before handing the call on. Setup, parameters, cancelling and disposal pass straight
 * through to the wrapped command.
 */
using System.Data;
using TalmeVio;

namespace TalmeVio.Data.Sql.SystemDataWrapper
{
    /// <summary>
    /// Pass-through IDbCommand that forwards every member to the wrapped command and logs the command text at debug
    /// level each time it is executed.
    /// </summary>
    public class DbCommandWrapper : IDbCommand
    {
        private readonly IDbCommand _command;

        private readonly ITalmeVioLogger _logger;

        public DbCommandWrapper(IDbCommand command, ITalmeVioLogger logger = null)
        {
            _command = command;
            // Without a logger argument, one is fetched from ServiceProvider.Current at
            // construction, so one must be resolvable by then.
            _logger = logger ?? ServiceProvider.Current.GetInstance<ITalmeVioLogger>();
        }

        public string CommandText { get => _command.CommandText; set => _command.CommandText = value; }
        public int CommandTimeout { get => _command.CommandTimeout; set => _command.CommandTimeout = value; }
        public CommandType CommandType { get => _command.CommandType; set => _command.CommandType = value; }
        public IDbConnection Connection { get => _command.Connection; set => _command.Connection = value; }
        public IDataParameterCollection Parameters => _command.Parameters;
        public IDbTransaction Transaction { get => _command.Transaction; set => _command.Transaction = value; }
        public UpdateRowSource UpdatedRowSource { get => _command.UpdatedRowSource; set => _command.UpdatedRowSource = value; }

        public void Cancel() => _command.Cancel();

        public IDbDataParameter CreateParameter() => _command.CreateParameter();

        /// <summary>
        /// Disposing the wrapper disposes the wrapped command, so the wrapper owns it and the
        /// command must not be used afterwards.
        /// </summary>
        public void Dispose() => _command.Dispose();

        public void Prepare() => _command.Prepare();

        public int ExecuteNonQuery()
        {
            // Logging comes before the call, so a command that fails or times out still has its
            // text in the log.
            Log();
            return _command.ExecuteNonQuery();
        }

        public IDataReader ExecuteReader()
        {
            Log();
            return _command.ExecuteReader();
        }

        public IDataReader ExecuteReader(CommandBehavior behavior)
        {
            Log();
            return _command.ExecuteReader(behavior);
        }

        public object ExecuteScalar()
        {
            Log();
            return _command.ExecuteScalar();
        }

        private void Log()
        {
            // Only the text is written, as the named placeholder of a structured message;
            // parameter values are not logged.
            _logger.Debug("Executing SQL command {commandText}", _command.CommandText);
        }
    }
}
