/*
 * Serves the requests of a connections dialog. Each route path, such as /addconnections or
 * /deleteconnections, is mapped to a handler that reads query parameters or a JSON body, changes
 * the shared ConnectionCollection and replies with JSON, most often the refreshed list of active
 * connections. ConnectionCollection holds the open connections, keyed by ConnectionID.
 * ConnectionEditor holds recent connections, recent servers and the data mashup model that
 * joined-table requests rebuild. The OK and Cancel events pass the user's choice to the host,
 * while user names and the list-view flag are read from and written to UserSettings.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Model.Settings;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.Model;
using TalmeVio.Repository;
using TalmeVio.Resources;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.VueControllers;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
	public partial class ConnectionVueController : ViewModel.VueControllers.ConnectionVueController
    {
		/// <summary>
		/// Workbook set taken from the service provider; DorriliaEnvironmentPickerDisabled reads
		/// its Workbooks.
		/// </summary>
		private WorkbookSet _wbs;
        /// <summary>
        /// Options model that supplies the Dorrilia environment list and holds the selected
        /// environment.
        /// </summary>
        private TalmeVioOptionsViewModel _options;

        /// <summary>
        /// Chains to the main constructor with a new collection view model built from the same
        /// context.
        /// </summary>
        public ConnectionVueController(ApplicationContext ctx) : this(ctx, new ConnectionCollectionViewModel(ctx))
        {
        }

        /// <summary>
        /// The base class receives a new VueController, and its _ctrl is used by EditProperties.
        /// </summary>
        public ConnectionVueController(ApplicationContext ctx, ConnectionCollectionViewModel vm) : base(ctx, new VueController(ctx))
        {
            // The collection has to be assigned before the flags below are set and before any
            // handler can read it.
            ConnectionCollection = vm;

            // Hide Ok and Cancel buttons
            ConnectionCollection.IsCancelVisible = false;
            // The OK and Cancel buttons are hidden because confirming or cancelling goes through
            // the /connectionsok and /connectionscancel routes instead.
            ConnectionCollection.IsOkVisible = false;

            // Create ConnectionEditor to store recent connections etc.
            ConnectionEditor = new ConnectionEditorViewModel(ctx);
            // Starts the editor on a blank MDX connection, so that the ConnectionEditor.Connection
            // read by GetRecentServers is never empty.
            ConnectionEditor.NewConnection(QueryTypes.Mdx);

            // Registers the extra routes. Any entry registered here replaces a route of the same
            // path that already exists.
            AddHandlers();

            // The "editproperties" dialog opens the property editor for the connection named by
            // connId in the query.
            Dialogs.Add("editproperties", args => EditProperties(args.parms));

            // The workbook set is needed to find Dorrilia connections in open workbooks as well as
            // in this list.
            _wbs = ServiceProvider.Current.GetInstance<WorkbookSet>();
            // The options model is built from the same dhl settings that the Settings property
            // casts to UserSettings.
            _options = new TalmeVioOptionsViewModel(dhl, dhl.Settings);

            ReportPublisherViewModel publisherModel = new ReportPublisherViewModel(ctx);
            // Limits the publisher's repository to user-server items before the child controller
            // is created around it.
            publisherModel.Repository.ItemTypes = RepositoryItemTypes.UserServer;

            // Adds the publisher as a child controller, so that its routes are handled next to
            // this controller's routes.
            Controllers.Add(new PublisherVueController(ctx, publisherModel));
        }

        /// <summary>
        /// Add additional handlers, these can override preexisting handler, POST commands such as /connect etc are processed internally by the Connection Vue Controller
        /// </summary>
        private void AddHandlers()
        {
            // Entries in Handlers return a JSON string directly. Entries in AsyncHandlers, further
            // down, return a Task of that string, because they may have to connect or load
            // databases first.
            Handlers.Add("/connectionsok", args => onOK(args.parms));
            Handlers.Add("/connectionscancel", args => onCancel());
            Handlers.Add("/deleteconnections", args => DeleteConnections(args.incomingJson));
            Handlers.Add("/addpivotview", args => AddPivotView(args.incomingJson));
            Handlers.Add("/getdorriliaenvironments", args =>GetDorriliaEnvironments());
            Handlers.Add("/setdorriliaenvironment", args => SetDorriliaEnvironment(args.parms));
            // Add, update and edit await connection work such as GetConnection or
            // OnEditConnection, so they are registered as async handlers.
            AsyncHandlers.Add("/addnewconnection", args => AddNewConnection(args.incomingJson));
            AsyncHandlers.Add("/addconnections", args => AddConnections(args.incomingJson));
            AsyncHandlers.Add("/updateconnection", args => UpdateConnection(args.parms, args.incomingJson));
            AsyncHandlers.Add("/editconnection", args => EditConnection(args.incomingJson));
        }

        /// <summary>
        /// The Connection View Model for the Connection Controller
        /// </summary>
        public ConnectionCollectionViewModel ConnectionCollection { get; private set; }

        /// <summary>
        /// Allows access to the currently selected Connection / Recent Connection
        /// </summary>
        public ConnectionEditorViewModel ConnectionEditor { get; private set; }

        /// <summary>
        /// Raised when the connections list is confirmed
        /// </summary>
        public event EventHandler<ConnectionCollectionViewModel> OK;
        /// <summary>
        /// Raised by onCancel with null event arguments.
        /// </summary>
        public event EventHandler Cancel;

        /// <summary>
        /// Casts the shared settings to UserSettings. The cast throws if dhl.Settings holds any
        /// other type.
        /// </summary>
        private UserSettings Settings => (UserSettings)dhl.Settings;

        /// <summary>
        /// When the query holds an id, such as id=3, the open connection with ConnectionID 3
        /// becomes the selection. If no connection has that id, the selection is set to null. The
        /// OK event then carries the whole collection.
        /// </summary>
        private string onOK(Dictionary<string, string> query)
        {
            // If we have an ID, we don't want to OK the Connections List, we want to OK a recent connection
            // The client passes us our alloted ID, so all we have to do is find the object it refers to
            if (query.ContainsKey("id"))
            {
                ConnectionCollection.SelectedConnection = ConnectionCollection.Connections.FirstOrDefault(conn => conn.ConnectionID == int.Parse(query["id"]));
            }

            OK?.Invoke(this, ConnectionCollection);
            // Serializing the string "ok" gives the JSON text "ok" with its quotes, and every
            // simple acknowledgement in this class returns that same reply.
            return JsonConvert.SerializeObject("ok");
        }

        private string onCancel()
        {
            Cancel?.Invoke(this, null);
            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Sends the client a single object with a PickConnection property taken from the
        /// collection.
        /// </summary>
        protected override string GetContext()
        {
            return JsonConvert.SerializeObject(new { ConnectionCollection.PickConnection });
        }

        /// <summary>
        /// The connection is built from the query and JSON with false as the last argument. It is
        /// stored as a recent connection only when it has a Connection and its
        /// SaveToRecentConnections flag is set.
        /// </summary>
        protected async override Task<string> AddRecentConnection(Dictionary<string, string> query, string json)
        {
            ConnectionViewModel connVm = await GetConnection(query, json, false);

            if (connVm.Connection != null && connVm.SaveToRecentConnections)
            {
                dhl.Settings.AddRecentConnection(connVm.Connection);
            }

            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Applies the same rule as the route above to a view model that has already been built, so
        /// connections added or updated by other handlers are remembered in the same way.
        /// </summary>
        private void AddRecentConnection(ConnectionViewModelBase conn)
        {
            if (conn.Connection != null && conn.SaveToRecentConnections)
            {
                dhl.Settings.AddRecentConnection(conn.Connection);
            }
        }

        /// <summary>
        /// Records the server under the given type, always with ResolverTypes.None.
        /// </summary>
        protected override void AddRecentServer(object type, string serveraddress)
        {
            dhl.Settings.AddRecentServer(type, ResolverTypes.None, serveraddress);
        }

        /// <summary>
        /// Expects a JSON array of objects with a key field. Each key is matched against
        /// GetConnectionKey of the recent connections, and keys that match nothing are skipped.
        /// </summary>
        protected override string DeleteRecentConnections(Dictionary<string, string> query, string json)
        {
            dynamic connArr = JsonConvert.DeserializeObject(json);

            foreach (var conn in connArr)
            {
                ConnectionViewModelBase connectionToDelete = ConnectionEditor.RecentConnections.FirstOrDefault(c => c.Connection.GetConnectionKey() == (string)conn.key);

                if (connectionToDelete != null)
                {
                    ConnectionEditor.DeleteRecentConnection(connectionToDelete);
                }
            }

            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// An optional filter parameter is stored on the editor. Later calls without a filter
        /// therefore keep the last filter that was set.
        /// </summary>
        protected override string GetRecentConnections(Dictionary<string, string> query)
        {
            var arr = new List<object>();

            if (query.TryGetValue("filter", out string filter))
            {
                ConnectionEditor.RecentFilter = filter;
            }

            // Sorted newest first by LastConnected.
            foreach (var conn in ConnectionEditor.FilteredRecentConnections.OrderByDescending(c => c.LastConnected))
            {
                arr.Add(GetConnectionInfoJson(conn.Connection, null));
            }

            return JsonConvert.SerializeObject(arr);
        }

        /// <summary>
        /// Applies the requested type and resolver to the editor's connection, then returns its
        /// recent servers, its current server and description, and the saved user name for that
        /// connection.
        /// </summary>
        protected override string GetRecentServers(Dictionary<string, string> query)
        {
            dynamic result = null;

            // The type and resolvertype parameters are both read by indexer, so a request without
            // either one throws KeyNotFoundException.
            string type = query["type"];

            // ConnectionType is tried first. A name that exists in both enums, and any numeric
            // string, which Enum.TryParse accepts, set a ConnectionType. Only names unknown to
            // ConnectionType fall through to RelationalConnectionType. If neither enum parses, the
            // type is left unchanged.
            if (System.Enum.TryParse(type, out ConnectionType callingAppType))
            {
                ConnectionEditor.Connection.ConnectionType = callingAppType;
            }
            else if (System.Enum.TryParse(type, out RelationalConnectionType relationalConnectionType))
            {
                ConnectionEditor.Connection.ConnectionType = relationalConnectionType;
            }

            // An unparsable resolver leaves the editor's resolver unchanged.
            if (System.Enum.TryParse(query["resolvertype"], out ResolverTypes resolver))
            {
                ConnectionEditor.Connection.ResolverType = resolver;
            }

            result = new
            {
                servers = ConnectionEditor.Connection.RecentServers.ToList(),
                lastUsedServer = new { Server = ConnectionEditor.Connection.Server, Description = ConnectionEditor.Connection.ServerDescription },
                userName = LoadUserName(ConnectionEditor.Connection.Connection),
            };

            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// The query is not read, which is why internal callers pass null.
        /// </summary>
        public override string GetActiveConnections(Dictionary<string, string> query)
        {
            var arr = new List<object>();

            // The second OrderBy is a stable sort, so the list is ordered by ParentConnectionID
            // and ties keep ConnectionID order. For example, connections (id 4, parent 1), (id 2,
            // parent 1) and (id 5, parent 0) come out as 5, 2, 4.
            foreach (var conn in ConnectionCollection.Connections.OrderBy(c => c.ConnectionID).OrderBy(c => c.ParentConnectionID))
            {
                arr.Add(GetConnectionInfoJson(conn.Connection, null));
            }

            return JsonConvert.SerializeObject(arr);
        }

        /// <summary>
        /// Clears the connections from the query, then passes it down to the connection controller
        /// </summary>
        private string DeleteConnections(string json)
        {
            // Expects a JSON array of objects with a connId field.
            dynamic connArr = JsonConvert.DeserializeObject(json);

            foreach (var conn in connArr)
            {
                // Each matched connection is made the selected one just before DeleteConnection is
                // called, so each removal is tied to that selection. Ids with no open connection
                // are skipped.
                ConnectionViewModelBase connectionToDelete = ConnectionCollection.Connections.FirstOrDefault(c => c.ConnectionID == (int)conn.connId);

                if (connectionToDelete != null)
                {
                    ConnectionCollection.SelectedConnection = connectionToDelete;
                    ConnectionCollection.DeleteConnection(null);
                }
            }

            // Replies with the list as it stands after the deletions.
            return GetActiveConnections(null);
        }

        private async Task<string> AddConnections(string json)
        {
            // Expects a JSON array of connection definitions, and each element is handled on its
            // own in array order.
            dynamic jsonArr = JsonConvert.DeserializeObject(json);

            foreach (dynamic connObj in jsonArr)
            {
                // A JoinedTable element is rebuilt from the connections already in the collection
                // by GetDataMashup, so the ids it references must be added earlier in the same
                // array or already be open.
                if (connObj.type == "JoinedTable")
                {
                    // If we have a joined table type we need to fetch a datamashup object
                    ConnectionCollection.Connections.Add(GetDataMashup(connObj));
                }
                else
                {
                    // Otherwise it's a qcs or oda connection, so we need to get connection settings
                    var conn = await AddConnection(ConnectionCollection, GetConnectionDefinition(connObj.ToString()), JsonConvert.SerializeObject(connObj));
                    // Only non-mashup connections go through the recent-connections rule.
                    AddRecentConnection(conn);
                }
            }

            // Return a list of active connections 
            return GetActiveConnections(null);
        }

        /// <summary>
        /// Takes one connection definition. A JoinedTable definition becomes a data mashup.
        /// Otherwise, when no connection is current or the requested type differs from the current
        /// one, a new connection is built. When the type is the same, the current connection is
        /// cloned and given the requested database and cube.
        /// </summary>
        private async Task<string> AddNewConnection(string json)
        {
            dynamic conn = JsonConvert.DeserializeObject(json);
            ConnectionViewModel connVm = null;

            bool isTypeDefined = false;
            // Both type outputs start at their defaults, so the JoinedTable test further down is
            // false unless the relational check parsed that type.
            RelationalConnectionType defType = default;
            ConnectionType dimType = default;

            // We may have already opened a connection calling into this function as user hits done/ok and we double up (eg. datamashup duplicates)
            // If we have, update the current connection as needed, otherwise we will create a new one
            bool isRelationalDef = IsRelationalConnectionDef(conn, out defType);
            // isTypeDefined becomes true only when a connection is already current and the
            // requested type differs from it.
            if (ConnectionViewModel != null && isRelationalDef)
            {
                isTypeDefined = !defType.Equals(ConnectionViewModel.ConnectionType);
            }
            else if (ConnectionViewModel != null && IsDimensionConnectionDef(conn, out dimType))
            {
                isTypeDefined = !dimType.Equals(ConnectionViewModel.ConnectionType);
            }

            // defType is set by the relational check above, so a data mashup is recognised
            // whether or not a connection is already open.
            if (defType == RelationalConnectionType.JoinedTable)
            {
                // The mashup is added and the list returned at once, so it is never recorded as a
                // recent connection.
                ConnectionViewModelBase dmConn = GetDataMashup(conn);
                AddConnection(ConnectionCollection, (ConnectionViewModel)dmConn);
                return GetActiveConnections(null);
            }
            else if (ConnectionViewModel == null || isTypeDefined)
            {
                // Builds a new connection from the parsed definition and the raw JSON.
                connVm = await GetConnection(GetConnectionDefinition(conn.ToString()), json);
            }
            else
            {
                // Otherwise clone current connection and replace it
                IConnection conn1 = null;
                // Copying into a new Data.Connection or RelationalConnection keeps the current
                // connection unchanged while the copy receives the new database and cube.
                if (ConnectionViewModel.Connection is Data.Connection dbConn)
                {
                    conn1 = new Data.Connection();
                    ((Data.Connection)conn1).CopyFrom(dbConn);
                }
                else if (ConnectionViewModel.Connection is RelationalConnection rConn)
                {
                    conn1 = new RelationalConnection();
                    ((RelationalConnection)conn1).CopyFrom(rConn);
                }

                // The user name is copied separately from CopyFrom.
                conn1.Username = ConnectionViewModel.Connection.Username;

                connVm = new ConnectionViewModel(dhl, conn1);
                // Applies the database and cube from the request to the copy.
                await SetDatabaseAndCube(connVm, conn);
            }

            // All three paths end here, except the mashup path, which has already returned.
            AddConnection(ConnectionCollection, connVm);
            AddRecentConnection(connVm);

            // Return a list of active connections 
            return GetActiveConnections(null);
        }

        /// <summary>
        /// Uses mashupIds as the open connections to join. For example, [2, 5] picks the
        /// connections whose ConnectionID is 2 or 5, and ids with no match are ignored. The picked
        /// connections are split into query and relational collections, handed to the editor's
        /// mashup model, all marked selected, given connId as their ID and accepted. The resulting
        /// mashup connection is returned.
        /// </summary>
        private ConnectionViewModelBase GetDataMashup(dynamic conn)
        {
            // Load the list of ids to mashup
            int[] mashupids = conn.mashupIds.ToObject<int[]>();

            // Select the corresponding connections
            IEnumerable<ConnectionViewModelBase> connections = ConnectionCollection.Connections.Where(c => Array.IndexOf(mashupids, c.ConnectionID) > -1);
            
            Data.ConnectionCollection conns = new Data.ConnectionCollection();
            RelationalConnectionCollection odas = new RelationalConnectionCollection();

            // Split connections into the two different collection types
            foreach (ConnectionViewModelBase connViewModel in connections)
            {
                // Connections of any other type are left out of both collections.
                if (connViewModel.Connection is Data.Connection qConn)
                {
                    // QCS sources
                    conns.Add(qConn);
                }
                else if (connViewModel.Connection is RelationalConnection rConn)
                {
                    // ODA sources
                    odas.Add(rConn);
                }
            }

            // Create a new connection collection, add our different collection types
            ConnectionCollectionViewModel cCollectionViewModel = new ConnectionCollectionViewModel();
            // A fresh collection view model holds only the joined sources, separate from the
            // dialog's own collection.
            cCollectionViewModel.SetConnections(conns, odas);

            // Set the ConnectionCollection, and check everything in it
            ConnectionEditor.DataMashupViewModel.SetConnectionCollection(cCollectionViewModel);
            // Every source is marked selected, so the mashup uses all of the listed ids.
            foreach (var conn1 in ConnectionEditor.DataMashupViewModel.Connections)
            {
                conn1.IsSelected = true;
            }

            // Set the ID of our datamashup
            ConnectionEditor.DataMashupViewModel.Connection.ConnectionID = (int)conn.connId;

            // Save changes to datamashup
            ConnectionEditor.DataMashupViewModel.AcceptEdit();

            // Retrieve datamashup as connectionviewmodel
            return ConnectionEditor.DataMashupViewModel.Connection;
        }

        private async Task<string> UpdateConnection(Dictionary<string, string> query, string connJson)
        {
            var id = int.Parse(query["id"]);
            var connvm = ConnectionCollection.Connections.FirstOrDefault(c => c.ConnectionID == id);

            ConnectionViewModelBase queryConnVM = null;

            if (connvm != null)
            {
                dynamic conn = JsonConvert.DeserializeObject(connJson);

                // Handle the datamashup blob
                if (conn.type == "JoinedTable")
                {
                    // A JoinedTable body is rebuilt from its mashupIds, like in AddConnections,
                    // and is not added to recent connections.
                    queryConnVM = GetDataMashup(JsonConvert.DeserializeObject(connJson));
                }
                else
                {
                    var connDef = GetConnectionDefinition(connJson);
                    if (connDef.ContainsKey("connId"))
                    {
                        // connId is removed from the definition, and the existing id is assigned
                        // back to the view model afterwards.
                        connDef.Remove("connId");
                    }

                    queryConnVM = await GetConnection(connDef, connJson, true);

                    // Add the recent connection
                    AddRecentConnection(queryConnVM);
                }

                // The old connection is kept so it can be compared against when other connections
                // to the same database are found below.
                var oldConn = connvm.Connection;
                var newConn = queryConnVM.Connection;

                connvm.Connection = queryConnVM.Connection;
                connvm.ConnectionID = id;
                // The entry keeps its original id, so anything that refers to that id still finds
                // it after the swap.
                UpdateEditedConnections(ConnectionCollection, connvm);

                newConn.Unavailable = false;

                if (bool.Parse(query["fixmembers"]))
                {
                    if (connvm.Connection is Data.Connection conn1)
                    {
                        FormExtensions.ShowDialog<IValidateConnection>(frm =>
                        {
                            frm.Connection = conn1;
                        });
                    }
                }

                // If connection updated, to same database show prompt to update all connections?
                ConnectionController ctrl = new ConnectionController();

                // Only multidimensional connections are checked against the old connection.
                if (ctrl.CanUpdateOtherConnections(ConnectionCollection.MultidimensionalConnections, oldConn))
                {
                    // TrimEnd removes trailing colons and s characters, so a caption such as
                    // "Databases:" becomes "Database" in the prompt. The other connections change
                    // only when the user confirms.
                    if (FormExtensions.MessageBox(string.Format(GetString("ConnUpdateAllConnectionsToSameDatabase"), connvm.DatabasesCaption.TrimEnd(':','s')), null, true) == true)
                    {
                        // Each connection returned by UpdateOtherConnections is found in the list
                        // by Id, gets its edits applied and has its unavailable flag cleared, like
                        // the edited connection.
                        foreach (var updConn in ctrl.UpdateOtherConnections(ConnectionCollection.MultidimensionalConnections, oldConn, newConn))
                        {
                            // Retrieve the connectionviewmodel to update
                            ConnectionViewModelBase updConnVM = ConnectionCollection.Connections.FirstOrDefault(cx => cx.ConnectionID == updConn.Id);

                            // Make sure it updates any linked parameters
                            UpdateEditedConnections(ConnectionCollection, updConnVM);

                            // Reset its unavailable flag
                            updConn.Unavailable = false;
                        }
                    }
                }
            }

            // Return a list of active connections 
            return GetActiveConnections(null);
        }

        /// <summary>
        /// Runs the connection work on a thread-pool thread and awaits it, so the database refresh
        /// does not start on the calling thread.
        /// </summary>
        protected async override Task Connect(ConnectionViewModel vm, Dictionary<string, string> query)
        {
            await Task.Run(async () => await ConnectImpl(vm, query));
        }

        /// <summary>
        /// Opens the connection: its databases are loaded, with a sign-in where the server asks
        /// for one.
        /// </summary>
        private async Task ConnectImpl(ConnectionViewModel vm, Dictionary<string, string> query)
        {
            await vm.RefreshDatabases();
        }

        /// <summary>
        /// Selects the open connection named by connId and lets the collection's edit flow run on
        /// it. If no id matches, the reply is just the current list.
        /// </summary>
        private async Task<string> EditConnection(string json)
        {
            dynamic conn = JsonConvert.DeserializeObject(json);

            var connvm = ConnectionCollection.Connections.FirstOrDefault(c => c.ConnectionID == (int)conn.connId);

            if (connvm != null)
            {
                ConnectionCollection.SelectedConnection = connvm;

                // Try to edit the connection, adding it if needed as the connection has been repersisted
                await ConnectionCollection.OnEditConnection();
            }

            return GetActiveConnections(null);
        }

        /// <summary>
        /// Selects the connection named by connId and runs the collection's AddPivotView command
        /// with no parameter. Ids that match nothing are ignored.
        /// </summary>
        private string AddPivotView(string json)
        {
            dynamic conn = JsonConvert.DeserializeObject(json);

            var connvm = ConnectionCollection.Connections.FirstOrDefault(c => c.ConnectionID == (int)conn.connId);

            if (connvm != null)
            {
                ConnectionCollection.SelectedConnection = connvm;
                ConnectionCollection.AddPivotView.Execute(null);
            }

            return GetActiveConnections(null);
        }

        /// <summary>
        /// Only connectionlistview is stored here, and its value must parse as a bool. Every other
        /// setting name goes to the base class.
        /// </summary>
        protected override string SetSetting(Dictionary<string, string> query)
        {
            if (query["setting"] == "connectionlistview")
            {
                Settings.ConnectionListView = bool.Parse(query["value"]);
                return JsonConvert.SerializeObject("ok");
            }

            return base.SetSetting(query);
        }

        /// <summary>
        /// Mirrors SetSetting. For connectionlistview the stored flag is returned as JSON true or
        /// false, and other names are answered by the base class.
        /// </summary>
        protected override string GetSetting(Dictionary<string, string> query)
        {
            var result = false;

            if (query["setting"] == "connectionlistview")
            {
                result = Settings.ConnectionListView;
            }
            else
            {
                return base.GetSetting(query);
            }

            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// Gives other classes in the assembly access to the protected user-name lookup.
        /// </summary>
        internal string GetSavedUserName(IConnection conn)
        {
            return LoadUserName(conn);
        }

        /// <summary>
        /// Gives other classes in the assembly access to the protected user-name store.
        /// </summary>
        internal void SetSavedUserName(IConnection conn, string name)
        {
            SaveUserName(conn, name);
        }

        /// <summary>
        /// UserSettings.UserNames is checked first, and a null entry falls back to the base class
        /// lookup.
        /// </summary>
        protected override string LoadUserName(IConnection conn)
        {
            string result = Settings.UserNames[conn];
            return result ?? base.LoadUserName(conn);
        }

        /// <summary>
        /// Writes only to UserSettings.UserNames, which LoadUserName reads first.
        /// </summary>
        protected override void SaveUserName(IConnection conn, string name)
        {
            Settings.UserNames[conn] = name;
        }

        /// <summary>
        /// Needs a non-null connId. The connection with that id must exist, because First throws
        /// when nothing matches. After the property dialog closes, the connection's current info is
        /// returned as JSON.
        /// </summary>
        private string EditProperties(Dictionary<string, string> query)
        {
            if (query.ContainsKey("connId") && query["connId"] != null)
            {
                _ctrl.GetWorkbook(query);
                // connId is parsed as a short, so a value outside the short range throws before
                // the lookup.
                ConnectionViewModelBase conn = ConnectionCollection.Connections.First(c => c.ConnectionID == short.Parse(query["connId"]));
                FormExtensions.ShowDialog<IConnectionPropertyEditor>(f => f.Init(conn.Connection, conn.Properties));

                var connDef = GetConnectionInfoJson(conn.Connection, null);

                return JsonConvert.SerializeObject(connDef);
            }

            // Reached only when connId is missing or null.
            throw new Exception("Connection not found");
        }

        /// <summary>
        /// The environment cannot be changed while any open Dorrilia connection exists, either in
        /// this dialog's list or in any open workbook.
        /// </summary>
        private bool DorriliaEnvironmentPickerDisabled => ConnectionCollection.Connections.Any(conn => conn.Connection is Data.Connection && ((Data.Connection)conn.Connection).Type == ConnectionType.Dorrilia) ||
            _wbs.Workbooks.Any(wb => wb.Connections.Any(conn => conn.Type == ConnectionType.Dorrilia));

        /// <summary>
        /// Each environment caption gets its base URL appended in parentheses. The reply also
        /// carries the selected environment's name and whether the picker is disabled.
        /// </summary>
        private string GetDorriliaEnvironments()
        {
            return JsonConvert.SerializeObject(new
            {
                envs = _options.DorriliaEnvironments.Select(o => new { Name = o.Name, Caption = o.Caption + $" ({((TalmeVio.Environments.Dorrilia.EnvironmentConfiguration)o.Value).BaseUrl})" }),
                selectedEnv = _options.SelectedDorriliaEnvironment.Name,
                disabled = DorriliaEnvironmentPickerDisabled
            });
        }

        /// <summary>
        /// An unknown environment name leaves the current selection unchanged, and the reply then
        /// ends with an empty name.
        /// </summary>
        private string SetDorriliaEnvironment(Dictionary<string, string> query)
        {
            var env = query["environment"];
            var sel = _options.DorriliaEnvironments.FirstOrDefault(e => e.Name == env);

            if (sel != null)
                _options.SelectedDorriliaEnvironment = sel;

            return JsonConvert.SerializeObject($"Selected environment: {sel?.Name}");
        }

        /// <summary>
        /// Returns false only when an equal connection is already open and the user does not
        /// confirm the prompt. In every other case it returns true.
        /// </summary>
        protected override bool CheckDuplicateConnection(IConnection conn)
        {
            if (ConnectionCollection.Connections.Any(c => conn.Equals(c.Connection)))
            {
                if (FormExtensions.MessageBox(GetString("DuplicateConnection"), null, true) != true)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
