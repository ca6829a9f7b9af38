/*
 * Wraps an IDbConnection and forwards each member straight to it, except CreateCommand, which
 * wraps the new command in a DbCommandWrapper. A logger is resolved when the wrapper is
 * constructed.
 */
using System;
using System.Data;
using TalmeVio;

namespace TalmeVio.Data.Sql.SystemDataWrapper
{
    public class DbConnectionWrapper : IDbConnection, IDisposable
    {
        private IDbConnection _connection;

        private ITalmeVioLogger _logger;

        public DbConnectionWrapper(IDbConnection connection, ITalmeVioLogger logger = null)
        {
            _connection = connection;

            // When no logger is passed, ServiceProvider.Current must be able to supply one, or
            // construction fails.
            _logger = logger ?? ServiceProvider.Current.GetInstance<ITalmeVioLogger>();
        }

        public string ConnectionString { get => _connection.ConnectionString; set => _connection.ConnectionString = value; }
        public int ConnectionTimeout => _connection.ConnectionTimeout;
        public string Database => _connection.Database;
        public ConnectionState State => _connection.State;

        public IDbTransaction BeginTransaction()
        {
            return _connection.BeginTransaction();
        }

        public IDbTransaction BeginTransaction(IsolationLevel il)
        {
            return _connection.BeginTransaction(il);
        }

        public void ChangeDatabase(string databaseName)
        {
            _connection.ChangeDatabase(databaseName);
        }

        public void Close()
        {
            _connection.Close();
        }

        public IDbCommand CreateCommand()
        {
            // Each call wraps a fresh command from the inner connection and passes null as the
            // wrapper's second argument.
            return new DbCommandWrapper(_connection.CreateCommand(), null);
        }

        public void Dispose()
        {
            // Disposing the wrapper disposes the inner connection, so the wrapper owns it.
            _connection.Dispose();
        }

        public void Open()
        {
            _connection.Open();
        }
    }
}
