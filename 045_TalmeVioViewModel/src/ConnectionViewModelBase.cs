/*
 * Backs a connection-editing dialog in which the user picks a connection type, server and
 * authentication, then connects to list databases and cubes to choose from. Most values are read
 * and written through virtual Get/Set hooks that this base leaves empty or at a default, so
 * derived classes bind them to a concrete connection object. Connecting flows Connect →
 * OnConnection → RefreshDatabases → TryAccessWithSignIn → RefreshDatabasesExecute, which loads
 * databases on a background task; when exactly one is found and auto-loading is on, it is selected
 * and its cubes load the same way. Visibility flags and captions all come from the
 * ConnectionTypeViewModel matching the current ConnectionType and ResolverType. The refresh
 * cancellation source, the connecting and connected flags, and a force-prompt flag set by log-out
 * are shared across these calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.View;
using TalmeVio.View.DataView;
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Utility;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.ViewModel
{
    public partial class ConnectionViewModelBase : SerialisableObjectViewModelBase
    {
        /// <summary>
        /// Holds a value only while RefreshDatabasesExecute is loading databases, and is reset to
        /// null in its finally block; CancelRefreshDatabases treats a non-null value as meaning a
        /// database load can be cancelled.
        /// </summary>
        private CancellationTokenSource _cancelRefreshDb;
        private bool _isConnected;
        private bool _isConnecting;
        /// <summary>
        /// Filter text for FilteredCubes; a null or empty value shows every cube.
        /// </summary>
        private string _cubeFilter;
        /// <summary>
        /// Key/value store read and written by property accessors such as SapHanaDatabase and
        /// SapBWClient through the virtual Properties property.
        /// </summary>
        private SyncedDictionaryCollection<string, string> _properties;
        /// <summary>
        /// Set by the ServerKeyUp command once a key is released in the server box; after that
        /// UpdateRecentServers no longer replaces a non-empty Server with the most recently used
        /// one.
        /// </summary>
        protected bool _serverKeyPressed;
        /// <summary>
        /// Built lazily by the RecentServers getter and reset to null whenever ConnectionType
        /// changes, so the list is rebuilt for the new type on next read.
        /// </summary>
        private ObservableCollection<string> _recentServers;
        private string _connectionTypeFilter;
        /// <summary>
        /// Filled on the first read of ConnectionTypes and reused afterwards; nothing in this class
        /// resets it, so the edition checks run only once per instance.
        /// </summary>
        private IEnumerable<ConnectionTypeViewModel> _connectionTypes;
        /// <summary>
        /// Set by DoLogOut; makes TryAccessWithSignIn skip silent sign-in and go straight to an
        /// interactive prompt, and is cleared again after a sign-in path completes without
        /// throwing.
        /// </summary>
        private bool _forcePromptNextLogin;
        private string _databaseFilter;

        internal event EventHandler ConnectionSelected;

        protected void OnConnectionSelected()
        {
            ConnectionSelected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Starts as an empty collection so bindings and the Clear call in the ConnectionType
        /// setter never see null before the first load.
        /// </summary>
        private ObservableCollection<ListItemViewModelBase> _cubes = new ObservableCollection<ListItemViewModelBase>();

        public virtual ValidationViewModel ExtraInfoValidation { get; private set; } = new ValidationViewModel();

        /// <summary>
        /// When true, RefreshDatabasesExecute selects the database if exactly one comes back, which
        /// in turn loads its cubes.
        /// </summary>
        public bool AutoLoadCubesIfOnlyOneDatabase { get; set; } = true;

        private ObservableCollection<ConnectionDatabaseViewModel> _databases = new ObservableCollection<ConnectionDatabaseViewModel>();

        public ConnectionViewModelBase()
        {
        }

        public ConnectionViewModelBase(ApplicationContext ctx) : base(ctx)
        {
            // Connect is enabled only while no connection attempt is running and, for types that
            // have a server, a non-empty server has been entered; types without a server need no
            // server text.
            Connect = new AsyncCommand(async () => await OnConnection(), _ => (!HasServer || !string.IsNullOrEmpty(Server)) && !IsConnecting);
            // CancelConnect is enabled only while IsConnecting is true, which covers both the
            // database load and a repository connect mirrored from RepositoryServer.
            CancelConnect = new RelayCommand(_ => CancelRefreshDatabases(), _ => IsConnecting);
            BrowseFile = new AsyncCommand(async () => await DoBrowseFile(), null);
            RepositoryServer = new RepositoryViewModel(ctx);
            // Repository connect progress and selection are mirrored into this view model by
            // RepositoryServer_PropertyChanged.
            RepositoryServer.PropertyChanged += RepositoryServer_PropertyChanged;
            // The range picker reports the chosen variable back through OnExcelConnectionRange,
            // which acts only on range variables.
            ExcelConnectionRange = new RangeViewModel(_ctx, (IVariable)null, false, variable => OnExcelConnectionRange(variable), true);
            ConnectionStringOverride = new RangeViewModel(_ctx, (Range)null, true, variable => OnConnectionStringOverride(variable));
            // The command only records that the user typed; UpdateRecentServers reads the flag.
            ServerKeyUp = new RelayCommand(_ => _serverKeyPressed = true);
            // Variables can be edited only once a cube with a non-empty name is selected; a null
            // cube or name disables the command.
            EditVariables = new RelayCommand(_ => OnEditVariables(), _ =>
            {
                string cubeName = Cube?.Name;
                return cubeName != null && !StringExtensions.IsNullOrEmpty(cubeName);
            });
            SelectedDatabaseByFolderChanged = new RelayCommand(_ => OnSelectedDatabaseByFolderChanged());
            LogOut = new AsyncCommand(async _ => await DoLogOut(), null);
        }

        internal void EditProperties()
        {
            // The editor receives a fresh synced wrapper over the connection's variable-backed
            // properties for data connections, and the plain Properties store for any other
            // connection kind.
            FormExtensions.ShowDialog<IConnectionPropertyEditor>(f =>
            {
                if (Connection is TalmeVio.Data.Connection connection)
                {
                    var propertyVariables = new SyncedDictionaryCollection<string, IVariable<string>>(connection.PropertyVariables);
                    f.Init(connection, propertyVariables);
                    return;
                }
                f.Init(Connection, Properties);
            });
        }

        private void OnExcelConnectionRange(IVariable variable)
        {
            if (variable is RangeVariable rangeVariable)
            {
                UpdateConnectionRange(rangeVariable.Range);
            }
        }

        public void UpdateConnectionRange(Range range)
        {
            // One chained assignment writes the same range address into both keys, so the database
            // caption shown equals the chosen address; the Database notification makes bindings
            // re-read the displayed name.
            Properties["XL3_EXCELCONNECTIONRANGE"] = Properties["XL3_DATABASE_CAPTION"] = range.AddressForFormula;
            OnPropertyChanged("Database");
        }

        private void OnConnectionStringOverride(Range cell)
        {
            // The picked cell is wrapped as a string variable and stored through the virtual hook;
            // no CustomConnectionString change notification is raised on this path.
            SetCustomConnectionString(new StringRangeVariable(cell));
        }

        private void RepositoryServer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these two property names are acted on; every other change on the repository
            // view model is ignored.
            if (e.PropertyName == "IsConnecting")
            {
                IsConnecting = RepositoryServer.IsConnecting;
                return;
            }
            if (e.PropertyName == "SelectedItem")
            {
                // Forwards the repository selection to a hook that does nothing in this base
                // class.
                SetPublishedConnection(RepositoryServer.SelectedItem);
            }
        }

        internal virtual void SetPublishedConnection(ViewModelBase selectedItem)
        {
        }

        public override string ToString()
        {
            // Known connection kinds get their caption from the description helper; any other
            // connection falls back to its own ToString, and no connection yields null.
            if (Connection is TalmeVio.Data.Connection connection)
            {
                return ObjectDescriptionHelper.GetConnectionCaption(connection);
            }
            if (Connection is RelationalConnection relationalConnection)
            {
                return ObjectDescriptionHelper.GetConnectionCaption(relationalConnection);
            }
            return Connection?.ToString();
        }

        private void CancelRefreshDatabases()
        {
            // Cancel only flags the token; IsConnecting is cleared here at once because the
            // background load's finally block leaves IsConnecting alone after cancellation has
            // been requested.
            if (_cancelRefreshDb != null)
            {
                _cancelRefreshDb.Cancel();
                IsConnecting = false;
            }
            // A repository connect in progress is cancelled separately from the database load.
            if (RepositoryServer.IsConnecting)
            {
                RepositoryServer.CancelConnection();
            }
        }

        /// <summary>
        /// Hook for derived classes; returning false makes RefreshCubesExecute stop before any cube
        /// is loaded.
        /// </summary>
        protected internal virtual bool CheckDatabaseStatus()
        {
            return true;
        }

        internal bool RequiresValidation
        {
            get { return GetRequiresValidation(); }
        }

        /// <summary>
        /// When a derived class returns false, ValidateConnection returns true at once without
        /// contacting the server.
        /// </summary>
        public virtual bool GetRequiresValidation()
        {
            return true;
        }

        public virtual bool IsSapHana
        {
            get { return SelectedConnectionType?.IsSapHana ?? false; }
        }

        public virtual bool IsSapHanaMultiTenant
        {
            // The flag is stored as a string and parsed by IsTrue; the setter writes
            // bool.ToString(), that is "True" or "False".
            get { return SerialisableObject.IsTrue(Properties["XL3_MULTI_TENANT"]); }
            set
            {
                // Comparing with the parsed current value means setting the same value twice
                // raises no notification.
                if (value != IsSapHanaMultiTenant)
                {
                    Properties["XL3_MULTI_TENANT"] = value.ToString();
                    OnPropertyChanged("IsSapHanaMultiTenant");
                }
            }
        }

        public virtual string SapHanaDatabase
        {
            get { return Properties["XL3_SAP_DATABASE"]; }
            set
            {
                if (value != SapHanaDatabase)
                {
                    Properties["XL3_SAP_DATABASE"] = value;
                    OnPropertyChanged("SapHanaDatabase");
                }
            }
        }

        public virtual bool IsSapBW
        {
            get { return SelectedConnectionType?.IsSapBW ?? false; }
        }

        public bool SapBWOptionsVisible
        {
            // Depends only on the global protocol setting for SapBW being Xmla, not on which
            // connection type is selected.
            get { return ConnectionProtocolSettings.Current.SapBW == ConnectionProtocols.Xmla; }
        }

        public virtual string SapBWClient
        {
            get { return Properties["XL3_CLIENT"]; }
            set
            {
                if (value != SapBWClient)
                {
                    Properties["XL3_CLIENT"] = value;
                    OnPropertyChanged("SapBWClient");
                }
            }
        }

        public virtual bool IsEssbase
        {
            get { return SelectedConnectionType?.IsEssbase ?? false; }
        }

        public virtual bool IsTM1
        {
            get { return SelectedConnectionType?.IsTM1 ?? false; }
        }

        public virtual string EssbaseAnalyticServer
        {
            get { return Properties["XL3_ANALYTIC_SERVER"]; }
            set
            {
                if (value != EssbaseAnalyticServer)
                {
                    Properties["XL3_ANALYTIC_SERVER"] = value;
                    OnPropertyChanged("EssbaseAnalyticServer");
                }
            }
        }

        /// <summary>
        /// Reconnects and checks that the saved selection still exists. For example, with databases
        /// but no cubes and a saved database "Sales": if the refreshed list contains "Sales" it is
        /// reselected and the result is true, otherwise Database becomes null and the result is
        /// false.
        /// </summary>
        public async Task<bool> ValidateConnection()
        {
            if (!RequiresValidation)
            {
                return true;
            }
            // Names are captured before refreshing because RefreshDatabases replaces Databases and
            // can change the current selection.
            string db = GetDatabase()?.Name;
            string cube = HasCubes ? GetCube()?.Name : null;
            await RefreshDatabases();
            // Matching is by exact, case-sensitive name.
            ConnectionDatabaseViewModel matchDb = Databases.FirstOrDefault(d => d.Name == db);
            ConnectionCubeViewModel matchCube = null;
            // Assigned even when null, so a database that no longer exists clears the selection;
            // the assignment goes through SetDatabaseAsync.
            Database = matchDb;
            if (matchDb != null && HasCubes)
            {
                await RefreshCubes();
                matchCube = Cubes.FirstOrDefault(c => c.Name == cube) as ConnectionCubeViewModel;
                Cube = matchCube;
            }
            // A level the connection type does not use counts as matched, so a type with neither
            // databases nor cubes always validates once the refresh succeeds.
            return (!HasDatabases || matchDb != null) && (!HasCubes || matchCube != null);
        }

        internal async Task RefreshCubes()
        {
            await TryAccessWithSignIn(RefreshCubesExecute);
        }

        internal async Task RefreshDatabases()
        {
            // The per-database authentication flag on the connection is brought in line with the
            // engine's support before databases are loaded.
            CheckAuthenticationObject();
            await TryAccessWithSignIn(RefreshDatabasesExecute);
        }

        private void CheckAuthenticationObject()
        {
            bool authPerDatabase = false;
            if (Connection is TalmeVio.Data.Connection connection)
            {
                // The flag is set only for data connections whose engine reports support for the
                // property; relational connections always lose it.
                authPerDatabase = DataEngine.GetConnectionSupportsProp(connection, "XL3_AUTHPERDB");
            }
            if (authPerDatabase)
            {
                Connection.Properties["XL3_AUTHPERDB"] = TalmeVio.Data.DataEngine.BoolToSchemaString(true);
                return;
            }
            // Removing rather than writing false keeps a flag left by an earlier connection type
            // from surviving a type change.
            Connection.Properties.Remove("XL3_AUTHPERDB");
        }

        /// <summary>
        /// Tries silent sign-in first; any failure except DatabaseStatusException falls back to
        /// interactive sign-in with the same func, so func can run twice. Failures from the
        /// interactive attempt propagate to the caller.
        /// </summary>
        private async Task TryAccessWithSignIn(Func<Task> func)
        {
            DataAccessAuthenticationChecker checker = ServiceProvider.Current.GetInstance<DataAccessAuthenticationChecker>();
            try
            {
                // The checker's property changes are re-raised on this view model only for the
                // duration of this call; the finally block detaches the handler even when sign-in
                // throws.
                checker.PropertyChanged += PropertyChangedByAccessAuth;
                if (_forcePromptNextLogin)
                {
                    // The throw routes control into the catch-all below, which goes straight to
                    // interactive sign-in with the force-prompt flag passed on.
                    throw new InvalidOperationException("Can not try silent sign in when forcing prompt");
                }
                await checker.TryAccessWithSilentSignIn(Connection, func);
            }
            catch (DatabaseStatusException)
            {
                // A database status failure is passed on unchanged, with no interactive retry.
                throw;
            }
            catch
            {
                await checker.TryAccessWithInteractiveSignIn(Connection, _forcePromptNextLogin, func);
            }
            finally
            {
                checker.PropertyChanged -= PropertyChangedByAccessAuth;
            }
            // Reached only when one of the attempts completed without throwing, so a failed or
            // cancelled prompt leaves the force flag set for the next attempt.
            _forcePromptNextLogin = false;
        }

        private void PropertyChangedByAccessAuth(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(e.PropertyName);
        }

        private async Task RefreshCubesExecute()
        {
            // With per-database passwords the user must log on before cubes load; cancelling the
            // dialog returns without touching Cubes.
            if (RequiresLogon.GetValueOrDefault() && UserPassword.HasPasswordPerDatabase(Connection))
            {
                bool? loggedOn = FormExtensions.ShowDialog<IConnectionLogon>(f => f.Connection = Connection);
                if (!loggedOn.GetValueOrDefault())
                {
                    return;
                }
            }
            if (!CheckDatabaseStatus())
            {
                return;
            }
            // A single loading placeholder is shown while the background load runs, and command
            // CanExecute states are re-evaluated so buttons reflect the new state.
            Cubes = new ObservableCollection<ListItemViewModelBase> { new LoadingItemViewModel(_ctx) };
            CommandManager.InvalidateRequerySuggested();
            // GetCubes runs on the thread pool; the caller's thread resumes at the await below
            // once the list is built.
            Task<ObservableCollection<ListItemViewModelBase>> loadCubes = Task.Factory.StartNew(() => new ObservableCollection<ListItemViewModelBase>(GetCubes()));
            try
            {
                Cubes = await loadCubes;
            }
            catch
            {
                // On failure the list is emptied so the loading placeholder does not stay on
                // screen, then the exception goes back to TryAccessWithSignIn, which may retry
                // interactively.
                Cubes = new ObservableCollection<ListItemViewModelBase>();
                throw;
            }
            // A lone cube is selected automatically; the as-cast yields null when that item is not
            // a ConnectionCubeViewModel, which leaves no cube selected.
            if (Cubes.Count == 1)
            {
                Cube = Cubes.First() as ConnectionCubeViewModel;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private async Task RefreshDatabasesExecute()
        {
            // Types without databases skip the load entirely: they count as connected at once, or
            // after the logon dialog when logon is required.
            if (HasDatabases)
            {
                try
                {
                    if (HasCubes)
                    {
                        // Cubes of the previously selected database are cleared before the new
                        // database list arrives.
                        Cubes = new ObservableCollection<ListItemViewModelBase>();
                    }
                    DataEngine.RetryAllConnections();
                    // With per-server passwords the logon dialog comes before the load; closing it
                    // without success aborts without changing IsConnected.
                    if (RequiresLogon.GetValueOrDefault() && UserPassword.HasPasswordPerServer(Connection))
                    {
                        bool? loggedOn = FormExtensions.ShowDialog<IConnectionLogon>(f => f.Connection = Connection);
                        if (!loggedOn.GetValueOrDefault())
                        {
                            return;
                        }
                    }
                    // The using block disposes the source when the load ends, and the outer
                    // finally sets the field back to null so CancelRefreshDatabases never acts on
                    // a disposed source.
                    using (_cancelRefreshDb = new CancellationTokenSource())
                    {
                        CancellationToken ct = _cancelRefreshDb.Token;
                        // Cleared before loading so NoDatabasesFound and NoCubesFound stay false
                        // while the list is being fetched.
                        IsConnected = false;
                        Task<ObservableCollection<ConnectionDatabaseViewModel>> loadDatabases = Task.Factory.StartNew(() =>
                        {
                            try
                            {
                                // IsConnecting is set inside the background task, so its change
                                // notification is raised from a thread-pool thread.
                                IsConnecting = true;
                                IEnumerable<ConnectionDatabaseViewModel> databases = GetDatabases();
                                // GetDatabases does not take the token, so cancellation is only
                                // checked after it returns; a cancelled load throws here and does
                                // not record the server as recent.
                                ct.ThrowIfCancellationRequested();
                                Settings.AddRecentServer(ConnectionType, ResolverType, Server);
                                return new ObservableCollection<ConnectionDatabaseViewModel>(databases);
                            }
                            finally
                            {
                                // After cancellation, CancelRefreshDatabases has already cleared
                                // IsConnecting and a new attempt may have set it again, so the
                                // flag is left untouched.
                                if (!ct.IsCancellationRequested)
                                {
                                    IsConnecting = false;
                                }
                            }
                        }, ct);
                        try
                        {
                            Databases = await loadDatabases;
                            // IsConnected becomes true only after a successful load, which also
                            // makes NoDatabasesFound able to report an empty list.
                            IsConnected = true;
                            // Example: with auto-load on and one database returned, that database
                            // is selected and its cubes load; with two or more databases nothing
                            // is selected.
                            if (AutoLoadCubesIfOnlyOneDatabase && Databases.Count == 1)
                            {
                                await SetDatabaseAsync(Databases.First());
                                CommandManager.InvalidateRequerySuggested();
                            }
                        }
                        catch (TaskCanceledException)
                        {
                        }
                        catch (Exception)
                        {
                            // Errors that arrive after cancellation are swallowed; others
                            // propagate so TryAccessWithSignIn can retry with an interactive
                            // sign-in.
                            if (!ct.IsCancellationRequested)
                            {
                                throw;
                            }
                        }
                    }
                }
                finally
                {
                    _cancelRefreshDb = null;
                }
            }
            else if (RequiresLogon.GetValueOrDefault())
            {
                // A dialog closed without a result yields null, which counts as not connected.
                IsConnected = FormExtensions.ShowDialog<IConnectionLogon>(f => f.Connection = Connection).GetValueOrDefault();
            }
            else
            {
                IsConnected = true;
            }
        }

        public RepositoryViewModel RepositoryServer { get; private set; }

        public ICommand CancelConnect { get; private set; }

        /// <summary>
        /// NoDatabasesFound and NoCubesFound depend on this flag, so they are notified with it,
        /// then the derived hook runs.
        /// </summary>
        public bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                if (_isConnected != value)
                {
                    _isConnected = value;
                    OnPropertyChanged("IsConnected");
                    OnPropertyChanged("NoDatabasesFound");
                    OnPropertyChanged("NoCubesFound");
                    SetIsConnected(value);
                }
            }
        }

        internal virtual void SetIsConnected(bool isConnected)
        {
        }

        public bool IsConnecting
        {
            get { return _isConnecting; }
            set
            {
                if (_isConnecting != value)
                {
                    _isConnecting = value;
                    OnPropertyChanged("IsConnecting");
                }
            }
        }

        /// <summary>
        /// Server is cleared before switching resolver, and the null property name tells bindings
        /// every property changed, since most flags depend on the selected type.
        /// </summary>
        public ResolverTypes ResolverType
        {
            get { return GetResolverType(); }
            set
            {
                if (ResolverType != value)
                {
                    Server = "";
                    SetResolverType(value);
                    OnPropertyChanged(null);
                }
            }
        }

        public virtual ResolverTypes GetResolverType()
        {
            return ResolverTypes.None;
        }

        public virtual void SetResolverType(ResolverTypes type)
        {
        }

        public ConnectionTypeViewModel SelectedConnectionType
        {
            // Derived on each read by matching both ConnectionType with Equals and ResolverType;
            // null when no entry matches. For example, Repository with resolver Repository finds
            // the leading entry, while Repository with resolver None finds the one built from the
            // type list.
            get { return ConnectionTypes.FirstOrDefault(t => t.Type.Equals(ConnectionType) && t.ResolverType == ResolverType); }
            set
            {
                if (SelectedConnectionType != value)
                {
                    // The ConnectionType setter ignores null, so in this branch only the resolver
                    // reset changes state.
                    if (value == null)
                    {
                        ConnectionType = null;
                        ResolverType = ResolverTypes.None;
                        return;
                    }
                    // Type is set before resolver, and each setter raises its own full refresh
                    // when its value changes.
                    ConnectionType = value.Type;
                    ResolverType = value.ResolverType;
                }
            }
        }

        public object ConnectionType
        {
            get { return GetConnectionType(); }
            set
            {
                // Null is ignored. A real change clears the loaded databases, cubes and recent
                // servers, which are rebuilt lazily for the new type, and re-picks authentication.
                if (ConnectionType != value && value != null)
                {
                    SetConnectionType(value);
                    Databases.Clear();
                    Cubes.Clear();
                    _recentServers = null;
                    OnPropertyChanged(null);
                    UpdateConnectionForNewType();
                }
            }
        }

        private void UpdateConnectionForNewType()
        {
            // The current authentication type is kept if the new connection type still offers it;
            // otherwise the first offered one is taken. Example: switching from UsernamePassword
            // to a type offering only OAuth selects OAuth.
            if (!AuthenticationTypes.Any(at => at.Key == AuthenticationType))
            {
                if (AuthenticationTypes.Any())
                {
                    AuthenticationType = AuthenticationTypes.First().Key;
                }
                else
                {
                    AuthenticationType = null;
                }
            }
            // Types with no authentication options never require logon, the three types checked
            // below always do, and every other type keeps its current RequiresLogon value.
            if (!AuthenticationTypes.Any())
            {
                RequiresLogon = false;
            }
            else if (TalmeVio.Data.ConnectionType.EssbaseCloud.Equals(ConnectionType) || TalmeVio.Data.ConnectionType.Britevio.Equals(ConnectionType) || TalmeVio.Data.ConnectionType.Dorrilia.Equals(ConnectionType))
            {
                RequiresLogon = true;
            }
        }

        public object UiConnectionType
        {
            get { return GetUiConnectionType(); }
        }

        public bool ShowConnectButton
        {
            // This and the following flags fall back to false, and the captions to null, whenever
            // no connection type matches the current type and resolver.
            get { return SelectedConnectionType?.ShowConnectButton ?? false; }
        }

        public bool HasServer
        {
            get { return SelectedConnectionType?.HasServer ?? false; }
        }

        public bool HasHiddenServer
        {
            get { return SelectedConnectionType?.HasHiddenServer ?? false; }
        }

        public bool ShowServer
        {
            get { return SelectedConnectionType?.ShowServer ?? false; }
        }

        public bool HasFilename
        {
            get { return SelectedConnectionType?.HasFilename ?? false; }
        }

        public bool ShowFilename
        {
            get { return SelectedConnectionType?.ShowFilename ?? false; }
        }

        public bool HasLogon
        {
            get { return SelectedConnectionType?.HasLogon ?? false; }
        }

        public bool ShowLogon
        {
            get { return SelectedConnectionType?.ShowLogon ?? false; }
        }

        public bool ShowLogOut
        {
            get { return SelectedConnectionType?.ShowLogOut ?? false; }
        }

        public bool HasDatabases
        {
            get { return SelectedConnectionType?.HasDatabases ?? false; }
        }

        public bool ShowDatabases
        {
            get { return SelectedConnectionType?.ShowDatabases ?? false; }
        }

        public bool HasCubes
        {
            get { return SelectedConnectionType?.HasCubes ?? false; }
        }

        public bool ShowCubes
        {
            get { return SelectedConnectionType?.ShowCubes ?? false; }
        }

        public bool HasCustomConnectionString
        {
            get { return SelectedConnectionType?.HasCustomConnectionString ?? false; }
        }

        public bool ShowCustomConnectionString
        {
            get { return SelectedConnectionType?.ShowCustomConnectionString ?? false; }
        }

        public bool HasPublishPicker
        {
            get { return SelectedConnectionType?.HasPublishPicker ?? false; }
        }

        public bool ShowPublishPicker
        {
            get { return SelectedConnectionType?.ShowPublishPicker ?? false; }
        }

        public bool HasExtraInfo
        {
            get { return SelectedConnectionType?.HasExtraInfo ?? false; }
        }

        public bool ShowExtraInfo
        {
            get { return SelectedConnectionType?.ShowExtraInfo ?? false; }
        }

        public bool AutoConnectOnFilePicker
        {
            get { return SelectedConnectionType?.AutoConnectOnFilePicker ?? false; }
        }

        public bool ShowRangePicker
        {
            get { return SelectedConnectionType?.ShowRangePicker ?? false; }
        }

        public bool ShowDataMashup
        {
            // The data mashup option follows the type's joined-table flag.
            get { return SelectedConnectionType?.IsJoinedTable ?? false; }
        }

        public bool ShowConnectionStringOverride
        {
            get { return SelectedConnectionType?.ShowConnectionStringOverride ?? false; }
        }

        public bool HasPasswordAuthenticationType
        {
            get { return SelectedConnectionType?.HasPasswordAuthenticationType ?? false; }
        }

        public bool HasAzureAuthenticationType
        {
            get { return SelectedConnectionType?.HasAzureAuthenticationType ?? false; }
        }

        public bool HasSamlAuthenticationType
        {
            get { return SelectedConnectionType?.HasSamlAuthenticationType ?? false; }
        }

        public bool HasOAuthAuthenticationType
        {
            get { return SelectedConnectionType?.HasOAuthAuthenticationType ?? false; }
        }

        public bool HasCookiesAuthenticationType
        {
            get { return SelectedConnectionType?.HasCookiesAuthenticationType ?? false; }
        }

        public bool HasPatAuthenticationType
        {
            get { return SelectedConnectionType?.HasPatAuthenticationType ?? false; }
        }

        public bool HasVariables
        {
            get { return SelectedConnectionType?.HasVariables ?? false; }
        }

        public string ServerCaption
        {
            get { return SelectedConnectionType?.ServerCaption; }
        }

        public string DatabasesCaption
        {
            get { return SelectedConnectionType?.DatabasesCaption; }
        }

        public string CubesCaption
        {
            get { return SelectedConnectionType?.CubesCaption; }
        }

        public RangeViewModel ExcelConnectionRange { get; private set; }

        public RangeViewModel ConnectionStringOverride { get; private set; }

        /// <summary>
        /// Stored by derived hooks; in this base the getter returns null, so the setter only acts
        /// on non-null values.
        /// </summary>
        public IVariable<string> CustomConnectionString
        {
            get { return GetCustomConnectionString(); }
            set
            {
                if (CustomConnectionString != value)
                {
                    SetCustomConnectionString(value);
                    OnPropertyChanged("CustomConnectionString");
                }
            }
        }

        public virtual IVariable<string> GetCustomConnectionString()
        {
            return null;
        }

        public virtual void SetCustomConnectionString(IVariable<string> value)
        {
        }

        public string ExtraInfo
        {
            get { return GetExtraInfo(); }
            set
            {
                if (ExtraInfo != value)
                {
                    SetExtraInfo(value);
                    OnPropertyChanged("ExtraInfo");
                }
            }
        }

        public virtual string GetExtraInfo()
        {
            return null;
        }

        public virtual void SetExtraInfo(string value)
        {
        }

        public bool UseConnectionStringOverride
        {
            get { return GetUseConnectionStringOverride(); }
            set
            {
                if (UseConnectionStringOverride != value)
                {
                    SetUseConnectionStringOverride(value);
                    OnPropertyChanged("UseConnectionStringOverride");
                }
            }
        }

        public virtual bool GetUseConnectionStringOverride()
        {
            return false;
        }

        public virtual void SetUseConnectionStringOverride(bool value)
        {
        }

        public virtual string ExtraInfoCaption
        {
            get { return "ExtraInfo"; }
        }

        /// <summary>
        /// Replaces the whole collection without an equality check, so every assignment notifies
        /// the filtered view and the empty-state flag that depend on it.
        /// </summary>
        public ObservableCollection<ListItemViewModelBase> Cubes
        {
            get { return _cubes; }
            protected set
            {
                _cubes = value;
                OnPropertyChanged("Cubes");
                OnPropertyChanged("FilteredCubes");
                OnPropertyChanged("NoCubesFound");
            }
        }

        public string CubeFilter
        {
            get { return _cubeFilter; }
            set
            {
                if (value != CubeFilter)
                {
                    _cubeFilter = value;
                    OnPropertyChanged("CubeFilter");
                    OnPropertyChanged("FilteredCubes");
                }
            }
        }

        /// <summary>
        /// Evaluated on each read; a non-empty filter keeps cubes whose caption passes
        /// ConnectionEditorViewModel.MatchSearch.
        /// </summary>
        public IEnumerable<ListItemViewModelBase> FilteredCubes
        {
            get
            {
                if (StringExtensions.IsNullOrEmpty(CubeFilter))
                {
                    return Cubes;
                }
                return Cubes.Where(cub => ConnectionEditorViewModel.MatchSearch(CubeFilter, new[] { cub.Caption }));
            }
        }

        public bool NoCubesFound
        {
            get
            {
                // Reports an empty list only once connected with a named database selected; before
                // that it is false so the empty message does not show during selection.
                if (IsConnected && Database?.Name != null && Cubes != null)
                {
                    return Cubes.Count == 0;
                }
                return false;
            }
        }

        /// <summary>
        /// On a change it also points EditingObject at the new connection and raises a full refresh
        /// so every dependent binding re-reads.
        /// </summary>
        public virtual IConnection Connection
        {
            get { return GetConnection(); }
            set
            {
                if (GetConnection() != value)
                {
                    SetConnection(value);
                    EditingObject = GetConnection();
                    OnPropertyChanged(null);
                }
                SetConnection(value);
            }
        }

        public virtual SyncedDictionaryCollection<string, string> Properties
        {
            get { return _properties; }
            set
            {
                if (_properties != value)
                {
                    _properties = value;
                    OnPropertyChanged("Properties");
                }
            }
        }

        public int? ConnectionID
        {
            get { return GetConnectionID(); }
            set
            {
                // A null value is ignored.
                if (ConnectionID != value && value.HasValue)
                {
                    SetConnectionID(value.Value);
                    OnPropertyChanged("ConnectionType");
                }
            }
        }

        public AuthenticationTypes? AuthenticationType
        {
            get { return GetAuthenticationType(); }
            set
            {
                // A null value is ignored by this setter, so assigning null leaves the current
                // authentication type in place.
                if (AuthenticationType != value && value.HasValue)
                {
                    SetAuthenticationType(value.Value);
                    OnPropertyChanged("AuthenticationType");
                }
            }
        }

        public string ServerDescription
        {
            get { return GetServerDescription(); }
        }

        /// <summary>
        /// The default description is the server text itself; derived classes can return something
        /// else.
        /// </summary>
        protected internal virtual string GetServerDescription()
        {
            return GetServer();
        }

        public ICommand ServerKeyUp { get; private set; }

        public string Server
        {
            get { return GetServer(); }
            set
            {
                if (Server != value)
                {
                    SetServer(value);
                    OnPropertyChanged("Server");
                    OnPropertyChanged("ServerDescription");
                }
            }
        }

        /// <summary>
        /// The caption is stored only when it adds something beyond the name. Example: Name "Sales"
        /// with Caption "Sales" removes the caption key; Caption "Sales Cube" is stored. A null
        /// dictionary or database does nothing.
        /// </summary>
        protected virtual void SetDatabaseProps(IDictionary<string, string> props, ConnectionDatabaseViewModel value)
        {
            if (props != null && value != null)
            {
                if (string.IsNullOrEmpty(value.Caption) || value.Caption == value.Name)
                {
                    props.Remove("XL3_DATABASE_CAPTION");
                    return;
                }
                props["XL3_DATABASE_CAPTION"] = value.Caption;
            }
        }

        protected internal virtual ConnectionCubeViewModel GetCube()
        {
            return null;
        }

        public virtual bool SaveToRecentConnections
        {
            get { return true; }
        }

        public ICommand BrowseFile { get; private set; }

        /// <summary>
        /// The default filter uses the file-dialog format of description and pattern separated by a
        /// bar, allowing any file.
        /// </summary>
        internal virtual string[] GetFileExtensions()
        {
            return new[] { "All Files (*.*)|*.*" };
        }

        /// <summary>
        /// The picker starts from the current Server as the file name; the chosen name is captured
        /// in the result callback and used only when the dialog returns true.
        /// </summary>
        private async Task DoBrowseFile()
        {
            string filename = "";
            if (FormExtensions.ShowDialog<IFilePicker>(d =>
            {
                d.ForWriting = false;
                d.Filename = Server;
                d.FileExtensions = GetFileExtensions();
            }, d => filename = d.Filename).GetValueOrDefault())
            {
                SetFileName(filename);
                // For types flagged to auto-connect, picking a file starts the database load
                // straight away.
                if (AutoConnectOnFilePicker)
                {
                    await RefreshDatabases();
                }
            }
        }

        /// <summary>
        /// By default the file path becomes the server; derived classes can store it elsewhere.
        /// </summary>
        protected internal virtual void SetFileName(string filename)
        {
            Server = filename;
        }

        public ConnectionDatabaseViewModel Database
        {
            get { return GetDatabase(); }
            // The setter starts SetDatabaseAsync without awaiting it, so the property set returns
            // before cubes finish loading.
            set { SetDatabaseAsync(value); }
        }

        /// <summary>
        /// The previous name is captured before SetDatabase so a change can be detected. Switching
        /// to a differently named database with per-database passwords clears stored credentials; a
        /// non-null database then reloads cubes when the type has cubes.
        /// </summary>
        public async Task SetDatabaseAsync(ConnectionDatabaseViewModel db)
        {
            string previousDatabase = Database?.Name;
            SetDatabase(db);
            OnPropertyChanged("Database");
            if (Database?.Name != previousDatabase && UserPassword.HasPasswordPerDatabase(Connection))
            {
                ClearForNewConnection();
            }
            if (HasCubes && db != null)
            {
                await RefreshCubes();
            }
        }

        public ConnectionCubeViewModel Cube
        {
            get { return GetCube(); }
            set
            {
                // Compared by name, so assigning another object with the same name raises nothing;
                // null and null also count as equal.
                if (Cube?.Name != value?.Name)
                {
                    SetCube(value);
                    OnPropertyChanged("Cube");
                }
            }
        }

        public bool? RequiresLogon
        {
            get { return GetRequiresLogon(); }
            set
            {
                if (RequiresLogon != value)
                {
                    SetRequiresLogon(value);
                    OnPropertyChanged("RequiresLogon");
                    // The authentication type picker depends on RequiresLogon, so it is notified
                    // too.
                    OnPropertyChanged("ShowLogonAuthenticationType");
                }
            }
        }

        public bool ShowLogonAuthenticationType
        {
            // The picker is shown only when logon is required and more than one option exists;
            // Count enumerates the AuthenticationTypes iterator each time.
            get { return RequiresLogon.GetValueOrDefault() && AuthenticationTypes.Count() > 1; }
        }

        public bool IsSubConnection
        {
            get { return ParentConnection != null; }
        }

        private IEnumerable<IConnection> AllConnections
        {
            // Both connection kinds are merged into one sequence typed as IConnection for lookup.
            get { return Workbook.Connections.Concat<IConnection>(Workbook.RelationalConnections); }
        }

        /// <summary>
        /// For pivot-definition types, finds the workbook connection whose query feeds the pivot
        /// database whose Guid matches this connection's XL3_DB_GUID property. A malformed Guid
        /// string makes the Guid constructor throw a FormatException.
        /// </summary>
        internal IConnection ParentConnection
        {
            get
            {
                if (ConnectionType is TalmeVio.Data.ConnectionType connectionType && DataExtensions.IsPivotDefinition(connectionType))
                {
                    return AllConnections.FirstOrDefault(con => Workbook.PivotDatabases.Exists(pd =>
                    {
                        ITableQuery query = pd.DataSource as ITableQuery;
                        // The query's data connection is preferred; the relational connection is
                        // used only when it is null.
                        object queryConnection = query?.Connection;
                        if (queryConnection == null)
                        {
                            queryConnection = query?.RelationalConnection;
                        }
                        string dbGuid;
                        // queryConnection is typed object, so == compares references: only the
                        // very same connection instance matches.
                        return queryConnection == con && Properties.TryGetValue("XL3_DB_GUID", out dbGuid) && pd.Guid == new Guid(dbGuid);
                    }));
                }
                return null;
            }
        }

        /// <summary>
        /// The reverse of ParentConnection: lazily yields pivot-definition connections from
        /// Workbook.Connections whose pivot database queries this Connection. Relational
        /// connections are not searched here.
        /// </summary>
        internal IEnumerable<IConnection> ChildConnections
        {
            get
            {
                foreach (TalmeVio.Data.Connection conn in Workbook.Connections)
                {
                    string dbGuid;
                    if (DataExtensions.IsPivotDefinition(conn.Type))
                    {
                        if ((from pd in Workbook.PivotDatabases
                             where conn.Properties.TryGetValue("XL3_DB_GUID", out dbGuid) && pd.Guid == new Guid(dbGuid)
                             let query = pd.DataSource as ITableQuery
                             where query != null
                             let pdconn = (object)query.Connection ?? query.RelationalConnection
                             where pdconn == Connection
                             select pd).Any())
                        {
                            yield return conn;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a five-digit zero-padded id with a suffix. Example: ConnectionID 42 with no
        /// parent gives "00042A"; a parent with Id 7 gives "00007B". A null ConnectionID formats as
        /// empty, giving just "A".
        /// </summary>
        public string ParentConnectionID
        {
            get
            {
                IConnection parent = ParentConnection;
                if (parent == null)
                {
                    return string.Format("{0:00000}A", ConnectionID);
                }
                return string.Format("{0:00000}B", parent.Id);
            }
        }

        internal void UpdateRecentServers(bool canPickServer)
        {
            // Without a connection type there is nothing to look up, so the list is cleared.
            if (ConnectionType == null)
            {
                RecentServers = null;
                return;
            }
            IList<string> recentServers = _ctx.Settings.GetRecentServers(ConnectionType, ResolverType);
            // The server is auto-filled only when the type has a server, the current server is not
            // already in the recent list, and the list is not empty.
            if (HasServer && !recentServers.Contains(Server) && recentServers.Any())
            {
                // An empty server is always filled; a non-empty one is replaced only if the user
                // has not typed in the box.
                if (string.IsNullOrEmpty(Server) || !_serverKeyPressed)
                {
                    (string Server, DateTime LastConnected)[] lastUsed;
                    // History is grouped by server case-insensitively, keeping the latest time per
                    // server. Example: "srvA" at 09:00, "SRVA" at 11:00 and "srvB" at 10:00 give
                    // srvA at 11:00 and srvB at 10:00.
                    if (ConnectionType is RelationalConnectionType)
                    {
                        lastUsed = _ctx.Settings.GetRecentRelationalConnections()
                            .Where(conn => Equals(conn.Type, ConnectionType))
                            .GroupBy(conn => conn.Server, StringComparer.CurrentCultureIgnoreCase)
                            .Select(x => (x.Key, x.Max(c => c.LastConnected)))
                            .ToArray();
                    }
                    else
                    {
                        lastUsed = _ctx.Settings.GetRecentConnections()
                            .Where(conn => Equals(conn.Type, ConnectionType))
                            .GroupBy(conn => conn.Server.Value, StringComparer.CurrentCultureIgnoreCase)
                            .Select(x => (x.Key, x.Max(c => c.LastConnected)))
                            .ToArray();
                    }
                    (string Server, DateTime LastConnected) mostRecent = recentServers
                        .Join(lastUsed, s => s, rs => rs.Server, (s, rs) => rs, StringComparer.CurrentCultureIgnoreCase)
                        .OrderByDescending(rs => rs.LastConnected)
                        .FirstOrDefault();
                    // When no history matched, the default tuple has a null server, so the first
                    // recent server is used instead.
                    if (mostRecent.Server != null)
                    {
                        Server = mostRecent.Server;
                    }
                    else
                    {
                        Server = recentServers.FirstOrDefault();
                    }
                }
            }
            // The shown list is sorted case-insensitively, independent of which server was chosen
            // above.
            RecentServers = new ObservableCollection<string>(recentServers.OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase));
        }

        public ObservableCollection<string> RecentServers
        {
            // Building the list on first read can also change Server as a side effect of
            // UpdateRecentServers.
            get
            {
                if (_recentServers == null)
                {
                    UpdateRecentServers(true);
                }
                return _recentServers;
            }
            private set
            {
                if (_recentServers != value)
                {
                    _recentServers = value;
                    OnPropertyChanged("RecentServers");
                }
            }
        }

        public string ConnectionTypeFilter
        {
            get { return _connectionTypeFilter; }
            set
            {
                if (_connectionTypeFilter != value)
                {
                    _connectionTypeFilter = value;
                    OnPropertyChanged("ConnectionTypeFilter");
                    OnPropertyChanged("FilteredConnectionTypes");
                }
            }
        }

        public IEnumerable<ConnectionTypeViewModel> FilteredConnectionTypes
        {
            get
            {
                if (StringExtensions.IsNullOrEmpty(ConnectionTypeFilter))
                {
                    return ConnectionTypes;
                }
                // Matching is a case-insensitive substring test on the type's display text.
                return ConnectionTypes.Where(ct => StringExtensions.Contains(GetConnectionTypeDescription(ct), ConnectionTypeFilter, StringComparison.CurrentCultureIgnoreCase));
            }
        }

        private string GetConnectionTypeDescription(ConnectionTypeViewModel connType)
        {
            // A caption from the provider wins; otherwise a resource key is built from a prefix
            // and the type's text. Example: the ODC entry is a plain object, gets no prefix and
            // looks up "System.Object".
            string caption = ServiceProvider.Current.GetInstance<ICaptionProvider>().GetCaption(connType);
            if (!StringExtensions.IsNullOrEmpty(caption))
            {
                return caption;
            }
            object type = connType.Type;
            string prefix = "";
            if (type is TalmeVio.Data.ConnectionType)
            {
                prefix = "connType";
            }
            else if (type is RelationalConnectionType)
            {
                prefix = "queryTableConn";
            }
            return this.GetString(prefix + type.ToString());
        }

        /// <summary>
        /// Built once: in the default edition the Repository entry with the Repository resolver
        /// comes first, then the listed types in order, each with no resolver. Union drops entries
        /// equal under ConnectionTypeViewModel's default equality.
        /// </summary>
        public IEnumerable<ConnectionTypeViewModel> ConnectionTypes
        {
            get
            {
                if (_connectionTypes == null)
                {
                    // Order in this list is the display order of the type picker.
                    var types = new List<object>
                    {
                        TalmeVio.Data.ConnectionType.PowerBiCloud,
                        TalmeVio.Data.ConnectionType.AnalysisServices,
                        RelationalConnectionType.SQLServer,
                        TalmeVio.Data.ConnectionType.AnalysisServicesAzure,
                        TalmeVio.Data.ConnectionType.PowerBiCloud,
                        RelationalConnectionType.Azure,
                        RelationalConnectionType.Oracle,
                        TalmeVio.Data.ConnectionType.AnalysisServicesLocalCube,
                        RelationalConnectionType.MySQL,
                        RelationalConnectionType.Access,
                        RelationalConnectionType.Snowflake,
                        Settings.PowerPivotConnectionType,
                        TalmeVio.Data.ConnectionType.SapBW,
                        TalmeVio.Data.ConnectionType.SapHana,
                        TalmeVio.Data.ConnectionType.Essbase,
                        TalmeVio.Data.ConnectionType.Ixnelia,
                        TalmeVio.Data.ConnectionType.Lordanor,
                        TalmeVio.Data.ConnectionType.Dorrilia,
                        TalmeVio.Data.ConnectionType.Britevio,
                        RelationalConnectionType.PostgreSQL,
                        RelationalConnectionType.Teradata,
                        TalmeVio.Data.ConnectionType.Mondrian,
                        RelationalConnectionType.Db2,
                        RelationalConnectionType.SapHana,
                        TalmeVio.Data.ConnectionType.Databricks,
                        TalmeVio.Data.ConnectionType.AtScale,
                        TalmeVio.Data.ConnectionType.Dremio,
                        RelationalConnectionType.OleDB,
                        RelationalConnectionType.ODBC,
                        RelationalConnectionType.Excel,
                        RelationalConnectionType.Csv,
                        TalmeVio.Data.ConnectionType.AdomdNet,
                        TalmeVio.Data.ConnectionType.Repository,
                        RelationalConnectionType.AmazonRedshift,
                        RelationalConnectionType.Sybase,
                        TalmeVio.Data.ConnectionType.EssbaseCloud,
                        TalmeVio.Data.ConnectionType.IcCube,
                        TalmeVio.Data.ConnectionType.TM1,
                        RelationalConnectionType.GoogleBigQuery,
                        RelationalConnectionType.Databricks,
                        RelationalConnectionType.AzureSynapseAnalytics,
                        RelationalConnectionType.Fabric,
                        TalmeVio.Data.ConnectionType.Jedox,
                        TalmeVio.Data.ConnectionType.Jedox,
                        TalmeVio.Data.ConnectionType.GenericXmla,
                        RelationalConnectionType.HTTP,
                        RelationalConnectionType.Csv,
                        TalmeVio.Data.ConnectionType.AnalysisServicesLocalCube,
                        TalmeVio.Data.ConnectionType.AnalysisServicesLocalCube,
                        TalmeVio.Data.ConnectionType.AnalysisServicesTabularVertipaq,
                        OdcFileConnection
                    };
                    // For some white-label editions their own source type is moved to the front.
                    // The Remove and then Insert pair moves the type rather than duplicating it.
                    // For the Dorrilia edition, the result starts with Dorrilia and then
                    // LordanorBackend.
                    if (_ctx.LicenseCheck != null)
                    {
                        if (WhiteLabelController.IsIxnelia(_ctx.LicenseCheck.WhiteLabelType))
                        {
                            types.Remove(TalmeVio.Data.ConnectionType.Ixnelia);
                            types.Insert(0, TalmeVio.Data.ConnectionType.Ixnelia);
                        }
                        else if (WhiteLabelController.IsLordanorBackend(_ctx.LicenseCheck.WhiteLabelType))
                        {
                            types.Remove(TalmeVio.Data.ConnectionType.Lordanor);
                            types.Insert(0, TalmeVio.Data.ConnectionType.Lordanor);
                        }
                        else if (WhiteLabelController.IsDorrilia(_ctx.LicenseCheck.WhiteLabelType))
                        {
                            types.Remove(TalmeVio.Data.ConnectionType.Dorrilia);
                            types.Insert(0, TalmeVio.Data.ConnectionType.Dorrilia);
                            types.Remove(TalmeVio.Data.ConnectionType.Lordanor);
                            types.Insert(1, TalmeVio.Data.ConnectionType.Lordanor);
                        }
                    }
                    // The Britevio and Avant editions replace the whole list with a fixed short
                    // one, so the reordering above has no effect for them.
                    if (_ctx.LicenseCheck != null && WhiteLabelController.IsBritevio(_ctx.LicenseCheck.WhiteLabelType))
                    {
                        _connectionTypes = new List<ConnectionTypeViewModel>
                        {
                            new ConnectionTypeViewModel(_ctx, TalmeVio.Data.ConnectionType.Repository, ResolverTypes.Repository),
                            new ConnectionTypeViewModel(_ctx, TalmeVio.Data.ConnectionType.Britevio, ResolverTypes.None)
                        };
                    }
                    else if (_ctx.LicenseCheck != null && WhiteLabelController.IsAvant(_ctx.LicenseCheck.WhiteLabelType))
                    {
                        _connectionTypes = new List<ConnectionTypeViewModel>
                        {
                            new ConnectionTypeViewModel(_ctx, TalmeVio.Data.ConnectionType.Lordanor, ResolverTypes.None)
                        };
                    }
                    else
                    {
                        // Only the leading Repository entry uses the Repository resolver; every
                        // type from the list above gets ResolverTypes.None.
                        _connectionTypes = new List<ConnectionTypeViewModel>
                        {
                            new ConnectionTypeViewModel(_ctx, TalmeVio.Data.ConnectionType.Repository, ResolverTypes.Repository)
                        }.Union(types.Select(t => new ConnectionTypeViewModel(_ctx, t, ResolverTypes.None)).ToArray());
                    }
                }
                return _connectionTypes;
            }
        }

        /// <summary>
        /// Options are yielded in this fixed order, so the first applicable one becomes the default
        /// in UpdateConnectionForNewType; the sequence is rebuilt on every enumeration.
        /// </summary>
        public virtual IEnumerable<KeyValueViewModel<AuthenticationTypes, string>> AuthenticationTypes
        {
            get
            {
                if (HasOAuthAuthenticationType)
                {
                    yield return new KeyValueViewModel<AuthenticationTypes, string>(new KeyValuePair<AuthenticationTypes, string>(TalmeVio.Data.AuthenticationTypes.OAuth, this.GetString("AuthenticationTypes.OAuth")));
                }
                if (HasPasswordAuthenticationType)
                {
                    yield return new KeyValueViewModel<AuthenticationTypes, string>(new KeyValuePair<AuthenticationTypes, string>(TalmeVio.Data.AuthenticationTypes.UsernamePassword, this.GetString("AuthenticationTypes.UsernamePassword")));
                }
                // Azure endpoint authentication also needs the license check to allow it for the
                // current connection type.
                if (HasAzureAuthenticationType && Context.LicenseCheck.CanConnect(ConnectionType, ResolverTypes.None, TalmeVio.Data.AuthenticationTypes.AzureEndpoint))
                {
                    yield return new KeyValueViewModel<AuthenticationTypes, string>(new KeyValuePair<AuthenticationTypes, string>(TalmeVio.Data.AuthenticationTypes.AzureEndpoint, this.GetString("AuthenticationTypes.AzureEndpoint")));
                }
                if (HasSamlAuthenticationType)
                {
                    yield return new KeyValueViewModel<AuthenticationTypes, string>(new KeyValuePair<AuthenticationTypes, string>(TalmeVio.Data.AuthenticationTypes.Saml, this.GetString("AuthenticationTypes.TalmeVioBroker")));
                }
                if (HasCookiesAuthenticationType)
                {
                    yield return new KeyValueViewModel<AuthenticationTypes, string>(new KeyValuePair<AuthenticationTypes, string>(TalmeVio.Data.AuthenticationTypes.Cookies, this.GetString("AuthenticationTypes.Cookies")));
                }
                if (HasPatAuthenticationType)
                {
                    yield return new KeyValueViewModel<AuthenticationTypes, string>(new KeyValuePair<AuthenticationTypes, string>(TalmeVio.Data.AuthenticationTypes.Pat, this.GetString("AuthenticationTypes.Pat")));
                }
            }
        }

        private async Task OnConnection()
        {
            // Validation messages are reset first, and invalid input stops the attempt before any
            // credentials are cleared.
            ResetInputValidation();
            if (!ValidateInputs())
            {
                return;
            }
            ClearForNewConnection();
            await RefreshDatabases();
        }

        private void ResetInputValidation()
        {
            ExtraInfoValidation.Clear();
        }

        public virtual bool ValidateInputs()
        {
            return true;
        }

        /// <summary>
        /// The password is cleared for any connection; the property clean-up below applies only to
        /// data connections, and only Britevio keeps the tenant.
        /// </summary>
        private void ClearForNewConnection()
        {
            Connection.ClearPassword();
            if (Connection is TalmeVio.Data.Connection connection)
            {
                if (connection.Type != TalmeVio.Data.ConnectionType.Britevio)
                {
                    connection.Properties.Remove("XL3_TENANT");
                }
                // A password-protected AnalysisServices connection to a plain server name, with no
                // http or https prefix, is switched to the AnalysisServicesAdomd type. Because the
                // return comes right after, the TM1 and Lordanor clean-up below is skipped in that
                // case.
                if (connection.Type == TalmeVio.Data.ConnectionType.AnalysisServices && connection.ResolverType == ResolverTypes.None && connection.RequiresPassword.Value && !connection.Server.Value.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase) && !connection.Server.Value.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
                {
                    // FirstOrDefault returns null when AdomdNet is not in this edition's list, and
                    // the setter's null branch then runs instead.
                    SelectedConnectionType = ConnectionTypes.FirstOrDefault(c => TalmeVio.Data.ConnectionType.AdomdNet.Equals(c.Type));
                    return;
                }
                if (connection.Type == TalmeVio.Data.ConnectionType.TM1)
                {
                    // A TM1 connection drops its stored database URL so it is resolved again.
                    connection.Properties.Remove("XL3_TM1_DB_URL");
                    return;
                }
                if (connection.Type == TalmeVio.Data.ConnectionType.Lordanor || connection.Type == TalmeVio.Data.ConnectionType.Lordanor)
                {
                    connection.Properties.Remove("XL3_WEB_API_URL");
                }
            }
        }

        public ICommand Connect { get; private set; }

        public IAsyncCommand LogOut { get; private set; }

        /// <summary>
        /// Logs out through the selected type, drops the cached token and stored security token,
        /// then forces an interactive prompt on the next sign-in.
        /// </summary>
        private async Task DoLogOut()
        {
            ConnectionTypeViewModel selectedType = SelectedConnectionType;
            if (selectedType != null)
            {
                await selectedType.LogOutAsync();
            }
            ServiceProvider.Current.GetInstance<DataAccessAuthenticationChecker>().ClearTokenForConnection(Connection);
            Connection.Properties.Remove("XL3_SECURITYTOKEN");
            _forcePromptNextLogin = true;
        }

        public bool ShowDatabasesByFolder
        {
            // The folder tree is shown only when it has items and no database filter is typed;
            // filtering uses the flat list instead.
            get { return DatabasesByFolder?.Count > 0 && StringExtensions.IsNullOrEmpty(DatabaseFilter); }
        }

        public ObservableCollection<ConnectionDatabaseViewModel> Databases
        {
            get { return _databases; }
            private set
            {
                _databases = value;
                // The folder tree is rebuilt from each newly assigned list, which can call the
                // data engine again.
                DatabasesByFolder = GetDatabasesByFolder(value);
                OnPropertyChanged("Databases");
                OnPropertyChanged("DatabasesByFolder");
                OnPropertyChanged("FilteredDatabases");
                OnPropertyChanged("NoDatabasesFound");
                OnPropertyChanged("ShowDatabasesByFolder");
            }
        }

        /// <summary>
        /// Returns top-level folders for providers that load folders on demand, a full folder tree
        /// when any catalog has a display folder, and null otherwise. Example: a catalog "A" in
        /// folder "Finance\Actuals" becomes folder Finance, containing folder Actuals, containing
        /// database A.
        /// </summary>
        private IList<ListItemViewModelBase> GetDatabasesByFolder(ObservableCollection<ConnectionDatabaseViewModel> dbs)
        {
            if (Connection is TalmeVio.Data.Connection connection && DatabaseCapabilities.Enabled(DataEngine, connection, DatabaseCapabilities.Capabilities.CatalogDisplayFolders))
            {
                if (DataEngine.GetProviderSupportsProp(connection, "CAT_FOLD_LOAD_ON_DEMAND"))
                {
                    return GetDatabaseSubFolders(connection, null);
                }
                List<Dictionary<string, string>> catalogs = DataEngine.GetCatalogs(connection, (string)null);
                // Only when at least one catalog has a non-empty display folder is a tree built;
                // otherwise the flat list is used.
                if (catalogs.Any(cat => cat.TryGetValue("XL3_DISPLAY_FOLDER", out string folder) && !StringExtensions.IsNullOrEmpty(folder)))
                {
                    var manager = new DisplayFolderManager<ConnDbWithFolder>('\\', null);
                    // The join on name drops databases that have no matching catalog row.
                    IEnumerable<ConnDbWithFolder> dbsWithFolder = dbs.Join(catalogs, db => db.Name, cat => cat["CATALOG_NAME"], (db, cat) => new ConnDbWithFolder { db = db, props = cat });
                    manager.AddRange(dbsWithFolder);
                    var itemsByFolder = new ObservableCollectionEx<ListItemViewModelBase>();
                    AddItems(manager, itemsByFolder);
                    return itemsByFolder;
                }
            }
            return null;
        }

        /// <summary>
        /// Folder items are created sorted by caption and marked with ChildrenLoaded false; their
        /// contents come later through GetDatabaseFolderChildren.
        /// </summary>
        private IList<ListItemViewModelBase> GetDatabaseSubFolders(TalmeVio.Data.Connection conn, string path = null)
        {
            List<Folder> folders = DataEngine.GetCatalogFolders(conn, path);
            var items = new List<ListItemViewModelBase>();
            foreach (Folder folder in folders.OrderBy(x => x.Caption))
            {
                var item = new ListItemWithChildrenViewModelBase(_ctx, folder.ID, folder.Caption, false, null) { ChildrenLoaded = false };
                items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// Returns the folder's sub-folders first, then its databases sorted by caption; null when
        /// the provider does not load folders on demand.
        /// </summary>
        internal IEnumerable<ListItemViewModelBase> GetDatabaseFolderChildren(string folderPath)
        {
            if (Connection is TalmeVio.Data.Connection connection && DataEngine.GetProviderSupportsProp(connection, "CAT_FOLD_LOAD_ON_DEMAND"))
            {
                var children = new List<ListItemViewModelBase>();
                IList<ListItemViewModelBase> subFolders = GetDatabaseSubFolders(connection, folderPath);
                children.AddRange(subFolders);
                List<Dictionary<string, string>> catalogs = DataEngine.GetCatalogs(connection, folderPath);
                children.AddRange(catalogs
                    .Select(cat => new ConnectionDatabaseViewModel(_ctx, cat["CATALOG_NAME"], cat["XL3_CATALOG_CAPTION"], cat))
                    .OrderBy(x => x.Caption));
                return children;
            }
            return null;
        }

        /// <summary>
        /// Recurses through the folder manager so that at each level folders come before the
        /// databases placed directly in that folder.
        /// </summary>
        private void AddItems(DisplayFolderManager<ConnDbWithFolder> manager, ObservableCollectionEx<ListItemViewModelBase> itemsByFolder)
        {
            foreach (KeyValuePair<string, DisplayFolderManager<ConnDbWithFolder>> folder in manager.GetFolders())
            {
                var folderItem = new ListItemWithChildrenViewModelBase(Context, folder.Key, null, false, "folder");
                itemsByFolder.Add(folderItem);
                AddItems(folder.Value, folderItem.Children);
            }
            foreach (ConnDbWithFolder leaf in manager.GetLeafNodes())
            {
                itemsByFolder.Add(leaf.db);
            }
        }

        public IList<ListItemViewModelBase> DatabasesByFolder { get; private set; }

        public ICommand SelectedDatabaseByFolderChanged { get; private set; }

        /// <summary>
        /// Searches the folder tree, descending into children of folder items, for a selected
        /// database item; finding none sets Database to null.
        /// </summary>
        private void OnSelectedDatabaseByFolderChanged()
        {
            ListItemViewModelBase selected = IEnumerableExtensions.FindRecursive(
                DatabasesByFolder,
                x => x.IsSelected && x is ConnectionDatabaseViewModel,
                x =>
                {
                    if (!(x is ListItemWithChildrenViewModelBase withChildren))
                    {
                        return Enumerable.Empty<ListItemViewModelBase>();
                    }
                    return withChildren.Children;
                });
            Database = selected as ConnectionDatabaseViewModel;
        }

        public string DatabaseFilter
        {
            get { return _databaseFilter; }
            set
            {
                if (value != DatabaseFilter)
                {
                    _databaseFilter = value;
                    OnPropertyChanged("DatabaseFilter");
                    OnPropertyChanged("FilteredDatabases");
                    OnPropertyChanged("ShowDatabasesByFolder");
                }
            }
        }

        public IEnumerable<ConnectionDatabaseViewModel> FilteredDatabases
        {
            get
            {
                // With no filter the full list is returned; otherwise databases whose caption
                // passes MatchSearch are kept.
                if (StringExtensions.IsNullOrEmpty(DatabaseFilter))
                {
                    return Databases;
                }
                return Databases.Where(db => ConnectionEditorViewModel.MatchSearch(DatabaseFilter, new[] { db.Caption }));
            }
        }

        public bool NoDatabasesFound
        {
            // True only once connected with an empty list, so it stays false while a load is in
            // progress.
            get { return IsConnected && Databases != null && Databases.Count == 0; }
        }

        internal virtual bool IsOKEnabled
        {
            get { return true; }
        }

        internal PublishedConnection RepositoryConnection
        {
            get { return GetRepositoryConnection(); }
        }

        public virtual PublishedConnection GetRepositoryConnection()
        {
            return null;
        }

        public virtual bool CanAddPivotView
        {
            get { return false; }
        }

        public ICommand EditVariables { get; private set; }

        public void OnEditVariables()
        {
            // Variable editing applies only to data connections; other connection kinds do
            // nothing.
            if (Connection is TalmeVio.Data.Connection connection)
            {
                FormExtensions.ShowDialog<IReportVariableEditor>(f => f.SetVariables(connection));
            }
        }

        public virtual bool LimitTenants { get; set; }

        /// <summary>
        /// A unique object used as the type of the ODC file entry; with no Equals override it
        /// matches only itself, by reference.
        /// </summary>
        public static object OdcFileConnection = new object();

        /// <summary>
        /// Pairs a database with its catalog row so the display-folder manager can place it; a
        /// missing XL3_DISPLAY_FOLDER key gives a null folder.
        /// </summary>
        private class ConnDbWithFolder : IDisplayFolderedMetadata
        {
            internal ConnectionDatabaseViewModel db;
            internal Dictionary<string, string> props;

            public string DisplayFolder
            {
                get
                {
                    string folder;
                    props.TryGetValue("XL3_DISPLAY_FOLDER", out folder);
                    return folder;
                }
            }
        }
    }
}
