/*
 * Drives a report publishing dialog and the repository tree it browses. ReportPublisherViewModel
 * owns a RepositoryViewModel and listens to its IsConnected and SelectedItem changes to refresh
 * derived properties. Its commands clear the last result and raise publish, preview or
 * format-update events for other code to handle; after a publish it reloads the folder that holds
 * the selection. The item classes wrap repository files and folders as tree items. Folders load
 * their children through a new RepositoryViewModel and can search their loaded subtree, connection
 * items fetch and cache published connection details per path, and report items can carry message
 * children.
 */
using GemBox.Presentation;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using TalmeVio.Controller;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Repository;
using TalmeVio.Resources;
using TalmeVio.Model.PublishedFiles;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace TalmeVio.ViewModel
{
    public class ReportPublisherViewModel : ViewModelBase
    {
        /// <summary>
        /// The extension of the published file: a SharePoint link on SharePoint, else a workbook.
        /// </summary>
        public static string GetFileExtension(bool isSharepoint)
        {
            return FileFormat.GetFileExtension(isSharepoint ? FileFormats.SharepointLink : FileFormats.Workbook);
        }

        public override string HelpUrl
        {
            get
            {
                return "https://help.example/web-publishing";
            }
        }

        private bool _displayAfter = false;
        private bool _showLastResult;
        private string _lastResult;

        /// <summary>
        /// OK and Cancel are hidden. Each command's can-execute check reads live state: every
        /// command needs a connection, preview also needs CanViewReport, and publish also needs a
        /// selected item that is not read-only.
        /// </summary>
        public ReportPublisherViewModel(ApplicationContext ctx)
          : base(ctx)
        {
            IsOkVisible = false;
            IsCancelVisible = false;

            this.Repository = new RepositoryViewModel(ctx);
            // This subscription keeps IsConnected, CanViewReport, Path, FolderPath, Name and
            // Description in step with the repository.
            this.Repository.PropertyChanged += Repository_PropertyChanged;
            this.UpdateFormats = new AsyncCommand(this.OnUpdateFormatsAsync, _ => IsConnected);
            this.Preview = new AsyncCommand(this.OnPreviewAsync, _ => IsConnected && CanViewReport);
            this.Publish = new AsyncCommand(this.OnPublishAsync, _ => IsConnected && Repository.SelectedItem != null && !Repository.SelectedItem.IsReadOnly);
        }

        public event EventHandler PublishReport;
        public event EventHandler PreviewReport;
        public event EventHandler UpdateFormatsheet;

        /// <summary>
        /// The publishing itself is done by PublishReport handlers, which run before the reload.
        /// The result is cleared first so those handlers can set LastResult and LastResultSuccess.
        /// </summary>
        private async Task OnPublishAsync()
        {
            LastResult = "";
            LastResultSuccess = false;
            PublishReport?.Invoke(this, EventArgs.Empty);

            // refresh selected item
            RepositoryFolderItemViewModel parent = this.Repository.SelectedItem as RepositoryFolderItemViewModel ?? this.Repository.RootFolder.Find(f => f.Children.Contains(this.Repository.SelectedItem)) as RepositoryFolderItemViewModel;

            if (parent != null)
            {
                // ChildrenLoaded is cleared before the reload so the folder's current children
                // count as stale.
                parent.ChildrenLoaded = false;
                await parent.LoadChildrenAsync();
            }
        }

        /// <summary>
        /// Unlike publish, preview and format update finish at once and return a completed task,
        /// with no reload.
        /// </summary>
        private Task OnPreviewAsync()
        {
            LastResult = "";
            PreviewReport?.Invoke(this, EventArgs.Empty);

            return Task.CompletedTask;
        }

        private Task OnUpdateFormatsAsync()
        {
            LastResult = "";
            UpdateFormatsheet?.Invoke(this, EventArgs.Empty);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Name and Description are copied only when a report is selected, so selecting a folder
        /// keeps the earlier values. Path and FolderPath are re-notified on every selection change.
        /// </summary>
        private void Repository_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsConnected")
            {
                OnPropertyChanged(nameof(IsConnected));
                OnPropertyChanged(nameof(CanViewReport));
            }
            if (e.PropertyName == "SelectedItem")
            {
                if (this.Repository?.SelectedItem is RepositoryReportItemViewModel)
                {
                    this.Name = this.Repository.SelectedItem.Name;
                    this.Description = ((RepositoryReportItemViewModel)Repository?.SelectedItem).Description;
                }
                OnPropertyChanged(nameof(Path));
                OnPropertyChanged(nameof(FolderPath));
            }
        }

        /// <summary>
        /// Depends only on the white-label type of the current license.
        /// </summary>
        public bool IsLordanorBackend { get { return WhiteLabelController.IsLordanorBackend(_ctx.LicenseCheck.WhiteLabelType); } }

        public bool CanViewReportAfterPublish { get { return CanViewReport; } }

        /// <summary>
        /// Viewing is allowed on the IsLordanorBackend backend, or whenever the repository is not
        /// flagged IsSharepoint.
        /// </summary>
        public bool CanViewReport { get { return IsLordanorBackend || !Repository.IsSharepoint; } } 

        public bool DisplayAfter
        {
            get
            {
                return _displayAfter;
            }
            set
            {
                if (_displayAfter != value)
                {
                    _displayAfter = value;
                    OnPropertyChanged(nameof(DisplayAfter));
                }
            }
        }

        public bool ShowLastResult
        {
            get
            {
                return _showLastResult;
            }
            set
            {
                if (_showLastResult != value)
                {
                    _showLastResult = value;
                    OnPropertyChanged(nameof(ShowLastResult));
                }
            }
        }

        public string LastResult
        {
            get
            {
                return _lastResult;
            }
            set
            {
                if (_lastResult != value)
                {
                    _lastResult = value;
                    OnPropertyChanged(nameof(LastResult));
                    // A non-empty result is shown, while "" or null hides it. Because each command
                    // first sets "", a handler that reports the same text as last time still
                    // raises a change notification.
                    ShowLastResult = !string.IsNullOrEmpty(value);
                }
            }
        }

        /// <summary>
        /// Raises no change notification of its own.
        /// </summary>
        public bool LastResultSuccess { get; set; }

        public string Path
        {
            get
            {
                return Repository?.SelectedItem?.Path;
            }
        }

        public string FolderPath
        {
            get
            {
                // Uses the same folder rule as the refresh after publishing. Selecting a folder
                // gives its own path, and selecting a report gives the path of the loaded folder
                // that contains it. The result is null when there is no repository, no selection
                // or no containing folder.
                return (Repository?.SelectedItem as RepositoryFolderItemViewModel ?? Repository?.RootFolder?.Find(f => f.Children.Contains(Repository?.SelectedItem)) as RepositoryFolderItemViewModel)?.Path;
            }
        }

        private string _description;

        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                if (_description != value)
                {
                    _description = value;
                    OnPropertyChanged(nameof(Description));
                }
            }
        }

        private string _name;

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        public RepositoryViewModel Repository { get; private set; }

        public bool IsConnected
        {
            get
            {
                return Repository.IsConnected;
            }
        }

        public ICommand UpdateFormats { get; set; }
        public ICommand Publish { get; set; }
        public ICommand Preview { get; set; }
    }

    /// <summary>
    /// A published connection entry whose details are fetched on first use and cached against the
    /// path they were fetched for.
    /// </summary>
    public class RepositoryConnectionItemViewModel : RepositoryItemViewModelBase
    {
        private string _retrievedPath;
        private string _server;
        private bool _isSharepoint;
        private ObservableCollection<Tuple<string, string>> _connectionDetails;
        private PublishedConnection _publishedConnection;

        public RepositoryConnectionItemViewModel(ApplicationContext ctx, string server, bool isSharepoint, RepositoryFile file) : base(ctx, file)
        {
            _retrievedPath = null;
            _isSharepoint = isSharepoint;
            _server = server;
        }

        public string Server
        {
            get
            {
                return _server;
            }
        }

        public bool IsSharepoint
        {
            get
            {
                return _isSharepoint;
            }
        }

        public ObservableCollection<Tuple<string, string>> ConnectionDetails
        {
            get
            {
                // If Path has changed since the last fetch, the cached detail rows are dropped and
                // rebuilt.
                if (_retrievedPath != Path)
                {
                    _connectionDetails = null;
                }

                if (_connectionDetails == null)
                {
                    // Do some work to turn the object into a bunch of key value bits
                    _connectionDetails = new ObservableCollection<Tuple<string, string>>();

                    // Reading PublishedConnection here can trigger the fetch. Each row pairs a
                    // localized label from GetString with a value.
                    _connectionDetails.Add(new Tuple<string, string>(this.GetString("Server"), this.PublishedConnection.Connection.Server.Value));
                    _connectionDetails.Add(new Tuple<string, string>(this.GetString("Database"), this.PublishedConnection.Connection.Database.Value));
                    _connectionDetails.Add(new Tuple<string, string>(this.GetString("Cube"), this.PublishedConnection.Connection.Cube.Value));
                    _connectionDetails.Add(new Tuple<string, string>(this.GetString("Description"), PublishedConnection.PublicationInfo.Description));

                    // A calculation count row is added only when there is at least one
                    // calculation; otherwise the list has four rows.
                    if (this.PublishedConnection.Calculations != null && this.PublishedConnection.Calculations.Count > 0)
                    {
                        _connectionDetails.Add(new Tuple<string, string>(this.GetString("Calculations"), this.PublishedConnection.Calculations.Count.ToString()));
                    }
                }

                return _connectionDetails;
            }
        }

        internal PublishedConnection PublishedConnection
        {
            get
            {
                // Fetches again when nothing is cached or Path has changed. With an empty Path
                // nothing is fetched, and the earlier value, possibly null, is returned.
                if (_publishedConnection == null || _retrievedPath != Path)
                {
                    if (!string.IsNullOrEmpty(Path))
                    {
                        _retrievedPath = Path;
                        // The getter waits on the asynchronous fetch so it can return the
                        // connection directly.
                        _publishedConnection = _ctx.Repository.GetPublishedConnectionAsync(this._server, _isSharepoint, this.Path).Result;
                    }
                }

                return _publishedConnection;
            }
        }
    }

    public class RepositoryFolderItemViewModel : RepositoryItemViewModelBase
    {
        private string _server;
        private bool _isSharepoint;
        private bool _subfoldersloaded;
        private RepositoryFolder _folder;

        public RepositoryFolderItemViewModel(ApplicationContext ctx, string server, bool isSharepoint, RepositoryItemTypes types, RepositoryFolder folder, bool foldersOnly) : base(ctx, folder, true)
        {
            _folder = folder;
            _subfoldersloaded = folder.SubFoldersLoaded;
            _server = server;
            _isSharepoint = isSharepoint;
            this.ItemTypes = types;
            this.FoldersOnly = foldersOnly;
        }

        public bool IsPersonalFolder
        {
            get
            {
                return _folder.IsPersonalFolder;
            }
        }

        /// <summary>
        /// A new RepositoryViewModel fetches this folder's path with the same server, flag, item
        /// types and folders-only setting, and the getter waits for that task.
        /// </summary>
        internal override System.Collections.Generic.IEnumerable<ListItemViewModelBase> GetChildren()
        {
            RepositoryViewModel vm = new RepositoryViewModel(this.Context);

            return vm.LoadFolder(this._ctx, this.Path, this._server, this._isSharepoint, this.ItemTypes, this.FoldersOnly).Result;
        }

        public RepositoryItemTypes ItemTypes { get; set; }
        public bool FoldersOnly { get; set; }

        /// <summary>
        /// Yields pairs of a matching item and the folder that directly holds it. Matches in this
        /// folder come first, then those of each child folder, depth first, searching only children
        /// that are already present.
        /// </summary>
        public System.Collections.Generic.IEnumerable<Tuple<RepositoryItemViewModelBase, RepositoryItemViewModelBase>> FindAll(Predicate<RepositoryItemViewModelBase> match)
        {
            var items = this.Children.OfType<RepositoryItemViewModelBase>().Where(f => match(f));

            foreach (RepositoryItemViewModelBase item in items)
            {
                yield return new Tuple<RepositoryItemViewModelBase, RepositoryItemViewModelBase>(item, this);
            }

            foreach (RepositoryFolderItemViewModel _item in this.Children.OfType<RepositoryFolderItemViewModel>())
            {
                foreach (var item in _item.FindAll(match))
                    yield return item;
            }
        }

        /// <summary>
        /// A match among the direct children wins before any subfolder is searched, so a shallow
        /// match beats a deeper one. Returns null when nothing matches.
        /// </summary>
        public RepositoryItemViewModelBase Find(Predicate<RepositoryItemViewModelBase> match)
        {
            RepositoryItemViewModelBase retVal = this.Children.OfType<RepositoryItemViewModelBase>().FirstOrDefault(f => match(f));
            if (retVal != null)
            {
                return retVal;
            }

            foreach (RepositoryFolderItemViewModel _item in this.Children.OfType<RepositoryFolderItemViewModel>())
            {
                retVal = _item.Find(match);
                if (retVal != null)
                    return retVal;
            }

            return null;
        }
    }

    public class RepositoryItemViewModelBase : ListItemWithChildrenViewModelBase
    {
        internal Model.IO.IRepositoryItem _file;

        /// <summary>
        /// Items built without hasChildren drop the base class's placeholder child and count as
        /// loaded.
        /// </summary>
        public RepositoryItemViewModelBase(ApplicationContext ctx, Model.IO.IRepositoryItem file, bool hasChildren = false) : base(ctx, file.Name)
        {
            _file = file;
            if (!hasChildren)
            {
                //remove the dummy for children
                Children.Clear();
                ChildrenLoaded = true;
            }
        }

        /// <summary>
        /// Only an access right of exactly "R" makes an item read-only; any other value, including
        /// null, counts as writable.
        /// </summary>
        public bool IsReadOnly { get { return AccessRight == "R"; } }
        public string AccessRight { get { return _file.AccessRight; } }
        public string Path
        {
            get
            {
                return _file.Path;
            }
            set
            {
                if (_file.Path != value)
                {
                    _file.Path = value;
                    this.OnPropertyChanged(nameof(Path));
                }
            }
        }

        /// <summary>
        /// Items that are not a RepositoryFile, such as folders, report 0 for both revision
        /// numbers.
        /// </summary>
        public int LatestRevision
        {
            get
            {
                RepositoryFile file = _file as RepositoryFile;
                if (file == null)
                    return 0;
                return file.LatestRevision;
            }
        }

        public int MaxRevision
        {
            get
            {
                RepositoryFile file = _file as RepositoryFile;
                if (file == null)
                    return 0;
                return file.MaxRevision;
            }
        }

        private bool _isCut;
        public bool IsCut
        {
            get
            {
                return _isCut;
            }
            set
            {
                if (_isCut != value)
                {
                    _isCut = value;
                    this.OnPropertyChanged(nameof(IsCut));
                }
            }
        }

        private bool _isCopy;
        public bool IsCopy
        {
            get
            {
                return _isCopy;
            }
            set
            {
                if (_isCopy != value)
                {
                    _isCopy = value;
                    this.OnPropertyChanged(nameof(IsCopy));
                }
            }
        }
    }

    class RepositoryGridItemViewModel : RepositoryItemViewModelBase
    {
        public RepositoryGridItemViewModel(ApplicationContext ctx, RepositoryFile file) : base(ctx, file)
        {
            
        }
    }

    public class RepositoryReportItemViewModel : RepositoryItemViewModelBase
    {
        /// <summary>
        /// The file is kept with its RepositoryFile type so that Description can be read.
        /// </summary>
        private RepositoryFile _file;

        public RepositoryReportItemViewModel(ApplicationContext ctx, RepositoryFile file) : base(ctx, file)
        {
            _file = file;
        }

        public RepositoryReportItemViewModel(ApplicationContext ctx, RepositoryFile file, IEnumerable<RepositoryFile> messages) : base(ctx, file)
        {
            _file = file;
            // Messages stays null for items built with the first constructor.
            Messages = new ObservableCollection<RepositoryMessageItemViewModel>();
            foreach (RepositoryFile message in messages)
            {
                Messages.Add(new RepositoryMessageItemViewModel(ctx, message));
            }

            //clear the default children
            this.Children.Clear();
            this.ChildrenLoaded = true;

            // The message items become the only children, so a report with no messages ends up
            // with an empty list that counts as loaded.
            this.Children.AddRange(Messages);
        }

        public ObservableCollection<RepositoryMessageItemViewModel> Messages { get; private set; }

        public string Description { get { return _file.Description; } }
    }
}
