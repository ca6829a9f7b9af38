/*
 * Drives a window for managing report schedules held in a server repository. It wraps a
 * RepositoryViewModel limited to folders and schedules, and exposes commands to create, edit, run,
 * copy and organise those schedules. When the repository connects, the code checks the server
 * version and loads the user's schedule and schedule-admin permissions, which then gate
 * IsConnected and the group and list commands. Copying is a two-step mode: Copy remembers the
 * selected schedule and sets IsCopying, which disables every other command except CancelCopy, and
 * the next selection of a writable folder adds a renamed duplicate there. Editing and creating
 * both go through ShowManageSchedule, which opens the schedule dialog on the UI dispatcher.
 */
namespace TalmeVio.ViewModel
{
    public class ManageSchedulesViewModel : ViewModelBase
    {
        /// <summary>
        /// Schedule chosen by Copy; HandleCopyAsync reads its Guid and OnCancelCopy clears it.
        /// </summary>
        private RepositoryScheduleItemViewModel _copiedItem;
        private bool _isCopying;
        /// <summary>
        /// Permission pair loaded on connect: _canSchedule feeds IsConnected and _canAdminSchedule
        /// gates the group and list dialogs. Both stay false until the first connection event.
        /// </summary>
        private bool _canSchedule;
        private bool _canAdminSchedule;

        public override string HelpUrl
        {
            get
            {
                return "https://help.example/manage-schedules-in-xl-reporting-4c7ef802-e0db-4b67-8272-a26cf340c4de";
            }
        }

        /// <summary>
        /// Sets up the repository browser and wires each command to its handler and can-execute
        /// check. CancelCopy has no check, so it is always available for leaving copy mode.
        /// </summary>
        public ManageSchedulesViewModel(ApplicationContext ctx) : base(ctx)
        {
            IsCancelVisible = false;
            this.Repository = new RepositoryViewModel(ctx);
            this.Repository.CanUseSharepoint = false;
            this.Repository.ItemTypes = TalmeVio.Model.RepositoryItemTypes.Folders | TalmeVio.Model.RepositoryItemTypes.Schedule;
            // This subscription loads permissions after connecting and starts a pending copy when
            // a folder is selected.
            this.Repository.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(Repository_PropertyChanged);

            NewSchedule = new RelayCommand(new System.Action<object>((object _) => {
                OnNewSchedule();
                return;
            } ), new System.Predicate<object>((object _) => {
                return CanAddNewSchedule();
            } ));

            Manage = new AsyncCommand(new System.Func<System.Threading.Tasks.Task>(OnManageAsync), new System.Predicate<object>((object _) => {
                return CanManage();
            } ));

            ManageGroups = new RelayCommand(new System.Action<object>((object _) => {
                OnManageGroups();
                return;
            } ), new System.Predicate<object>((object _) => {
                return CanManageGroups();
            } ));

            ManageLists = new RelayCommand(new System.Action<object>((object _) => {
                OnManageLists();
                return;
            } ), new System.Predicate<object>((object _) => {
                return CanManageLists();
            } ));

            RunNow = new AsyncCommand(new System.Func<System.Threading.Tasks.Task>(OnRunNowAsync), new System.Predicate<object>((object _) => {
                return CanRunNow();
            } ));

            Copy = new RelayCommand(new System.Action<object>((object _) => {
                OnCopy();
                return;
            } ), new System.Predicate<object>((object _) => {
                return CanCopy();
            } ));

            CancelCopy = new RelayCommand(new System.Action<object>((object _) => {
                OnCancelCopy();
                return;
            } ));
        }

        /// <summary>
        /// Runs when a folder is selected in copy mode. Without write permission nothing happens
        /// and copy mode stays on, so the user can pick another folder or cancel. IsCopying is
        /// cleared before the first await, so selection changes during the server calls do not
        /// start a second copy.
        /// </summary>
        private async System.Threading.Tasks.Task HandleCopyAsync()
        {
            RepositoryFolderItemViewModel destFolder = this.Repository.SelectedItem as RepositoryFolderItemViewModel;

            if (this.Repository.CanPerformAction(TalmeVio.Repository.RepositoryController.RepositoryAction.Write, false, null))
            {
                IsCopying = false;

                TalmeVio.Model.Scheduling.ReportSchedule sch = await _ctx.Repository.GetScheduleAsync(this.Repository.ServerAddress, _copiedItem.Guid);

                // Folder paths hold the numeric folder ID, and a non-numeric path makes int.Parse
                // throw. For example, Path "42" and name "Weekly" give FolderID 42 and "Copy of
                // Weekly".
                sch.FolderID = int.Parse(destFolder.Path);
                sch.Name = "Copy of " + sch.Name;
                // Set to Guid.Empty, the same value OnNewSchedule gives a brand-new schedule, so
                // it is added as a separate entry.
                sch.Guid = System.Guid.Empty;

                await _ctx.Repository.AddScheduleAsync(this.Repository.ServerAddress, sch);
                // Reloads the destination so the new copy appears in the tree.
                await destFolder.LoadChildrenAsync();
            }
        }

