/*
 * Represents a connection to one CSV file. The connection string names the data file (Data Source)
 * and a schema file (Schema Path). Open only checks that the data file exists before marking the
 * connection open. No file is kept open here: commands made from the connection read these paths
 * when they execute, and CsvCommand refuses to run unless State is Open.
 */
namespace TalmeVio.Data.CsvClient
{
    using System;
    using System.Data;
    using System.Data.Common;
    using System.IO;
    using System.Reflection;

    public class CsvConnection : DbConnection
    {
        /// <summary>
        /// Starts as Closed, the enum's default value, so a new connection can be opened right
        /// away.
        /// </summary>
        private ConnectionState _state;

        private CsvConnectionStringBuilder _connStrBuilder = new CsvConnectionStringBuilder();

        public CsvConnection() { }
        public CsvConnection(String connectionString)
        {
            _connStrBuilder.ConnectionString = connectionString;
        }

        public override string ConnectionString { get => _connStrBuilder.ConnectionString; set => _connStrBuilder.ConnectionString = value; }
        public override string Database => _connStrBuilder.Database;
        public override string DataSource => _connStrBuilder.DataSource;
        public String SchemaPath => _connStrBuilder.SchemaPath;
        public override string ServerVersion { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); } }
        public override ConnectionState State => _state;
        public override void ChangeDatabase(string databaseName)
        {
            throw new NotImplementedException();
        }
        protected override void Dispose(bool disposing)
        {
            // Close only resets the state field, so it still works after the base class has been
            // disposed.
            base.Dispose(disposing);
            Close();
        }
        public override void Close()
        {
            _state = ConnectionState.Closed;
        }

        public override void Open()
        {
            // A connection that a failed Open left Broken must be closed before it can be opened
            // again.
            if (_state != ConnectionState.Closed)
                throw new InvalidOperationException("Trying to open connection that is not closed.");

            // DataSource is used as a file path. A missing key gives null, which File.Exists
            // reports as false, so the connection becomes Broken.
            if (!File.Exists(DataSource))
            {
                _state = ConnectionState.Broken;
                throw new FileNotFoundException("Could not find the file " + DataSource);
            }

            _state = ConnectionState.Open;
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Commands created here are already bound to this connection.
        /// </summary>
        protected override DbCommand CreateDbCommand() => new CsvCommand(this);
        protected override DbProviderFactory DbProviderFactory => CsvProviderFactory.Instance;
    }
}
