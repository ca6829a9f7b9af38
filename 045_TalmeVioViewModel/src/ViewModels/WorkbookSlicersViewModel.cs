/*
 * Builds one view model per workbook dimension slicer and coordinates them. At construction,
 * slicers are refreshed once unless their creation is delayed and they are hidden; selection
 * changes raised during that refresh are recorded in SlicersChangedDuringLoad. Every item property
 * change passes through Slicers_ItemPropertyChanged, which syncs sizes and re-announces the dirty
 * state. Dirty selections are pushed by ApplyChangesExec, either automatically or on demand.
 * Refresh reconciles the list with the workbook after a sheet change or a layout edit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.ViewModels
{
    public class WorkbookSlicersViewModel : ViewModelBase
    {
        private bool _inSync;
        private bool _isHorizontal;
        private bool _isDesignMode;

        public WorkbookSlicersViewModel(ApplicationContext ctx)
            : base(ctx)
        {
            AddSlicer = new RelayCommand(_ => OnSlicerAdd());
            EditLayout = new RelayCommand(_ => DoEditLayout());
            // Slicers that are skipped here load later, when setting ActiveSheet makes them
            // visible.
            Slicers = new ObservableCollectionEx<WorkbookSlicerViewModel>(Workbook.DimensionSlicers.Select(s => {
                WorkbookSlicerViewModel vm = new WorkbookSlicerViewModel(_ctx, this, s, Workbook.ActiveWorksheet.Name);
                if ( !Settings.DelayControlCreation || vm.IsVisible ) {
                    // The handler is attached only around the initial refresh, so it records just
                    // the slicers whose selection changed while loading.
                    vm.SelectedItemsChanged += Vm_SelectedItemsChanged;
                    vm.InitialRefreshSlicer();
                    vm.SelectedItemsChanged -= Vm_SelectedItemsChanged;
                }
                return vm;
            }).ToList());
            Slicers.ItemPropertyChanged += Slicers_ItemPropertyChanged;
            IsDesignMode = Slicers.Count == 0;
            // Manual Apply is enabled only while auto-apply is off, and it applies dirty slicers
            // on the visible sheet only.
            ApplyChanges = new RelayCommand(_ => ApplyChangesExec(false), _ => !AutoApplyChanges);
        }

        public ICommand ApplyChanges { get; private set; }

        private void Vm_SelectedItemsChanged(object sender, EventArgs e)
        {
            WorkbookSlicerViewModel vm = (WorkbookSlicerViewModel)sender;
            SlicersChangedDuringLoad.Add(vm);
        }

        /// <summary>
        /// When a sync-checked slicer changes its width, height or button size, all four values are
        /// copied to every other sync-checked slicer that has move/size mode on. In vertical layout
        /// Width is null and its setter ignores null, so only the height and button sizes transfer.
        /// Turning the title on raises a height below 30 to 30; for example, 20 becomes 30.
        /// </summary>
        internal static void SyncSlicerResize(object sender, PropertyChangedEventArgs e, IEnumerable<WorkbookSlicerViewModel> slicers)
        {
            WorkbookSlicerViewModel modifiedVm = sender as WorkbookSlicerViewModel;
            if ( modifiedVm != null ) {
                if ( modifiedVm.IsSyncSizeChecked ) {
                    if ( e.PropertyName == "Width" || e.PropertyName == "Height" || e.PropertyName == "ButtonHeight" ||
                         e.PropertyName == "ButtonWidth" ) {
                        foreach (WorkbookSlicerViewModel otherVm in slicers) {
                            if ( otherVm != modifiedVm ) {
                                if ( otherVm.IsSyncSizeChecked ) {
                                    if ( otherVm.MoveSizeEnabled ) {
                                        otherVm.Width = modifiedVm.Width;
                                        otherVm.Height = modifiedVm.Height;
                                        otherVm.ButtonWidth = modifiedVm.ButtonWidth;
                                        otherVm.ButtonHeight = modifiedVm.ButtonHeight;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if ( e.PropertyName == "ShowTitle" && modifiedVm.ShowTitle ) {
                if ( modifiedVm.Height < 30 ) {
                    modifiedVm.Height = 30;
                }
            }
        }

        private void Slicers_ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Copying sizes raises property changes on the other slicers, and those changes
            // re-enter this handler. The flag drops them until the finally block clears it.
            if ( _inSync )
                return;

            try {
                _inSync = true;
                SyncSlicerResize(sender, e, Slicers);

                if ( e.PropertyName == "IsDirty" ) {
                    OnPropertyChanged("HasDirtySlicer");
                    OnPropertyChanged("DirtySlicerMessage");
                }
            }
            finally {
                _inSync = false;
            }
        }

        public event EventHandler SlicerAdd;

        private void OnSlicerAdd()
        {
            // The handler is copied to a local first so that an unsubscribe between the null check
            // and the call cannot cause an error.
            var evt = SlicerAdd;
            evt?.Invoke(this, new EventArgs());
        }

        private void DoEditLayout()
        {
            // Clearing first makes Refresh rebuild a fresh view model for every slicer.
            if ( FormExtensions.ShowDialog<IEditWorkbookSlicersLayout>(f => f.Workbook = Workbook) == true ) {
                Slicers.Clear();
                Refresh();
            }
        }

        public Color BackColour => Workbook.DimensionSlicers.BackgroundColor;

        public ObservableCollectionEx<WorkbookSlicerViewModel> Slicers { get; private set; }

        public bool IsHorizontal
        {
            get { return _isHorizontal; }
            set
            {
                if ( _isHorizontal != value ) {
                    _isHorizontal = value;
                    OnPropertyChanged("IsHorizontal");
                    OnPropertyChanged("IsVertical");
                    OnPropertyChanged("ToggleControlsDockPosition");
                    OnPropertyChanged("ToggleControlsOrientation");
                    // Pushing the orientation down switches each slicer between exposing Width and
                    // exposing Height.
                    foreach (var slicerVM in Slicers) {
                        slicerVM.IsHorizontal = value;
                    }
                }
            }
        }

        public bool IsVertical => !IsHorizontal;

        public Dock ToggleControlsDockPosition => IsHorizontal ? Dock.Right : Dock.Bottom;

        public Orientation ToggleControlsOrientation => IsHorizontal ? Orientation.Horizontal : Orientation.Vertical;

        public bool IsDesignMode
        {
            get { return _isDesignMode; }
            set
            {
                if ( _isDesignMode != value ) {
                    _isDesignMode = value;
                    OnPropertyChanged("IsDesignMode");
                }
            }
        }

        /// <summary>
        /// With the Apply button hidden, changes apply at once regardless of AutoApplyChanges.
        /// </summary>
        public bool ShouldAutoApplyChanges => !IsApplyVisible || AutoApplyChanges;

        public bool IsApplyVisible
        {
            get { return Workbook.DimensionSlicers.ApplyVisible; }
            set
            {
                if ( IsApplyVisible != value ) {
                    Workbook.DimensionSlicers.ApplyVisible = value;
                    OnPropertyChanged("IsApplyVisible");
                }
            }
        }

        public bool AutoApplyChanges
        {
            get { return Workbook.DimensionSlicers.AutoApply; }
            set
            {
                if ( AutoApplyChanges != value ) {
                    if ( value ) {
                        // Turning auto-apply on first applies pending changes on all sheets, and
                        // only then stores the flag. Turning it off applies nothing.
                        ApplyChangesExec(true);
                    }

                    Workbook.DimensionSlicers.AutoApply = value;
                    OnPropertyChanged("AutoApplyChanges");
                }
            }
        }

        public IEnumerable<WorkbookSlicerViewModel> VisibleSlicers => Slicers.Where(s => s.IsVisible);

        public bool HasDirtySlicer => VisibleSlicers.Any(s => s.IsDirty);

        public string DirtySlicerMessage => string.Format(this.GetString("DirtySlicerMessage"), VisibleSlicers.Count(s => s.IsDirty));

        private void ApplyChangesExec(bool allSheets)
        {
            // Only dirty slicers are applied. When none are dirty, the method returns before the
            // suspender is looked up.
            WorkbookSlicerViewModel[] slicers = (allSheets ? Slicers : VisibleSlicers).Where(s => s.IsDirty).ToArray();
            if ( slicers.Length == 0 )
                return;

            // The suspender is optional, and using a null reference disposes nothing. When a
            // suspender is present, it gets the workbook and RefreshAfterCompletion. On an
            // exception the flag is cleared before rethrowing, and disposal still runs on both
            // paths.
            ServiceProvider.Current.TryGetInstance(out IRefreshSuspender refreshSuspender);
            using (refreshSuspender) {
                try {
                    if ( refreshSuspender != null ) {
                        refreshSuspender.RefreshAfterCompletion = true;
                        refreshSuspender.Workbook = Workbook;
                    }

                    foreach (var slicer in slicers)
                        slicer.OnSelectedItemsChanged();
                }
                catch {
                    if ( refreshSuspender != null ) {
                        refreshSuspender.RefreshAfterCompletion = false;
                    }

                    throw;
                }
            }
        }

        public void Refresh()
        {
            var sheet = Workbook.ActiveWorksheet.Name;
            // The loop runs over a copy because entries are removed inside it. A slicer that is
            // kept gets the new sheet, which may trigger its deferred first load.
            foreach (WorkbookSlicerViewModel vm in Slicers.ToArray()) {
                if ( !Workbook.DimensionSlicers.Contains(vm.WorkbookSlicer) )
                    Slicers.Remove(vm);
                else {
                    vm.ActiveSheet = sheet;
                    vm.OnPropertyChanged("IsVisible");
                }
            }

            foreach (var slicer in Workbook.DimensionSlicers) {
                // A slicer that the workbook has but the list lacks gets a new view model,
                // refreshed before it is added and then given the panel's orientation.
                if ( Slicers.All(vm => vm.WorkbookSlicer != slicer) ) {
                    var newVm = new WorkbookSlicerViewModel(_ctx, this, slicer, sheet);
                    newVm.InitialRefreshSlicer();
                    Slicers.Add(newVm);
                    newVm.IsHorizontal = IsHorizontal;
                }
            }
            // A null property name announces that every property may have changed.
            this.OnPropertyChanged(null);
        }

        public List<WorkbookSlicerViewModel> SlicersChangedDuringLoad { get; private set; } = new List<WorkbookSlicerViewModel>();

        public ICommand AddSlicer { get; set; }

        public ICommand EditLayout { get; set; }

        public bool HandledAfterLoad { get; set; }
    }
}
