/*
 * Shows a list of dimension slicers as a resizable Excel control whose DataContext is a
 * DimensionSlicerListViewModel. HookViewModelEvents and UnhookViewModelEvents attach and detach
 * the property-change, FindControls and Edited handlers, while DataContextChanged moves the
 * SlicerDeleteRequested handler from the old model to the new one. Once per view model, it also
 * schedules a deferred re-raise of every slicer's selection change. Deleting a single slicer goes
 * through its child DimensionSlicerView first, and DoDelete removes the whole list from the
 * workbook's worksheets and deletes each slicer through the controller.
 */
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
    /// <summary>
    /// Interaction logic for DimensionSlicerListView.xaml
    /// </summary>
    public partial class DimensionSlicerListView : ExcelResizeableControl, IDimensionSlicerList
    {
        public DimensionSlicerListView()
        {
            InitializeComponent();
            // The handler is attached after InitializeComponent, so it covers any DataContext
            // assigned later, including through the SlicerList setter.
            this.DataContextChanged += new System.Windows.DependencyPropertyChangedEventHandler(DashboardSlicerListView_DataContextChanged);
        }

        /// <summary>
        /// Does nothing unless newvm is a DimensionSlicerListViewModel. Its SlicerList must be
        /// non-null, because FindControls is subscribed on it.
        /// </summary>
        public override void HookViewModelEvents(ResizeableControlViewModel newvm)
        {
            var vm = newvm as DimensionSlicerListViewModel;
            if (vm != null)
            {
                vm.PropertyChanged += this.VM_PropertyChanged;
                vm.SlicerList.FindControls += this.SlicerList_FindControls;
                vm.Edited += this.Viewmodel_Edited;
            }
        }

        /// <summary>
        /// Mirrors HookViewModelEvents handler for handler, so a replaced view model no longer
        /// drives this control.
        /// </summary>
        public override void UnhookViewModelEvents(ResizeableControlViewModel oldvm)
        {
            var vm = oldvm as DimensionSlicerListViewModel;
            if (vm != null)
            {
                vm.PropertyChanged -= this.VM_PropertyChanged;
                vm.SlicerList.FindControls -= this.SlicerList_FindControls;
                vm.Edited -= this.Viewmodel_Edited;
            }
        }
        private void DashboardSlicerListView_DataContextChanged(object sender,DependencyPropertyChangedEventArgs e)
        {
            var vmOld = e.OldValue as DimensionSlicerListViewModel;
            if(vmOld != null)
            {
                vmOld.SlicerDeleteRequested -= this.Vm_SlicerDeleteRequested;
            }

            var vm = e.NewValue as DimensionSlicerListViewModel;
            if (vm != null)
            {
                vm.SlicerDeleteRequested += this.Vm_SlicerDeleteRequested;
            }

            // ViewModel reads DataContext, which already holds the new value here.
            // HandledAfterLoad is per view model, so a new view model gets the deferred update
            // again.
            if (ViewModel != null && !ViewModel.HandledAfterLoad)
            {
                Action actionUpdate = () =>
                {
                    foreach (var slicer in ViewModel.Slicers)
                    slicer.OnSelectedItemsChanged();
                };
                //this will ensure the width of the text area is calculated after it is loaded
                this.Dispatcher.InvokeAsync(actionUpdate, System.Windows.Threading.DispatcherPriority.ContextIdle);

                //Flag set to true to avoid re-calling this code at each redraw of the slicer list
                ViewModel.HandledAfterLoad = true;
            }
        }

        /// <summary>
        /// Removes the currently selected slicer. If its view control is found and Delete(false,
        /// true) returns false, the view-model entry is kept. If no control matches the Guid, the
        /// entry is removed anyway.
        /// </summary>
        private void Vm_SlicerDeleteRequested(object sender, EventArgs e)
        {
            var removeme = ViewModel.SelectedSlicer;

            var ctrl = slicerControls.FindChild<DimensionSlicerView>(s => s.Guid == removeme.Slicer.Guid);
            if (ctrl != null && ctrl.Delete(false, true) == false)
                removeme = null;

            if (removeme != null)
            {                                
                if (ViewModel.Slicers.Contains(removeme))
                    ViewModel.Slicers.Remove(removeme);
            }
        }

        /// <summary>
        /// Answers the view model's request by handing back every descendant control of the
        /// requested type e.Data as a list in e.Value.
        /// </summary>
        private void SlicerList_FindControls(object sender, EventArgsWithReturnValue<Type, List<object>> e)
        {
            e.Value = this.FindChildren(e.Data).ToList();
        }

        /// <summary>
        /// Pushes the list's MoveSizeEnabled value down to every child slicer view model, so all
        /// slicers follow the list's move/size setting.
        /// </summary>
        private void VM_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "MoveSizeEnabled")
            {
                foreach (var slicerVm in ViewModel.Slicers)
                {
                    slicerVm.MoveSizeEnabled = ViewModel.MoveSizeEnabled;
                }
            }
        }

        public TalmeVio.Model.DimensionSlicerList SlicerList
        {
            get
            {
                return this.ViewModel?.SlicerList;
            }
            set
            {
                // A new view model is built on each assignment. Replacing DataContext fires
                // DataContextChanged, which rewires the delete handler.
                var dc = ServiceProvider.Current.GetInstance<ApplicationContext>();
                this.DataContext = new TalmeVio.ViewModel.DimensionSlicerListViewModel(dc, value);
            }
        }

        private DimensionSlicerListViewModel ViewModel
        {
            get { return this.DataContext as DimensionSlicerListViewModel;}
        }

        /// <summary>
        /// The event is always marked handled, so the default menu never opens. When design items
        /// are hidden, no menu appears at all. Otherwise the code climbs the visual tree from the
        /// clicked element to the nearest element that has a ContextMenu. If that element's
        /// DataContext is a WorkbookSlicerViewModel, the slicer submenu is shown with its title; on
        /// empty list space the model is null, so only the list menu shows.
        /// </summary>
        private void ItemsControl_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (ViewModel.HideDesignItems)
            {
                e.Handled = true;
                return;
            }

            e.Handled = true;
            FrameworkElement ctrl = (FrameworkElement)e.OriginalSource;
            while (ctrl != null && ctrl.ContextMenu == null)
                ctrl = VisualTreeHelper.GetParent(ctrl) as FrameworkElement;





            var model = ctrl?.DataContext as WorkbookSlicerViewModel;

            // deal with this control menu

            _slicerMenu.Header = model?.Title as string;
            _slicerMenu.DataContext = model;
            _slicerMenu.Visibility = model == null ? Visibility.Collapsed : Visibility.Visible;

            // deal with everything else
            if (_listMenu.DataContext == null)
                _listMenu.DataContext = DataContext;

            // show the menu
            _listMenu.IsOpen = true;

        }

        /// <summary>
        /// Returns this control when the Guid is the list's own; otherwise it searches the child
        /// slicer views and returns null if none match.
        /// </summary>
        public override IDataContainer GetControl(TalmeVio.Model.Workbook book, Guid guid)
        {
            if (this.Guid == guid)
                return this;

            return slicerControls.FindChild<DimensionSlicerView>(s => s.Guid == guid);
        }

        public override TalmeVio.Model.IFloatingObject FloatingObject
        {
            get { return this.SlicerList; }
        }

        public override Guid Guid
        {
            get { return ViewModel.SlicerList.Guid; }
        }

        /// <summary>
        /// Clears the slicer submenu after the list menu closes, so the next opening does not show
        /// a stale slicer.
        /// </summary>
        private void _listMenu_Closed(object sender, EventArgs e)
        {
            _slicerMenu.DataContext = null;
            _slicerMenu.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Returns false without changing anything unless the user answers Yes. It then removes the
        /// list from every worksheet that contains it. For each slicer, it clears the refresh
        /// formula and deletes the slicer through a new DimensionSlicerController.
        /// </summary>
        public override bool DoDelete()
        {
            if (System.Windows.MessageBox.Show(TalmeVio.Resources.TextResources.GetString("deleteConfirmSlicerList"), TalmeVio.Resources.TextResources.AddinName, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return false; //Abort if cancel is pressed : return from function

            foreach(var ws in ViewModel.Workbook.Worksheets)
            {
                if (ws.DimensionSlicerLists.Contains(this.SlicerList))
                    ws.DimensionSlicerLists.Remove(this.SlicerList);
            }

            //Remove the refresh formula ( if any )
            foreach (var slicer in SlicerList.Slicers)
            {
                ViewModel.Workbook.ClearRefreshFormula("dimensionslicer", slicer.Slicer);
                new TalmeVio.Controller.DimensionSlicerController(ViewModel.DataEngine, ViewModel.Workbook).DeleteSlicer(slicer.Slicer);
            }

            return true;
        }

        /// <summary>
        /// Any edit in the view model asks the host to reposition the control.
        /// </summary>
        private void Viewmodel_Edited(object sender, EventArgs e)
        {
            this.OnUpdatePlacement();
        }
    }
}
