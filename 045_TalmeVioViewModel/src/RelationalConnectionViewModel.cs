/*
 * Adapts a RelationalConnection to the base connection editor by overriding the getters and
 * setters the base calls. Server and database are held in fields, and edits to them or to the
 * override flag rebuild the stored connection string through UpdateConnectionString. That method
 * asks DataEngine to build the string from a temporary copy and then copies properties back.
 * Behaviour varies by type: file filters for Access, Excel and CSV; a folder rather than a file
 * for CSV; different property keys for BigQuery database lists; no database name for Athena; no
 * rebuild on database change for OLE DB; extra-info handling for Azure and the proxy.
 */
using TalmeVio.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using TalmeVio.Data;
using TalmeVio.Resources;
using TalmeVio.View.DataView;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel
{
    class RelationalConnectionViewModel : ConnectionViewModelBase
    {
        #region Fields
        private RelationalConnection _connection;
        private string _server;
        private string _database;
        #endregion

        #region Constructor
        public RelationalConnectionViewModel(ApplicationContext ctx, RelationalConnection sqlConnection) : base(ctx)
        {
            SetConnection(sqlConnection);
        }
        #endregion

        protected internal override void SetConnectionType(object value)
        { 
            // The value is cast to RelationalConnectionType, and it is ignored while no connection
            // is set.
            if (_connection != null)
                _connection.Type = ((RelationalConnectionType) value);
        }
        
        private bool UpdateConnectionStringForDatabase
        {
            get
            {
                // Only OLE DB returns false, so choosing a database leaves an OLE DB string
                // untouched, while server edits still rebuild it.
                if (SelectedConnectionType.Type is RelationalConnectionType type && type == RelationalConnectionType.OleDB)
                {
                    // don't try and set the connection string for an OLE DB connection
                    return false;
                }

                return true;
            }
        }
        
        /// <summary>
        /// Joined-table types are kept out of the recent list; with no selected type the connection
        /// is saved.
        /// </summary>
        public override bool SaveToRecentConnections => !(SelectedConnectionType?.IsJoinedTable ?? false);

        #region Implementation

        protected internal override string GetServerDescription()
        {
            // The casts here assume the base's Connection is the RelationalConnection set through
            // SetConnection.
            return ObjectDescriptionHelper.GetServerDescription((RelationalConnection) Connection);
        }

        public override void SetCustomConnectionString(IVariable<string> value)
        {
            ((RelationalConnection) Connection).ConnectionString = value;
        }

        public override IVariable<string> GetCustomConnectionString()
        {
            return ((RelationalConnection) Connection).ConnectionString;
        }

        public override bool GetUseConnectionStringOverride()
        {
            return ((RelationalConnection) Connection).UseCustomConnectionString;
        }

        public override void SetUseConnectionStringOverride(bool value)
        {
            ((RelationalConnection) Connection).UseCustomConnectionString = value;
            // Turning the override off regenerates the string from server and database. Turning it
            // on leaves the custom string as it is, because UpdateConnectionString skips
            // connections that use a custom string.
            UpdateConnectionString();
        }

        internal override string[] GetFileExtensions()
        {
            // Filters use the file dialog's "description|pattern" form. They are checked in the
            // order Access, Excel, CSV, and the first match wins.
            if (SelectedConnectionType?.IsMSAccess ?? false)
                return ["Access Database (*.mdb, *.accdb)|*.mdb;*.accdb", "All Files (*.*)|*.*"];

            if (SelectedConnectionType?.IsMSExcel ?? false)
                return ["Excel workbook (*.xls, *.xlsx, *.xlsm, *.xlsb)|*.xls;*.xlsx;*.xlsm;*.xlsb", "All Files (*.*)|*.*"];

            if (SelectedConnectionType?.IsCsv ?? false)
                return ["Text file (*.txt, *.csv, *.tsv, *.ini)|*.txt;*.csv;*.tsv;*.ini", "All Files (*.*)|*.*"];

            return base.GetFileExtensions();
        }

        /// <summary>
        /// For CSV, for example, picking data\sales.csv stores data.
        /// </summary>
        protected internal override void SetFileName(string filename)
        {
            if (SelectedConnectionType?.IsCsv ?? false)
            {
                // The filename is the directory. Open file dialog provides a filename on the end, which needs to go.
                filename = Path.GetDirectoryName(filename);
            }

            base.SetFileName(filename);
        }

        protected internal override void SetConnection(IConnection value)
        {
            // A connection of another type leaves _connection, _server and _database null and
            // keeps the previous Properties.
            EditingObject = _connection = value as RelationalConnection;
            _server = _connection?.Server;
            _database = _connection?.Database;
            if (_connection != null)
                Properties = new BaseClasses.SyncedDictionaryCollection<string, string>(_connection.Properties);
        }

        protected internal override void SetServer(string value)
        {
            _server = value;
            UpdateConnectionString();
        }

        protected internal override string GetServer()
        {
            return _server;
        }

        protected internal override void SetDatabase(ConnectionDatabaseViewModel value)
        {
            // Athena always stores an empty database name, whatever was chosen. The chosen item is
            // still passed to SetDatabaseProps.
            if (RelationalConnectionType.JdbcAthena.Equals(ConnectionType))
            {
                _database = String.Empty;
            }
            else
            {
                _database = value?.Name;
            }

            SetDatabaseProps(_connection?.Properties, value);
            if (UpdateConnectionStringForDatabase)
            {
                UpdateConnectionString();
            }
        }

        protected internal override ConnectionDatabaseViewModel GetDatabase()
        {
            string caption = null;
            if (_connection != null)
                caption = ObjectDescriptionHelper.GetDatabaseDescription(_connection);

            // Returns a new item on each call, named by the held database with a caption from the
            // helper, or a null caption when no connection is set.
            return new ConnectionDatabaseViewModel(_ctx, _database, caption);
        }

        protected internal override IConnection GetConnection()
        {
            return _connection;
        }

        protected internal override int? GetConnectionID()
        {
            // These null-propagating getters return null while no connection is set, and the
            // matching setters do nothing then.
            return _connection?.Id;
        }

        protected internal override void SetConnectionID(int value)
        {
            if (_connection != null)
                _connection.Id = value;
        }

        protected internal override AuthenticationTypes? GetAuthenticationType()
        {
            return _connection?.AuthenticationType;
        }

        protected internal override void SetAuthenticationType(AuthenticationTypes value)
        {
            if (_connection != null)
                _connection.AuthenticationType = value;
        }

        protected internal override object GetConnectionType()
        {
            return _connection?.Type;
        }

        protected internal override object GetUiConnectionType()
        {
            return _connection?.Type;
        }

        public override bool GetRequiresValidation()
        {
            // A custom connection string is not validated, whatever the base would require.
            if (UseConnectionStringOverride)
            {
                return false;
            }

            return base.GetRequiresValidation();
        }

        private string IDProperty
        {
            get
            {
                // BigQuery lists projects, so the ID comes from GBQ_PROJECT_ID and the caption
                // from CATALOG_NAME. Other types use CATALOG_NAME as the ID and have no caption.
                if ((RelationalConnectionType) ConnectionType == RelationalConnectionType.GoogleBigQuery)
                {
                    return "GBQ_PROJECT_ID";
                }

                return "CATALOG_NAME";
            }
        }

        private string CaptionProperty
        {
            get
            {
                if ((RelationalConnectionType) ConnectionType == RelationalConnectionType.GoogleBigQuery)
                {
                    return "CATALOG_NAME";
                }

                return null;
            }
        }

        private string TryGetProp(Dictionary<string, string> db, string prop)
        {
            if (prop != null)
            {
                // A null key gives null. Otherwise the dictionary indexer throws
                // KeyNotFoundException when a row lacks the key.
                return db[prop];
            }

            return null;
        }

        protected internal override IEnumerable<ConnectionDatabaseViewModel> GetDatabases()
        {
            // Select is lazy, so the key choice is made per row while the result is enumerated.
            return DataEngine.GetDatabases(_connection).Select(db => new ConnectionDatabaseViewModel(_ctx, TryGetProp(db, IDProperty), TryGetProp(db, CaptionProperty)));
        }

        private void UpdateConnectionString()
        {
            // Skipped when the type supplies its own string or the user has switched on the
            // override, so a hand-written string is never overwritten.
            if (!(SelectedConnectionType.HasCustomConnectionString || _connection.UseCustomConnectionString))
            {
                // A copy is used so that the edited server and database, and the cleared
                // credential prompt, never touch the real connection's other settings.
                var tmpConn = new RelationalConnection();
                tmpConn.CopyFrom(_connection);
                tmpConn.Server = Server;
                tmpConn.Database = Database.Name;
                tmpConn.PromptCredentials = false; // need to clear this out so the connection string isn't passed through with &PASSWORD= - otherwise refreshing causes a password request
                _connection.ConnectionString = new StringVariable(DataEngine.GetConnectionString(tmpConn, false));

                // also update stored properties (on the basis that a new properties is likely to get passed through the database string
                foreach(var prop in tmpConn.Properties)
                {
                    _connection.Properties[prop.Key] = prop.Value;
                }
            }
        }

        protected internal override void SetRequiresLogon(bool? value)
        {
            if (_connection != null)
                _connection.PromptCredentials = value.GetValueOrDefault();
        }

        protected internal override bool? GetRequiresLogon()
        {
            return _connection?.PromptCredentials;
        }

        #endregion

        public override DateTime? LastConnected => _connection?.LastConnected;

        internal override bool IsOKEnabled
        {
            get
            {
                // Redshift needs a non-empty server and a live connection.
                if (RelationalConnectionType.AmazonRedshift.Equals(ConnectionType))
                {
                    return !string.IsNullOrEmpty(Server) && IsConnected;
                }

                // Other types need a server only if HasServer and a database only if HasDatabases.
                // For example, HasServer true with an empty Server disables OK.
                return ((!HasServer || !string.IsNullOrEmpty(Server)) && (!HasDatabases || Database != null));
            }
        }

        public override bool CanAddPivotView => true;

        public override string ExtraInfoCaption
        {
            get
            {
                // For Azure SQL the extra-info field holds the database name. Get and set read and
                // write _connection.Database directly, bypassing _database and the string rebuild.
                if (SelectedConnectionType?.IsSqlServerAzure ?? false)
                    return this.GetString("Database");
                return base.ExtraInfoCaption;
            }
        }

        public override string GetExtraInfo()
        {
            if (SelectedConnectionType?.IsSqlServerAzure ?? false)
                return _connection.Database;
            return base.GetExtraInfo();
        }

        public override void SetExtraInfo(string value)
        {
            if (SelectedConnectionType?.IsSqlServerAzure ?? false)
            {
                _connection.Database = value; 
                return;
            }

            // Currently supported VariableProperties:
            // - XL3_PROXY_AUTHENTICATED_HEADER
            if (SelectedConnectionType?.IsTalmeVioProxy ?? false)
            {
                 // The proxy header is stored in the edited Properties rather than on a connection
                 // field.
                 Properties["XL3_PROXY_AUTHENTICATED_HEADER"] = value;
                return;
            }

            base.SetExtraInfo(value);
        }
    }
}
