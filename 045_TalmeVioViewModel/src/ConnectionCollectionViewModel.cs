using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Resources;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TalmeVio.Core;
using TalmeVio.Controller;
using TalmeVio.Controller.Lordanor;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.OfflineCubeExport;
using TalmeVio.Data.PivotDefinition;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.DataModel;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.PivotDefinition;
using IConnection = TalmeVio.Data.IConnection;

namespace TalmeVio.ViewModel
{

/// <summary>
/// Base class that is used to keep a collection of connections.
/// </summary>
public partial class ConnectionCollectionViewModel : SerialisableObjectViewModelBase
{
    private ConnectionCollection _mdconns;
    private RelationalConnectionCollection _relconns;
    private ConnectionViewModelBase _selectedConnection;
    private bool _buildingFile;
    private bool _refreshingCubes;

   /// <inheritdoc />
    public override string HelpUrl
    {
        get { return "https://help.example/connect-to-your-data"; }
    }

    #region Connections
    private ObservableCollection<ConnectionViewModelBase> _connections = new ObservableCollection<ConnectionViewModelBase>();
    private HashSet<int> _editedConnections = new HashSet<int>();

    /// <summary>
    /// Instantiate the view model
    /// </summary>
    public ConnectionCollectionViewModel()
    {
    }

    /// <summary>
    /// Instantiate the view model
    /// </summary>
    /// <param name="ctx">Application context</param>
    public ConnectionCollectionViewModel(ApplicationContext ctx)
        : base(ctx)
    {
        Delete = new RelayCommand(DeleteConnection, _ => SelectedConnection != null);
        Edit = new RelayCommand(async _ => await OnEditConnection(), _ => SelectedConnection != null);
        Add = new AsyncCommand(AddConnection);
        ActivateAction = Startup;
        DoubleClick = new RelayCommand(_ =>
        {
            OnDoubleClick();
        });

        EditProperties = new RelayCommand(_ => OnEditProperties(), _ => OnCanEditProperties());
        EditVariables = new RelayCommand(_ => OnEditVariables(), _ => OnCanEditVariables());
        AddPivotView = new RelayCommand(_ => OnAddPivotView(), _ => OnCanAddPivotView());

        CreateOfflineCube = new RelayCommand(_ => OnCreateOfflineCube(), _ => CanCreateOfflineCube);
        RefreshOfflineCube = new RelayCommand(async _ => await OnRefreshOfflineCube(), _ => CanRefreshOfflineCube);
        GoOnline = new RelayCommand(_ => OnGoOnline(), _ => CanGoOnline);

        // OK button disabled unless picking but no connection picked
        SetOKCondition(_ => !PickConnection || SelectedConnection != null);
        UpdateConnectionsOnExit = true;
    }

    private bool OnCanEditProperties()
    {
        return SelectedConnection != null;
    }

    private void OnEditProperties()
    {
        if (SelectedConnection != null)
            SelectedConnection.EditProperties();
    }

    private bool OnCanEditVariables()
    {
        return SelectedConnection?.Connection is Connection &&
            DataEngine.GetProviderSupportsProp((Connection)SelectedConnection.Connection, "VARIABLES");
    }

    private void OnEditVariables()
    {
        if (SelectedConnection != null)
            SelectedConnection.OnEditVariables();
    }

    /// <summary>
    /// Allow to add a new pivot view
    /// </summary>
    public event EventHandler<EventArgs<IConnection>> AddPivotViewRequired;
    /// <summary>
    /// Fire the PivotView newly added
    /// </summary>
    /// <param name="conn">Connection</param>
    protected void OnAddPivotViewRequired(IConnection conn)
    {
        var e = new EventArgs<IConnection>(conn);
        AddPivotViewRequired?.Invoke(this, e);

        // A null property name tells bindings that every property may have changed, which also
        // requeries the command states.
        OnPropertyChanged(null);
    }

    private bool OnCanAddPivotView()
    {
        return SelectedConnection?.CanAddPivotView ?? false;
    }

    private void OnAddPivotView()
    {
        if (SelectedConnection?.Connection != null)
        {
            // The workbook collections are rebuilt first, so the new pivot view can resolve the
            // selected connection in the workbook.
            SetupWorkbookConnections();
            OnAddPivotViewRequired(SelectedConnection.Connection);
        }
    }

    /// <summary>
    /// Occurs when the connection editor needs to add a sheet.
    /// </summary>
    public event EventHandler<EventArgsWithReturnValue<IConnection, Worksheet>> AddConnectionSheetRequired;

