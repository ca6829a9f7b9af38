/*
 * Drives the dialog for choosing a data connection, either from a recent list or as a new one.
 * Recent entries come from two settings collections, plain and relational, and are wrapped as view
 * models in RecentConnections. Choosing one loads its connection copy into Connection, after a
 * logon prompt if needed and an access check. AcceptEdit validates Connection, adds it to recent
 * settings, builds mashup mappings for joined-table types and closes the view. The editing
 * connection's ConnectionSelected event also calls AcceptEdit, but only once per dialog.
 */
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Resources;
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Utility;
using DataExtensions = TalmeVio.Data.DataExtensions;
using System.Collections.ObjectModel;
using Autofac;

namespace TalmeVio.ViewModel
{
    public class ConnectionEditorViewModel : SerialisableObjectViewModelBase
    {
        public override string HelpUrl => "https://help.example/connect-to-your-data";
        private bool _acceptingEdit;
        private ConnectionViewModelBase _connection;

        /// <summary>
        /// Settings-owned recent lists; deletions are made here directly and then saved, so they
        /// last even if the dialog is cancelled.
        /// </summary>
        private readonly ConnectionCollection _recentconns;
        private readonly RelationalConnectionCollection _recentrelconns;

        /// <summary>
        /// Leaves the settings lists, commands and DataMashupViewModel unset, so members that use
        /// them need the context constructor.
        /// </summary>
        public ConnectionEditorViewModel() { }

        public ConnectionEditorViewModel(ApplicationContext ctx)
            : base(ctx)
        {
            _recentconns = Settings.GetRecentConnections();
            _recentrelconns = Settings.GetRecentRelationalConnections();

            // OK is allowed when the editing connection reports it can accept, or in recent mode
            // once a recent entry is selected.
            SetOKCondition(o => Connection?.IsOKEnabled == true || (IsRecentConnection && RecentConnection != null));

            // Plain connections are listed first, then relational ones, and each is wrapped in a
            // new ConnectionViewModel.
            RecentConnections = new ObservableCollection<ConnectionViewModelBase>(_recentconns
                .Cast<IConnection>().Concat(_recentrelconns)
                .Select(c => new ConnectionViewModel(_ctx, c)));

            // Delete is enabled only while a recent entry is selected.
            DeleteConnection = new RelayCommand(_ => OnDeleteConnection(), _ => RecentConnection != null);

            // Has to exist before Connection is assigned, because the Connection setter passes the
            // new value to it.
            DataMashupViewModel = new DataMashupConnectionViewModel(ctx);

            OKIfDatabase = new RelayCommand(_ => OnOKIfDatabase());
        }

        /// <summary>
        /// Set once by the first ConnectionSelected callback and not reset here, so later callbacks
        /// never accept again.
        /// </summary>
        bool _accepted;

        bool _isNewConnection;
        ConnectionViewModelBase _recentConnection;
        ObservableCollection<ConnectionViewModelBase> _recentConnections;
        bool _isRecentConnection = true;
        string _recentFilter;

        public void PickNewConnection()
        {
            IsNewConnection = true;

            // With no Connection the test gives null, which is not true, so nothing runs; the
            // connect command runs only when a server name is present.
            if (!Connection?.Server.IsNullOrEmpty() == true)
            {
                Connection.Connect.Execute(null);
            }
        }

        void OnDeleteConnection()
        {
            DeleteRecentConnection(RecentConnection);
        }

        public void DeleteRecentConnection(ConnectionViewModelBase connVm)
        {
            var deleteme = connVm;
            // Matching is by reference to the wrapped connection, and both lists are searched
            // because the entry may belong to either.
            var conn = _recentconns.FirstOrDefault(conn => ReferenceEquals(conn, deleteme.Connection));
            if (conn != null)
                _recentconns.Remove(conn);

            var rconn = _recentrelconns.FirstOrDefault(conn => ReferenceEquals(conn, deleteme.Connection));
            if (rconn != null)
            {
                _recentrelconns.Remove(rconn);
            }
            // The filtered list is computed from RecentConnections, so removing the entry here
            // also removes it from the filtered view.
            RecentConnections.Remove(deleteme);

            //Have to save Settings now, since Cancel will not re-save them!
            Settings.SaveSettings();

        }

