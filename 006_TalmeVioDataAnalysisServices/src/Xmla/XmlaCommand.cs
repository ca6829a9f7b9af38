/*
 * Holds command text and a property collection, and hands execution to its connection, which must
 * be an XmlaConnection. ExecuteXmlReader, ExecuteNonQuery, ExecuteScalar and Cancel each cast
 * Connection and pass the command itself in. Parameters, data readers and Prepare throw
 * NotSupportedException.
 */
using System.Data;
using System.Data.Common;
using System.Xml;

namespace TalmeVio.Data.AnalysisServices.Xmla
{
    public class XmlaCommand : DbCommand, IXmlaCommand
    {
        private readonly XmlaPropertyCollection _properties;
        private bool disposedValue;

        public XmlaCommand()
        {
            _properties = new XmlaPropertyCollection();
        }

        public XmlaCommand(string commandText, IXmlaConnection connection) : this()
        {
            CommandText = commandText;
            // Any IXmlaConnection that is not an XmlaConnection throws InvalidCastException here,
            // while null passes both casts and leaves Connection null.
            Connection = (DbConnection)(XmlaConnection)connection;
        }

        public IXmlaPropertyCollection Properties
        {
            get { return _properties; }
        }

        public override string CommandText { get; set; }

        public override int CommandTimeout { get; set; }

        public override CommandType CommandType { get; set; }

        protected override DbConnection DbConnection { get; set; }

        /// <summary>
        /// DbCommand.Parameters reads this property, so asking for Parameters throws.
        /// </summary>
        protected override DbParameterCollection DbParameterCollection
        {
            get { throw new System.NotSupportedException(); }
        }

        protected override DbTransaction DbTransaction { get; set; }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        /// <summary>
        /// Connection must be set first, because a null Connection makes this call throw
        /// NullReferenceException.
        /// </summary>
        public XmlReader ExecuteXmlReader()
        {
            return ((XmlaConnection)Connection).ExecuteXmlReader(this);
        }

        public override void Cancel()
        {
            ((XmlaConnection)Connection).Cancel(this);
        }

        protected override System.Data.Common.DbParameter CreateDbParameter()
        {
            throw new System.NotSupportedException();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            throw new System.NotSupportedException();
        }

        public override int ExecuteNonQuery()
        {
            return ((XmlaConnection)Connection).ExecuteNonQuery(this);
        }

        public override object ExecuteScalar()
        {
            return ((XmlaConnection)Connection).ExecuteScalar(this);
        }

        public override void Prepare()
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Only sets the flag on the first call and releases nothing, so later calls do nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }
    }
}