    /// <summary>
    /// Fire the <see cref="AddConnectionSheetRequired"/> event.
    /// </summary>
    /// <param name="conn">The connection to add the sheet for.</param>
    /// <returns>The sheet supplied by the event handler, if any.</returns>
    protected Worksheet OnAddConnectionSheetRequired(IConnection conn)
    {
        var e = new EventArgsWithReturnValue<IConnection, Worksheet>(conn);
        AddConnectionSheetRequired?.Invoke(this, e);
        return e.Value;
    }
    #endregion

    private async void Startup(bool first)
    {
        if (first && PickConnection && Connections.Count == 0)
        {
            // In pick mode an empty list leaves nothing to choose, so the add dialog opens at
            // once. An accepted connection is then taken as the pick.
            await AddConnection((object)null); // add a connection otherwise there is nothing to pick
            if (SelectedConnection != null)
                AcceptEdit(); // and accept it otherwise OK doesn't do anything in pick mode
        }
    }

    private void OnDoubleClick()
    {
        if (PickConnection)
        {
            if (OK.CanExecute(null))
                OK.Execute(null);
        }
        else if (Edit.CanExecute(null))
        {
            Edit.Execute(null);
        }
    }

    /// <summary>
    /// Double click command.
    /// </summary>
    public ICommand DoubleClick
    {
        get;
        set;
    }

    /// <summary>
    /// Get the collection of connctions
    /// </summary>
    public ConnectionCollection MultidimensionalConnections
    {
        get { return _mdconns; }
    }

    /// <summary>
    /// Get the collection of connctions
    /// </summary>
    public RelationalConnectionCollection RelationalConnections
    {
        get { return _relconns; }
    }

    /// <summary>
    /// Setup the connection collections
    /// </summary>
    /// <param name="connections">Connection collection</param>
    /// <param name="relconnections">Relational collection</param>
    public void SetConnections(ConnectionCollection connections, RelationalConnectionCollection relconnections)
    {
        EditingObject = new CompoundEditingObject(connections, relconnections);
        _mdconns = connections;
        _relconns = relconnections;
        // Cubic connections are listed first, followed by relational ones.
        Connections = new ObservableCollection<ConnectionViewModelBase>(connections.Cast<IConnection>().Concat(relconnections).Select(c => new ConnectionViewModel(_ctx, c)));
    }

    /// <summary>
    /// Get the collection of connections
    /// </summary>
    public ObservableCollection<ConnectionViewModelBase> Connections
    {
        get
        {
            return _connections;
        }
        private set
        {
            _connections = value;
            OnPropertyChanged("Connections");
        }
    }

    /// <summary>
    /// Get/set the currently selected connection
    /// </summary>
    public ConnectionViewModelBase SelectedConnection
    {
        get
        {
            return _selectedConnection;
        }
        set
        {
            if (_selectedConnection != value)
            {
                _selectedConnection = value;
                OnPropertyChanged("SelectedConnection");
            }
        }
    }

    /// <summary>
    /// The command bound to the "Edit Properties" button.
    /// </summary>
    public ICommand EditProperties
    {
        get;
        private set;
    }

    /// <summary>
    /// The command bound to the "Edit Variables" button.
    /// </summary>
    public ICommand EditVariables
    {
        get;
        private set;
    }

    /// <summary>
    /// Add a new connection to the connection collection
    /// </summary>
    public ICommand Add
    {
        get;
        private set;
    }

    /// <summary>
    /// Add a pivot view for the selected connection
    /// </summary>
    public ICommand AddPivotView
    {
        get;
        private set;
    }

    /// <summary>
    /// Get if user can create offline cubes
    /// </summary>
    public bool IsOfflineEnabled
    {
        get
        {
            return Context.LicenseCheck.CanCreateOfflineCube;
        }
    }

    /// <summary>
    /// Get/Set the offline cube command
    /// </summary>
    public ICommand CreateOfflineCube
    {
        get;
        private set;
    }

    /// <summary>
    /// Get/Set the refresh offline cube command
    /// </summary>
    public ICommand RefreshOfflineCube
    {
        get;
        private set;
    }

    /// <summary>
    /// Get/Set the Go Online command. Puts a offline cube back in live mode
    /// </summary>
    public ICommand GoOnline
    {
        get;
        private set;
    }

