/*
 * Shows a viewport's rendered image inside a set of synchronised scroll viewers, and turns mouse
 * clicks, moves and leaves on that image into point coordinates passed to a ViewportViewModel.
 * Cell and refresh events raised by the view model are re-raised or forwarded through the
 * HookViewModelEvents and UnhookViewModelEvents pair. In-place editing overlays the editingBox
 * text box on a cell in HandleCellEdit. EndEdit writes the typed text back to that cell and hides
 * the box, and it runs before every click dispatch and every refresh, so a pending edit is
 * committed before the view changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using Cursors = System.Windows.Input.Cursors;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using Grid = System.Windows.Controls.Grid;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
    /// <summary>
    /// Interaction logic for ViewPortView.xaml
    /// </summary>
    public partial class ViewportView : ExcelResizeableControl, IViewport
    {
        #region Private Fields

        /// <summary>
        /// Context whose Workbook is used when deleting the viewport and when reporting refresh
        /// requests to the add-in.
        /// </summary>
        private TalmeVio.ViewModel.ApplicationContext _ctx;

        /// <summary>
        /// Cell currently shown in editingBox. HandleCellEdit sets it, EndEdit writes to it and
        /// resets it, and it is null when no edit is open.
        /// </summary>
        private TalmeVio.Model.Range _editingCell = null;

        #endregion

        #region Constructors

        /// <summary>
        /// Builds its own ViewportViewModel from the given context and makes it the DataContext,
        /// which the ViewModel property reads back.
        /// </summary>
        public ViewportView(TalmeVio.ViewModel.ApplicationContext ctx, TalmeVio.Excel.Model.WorkbookSet wbs)
        {
            InitializeComponent();

            _ctx = ctx;
            _wbs = wbs;

            ViewportViewModel newVm = new ViewportViewModel(_ctx);
            DataContext = newVm;
        }

        /// <summary>
        /// Resolves the context and workbook set from the service provider instead of taking them
        /// as arguments, and sets no DataContext. ViewModel stays null until one is assigned, which
        /// is why the members below use null-conditional access.
        /// </summary>
        public ViewportView()
        {
            InitializeComponent();

            _ctx = ServiceProvider.Current.GetInstance<TalmeVio.ViewModel.ApplicationContext>();
            _wbs = ServiceProvider.Current.GetInstance<WorkbookSet>();
            DashboardItemView.OnNewDashboardControl(this);
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Delegates to the view model. With no view model the getter yields null and the setter
        /// does nothing.
        /// </summary>
        public TalmeVio.Model.Viewport Viewport
        {
            get => ViewModel?.Viewport;
            set => ViewModel?.SetViewport(value);
        }

        public ViewportViewModel ViewModel => DataContext as ViewportViewModel;

        /// <summary>
        /// Falls back to Guid.Empty while no viewport is attached.
        /// </summary>
        public override Guid Guid => Viewport?.Guid ?? Guid.Empty;

        public override IFloatingObject FloatingObject => Viewport;

        #endregion

        #region Events

        public event EventHandler<EventArgs<TalmeVio.Model.Range>> CellDoubleClick;

        public event EventHandler<EventArgs<Tuple<TalmeVio.Model.Range, System.Drawing.Rectangle>>> CellClick;

        private void OnCellDoubleClick(TalmeVio.Model.Range range) =>
            CellDoubleClick?.Invoke(this, new EventArgs<TalmeVio.Model.Range>(range));

        #endregion

        #region Overrides

        /// <summary>
        /// Only a ViewportViewModel is wired up. Popup viewports also hide design items, and the
        /// view refreshes immediately unless it sits on a dashboard sheet.
        /// </summary>
        public override void HookViewModelEvents(ResizeableControlViewModel newvm)
        {
            if (newvm is ViewportViewModel vwPortVM)
            {
                vwPortVM.CellDoubleClick += ViewModel_CellDoubleClick;
                vwPortVM.CellClick += ViewModel_CellClick;
                vwPortVM.RefreshRequiredReports += ViewModel_RefreshRequiredReports;
                vwPortVM.Edited += Vm_Edited;

                if (IsPopupViewPort)
                {
                    vwPortVM.HideDesignItems = true;
                }

                //If not in a dashboard refresh the whole viewport, this is so row/column formatting is correct
                //The refresh in the dashboard must be triggered out side the viewport.
                if (!(vwPortVM.Workbook.Worksheets.Where(ws => ws.AllViewports.Any(vp => vp.Guid == ViewModel.Viewport?.Guid))?.FirstOrDefault()?.IsDashboard ?? false))
                {
                    RefreshView();
                }
            }
        }

        private void Vm_Edited(object sender, EventArgs e)
        {
            OnUpdatePlacement();
        }

        /// <summary>
        /// Mirrors HookViewModelEvents handler for handler, so a replaced view model no longer
        /// calls into this control.
        /// </summary>
        public override void UnhookViewModelEvents(ResizeableControlViewModel oldvm)
        {
            if (oldvm is ViewportViewModel vwPortVM)
            {
                vwPortVM.CellDoubleClick -= ViewModel_CellDoubleClick;
                vwPortVM.CellClick -= ViewModel_CellClick;
                vwPortVM.RefreshRequiredReports -= ViewModel_RefreshRequiredReports;
                vwPortVM.Edited -= Vm_Edited;
            }
        }

        private void ViewModel_RefreshRequiredReports(object sender, EventArgs e)
        {
            // Lets the AddIn know that something it is interested in has occurred.
            DependencyInjection.OnUiHookEvent(this, "RefreshRequiredReports", _ctx.Workbook);
        }

        private void ViewModel_CellClick(object sender, EventArgs<Tuple<TalmeVio.Model.Range, System.Drawing.Rectangle>> e)
        {
            CellClick?.Invoke(this, e);
        }

        private void ViewModel_CellDoubleClick(object sender, EventArgs<TalmeVio.Model.Range> e)
        {
            OnCellDoubleClick(e.Data);
        }

        /// <summary>
        /// Returns false and changes nothing unless the user answers Yes. Otherwise it clears the
        /// workbook's refresh formula for this viewport, then removes the viewport from every
        /// worksheet that lists it.
        /// </summary>
        public override bool DoDelete()
        {
            // look for consequences
            if (System.Windows.MessageBox.Show(
                TextResources.GetString("deleteViewportCheck"),
                TextResources.AddinName,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
                return false;

            _ctx.Workbook.ClearRefreshFormula("viewport", Viewport);

            foreach (TalmeVio.Model.Worksheet ws in _ctx.Workbook.Worksheets)
            {
                if (ws.Viewports.Contains(Viewport))
                    ws.Viewports.Remove(Viewport);
            }

            return true;
        }

        /// <summary>
        /// EndEdit runs before ViewModel.Refresh so text still in the edit box is stored in the
        /// cell before the viewport is redrawn. The AfterRefreshView and data-changed notifications
        /// follow the refresh.
        /// </summary>
        public void RefreshView(bool blnUpdateSplitLocation = false)
        {
            if (ViewModel != null)
            {
                EndEdit();
                ViewModel.Refresh(blnUpdateSplitLocation, true);
                OnAfterRefreshView();
                OnDataChanged();
            }
        }

        public event EventHandler AfterRefreshView;
        protected virtual void OnAfterRefreshView()
        {
            EventHandler handler = AfterRefreshView;
            handler?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// The main scroller drives the frozen panes: the top-right pane follows its horizontal
        /// offset and the bottom-left pane its vertical offset.
        /// </summary>
        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            topRightScroller.ScrollToHorizontalOffset(e.HorizontalOffset);
            bottomLeftScroller.ScrollToVerticalOffset(e.VerticalOffset);

            //Reset scroll bar padding
            topRightScroller.Padding = new Thickness(0);
            topRightScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden; //Bug where vertical sb shows, seems to be only when horizontal sb is present.
            bottomLeftScroller.Padding = new Thickness(0);
            bottomLeftScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden; //Bug where horizontal sb shows, seems to be only when vertical sb is present.

            //Update padding is needed
            if ((ViewModel?.IsSplitVertical ?? false) && mainScroller.ComputedHorizontalScrollBarVisibility == Visibility.Visible)
            {
                bottomLeftScroller.Padding = new Thickness(0, 0, 0, SystemParameters.ScrollHeight);
            }
            if ((ViewModel?.IsSplitHorizonal ?? false) && mainScroller.ComputedVerticalScrollBarVisibility == Visibility.Visible)
            {
                topRightScroller.Padding = new Thickness(0, 0, SystemParameters.ScrollWidth, 0);
            }
        }

        /// <summary>
        /// Tells FormExtensions that the user interacted before any hit-testing happens.
        /// </summary>
        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FormExtensions.OnUserInteractionOccurred();

            if (sender is System.Windows.Controls.Image clicked)
            {
                // The image may sit directly in a ScrollViewer or inside a Grid within one; either
                // way the scroller is found so its offsets count toward the location.
                ScrollViewer scroller = clicked.Parent is Grid par ? (par.Parent as ScrollViewer) : (clicked.Parent as ScrollViewer);
                Point loc = GetMouseLocation(this, clicked, scroller, out double xscale, out double yscale);

                //End Editing if valid selection made.
                EndEdit();

                // A second click within the double-click interval arrives with ClickCount 2 and
                // goes to ImageDoubleClicked instead of ImageClicked. The right-button branch is
                // reached only when the left button is not pressed.
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    if (e.ClickCount == 2)
                    {
                        ViewModel.ImageDoubleClicked(loc, xscale, yscale);
                    }
                    else
                    {
                        ViewModel.ImageClicked(loc, xscale, yscale);
                    }
                }
                else if (e.RightButton == MouseButtonState.Pressed)
                {
                    ViewModel.ImageRightClicked(loc, xscale, yscale);
                }
            }
        }

        /// <summary>
        /// The mouse position is taken relative to relativeElement, and the scroller's offsets are
        /// added so the point lies in full image space rather than visible space. It is then
        /// converted from device-independent units to points and truncated to whole numbers.
        /// </summary>
        internal static Point GetMouseLocation(UIElement relativeElement, System.Windows.Controls.Image clicked, ScrollViewer scroller, out double xscale, out double yscale)
        {
            //Get relative click position
            System.Windows.Point clickPos = clicked.TranslatePoint(Mouse.GetPosition(clicked), relativeElement);
            if (scroller != null)
            {
                clickPos.Offset(scroller.HorizontalOffset, scroller.VerticalOffset);    //Account for scrolling offsets
            }

            // The scale is the ratio of the image's source size to its displayed size. For
            // example, a source 800 wide shown at 400 gives xscale 2, letting the view model map
            // points back onto the rendered bitmap.
            xscale = clicked.Source.Width / clicked.ActualWidth;
            yscale = clicked.Source.Height / clicked.ActualHeight;

            return new Point((int)UserControlExtension.DUIToPoints(clickPos.X), (int)UserControlExtension.DUIToPoints(clickPos.Y));
        }
        /// <summary>
        /// Does nothing for popup viewports. Otherwise it remembers the cell and, if that cell is
        /// valid, places editingBox over the given rectangle with its current value.
        /// </summary>
        public bool HandleCellEdit(TalmeVio.Model.Range curPos, Rectangle position)
        {
            if (!IsPopupViewPort)
            {
                _editingCell = curPos;

                if (_editingCell?.IsValid ?? false)
                {
                    editingBox.Text = _editingCell.Value?.ToString();
                    // The rectangle arrives in points and is converted to device-independent
                    // units. The +1 offset starts the box just inside the cell's top-left edge.
                    editingBox.Margin = new Thickness(position.X.PointsToDUI() + 1, position.Y.PointsToDUI() + 1, -1, -1);
                    editingBox.Width = position.Width.PointsToDUI();
                    editingBox.Height = position.Height.PointsToDUI();
                    editingBox.Visibility = Visibility.Visible;
                    editingBox.Focus();

                    // The handler is added to the hosting window only, and any earlier copy is
                    // removed first, so repeated edits keep a single handler.
                    Window host = Window.GetWindow(this);
                    host?.RemoveHandler(Keyboard.KeyUpEvent, new KeyEventHandler(GlobalKeyUp));
                    host?.AddHandler(Keyboard.KeyUpEvent, new KeyEventHandler(GlobalKeyUp));
                }
            }

            return false;
        }

        private void GlobalKeyUp(object sender, KeyEventArgs e)
        {
        }

        public bool IsPopupViewPort { get; set; } = false;

        /// <summary>
        /// Acts only while the box is visible, so repeated calls are harmless. The text is written
        /// back only if the cell is still valid, and the box is then hidden and the cell reference
        /// dropped either way.
        /// </summary>
        private void EndEdit()
        {
            if (editingBox.Visibility == Visibility.Visible)
            {
                if (_editingCell?.IsValid ?? false)
                {
                    _editingCell.Value = editingBox.Text;
                }

                editingBox.Visibility = Visibility.Collapsed;
                _editingCell = null;
            }
        }

        /// <summary>
        /// While an edit is open, focus arriving anywhere on the control is passed on to the edit
        /// box, so typing continues to reach the cell being edited.
        /// </summary>
        private void userControl_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if(editingBox.Visibility == Visibility.Visible)
            {
                editingBox.Focus();
            }
        }

        private void userControl_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
        }

        private void ExcelResizeableControl_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
        }
        #endregion

        /// <summary>
        /// Marks the event handled and passes the same point and scale computation used for clicks
        /// to the view model's ImageMove.
        /// </summary>
        private void Image_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {

            if (sender is System.Windows.Controls.Image hovered)
            {
                ScrollViewer scroller = hovered.Parent is Grid par ? (par.Parent as ScrollViewer) : (hovered.Parent as ScrollViewer);
                Point loc = GetMouseLocation(this, hovered, scroller, out double xscale, out double yscale);
                e.Handled = true;
                ViewModel.ImageMove(loc, xscale, yscale);
            }

        }
        /// <summary>
        /// Null-conditional because the parameterless constructor leaves the view model unset until
        /// a DataContext is given.
        /// </summary>
        private void Image_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ViewModel?.ImageMouseLeave();
        }
    }
}
