/*
 * Answers JSON requests from the connection page: it lists a connection's databases, flat or by
 * folder, expands folders, adds connections to a collection, browses for a file-based source,
 * turns a posted definition into a string dictionary, and logs out. Every request method returns
 * its result as serialized JSON text. Databases, adding and browsing all start from a
 * `ConnectionViewModel` built by `GetConnection` or created fresh. The auth, token and user-name
 * hooks are virtual and by default do nothing, for derived controllers to override.
 */
using Newtonsoft.Json;
using Serilog;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Model;
using TalmeVio.ViewModel.BaseClasses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TalmeVio.ViewModel.Forms;
using System.Threading.Tasks;
using TalmeVio.ViewModel.Utility;
using TalmeVio.Extensions;

namespace TalmeVio.ViewModel.VueControllers
{
    public abstract partial class ConnectionVueController : VueController
    {
        /// <summary>
        /// Tries three sources in order: the loaded folder tree, then the loaded flat list, then a
        /// fresh load from the connection. The first source that has entries wins.
        /// </summary>
        private async Task<string> GetDatabases(Dictionary<string, string> query, string json)
        {
            try
            {
                var dbs = new List<object>();
                var vm = await GetConnection(query, json, true);
                var byFolder = false;
                if (vm.DatabasesByFolder != null && vm.DatabasesByFolder.Count > 0)
                {
                    byFolder = true;
                    foreach (var child in vm.DatabasesByFolder)
                    {
                        // Top-level folders get an empty parent path; `GetDatabaseFolderChildren`
                        // later passes the real path for deeper levels.
                        dbs.Add(GetDatabaseFolderJson(child, ""));
                    }
                }
                else if (vm.Databases.Count > 0)
                {
                    foreach (var db in vm.Databases)
                    {
                        dbs.Add(new { Name = db.Name, ItemName = db.Caption, IsCurrent = true });
                    }
                }
                else if (vm.Connection is Connection c)
                {
                    // `?.Count == 0` is false when the folder list is null, so a null list falls
                    // through to a full refresh. An empty one loads only the root children on
                    // demand.
                    if (dhl.DataEngine.GetProviderSupportsProp(c, "CAT_FOLD_LOAD_ON_DEMAND") && vm.DatabasesByFolder?.Count == 0)
                    {
                        // No databases loaded get them.
                        var children = this.ConnectionViewModel.GetDatabaseFolderChildren(null);
                        dbs.AddRange(children.OfType<ConnectionDatabaseViewModel>().Select(db => new { Name = db.Name, ItemName = db.Caption, IsCurrent = true }));
                    }
                    else
                    {
                        await vm.RefreshDatabases();
                        foreach (var db in vm.Databases)
                        {
                            dbs.Add(new { Name = db.Name, ItemName = db.Caption, IsCurrent = true });
                        }
                    }
                }
                // The page always gets an object with `Items` and `IsByFolder`. When no branch
                // matches, such as a connection that is not a `Connection`, `Items` is an empty
                // array.
                return JsonConvert.SerializeObject(new { Items = dbs, IsByFolder = byFolder });
            }
            catch (UserCancelledOperationException e)
            {
                Context.Logger.Information(e, "Connect cancelled");
                return JsonConvert.SerializeObject(CreateError(e, MessageBoxImage.Information));
            }
            catch (AggregateException x) when (x.FindException<UserCancelledOperationException>() is UserCancelledOperationException e)
            {
                Context.Logger.Information(x, "Connect cancelled");
                return JsonConvert.SerializeObject(CreateError(e, MessageBoxImage.Information));
            }
        }

        private string GetDatabaseFolderChildren(Dictionary<string, string> query)
        {
            // The query must contain "path", or the indexer throws.
            var path = query["path"];
            if (ConnectionViewModel != null)
            {
                var items = ConnectionViewModel.GetDatabaseFolderChildren(path);
                if (items != null)
                {
                    return JsonConvert.SerializeObject(items.Select(child => GetDatabaseFolderJson(child, path)));
                }
            }
            // The page receives null when there is no view model or no children for the path.
            return null;
        }

        /// <summary>
        /// By default this returns true, so every connection is added unless a derived controller
        /// overrides it.
        /// </summary>
        protected virtual bool CheckDuplicateConnection(Data.IConnection conn) => true;