    private async System.Threading.Tasks.Task AddConnection(object parameter)
    {
        var newConnection = new ConnectionViewModel(_ctx, null);
        //Setup ixnelia backend connection defaults
        if (WhiteLabelController.IsIxnelia(_ctx.LicenseCheck.WhiteLabelType))
        {
            newConnection.SelectedConnectionType = new ConnectionTypeViewModel(_ctx, ConnectionType.Ixnelia, 0);
        }
        else if (WhiteLabelController.IsBritevio(_ctx.LicenseCheck.WhiteLabelType))
        {
            newConnection.SelectedConnectionType = new ConnectionTypeViewModel(_ctx, ConnectionType.Britevio, 0);
        }
        else if (WhiteLabelController.IsLordanorBackend(_ctx.LicenseCheck.WhiteLabelType))
        {
            newConnection.SelectedConnectionType = new ConnectionTypeViewModel(_ctx, RelationalConnectionType.HTTP, 0);
        }
        else if (WhiteLabelController.IsDorrilia(_ctx.LicenseCheck.WhiteLabelType))
        {
            newConnection.SelectedConnectionType = new ConnectionTypeViewModel(_ctx, ConnectionType.Dorrilia, 0);
        }
        else if (_ctx.LicenseCheck.IsEvaulation)
        {
            newConnection.SelectedConnectionType = new ConnectionTypeViewModel(_ctx, ConnectionType.AnalysisServicesAzure, ResolverTypes.OpenSharpTM1);
        }
        await ShowAddDialog<IConnectionEditor>(newConnection);
    }

    private async System.Threading.Tasks.Task ShowAddDialog<TEditorInterface>(ConnectionViewModel newConnection, bool autoPickNewConnection = false)
        where TEditorInterface : IConnectionEditor
    {
        if (Forms.FormExtensions.ShowDialog<TEditorInterface>(
            frm =>
            {
                // Setup the connection editor        
                frm.SetConnection(newConnection);
                frm.SetConnectionCollection(this);

                if (autoPickNewConnection)
                {
                    frm.PickNewConnection();
                }
            }) == true)
        {
            await AddConnection(newConnection);
        }
    }

    internal async System.Threading.Tasks.Task AddConnection(ConnectionViewModel newConnection)
    {
        // The ID is assigned before the connection joins the list, so the Max in
        // GetNewConnectionID ignores this connection.
        newConnection.ConnectionID = GetNewConnectionID();
        _connections.Add(newConnection);
        // Licence defaults and the timeout are applied after the ID is set and before selection,
        // so the editors and variable checks see the final settings.
        SetDefaultConnectionProperties(newConnection);

        SelectedConnection = newConnection;
        OnPropertyChanged("Connections");

        // allow the user to pick an OSM level
        CheckConnectionProperties(newConnection);

        // special case to add a separate connection for Lordanor v2
        if (RelationalConnectionType.HTTP.Equals(newConnection.ConnectionType))
        {
            // The related connection is of type Azure, not HTTP, so adding it through
            // AddConnection does not start another related-connection prompt.
            await AddRelatedLordanorConnectionAsync(newConnection);
        }
    }

    private async System.Threading.Tasks.Task AddRelatedLordanorConnectionAsync(ConnectionViewModel newConnection)
    {
        var conn = (Connection)newConnection.Connection;
        var ssasConnection = DataEngine.GetCatalogProps(conn)["SSAS_CS"];
        var managed = DataEngine.SchemaStringToBool(DataEngine.GetCubeProp(conn, "MANAGED"));

        // The linked analysis connection is offered only when the catalog exposes an SSAS
        // connection string and the cube reports itself as managed.
        if (!ssasConnection.IsNullOrEmpty() && managed)
        {
            if (Forms.FormExtensions.MessageBox(
                this.GetString("AddRelatedConnection"),
                null,
                true,
                MessageBoxImage.None).GetValueOrDefault())
            {
                var lordanorManager = new LordanorConnectionController(DataEngine, Workbook);
                var name = lordanorManager.GetAzureSsasDatabaseName(conn);

                var relatedConn = new Connection(ConnectionType.AnalysisServicesAzure, ssasConnection, name, string.Empty);

                var relatedConnVm = new ConnectionViewModel(_ctx, relatedConn);

                // Cubes stays null when the metadata query fails, so a failed query and an empty
                // catalog both lead to the same message below.
                IList<ListItemViewModelBase> cubes = null;
                try
                {
                    // This drives ShowWorkingPopup while the cube list loads. The finally block
                    // clears it even when the query throws.
                    RefreshingCubes = true;
                    await relatedConnVm.RefreshCubes();
                    cubes = relatedConnVm.Cubes;
                }
                catch (MetadataException)
                {
                    // It doesn't matter if this fails. It just means that there is no related connection
                    // to the Lordanor connection we are adding, such as connecting to the read-only API
                    // with a user that doesn't have read-write Azure datasource access.
                }
                finally
                {
                    RefreshingCubes = false;
                }

                if (cubes == null || cubes.Count == 0)
                {
                    // This is a corner case that only happens if someone has administrator access
                    // to the Lordanor datasource but not to the ASSAS one
                    Forms.FormExtensions.MessageBox(
                        this.GetString("NoRelatedConnection"),
                        null,
                        false,
                        MessageBoxImage.None);
                }
                else
                {
                    // The first cube returned becomes the related connection's cube. The
                    // XL3_FROM_LORDANOR properties record which server, tenant and model it was
                    // derived from.
                    relatedConn.Cube = new StringVariable(cubes[0].Name);
                    relatedConn.Properties["XL3_FROM_LORDANOR_WEB_API_URL"] = newConnection.Server;
                    relatedConn.Properties["XL3_FROM_LORDANOR_TENANT"] = newConnection.Database.Name;
                    relatedConn.Properties["XL3_FROM_LORDANOR_MODEL"] = newConnection.Cube.Name;

                    await AddConnection(relatedConnVm);
                }
            }
        }
    }

