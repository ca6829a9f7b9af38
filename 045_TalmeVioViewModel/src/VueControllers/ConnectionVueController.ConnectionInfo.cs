/*
 * Builds JSON answers about data connections for a Vue front end. Handlers take the query-string
 * dictionary and sometimes a JSON body, get a ConnectionViewModel from GetConnection, and
 * serialize anonymous objects with Json.NET. GetConnectionInfoJson gives one connection's shape,
 * which both the single-connection handler and the workbook handler use. The cube, view and folder
 * helpers build the list and tree items that the client shows. Every handler shares the dhl
 * context for view models and data-engine calls, and none of them catches failures from
 * GetConnection or from the probes in CheckConnection, so those exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Extensions;
using IConnection = TalmeVio.Data.IConnection;
using TalmeVio.View.DataView;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.BaseClasses;
using ConnectionViewModel = TalmeVio.ViewModel.ConnectionViewModel;

namespace TalmeVio.ViewModel.VueControllers
{
    public abstract partial class ConnectionVueController : VueController
    {
        /// <summary>
        /// A missing key, an empty value and the literal text "null" all give false. A client that
        /// writes a null into the query string is therefore treated as if it sent nothing.
        /// </summary>
        private bool TryGetQueryValue(Dictionary<string, string> query, string key, out string value)
        {
            if (query.TryGetValue(key, out value) && !string.IsNullOrEmpty(value) && value != "null")
            {
                return true;
            }

            return false;
        }

        private void AddConnectionProperties(ConnectionViewModel conn, dynamic props, dynamic nonPersistedKeys)
        {
            // Each entry is read dynamically through keyName and value. Entries whose keyName is
            // null are skipped.
            foreach (dynamic prop in props)
            {
                string propKey = (string)prop.keyName;
                if (propKey != null)
                {
                    conn.Properties.Add(propKey, (string)prop.value);
                }
            }

            // Non-persisted keys can only be recorded when the connection's property collection
            // implements ISerialisableDictionary. If it does not, or if nonPersistedKeys is null,
            // the list is ignored without error.
            var connProps = conn.Connection.Properties as ISerialisableDictionary<string, string>;
            if (connProps != null && nonPersistedKeys != null)
            {
                foreach (string key in nonPersistedKeys)
                {
                    connProps.NonPersistedKeys.Add(key);
                }
            }
        }

        private async Task<string> GetConnectionInfo(Dictionary<string, string> query)
        {
            // No request body is forwarded here, unlike CheckConnection and GetCubes.
            ConnectionViewModel vm = await GetConnection(query, "");

            // The tab id is read from "tabid" first and then from "tabId", so both spellings work.
            // If neither key is present, null is passed.
            object info = GetConnectionInfoJson(vm, query.ContainsKey("tabid") ? query["tabid"] : query.ContainsKey("tabId") ? query["tabId"] : null);

            return JsonConvert.SerializeObject(info);
        }

        public object GetConnectionInfoJson(IConnection c, string tabid = null, QueryTypes? querytypes=null, string caption = null)
        {
            // A bare IConnection is wrapped in a new view model bound to dhl, so it gets the same
            // JSON shape as an existing view model.
            ConnectionViewModel vm = new ConnectionViewModel(dhl, c);
            return GetConnectionInfoJson(vm, tabid, querytypes, caption);
        }

        public object GetConnectionInfoJson(ConnectionViewModel vm, string tabid, QueryTypes? querytypes = null, string caption = null)
        {
            ConnectionTypeViewModel ctVm = new ConnectionTypeViewModel(dhl, vm.UiConnectionType, vm.ResolverType);

            // A caption supplied by the caller wins, even an empty one. Only null falls back to
            // the caption from the description helper.
            if (caption == null)
            {
                caption = ObjectDescriptionHelper.GetConnectionCaption(vm.Connection);
            }

            if (ctVm != null)
            {
                // Database and cube use null-conditional access, so a connection without them
                // still yields those objects with null members. nonPersistedProperties is null
                // when the property collection is not an ISerialisableDictionary. The custom
                // connection string is passed to GetRangeVariableJson with true as its second
                // argument, unlike excelRange.
                return
                       new
                       {
                           connectionType = GetConnectionTypeJson(ctVm),
                           server = new { name = vm.Server, description = vm.ServerDescription },
                           database = new { name = vm.Database?.Name, caption = vm.Database?.Caption, metadata = vm.Database?.Metadata },
                           cube = new { name = vm.Cube?.Name, caption = vm.Cube?.Caption },
                           caption,
                           tabid,
                           connectionId = vm.ConnectionID,
                           lastConnected = vm.LastConnected,
                           connectionKey = vm.Connection.GetConnectionKey(),
                           excelRange = GetRangeVariableJson(vm.ExcelConnectionRange),
                           properties = vm.Properties.Select(prop => new { key = prop.Key, value = prop.Value }),
                           nonPersistedProperties = (vm.Connection.Properties as ISerialisableDictionary<string, string>)?.NonPersistedKeys,
                           customConnection = GetRangeVariableJson(vm.CustomConnectionString, true),
                           useConnectionStringOverride = vm.UseConnectionStringOverride,
                           isSubConnection = vm.IsSubConnection,
                           canAddPivotView = vm.CanAddPivotView,
                           resolverType = vm.ResolverType,
                           limitTenants = vm.LimitTenants,
                           requiresLogon = vm.RequiresLogon,
                           isSapHanaMultiTenant = vm.IsSapHanaMultiTenant,
                           sapHanaDatabaseName = vm.SapHanaDatabase,
                           authenticationType = vm.AuthenticationType,
                           extraInfo = vm.ExtraInfo,
                           queryTypes = querytypes,
                           unavailable = vm.Connection.Unavailable
                       };
            }

            return null;
        }

        /// <summary>
        /// Get the connections a workbook uses.
        /// </summary>
        private string GetWorkbookConnections(Dictionary<string, string> query)
        {
            // The tab id comes only from the lower-case "tabid" key. The dictionary indexer throws
            // KeyNotFoundException when that key is absent, whereas GetConnectionInfo accepts
            // either spelling or none.
            TalmeVio.Model.Workbook wb = _ctrl.GetWorkbook(query);
            List<object> connections = new List<object>();
            foreach (TalmeVio.Data.Connection conn in wb.Connections)
            {
                connections.Add(GetConnectionInfoJson(conn, query["tabid"]));
            }

            return JsonConvert.SerializeObject(connections);
        }

        protected virtual string GetConnectionTypes()
        {
            List<Object> connectionTypes = new List<Object>();

            // Initialize data (mostly default selected/choices) from the server first to set them directly on them passed object
            ConnectionViewModel connVM = new ConnectionViewModel(dhl, null);
            // The Ixnelia branch returns early with a fixed pair: the multi-tenant type marked
            // selected and the Ixnelia relational type unselected; the visibility filter below is
            // never applied to them.
            if (WhiteLabelController.IsIxnelia(dhl.LicenseCheck.WhiteLabelType))
            {
                // Return only 2 connection types for Ixnelia, standard and relational
                ConnectionTypeViewModel ctVM = new ConnectionTypeViewModel(dhl, ConnectionType.MultiTennantA, ResolverTypes.None);
                connVM.SelectedConnectionType = ctVM;

                connectionTypes.Add(GetConnectionTypeJson(ctVM, true));
                // No selected flag is passed here, so this entry takes GetConnectionTypeJson's
                // default.
                connectionTypes.Add(GetConnectionTypeJson(new ConnectionTypeViewModel(dhl, RelationalConnectionType.Ixnelia, ResolverTypes.None)));
                return JsonConvert.SerializeObject(connectionTypes);
            }
            else if (WhiteLabelController.IsBritevio(dhl.LicenseCheck.WhiteLabelType))
            {
                // Return only 1 connection type for Britevio
                connVM.SelectedConnectionType = new ConnectionTypeViewModel(dhl, ConnectionType.Britevio, ResolverTypes.None);
            }
            else if (WhiteLabelController.IsLordanorBackend(dhl.LicenseCheck.WhiteLabelType))
            {
                // Return connection type for Lordanor Backend
                connVM.SelectedConnectionType = new ConnectionTypeViewModel(dhl, ConnectionType.Lordanor, ResolverTypes.None);
            }
            else if (WhiteLabelController.IsDorrilia(dhl.LicenseCheck.WhiteLabelType))
            {
                // Return only Dorrilia connections for the DorriliaReportHub
                connVM.SelectedConnectionType = new ConnectionTypeViewModel(dhl, ConnectionType.Dorrilia, ResolverTypes.None);
            }
            else if (dhl.LicenseCheck.IsEvaulation)
            {
                // Select Excel Tables by default for evaluations
                connVM.SelectedConnectionType = new ConnectionTypeViewModel(dhl, ConnectionType.Excel, ResolverTypes.Engine);
            }

            // Only types whose IsVisible is true are emitted. An entry is marked selected when its
            // Type equals the selected type's Type. If no branch ran, the view model's own
            // SelectedConnectionType decides. If the selected type is not visible, no entry is
            // marked.
            foreach (ConnectionTypeViewModel t in connVM.ConnectionTypes.Where(x => x.IsVisible == true))
            {
                bool isSelect = (connVM.SelectedConnectionType.Type == t.Type);
                connectionTypes.Add(GetConnectionTypeJson(t, isSelect));
            }

            return JsonConvert.SerializeObject(connectionTypes);
        }

        private async Task<string> CheckConnection(Dictionary<string, string> query, string json)
        {
            ConnectionViewModel vm = await GetConnection(query, json);

            // Only TalmeVio.Data.Connection instances are probed. Any other IConnection reports
            // success without any data-engine call.
            if (vm.Connection is TalmeVio.Data.Connection)
            {
                TalmeVio.Data.Connection c = (TalmeVio.Data.Connection)vm.Connection;

                // if this is a cube based connection (exclude Excel table connections)
                if (!StringExtensions.IsNullOrEmpty(c.Cube.Value)) // Try and fetch this to make sure the user has access
                {
                    // A cube connection is checked by fetching both the server version and the
                    // CUBE_NAME cube property.
                    dhl.DataEngine.GetServerVersion(c);
                    dhl.DataEngine.GetCubeProp(c, "CUBE_NAME");
                }
                else
                {   // Try and fetch this to make sure the user has access
                    dhl.DataEngine.GetCatalogs(c);
                }
            }

            return JsonConvert.SerializeObject(new { success = true });
        }

        private async Task<string> GetCubes(Dictionary<string, string> query, string json)
        {
            List<object> cubes = new List<object>();
            ConnectionViewModel vm = await GetConnection(query, json);

            TalmeVio.Data.Connection dataConnection = vm.Connection as TalmeVio.Data.Connection;
            if (dataConnection != null)
            {
                // When the engine reports the XL3_AUTHPERDB capability and the client sent
                // authedperdatabase=false, the request fails with the message "AuthPerDatabase".
                // bool.Parse accepts only true or false, ignoring case, and throws FormatException
                // for anything else.
                if (dhl.DataEngine.GetConnectionSupportsProp(dataConnection, "XL3_AUTHPERDB"))
                {
                    if (query.ContainsKey("authedperdatabase"))
                    {
                        if (bool.Parse(query["authedperdatabase"]) == false)
                        {
                            throw new Exception("AuthPerDatabase");
                        }
                    }
                }

                // A non-data connection, or a connection with no cubes, gives an empty JSON array.
                if (vm.Cubes != null && vm.Cubes.Count > 0)
                {
                    cubes.AddRange(vm.Cubes.Select(GetCubeInfoJson));
                }
            }

            return JsonConvert.SerializeObject(cubes);
        }

        public object GetCubeInfoJson(ListItemViewModelBase cube)
        {
            ConnectionCubeViewModel concube = cube as ConnectionCubeViewModel;

            // key is the same as name. type is null when the item is not a
            // ConnectionCubeViewModel, and disabled is the inverse of IsEnabled.
            return new
            {
                name = cube.Name,
                key = cube.Name,
                caption = cube.Caption,
                type = concube?.Type,
                disabled = !cube.IsEnabled
            };
        }

        public object GetCubeInfoWithViewsJson(ListItemViewModelBase cube, TalmeVio.Data.Connection conn)
        {
            ConnectionCubeViewModel concube = cube as ConnectionCubeViewModel;

            IEnumerable<object> views = null;

            // Any exception from GetViews leaves views null, and the cube is still returned with
            // hasViews false. Only the GetViews call itself runs inside the try. Sorting and
            // projection are deferred until views.Any() or serialization enumerates the sequence.
            try
            {
                // Views are ordered by caption with a current-culture, case-insensitive
                // comparison. Each key joins the cube name and the view name with an underscore:
                // cube Sales with view Q1 gives Sales_Q1. parentCubeKey points back to the cube's
                // key.
                views = dhl.DataEngine.GetViews(conn).OrderBy(v => v["VIEW_CAPTION"], StringComparer.CurrentCultureIgnoreCase).Select(v => new
                {
                    name = v["VIEW_NAME"],
                    key = cube.Name + "_" + v["VIEW_NAME"],
                    caption = v["VIEW_CAPTION"],
                    forCube = true,
                    forView = true,
                    forNew = true,
                    parentCubeKey = cube.Name
                });
            }
            catch
            {
                // ignored
            }

            // hasViews is false both when fetching failed and when the cube has no views.
            // isLazyLoaded is sent as false because the views are embedded in this object.
            return new
            {
                name = cube.Name,
                key = cube.Name,
                caption = cube.Caption,
                type = concube?.Type,
                disabled = !cube.IsEnabled,
                hasViews = views != null && views.Any(),
                views,
                isLazyLoaded = false
            };
        }

        #region SQL DB
        /// <summary>
        /// path joins names from the root with backslashes. A top-level item's path is just its
        /// name, and folder Tables under parent Db gives Db\Tables.
        /// </summary>
        private object GetDatabaseFolderJson(ListItemViewModelBase folder, string parentPath = "")
        {
            string path = string.IsNullOrEmpty(parentPath) ? folder.Name : parentPath + "\\" + folder.Name;

            // A node with children emits its children only when ChildrenLoaded is true; otherwise
            // children is null. The recursion through Select is deferred until serialization
            // enumerates it.
            if (folder is ListItemWithChildrenViewModelBase)
            {
                ListItemWithChildrenViewModelBase folderWithChildren = (ListItemWithChildrenViewModelBase)folder;

                return new
                {
                    name = folderWithChildren.Name,
                    caption = folderWithChildren.Caption,
                    path,
                    children = folderWithChildren.ChildrenLoaded ? folderWithChildren.Children.Select(child => GetDatabaseFolderJson(child, path)) : null,
                    //Database and tables folders does not support custom query or filtering without first expanding folders so these are currently just hardcoded 
                    supportsCustomQuery = false,
                    supportsFilter = false
                };
            }
            else
            {
                // Leaf items are serialized as databases, with the forDatabase and forSchema flags
                // set and the database metadata attached.
                return new
                {
                    name = folder.Name,
                    caption = folder.Caption,
                    path,
                    forDatabase = true,
                    forSchema = true,
                    metadata = ((ConnectionDatabaseViewModel)folder)?.Metadata
                };
            }
        }
        #endregion
    }
}