        private void OnCancelCopy()
        {
            IsCopying = false;
            _copiedItem = null;
        }

        /// <summary>
        /// If the selection is not a schedule, _copiedItem becomes null and copy mode stays off.
        /// </summary>
        private void OnCopy()
        {
            _copiedItem = this.Repository.SelectedItem as RepositoryScheduleItemViewModel;
            IsCopying = _copiedItem != null;
        }

        private bool CanCopy()
        {
            return !IsCopying && this.Repository.SelectedItem is RepositoryScheduleItemViewModel;
        }

        public bool IsCopying
        {
            get
            {
                return _isCopying;
            }
            set
            {
                // Raises the change notification only on an actual change, so setting the same
                // value twice does not refresh bindings.
                if (IsCopying != value)
                {
                    _isCopying = value;
                    OnPropertyChanged("IsCopying");
                }
            }
        }

        /// <summary>
        /// Asks for confirmation first. A dialog closed without an answer yields null, which
        /// GetValueOrDefault treats as no.
        /// </summary>
        private async System.Threading.Tasks.Task OnRunNowAsync()
        {
            if (TalmeVio.ViewModel.Forms.FormExtensions.MessageBox(this.GetString("scheduleRunNowConfirm"), null, true, System.Windows.MessageBoxImage.None).GetValueOrDefault())
            {
                RepositoryScheduleItemViewModel item = this.Repository.SelectedItem as RepositoryScheduleItemViewModel;
                await _ctx.Repository.RunScheduleNowAsync(this.Repository.ServerAddress, item.Guid);
            }
        }

        /// <summary>
        /// Needs a selected schedule and write permission, and is off during copy mode.
        /// </summary>
        private bool CanRunNow()
        {
            return !IsCopying && this.Repository.SelectedItem is RepositoryScheduleItemViewModel && this.Repository.CanPerformAction(TalmeVio.Repository.RepositoryController.RepositoryAction.Write, false, null);
        }

        /// <summary>
        /// Requires a live connection, the admin flag loaded on connect, and no copy in progress. A
        /// null Repository counts as not connected.
        /// </summary>
        private bool CanManageLists()
        {
            return (this.Repository?.IsConnected ?? false) && _canAdminSchedule && !IsCopying;
        }

        private void OnManageLists()
        {
            TalmeVio.ViewModel.Forms.FormExtensions.ShowDialog<TalmeVio.ViewModel.Forms.IManageScheduleLists>(new System.Action<TalmeVio.ViewModel.Forms.IManageScheduleLists>((TalmeVio.ViewModel.Forms.IManageScheduleLists f) => {
                f.SetContext(this.Repository.ServerAddress);
                return;
            } ), null, default(System.Nullable<nint>), null);
        }

        private bool CanManageGroups()
        {
            return (this.Repository?.IsConnected ?? false) && _canAdminSchedule && !IsCopying;
        }

        private void OnManageGroups()
        {
            TalmeVio.ViewModel.Forms.FormExtensions.ShowDialog<TalmeVio.ViewModel.Forms.IManageScheduleGroups>(new System.Action<TalmeVio.ViewModel.Forms.IManageScheduleGroups>((TalmeVio.ViewModel.Forms.IManageScheduleGroups f) => {
                f.SetContext(this.Repository.ServerAddress);
                return;
            } ), null, default(System.Nullable<nint>), null);
        }

        /// <summary>
        /// Nothing can be managed during copy mode. A selected schedule needs write permission; for
        /// a folder or no selection, the repository's own rule applies.
        /// </summary>
        private bool CanManage()
        {
            if (IsCopying)
            {
                return false;
            }

            if (this.Repository.SelectedItem is RepositoryScheduleItemViewModel)
            {
                return this.Repository.CanPerformAction(TalmeVio.Repository.RepositoryController.RepositoryAction.Write, false, null);
            }

            return this.Repository.CanManage();
        }