    private void SetDefaultConnectionProperties(ConnectionViewModel conn)
    {
        //Ensure default connection timeout
        if (_ctx.Settings.DefaultConnectionTimeout.HasValue)
        {
            // The timeout is applied only when a default is configured. Otherwise the connection
            // keeps its own value.
            conn.Connection.CommandTimeout = _ctx.Settings.DefaultConnectionTimeout.Value;
        }

        // configure licence associated properties
        var workbookController = new WorkbookController(Workbook, DataEngine);
        workbookController.ConnectionAdded(conn.Connection);
    }

    private int GetNewConnectionID()
    {
        // Connection IDs start at 1. The nullable cast makes Max return null on an empty list,
        // which becomes 0 and then 1. With IDs 1 and 4 present, the next ID is 5. Gaps are never
        // reused.
        return 1 + this._connections.Max(c => (int?)c.ConnectionID.Value).GetValueOrDefault();
    }

    /// <summary>
    /// Set whether the client to user to fix name mismatches
    /// </summary>
    public bool FixMembers
    {
        get;
        set;
    }

    internal void OnAfterConnectionEdited(ConnectionViewModelBase conn)
    {
        if (conn?.ConnectionID != null)
        {
            // transfer certain privileged values from the online connection to the editable connection
            Connection c = _mdconns
                .FirstOrDefault(x => x.Id == conn.ConnectionID.Value);

            if (c != null)
            {
                if (conn.Connection is Connection cubeConn)
                {
                    cubeConn.WritebackType = c.WritebackType;
                    cubeConn.WritebackTimeout = c.WritebackTimeout;
                    cubeConn.WritebackSettingType = c.WritebackSettingType;
                    cubeConn.WritebackSetting = c.WritebackSetting;
                    cubeConn.WritebackConnectionId = c.WritebackConnectionId;
                    cubeConn.NoDummyRelationalWriteback = c.NoDummyRelationalWriteback;
                    cubeConn.TrackWritebackBatches = c.TrackWritebackBatches;
                }
            }

            // Recording the ID makes AcceptEdit clear caches, notify listeners and update the
            // workbook for this connection.
            _editedConnections.Add(conn.ConnectionID.Value);
        }
    }

    /// <summary>
    /// Edit connection command
    /// </summary>
    public ICommand Edit
    {
        get;
        private set;
    }

