/*
 * Bridges a browser-based (Vue) front end to a repository view model for Excel by registering
 * route keys that call methods here, each returning a JSON string. Every route reads and changes
 * the single Repository view model, whose RootFolder tree must exist before most lookups run. Path
 * strings sent by the page are resolved against that tree through GetRepoItem and GetRepoFolder.
 * Menu and command routes map keys to the view model's ICommand objects. Folder routes lazily load
 * children and flatten them into anonymous objects for serialization. Subclasses supply extra
 * commands and menus and can widen the state payload through virtual hooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Repository;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.VueControllers;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
  /// <summary>
  /// Subclasses must supply HandleOnCommand and HandleOnMenu, which receive any key the built-in
  /// switches do not recognise; returning null means nothing runs and nothing is disabled.
  /// </summary>
  public abstract class RepositoryVueController : TalmeVio.ViewModel.VueControllers.RepositoryVueController
  {
    protected abstract ICommand HandleOnCommand(Dictionary<string, string> query);
    protected abstract ICommand HandleOnMenu(Dictionary<string, string> query);

    /// <summary>
    /// Repository is assigned before AddHandlers, so every registered handler can already use the
    /// view model.
    /// </summary>
    public RepositoryVueController(ApplicationContext ctx, RepositoryViewModel vm) : base(ctx, new VueController(ctx))      // Use extension here for Excel
    {
      this.Repository = vm;
      AddHandlers();
    }
    private void AddHandlers()
    {
      // Route keys are the strings the page sends; each lambda forwards the request's parameter
      // dictionary to the matching method.
      base.Handlers.Add("/repositoryoncommand", args => { return RepositoryOnCommand(args.parms); });
      base.Handlers.Add("/repositoryhandlemenu", args => { return RepositoryHandleMenu(args.parms); });
      base.Handlers.Add("/getrepositorystate", args => { return GetRepositoryState(); });

      // Connecting awaits the server, so it is registered among the asynchronous handlers rather
      // than the synchronous ones.
      base.AsyncHandlers.Add("/repositoryonconnect", args => RepositoryOnConnect(args.parms));
    }
    /// <summary>
    /// Serves two purposes: it asks whether a menu entry is disabled, and it runs the entry when
    /// execute is "true". The query always needs "path" and "menu", and it needs "execute" whenever
    /// a command is found.
    /// </summary>
    private string RepositoryHandleMenu(Dictionary<string, string> query)
    {
      bool bDisabled = false;

      ICommand command = null;

      // Selecting the item named by "path" first is what makes the commands below act on the
      // right-clicked item.
      Repository.SelectedItem = GetRepoItem(query["path"], Repository);

      string menukey = query["menu"];
      switch (menukey)
      {
        case "mnuRename": command = Repository.Rename; break;
        case "mnuAddSubFolder": command = Repository.AddSubFolder; break;
        case "mnuAddTopFolder": command = Repository.AddTopFolder; break;
        case "Cut": command = Repository.Cut; break;
        // Paste and PasteFromCut both register the item named by "data" as the cut source, so the
        // following Paste moves it; PasteFromCopy registers it as a copy instead.
        case "Paste":
        case "PasteFromCut":
          {
            RepositoryItemViewModelBase viewmodel = GetRepoItem(query["data"], Repository);
            Repository.SetCutItem(viewmodel);
            command = Repository.Paste;
          }
          break;
        case "PasteFromCopy":
          {
            RepositoryItemViewModelBase viewmodel = GetRepoItem(query["data"], Repository);
            Repository.SetCopyItem(viewmodel);
            command = Repository.Paste;
          }
          break;
        case "Delete": command = Repository.Delete; break;
        case "Manage": command = Repository.Manage; break;
        case "Refresh": command = Repository.Refresh; break;
        default:
          command = HandleOnMenu(query);
          break;
      }

      // A missing command counts as enabled, so an unknown menu key yields "false". For example,
      // "Delete" with execute "false" and CanExecute true returns "false" without running
      // anything.
      bDisabled = command != null ? !command.CanExecute(null) : false;
      if (command != null && query["execute"] == "true" && !bDisabled)
      {
        command.Execute(query["data"]);
      }

      return Newtonsoft.Json.JsonConvert.SerializeObject(bDisabled);
    }
    /// <summary>
    /// Command names are compared lower-case. The result is always JSON true, even when the command
    /// is missing or cannot execute.
    /// </summary>
    private string RepositoryOnCommand(Dictionary<string, string> query)
    {
      ICommand command = null;
      switch (query["command"].ToLower())
      {
        case "logout": command = Repository.LogOut; break;
        case "cancel": command = Repository.CancelConnect; break;
        default:
          {
            command = HandleOnCommand(query);
            break;
          }
      }

      if (command != null && command.CanExecute(null)) command.Execute(null);

      return Newtonsoft.Json.JsonConvert.SerializeObject(true);
    }
    /// <summary>
    /// Throws when "server" is empty. If "issharepoint" is present but is not "true" or "false",
    /// bool.Parse throws.
    /// </summary>
    private async Task<string> RepositoryOnConnect(Dictionary<string, string> query)
    {
      string message = "";
      Repository.ServerAddress = query["server"];

      if (Repository.ServerAddress.IsNullOrEmpty())
        throw new ArgumentException("Server address is required.");
      
      // For LordanorRepositoryService the SharePoint flag from the page is ignored and tenant
      // limiting is turned off. Otherwise IsSharepoint becomes true only when the settings option
      // is shown and the page sent true.
      if (dhl.Repository is TalmeVio.Excel.UserInterface.Controls.Webservices.LordanorRepositoryService)
        Repository.LimitTenants = false;
      else
      {
        if (query.ContainsKey("issharepoint"))
          Repository.IsSharepoint = dhl.Settings.ShowSharepointOption && bool.Parse(query["issharepoint"]);
      }

      // An existing connection and its folder tree are dropped first, so DoConnectAsync rebuilds
      // the tree for the new server.
      if (Repository.IsConnected)
      {
        Repository.IsConnected = false;
        Repository.RootFolder = null;
      }
      await Repository.DoConnectAsync(true);
      if (Repository.HasServerMessage)
      {
        message = Repository.ServerMessage;
      }
      return Newtonsoft.Json.JsonConvert.SerializeObject(GetRepositoryStateInfo(message));
    }
    /// <summary>
    /// Builds the initial dialog state: the current server, recent servers, the connection flag,
    /// and the folder that holds the workbook's published item, if that item is found in the tree.
    /// </summary>
    private string GetRepositoryState()
    {
      string currentServer = "";
      List<string> recentServers = new List<string>();

      bool isFlu = dhl.Repository is TalmeVio.Excel.UserInterface.Controls.Webservices.LordanorRepositoryService;
      bool showSharePoint = dhl.Settings.ShowSharepointOption;

      RepositoryFolderItemViewModel selectFolder = null;
      var selectnode = Repository.RootFolder?.Find(f => f.Path == dhl.Workbook.PublishedPath);
      if (selectnode != null)
      {
        Repository.SelectedItem = selectnode;
        // The parent folder is the tree node whose Children list contains the selected node.
        selectFolder = Repository.RootFolder?.Find(f => f.Children.Contains(selectnode)) as RepositoryFolderItemViewModel;
      }

      currentServer = Repository.ServerAddress;
      recentServers.AddRange(Repository.RecentServers.Select(r => r.ServerAddress));
      // When the Lordanor service is active and the user has no history, a fixed default address
      // fills both the recent list and an empty current server.
      if (isFlu)
      {
        string currentFluURL = "https://api-prod.example";
        if (recentServers.Count == 0)
          recentServers.Add(currentFluURL);
        if (string.IsNullOrEmpty(currentServer))
          currentServer = currentFluURL;
      }

      var message = new
      {
        currentServer,
        recentServers,
        connected = Repository.IsConnected,
        rootFolder = GetRepositoryStateSelectedItem(selectnode),
        selectFolder = selectFolder != null ? GetFolderJson(selectFolder, null) : null,
        isLordanor = isFlu,
        info = GetRepositoryStateInfo(""),
        showSharePoint,
        isSharepoint = showSharePoint ? this.Repository.IsSharepoint : false
      };

      return Newtonsoft.Json.JsonConvert.SerializeObject(message);
    }

    /// <summary>
    /// Hook for subclasses; the default sends an empty string as rootFolder.
    /// </summary>
    protected virtual string GetRepositoryStateSelectedItem(RepositoryItemViewModelBase selectnode) { return ""; }

    protected virtual bool GetIsConnected() { return this.Repository.IsConnected; }

    /// <summary>
    /// Returns dynamic so overrides can add fields beyond serverMessage; an empty message is sent
    /// when the server said nothing.
    /// </summary>
    protected virtual dynamic GetRepositoryStateInfo(string message)
    {
      var info = new
      {
        serverMessage = message
      };

      return info;
    }

    public RepositoryViewModel Repository { get; private set; }

    /// <summary>
    /// Returns JSON null when the path resolves to no folder. Otherwise it loads the folder's
    /// children if needed, marks it expanded, and nests its child folders recursively.
    /// </summary>
    protected override async Task<string> GetRepositoryFolder(Dictionary<string, string> query)
    {
      dynamic result = null;
      RepositoryFolderItemViewModel folder = GetRepoFolder(query["path"], Repository);

      if (folder != null)
      {
        if (!folder.ChildrenLoaded)
          await folder.LoadChildrenAsync();
        List<object> children = new List<object>();

        folder.IsExpanded = true;
        foreach (ListItemWithChildrenViewModelBase childFolder in folder.Children.OfType<ListItemWithChildrenViewModelBase>())
        {
          await AddRepoFolder(children, childFolder);
        }

        result = GetFolderJson(folder, children, this.Repository);
      }

      return Newtonsoft.Json.JsonConvert.SerializeObject(result);
    }

    /// <summary>
    /// Tries an exact path match anywhere in the tree, then falls back to GetRepoFolder. An empty
    /// path therefore resolves to the root folder.
    /// </summary>
    public static RepositoryItemViewModelBase GetRepoItem(string path, RepositoryViewModel vm)
    {
      RepositoryItemViewModelBase item = vm.RootFolder.Find(f => f.Path == path);
      if (item == null)
        item = GetRepoFolder(path, vm);
      return item;
    }
    public static RepositoryFolderItemViewModel GetRepoFolder(string path, RepositoryViewModel vm)
    {
      RepositoryFolderItemViewModel folder = vm.RootFolder;
      // A null or empty path keeps the root folder. A path matching a non-folder item yields null
      // because of the as cast.
      if (vm.RootFolder.Path == path)
        return vm.RootFolder;

      if (!string.IsNullOrEmpty(path))
        folder = vm.RootFolder.Find(f => f.Path == path) as RepositoryFolderItemViewModel;
      return folder;
    }

    /// <summary>
    /// Appends only folders; other items are skipped. Grandchildren are listed only if already
    /// loaded, and an unloaded folder is sent with null children, so this walk never triggers
    /// loading.
    /// </summary>
    private async Task AddRepoFolder(List<object> result, ListItemWithChildrenViewModelBase item)
    {
      RepositoryFolderItemViewModel folder = item as RepositoryFolderItemViewModel;
      if (folder != null)
      {
        List<object> children = null;
        if (folder.ChildrenLoaded)
        {
          children = new List<object>();
          foreach (ListItemWithChildrenViewModelBase childFolder in folder.Children.OfType<ListItemWithChildrenViewModelBase>())
          {
            await AddRepoFolder(children, childFolder);
          }
        }
        result.Add(GetFolderJson(folder, children, this.Repository));
      }
    }

    /// <summary>
    /// Reads ConnectionDetails by position, so a connection needs at least four detail entries;
    /// fewer throws an index error.
    /// </summary>
    private object CreateConnectionItem(RepositoryConnectionItemViewModel conn)
    {
      return new
      {
        Name = conn.Caption,
        Path = conn.Path,
        Type = "file",
        ConnectionDesc = conn.ConnectionDetails[0].Item2,
        Server = conn.ConnectionDetails[1].Item2,
        Initialcatalog = conn.ConnectionDetails[2].Item2,
        Model = conn.ConnectionDetails[3].Item2
      };
    }
    /// <summary>
    /// The parent folder is located before approval and then reloaded, so the page sees the new
    /// revision state. The returned "{ }" is an empty JSON object.
    /// </summary>
    protected override async Task<string> ApproveRepoItem(Dictionary<string, string> parms)
    {
      string path = parms["path"];

      var item = GetRepoItem(path, Repository);
      var folder = Repository.RootFolder.Find(f => f.ChildrenLoaded && f.Children.Contains(item));

      Repository.ApproveItem(path);

      await folder.LoadChildrenAsync();
      return "{ }";
    }
    /// <summary>
    /// Lists one folder's direct children with per-item permission flags. Paths not present in the
    /// tree are fetched from the service and wrapped in a view model that is not attached to the
    /// tree.
    /// </summary>
    public override async Task<string> GetRepositoryFolderContents(Dictionary<string, string> query)
    {
      List<object> result = new List<object>();
      RepositoryFolderItemViewModel folder = GetRepoFolder(query["path"], Repository);
      // The selection is set before the fallback fetch, so for a path outside the tree
      // SelectedItem becomes null.
      Repository.SelectedItem = folder;

      if (folder == null)
      {
        RepositoryFolder folderContents = await dhl.Repository.GetFolderContentsAsync(Repository.ItemTypes,
          Repository.ServerAddress,
          Repository.IsSharepoint,
          query["path"],
          Repository.FoldersOnly
          );
        folder = new RepositoryFolderItemViewModel(dhl, Repository.ServerAddress, Repository.IsSharepoint, Repository.ItemTypes, folderContents, Repository.FoldersOnly);
      }

      if (folder != null)
      {
        if (!folder.ChildrenLoaded)
          await folder.LoadChildrenAsync();

        // Schedule and connection items get their own shapes; all other items share the generic
        // shape below.
        foreach (RepositoryItemViewModelBase item in folder?.Children.OfType<RepositoryItemViewModelBase>())
        {
          bool canEdit = Repository.CanPerformAction(RepositoryController.RepositoryAction.Administer, true, item);

          if (item is RepositoryScheduleItemViewModel)
          {
            RepositoryScheduleItemViewModel schedule = item as RepositoryScheduleItemViewModel;

            result.Add(CreateScheduleItem(schedule.Caption,
                schedule.Path,
                canEdit,
                Repository.CanPerformAction(RepositoryController.RepositoryAction.Read, true, schedule)));
          }
          else if (item is RepositoryConnectionItemViewModel)
          {
            RepositoryConnectionItemViewModel conn = item as RepositoryConnectionItemViewModel;
            result.Add(CreateConnectionItem(conn));

          }
          else
          {
            bool bPersonalFolder = false;
            if (item is RepositoryFolderItemViewModel)
            {
              RepositoryFolderItemViewModel folderItem = item as RepositoryFolderItemViewModel;
              bPersonalFolder = folderItem.IsPersonalFolder;
            }
            result.Add(new
            {
              Name = item.Caption,
              Path = item.Path,
              Type = item.Path.EndsWith(FavouritePath) ? "favourite" : item is RepositoryFolderItemViewModel ? "folder" : "file",
              Description = (item as RepositoryReportItemViewModel)?.Description,

              CanEdit = canEdit,
              CanAddSubFolder = Repository.CanPerformAction(RepositoryController.RepositoryAction.Administer, false, item) && item is RepositoryFolderItemViewModel,
              CanAddTopFolder = Repository.CanAddTopFolder(),
              CanRename = canEdit,
              CanDelete = Repository.CanPerformAction(RepositoryController.RepositoryAction.Read, true, item),
              IsReadOnly = item.IsReadOnly,
              CanMove = canEdit && !item.Path.EndsWith(FavouritePath) && item.Path != Repository.RootFolder.Path && !bPersonalFolder,
              CanCopy = !item.Path.EndsWith(FavouritePath) && item.Path != Repository.RootFolder.Path && !bPersonalFolder,
              CanApprove = (item.LatestRevision < item.MaxRevision),
              CanPaste = Repository.CanPerformAction(RepositoryController.RepositoryAction.Administer,false, folder),
              HasLatestRevision = (item.LatestRevision >= 0)
            });
          }
        }
      }

      return Newtonsoft.Json.JsonConvert.SerializeObject(result);
    }

    /// <summary>
    /// The out version is MaxRevision when the latest version is requested and LatestRevision
    /// otherwise. The URL joins the resolved server for the path with the report page.
    /// </summary>
    protected override string GetBaseReportUrl(string path, bool latestversion, out int version)
    {
      RepositoryItemViewModelBase item = GetRepoItem(path, Repository);
      version = latestversion ? item.MaxRevision : item.LatestRevision;
      return TalmeVio.WebServiceClient.ClientFactory.CombinePath(dhl.Repository.ResolveTalmeVioServer(Repository.ServerAddress, path), "WebForm/ShowReport.aspx");
    }
    /// <summary>
    /// Matches any tree item whose Name contains the search text, ignoring case. Each result takes
    /// its ID from the first element of the pair and its display data from the second.
    /// </summary>
    protected override async Task<string> RepositorySearch(Dictionary<string, string> query)
    {
      var result = new List<object>();
      var searchResult = Repository.RootFolder.FindAll(m => m.Name.Contains(query["search"], StringComparison.InvariantCultureIgnoreCase));

      foreach (var item in searchResult)
      {
        result.Add(new
        {
          ID = item.Item1.Path,
          Data = new
          {
            Name = item.Item2.Caption,
            Path = item.Item2.Path,
            Type = item.Item2 is RepositoryFolderItemViewModel ? "folder" : "file"
          }
        });
      }

      return Newtonsoft.Json.JsonConvert.SerializeObject(result);
    }
  }
}