        /// <summary>
        /// Opens the schedule dialog for sch and acts only if the dialog returns true. A null vm
        /// means a new schedule, so the parent folder's ChildrenLoaded flag is reset; otherwise the
        /// schedule's name is copied back to the tree item. The dialog is queued through Task.Run
        /// and then invoked on the UI dispatcher, so this method returns before the dialog opens
        /// and callers do not wait for it.
        /// </summary>
        private void ShowManageSchedule(RepositoryFolderItemViewModel parent, TalmeVio.Model.Scheduling.ReportSchedule sch, RepositoryScheduleItemViewModel vm)
        {
            System.Threading.Tasks.Task.Run(new System.Action(() => {
                System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() => {
                    if (TalmeVio.ViewModel.Forms.FormExtensions.ShowDialog<TalmeVio.ViewModel.Forms.IManageSchedule>(new System.Action<TalmeVio.ViewModel.Forms.IManageSchedule>((TalmeVio.ViewModel.Forms.IManageSchedule f) => {
                        f.SetContext(this.Repository.ServerAddress, sch);
                        return;
                    } ), null, default(System.Nullable<nint>), null).GetValueOrDefault())
                    {
                        if (vm == null)
                        {
                            parent.ChildrenLoaded = false;
                        }
                        else
                        {
                            vm.Name = sch.Name;
                        }
                    }
                    return;
                } ));
                return;
            } ));
        }

        /// <summary>
        /// A selected schedule is fetched from the server and edited in the schedule dialog with no
        /// parent folder. Any other selection goes to the repository's own manage action.
        /// </summary>
        private async System.Threading.Tasks.Task OnManageAsync()
        {
            if (this.Repository.SelectedItem is RepositoryScheduleItemViewModel)
            {
                RepositoryScheduleItemViewModel vm = this.Repository.SelectedItem as RepositoryScheduleItemViewModel;
                ShowManageSchedule(null, await _ctx.Repository.GetScheduleAsync(this.Repository.ServerAddress, vm.Guid), vm);
            }
            else
            {
                await this.Repository.OnManageAsync();
            }
        }

        /// <summary>
        /// Folder to act on: the selected folder, or the root folder when nothing is selected. It
        /// is null when a schedule is selected, which disables NewSchedule.
        /// </summary>
        private RepositoryFolderItemViewModel SelectedFolder
        {
            get
            {
                var folder = this.Repository.SelectedItem as RepositoryFolderItemViewModel;
                if (this.Repository.SelectedItem == null)
                {
                    folder = this.Repository.RootFolder;
                }
                return folder;
            }
        }

        private bool CanAddNewSchedule()
        {
            return !IsCopying && SelectedFolder != null && this.Repository.CanPerformAction(TalmeVio.Repository.RepositoryController.RepositoryAction.Write, false, SelectedFolder);
        }

        private void OnNewSchedule()
        {
            RepositoryFolderItemViewModel folder = SelectedFolder;
            TalmeVio.Model.Scheduling.ReportSchedule sch = new TalmeVio.Model.Scheduling.ReportSchedule();

            // Folder paths carry the numeric folder ID, so Path "17" gives FolderID 17. The value
            // -1 is used when no folder is available.
            sch.FolderID = folder == null ? -1 : int.Parse(folder.Path);
            sch.Guid = System.Guid.Empty;

            ShowManageSchedule(folder, sch, null);
        }

        /// <summary>
        /// Handles two repository notifications: connection changes, which refresh permissions, and
        /// selection changes, which complete a pending copy.
        /// </summary>
        private async void Repository_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsConnected")
            {
                if (this.Repository.IsConnected)
                {
                    // A server older than 9.2, such as 9.1, gets a message, sets ShowOldForm and
                    // closes the view with true.
                    if (this.Repository.WebVersion < new System.Version(9, 2))
                    {
                        TalmeVio.ViewModel.Forms.FormExtensions.MessageBox(this.GetString("schedulingOldVersion"), null, false, System.Windows.MessageBoxImage.None);
                        ShowOldForm = true;
                        CloseView(true);
                    }

                    // Permissions are read synchronously through Result. Item1 is the scheduling
                    // right and Item2 is the admin right used by the group and list commands.
                    var permissions = _ctx.Repository.GetExcelSchedulePermissionsAsync(this.Repository.ServerAddress).Result;
                    _canSchedule = permissions.Item1;
                    _canAdminSchedule = permissions.Item2;
                }

                // Raised after the permissions are stored, so bindings to IsConnected see the
                // updated _canSchedule. It is also raised on disconnect.
                OnPropertyChanged("IsConnected");
            }

            if (e.PropertyName == "SelectedItem")
            {
                if (this.Repository.SelectedItem is RepositoryFolderItemViewModel && IsCopying)
                {
                    // Awaited so the UI thread stays free while the copy runs.
                    await HandleCopyAsync();
                }
            }
        }

        public RepositoryViewModel Repository { get; private set; }

        /// <summary>
        /// True only when the repository is connected and the server granted scheduling permission.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return this.Repository.IsConnected && _canSchedule;
            }
        }

        public System.Windows.Input.ICommand NewSchedule { get; set; }
        public System.Windows.Input.ICommand Manage { get; set; }
        public System.Windows.Input.ICommand ManageGroups { get; set; }
        public System.Windows.Input.ICommand ManageLists { get; set; }
        public System.Windows.Input.ICommand RunNow { get; set; }
        public System.Windows.Input.ICommand Copy { get; set; }
        public System.Windows.Input.ICommand CancelCopy { get; set; }

        /// <summary>
        /// Whether the old scheduling form should be shown instead, because the server is too old
        /// </summary>
        public bool ShowOldForm { get; set; }
    }
}
