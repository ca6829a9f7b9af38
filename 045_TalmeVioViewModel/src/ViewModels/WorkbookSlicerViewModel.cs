/*
 * Adapts one workbook dimension slicer for display on the active worksheet. Visibility combines
 * the base flag with whether the slicer shows on the current sheet. The first load of the slicer's
 * items runs when the parent calls InitialRefreshSlicer, or later, the first time a sheet change
 * makes the slicer visible. Orientation decides which stored size is exposed: Width in horizontal
 * layout and Height in vertical layout. Whether selection changes apply at once comes from the
 * parent view model.
 */
using System;
using System.Windows;
using TalmeVio.Model;
using TalmeVio.View;

namespace TalmeVio.ViewModel.ViewModels
{
    public class WorkbookSlicerViewModel : DimensionSlicerViewModel
    {
        private WorkbookSlicersViewModel _parentVm;
        private bool _initialRefreshFired;
        private string _activeSheet;
        private bool _isHorizontal;
        private bool _isSyncSizeChecked;

        public WorkbookSlicerViewModel(ApplicationContext ctx, WorkbookSlicersViewModel parentVm, WorkbookDimensionSlicer slicer, string activesheet)
            : base(ctx)
        {
            _parentVm = parentVm;
            _activeSheet = activesheet;
            this.WorkbookSlicer = slicer;
            SetDimensionSlicer(slicer.Slicer);
        }

        /// <summary>
        /// Exceptions are shown in a message box rather than thrown, so one failing slicer does not
        /// stop the parent's construction loop. The flag is set before refreshing, so a failed
        /// refresh is not retried on a later sheet change.
        /// </summary>
        public void InitialRefreshSlicer()
        {
            try {
                _initialRefreshFired = true;
                RefreshSlicer(true, true);
            }
            catch (Exception e) {
                Forms.FormExtensions.MessageBox(e);
            }
        }

        public Thickness RightMargin => new Thickness(0, 0, this.WorkbookSlicer.Margin.Right, 0);

        public String ActiveSheet
        {
            get { return _activeSheet; }
            set
            {
                if (_activeSheet != value) {
                    _activeSheet = value;
                    // IsVisible already sees the new sheet at this point. A slicer that was hidden
                    // when created therefore gets its items loaded the first time a sheet change
                    // makes it visible.
                    if ( !_initialRefreshFired && this.IsVisible )
                        this.InitialRefreshSlicer();
                    OnPropertyChanged("ActiveSheet");
                    OnPropertyChanged("IsVisible");
                }
            }
        }

        public override bool IsVisible
        {
            get { return base.IsVisible && WorkbookSlicer.IsVisibleOnSheet(ActiveSheet); }
            set { base.IsVisible = value; }
        }

        public Thickness BottomMargin => new Thickness(0, 0, 0, this.WorkbookSlicer.Margin.Bottom);

        public float? Width
        {
            // The getter returns null in vertical layout. The setter ignores null, so a binding
            // that writes back the null of the other orientation never overwrites the stored size.
            get { return IsHorizontal ? WorkbookSlicer?.WidthWhenHorizontal : null; }
            set
            {
                if ( value.HasValue ) {
                    this.WorkbookSlicer.WidthWhenHorizontal = value.Value;
                    OnPropertyChanged("Width");
                }
            }
        }

        internal void UpdateLayout()
        {
            OnPropertyChanged("BottomMargin");
            OnPropertyChanged("RightMargin");
        }

        public float? Height
        {
            get { return IsHorizontal ? null : WorkbookSlicer?.HeightWhenVertical; }
            set
            {
                if ( value.HasValue ) {
                    this.WorkbookSlicer.HeightWhenVertical = value.Value;
                    OnPropertyChanged("Height");
                }
            }
        }

        public bool IsHorizontal
        {
            get { return _isHorizontal; }
            set
            {
                if (_isHorizontal != value) {
                    _isHorizontal = value;
                    OnPropertyChanged("IsHorizontal");
                    OnPropertyChanged("Height");
                    OnPropertyChanged("Width");
                    // If move/size mode was on, it is turned off and back on so that anything
                    // bound to it sees a change after the orientation switch.
                    if ( MoveSizeEnabled ) {
                        MoveSizeEnabled = false;
                        MoveSizeEnabled = true;
                    }
                }
            }
        }

        public bool IsSyncSizeChecked { 
            get { return _isSyncSizeChecked; } 
            set
            {
                if (_isSyncSizeChecked != value) {
                    _isSyncSizeChecked = value;
                    OnPropertyChanged("IsSyncSizeChecked");
                }
            }
        }

        /// <summary>
        /// Without a parent view model, selection changes apply immediately.
        /// </summary>
        protected override bool AutoApplySelectionChanges => _parentVm?.ShouldAutoApplyChanges ?? true;

        public WorkbookDimensionSlicer WorkbookSlicer { get; private set; }
    }
}
