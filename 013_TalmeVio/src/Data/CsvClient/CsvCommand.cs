/*
 * Turns SQL SELECT text into a forward-only reader over a CSV file. ExecuteDbDataReader first
 * checks that the connection is an open CsvConnection and that CommandText is set.
 * GetSelectDefinition then parses the text with the SQL Server script parser and runs a
 * SelectVisitor over the parsed script. The visitor and the connection go to CsvDataReader, which
 * does all of the reading.
 */
namespace TalmeVio.Data.CsvClient
{
    using System;
    using System.Data;
    using System.Data.Common;
    using System.Linq;
    using Microsoft.SqlServer.Management.SqlParser.Parser;
    using Microsoft.SqlServer.Management.SqlParser.SqlCodeDom;

    public class CsvCommand : DbCommand
    {
        /// <summary>
        /// Created with the command and never replaced. The collection casts each item it receives,
        /// so it accepts only CsvParameter objects.
        /// </summary>
        protected override DbParameterCollection DbParameterCollection { get; } = new CsvParameterCollection();
        public CsvCommand() { }

        public CsvCommand(DbConnection conn) : this()
        {
            DbConnection = conn;
        }
        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        protected override DbConnection DbConnection { get; set; }
        protected override DbTransaction DbTransaction { get; set; }
        public override void Cancel()
        {
        }
        public override int ExecuteNonQuery()
        {
            throw new NotImplementedException();
        }
        public override object ExecuteScalar()
        {
            throw new NotImplementedException();
        }
        public override void Prepare() => throw new NotImplementedException();
        protected override DbParameter CreateDbParameter() => new CsvParameter();
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            // The cast throws for any connection that is not a CsvConnection. If no connection is
            // set, the State read below fails on null.
            var conn = (CsvConnection)Connection;

            if (conn.State != ConnectionState.Open)
                throw new InvalidOperationException("Connection is closed.");

            if (string.IsNullOrEmpty(CommandText))
                throw new InvalidOperationException("CommandText has not been set.");

            var selectDef = GetSelectDefinition();

            return new CsvDataReader(conn, selectDef);
        }

        private SelectVisitor GetSelectDefinition()
        {
            var parseResult = Parser.Parse(CommandText);

            // Warnings are tolerated. Only the first real error is reported, as a
            // SyntaxErrorException carrying the parser's message.
            var error = parseResult.Errors.FirstOrDefault(e => !e.IsWarning);
            if (error != null)
                throw new SyntaxErrorException(error.Message);
            var selectVisitor = new SelectVisitor();
            // Accept walks the whole script, so the visitor's select lists are complete before the
            // reader reads them.
            parseResult.Script.Accept(selectVisitor);
            return selectVisitor;
        }
    }
}