    /// <summary>
    /// Event handler for the "Edit" button.
    /// </summary>
    public Task OnEditConnection()
    {
        var cubeConn = SelectedConnection.Connection as Connection;
        var rc = SelectedConnection.Connection as RelationalConnection;

        // Excel-range relational connections are edited with a range picker instead of the
        // connection editor.
        if (rc != null && rc.Type == RelationalConnectionType.Excel)
        {
            var range = Workbook.ActiveWorksheet.EvaluateRange(rc.Properties["XL3_EXCELCONNECTIONRANGE"]);
            if (Forms.FormExtensions.ShowDialog<IRangePicker>(
                f =>
                {
                    // Setup the connection editor                        
                    f.SingleSelect = false;
                    f.AutoPickAllData = true;
                    f.Selection = range;
                },
                f =>
                {
                    range = f.Selection;
                }) == true)
            {
                OnAfterConnectionEdited(SelectedConnection);
                SelectedConnection.UpdateConnectionRange(range);

                var updatedConnIDs = new List<int>();

                foreach (Connection conn in SelectedConnection.ChildConnections.OfType<Connection>())
                {
                    Data.PivotDefinition.Database dbObj;

                    DataEngine.TryGetDatabase(conn, out dbObj);

                    // Only child pivot definitions built on a worksheet range are rebuilt for the
                    // new range. Their IDs are collected so that only their pivots refresh.
                    if (dbObj.DataSource is RangeTable)
                    {
                        PivotDefinition.DatabaseViewModel.UpdateExcelRange(dbObj, DataEngine, range, Workbook, dbObj.Cubes.FirstOrDefault(), this.GetString("pvtviewMissingFieldsRemoveObjects"), this.GetString("pvtViewFoundNewColumns"));
                        DataEngine.ClearCache(conn);
                        updatedConnIDs.Add(conn.Id);
                    }
                }

                // The per-connection caches are cleared above. The global cache is cleared as well
                // before the refresh.
                DataEngine.ClearCache();

                // Refresh only pivot tables after updating db defs
                Workbook.RefreshConnectionObjects(updatedConnIDs);

                // This returns without opening the connection editor. If the range picker is
                // cancelled, control falls through to the checks below.
                return Task.FromResult(0);
            }
        }

        if (cubeConn?.Type.IsPivotDefinition() == true)
        {
            return Forms.FormExtensions.ShowDialogAsync<IPivotDefinitionDatabaseEditor>(
                frm =>
                {
                    // Setup the connection editor                        
                    frm.SetConnection(SelectedConnection);
                },
                async frm =>
                {
                    try
                    {
                        OnAfterConnectionEdited(SelectedConnection);
                        BuildingFile = true;
                        var dbvm = frm.DatabaseVm;
                        // The caches are cleared before the database is set, so rebuilding the
                        // database file does not reuse stale metadata.
                        DataEngine.ClearCache(cubeConn);
                        DataEngine.ClearCache();

                        // set the database & cube, this will force the databasexml file to rebuild
                        await SelectedConnection.SetDatabaseAsync(new ConnectionDatabaseViewModel(base.Context, dbvm.Name, dbvm.Name));
                        SelectedConnection.Cube = new ConnectionCubeViewModel(base.Context, dbvm.CurrentCube.Name, dbvm.CurrentCube.Name);

                        // Refresh only pivot tables after updating db defs
                        Workbook.RefreshConnectionObjects(new[] { cubeConn.Id });

                        var pc = new PivotDataController(DataEngine, Workbook);
                        // The database type is updated after the pivots have refreshed against the
                        // rebuilt definition.
                        pc.UpdateDatabaseType(cubeConn, dbvm.Database);
                    }
                    finally
                    {
                        BuildingFile = false;
                    }
                });
        }

        return ShowEditDialog<IConnectionEditor>();
    }

    private Task ShowEditDialog<TEditorInterface>()
        where TEditorInterface : IConnectionEditor
    {
        // This stays null unless the editor's accept callback runs, so the variable checks are
        // skipped when the dialog is cancelled.
        ConnectionViewModelBase editedConn = null;

        Forms.FormExtensions.ShowDialog<TEditorInterface>(
            frm =>
            {
                // Setup the connection editor
                if (SelectedConnection != null && !string.IsNullOrEmpty(SelectedConnection.Server))
                {
                    _ctx.Settings.AddRecentServer(SelectedConnection.ConnectionType, SelectedConnection.ResolverType, SelectedConnection.Server);
                }

                frm.SetConnection(SelectedConnection);
                frm.SetConnectionCollection(this);
            },
            frm =>
            {
                editedConn = SelectedConnection;
                OnAfterConnectionEdited(SelectedConnection);
            });

        if (editedConn != null)
        {
            // allow the user to pick an OSM level
            CheckConnectionProperties(editedConn);
        }

        if (FixMembers && SelectedConnection.Connection is Connection)
        {
            Forms.FormExtensions.ShowDialog<IValidateConnection>(
            frm =>
            {
                frm.Connection = SelectedConnection.Connection as Connection;
            });
        }

        return Task.FromResult(0);
    }

    private void CheckConnectionProperties(ConnectionViewModelBase conn)
    {
        this.CheckConnectionVariables(conn);
        this.CheckConnectionRanges(conn);
    }

    private void CheckConnectionVariables(ConnectionViewModelBase conn)
    {
        var mdConn = conn.Connection as Connection;

        if (mdConn != null && DataEngine.GetProviderSupportsProp(mdConn, "VARIABLES"))
        {
            switch (mdConn.Type)
            {
                // HTTP and CSS connections are excluded from the variable prompt even when their
                // provider supports variables.
                case ConnectionType.HTTP:
                case ConnectionType.CSS:
                    break;

                default:
                    var vars = DataEngine.GetVariables(mdConn);
                    // The prompt appears only when the server defines variables and their count
                    // differs from the count stored on the connection.
                    if (vars.Count > 0 && vars.Count != mdConn.Variables.Count)
                    {
                        // There are variables that aren't defined, ask the user to fill them in
                        Forms.FormExtensions.ShowDialog<IReportVariableEditor>(
                            f => { f.SetVariables(mdConn); });
                    }

                    break;
            }
        }
    }