        public ICommand OKIfDatabase { get; private set; }

        void OnOKIfDatabase()
        {
            // A connection with cubes is not accepted here and the dialog stays open.
            if (!Connection.HasCubes)
            {
                AcceptEdit();
            }
        }

        public override async void AcceptEdit()
        {
            // The guard blocks re-entry while an earlier accept is still awaiting validation; it is
            // checked outside the try so only the accept that set it clears it in the finally block.
            if (_acceptingEdit)
                return;

            _acceptingEdit = true;

            try
            {
                // Returning here still runs the finally block, which clears the guard.
                if (Connection.IsConnecting)
                    return;

                if (IsRecentConnection)
                {
                    if (ConnectionType.Repository.Equals(Connection.UiConnectionType))
                    {
                        // Rebuilds the published repository connection from the stored properties;
                        // the second flag is true only when its property is exactly "1".
                        Connection.SetPublishedConnection(new RepositoryConnectionItemViewModel(Context, Connection.Properties["XL3_WEB_CONNECTION_SERVER"], Connection.Properties["XL3_WEB_CONNECTION_SHAREPOINT"] == "1", new RepositoryFile()
                        {
                            Path = Connection.Properties["XL3_WEB_CONNECTION_PATH"]
                        }));
                    }
                }

                // Sign-in and the engine's rename update happen before validation, so validation
                // sees the current credentials.
                CheckConnectionForAccess(Connection.Connection);

                // If validation fails, nothing is saved and the view stays open.
                if (await Connection.ValidateConnection())
                {
                    //add to recent connections if OK
                    if (Connection.SaveToRecentConnections) //if not its a new toplevel connection or data is wrong(dw)/connection error
                    {
                        _ctx.Settings.AddRecentConnection(Connection.Connection);
                    }

                    Connection.OnPropertyChanged(null);
                    // Generate data mashup mappings if it is relation database
                    if (Connection.SelectedConnectionType.IsJoinedTable)
                    {
                        DataMashupViewModel.AcceptEdit();
                    }

                    CloseView(true);
                }
            }
            finally
            {
                _acceptingEdit = false;
            }
        }

        public DataMashupConnectionViewModel DataMashupViewModel { get; private set; }

        public override void CancelEdit()
        {
            base.CancelEdit();
            // After the base cancel, reloads the connection view model from EditingObject, which
            // the Connection setter set to the underlying connection.
            Connection.SetConnection(EditingObject as IConnection);
        }

        public void NewConnection(QueryTypes type)
        {
            // The query type argument is not used; the new view model starts with a null
            // connection.
            Connection = new ConnectionViewModel(Context, null);
        }

        public ConnectionViewModelBase Connection
        {
            get { return _connection; }
            set
            {
                // The event handler moves from the old view model to the new one, so only the
                // current connection can trigger an accept.
                if (!ReferenceEquals(_connection, value))
                {
                    //Un grab the events
                    if (_connection != null)
                        _connection.ConnectionSelected -= _connection_ConnectionSelected;
                    //Only if different set
                    _connection = value;

                    EditingObject = _connection.Connection;
                    // The mashup view model always works on the same connection view model as this
                    // editor.
                    DataMashupViewModel.Connection = value;
                    OnPropertyChanged(() => Connection);

                    //Grab the events
                    if (_connection != null)
                        _connection.ConnectionSelected += _connection_ConnectionSelected;
                }
            }
        }

        void _connection_ConnectionSelected(object sender, EventArgs e)
        {
            if (!_accepted)
            {
                _accepted = true; //block any additional callbacks when a reference is requested
                AcceptEdit(); //Accept if hooked (Will close the window too)
            }
        }

