/*
 * Builds a connection from a chosen spreadsheet or connection file instead of from server and
 * database fields. SetFileName parses the file into a connection string, a provider, a catalog and
 * an MDX flag. It uses the flag to pick the connection kind and assigns the result through the
 * base Connection property. The stored connection is returned by GetConnection and asked whether
 * logon is required; server, database and authentication type are reported as null.
 */
using System.Data.OleDb;
using System.Windows;


using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Repository;
using IConnection = TalmeVio.Data.IConnection;

namespace TalmeVio.ViewModel
{
    public class AmbiguousConnectionViewModel : ConnectionViewModelBase
    {
        private IConnection _conn;
        protected internal override void SetConnectionType(object value)
        {

        }

        internal override string[] GetFileExtensions()
        {
            // Each entry uses the description|pattern form of file dialog filters, and the last
            // one allows any file.
            return new string[3] { "Excel spreadsheet (*.xlsx)|*.xlsx", "Office connection (*.odc)|*.odc", "All Files (*.*)|*.*" };
        }

        protected internal override void SetFileName(string filename)
        {
            // Branch on options...
            bool isMdx;
            string provider;
            string catalog;
            var connString = DataExtensions.ParseFile(filename, out isMdx, out provider, out catalog);
            IConnection conn;
            // An MDX file yields an analysis connection built from the catalog alone; any other
            // file also passes the provider to build a relational connection.
            if (isMdx)
                conn = TalmeVio.Data.Connection.FromConnectionString(connString, catalog);
            else
                conn = RelationalConnection.FromConnectionString(connString, provider, catalog);
            this.Connection = conn;
        }

        protected internal override void SetConnection(IConnection value)
        {
            this._conn = value;
        }

        protected internal override IConnection GetConnection()
        {
            return _conn;
        }

        protected internal override object GetConnectionType()
        {
            return OdcFileConnection;
        }

        protected internal override AuthenticationTypes? GetAuthenticationType()
        {
            return null;
        }

        protected internal override string GetServer()
        {
            return null;
        }

        protected internal override ConnectionDatabaseViewModel GetDatabase()
        {
            return null;
        }

        protected internal override bool? GetRequiresLogon()
        {
            // Null until a connection has been stored, so logon need is unknown before then.
            return _conn?.RequiresLogon;
        }
    }
}
