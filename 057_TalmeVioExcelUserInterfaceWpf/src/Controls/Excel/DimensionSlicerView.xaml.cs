/*
 * Hosts a slicer inside Excel as a WPF control bound to a DimensionSlicerViewModel held in
 * DataContext. User input from the button list, tree, list view, calendar, slider and search box
 * goes through HandleSelectionChanged to ViewModel.AcceptPicks. The view model's
 * SelectedItemsChanged event then drives SelectionChanged. SelectionChanged writes the selected
 * members to the slicer's output cells in two phases: SetOutputRange queues changes in
 * DimensionSlicerControllerCollection and CompleteOutputRange applies them. It then recalculates
 * and raises notifications. Resize adorners are added or removed whenever MoveSizeEnabled changes,
 * and static members let other code find a slicer view by workbook and Guid.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TalmeVio.ViewModel;
using TalmeVio.Model;
using System.Windows.Media;
using System.Windows.Documents;
using System.Drawing;
using System.Collections.Generic;
using TalmeVio.Excel.Model;
using TalmeVio.Resources;
using TalmeVio.Controller;
using System.Windows;
using System.Linq;
using System.Collections;
using System.Windows.Threading;
using TalmeVio.ViewModel.ViewModels;
using TalmeVio.Excel.Controller;
using TalmeVio.View.DimensionSlice;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using DimensionSlicerController = TalmeVio.Excel.Controller.DimensionSlicerController;
using Border = System.Windows.Controls.Border;
using Action = System.Action;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
    /// <summary>
    /// Interaction logic for DimensionSlicerView.xaml
    /// </summary>
    public partial class DimensionSlicerView : ExcelResizeableControl, TalmeVio.ViewModel.Interfaces.IDimensionSlicer
    {
        /// <summary>
        /// Supplies the workbook and data engine used by deletion, output writing and refresh
        /// hooks; both constructors set it.
        /// </summary>
        ApplicationContext _ctx;

        /// <summary>
        /// Kept separately from the view model so the flag survives while no view model is
        /// attached; HookViewModelEvents copies it into each newly hooked view model.
        /// </summary>
        bool _isWorkbookSlicer;

        /// <summary>
        /// True if this is a workbook slicer
        /// </summary>
        public bool IsWorkbookSlicer
        {
            get { return _isWorkbookSlicer; }
            set
            {
                _isWorkbookSlicer = value;
                // With no DataContext yet, only the field is updated and the view model receives
                // the value later in HookViewModelEvents.
                if (ViewModel != null)
                {
                    ViewModel.IsWorkbookSlicer = value;
                }
            }
        }

        /// <summary>
        /// Deletes slicer and fire events to notify
        /// </summary>
        public bool Delete(bool noPrompt)
        {
            // Passing fromSlicerList false means every worksheet's DimensionSlicerLists are also
            // asked to drop the slicer.
            return Delete(noPrompt, fromSlicerList: false);
        }

        /// <summary>
        /// Deletes slicer and fire events to notify
        /// </summary>
        public bool Delete(bool noPrompt, bool fromSlicerList)
        {
            // OnDeleted is raised only when DoDelete succeeds; a missing slicer, a declined prompt
            // or an exception during removal all return false with no event.
            if (DoDelete(noPrompt, fromSlicerList))
            {
                OnDeleted();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes the slicer
        /// </summary>
        public override bool DoDelete()
        {
            // Runs the prompt and the full cleanup including slicer lists, but unlike Delete it
            // does not raise OnDeleted.
            return DoDelete(false, false);
        }

        /// <summary>
        /// Deletes the dimension slicer
        /// </summary>
        bool DoDelete(bool noPrompt, bool fromSlicerList)
        {
            // With no view model or no slicer there is nothing to remove, so the call reports
            // failure.
            if (Slicer == null)
            {
                return false;
            }

            if (!noPrompt)
            {
                // Any answer other than Yes, including closing the dialog, cancels the delete and
                // returns false before anything is changed.
                if (MessageBox.Show(TextResources.GetString("deleteSlicerCheck"), TextResources.AddinName, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return false;
                }
            }

            try
            {
                // The property is read once so that every removal step below works on the same
                // slicer object.
                var slicer = Slicer;

                //Delete associated link reports linked to this control
                var newReportcontroller = new ReportLinkController(_ctx.Workbook);
                newReportcontroller.DeleteLinkedReport(slicer);

                var controller = new DimensionSlicerController(_ctx.DataEngine, (TalmeVio.Excel.Model.Workbook)_ctx.Workbook);
                controller.DeleteSlicer(slicer);

                // Each worksheet is visited: the slicer is removed from its own DimensionSlicers
                // collection, and Contains keeps the Remove call to sheets that actually hold it.
                foreach (TalmeVio.Model.Worksheet ws in _ctx.Workbook.Worksheets)
                {
                    if (ws.DimensionSlicers.Contains(slicer))
                    {
                        ws.DimensionSlicers.Remove(slicer);
                    }

                    // When the delete comes from a slicer list, the worksheets'
                    // DimensionSlicerLists are left alone; otherwise TryDeleteSlicer is called on
                    // every list of every sheet.
                    if (!fromSlicerList)
                    {
                        foreach (DimensionSlicerList dimensionSlicerList in ws.DimensionSlicerLists)
                        {
                            dimensionSlicerList.TryDeleteSlicer(slicer);
                        }
                    }
                }

                // WorkbookDimensionSlicerDeleted fires only if the slicer was found and removed
                // from the workbook-level collection.
                if (_ctx.Workbook.DimensionSlicers.Remove(slicer))
                {
                    OnWorkbookDimensionSlicerDeleted();
                }

                // Clears the refresh formula registered under the key "dimensionslicer", the
                // counterpart of SetRefreshFormula in ViewModel_AfterEdit.
                _ctx.Workbook.ClearRefreshFormula("dimensionslicer", slicer);

                return true;
            }
            catch
            {
                // Any exception returns false so Delete skips OnDeleted; steps already completed
                // before the exception are not rolled back.
                return false;
            }
        }

        /// <summary>
        /// Fired when new workbook slicer added
        /// </summary>
        public static event EventHandler WorkbookDimensionSlicerAdded;
        protected void OnWorkbookDimensionSlicerAdded()
        {
            WorkbookDimensionSlicerAdded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Fired when workhook slicer deleted
        /// </summary>
        public static event EventHandler WorkbookDimensionSlicerDeleted;
        /// <summary>
        /// Static event, so the view instance is passed as sender to tell listeners which slicer
        /// was removed.
        /// </summary>
        protected void OnWorkbookDimensionSlicerDeleted()
        {
            WorkbookDimensionSlicerDeleted?.Invoke(this, EventArgs.Empty);
        }

        void OnRefreshRequiredReports()
        {
            // Hands the workbook to the UI hook named "RefreshRequiredReports"; SelectionChanged
            // calls this only after a recalculation that did not throw.
            DependencyInjection.OnUiHookEvent(this, "RefreshRequiredReports", new object[] { _ctx.Workbook });
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public DimensionSlicerView()
        {
            // Resolves its dependencies from the service provider and registers with
            // DashboardItemView, but creates no view model, so ViewModel stays null until a
            // DataContext is assigned.
            InitializeComponent();
            _ctx = ServiceProvider.Current.GetInstance<ApplicationContext>();
            _wbs = ServiceProvider.Current.GetInstance<WorkbookSet>();
            DashboardItemView.OnNewDashboardControl(this);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public DimensionSlicerView(ApplicationContext ctx, WorkbookSet wbs)
        {
            // Takes its dependencies explicitly and creates its own view model as DataContext;
            // unlike the parameterless constructor it does not call OnNewDashboardControl.
            InitializeComponent();
            _ctx = ctx;
            _wbs = wbs;

            DimensionSlicerViewModel vm = new DimensionSlicerViewModel(_ctx);
            this.DataContext = vm;
        }

        /// <summary>
        /// Hooks the new view models events
        /// </summary>
        public override void HookViewModelEvents(ResizeableControlViewModel newvm)
        {
            // These subscriptions must match UnhookViewModelEvents one for one, or a replaced view
            // model would keep calling into this view.
            if (newvm is DimensionSlicerViewModel vm)
            {
                vm.PropertyChanged += Vm_PropertyChanged;
                vm.TimeSliderChanged += Vm_TimeSliderChanged;
                vm.SelectedItemsChanged += ViewModel_SelectedItemsChanged;
                vm.AfterEdit += ViewModel_AfterEdit;
                vm.ViewRequested += ViewModel_ViewRequested;
                vm.IsWorkbookSlicer = _isWorkbookSlicer;
            }
        }


        /// <summary>
        /// Unhooks old view models events
        /// </summary>
        public override void UnhookViewModelEvents(ResizeableControlViewModel oldvm)
        {
            if (oldvm is DimensionSlicerViewModel vm)
            {
                vm.PropertyChanged -= Vm_PropertyChanged;
                vm.TimeSliderChanged -= Vm_TimeSliderChanged;
                vm.SelectedItemsChanged -= ViewModel_SelectedItemsChanged;
                vm.AfterEdit -= ViewModel_AfterEdit;
                vm.ViewRequested -= ViewModel_ViewRequested;
            }
        }

        private void ViewModel_ViewRequested(object sender, EventArgsWithReturnValue<TalmeVio.ViewModel.Interfaces.IDimensionSlicer> e)
        {
            // Answers the view model's request for its view by placing this control in the event's
            // return value.
            e.Value = this;
        }

        private void ViewModel_AfterEdit(object sender, DimensionSlicerViewModel.AfterEditEventArgs e)
        {
            // Dispatcher.Invoke blocks the caller while the body runs at ApplicationIdle priority,
            // so pending higher-priority layout work runs first and _title.ActualHeight is current
            // when read.
            this.Dispatcher.Invoke(() =>
            {
                if (e.ShowResize)
                {
                    // Setting false then true makes Vm_PropertyChanged see MoveSizeEnabled change
                    // twice, which removes the resize adorners and then adds them again.
                    ViewModel.MoveSizeEnabled = false;
                    ViewModel.MoveSizeEnabled = true;
                }

                if (e.ResizeForTitle)
                {
                    // Use the sizing code in DC to resize off the title height
                    OnShapeIncreaseSize(new SizeF(0, (float)UserControlExtension.DUIToPoints(_title.ActualHeight)));
                }

                if (e.ResizeForNewSlicerType)
                {
                    // Only Buttons and VerticalButtons get the minimum height and free-floating
                    // placement; other slicer types skip this block.
                    if (Slicer.SlicerType == DimensionSlicer.DimensionSlicerType.Buttons ||
                        Slicer.SlicerType == DimensionSlicer.DimensionSlicerType.VerticalButtons)
                    {
                        // Buttons must be bigger than 50 points else the buttons fail to show
                        if (Slicer.Height < 50)
                        {
                            // Grows by the shortfall, so a height of 32 gains 18 to reach 50;
                            // heights of 50 or more are left unchanged.
                            OnShapeIncreaseSize(new SizeF(0, 50 - Slicer.Height));

                        }
                        ViewModel.Placement = FloatingObjectPlacement.FreeFloating;
                        // Have to update move size enabled if the button has been previously set to free floating, and 
                        // in the case of changing from one slicer type to another both buttons
                        ViewModel.MoveSizeEnabled = false;
                        ViewModel.MoveSizeEnabled = true;
                    }
                }

                // Registers the refresh formula under the same key that DoDelete later clears.
                _ctx.Workbook.SetRefreshFormula("dimensionslicer", Slicer);

                // Rewrites the output cells for the current selection: SetOutputRange only queues
                // the changes, CompleteOutputRange applies them, and placement is updated
                // afterwards.
                SetOutputRange(Slicer.MembersSelected);
                CompleteOutputRange();
                OnUpdatePlacement();

            }, DispatcherPriority.ApplicationIdle);

        }

        void ViewModel_SelectedItemsChanged(object sender, EventArgs e)
        {
            // Runs the full output and recalculation path with no caption override.
            SelectionChanged();
        }

        /// <summary>
        /// Zoom is supported for every view model except WorkbookSlicerViewModel.
        /// </summary>
        protected override bool SupportZoom => !(ViewModel is WorkbookSlicerViewModel);

        /// <summary>
        /// Adorner spanning the whole control, used only for workbook slicers; ToggleButtonSizer
        /// manages the separate per-button adorner.
        /// </summary>
        ResizingAdorner _slicerresizer;

        void ToggleSlicerSizer()
        {
            // Vm_PropertyChanged calls this only when the view model is a WorkbookSlicerViewModel,
            // so the else branch runs when MoveSizeEnabled is false.
            AdornerLayer aLayer = AdornerLayer.GetAdornerLayer(this);

            if (ViewModel.MoveSizeEnabled && ViewModel is WorkbookSlicerViewModel wvm)
            {
                // The first two flags are IsHorizontal and its inverse, so exactly one of them is
                // on depending on the slicer's orientation.
                _slicerresizer = new ResizingAdorner(this, wvm.IsHorizontal, !wvm.IsHorizontal, false, true, false);
                _slicerresizer.UpdateSize += _slicerresizer_UpdateSize;
                aLayer.Add(_slicerresizer);
            }
            else
            {
                // The handler is detached before the adorner is removed, so a discarded adorner
                // cannot still resize the view model.
                if (_slicerresizer != null)
                {
                    _slicerresizer.UpdateSize -= _slicerresizer_UpdateSize;
                    aLayer.Remove(_slicerresizer);
                    _slicerresizer = null;
                }
            }
        }

        /// <summary>
        /// Clamps val to the range from -max to max: with max 5, an input of 12 gives 5, -8 gives
        /// -5 and 3 gives 3. A NaN input fails both comparisons and comes back unchanged.
        /// </summary>
        float LimitSize(float val, float max)
        {
            if (val > max)
            {
                return max;
            }
            else if (val < max * -1)
            {
                return max * -1;
            }
            return val;
        }

        /// <summary>
        /// Handles the resize
        /// </summary>
        void _slicerresizer_UpdateSize(object sender, EventArgs<System.Drawing.SizeF> e)
        {
            // Each UpdateSize event changes the size by at most 5 per axis, so a width of 100 with
            // a reported delta of 12 becomes 105, and a long drag takes several events to apply.
            if (ViewModel is WorkbookSlicerViewModel wvm)
            {
                // A NaN component means that axis was not resized and is skipped.
                if (!Single.IsNaN(e.Data.Width))
                {
                    wvm.Width += LimitSize(e.Data.Width, 5);
                }
                if (!Single.IsNaN(e.Data.Height))
                {
                    wvm.Height += LimitSize(e.Data.Height, 5);
                }
            }
        }

        /// <summary>
        /// Adorner on the first button's border; dragging it sets the view model's ButtonWidth and
        /// ButtonHeight.
        /// </summary>
        ResizingAdorner _resizer;

        void ToggleButtonSizer()
        {
            // Looked up on buttonList rather than on the control, since the adorner decorates an
            // element inside the list.
            AdornerLayer aLayer = AdornerLayer.GetAdornerLayer(buttonList);

            if (ViewModel.MoveSizeEnabled)
            {
                // Don't need to start at the top, the adorners can only be on the buttons, likely first in the list
                FrameworkElement buttonItemBorder = UserControlExtension.FindChild<Border>(buttonList.ItemContainerGenerator.ContainerFromItem(buttonList.Items[0]) as ListViewItem, "buttonResizeTarget");
                _resizer = new ResizingAdorner(buttonItemBorder, true, true, true, true, false);
                _resizer.Resized += _resizer_Resized;
                
                aLayer.Add(_resizer);
            }
            else
            {
                if (_resizer != null)
                {
                    _resizer.Resized -= _resizer_Resized;
                    aLayer.Remove(_resizer);
                    _resizer = null;
                }
            }
        }

        /// <summary>
        /// Fired when buttons resized by user using adorners
        /// </summary>
        private void _resizer_Resized(object sender, EventArgs<System.Drawing.SizeF> e)
        {
            // Each axis is updated only when the adorner reports a number; the value goes through
            // DUIToPoints and is truncated to int.
            if (!Single.IsNaN(e.Data.Width))
            {
                //We need it to perform the check methods that view model has
                ViewModel.ButtonWidth = (int)UserControlExtension.DUIToPoints(e.Data.Width);
            }

            if (!Single.IsNaN(e.Data.Height))
            {
                //We need it to perform the check methods that view model has
                ViewModel.ButtonHeight = (int)UserControlExtension.DUIToPoints(e.Data.Height);
            }

        }

        /// <summary>
        /// True while SetButtonSize applies a size given from outside, so the resulting property
        /// changes do not raise ButtonSizeChanged back to the caller.
        /// </summary>
        bool _settingButtonSize;

        private void Vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Button adorners are toggled only for the Buttons type, not VerticalButtons; the
            // whole-control adorner is toggled for workbook slicer view models, and both can
            // apply.
            if (e.PropertyName == "MoveSizeEnabled")
            {
                if (Slicer.SlicerType == DimensionSlicer.DimensionSlicerType.Buttons)
                {
                    ToggleButtonSizer();
                }

                if (ViewModel is WorkbookSlicerViewModel)
                {
                    ToggleSlicerSizer();
                }
            }

            // A change to either button dimension is reported through the same ButtonSizeChanged
            // event.
            if (e.PropertyName == "ButtonHeight" || e.PropertyName == "ButtonWidth")
            {
                OnButtonSizeChanged();
            }
            // set initial height to 15 so it will grow to 30
            if (e.PropertyName == "ShowTitle" && ViewModel.ShowTitle && ViewModel.Slicer.Height < 30)
            {
                SizeF newSize = new SizeF(0, 15);
                OnShapeIncreaseSize(newSize);
            }
        }

        /// <summary>
        /// Button size changed
        /// </summary>
        public event EventHandler<EventArgs<System.Drawing.Size>> ButtonSizeChanged;
        /// <summary>
        /// Height is set before width, and each setter raises a property change that
        /// Vm_PropertyChanged forwards to OnButtonSizeChanged, which the flag silences.
        /// </summary>
        public void SetButtonSize(System.Drawing.Size size)
        {
            _settingButtonSize = true;
            ViewModel.ButtonHeight = size.Height;
            ViewModel.ButtonWidth = size.Width;
            _settingButtonSize = false;
        }

        void OnButtonSizeChanged()
        {
            if (!_settingButtonSize)
            {
                // The size sent is read from Slicer.ButtonSize after the change, not taken from
                // the property-change event.
                ButtonSizeChanged?.Invoke(this, new EventArgs<System.Drawing.Size>(new System.Drawing.Size(Slicer.ButtonSize.Width, Slicer.ButtonSize.Height)));
            }
        }

        /// <summary>
        /// Slicer
        /// </summary>
        public DimensionSlicer Slicer
        {
            // Null whenever no view model is attached.
            get { return (ViewModel != null ? ViewModel.Slicer : null); }
            set
            {
                if (ViewModel != null)
                {
                    // Without a view model the assignment is dropped and nothing is stored.
                    ViewModel.SetDimensionSlicer(value);
                }
            }
        }

        /// <summary>
        /// Fired when the slicer selections changed
        /// </summary>
        public event EventHandler SlicerSelectionChanged;
        /// <summary>
        /// Raised near the end of SelectionChanged, after the output has been written and the
        /// workbook recalculated.
        /// </summary>
        void OnSlicerSelectionChanged()
        {
            SlicerSelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Handles the selections changed
        /// </summary>
        void SelectionChanged(string caption = null)
        {
            // Clears the saving flag on the shared workbook set before any cells are written.
            _wbs.IsSaving = false;

            var ctx = _ctx;
            var book = (TalmeVio.Excel.Model.Workbook)ctx.Workbook;
            try
            {
                using (ExcelSafeLocale.BeginSafeLocale())
                {
                    // FullDirtyOnNextCalc is requested only for slicers not embedded in a sheet
                    // that have a valid output range; the finally block resets it, so it covers
                    // only the recalculation in this call.
                    if (!IsEmbeddedInSheet)
                    {
                        if (Slicer.OutputRange != null && Slicer.OutputRange.IsValid)
                        {
                            book.FullDirtyOnNextCalc = true;
                        }
                    }

                    // Screen updating is suspended while cells are written and the book
                    // recalculates, and is restored when the scope ends.
                    using (new ExcelHideUpdate(_wbs.Application, SuspendItems.ScreenUpdating))
                    {
                        // A null or empty caption leaves any earlier
                        // MembersSelectedCaptionOverride in place.
                        if (!string.IsNullOrEmpty(caption))
                        {
                            Slicer.MembersSelectedCaptionOverride = caption;
                        }
                        SetOutputRange(Slicer.MembersSelected);

                        // Result links apply only to cube data sources, while custom member
                        // selection links are applied for every source type.
                        if (Slicer.DataSourceType == DataSourceTypes.Cube)
                        {
                            ((TalmeVio.Model.Workbook)book).ApplyResultLinks(Slicer);
                        }
                        ((TalmeVio.Model.Workbook)book).ApplyCustomMemberSelectionLinks(Slicer);

                        // Applies the queued writes, and only after the links above have been
                        // applied.
                        CompleteOutputRange();

                        try
                        {
                            // Exceptions from the recalculation or the report refresh are
                            // swallowed; if the calculation throws, the report refresh is skipped.
                            book.CalculateIfInAutomaticMode();

                            OnRefreshRequiredReports();
                        }
                        catch
                        {
                            // cant recalc a workbook from within a pivot table
                        }
                    }

                    // Link activation runs after screen updating has been restored.
                    if (Slicer.ActivateRangeOnSelection != null)
                    {
                        OnLinkActivateRequired(Slicer.ActivateRangeOnSelection);
                    }

                    if (Slicer.SlicerType == DimensionSlicer.DimensionSlicerType.Slider && ViewModel.IsSliderPlaying)
                    {
                        IncrementSlider();
                    }

                }

                // Raised only if nothing above threw; an exception propagates and skips this event
                // and OnDataChanged, though the finally block still runs.
                OnSlicerSelectionChanged();

            }
            catch
            {
                throw;
            }
            finally
            {
                // Always resets the flag so later recalculations are not forced to be full.
                book.FullDirtyOnNextCalc = false;
            }

            // OnDataChanged is posted asynchronously at ContextIdle, so it runs after this method
            // returns and pending input has been handled.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                OnDataChanged();
            }), DispatcherPriority.ContextIdle);
        }

        private void IncrementSlider()
        {

        }

        /// <summary>
        /// Outputs the results to slicer OutputRange
        /// </summary>
        void SetOutputRange(IList<string> oMembers, IList<object> values = null)
        {
            // A slicer with neither an output range nor an Excel name queues nothing at all.
            if (Slicer.OutputRange == null && Slicer.ExcelName == null)
            {
                return;
            }

            string dimName = null;
            string caption = null;
            bool isSet = false;

            DimensionSliceBuilder builder = null;
            IEnumerable<TalmeVio.View.OlapNode> nodes = null;

            try
            {
                ///
                /// Create the values to set 
                /// 
                object[] aValues = new object[oMembers.Count];

                // An entry for the whole output range with a null value is queued before the
                // per-cell values; aValues is registered here while still all null and is filled
                // by the loop below.
                DimensionSlicerControllerCollection.Instance.AddSlicerOutputChange((TalmeVio.Excel.Model.Workbook)_ctx.Workbook, Slicer, Slicer.OutputRange, null);
                DimensionSlicerControllerCollection.Instance.AddSlicerOutputNameChange((TalmeVio.Excel.Model.Workbook)_ctx.Workbook, Slicer, aValues);

                // Builds one output value per selected member, at the same index, which later
                // decides which cell receives it.
                for (int nPos = 0; nPos < oMembers.Count; nPos++)
                {
                    if (Slicer.SlicerType == DimensionSlicer.DimensionSlicerType.Scalar)
                    {
                        // Scalar slicers write the member string as it is, with no caption lookup
                        // or typing.
                        aValues[nPos] = oMembers[nPos];
                    }
                    else
                    {
                        string sText = null;
                        object val = null;
                        if (Slicer.OutputType == MemberSelectedOutputTypes.UniqueName)
                        {
                            // UniqueName output writes the member's identifier itself instead of
                            // its caption.
                            sText = oMembers[nPos];
                        }
                        else
                        {
                            // For cube sources a "caption:member" form supplies its caption
                            // directly; otherwise the MEMBER_CAPTION property is fetched from the
                            // data engine.
                            if (Slicer.DataSourceType == DataSourceTypes.Cube)
                            {
                                // check for caption:mem uname
                                if(_ctx.DataEngine.IsMdxColonMemberOrSet(Slicer.Report.Connection, oMembers[nPos], out dimName, out caption, out isSet))
                                {
                                    sText = caption;
                                }
                                else
                                {
                                    sText = _ctx.DataEngine.GetMemberProp(Slicer.Report.Connection, oMembers[nPos], "MEMBER_CAPTION");
                                }
                            }
                            else
                            {
                                // Values passed in by the caller take priority by position;
                                // members beyond the end of that list fall through to a caption
                                // lookup.
                                if (values != null && nPos < values.Count)
                                {
                                    val = values[nPos];
                                }
                                else
                                {
                                    // The builder and node list are built at most once per call
                                    // and reused for later members, since RebuildMembers and
                                    // GetOlapNodes are the costly part.
                                    if (builder == null || nodes == null)
                                    {
                                        builder = new DimensionSliceBuilder(Slicer, _ctx.DataEngine, _ctx.Workbook);
                                        builder.RebuildMembers(out bool valuesChanged, false);

                                        var vm = new DimensionSlicerViewModel(_ctx, Slicer);
                                        nodes = vm.GetOlapNodes(builder);
                                    }

                                    // If no node matches the unique name, GetDaxColonCaption is
                                    // tried; if that returns null the text stays null, because mem
                                    // is also null.
                                    var mem = nodes.FirstOrDefault(node => node.UniqueName == oMembers[nPos]);
                                    if(mem == null)
                                    {
                                        //  is this a member:caption
                                        sText = builder.GetDaxColonCaption(oMembers[nPos]);
                                    }
                                    if(sText == null)
                                    {
                                        sText = mem?.Caption;
                                    }
                                }
                            }
                        }

                        // the output type as requested, but if not specified, then make sure it is returned as a string
                        if (val == null)
                        {
                            // Typed output applies only when the workbook asks for it and
                            // SourceKeyType is not 999. A value that fails conversion, or any
                            // untyped value, gets a leading apostrophe so Excel stores it as text;
                            // for example "007" becomes "'007" and keeps its zeros.
                            if (_ctx.Workbook.DimensionSlicersOutputTyped && (int)Slicer.SourceKeyType != 999)
                            {
                                try
                                {
                                    val = TalmeVio.Data.DataTypeConversion.ObjectFromString(_ctx.DataEngine.CurrentCulture, sText, Slicer.SourceKeyType, null);
                                }
                                catch
                                {
                                    val = "'" + sText;
                                }
                            }
                            else
                            {
                                val = "'" + sText;
                            }
                        }

                        aValues[nPos] = val;
                    }
                }

                ///
                /// Set the values
                /// 
                if (Slicer.OutputRange != null)
                {
                    // Cells are paired with values by position: with 3 values and a 5-cell range
                    // only the first 3 cells get entries, and extra values beyond the range are
                    // dropped. A null value skips its cell but still uses up its index.
                    if (aValues.Length > 0)
                    {
                        int count = 0;
                        foreach (TalmeVio.Model.Range r in Slicer.OutputRange)
                        {
                            if (count >= aValues.Length)
                            {
                                break;
                            }

                            var val = aValues[count];
                            if (val != null)
                            {
                                DimensionSlicerControllerCollection.Instance.AddSlicerOutputChange((TalmeVio.Excel.Model.Workbook)_ctx.Workbook, Slicer, r, val);
                            }
                            count++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not thrown, so SelectionChanged carries on and any changes
                // already queued stay queued.
                _logger.Error(ex, "Error in dimensionSlicerViewSetOutputRange.");
            }
        }

        void CompleteOutputRange()
        {
            // Nothing is applied while Excel is calculating or when the queue is empty; queued
            // changes wait for a later call.
            if (_wbs.Application.CalculationState != Microsoft.Office.Interop.Excel.XlCalculationState.xlCalculating &&
                DimensionSlicerControllerCollection.Instance.HasSlicerOutputChanges((TalmeVio.Excel.Model.Workbook)_ctx.Workbook))
            {
                // pivot tables protected, then we cannot update it.

                using (var h = new ExcelProtectionHandler((TalmeVio.Excel.Model.Workbook)_ctx.Workbook))
                {
                    // The apply runs inside the protection handler's scope and returns the slicers
                    // it changed, which are then set up again.
                    var updatedSlicers = DimensionSlicerControllerCollection.Instance.ApplySlicerOutputChanges((TalmeVio.Excel.Model.Workbook)_ctx.Workbook);

                    SetupUpdatedSlicers((TalmeVio.Excel.Model.Workbook)_ctx.Workbook, updatedSlicers);
                }

            }
        }

        /// <summary>
        /// Applies method so calls the setupselectedmembers on this - assumed to be a lot faster than evaluating again
        /// </summary>
        /// <param name="workbook"></param>
        /// <param name="slicersUpdated"></param>
        public static void SetupUpdatedSlicers(TalmeVio.Excel.Model.Workbook workbook, List<DimensionSlicer> slicersUpdated)
        {
            // A null list does nothing; a slicer whose view cannot be found by Guid is skipped.
            if (slicersUpdated != null)
            {
                foreach (DimensionSlicer ds in slicersUpdated)
                {
                    TalmeVio.ViewModel.Interfaces.IDimensionSlicer view = GetSlicer(workbook, ds.Guid);
                    if (view != null)
                    {
                        view.SetupSelectedMembers(true);
                    }
                }
            }
        }

        /// <summary>
        /// Event handler - called when a workbook slicer cannot be found using its guid
        /// </summary>
        public static event EventHandler<EventArgsWithReturnValue<System.Tuple<TalmeVio.Excel.Model.Workbook, Guid>, TalmeVio.ViewModel.Interfaces.IDimensionSlicer>> WorkbookSlicerRequired;
        /// <summary>
        /// Fallback lookup through a static event with a null sender: the last subscriber to set
        /// Value decides the result, and with no subscribers the result is null.
        /// </summary>
        static TalmeVio.ViewModel.Interfaces.IDimensionSlicer OnWorkbookSlicerRequired(TalmeVio.Excel.Model.Workbook book, Guid guid)
        {
            var vrevent = new EventArgsWithReturnValue<System.Tuple<TalmeVio.Excel.Model.Workbook, Guid>, TalmeVio.ViewModel.Interfaces.IDimensionSlicer>(new Tuple<TalmeVio.Excel.Model.Workbook, Guid>(book, guid));
            WorkbookSlicerRequired?.Invoke(null, vrevent);
            return vrevent.Value;
        }

        /// <summary>
        /// Gets the slicer object for a slicer guid
        /// </summary>
        /// <param name="book"></param>
        /// <param name="guid"></param>
        /// <returns></returns>
        public static TalmeVio.ViewModel.Interfaces.IDimensionSlicer GetSlicer(TalmeVio.Excel.Model.Workbook book, Guid guid)
        {
            // OLE objects in the workbook are searched first by Guid; the WorkbookSlicerRequired
            // event is used only when none matches.
            TalmeVio.ViewModel.Interfaces.IDimensionSlicer ret = book.GetOleObject<TalmeVio.ViewModel.Interfaces.IDimensionSlicer>(ds => { return ds.Guid == guid; });

            if (ret == null)
            {
                ret = OnWorkbookSlicerRequired(book, guid);
            }

            return ret;
        }

        /// <summary>
        /// Only called from Dashboards because the formulae in the slicer cells are bad. 
        /// </summary>
        public void RefreshSlicer()
        {
            // Refreshes without applying an initial selection and without updating formats.
            RefreshSlicer(false);
        }

        void RefreshSlicer(bool SetInitialSelection, bool updateFormat = false)
        {
            // Does nothing when no view model is attached.
            if (ViewModel != null)
            {
                ViewModel.RefreshSlicer(SetInitialSelection, updateFormat);
            }
        }


        /// <summary>
        /// View Model
        /// </summary>
        public DimensionSlicerViewModel ViewModel => DataContext as DimensionSlicerViewModel;

        /// <summary>
        /// Gets the Guid of the instance
        /// </summary>
        public override Guid Guid => Slicer != null ? Slicer.Guid : Guid.Empty;

        /// <summary>
        /// Gets the related floating object
        /// </summary>
        public override TalmeVio.Model.IFloatingObject FloatingObject => Slicer;

        /// <summary>
        /// Updates the slicer with the selected items
        /// </summary>
        public void RefreshSlicerWithInitialSelection(bool updateFormats = false)
        {
            // Same refresh as RefreshSlicer, but with the initial selection applied and formats
            // updated on request.
            RefreshSlicer(true, updateFormats);
        }

        /// <summary>
        /// Show warning that a "non empty" OTM cannot be selected
        /// </summary>
        public void ShowNonEmptyWarning()
        {

        }

        /// <summary>
        /// Called when something changes
        /// </summary>
        public void SlicerChanged()
        {

        }

        /// <summary>
        /// Called when the type of the slicer changes to force a refresh
        /// </summary>
        public void SlicerTypeChanged()
        {
            // Runs the after-edit work synchronously with a null sender, using an
            // AfterEditEventArgs built with true, so resizing, the refresh formula and the output
            // range are handled as after an edit.
            ViewModel_AfterEdit(null, new DimensionSlicerViewModel.AfterEditEventArgs(true));
        }

        /// <summary>
        /// Have to call this to get the matching member selected
        /// </summary>
        /// <param name="triggerSelection"></param>
        public void SetupSelectedMembers(bool triggerSelection)
        {
            // Forwards to the view model, which needs to be attached here.
            ViewModel.SetupSelectedMembers(triggerSelection);
        }

        /// <summary>
        /// Enabled state changed
        /// </summary>
        public void EnabledChanged()
        {
            // Copies Enabled from the model and then reruns the full output and recalculation
            // path.
            ViewModel.Enabled = Slicer.Enabled;
            SelectionChanged();
        }

        public override TalmeVio.ViewModel.Interfaces.IDataContainer GetControl(TalmeVio.Model.Workbook book, Guid guid)
        {
            // Casts to the Excel workbook type and uses the same lookup as GetSlicer.
            return GetSlicer((TalmeVio.Excel.Model.Workbook)book, guid);
        }

        // set when opening the menu and remove when closing
        DispatcherFrame _frame;

        void ContextMenu_GotFocus(object sender, RoutedEventArgs e)
        {
            TalmeVio.ViewModel.Forms.FormExtensions.OnUserInteractionOccurred();

            // Only focus landing on a direct logical child of _menu starts a frame. PushFrame
            // blocks inside the posted callback until _frame.Continue is set to false.
            if (LogicalTreeHelper.GetParent((DependencyObject)e.OriginalSource) == _menu)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, (DispatcherOperationCallback)delegate (object unused)
                {
                    _frame = new DispatcherFrame();
                    Dispatcher.PushFrame(_frame);

                    return null;
                }, null);
            }
        }

        void ContextMenu_LostFocus(object sender, RoutedEventArgs e)
        {
            // Ends the nested loop started in GotFocus and clears the field so a second LostFocus
            // does nothing.
            if (LogicalTreeHelper.GetParent((DependencyObject)e.OriginalSource) == _menu)
            {
                if (_frame != null)
                {
                    _frame.Continue = false;
                    _frame = null;
                }
            }
        }

        /// <summary>
        /// A hidden sender is ignored, while a null sender is allowed through. Picks are accepted
        /// when setup is not running and the slicer is not a multi-select dropdown: a multi-select
        /// list accepts every pick, a multi-select dropdown does not.
        /// </summary>
        void HandleSelectionChanged(UIElement sender)
        {
            TalmeVio.ViewModel.Forms.FormExtensions.OnUserInteractionOccurred();

            if (sender != null)
            {
                if (sender.Visibility != Visibility.Visible)
                {
                    return;
                }
            }

            if (ViewModel == null)
            {
                return;
            }

            if (!ViewModel.InSetup)
            {
                if (!ViewModel.IsMultiSelect || !ViewModel.IsDropdown)
                {
                    ViewModel.AcceptPicks();
                }
            }
        }

        void buttonList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            HandleSelectionChanged(sender as UIElement);
        }

        /// <summary>
        /// True while the tree's collapse handler restores the previous selection, so
        /// Fire_SelectedItemChanged ignores the change events that causes.
        /// </summary>
        bool _handlingExpand;

        /// <summary>
        /// Debounce timer: only the last tree selection change within 10 ms is handled.
        /// </summary>
        DispatcherTimer _treeChangeTimer;

        void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Any pending timer is stopped and replaced, so two changes 5 ms apart produce a
            // single Fire_SelectedItemChanged call, using the second event's data.
            if (_treeChangeTimer != null)
            {
                _treeChangeTimer.Stop();
                _treeChangeTimer = null;
            }

            // if the user selects a new item quickly, this event seems to have the currentitem as the old selected item
            // then fires again with the new selected item. By trying again after 10ms, we seem to get off the wrong item.
            _treeChangeTimer = new DispatcherTimer(DispatcherPriority.ContextIdle)
            {
                Interval = new TimeSpan(0, 0, 0, 0, 10)
            };

            // The tick handler captures this call's sender and event args and stops the timer so
            // it fires only once.
            _treeChangeTimer.Tick += (a, b) =>
            {
                _treeChangeTimer.Stop();
                _treeChangeTimer = null;

                Fire_SelectedItemChanged(sender, e);
            };

            _treeChangeTimer?.Start();
        }


        void Fire_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (!_handlingExpand)
            {
                if (ViewModel == null)
                {
                    return;
                }

                // don't allow user to collapse last item(leaves only full members left due to a check of selections)
                if (e.NewValue is DimensionSlicerItemViewModel dimsvm)
                {
                    // Disabled items cannot be selected; the change is ignored.
                    if (!dimsvm.IsEnabled)
                    {
                        return;
                    }
                }

                // For the first selection in single-select mode, choosing the member that is
                // already the first selected one does nothing. Otherwise only the chosen item is
                // marked selected.
                if (e.OldValue == null && !ViewModel.IsMultiSelect)
                {
                    if (e.NewValue is DimensionSlicerItemViewModel)
                    {
                        // do not carry select selection if already slicer member selected same as we have now (non-distictcount count measure)
                        if (((DimensionSlicerItemViewModel)e.NewValue).Name == ViewModel.Slicer.MembersSelected.FirstOrDefault())
                        {
                            return;
                        }

                        // The wpf hasn't suspended its events, so have to set these one at a time
                        foreach (ListItemViewModelBase vm in ViewModel.Items)
                        {
                            vm.IsSelected = vm == e.NewValue;
                        }
                    }

                }


                // In single-select mode, reselecting the same item returns early, and the old item
                // is deselected before the picks are accepted.
                if (!ViewModel.IsMultiSelect)
                {
                    ListItemViewModelBase vmOld = e.OldValue as ListItemViewModelBase;
                    ListItemViewModelBase vmNew = e.NewValue as ListItemViewModelBase;

                    if (vmOld == vmNew)
                    {
                        // do not fire selection changed - here because move over item doesn't fire expand event.
                        return;
                    }

                    if (vmOld != null)
                    {
                        if(vmOld.IsSelected)
                        {
                            vmOld.IsSelected = false;
                        }
                    }
                }

                HandleSelectionChanged(sender as UIElement);
            }
        }

        /// <summary>
        /// Only the first added item matters; an empty AddedItems leaves oNew null and skips the
        /// exclusive-selection step.
        /// </summary>
        void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            object oNew = null;

            if (e.AddedItems.Count > 0)
            {
                oNew = e.AddedItems[0];
            }

            // With nothing removed and single-select, this is the first pick in the list and is
            // treated like the tree's first selection above.
            if (e.RemovedItems.Count == 0 && !ViewModel.IsMultiSelect)
            {
                if (oNew is DimensionSlicerItemViewModel)
                {
                    // do not carry select selection if already slicer member selected same as we have now (non-distictcount count measure)
                    if (((DimensionSlicerItemViewModel)oNew).Name == ViewModel.Slicer.MembersSelected.FirstOrDefault())
                    {
                        return;
                    }

                    foreach (ListItemViewModelBase vm in ViewModel.Items)
                    {
                        vm.IsSelected = vm == oNew;
                    }
                }

            }

            HandleSelectionChanged(sender as UIElement);
        }

        void Vm_TimeSliderChanged(object sender, EventArgs e)
        {
            // Dispatcher.Invoke runs the handling on the view's dispatcher thread and blocks the
            // caller until it has finished.
            Dispatcher.Invoke(() =>
            {
                HandleSelectionChanged(sliderSlicer);
            });
        }

        private void Calendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes with nothing removed are ignored, so only a change that replaces
            // an existing date is accepted.
            if (e.RemovedItems.Count > 0)
            {
                HandleSelectionChanged(sender as UIElement);
            }
        }

        private void Calendar_DisplayDateChanged(object sender, CalendarDateChangedEventArgs e)
        {
        }

        private void CalenderDateClicked(object sender, RoutedEventArgs e)
        {
        }

        private void Calendar_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // ignore the Next/Prev buttons
            if (e.OriginalSource is System.Windows.Controls.Button)
            {
                return;
            }
            if(e.OriginalSource is System.Windows.Controls.Grid)
            {
                return;
            }

            // User clicked a year but we have to set a month date, or user has clicked a month, and we need to set a year
            Calendar c = sender as Calendar;
            // Clicks in year or decade views change only the display date, so a selected date is
            // derived from DisplayDate.
            DateTime d = c.DisplayDate;

            // A DisplayDate of 15 July becomes 1 January of that year in Y mode, or 1 July in M
            // mode when the calendar shows the Year view; other modes and views are left
            // unchanged.
            if (ViewModel.SlicerDateMode == "Y" ||
                (ViewModel.SlicerDateMode == "M" && c.DisplayMode == CalendarMode.Year))
            {
                if (ViewModel.SlicerDateMode == "Y")
                {
                    c.SelectedDate = new DateTime(d.Year, 1, 1);
                }
                else
                {
                    c.SelectedDate = new DateTime(d.Year, d.Month, 1);
                }
            }
        }

        private void TreeView_Click(object sender, RoutedEventArgs e)
        {
            // Cascading checkbox updates happen only when the view model relates tree checkboxes.
            if (!ViewModel.TreeCheckboxesRelated)
            {
                return;
            }

            // Only clicks that originate on a CheckBox whose DataContext is a tree item update the
            // checked state of its related items.
            if ((e.OriginalSource as CheckBox)?.DataContext is ITreeViewItem dimsvm)
            {
                TreeViewController c = new TreeViewController();
                c.UpdateCheckedStatus(dimsvm);
            }
        }

        /// <summary>
        /// HANDLE EXPANSION IN ONE CLICK
        /// </summary>
        private void TreeView_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // mutiselect, we don't want just a plus/minus expand/collapse
            if (ViewModel?.IsMultiSelect ?? true)
            {
                return;
            }

            TreeView tvSender = sender as TreeView;

            // We've clicked the +/- button of the treeview
            // Path if left -- could be different pending on theme
            // Border if centre
            if (e.OriginalSource is System.Windows.Shapes.Path || e.OriginalSource is System.Windows.Controls.Border)
            {
                if ((e.OriginalSource as FrameworkElement)?.DataContext is DimensionSlicerItemViewModel dimsvm)
                {
                    e.Handled = true;
                    // already expanded - collapsing
                    if (dimsvm.IsExpanded)
                    {
                        // Set around the collapse so the selection reset it causes is not treated
                        // as a user pick.
                        _handlingExpand = true;

                        // When the user collapses an item via the plus/minus, the selectionChanged isn't fired (windows issue) so need to toggle    
                        DimensionSlicerItemViewModel vmOldSelected = tvSender.SelectedItem as DimensionSlicerItemViewModel;
                        dimsvm.IsExpanded = false;

                        // The previously selected item is selected again after the collapse, since
                        // collapsing otherwise does not raise a selection change.
                        if (vmOldSelected != null)
                        {
                            vmOldSelected.IsSelected = true;
                        }
                        _handlingExpand = false;
                    }
                    else
                    {
                        // This branch runs only when the item is collapsed, so it always expands
                        // it.
                        dimsvm.IsExpanded = !dimsvm.IsExpanded;
                    }

                }
            }

            //  clicked on the text, we want normal slicer processing
        }

        private void Calendar_Loaded(object sender, RoutedEventArgs e)
        {
            Calendar c = sender as Calendar;

            // DateMode picks the starting view: Y gives Decade, M gives Year, and any other value
            // gives Month.
            switch (ViewModel.DateMode)
            {
                // Slicer in range of 18xx to 19xx needs to be decade display
                case "Y":
                    c.DisplayMode = CalendarMode.Decade;
                    break;
                // slicer in years needs to be year display to compress year choice
                case "M":
                    c.DisplayMode = CalendarMode.Year;
                    break;
                // slicer in days (all slicers)
                default:
                    c.DisplayMode = CalendarMode.Month;
                    break;
            }
        }

        private void DatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// User picked a date, so close the date picker and accept the picks
        /// </summary>
        private void DatePicker_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            // Climbs to the calendar's visual root; when that root's logical parent is an open
            // Popup, the popup is closed and the picks are accepted.
            Calendar cal = sender as Calendar;
            if (cal != null)
            {
                DependencyObject dp = cal.FindParent<DependencyObject>((obj) => { return VisualTreeHelper.GetParent(obj) == null; });
                if (dp != null)
                {
                    Popup p = LogicalTreeHelper.GetParent(dp) as Popup;
                    if (p?.IsOpen == true)
                    {
                        p.IsOpen = false;
                        ViewModel?.AcceptPicks();
                    }

                    // The display is reset to the selected date, or to the current time when
                    // nothing is selected, so the next opening shows that date.
                    if (cal.SelectedDate.HasValue)
                    {
                        cal.DisplayDate = cal.SelectedDate.Value;
                    }
                    else
                    {
                        cal.DisplayDate = DateTime.Now;
                    }
                }

            }
        }

        /// <summary>
        /// Changes the select dates based on known quick templates
        /// </summary>
        private void QuickDateRange_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Date1 becomes the period start at midnight and Date2 the current moment, shifted
            // back one year for the previous-year options. On 20 March, PYMTD gives 1 March
            // through 20 March of the prior year. An unknown tag changes no dates but still
            // accepts the picks.
            ComboBoxItem cbi = (sender as ComboBox).SelectedItem as ComboBoxItem;

            if (cbi != null)
            {
                DateTime now = DateTime.Now;

                switch (cbi.Tag?.ToString())
                {
                    case "PYMTD":
                        ViewModel.Date1 = new DateTime(now.Year - 1, now.Month, 1);
                        ViewModel.Date2 = DateTime.Now.AddYears(-1);
                        break;
                    case "PYTD":
                        ViewModel.Date1 = new DateTime(now.Year - 1, 1, 1);
                        ViewModel.Date2 = DateTime.Now.AddYears(-1);
                        break;
                    case "YTD":
                        ViewModel.Date1 = new DateTime(now.Year, 1, 1);
                        ViewModel.Date2 = DateTime.Now;
                        break;
                    case "MTD":
                        ViewModel.Date1 = new DateTime(now.Year, now.Month, 1);
                        ViewModel.Date2 = DateTime.Now;
                        break;
                }

                ViewModel.AcceptPicks();
            }
        }

        /// <summary>
        /// The text of the last search run, stored in RecentSearches once the user picks a result.
        /// </summary>
        string _lastSearch;

        /// <summary>
        /// Called when text changed - searching is started by the search button or the return key
        /// </summary>
        private void Search_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private void DoSearch()
        {
            // Acts as a toggle: while a search is running it cancels it and clears the results;
            // otherwise it starts a search only for non-empty text.
            if (ViewModel.IsSearching)
            {
                ViewModel.CancelSearch();
                ViewModel.SearchResults.Clear();
            }
            else
            {
                if (!string.IsNullOrEmpty(_searchTextBox.Text))
                {
                    _lastSearch = _searchTextBox.Text;
                    ViewModel.UpdateSearch(_lastSearch);
                }
            }
        }

        /// <summary>
        /// Re-entrancy guard: the Focus call below raises PreviewGotKeyboardFocus again, and the
        /// flag stops it recursing.
        /// </summary>
        bool _foucsingTextBox = false;

        private void TextBox_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((sender as TextBox).IsKeyboardFocusWithin)
            {
                // Showing the results also reloads the recent-search list.
                ShowSearchResults();
            }
        }

        /// <summary>
        /// Text box focus on a excel pane containing a form gets lost(user just clicking focus without explicitly giving), so we need to setfocus and 
        /// remove keyboard focus to prevent closing the excel form.
        /// </summary>
        private void TextBox_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // do not recurse
            if (!_foucsingTextBox)
            {
                _foucsingTextBox = true;
                try
                {
                    // Asks the UI hook for the task pane; when it is a Windows Forms control its
                    // window gets native focus first, then the text box is focused. Errors are
                    // logged and the flag is always cleared.
                    System.Windows.Forms.Control dcp = DependencyInjection.OnUiHookEvent(this, "GetTaskPane", new object[] { "DimensionSlicerPane", false }) as System.Windows.Forms.Control;
                    if (dcp != null)
                    {
                        TalmeVio.Core.Interop.DllImports.SetFocus(dcp.Handle);
                        ((TextBox)sender).Focus();
                    }

                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error in TextBox_PreviewGotKeyboardFocus");
                }
                finally
                {
                    _foucsingTextBox = false;
                }
            }
        }

        TextBox _searchTextBox;

        void ShowSearchResults()
        {
            // Clearing and reassigning ItemsSource makes the list re-read RecentSearches, which
            // SearchList_SelectionChanged changes in place.
            _recentSearch.ItemsSource = null;
            _recentSearch.ItemsSource = DimensionSlicerViewModel.RecentSearches;

            ViewModel.ShowSearchResults = true;
        }

        private void SearchList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox list = sender as ListBox;
            List<string> values = new List<string>();

            // Collects the names of all selected results; an empty selection changes nothing.
            foreach (var lvitem in list.SelectedItems)
            {
                values.Add(((ListItemViewModelBase)lvitem).Name);
            }

            if (values.Count > 0)
            {
                // Removing before inserting at index 0 moves a repeated search to the front
                // without adding a duplicate.
                if (DimensionSlicerViewModel.RecentSearches.Contains(_lastSearch))
                {
                    DimensionSlicerViewModel.RecentSearches.Remove(_lastSearch);
                }

                DimensionSlicerViewModel.RecentSearches.Insert(0, _lastSearch);
                // In multi-select mode only the members are set; the results stay open and
                // SetupSelectedMembers is not called.
                Slicer.SetMembersSelected(values);
                // do not set selected if matching search is multiselect - leave search results open until user closes
                if (!ViewModel.IsMultiSelect)
                {
                    SetupSelectedMembers(true);
                    ViewModel.ShowSearchResults = false;
                }
            }

        }

        ListView _recentSearch;

        private void RecentSearch_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems != null & e.AddedItems.Count > 0)
            {
                // Fills the box and runs DoSearch at once; if a search is still running, DoSearch
                // cancels it instead of starting a new one.
                _searchTextBox.Text = e.AddedItems[0].ToString();
                // and do the search instantly
                DoSearch();
            }
        }

        private void SearchTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            _searchTextBox = sender as TextBox;
        }

        private void TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Return on key-up starts the search and is marked handled so it goes no further.
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                DoSearch();
            }
        }

        /// <summary>
        /// Closes the search results
        /// </summary>
        private void CloseSearch_Click(object sender, RoutedEventArgs e)
        {
            // Any running search is cancelled and its results cleared before the panel is hidden.
            if (ViewModel.IsSearching)
            {
                ViewModel.CancelSearch();
                ViewModel.SearchResults.Clear();
            }
            ViewModel.ShowSearchResults = false;
        }

        /// <summary>
        /// Search
        /// </summary>
        private void Search_Click(object sender, RoutedEventArgs e)
        {
            // In the case of the empty string, we make sure the box is at least visible, but do no serach
            ShowSearchResults();
            // Because DoSearch toggles, clicking Search while a search is running cancels it.
            DoSearch();
        }

        private void RecentSearch_Loaded(object sender, RoutedEventArgs e)
        {
            _recentSearch = sender as ListView;
        }

        /// <summary>
        /// Tree item under the last descendants context menu; the check and uncheck handlers act on
        /// it.
        /// </summary>
        DimensionSlicerItemViewModel _contextItem;

        private void TreeView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // This tree view's items all using ItemContainerStyle to add the event handlers, so the element chosen here will always be the FE created by the Treeviewitem (due to input testing)
            object o = (e.OriginalSource as FrameworkElement)?.DataContext ?? (e.OriginalSource as FrameworkContentElement)?.DataContext;
            // The custom menu opens at the mouse only for item view models when the view model
            // allows it, and the event is marked handled so no default menu appears; otherwise the
            // stored item is cleared.
            if (o is DimensionSlicerItemViewModel dimsvm && ViewModel.CanHaveTreeDescendantsContextMenu)
            {
                _contextItem = dimsvm;

                var menu = Resources["TreeDescendantsContextMenu"] as System.Windows.Controls.ContextMenu;
                // A content element is not a UIElement, so its parent is used as the placement
                // target instead.
                var placementTarget = e.OriginalSource as UIElement ?? (e.OriginalSource as FrameworkContentElement).Parent as UIElement;
                if (placementTarget != null)
                {
                    menu.PlacementTarget = placementTarget;
                    menu.Placement = PlacementMode.MousePoint;
                    menu.IsOpen = true;
                }
                e.Handled = true;
            }
            else
            {
                _contextItem = null;
            }
        }

        private async void CheckChildren_Click(object sender, RoutedEventArgs e)
        {
            // The four menu handlers map to check or uncheck, and to direct children only or all
            // descendants.
            await ChangeChecks(true, false);
        }

        private async void CheckDescendants_Click(object sender, RoutedEventArgs e)
        {
            await ChangeChecks(true, true);
        }

        private async void UncheckChildren_Click(object sender, RoutedEventArgs e)
        {
            await ChangeChecks(false, false);
        }

        private async void UncheckDescendants_Click(object sender, RoutedEventArgs e)
        {
            await ChangeChecks(false, true);
        }

        private async Task ChangeChecks(bool check, bool recurse)
        {
            // Depends on _contextItem having been set by TreeView_ContextMenuOpening before the
            // menu was shown.
            await _contextItem.SetDescendantsChecked(check, recurse);
        }
    }
}