    private void CheckConnectionRanges(ConnectionViewModelBase conn)
    {
    }

    #region Delete
    /// <summary>
    /// Delete command
    /// </summary>	
    public ICommand Delete
    {
        get;
        private set;
    }
    #endregion Delete

    /// <summary>
    /// Get/Set picking mode. true = user is picking a connection. false = user is just doing stuff with existing connections.
    /// </summary>
    public bool PickConnection
    {
        get;
        set;
    }

    /// <summary>
    /// If picking, what query type is required
    /// </summary>
    public QueryTypes QueryType
    {
        get;
        set;
    }

    /// <summary>
    /// If picking, what capability is required
    /// </summary>
    public TalmeVio.Model.DatabaseCapabilities.Capabilities? RequiredCapability
    {
        get;
        set;
    }

    /// <summary>
    /// Delete an existing connection from the connection collection
    /// </summary>
    /// <param name="parameter"></param>
    public void DeleteConnection(object parameter)
    {
        if (SelectedConnection?.ConnectionID != null)
        {
            // A connection is not removed while any workbook object still refers to its ID.
            var referencesTo = Workbook.FindObjectsConnectedTo(SelectedConnection.ConnectionID.Value);

            if (referencesTo.Any())
            {
                Forms.FormExtensions.MessageBox(TextResources.GetString("connCantDeleteInUse"), null);
                return;
            }
        }

        _connections.Remove(SelectedConnection);
    }

    /// <summary>
    /// Accept changes made to the collection
    /// </summary>
    public override void AcceptEdit()
    {
        if (PickConnection)
        {
            var selected = SelectedConnection.Connection as RelationalConnection;
            var cube = SelectedConnection.Connection as Connection;

            if (selected == null || ((DataEngine.GetUsableQueryTypes(selected) & QueryType) == 0))
            {
                if (cube != null)
                {
                    var test = DataEngine.GetUsableQueryTypes(cube) & QueryType;
                }
            }
        }

        // The workbook collections are rebuilt before caches are cleared, so ClearConnectionState
        // looks up edited IDs in the updated collection.
        SetupWorkbookConnections();

        // Caches are flushed and calculations rerun only when at least one connection was edited.
        // Adds and deletes alone skip this.
        if (_editedConnections.Any())
        {
            ClearConnectionState();
        }

        // Child connections are not derived from parent connections
        if (UpdateConnectionsOnExit && _editedConnections.Any())
            Workbook.UpdateConnections();

        base.AcceptEdit();
    }

    internal void SetupWorkbookConnections()
    {
        // get guids for any pivot definition connections that exist to remove if necessary
        var originalPivotDefGuids = new HashSet<Guid>(_mdconns
                .Where(conn => conn.Type.IsPivotDefinition() && conn.Properties.ContainsKey("XL3_DB_GUID"))
                .Select(conn => new Guid(conn.Properties["XL3_DB_GUID"])));
        // Both collections are emptied and refilled from the view models, so the view model list
        // is the only source of truth after this.
        _mdconns.Clear();
        _relconns.Clear();

        foreach (var c in Connections)
        {
            AddConnection(c);
        }

        // work out that any guids remaining in the hashset can be removed, ie the connections were removed
        originalPivotDefGuids.ExceptWith(_mdconns
                .Where(conn => conn.Type.IsPivotDefinition() && conn.Properties.ContainsKey("XL3_DB_GUID"))
                .Select(conn => new Guid(conn.Properties["XL3_DB_GUID"])));

        // if any guids remain then remove the associated databases and connections
        if (originalPivotDefGuids.Any())
        {
            var pdc = new PivotDataController(DataEngine, Workbook);

            foreach (var guid in originalPivotDefGuids)
            {
                // The GUID is used to index PivotDatabases directly, so each remaining GUID must
                // still have a database in the workbook.
                pdc.RemoveDatabase(Workbook.PivotDatabases[guid]);
            }
        }
    }