        /// <summary>
        /// The view model is returned whether or not the duplicate check let it into the
        /// collection.
        /// </summary>
        protected async Task<ConnectionViewModel> AddConnection(ConnectionCollectionViewModel collection, Dictionary<string, string> conn, string properties)
        {
            var vm = await GetConnection(conn, properties, true);
            if (CheckDuplicateConnection(vm.Connection))
            {
                await collection.AddConnection(vm);
            }

            return vm;
        }

        /// <summary>
        /// Because this is `async void`, callers cannot await the addition or see its exceptions.
        /// </summary>
        protected async void AddConnection(ConnectionCollectionViewModel collection, ConnectionViewModel vm)
        {
            if (CheckDuplicateConnection(vm.Connection))
            {
                await collection.AddConnection(vm);
            }
        }

        protected void UpdateEditedConnections(ConnectionCollectionViewModel collection, ConnectionViewModelBase conn)
        {
            collection.OnAfterConnectionEdited(conn);
        }

        protected virtual Task<string> GetAuthScript(Dictionary<string, string> query, string json)
        {
            // By default this finishes with an empty script.
            return Task.Run(() => "");
        }

        protected virtual bool TryGetAuthToken(Data.IConnection conn, out string token)
        {
            // By default no cached token exists, so callers get false and an empty token.
            token = "";
            return false;
        }

        /// <summary>
        /// Keeps the token the page sent for the connection's sign-in; a host without a token cache keeps none.
        /// </summary>
        protected virtual void SetAuthTokenCache(Data.IConnection conn, string token)
        { }

        private async Task<string> BrowseFile(Dictionary<string, string> query)
        {
            var typeName = query["type"];
            var vm = new ConnectionViewModel(dhl, null);
            // The name is tried as `ConnectionType` first, so a name valid in both enums resolves
            // to that one.
            if (System.Enum.TryParse<ConnectionType>(typeName, out var ct))
            {
                vm.SetConnectionType(ct);
            }
            else if (System.Enum.TryParse<RelationalConnectionType>(typeName, out var rct))
            {
                vm.SetConnectionType(rct);
            }
            else
            {
                throw new Exception($"Unexpected connection type '{typeName}'");
            }
            string filename = "";
            if (FormExtensions.ShowDialog<IFilePicker>(d =>
            {
                d.ForWriting = false;
                // The picker opens with the current server value as the file name.
                d.Filename = vm.Server;
                d.FileExtensions = vm.GetFileExtensions();
            }, d => filename = d.Filename).GetValueOrDefault())
            {
                // The file name is applied only when the dialog returns true.
                vm.SetFileName(filename);
            }
            // If no server has been set, for example after a cancelled pick, the page receives the
            // JSON string "cancelled".
            if (vm.Connection.Server != null)
            {
                var connectionInfo = GetConnectionInfoJson(vm.Connection, null);
                return JsonConvert.SerializeObject(connectionInfo);
            }
            return JsonConvert.SerializeObject("cancelled");
        }

        protected virtual string LoadUserName(Data.IConnection conn)
        {
            return null;
        }

        protected virtual void SaveUserName(Data.IConnection conn, string name)
        { }

        protected Dictionary<string, string> GetConnectionDefinition(string json)
        {
            var post = JsonConvert.DeserializeObject(json);
            // Expects "type" to be an object with its own "type" string, e.g.
            // `{"type":{"type":"Tabular"}}` gives "Tabular".
            var type = ((string)((dynamic)post).type.type);

            // Convert the def itself
            var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            dict.Remove("type");
            dict.Remove("properties");
            dict.Remove("excelrange");
            // Adding after the removal avoids a duplicate-key exception.
            // `{"server":"a","type":{"type":"Tabular"},"properties":{}}` becomes server "a" and
            // type "Tabular".
            dict.Add("type", type);

            // Values become strings through `ToString` and nulls stay null, so nested objects end
            // up as their JSON text.
            return dict.ToDictionary(k => k.Key, k => k.Value?.ToString());
        }

        private string Logout(string json)
        {
            dynamic post = JsonConvert.DeserializeObject(json);
            var vm = new ConnectionViewModel(dhl, null);
            // The relational check runs before the dimension check. If neither matches, `LogOut`
            // runs with the view model's default type.
            if (IsRelationalConnectionDef(post, out RelationalConnectionType rct))
            {
                vm.SetConnectionType(rct);
            }
            else if (IsDimensionConnectionDef(post, out ConnectionType ct))
            {
                vm.SetConnectionType(ct);
            }
            vm.LogOut.Execute(null);
            // The result is "ok" whenever `LogOut` returns without throwing.
            return JsonConvert.SerializeObject("ok");
        }
    }
}
