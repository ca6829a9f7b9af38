/*
 * Backs a repository browser: the user picks or types a server, connects, browses a tree of
 * folders and published items, and selects one to return. Connecting fetches the root folder
 * contents, server version, app directory and message, then builds the folder tree through the
 * recursive PopulateFolder and records the server in the settings history. The folder commands
 * check access rights through CanPerformAction and, after changing the server, reload the affected
 * folder's children. Cut and Copy fill the shared _cutCopyItems list that Paste consumes, so Paste
 * works only after one of them. RepositoryServerViewModel holds one entry of the recent-server
 * list.
 */
using TalmeVio.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using TalmeVio.Core;
using TalmeVio.Model;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Model.Settings;
using TalmeVio.Repository;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Controller;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// Commands are wired in the constructor, and their CanExecute lambdas read SelectedItem, the
    /// connection flags and the access rights of the selected item.
    /// </summary>
    public class RepositoryViewModel : ViewModelBase
    {
        #region Private Members

        /// <summary>
        /// Exists only while DoConnectAsync is running. It is set inside its using block and nulled
        /// in its finally block, and CancelConnection reads it.
        /// </summary>
        private CancellationTokenSource _cancelConneciton;
        private Version _version;
        private string _serverMessage;
        private string _serverAddress;
        private bool _isSharepoint;
        private RepositoryServerViewModel _selectedServer;
        private ObservableCollection<RepositoryServerViewModel> _recentServers;
        private RepositoryFolderItemViewModel _rootFolder;
        private ObservableCollection<ListItemViewModelBase> _rootContents;
        /// <summary>
        /// Backing field of IsConnecting.
        /// </summary>
        public bool _isConnecting;
        private RepositoryItemViewModelBase _selectedItem;
        private bool _isConnected;
        /// <summary>
        /// Filled from the server on each successful connect. CanAddTopFolder requires it together
        /// with Write access on the root folder.
        /// </summary>
        private bool _repositoryCanAddTopLevelFolder;
        private bool _canUseSharepoint;
        private bool _foldersOnly;
        private bool _autoConnect;

        #endregion

        public RepositoryViewModel(ApplicationContext ctx) : base(ctx)
        {
            // Enabled when an address is entered and no connection attempt is running. Because
            // DoConnectAsync disconnects when already connected, the same command serves as
            // Connect and Disconnect.
            Connect = new AsyncCommand(DoConnectAsync, _ => !string.IsNullOrEmpty(ServerAddress) && !IsConnecting);

            // Enabled only while the view model is neither connecting nor connected.
            LogOut = new AsyncCommand(DoLogOutAsync, _ => !IsConnecting && !IsConnected);

            // Closes the dialog with a true result, and only while SelectedItemIsValid accepts the
            // current selection.
            OK = new RelayCommand(_ =>
            {
                CloseAction(true);
            }, _ => SelectedItemIsValid());

            CancelConnect = new RelayCommand(_ => CancelConnection());

            // Without a license check, CanUseSharepoint keeps its default of false.
            if (Context.LicenseCheck != null)
            {
                CanUseSharepoint = !WhiteLabelController.IsLordanorBackend(Context.LicenseCheck.WhiteLabelType);
            }

            // Must run before the SelectedServer lookup below, which searches RecentServers.
            PopulateRecentServers();

            // Matches the last-used server by address ignoring case and by the same SharePoint
            // flag. A match copies its address and flag into ServerAddress and IsSharepoint
            // through the SelectedServer setter. With no match, SelectedServer stays null and both
            // fields stay unset.
            SelectedServer = RecentServers.FirstOrDefault(s => Context.Settings.WebServerAddress.ToLower() == s.ServerAddress.ToLower()
                && Context.Settings.WebServerIsSharepoint == s.IsSharepoint);

            // The item commands below take their CanExecute from the matching Can… method, so
            // their enabled state follows SelectedItem and its rights.
            Rename = new AsyncCommand(OnRenameAsync, i => CanRename());

            AddSubFolder = new AsyncCommand(OnAddSubFolderAsync, i => CanAddSubFolder());
            AddTopFolder = new AsyncCommand(OnAddTopFolderAsync, i => CanAddTopFolder());

            Cut = new AsyncCommand(OnCutAsync, i => CanCut());
            Copy = new AsyncCommand(OnCopyAsync, i => CanCopy());
            Paste = new AsyncCommand(OnPasteAsync, i => CanPaste());

            Delete = new AsyncCommand(OnDeleteAsync, i => CanDelete());
            Manage = new AsyncCommand(OnManageAsync, i => CanManage());
            Refresh = new AsyncCommand(OnRefreshAsync, _ => CanRefresh());
        }

        private void PopulateRecentServers()
        {
            // Replaces the whole collection instead of editing it, so the RecentServers setter
            // raises a change notification for the bound list.
            RecentServers = new ObservableCollection<RepositoryServerViewModel>(Context.Settings.WebServerHistory.Select(s => new RepositoryServerViewModel(Context)
            {
                ServerAddress = s.URL,
                IsSharepoint = s.IsSharePoint
            }));
        }

        /// <summary>
        /// Fetches one folder from the server and converts it into view models through
        /// PopulateFolder. Any failure is shown in a message box and returns an empty list, because
        /// the AddRange call never ran.
        /// </summary>
        internal async System.Threading.Tasks.Task<List<ListItemViewModelBase>> LoadFolder(ApplicationContext ctx, string folder, string server, bool isSharepoint, RepositoryItemTypes types, bool foldersOnly)
        {
            List<ListItemViewModelBase> dest = new List<ListItemViewModelBase>();

            try
            {
                var items = await ctx.Repository.GetFolderContentsAsync(types, server, isSharepoint, folder, false);

                //Build the initial folder tree...

                dest.AddRange(PopulateFolder(ctx, server, isSharepoint, items, types, foldersOnly));
            }
            catch (Exception ex)
            {
                // Post queues the message box on the captured synchronization context instead of
                // showing it on the thread that caught the exception.
                SynchronizationContext.Post(_ =>
                {
                    FormExtensions.MessageBox(ex, null);
                }, null);
            }

            return dest;
        }

        /// <summary>
        /// Adds subfolders first, then, unless foldersOnly, files. It recurses into every subfolder
        /// whose contents the server already sent, so one response can produce a tree several
        /// levels deep.
        /// </summary>
        private static List<ListItemViewModelBase> PopulateFolder(ApplicationContext ctx, string server, bool isSharepoint, RepositoryFolder folder, RepositoryItemTypes types, bool foldersOnly)
        {
            List<ListItemViewModelBase> dest = new List<ListItemViewModelBase>();

            foreach (RepositoryFolder sub in folder.SubFolders)
            {
                RepositoryFolderItemViewModel subfolder = new RepositoryFolderItemViewModel(ctx, server, isSharepoint, types, sub, foldersOnly);
                dest.Add(subfolder);

                // When the server already delivered this subfolder's contents, its children are
                // built now and it is marked loaded. Clear drops whatever the constructor placed
                // in Children, so entries are not doubled.
                if (sub.SubFoldersLoaded)
                {
                    subfolder.Children.Clear();
                    subfolder.ChildrenLoaded = true;
                    subfolder.Children.AddRange(PopulateFolder(ctx, server, isSharepoint, sub, types, foldersOnly));
                }
                else
                {
                    // Subfolders whose contents were not sent are flagged with
                    // AlwaysReloadChildren instead of getting children.
                    subfolder.AlwaysReloadChildren = true;
                }
            }

            // In folder-only mode, files are skipped entirely and only the folder hierarchy is
            // returned.
            if (!foldersOnly)
            {
                foreach (RepositoryFile file in folder.Files)
                {
                    // The view model type comes from the requested types, not from the file.
                    // Report and Template share a view model, and Messages passes the file's
                    // messages along. Any other value throws NotImplementedException after the
                    // subfolders were added, and LoadFolder catches it.
                    switch (types)
                    {
                        case RepositoryItemTypes.Report:
                        case RepositoryItemTypes.Template:
                            dest.Add(new RepositoryReportItemViewModel(ctx, file));
                            break;
                        case RepositoryItemTypes.Grid:
                            dest.Add(new RepositoryGridItemViewModel(ctx, file));
                            break;
                        case RepositoryItemTypes.Connection:
                            dest.Add(new RepositoryConnectionItemViewModel(ctx, server, isSharepoint, file));
                            break;
                        case RepositoryItemTypes.Powerpoint:
                            dest.Add(new RepositoryPowerpointItemViewModel(ctx, file));
                            break;
                        case RepositoryItemTypes.Widget:
                            dest.Add(new RepositoryWidgetItemViewModel(ctx, file));
                            break;
                        case RepositoryItemTypes.Schedule:
                            dest.Add(new RepositoryScheduleItemViewModel(ctx, file));
                            break;
                        case RepositoryItemTypes.Messages:
                            dest.Add(new RepositoryReportItemViewModel(ctx, file, file.Messages));
                            break;
                        default:
                            throw new NotImplementedException();
                    }

                }
            }

            return dest;
        }

        /// <summary>
        /// Returns true when no such file exists or the user confirms overwriting it. Returns false
        /// when it exists and the dialog yields false or null, since GetValueOrDefault turns null
        /// into false.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> CheckOverwriteAsync(string path, string name, string ext)
        {
            if (await _ctx.Repository.CheckFileExistsAsync(ServerAddress, IsSharepoint, path, name, ext))
            {
                if (!FormExtensions.MessageBox(string.Format(TextResources.GetString("publishConfirmReportOverwriteFormat"), name),
                    TextResources.GetString("publishConfirmReportOverwriteTitle"), true, MessageBoxImage.None).GetValueOrDefault())
                {
                    return false;
                }
            }

            return true;
        }

        #region Server Selector

        #region CancelConnect (command)
        public ICommand CancelConnect { get; set; }
        /// <summary>
        /// Cancelling sets IsConnecting to false at once so the UI unlocks. The running
        /// GetFolderContentsAsync call is not given the token, so DoConnectAsync finishes that call
        /// and then drops its result when it checks IsCancellationRequested.
        /// </summary>
        internal void CancelConnection()
        {
            if (_cancelConneciton != null)
            {
                _cancelConneciton.Cancel();
                IsConnecting = false; //This will free up the UI// 
            }
        }
        #endregion

        #region VersionMismatch
        /// <summary>
        /// Compares only major and minor numbers. For example, an application at 5.3.x against a
        /// server at 5.2.y is a mismatch, while a server at 5.3.z or 5.4 is not. This is never true
        /// for SharePoint or while disconnected.
        /// </summary>
        public bool IsVersionMismatch
        {
            get
            {
                if (IsConnected && !IsSharepoint)
                {
                    var myVer = TalmeVio.Reflection.Assembly.GetVersion();
                    var myDate = new Version(myVer.Major, myVer.Minor, 0, 0);
                    var webDate = new Version(WebVersion.Major, WebVersion.Minor, 0, 0);

                    if (webDate < myDate)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public Version WebVersion
        {
            get => _version;
            set
            {
                // IsVersionMismatch is derived from this value, so it is notified together with
                // it.
                if (_version != value)
                {
                    _version = value;
                    OnPropertyChanged(nameof(WebVersion));
                    OnPropertyChanged(nameof(IsVersionMismatch));
                }
            }
        }
        #endregion

        #region Web Server message
        public string ServerMessage
        {
            get => _serverMessage;
            set
            {
                // HasServerMessage is derived from this value, so both change notifications are
                // raised.
                if (ServerMessage != value)
                {
                    _serverMessage = value;
                    OnPropertyChanged(nameof(ServerMessage));
                    OnPropertyChanged(nameof(HasServerMessage));
                }
            }
        }

        public bool HasServerMessage
        {
            get => !string.IsNullOrEmpty(ServerMessage);
        }
        #endregion

        #region Approve Item

        /// <summary>
        /// Blocks the calling thread with Wait until the approval finishes. A failure therefore
        /// surfaces as an AggregateException from Wait.
        /// </summary>
        public void ApproveItem(string path)
        {
            _ctx.Repository.ApproveItemAsync(ServerAddress, path).Wait();
        }
        #endregion

        #region Log Out
        private async System.Threading.Tasks.Task DoLogOutAsync()
        {
            await _ctx.Repository.LogOutAsync();
        }
        #endregion

        #region Connect
        public async System.Threading.Tasks.Task DoConnectAsync()
        {
            await DoConnectAsync(false);
        }

        /// <summary>
        /// Works as a toggle. When already connected it only disconnects locally. Otherwise it
        /// loads the root and server details, and with throwExceptions set, failures propagate to
        /// the caller instead of showing a message box.
        /// </summary>
        public async System.Threading.Tasks.Task DoConnectAsync(bool throwExceptions)
        {
            // Disconnecting makes no server call. It clears the connected flag and the tree, and
            // returns before the try block, so the finally block below does not run on this path.
            if (IsConnected)
            {
                IsConnected = false;
                RootFolder = null;
                return;
            }

            IsConnected = false;

            try
            {
                // The token source lives only for this attempt. The using block disposes it, and
                // the finally block nulls the field so CancelConnection then does nothing.
                using (_cancelConneciton = new CancellationTokenSource())
                {
                    CancellationToken ct = _cancelConneciton.Token;

                    try
                    {
                        IsConnecting = true;
                        RootFolder = null;

                        // A null folder requests the root. ItemTypes selects which kinds of files
                        // the server includes.
                        var rootContents = await _ctx.Repository.GetFolderContentsAsync(ItemTypes, ServerAddress, IsSharepoint, null, false);

                        // A cancel during the fetch discards everything silently. No connection
                        // state is set, and the finally block still resets IsConnecting.
                        if (!ct.IsCancellationRequested)
                        {
                            WebVersion = await _ctx.Repository.GetVersionAsync(ServerAddress, IsSharepoint);
                            AppDirectory = await _ctx.Repository.GetAppDirAsync(ServerAddress, IsSharepoint);
                            // The message returned by the server is looked up through
                            // TextResources.GetString before display.
                            ServerMessage = TextResources.GetString(await _ctx.Repository.GetServerMessageAsync(ServerAddress, IsSharepoint));

                            _repositoryCanAddTopLevelFolder = await _ctx.Repository.CanAddTopLevelFolderAsync(ServerAddress);

                            // Setting RootFolder raises RootContents as well. The next steps then
                            // replace the root's children with the PopulateFolder output, so
                            // subfolders whose contents were sent come out already filled.
                            RootFolder = new RepositoryFolderItemViewModel(_ctx, ServerAddress, IsSharepoint, ItemTypes, rootContents, FoldersOnly);

                            var safeRootContents = PopulateFolder(_ctx, ServerAddress, IsSharepoint, rootContents, ItemTypes, FoldersOnly);

                            RootContents.Clear();
                            RootContents.AddRange(safeRootContents);

                            // The history check ignores case. The RecentServers lookups below
                            // compare exactly, so an entry differing only in case gives a null
                            // SelectedServer, which the setter ignores.
                            if (!Context.Settings.WebServerHistory.Any(rs => string.Equals(rs.URL, ServerAddress, StringComparison.CurrentCultureIgnoreCase)))
                            {
                                // The local copy keeps the lookup lambda independent of
                                // ServerAddress, which the SelectedServer setter writes.
                                var adding = ServerAddress;

                                Context.Settings.WebServerHistory.Add(ServerAddress, IsSharepoint);
                                Context.Settings.SaveSettings();

                                PopulateRecentServers();

                                SelectedServer = RecentServers.FirstOrDefault(rs => rs.ServerAddress == adding);
                            }
                            else
                            {
                                SelectedServer = RecentServers.FirstOrDefault(rs => rs.ServerAddress == ServerAddress);
                            }

                            // Records the last-used server, which the constructor looks up next
                            // time. No SaveSettings call follows these assignments here.
                            Context.Settings.WebServerAddress = ServerAddress;
                            Context.Settings.WebServerIsSharepoint = IsSharepoint;

                            IsConnected = true;

                            OnPropertyChanged(nameof(CanAddTopFolder));
                        }
                    }
                    catch (System.Threading.Tasks.TaskCanceledException)
                    {
                    }
                    catch (Exception e)
                    {
                        // The bare throw keeps the original stack trace, and the finally block
                        // still resets the connection state.
                        if (throwExceptions)
                        {
                            throw;
                        }

                        // Errors that arrive after a cancel are swallowed, so a cancelled attempt
                        // shows no message box.
                        if (!ct.IsCancellationRequested)
                        {
                            SynchronizationContext.Post(_ =>
                            {
                                FormExtensions.MessageBox(e, null);
                            }, null);
                        }
                    }
                }
            }
            finally
            {
                // Runs for every path that entered the try block. InvalidateRequerySuggested makes
                // WPF re-query CanExecute, so Connect and the other buttons update their enabled
                // state.
                IsConnecting = false;
                _cancelConneciton = null;
                CommandManager.InvalidateRequerySuggested();
            }

        }
        #endregion

        #region Server address
        public string ServerAddress
        {
            get => _serverAddress;
            set
            {
                if (_serverAddress != value)
                {
                    _serverAddress = value;
                    OnPropertyChanged(nameof(ServerAddress));
                }
            }
        }
        #endregion

        #region Is SharePoint
        public bool IsSharepoint
        {
            get => _isSharepoint;
            set
            {
                if (_isSharepoint != value)
                {
                    _isSharepoint = value;
                    OnPropertyChanged(nameof(IsSharepoint));
                }
            }
        }
        #endregion

        #region Selected Server
        /// <summary>
        /// Choosing a server copies its address and SharePoint flag into the editable fields.
        /// Setting null keeps whatever address and flag were there before.
        /// </summary>
        public RepositoryServerViewModel SelectedServer
        {
            get => _selectedServer;
            set
            {
                if (_selectedServer != value)
                {
                    _selectedServer = value;
                    OnPropertyChanged(nameof(SelectedServer));

                    if (value != null)
                    {
                        ServerAddress = _selectedServer.ServerAddress;
                        IsSharepoint = _selectedServer.IsSharepoint;
                    }
                }
            }
        }
        #endregion

        #region Recent Servers
        public ObservableCollection<RepositoryServerViewModel> RecentServers
        {
            get => _recentServers;
            set
            {
                if (_recentServers != value)
                {
                    _recentServers = value;
                    OnPropertyChanged(nameof(RecentServers));
                }
            }
        }
        #endregion

        #region RootFolder
        /// <summary>
        /// RootContents is read through RootFolder, so a new root also raises RootContents.
        /// </summary>
        public RepositoryFolderItemViewModel RootFolder
        {
            get => _rootFolder;
            set
            {
                if (_rootFolder != value)
                {
                    _rootFolder = value;
                    OnPropertyChanged(nameof(RootFolder));
                    OnPropertyChanged(nameof(RootContents));
                }
            }
        }
        #endregion

        #region Children
        /// <summary>
        /// Null whenever no root folder is loaded. GetAllItems starts from this collection when
        /// given no start.
        /// </summary>
        public ObservableCollection<ListItemViewModelBase> RootContents
        {
            get => RootFolder?.Children;
        }
        #endregion

        #region IsConnecting
        public bool IsConnecting
        {
            get => _isConnecting;
            set
            {
                if (_isConnecting != value)
                {
                    _isConnecting = value;
                    OnPropertyChanged(nameof(IsConnecting));
                }
            }
        }
        #endregion

        #region Commands
        #region Connect
        public ICommand Connect { get; private set; }
        #endregion
        #region LogOut
        public ICommand LogOut { get; private set; }
        #endregion
        #endregion

        #endregion
        #region Item Selector

        #region Item types
        /// <summary>
        /// Has to be set before connecting. It is passed to the server fetch and to PopulateFolder,
        /// and SelectedItemIsValid checks against it.
        /// </summary>
        public RepositoryItemTypes ItemTypes { get; set; }
        #endregion

        #region SelectedItemIsValid
        /// <summary>
        /// Accepts a folder in folder-only mode, or an item whose view model matches ItemTypes.
        /// With ItemTypes Report and a report item selected, it returns true. Template, Connection,
        /// Schedule and Messages return true only through the folder-only case, even though
        /// templates use the report view model.
        /// </summary>
        private bool SelectedItemIsValid()
        {
            if (SelectedItem != null)
            {
                if (FoldersOnly && SelectedItem is RepositoryFolderItemViewModel)
                {
                    return true;
                }

                if (ItemTypes == RepositoryItemTypes.Grid && SelectedItem is RepositoryGridItemViewModel)
                {
                    return true;
                }

                if (ItemTypes == RepositoryItemTypes.Report && SelectedItem is RepositoryReportItemViewModel)
                {
                    return true;
                }

                if (ItemTypes == RepositoryItemTypes.Powerpoint && SelectedItem is RepositoryPowerpointItemViewModel)
                {
                    return true;
                }

                if (ItemTypes == RepositoryItemTypes.Widget && SelectedItem is RepositoryWidgetItemViewModel)
                {
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region SelectItemXml

        /// <summary>
        /// Blocks on Result until the server returns the selected item's published file. Returns
        /// null when nothing is selected.
        /// </summary>
        public string SelectItemXml
        {
            get
            {
                RepositoryItemViewModelBase curItem = SelectedItem;
                if (curItem != null)
                {
                    return _ctx.Repository.GetPublishFileAsync(_serverAddress, _isSharepoint, curItem.Path).Result;
                }
                return null;
            }
        }

        #endregion

        #region SelectedItem

        public RepositoryItemViewModelBase SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (_selectedItem != value)
                {
                    _selectedItem = value;
                    OnPropertyChanged(nameof(SelectedItem));
                }
            }
        }
        #endregion
        #endregion

        #region Folder Functions

        #region Connect Button
        /// <summary>
        /// The connect button label flips between the Disconnect and Connect resources as
        /// IsConnected changes.
        /// </summary>
        public string ConnectText
        {
            get => IsConnected ? TextResources.GetString("Disconnect") : TextResources.GetString("Connect");
        }

        /// <summary>
        /// ConnectText and IsVersionMismatch depend on this flag, so the setter notifies them too.
        /// </summary>
        public bool IsConnected
        {
            get => _isConnected;

            set
            {
                if (_isConnected != value)
                {
                    _isConnected = value;
                    OnPropertyChanged(nameof(IsConnected));
                    OnPropertyChanged(nameof(ConnectText));
                    OnPropertyChanged(nameof(IsVersionMismatch));
                }
            }
        }
        #endregion
        #region Add Sub folder
        public ICommand AddSubFolder { get; set; }
        public bool CanAddSubFolder()
        {
            // Needs Write access on a selected folder. Personal folders are allowed here, unlike
            // Delete and Rename.
            return CanPerformAction(RepositoryController.RepositoryAction.Write, false) && SelectedItem is RepositoryFolderItemViewModel;
        }
        private async System.Threading.Tasks.Task OnAddSubFolderAsync(object data)
        {
            await CreateFolderAsync(SelectedItem as RepositoryFolderItemViewModel, data);
        }

        /// <summary>
        /// A string command parameter is used as the name directly. Otherwise the user is prompted.
        /// Only a null prompt result skips the call, and the name is trimmed before it is sent.
        /// </summary>
        private async System.Threading.Tasks.Task CreateFolderAsync(RepositoryFolderItemViewModel parent, object data)
        {
            var name = "";

            if (data != null && data is string)
            {
                name = data.ToString();
            }
            else
            {
                name = FormExtensions.ShowPrompt("Folder Name", null);
            }

            if (name != null)
            {
                await _ctx.Repository.AddSubDirectoryAsync(ServerAddress, IsSharepoint, parent.Path, name.Trim());
                // Clearing ChildrenLoaded makes LoadChildrenAsync fetch again instead of keeping
                // the old list.
                parent.ChildrenLoaded = false;
                await parent.LoadChildrenAsync();
            }
        }
        #endregion
        #region Add Top folder
        public ICommand AddTopFolder { get; set; }

        /// <summary>
        /// Depends on the root folder rather than the selection. It needs both Write on the root's
        /// access right and the server's top-level permission stored at connect.
        /// </summary>
        public bool CanAddTopFolder()
        {
            return RepositoryController.CanPerformAction(RootFolder?.AccessRight, RepositoryController.RepositoryAction.Write)
                && _repositoryCanAddTopLevelFolder;
        }

        private async System.Threading.Tasks.Task OnAddTopFolderAsync(object data)
        {
            await CreateFolderAsync(RootFolder, data);
        }

        #endregion
        #region Cut
        public ICommand Cut { get; set; }
        public bool CanCut()
        {
            // Needs Write access and rejects folders. OnCutAsync itself also picks only report
            // items.
            return CanPerformAction(RepositoryController.RepositoryAction.Write, false) &&
                   !(SelectedItem is RepositoryFolderItemViewModel);
        }

        #endregion
        #region Copy
        public ICommand Copy { get; set; }
        public bool CanCopy()
        {
            // Checks no rights. Any non-folder selection passes, and so does no selection at all.
            return !(SelectedItem is RepositoryFolderItemViewModel);
        }

        #endregion

        /// <summary>
        /// Walks the tree depth-first and yields each item before its descendants. Without a start
        /// collection it begins at RootContents.
        /// </summary>
        IEnumerable<RepositoryItemViewModelBase> GetAllItems(ObservableCollection<ListItemViewModelBase> start = null)
        {
            foreach (var entry in (start ?? RootContents).OfType<RepositoryItemViewModelBase>())
            {
                yield return entry;

                foreach (var child in GetAllItems(entry.Children))
                {
                    yield return child;
                }
            }
        }

        /// <summary>
        /// Shared clipboard of cut or copied items. Every fill clears it first, so all entries are
        /// in the same mode.
        /// </summary>
        private List<RepositoryItemViewModelBase> _cutCopyItems = new List<RepositoryItemViewModelBase>();

        /// <summary>
        /// Puts one item on the clipboard as cut. Unlike OnCutAsync, it accepts any item, folders
        /// included.
        /// </summary>
        public void SetCutItem(RepositoryItemViewModelBase item)
        {
            ClearCutCopyItems();
            item.IsCut = true;
            _cutCopyItems.Add(item);
        }

        public void SetCopyItem(RepositoryItemViewModelBase item)
        {
            ClearCutCopyItems();
            item.IsCopy = true;
            _cutCopyItems.Add(item);
        }

        private System.Threading.Tasks.Task OnCutAsync()
        {
            ClearCutCopyItems();

            // Uses the IsSelected flags across the whole tree, not SelectedItem, so several items
            // can be cut at once. Only report view models with Write access are taken.
            foreach ( RepositoryItemViewModelBase entry in GetAllItems())
            {
                if (entry.IsSelected && entry is RepositoryReportItemViewModel &&
                    CanPerformAction(RepositoryController.RepositoryAction.Write, false, entry))
                {
                    entry.IsCut = true;

                    _cutCopyItems.Add(entry);
                }
            }

            return System.Threading.Tasks.Task.CompletedTask;
        }

        private System.Threading.Tasks.Task OnCopyAsync()
        {
            ClearCutCopyItems();

            // Same selection walk as cut, but without a rights check, since copying leaves the
            // source in place.
            foreach (RepositoryItemViewModelBase entry in GetAllItems())
            {
                if (entry.IsSelected && entry is RepositoryReportItemViewModel)
                {
                    entry.IsCopy = true;

                    _cutCopyItems.Add(entry);
                }
            }

            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Resets both flags on every held item, so their cut or copy markers clear before the list
        /// is emptied.
        /// </summary>
        private void ClearCutCopyItems()
        {
            foreach (RepositoryItemViewModelBase entry in _cutCopyItems)
            {
                entry.IsCut = entry.IsCopy = false;
            }

            _cutCopyItems.Clear();
        }

        #region Paste

        public ICommand Paste { get; set; }

        public bool CanPaste()
        {
            return _cutCopyItems.Count > 0;
        }

        private async System.Threading.Tasks.Task OnPasteAsync()
        {
            if (!_cutCopyItems.Any())
            {
                return;
            }

            // The target is the selected folder. Otherwise it is the folder that RootFolder.Find
            // returns as containing the selected item, and otherwise the root.
            RepositoryFolderItemViewModel destFolder = SelectedItem as RepositoryFolderItemViewModel;

            if (destFolder == null)
            {
                destFolder = (RepositoryFolderItemViewModel)(RootFolder.Find(f => f.Children.Contains(SelectedItem)) ?? RootFolder);
            }

            // The mode can be read from the first item because all items are in the same mode.
            bool isCopy = _cutCopyItems.First().IsCopy;

            string messageText = isCopy ? "CopyReports" : "MoveReports";
            string itemInfo = _cutCopyItems.Count.ToString();

            // With one item, the prompt names it. With several, it shows their count: copying
            // three reports uses the CopyReports resource with "3".
            if (_cutCopyItems.Count == 1)
            {
                var source = _cutCopyItems.First() as RepositoryFolderItemViewModel;

                if (source != null)
                {
                    messageText = isCopy ? "CopyFolder" : "MoveFolder";

                    // Pasting a folder into a folder that Find locates inside it by matching path
                    // throws with the repoPasteChild message before the user is asked.
                    var deep = source.Find(subfolder => subfolder.Path == destFolder.Path);

                    if (deep != null)
                    {
                        throw new Exception(this.GetString("repoPasteChild"));
                    }
                }
                else
                {
                    messageText = isCopy ? "CopyReport" : "MoveReport";
                }

                itemInfo = _cutCopyItems.First().Name;
            }

            // The resource format receives the destination name first, then the item name or
            // count.
            string promptString = string.Format(TextResources.GetString(messageText), destFolder.Name, itemInfo);

            var result = FormExtensions.MessageBox(promptString,
                    null, true, MessageBoxImage.None);

            // Declining or closing the dialog changes nothing, and the clipboard keeps its items.
            if (result.GetValueOrDefault())
            {
                foreach (RepositoryItemViewModelBase sourceItem in _cutCopyItems)
                {
                    // Cut items are moved on the server and removed from their old parent locally.
                    // Copied items stay where they are.
                    if (sourceItem.IsCut)
                    {
                        if (sourceItem is RepositoryFolderItemViewModel)
                        {
                            await _ctx.Repository.MoveFolderAsync(ServerAddress, IsSharepoint, sourceItem.Path, destFolder.Path);
                        }
                        else
                        {
                            await _ctx.Repository.MoveReportAsync(ServerAddress, IsSharepoint, sourceItem.Path, destFolder.Path);
                        }

                        // The old parent is searched in the tree before the destination is
                        // reloaded.
                        RepositoryFolderItemViewModel source = (RepositoryFolderItemViewModel)RootFolder.Find(f => f.Children.Contains(sourceItem));

                        if (source != null)
                        {
                            source.Children.Remove(sourceItem);
                        }

                        sourceItem.IsCut = false;
                    }
                    else if (sourceItem.IsCopy)
                    {
                        if (sourceItem is RepositoryFolderItemViewModel)
                        {
                            await _ctx.Repository.CopyFolderAsync(ServerAddress, IsSharepoint, sourceItem.Path, destFolder.Path);
                        }
                        else
                        {
                            await _ctx.Repository.CopyReportAsync(ServerAddress, IsSharepoint, sourceItem.Path, destFolder.Path);
                        }

                        sourceItem.IsCopy = false;
                    }
                }

                // Flags were reset item by item above, so a plain Clear is enough before the
                // destination refetches its children.
                _cutCopyItems.Clear();
                destFolder.ChildrenLoaded = false;
                await destFolder.LoadChildrenAsync();
            }
        }
        #endregion
        #region Delete

        public ICommand Delete { get; set; }

        public bool CanDelete()
        {
            // Needs Write access and refuses personal folders.
            return CanPerformAction(RepositoryController.RepositoryAction.Write, true);
        }

        private async System.Threading.Tasks.Task OnDeleteAsync()
        {
            var result = FormExtensions.MessageBox(string.Format(TextResources.GetString("deleteRepositoryCheck"),
                SelectedItem.Name), null, true, MessageBoxImage.None);

            if (result.GetValueOrDefault())
            {
                // Schedules are deleted by their Guid through a separate call, and all other items
                // by path.
                if (ItemTypes == RepositoryItemTypes.Schedule && SelectedItem is RepositoryScheduleItemViewModel)
                {
                    await _ctx.Repository.DeleteScheduleAsync(ServerAddress, ((RepositoryScheduleItemViewModel)SelectedItem).Guid);
                }
                else
                {
                    await _ctx.Repository.DeleteItemAsync(ServerAddress, IsSharepoint, SelectedItem.Path, SelectedItem is RepositoryFolderItemViewModel);
                }

                // The parent of the deleted item, or the root, is found in the current tree and
                // reloaded from the server.
                RepositoryItemViewModelBase adding = RootFolder.Find(f => f.Children.Contains(SelectedItem)) ?? RootFolder;

                adding.ChildrenLoaded = false;
                await adding.LoadChildrenAsync();
            }
        }
        #endregion
        #region Refresh
        public ICommand Refresh { get; set; }

        public bool CanRefresh()
        {
            // Needs a connection and a loaded root, since OnRefreshAsync reloads RootFolder.
            return IsConnected && RootFolder != null;
        }
        public async System.Threading.Tasks.Task OnRefreshAsync()
        {
            RootFolder.ChildrenLoaded = false;
            await RootFolder.LoadChildrenAsync();
        }

        /// <summary>
        /// Declared async void, so callers get control back before the reload finishes and cannot
        /// await it. It acts only when the selection is a folder.
        /// </summary>
        public async void RefreshFolder()
        {
            if (SelectedItem != null)
            {
                var curFolder = SelectedItem as RepositoryFolderItemViewModel;

                if (curFolder != null)
                {
                    curFolder.ChildrenLoaded = false;
                    await curFolder.LoadChildrenAsync();
                }
            }
        }
        #endregion
        #region Manage
        public ICommand Manage { get; set; }

        public bool CanManage()
        {
            // Needs Administer access and refuses personal folders.
            return CanPerformAction(RepositoryController.RepositoryAction.Administer, true);
        }

        internal System.Threading.Tasks.Task OnManageAsync()
        {
            // The dialog is configured with the server, the item's path and whether the item is a
            // folder.
            FormExtensions.ShowDialog<IManageRepositoryItem>((f) =>
            {
                f.SetupForm(ServerAddress, SelectedItem.Path, SelectedItem is RepositoryFolderItemViewModel);
            });

            return System.Threading.Tasks.Task.CompletedTask;
        }
        #endregion
        #region Rename
        public ICommand Rename { get; set; }

        /// <summary>
        /// Set from the server during each successful connect.
        /// </summary>
        public string AppDirectory { get; private set; }

        /// <summary>
        /// Schedules can never be renamed. Any other item needs Write access and must not be a
        /// personal folder.
        /// </summary>
        public bool CanRename()
        {
            if (SelectedItem is RepositoryScheduleItemViewModel)
            {
                return false;
            }

            return CanPerformAction(RepositoryController.RepositoryAction.Write, true);
        }

        private async System.Threading.Tasks.Task OnRenameAsync(object data)
        {
            var newname = "";

            if (data != null && data is string)
            {
                newname = data.ToString();
            }
            else
            {
                newname = FormExtensions.ShowPrompt("Rename", SelectedItem.Name);
            }

            // A null or empty name skips the rename. Unlike folder creation, the name is not
            // trimmed.
            if (!string.IsNullOrEmpty(newname))
            {
                if (!(SelectedItem is RepositoryScheduleItemViewModel))
                {
                    // The server returns the new path, and the view model is updated in place
                    // without reloading its folder.
                    string newpath = await _ctx.Repository.RenameItemAsync(ServerAddress, IsSharepoint, SelectedItem.Path, newname, SelectedItem is RepositoryFolderItemViewModel);

                    SelectedItem.Name = newname;
                    SelectedItem.Path = newpath;
                }
            }

        }
        #endregion
        #endregion

        #region Public Bindings
        /// <summary>
        /// Set in the constructor from the license check's white-label type.
        /// </summary>
        public bool CanUseSharepoint
        {
            get => _canUseSharepoint;
            set
            {
                if (CanUseSharepoint != value)
                {
                    _canUseSharepoint = value;
                    OnPropertyChanged(nameof(CanUseSharepoint));
                }
            }
        }
        #endregion

        #region Bindable Options
        /// <summary>
        /// Should be set before connecting. It controls whether PopulateFolder includes files and
        /// lets SelectedItemIsValid accept folders.
        /// </summary>
        public bool FoldersOnly
        {
            get => _foldersOnly;
            set
            {
                if (FoldersOnly != value)
                {
                    _foldersOnly = value;
                    OnPropertyChanged(nameof(FoldersOnly));
                }
            }
        }
        #endregion

        #region Validation

        /// <summary>
        /// Checks the given item, or the selection when none is given, and returns false when
        /// neither exists. Personal folders can be excluded, and the item's access right is then
        /// mapped to the action by RepositoryController.
        /// </summary>
        public bool CanPerformAction(RepositoryController.RepositoryAction action, bool disallowOnPersonalFolder = false, RepositoryItemViewModelBase item = null)
        {
            RepositoryItemViewModelBase theItem = item ?? SelectedItem;

            if (theItem == null)
            {
                return false;
            }

            if (disallowOnPersonalFolder && theItem is RepositoryFolderItemViewModel)
            {
                if (((RepositoryFolderItemViewModel)theItem).IsPersonalFolder)
                {
                    return false;
                }
            }

            return RepositoryController.CanPerformAction(theItem.AccessRight, action);
        }
        #endregion

        #region Legacy

        /// <summary>
        /// Another name for IsSharepoint: reading and writing go through the same property.
        /// </summary>
        public bool LimitTenants
        {
            get => IsSharepoint;
            set => IsSharepoint = value;
        }

        #endregion

        public bool AutoConnect
        {
            get => _autoConnect;
            set => this.CompareAndUpdate(ref _autoConnect, value);
        }

        #region AllowDisconnect

        /// <summary>
        /// Starts as true until SetConfig or a binding changes it.
        /// </summary>
        private bool _allowDisconnect = true;

        public bool AllowDisconnect
        {
            get => _allowDisconnect;
            set => this.CompareAndUpdate(ref _allowDisconnect, value);
        }

        #endregion

        /// <summary>
        /// Bundles the two options that SetConfig copies onto the view model.
        /// </summary>
        public class Configuration
        {
            public bool AutoConnect { get; set; }

            public bool AllowDisconnect { get; set; }
        }

        /// <summary>
        /// Throws on null and otherwise copies both options through their setters, which handle the
        /// change notification.
        /// </summary>
        public void SetConfig(Configuration config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            AutoConnect = config.AutoConnect;
            AllowDisconnect = config.AllowDisconnect;
        }
    }
}

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// One server of the repository's recent-server list: its address and whether it is a
    /// SharePoint site.
    /// </summary>
    public class RepositoryServerViewModel : ViewModelBase
    {
        private string _serverAddress;
        private bool _isSharepoint;

        public RepositoryServerViewModel(ApplicationContext ctx) : base(ctx)
        {
        }

        public string ServerAddress
        {
            get => _serverAddress;
            set
            {
                if (_serverAddress != value)
                {
                    _serverAddress = value;
                    OnPropertyChanged(nameof(ServerAddress));
                }
            }
        }

        public bool IsSharepoint
        {
            get => _isSharepoint;
            set
            {
                if (_isSharepoint != value)
                {
                    _isSharepoint = value;
                    OnPropertyChanged(nameof(IsSharepoint));
                }
            }
        }

        /// <summary>
        /// Returns the address, so a bound list without a template shows each server by its
        /// address.
        /// </summary>
        public override string ToString() => ServerAddress;
    }
}