    private void AddConnection(ConnectionViewModelBase c)
    {
        // Need to convert back to connection
        if (c.Connection is Data.Connection)
        {
            var cube = (Data.Connection)c.Connection;
            var cxt = new ConnectionTypeViewModel(Context, cube.Type, cube.ResolverType);
            // Connection types that are not meant for the workbook stay only in the dialog list.
            if (cxt.AddToWorkbook)
            {
                _mdconns.Add(cube);
                string result;
                // Connections published from the web repository get their pivot database and
                // session calculations refreshed from the published copy.
                if (c.Connection.Properties.TryGetValue("XL3_CONNECTION_TYPE", out result) && result == "webrepository")
                {
                    int cubeCount = _mdconns.Count, relCount = _relconns.Count;
                    PublishedConnection pc = c.RepositoryConnection;
                    if (pc != null)
                    {
                        var workbookController = new WorkbookController(Workbook, DataEngine);
                        // copy the info from the published connection into the connection(s)
                        workbookController.UpdateWebPivotDatabase(cube, pc);
                        workbookController.UpdateWebSessionCalculations(cube, pc);

                        // open the filters and refresh the measure filter, this stops this causing the formula to be updated when the file is refreshed
                        if (Data.DataExtensions.IsPivotDefinition(cube.Type) && Context.DataEngine.TryGetDatabase(cube, out Data.PivotDefinition.Database pd))
                        {
                            if (pd?.DataSource is Data.Relational.SqlQuery sq && sq.Parameters.Any())
                            {
                                var requestQueryParams = ServiceProvider.Current.GetInstance<IQueryParameterEditor>();
                                requestQueryParams.Query = sq;
                                requestQueryParams.ShowDialog();

                                var pcontroller = new PivotDataController(DataEngine, Workbook);
                                pcontroller.SetRefreshFormula(pd);
                            }
                        }
                    }

                    // this code adjusts the connection IDs if the order had changed
                    if (_mdconns.Count > cubeCount || _relconns.Count > relCount)
                    {
                        // This moves the web repository connection to the end of the ID sequence.
                        // With IDs 1 to 5 and this cube at 3, connections 4 and 5 become 3 and 4,
                        // and the cube takes 5, so IDs stay contiguous.
                        var originalID = cube.Id;
                        var conns = Workbook.Connections.Cast<IConnection>().Concat(Workbook.RelationalConnections);
                        // The maximum is taken before any decrement, so it is the highest ID
                        // including the connections just added.
                        var maxConnId = conns.Max(x => x.Id);
                        // The query is lazy, so it runs after the maximum has been read. It picks
                        // every workbook connection, cubic or relational, numbered above the
                        // original ID.
                        foreach (var cnn in conns.Where(ac => ac.Id > originalID))
                        {
                            cnn.Id--;
                        }

                        cube.Id = maxConnId;
                    }
                }
            }
        }

        if (c.Connection is RelationalConnection)
        {
            var rc = (RelationalConnection)c.Connection;
            var cxt = new ConnectionTypeViewModel(Context, rc.Type, rc.ResolverType);
            if (cxt.AddToWorkbook)
            {
                _relconns.Add(rc);
            }
        }
    }

    private void ClearConnectionState()
    {
        DataEngine.ClearCache();
        DataEngine.CloseConnections();

        // Notify the world of the changed connections
        if (Workbook is IFireExtensionEvents w)
        {
            foreach (var cid in _editedConnections)
            {
                // Edited IDs with no cubic connection in the workbook, such as relational ones,
                // return null here and raise no event.
                var conn = Workbook.Connections[cid];

                if (conn != null)
                {
                    w.FireIWorkbookOnConnectionChanged(conn);
                }
            }
        }

        IEnumerable<Workbook> workbooks;
        // Calculations are rerun for every workbook in the workbook set, when one is registered,
        // because the shared data engine cache has just been cleared.
        if (ServiceProvider.Current.TryGetInstance<WorkbookSet>(out var ws))
        {
            workbooks = ws.Workbooks;
        }
        else
        {
            workbooks = new[] { Workbook };
        }

        foreach (var wb in workbooks)
        {
            DataEngine.RunCalculations(wb.Connections, wb.SessionCalculations);
        }

        // Aliases are rebuilt last, after the calculations, and without validating objects.
        DataEngine.RebuildAliases(Data.Alias.RebuildOptions.DontValidateObjects);
    }

    /// <summary>
    /// Whether to refresh pivot tables on exiting the dialog. Client may change.
    /// </summary>
    public bool UpdateConnectionsOnExit
    {
        get;
        set;
    }

    /// <summary>
    /// Cancel changes made to the collection.
    /// </summary>
    public override void CancelEdit()
    {
        // NOTE outer `using` because we don't want to replace password element (if applicable) when workbook is unchanged
        using (Workbook.PreserveConnectionPasswords())
        {
            base.CancelEdit();
        }

        // If there is a workbook set, get refreshed copy from there. Affects link/chain from elsewhere
        if (UpdateConnectionsOnExit)
            Workbook.UpdateConnections();
    }