        public bool IsRecentConnection { get { return _isRecentConnection; } set { this.CompareAndUpdate(ref _isRecentConnection, value, () => IsRecentConnection); } }
        public bool IsNewConnection { get { return _isNewConnection; } set { this.CompareAndUpdate(ref _isNewConnection, value, () => IsNewConnection); } }

        /// <summary>
        /// Selecting a recent entry loads a copy of its connection into the editing Connection, not
        /// the entry's own connection object.
        /// </summary>
        public ConnectionViewModelBase RecentConnection
        {
            get { return _recentConnection; }
            set
            {
                if (!ReferenceEquals(_recentConnection, value))
                {
                    _recentConnection = value;
                    if (value != null)
                    {
                        var conn = value?.CreateConnectionCopy();
                        if (conn.RequiresLogon)
                        {
                            // Any result other than true, including a closed dialog, returns at
                            // once: the selection is stored, but Connection is unchanged and no
                            // change is raised.
                            var r = FormExtensions.ShowDialog<IConnectionLogon>(f => { f.Connection = conn; });
                            if (r != true)
                                return;
                        }

                        CheckConnectionForAccess(conn);
                        // Keeps the editing connection's existing ID on the copy, so the edited
                        // connection keeps its identity.
                        if (Connection.ConnectionID.HasValue)
                            conn.Id = Connection.ConnectionID.Value;
                        Connection.SetConnection(conn);
                    }
                    OnPropertyChanged(() => RecentConnection);
                }
            }
        }

        /// <summary>
        /// Acts only on Connection instances; any other IConnection is ignored.
        /// </summary>
        void CheckConnectionForAccess(IConnection conn)
        {
            var c = conn as Connection;
            if (c != null)
            {
                // A silent sign-in is tried first, and any exception from it falls back to an
                // interactive sign-in.
                if (c.Type.CanHaveInteractiveSignIn())
                {
                    var dataAccessAuthChecker = ServiceProvider.Current.GetInstance<DataAccessAuthenticationChecker>();
                    try
                    {
                        //Sign in silently in case we already have credentials.
                        dataAccessAuthChecker.TryAccessWithSilentSignIn(c);
                    }
                    catch
                    {
                        //Sign in interactively to make sure we have correct credentials
                        dataAccessAuthChecker.TryAccessWithInteractiveSignIn(c);
                    }
                }

                //Must be after AAS auth
                _ctx.DataEngine.UpdateRenamedConnection(c);
            }
        }

        public ICommand DeleteConnection { get; set; }

        public ObservableCollection<ConnectionViewModelBase> RecentConnections
        {
            get { return _recentConnections; }
            set
            {
                if (!ReferenceEquals(_recentConnections, value))
                {
                    _recentConnections = value;
                    OnPropertyChanged(() => RecentConnections);
                    //update the filtered
                    OnPropertyChanged(() => FilteredRecentConnections);
                }
            }
        }

        public string RecentFilter
        {
            get { return _recentFilter; }
            set
            {
                if (value != RecentFilter)
                {
                    _recentFilter = value;
                    OnPropertyChanged(() => RecentFilter);
                    //update the filtered
                    OnPropertyChanged(() => FilteredRecentConnections);
                }
            }
        }

        public IEnumerable<ConnectionViewModelBase> FilteredRecentConnections
        {
            get
            {
                // A null or empty filter returns the full list itself.
                if (RecentFilter.IsNullOrEmpty())
                    return RecentConnections;

                return RecentConnections.Where(conn => MatchSearch(RecentFilter, conn.ServerDescription, conn.Database?.Caption, conn.Cube?.Caption));
            }
        }

        /// <summary>
        /// Each space-separated word must appear, ignoring case under the current culture, in at
        /// least one non-null field. For example, "sales west" matches server "WestSrv" with
        /// database "Sales". A filter of only spaces yields no words, so everything matches.
        /// </summary>
        internal static bool MatchSearch(string search, params string[] lookin)
        {
            return search.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).All(word => lookin.Any(li => li?.Contains(word, StringComparison.CurrentCultureIgnoreCase) == true));
        }
    }
}
