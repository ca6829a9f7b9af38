/*
 * Shows a paged viewport, which is a set of viewports plus overlay images, and links its view
 * model to the workbook. The constructors take the application context and workbook set, either
 * from the service provider or as arguments. HookViewModelEvents subscribes to the view model,
 * whose events then jump to linked cells, write output parameters into cells, or take an undo
 * snapshot and update placement. In edit mode, changing the active overlay attaches a
 * resize-and-move adorner, and its drag and resize events change the overlay's margins and size.
 * Cell clicks from the viewports are passed on only when not editing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Model;
using TalmeVio.Excel.Model;
using TalmeVio.Controller;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.Resources;
using System.Drawing;
using PagedViewport = TalmeVio.Model.PagedViewport;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
    /// <summary>
    /// Interaction logic for PagedViewportView.xaml
    /// </summary>
    public partial class PagedViewportView : ExcelResizeableControl, IPagedViewport
    {
        // keep a reference to the application context
        private ApplicationContext _ctx;

        /// <summary>
        /// Adorner on the active overlay, or null when none is shown; HideEditingOverlay detaches
        /// it and unsubscribes from it.
        /// </summary>
        private ResizeAndMoveAdorner _overlayresizer;

        /// <summary>
        /// Holds the last value given to IsEditing, even with no view model present, so
        /// HookViewModelEvents can copy it onto a view model attached later.
        /// </summary>
        private Boolean _isEditing = false;

        // Constructor
        public PagedViewportView()
        {
            // This constructor sets no DataContext of its own, so ViewModel stays null until one
            // is supplied.
            InitializeComponent();

            _ctx = ServiceProvider.Current.GetInstance<ApplicationContext>();
            _wbs = ServiceProvider.Current.GetInstance<WorkbookSet>();

            // Only this constructor registers the control with DashboardItemView.
            DashboardItemView.OnNewDashboardControl(this);
        }

        public PagedViewportView(ApplicationContext ctx, WorkbookSet wbs)
        {
            InitializeComponent();

            _ctx = ctx;
            _wbs = wbs;

            // The two-argument constructor builds its own view model from the given context.
            PagedViewportViewModel vm = new PagedViewportViewModel(_ctx);
            this.DataContext = vm;
        }

        /// <summary>
        /// View models of any other type are ignored; pushing _isEditing makes a newly hooked view
        /// model match the editing state already set on the control.
        /// </summary>
        public override void HookViewModelEvents(ResizeableControlViewModel newvm)
        {
            PagedViewportViewModel vm = newvm as PagedViewportViewModel;
            if (vm != null)
            {
                vm.PropertyChanged += Vm_PropertyChanged;
                vm.LinkTo += ViewModel_LinkTo;
                vm.OutputRange += ViewModel_OutputRange;
                vm.Edited += ViewModel_Edited;
                vm.IsEditing = _isEditing;
            }
        }

        /// <summary>
        /// Removes the same four handlers Hook added, so a replaced view model no longer calls into
        /// this control.
        /// </summary>
        public override void UnhookViewModelEvents(ResizeableControlViewModel oldvm)
        {
            PagedViewportViewModel vm = oldvm as PagedViewportViewModel;
            if (vm != null)
            {
                vm.PropertyChanged -= Vm_PropertyChanged;
                vm.LinkTo -= ViewModel_LinkTo;
                vm.OutputRange -= ViewModel_OutputRange;
                vm.Edited -= ViewModel_Edited;
            }
        }

        private void ViewModel_Edited(object sender, EventArgs e)
        {
            // Trigger undo snapshot before. Undo on PagedViewport will remove the added viewports.
            FormExtensions.OnUserInteractionOccurred();
            OnUpdatePlacement();
        }

        /// <summary>
        /// Gathers the parameters to write: the active overlay's name into OutputOverlayRange when
        /// that range is valid, then the overlay's own outputs. For example, a valid range plus two
        /// overlay outputs gives three parameters; an empty collection writes nothing and raises no
        /// event.
        /// </summary>
        private void ViewModel_OutputRange(object sender, EventArgs e)
        { 
            OutputParameterCollection op = new OutputParameterCollection();
            if (ViewModel.OutputOverlayRange?.Range?.IsValid == true && ViewModel.ActiveOverlay != null)
            {
                op.Add(new OutputParameter(ViewModel.OutputOverlayRange.Range, new StringVariable(ViewModel.ActiveOverlay.Name)));
            }
            if (ViewModel.ActiveOverlay?.Overlay.Outputs != null)
            {
                op.AddRange(ViewModel.ActiveOverlay?.Overlay.Outputs);
            }

            if (op.Count > 0)
            {
                List<DimensionSlicer> slicersChanged;
                // The using block disposes the ExcelHideUpdate scope once output is written, even
                // if Output throws.
                using (new ExcelHideUpdate(_wbs.Application))
                {
                    OutputParameterController opc = new OutputParameterController(_ctx.DataEngine, _ctx.Workbook);
                    opc.Output(op, out slicersChanged);
                }

                // Slicers changed by the output are broadcast after the update scope has closed.
                DependencyInjection.OnUiHookEvent(this, "DimensionSlicerMembersChanged", slicersChanged);
            }
        }

        /// <summary>
        /// Activates the sheet and then the range of the active overlay's link target; any failure,
        /// including a failed cast, is swallowed and the jump is simply skipped.
        /// </summary>
        private void ViewModel_LinkTo(object sender, EventArgs e)
        {
            TalmeVio.Model.Range linkRange = this.ViewModel.ActiveOverlay?.LinkToRange?.Range;
            if (linkRange != null)
            {
                try
                {
                    ((TalmeVio.Excel.Model.Worksheet)linkRange.Worksheet).Activate();
                    ((TalmeVio.Excel.Model.Range)linkRange).Activate();
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Get the paged viewport this control is linked to via its guid
        /// </summary>
        public PagedViewport PagedViewport { get { return ViewModel?.PagedViewport; } set { if (ViewModel != null) { ViewModel.SetPagedViewport(value); } } }
        /// <summary>
        /// Null whenever DataContext is not a PagedViewportViewModel; PagedViewport then reads as
        /// null and Guid as Guid.Empty.
        /// </summary>
        public PagedViewportViewModel ViewModel { get { return DataContext as PagedViewportViewModel; } }

        public override Guid Guid
        {
            get { return PagedViewport != null ? PagedViewport.Guid : Guid.Empty; }
        }

        public override IFloatingObject FloatingObject { get { return PagedViewport; } }

        /// <summary>
        /// Fires after the control has been refreshed (i.e. after a refresh called of any kind)
        /// </summary>
        public event EventHandler AfterRefreshView;
        protected virtual void OnAfterRefreshView()
        {
            // Copying to a local keeps a handler removed between the null check and the call from
            // causing a null call.
            EventHandler handler = AfterRefreshView;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public event EventHandler<EventArgs<TalmeVio.Model.Range>> CellDoubleClick;
        public event EventHandler<EventArgs<Tuple<TalmeVio.Model.Range, Rectangle>>> CellClick;

        /// <summary>
        /// A new ActiveOverlay rebuilds the adorner and refreshes data; a new ActiveViewPort only
        /// refreshes data. Leaving edit mode removes the adorner, but entering it adds none until
        /// the active overlay next changes.
        /// </summary>
        private void Vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ActiveOverlay")
            {
                OnActiveOverlayChanged();
                OnDataChanged();
            }

            if (e.PropertyName == "ActiveViewPort")
            {
                OnDataChanged();
            }

            if (e.PropertyName == "IsEditing")
            {
                if (this.ViewModel?.IsEditing == false)
                {
                    // ensure editing overlay disappeared.
                    HideEditingOverlay();
                }
            }
        }

        private void OnActiveOverlayChanged()
        {
            // Overlays get resize handles only in edit mode.
            if (!IsEditing) return;

            // GetAdornerLayer gives null when no adorner layer exists above this element; nothing
            // is attached then.
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(this);
            if (layer != null)
            {
                // The old adorner is removed first so at most one is ever attached.
                HideEditingOverlay();

                if (ViewModel.ActiveOverlay != null)
                {
                    // The container is the element the items control generated for the overlay;
                    // the adorner sits on it and resizes its first visual child. A missing or
                    // empty container leaves no adorner.
                    UIElement container = overlayControls.ItemContainerGenerator.ContainerFromItem(ViewModel.ActiveOverlay) as UIElement;
                    if (container != null && VisualTreeHelper.GetChildrenCount(container) > 0)
                    {
                        UIElement itemOfInterest = VisualTreeHelper.GetChild(container, 0) as UIElement;

                        _overlayresizer = new ResizeAndMoveAdorner(container, itemOfInterest, true);
                        _overlayresizer.UpdatePosition += _overlayresizer_UpdatePosition;
                        _overlayresizer.UpdateSize += _overlayresizer_UpdateSize;
                        layer.Add(_overlayresizer);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when there is no adorner layer or no adorner.
        /// </summary>
        private void HideEditingOverlay()
        {
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(this);
            if (layer != null && _overlayresizer != null)
            {
                layer.Remove(_overlayresizer);
                _overlayresizer.UpdatePosition -= _overlayresizer_UpdatePosition;
                _overlayresizer.UpdateSize -= _overlayresizer_UpdateSize;
                _overlayresizer = null;
            }
        }

        /// <summary>
        /// NaN on an axis means no change there. Otherwise the delta is converted from
        /// device-independent units to points and added, with the result clamped at zero. For
        /// example, width 10 with a delta that converts to -15 ends at 0, not -5.
        /// </summary>
        private void _overlayresizer_UpdateSize(object sender, EventArgs<SizeF> e)
        {
            if (!Single.IsNaN(e.Data.Width))
            {
                double width = ViewModel.ActiveOverlay.Width;
                ViewModel.ActiveOverlay.Width += UserControlExtension.DUIToPoints(e.Data.Width);
                if (ViewModel.ActiveOverlay.Width <= 0) ViewModel.ActiveOverlay.Width = 0;
            }

            if (!Single.IsNaN(e.Data.Height))
            {
                double height = ViewModel.ActiveOverlay.Height;
                ViewModel.ActiveOverlay.Height += UserControlExtension.DUIToPoints(e.Data.Height);
                if (ViewModel.ActiveOverlay.Height <= 0) ViewModel.ActiveOverlay.Height = 0;
            }
        }

        /// <summary>
        /// Moves the overlay by changing the margin on its anchored side and zeroing the opposite
        /// one. A right-aligned overlay with RightMargin 20 dragged by X=5 gets RightMargin 15 and
        /// LeftMargin 0; a left-aligned one with LeftMargin 20 gets 25.
        /// </summary>
        private void _overlayresizer_UpdatePosition(object sender, EventArgs<PointF> e)
        {
            if (ViewModel.ActiveOverlay.HAlignment == PagedViewportOverlayHorizontalAlignment.Right)
            {
                ViewModel.ActiveOverlay.RightMargin -= e.Data.X;
                ViewModel.ActiveOverlay.LeftMargin = 0;
            }
            else
            {
                ViewModel.ActiveOverlay.LeftMargin += e.Data.X;
                ViewModel.ActiveOverlay.RightMargin = 0;
            }
            if (ViewModel.ActiveOverlay.VAlignment == PagedViewportOverlayVerticalAlignment.Bottom)
            {
                ViewModel.ActiveOverlay.BottomMargin -= e.Data.Y;
                ViewModel.ActiveOverlay.TopMargin = 0;
            }
            else
            {
                ViewModel.ActiveOverlay.TopMargin += e.Data.Y;
                ViewModel.ActiveOverlay.BottomMargin = 0;
            }
        }

        /// <summary>
        /// Do delete. Return true if delete should occur.
        /// </summary>
        public override bool DoDelete()
        {
            // On Yes, clears the refresh formula of every inner viewport and removes this paged
            // viewport from each worksheet that holds it, then returns true; on No nothing
            // changes.
            if (MessageBox.Show(TextResources.GetString("deleteViewportCheck"), TextResources.AddinName, 
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                foreach (var vp in PagedViewport.Viewports)
                {
                    _ctx.Workbook.ClearRefreshFormula("viewport", vp);
                }

                // remove from the worksheet             
                foreach (var worksheet in _ctx.Workbook.Worksheets)
                {
                    if (worksheet.PagedViewports.Contains(PagedViewport))
                    {
                        worksheet.PagedViewports.Remove(PagedViewport);
                    }
                }

                return true;
            }
            return false;
        }

        public bool IsEditing
        {
            // Reads the view model, not _isEditing, so it is false while no view model is attached
            // even after the setter ran.
            get { return ViewModel?.IsEditing == true; } 
            // The value is stored even without a view model so a later hook can apply it.
            set { _isEditing = value; if (ViewModel != null) ViewModel.IsEditing = _isEditing; }
        }

        /// <summary>
        /// Checks if the viewport with the specified guid exists on this viewport
        /// </summary>
        public bool HasViewPort(Guid guid)
        {
            // Matches inner viewport Guids, not this paged viewport's own Guid.
            return ViewModel.PagedViewport.Viewports.Exists(v => v.Guid == guid);
        }

        public void RefreshViewport(Guid guid)
        {
            // Only the first view model matching the Guid is refreshed; an unknown Guid does
            // nothing.
            var vm = ViewModel.ViewPorts.FirstOrDefault(v => v.Viewport.Guid == guid);
            if (vm != null)
            {
                vm.Refresh(true, true);
            }
        }

        /// <summary>
        /// Refreshes the active viewport and then every overlay image, then raises AfterRefreshView
        /// before OnDataChanged.
        /// </summary>
        public void RefreshView()
        {
            _activeViewPort.RefreshView(false);

            // also refresh overlays
            foreach (ViewportOverlayViewModel vm in ViewModel.Overlays)
            {
                vm.RefreshImage();
            }

            OnAfterRefreshView();
            OnDataChanged();
        }

        /// <summary>
        /// The active viewport.
        /// </summary>
        public ViewportViewModel ActiveViewport { 
            get 
            { 
                return ViewModel.ActiveViewPort;
            }
            set
            {
                // Assigning only when the value differs keeps an unchanged viewport from reaching
                // the view model's setter.
                if (ViewModel.ActiveViewPort != value)
                    ViewModel.ActiveViewPort = value;
            }
        }

        /// <summary>
        /// Returning false reports the edit as not handled.
        /// </summary>
        public bool HandleCellEdit(TalmeVio.Model.Range curPos, Rectangle position)
        {
            // not implemented for paged controls
            return false;
        }

        /// <summary>
        /// Supports only WPF Cell events. Doesn't Handle cell selection events. 
        /// Will bubble up from the Activeviewport.
        /// </summary>
        private void ViewportView_CellClick(object sender, EventArgs<Tuple<TalmeVio.Model.Range, Rectangle>> e)
        {
            // While editing, clicks are dropped; otherwise they are raised again with the original
            // sender, not this control.
            if (!this.ViewModel.IsEditing)
            {
                if (CellClick != null)
                    CellClick(sender, e);
            }
        }
        /// <summary>
        /// Double-clicks follow the same editing rule as single clicks.
        /// </summary>
        private void ViewportView_CellDoubleClick(object sender, EventArgs<TalmeVio.Model.Range> e)
        {
            if (!this.ViewModel.IsEditing)
            {
                if (CellDoubleClick != null)
                    CellDoubleClick(sender, e);
            }
        }
    }
}