    private void OnCreateOfflineCube()
    {
        Forms.FormExtensions.ShowDialog<IOfflineCubeEditor>(frm =>
        {
            // re-initalise cube
            frm.Connection = (Connection)SelectedConnection.Connection;
        },
        _ =>
        {
            SelectedConnection.OnPropertyChanged(null);
            // Both the connection and this view model refresh every binding, because creating the
            // offline cube changes the offline state and the command states.
            OnPropertyChanged(null); // call base property changed with null so fields are updated
        });
    }

    /// <summary>
    /// Any provider or metadata error disables the command instead of throwing from a CanExecute
    /// query.
    /// </summary>
    private bool CanCreateOfflineCube
    {
        get
        {
            try
            {
                return SelectedConnection?.Connection is Connection
                    && ((Connection)(SelectedConnection.Connection)).Type == ConnectionType.Cube
                     && !IsSelectedConnectionOfflineCube
                    && DataEngine.GetProviderSupportsProp((Connection)SelectedConnection.Connection, "CREATE_GLOBAL_CUBE")
                    && DataEngine.SchemaStringToBool(DataEngine.GetCubeProp((Connection)SelectedConnection.Connection, "CREATE_GLOBAL_CUBE"));
            }
            catch
            {
                return false;
            }
        }
    }
    private bool CanRefreshOfflineCube
    {
        get { return IsSelectedConnectionOfflineCube; }
    }

    private async System.Threading.Tasks.Task OnRefreshOfflineCube()
    {
        var guid = new Guid(SelectedConnection.Connection.Properties["XL3_OFFLINE_CUBE_GUID"]);

        Data.OfflineCubeExport.Cube cube = Workbook.OfflineCubes[guid];

        // A report without a known measures hierarchy is rebuilt before its file is generated.
        if (cube.Report.MeasuresHierarchyUniqueName == null)
        {
            DataEngine.RebuildReport(cube.Report);
        }

        // Connections are closed and caches cleared before the file is built, so the build opens
        // fresh connections.
        DataEngine.CloseConnections();
        DataEngine.ClearCache();
        try
        {
            BuildingFile = true;
            // The offline cube file is built on a worker task, so the UI stays responsive while
            // the working popup shows.
            await System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                DataEngine.CreateDatabaseFile(cube.Connection, cube);
            }).ConfigureAwait(false);
        }
        finally
        {
            BuildingFile = false;
        }
    }

    /// <summary>
    /// Flag if dealing with an offline cube is building a file
    /// </summary>
    public bool BuildingFile
    {
        get { return _buildingFile; }
        set
        {
            // ShowWorkingPopup is derived from this flag, so it is notified too.
            if (BuildingFile != value)
            {
                _buildingFile = value;
                OnPropertyChanged("BuildingFile");
                OnPropertyChanged("ShowWorkingPopup");
            }
        }
    }

    /// <summary>
    /// Flag if cubes are being refreshed
    /// </summary>
    public bool RefreshingCubes
    {
        get { return _refreshingCubes; }
        set
        {
            // ShowWorkingPopup is notified only when the value actually changes.
            if (this.CompareAndUpdate(ref _refreshingCubes, value, "RefreshingCubes"))
            {
                OnPropertyChanged("ShowWorkingPopup");
            }
        }
    }

    /// <summary>
    /// Calculated property for building an offline cube
    /// </summary>
    /// <returns></returns>
    public bool ShowWorkingPopup
    {
        get { return BuildingFile || RefreshingCubes; }
    }

    /// <summary>
    /// Puts the selected offline cube connection back on the source it was exported from: it
    /// takes the type, server, database and cube of the offline cube's report connection and
    /// loses its offline cube marker.
    /// </summary>
    private void OnGoOnline()
    {
        var conn = (Connection)SelectedConnection.Connection;
        var online = Workbook.OfflineCubes[new Guid(conn.Properties[TalmeVio.Data.Properties.Connection.OfflineCubeGuid])].Connection;

        conn.Type = online.Type;
        conn.Server = online.Server;
        conn.Database = online.Database;
        conn.Cube = online.Cube;
        conn.Properties.Remove(TalmeVio.Data.Properties.Connection.OfflineCubeGuid);

        SelectedConnection.OnPropertyChanged(null);
        OnPropertyChanged(null);
    }

    private bool CanGoOnline
    {
        get
        {
            return IsSelectedConnectionOfflineCube;
        }
    }

    private bool IsSelectedConnectionOfflineCube
    {
        get
        {
            var conn = SelectedConnection?.Connection as Data.Connection;

            if (conn == null)
            {
                return false;
            }

            return conn.IsOfflineCube(Workbook);
        }
    }
}
}
