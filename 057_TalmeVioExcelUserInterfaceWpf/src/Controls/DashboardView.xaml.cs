/*
 * Hosts a dashboard, which is a WPF grid of rows and columns that dashboard items are placed into.
 * Each row or column is sized either as an equal star share or at a fixed point size kept in the
 * view model's FixedRows and FixedColumns. The view model is created in the constructor and held
 * as DataContext, and it is the shared state. Its change events, splitter drags, header menu
 * handlers and size changes all lead to RedrawDashboard. That method sizes the border and design
 * grid, picks a dashboard target from the physical screen diagonal, applies fixed sizes to the
 * layout grids and, at ContextIdle, rebuilds the headers. In design mode, mouse presses and drags
 * select a rectangular active cell, which Insert uses to place a new item; many changes hide that
 * selection first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TalmeVio.Collections;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Wpf.Controls.Excel;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using Brush = System.Windows.Media.Brush;
using Brushes= System.Windows.Media.Brushes;
using Color = System.Drawing.Color;
using Control= System.Windows.Controls.Control;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Grid = System.Windows.Controls.Grid;
using Range = TalmeVio.Model.Range;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls
{
    /// <summary>
    /// Interaction logic for DashboardView.xaml
    /// </summary>
    public partial class DashboardView : UserControl, IDashboardSheet
    {
        /// <summary>
        /// Context from the constructor; Insert uses it to build item view models, and the keyboard
        /// shortcuts use it to reach the workbook.
        /// </summary>
        private ApplicationContext _ctx;
        /// <summary>
        /// Re-entrancy flag for RedrawDashboard. It is true only while a redraw runs and is reset
        /// in that method's finally block.
        /// </summary>
        private bool _inRedraw;

        /// <summary>
        /// Header indices last right-clicked, recorded by the header PreviewMouseRightButtonDown
        /// handlers. The row and column menu handlers, SetHeight_Click and SetWidth_Click read
        /// them. Both start at 0, so a menu action before any right-click targets the first row or
        /// column.
        /// </summary>
        private int _activeColumn = 0;
        private int _activeRow = 0;


        /// <summary>
        /// The sheet-object members answer with fixed values: an empty Guid, no top-left cell, and
        /// always printable.
        /// </summary>
        public Guid Guid => Guid.Empty;

        public Range TopLeftCell => null;

        public bool PrintObject => true;

        public event EventHandler PrintObjectChanged;

        void OnPrintObjectChanged()
        {
            this.PrintObjectChanged?.Invoke(this, new EventArgs());
        }

    
        /// <summary>
        /// Order matters here. InitializeComponent creates the named parts, and DataContextChanged
        /// is hooked before DataContext is set so the handler subscribes to the new view model.
        /// </summary>
        public DashboardView(ApplicationContext ctx)
        {
            this.InitializeComponent();

            this.DataContextChanged += DashboardView_DataContextChanged;

            // Loads WPF's internal nested GridLinesRenderer type by its assembly-qualified name.
            // It replaces that type's two private static dash pens with solid light-gray 1-unit
            // pens, so grids with ShowGridLines draw plain light-gray lines. Because the fields
            // are static, the change applies to every Grid in the process, not just this control.
            Type gridLinesRendererType = Type.GetType("System.Windows.Controls.Grid+GridLinesRenderer,PresentationFramework, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
            var gridLinesRenderer = Activator.CreateInstance(gridLinesRendererType);

            Object p = new Pen(Brushes.LightGray, 1);

            gridLinesRenderer.GetType().GetField("s_oddDashPen", BindingFlags.Static | BindingFlags.NonPublic).SetValue(gridLinesRenderer,p);
            gridLinesRenderer.GetType().GetField("s_evenDashPen", BindingFlags.Static | BindingFlags.NonPublic).SetValue(gridLinesRenderer, new Pen(Brushes.LightGray, 1));

            _ctx = ctx;

            // Assigning the DataContext raises DataContextChanged, which attaches the property and
            // fixed-size handlers to this view model.
            this.DataContext = new DashboardViewModel(ctx);

        }



        /// <summary>
        /// Draws each NewSmallmultipleView descendant into the GDI+ Graphics at its offset within
        /// this control. For each view, the origin is moved to the view's top-left point, the view
        /// paints itself, and the transform is reset before the next view. Calls made for a resize
        /// return before drawing anything.
        /// </summary>
        public void AfterPrintUserControl(Graphics g, bool fromResize)
        {
            if (fromResize)
                return;

            foreach (var item in _itemsControl.FindChildren(typeof(NewSmallmultipleView)))
            {
                var v = item as NewSmallmultipleView;

                Point pt = v.TransformToAncestor(this).Transform(new Point(0, 0));

                g.TranslateTransform((float)pt.X, (float)pt.Y );
                v.PrintUserControl(g);
                g.ResetTransform();
            }

        }
        /// <summary>
        /// Draws nothing and returns false; the child views are drawn in AfterPrintUserControl.
        /// </summary>
        public bool PrintUserControl(Graphics g)
        {
            return false;
        }

        /// <summary>
        /// Moves both subscriptions from the old view model to the new one, so only the current
        /// DataContext drives redraws. An old value that is not a DashboardViewModel is skipped.
        /// </summary>
        private void DashboardView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

            if (e.OldValue != null)
            {
                DashboardViewModel vp = e.OldValue as DashboardViewModel;

                if (vp != null)
                {
                    vp.PropertyChanged -= Vp_PropertyChanged;
                    vp.FixedColumnRowsChanged -= Vp_FixedColumnRowsChanged;
                }
            }
            if (e.NewValue != null)
            {
                DashboardViewModel vp = e.NewValue as DashboardViewModel;

                vp.PropertyChanged += Vp_PropertyChanged;
                vp.FixedColumnRowsChanged += Vp_FixedColumnRowsChanged;
            }

        }

        /// <summary>
        /// A change to the fixed sizes clears the cell selection and redraws synchronously.
        /// </summary>
        private void Vp_FixedColumnRowsChanged(object sender, EventArgs e)
        {
            HideActiveCell();
            RedrawDashboard();
        }

        private void Vp_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {

            // A null property name means all properties changed. Only layout-related properties
            // trigger a redraw, and it is posted at ContextIdle so it runs after pending layout
            // and input work.
            if (e.PropertyName == null || e.PropertyName == "Rows" ||
                e.PropertyName == "Columns" || e.PropertyName == "ViewedColumns" ||
                e.PropertyName == "ViewedRows" || e.PropertyName == "Ratio" ||
                e.PropertyName == "LockAspectRatio" || e.PropertyName == nameof(DesignMode))
            {
                this.Dispatcher.InvokeAsync(() =>
                {
                    HideActiveCell();
                    RedrawDashboard();
                }, DispatcherPriority.ContextIdle);

            }
        }


        /// <summary>
        /// Null whenever the DataContext is not a DashboardViewModel.
        /// </summary>
        public DashboardViewModel ViewModel
        {
            get
            {
                return this.DataContext as DashboardViewModel;
            }
        }

        /// <summary>
        /// The setter moves the FindControls handler from the previous dashboard to the new one, so
        /// only the current dashboard can query this view's children.
        /// </summary>
        public Dashboard Dashboard
        {
            get
            {
                return this.ViewModel.Dashboard;
            }
            set
            {
                if (this.ViewModel.Dashboard != null)
                {
                    this.ViewModel.Dashboard.FindControls -= Dashboard_FindControls;
                }

                this.ViewModel.Dashboard = value;

                if (this.ViewModel.Dashboard != null)
                {
                    this.ViewModel.Dashboard.FindControls += Dashboard_FindControls;
                }
            }
        }

        /// <summary>
        /// Answers a dashboard query with a list of every descendant of this control that matches
        /// the requested type.
        /// </summary>
        private void Dashboard_FindControls(object sender, EventArgsWithReturnValue<Type, List<object>> e)
        {
            e.Value = UserControlExtension.FindChildren(this, e.Data).ToList();

        }

        /// <summary>
        /// The view has no floating object and always fills its window.
        /// </summary>
        public IFloatingObject FloatingObject => null;

        public bool FillWindow { get => true; }

        /// <summary>
        /// Assigning a different value updates the view model and raises DataChanged; assigning the
        /// current value does nothing.
        /// </summary>
        public bool DesignMode
        {
            get
            {
                return this.ViewModel.DesignMode;
            }
            set
            {
                if (this.DesignMode != value)
                {
                    this.ViewModel.DesignMode = value;
                    this.OnDataChanged();
                }
            }
        }

        private void OnDataChanged()
        {
            DataChanged?.Invoke(this, new EventArgs());
        }

        public event EventHandler<LinkActivateRequiredEventArgs> LinkActivateRequired;

        void OnLinkActivateRequired(Range rng)
        {
            this.LinkActivateRequired?.Invoke(this, new LinkActivateRequiredEventArgs(rng));
        }

        public event EventHandler<EventArgs<Guid>> Copy;
        public event EventHandler DataChanged;
        public event EventHandler Deleted;
        public event EventHandler MoveSizeToggled;
        public event EventHandler UpdateSize;
        public event EventHandler<EventArgsWithReturnValue<Range>> GetTopLeftCell;

        /// <summary>
        /// Returns this view for any workbook and guid.
        /// </summary>
        public IDataContainer GetControl(TalmeVio.Model.Workbook book, Guid guid)
        {
            return this;
        }

        public void OnResize(SizeF size)
        {
        }

        // The dashboard fills its sheet: it is not moved, sized or deleted as a shape.
        public void OnMove(PointF pos)
        {
        }

        /// <summary>
        /// Plain stored flags; this class never reads them.
        /// </summary>
        public bool IsMoveSizeEnabled { get; set; }

        public bool IsEmbeddedInSheet { get; set; }

        /// <summary>
        /// Refuses deletion: it returns false and raises no Deleted event.
        /// </summary>
        public bool Delete()
        {
            return false;
        }


        #region IDashboardSheet Members

        /// <summary>
        /// Toggles zoom on the active item and does nothing when no item is active.
        /// </summary>
        public void Zoom()
        {
            DashboardItemViewModel item = this.ViewModel.ActiveItem;

            if (item != null)
            {
                ToggleZoom(item);
            }
        }

        /// <summary>
        /// Acts as a toggle over the whole dashboard. If any item is zoomed, even a different one,
        /// the zoom is cleared; otherwise the given item is zoomed by its guid. The redraw is
        /// posted at ContextIdle so it runs after the current input handling.
        /// </summary>
        private void ToggleZoom(DashboardItemViewModel item)
        {
            if (Dashboard.ZoomedItem != null)
            {
                Dashboard.ZoomedItemGuid = Guid.Empty;
            }
            else
            {
                Dashboard.ZoomedItemGuid = item.DashboardItem.Guid;
            }

            this.Dispatcher.InvokeAsync(() =>
            {
                RedrawDashboard();

            }, DispatcherPriority.ContextIdle);
        }

        #endregion

        /// <summary>
        /// Wraps the object in a new dashboard item and adds its view model to Items, which
        /// displays it. With a cell selection, the item takes that position and span, each span at
        /// least 1. Without one, the position fields keep the new view model's values. The
        /// selection is then hidden, so a second Insert will not reuse it.
        /// </summary>
        public void Insert(IGuidObject item, bool fromImport = false)
        {
            DashboardItem dItem = new DashboardItem() { ContainedObject = item };

            // Automatic assignment gives the item only the first category, and it is skipped for
            // imported items.
            if (Dashboard.AutoAssignCategories && Dashboard.Categories.Count > 0 && !fromImport)
            {
                dItem.AssignedCategories.Add(Dashboard.Categories.First().Guid);
            }

            DashboardItemViewModel dVM = new DashboardItemViewModel(_ctx, dItem, this.ViewModel.Categories);

            // New items follow the view model's current active target.
            dVM.ActiveTarget = this.ViewModel.ActiveTarget;

            if (this.ViewModel.ActiveCell != System.Drawing.Rectangle.Empty)
            {
                dVM.Column = this.ViewModel.ActiveCell.X;
                dVM.Row = this.ViewModel.ActiveCell.Y;
                dVM.ColumnSpan = Math.Max(1, this.ViewModel.ActiveCell.Width);
                dVM.RowSpan = Math.Max(1, this.ViewModel.ActiveCell.Height);
                dVM.IsUndefined = false;
            }

            HideActiveCell();

            this.ViewModel.Items.Add(dVM);
        }

        /// <summary>
        /// Any item's data change is forwarded as this view's DataChanged.
        /// </summary>
        private void DashboardItemView_DataChanged(object sender, EventArgs e)
        {
            OnDataChanged();
        }

        /// <summary>
        /// Removing the view model from Items lets the items control drop the matching view.
        /// </summary>
        private void DashboardItemView_Deleted(object sender, EventArgs e)
        {
            DashboardItemView view = sender as DashboardItemView;

            this.ViewModel.Items.Remove(view.ViewModel);
        }

        /// <summary>
        /// Focus on an item makes it the active item, which Zoom acts on, and clears any cell
        /// selection.
        /// </summary>
        private void DashboardItemView_GotFocus(object sender, RoutedEventArgs e)
        {
            DashboardItemView view = sender as DashboardItemView;

            this.ViewModel.ActiveItem = view.ViewModel;

            HideActiveCell();
        }

        /// <summary>
        /// A left press selects the item in the same way before the item itself handles the press.
        /// </summary>
        private void DashboardItemView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DashboardItemView view = sender as DashboardItemView;

            this.ViewModel.ActiveItem = view.ViewModel;

            HideActiveCell();
        }



        /// <summary>
        /// Each size change of the control recomputes the layout synchronously.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RedrawDashboard();
        }

        public event EventHandler<EventArgs<System.Drawing.SizeF>> IncreaseShapeSize;
        public event EventHandler UpdatePlacement;

        /// <summary>
        /// Recomputes the layout from the view model and the control's actual size. It sizes the
        /// border, sets scroll bars, sizes the design grid, picks a target, applies fixed sizes and
        /// schedules the header rebuild. Calls that arrive while a redraw is running return at
        /// once.
        /// </summary>
        public void RedrawDashboard()
        {
            if (_inRedraw)
                return;

            try
            {
                _inRedraw = true;

                if (this.ViewModel != null)
                {
                    // A nonzero ViewedRows means only that many rows fit the view, so vertical
                    // scrolling is on; ViewedColumns does the same for horizontal scrolling. Zero
                    // means every row or column is shown.
                    bool isColumnsScrolling = this.ViewModel.ViewedRows != 0;
                    bool isRowsScrolling = this.ViewModel.ViewedColumns != 0;

                    int viewedRows = isColumnsScrolling ? this.ViewModel.ViewedRows : this.ViewModel.Rows;
                    int viewedColumns = isRowsScrolling ? this.ViewModel.ViewedColumns : this.ViewModel.Columns;

                    // Each scroll bar's thickness is taken from the other dimension: a vertical
                    // bar uses width and a horizontal bar uses height.
                    double scrollWidth = isColumnsScrolling ? System.Windows.SystemParameters.ScrollWidth : 0;
                    double scrollHeight = isRowsScrolling ? System.Windows.SystemParameters.ScrollHeight : 0;
                    double height = this.ActualHeight;
                    double width = this.ActualWidth;

                    if (this.DesignMode)
                    {
                        // With a locked ratio, the border is made as large as fits while keeping
                        // height/width equal to Ratio. Example: width 1000 and Ratio 0.75 give
                        // height 750; if ActualHeight is 600, height becomes 600 and width 600 /
                        // 0.75 = 800. A 1-unit border then outlines the design area.
                        if (this.ViewModel.LockAspectRatio)
                        {
                            height = width * this.ViewModel.Ratio;

                            if (height > this.ActualHeight)
                            {
                                height = this.ActualHeight;
                                width = height / this.ViewModel.Ratio;
                            }

                            _border.Height = height;
                            _border.Width = width;
                            _border.BorderThickness = new Thickness(1);
                        }
                        else
                        {
                            _border.Height = height;
                            _border.Width = width;
                            _border.BorderThickness = new Thickness(0);
                        }
                    }
                    else
                    {
                        _border.Height = height;
                        _border.Width = width;
                        _border.BorderThickness = new Thickness(0);
                    }

                    this.scrollViewer.HorizontalScrollBarVisibility = !isRowsScrolling ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
                    this.scrollViewer.VerticalScrollBarVisibility = !isColumnsScrolling ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;

                    // The size of one visible row is multiplied by the total row count, so the
                    // grid extends past the view when only part of it is shown. Example: height
                    // 600, no horizontal bar, headers 20 high, ViewedRows 4 and Rows 8 give (600 -
                    // 0 - 20) / 4 * 8 = 1160. Negative results are clamped to 0.
                    this.designGrid.Height = Math.Max(0, (height - scrollHeight - this.columnHeaders.ActualHeight) / viewedRows * this.ViewModel.Rows);
                    this.designGrid.Width = Math.Max(0, (width - scrollWidth - this.rowHeaders.ActualWidth) / viewedColumns * this.ViewModel.Columns);


                    // The target is chosen from the screen size outside design mode, and whenever
                    // an item is zoomed. In design mode, an existing zoom is also cleared.
                    if (!this.ViewModel.DesignMode || this.Dashboard.ZoomedItem != null)
                    {
                        if (DesignMode && this.Dashboard.ZoomedItem != null)
                        {
                            this.Dashboard.ZoomedItemGuid = Guid.Empty;
                        }

                        // Actual sizes are in WPF device-independent units at 96 per inch, so w, h
                        // and their diagonal s are in inches. Example: 1920 x 1080 gives w 20, h
                        // 11.25, s about 22.9, landscape. When GetTarget returns null, the current
                        // target is kept.
                        double w = (this.ActualWidth / 96);
                        double h = (this.ActualHeight / 96);
                        double s = Math.Sqrt(w * w + h * h);

                        bool isLandscape = w > h;

                        DashboardTarget target = this.ViewModel.Dashboard.GetTarget(s, isLandscape);

                        if (target != null)
                        {
                            this.ViewModel.ActiveDashboardTarget = target;
                        }
                    }

                    // Without an active target, the grids keep their current sizes and the headers
                    // are not rebuilt.
                    if (this.ViewModel.ActiveDashboardTarget != null)
                    {
                        // The same fixed sizes go to the layout grid and to the first Grid inside
                        // the items control, which keeps item cells aligned with the layout cells.
                        SetupFixedRowsCols(gridLayout);

                        Grid grid = this._itemsControl.FindChild<Grid>();
                        if (grid != null)
                        {
                            SetupFixedRowsCols(grid);
                        }

                        // Posted at ContextIdle so the headers copy ActualWidth and ActualHeight
                        // after layout has applied the new sizes.
                        this.Dispatcher.InvokeAsync(() =>
                        {
                            UpdateHeaders();
                        }, DispatcherPriority.ContextIdle);
                    }

                }
            }
            finally
            {
                _inRedraw = false;
            }
        }

        #region Headers From Example

        /// <summary>
        /// Rebuilds both header grids from scratch, with one button and one splitter per layout
        /// column and row. Each header cell copies the current actual size of its layout cell as a
        /// fixed length. Entries in the active target's FixedColumns or FixedRows are marked with
        /// an asterisk.
        /// </summary>
        private void UpdateHeaders()
        {
            this.columnHeaders.ColumnDefinitions.Clear();
            this.columnHeaders.Children.Clear();

            for (int i = 0; i < this.gridLayout.ColumnDefinitions.Count; i++)
            {
                ColumnDefinition cd = new ColumnDefinition();
                cd.Width = new GridLength(this.gridLayout.ColumnDefinitions[i].ActualWidth);
                this.columnHeaders.ColumnDefinitions.Add(cd);

                bool isFixed = this.ViewModel.ActiveDashboardTarget.FixedColumns.ContainsKey(i);

                Button button = CreateHeaderButton(SpreadsheetCommon.ColumnLetter(i), isFixed);
                button.PreviewMouseRightButtonDown += Col_PreviewMouseRightButtonDown;
                // The -1 margin shifts each button so neighbouring buttons overlap by one unit.
                button.Margin = new Thickness(-1, 0, 0, 0);

                // A 5-unit transparent splitter sits on the column's right edge. Its DragCompleted
                // handler stores the new width in FixedColumns and redraws.
                GridSplitter gs = CreateSplitter();
                gs.VerticalAlignment = VerticalAlignment.Stretch;
                gs.HorizontalAlignment = HorizontalAlignment.Right;
                gs.DragCompleted += ColSplit_DragCompleted;

                gs.Width = 5;

                Grid.SetColumn(gs, i);
                Grid.SetColumn(button, i);

                this.columnHeaders.Children.Add(button);
                this.columnHeaders.Children.Add(gs);
            }


            this.rowHeaders.RowDefinitions.Clear();
            this.rowHeaders.Children.Clear();

            for (int i = 0; i < this.gridLayout.RowDefinitions.Count; i++)
            {
                //Add row headers
                RowDefinition rd = new RowDefinition();
                rd.Height = new GridLength(this.gridLayout.RowDefinitions[i].ActualHeight);
                this.rowHeaders.RowDefinitions.Add(rd);

                bool isFixed = this.ViewModel.ActiveDashboardTarget.FixedRows.ContainsKey(i);

                // Row captions are 1-based, while column letters come from the 0-based index.
                Button button = CreateHeaderButton((i + 1).ToString(), isFixed);
                button.PreviewMouseRightButtonDown+= Row_PreviewMouseRightButtonDown;

                button.Margin = new Thickness(0, -1, 0, 0);

                GridSplitter gs = CreateSplitter();
                gs.VerticalAlignment = VerticalAlignment.Bottom;
                gs.HorizontalAlignment = HorizontalAlignment.Stretch;
                gs.DragCompleted += RowSplit_DragCompleted;

                gs.Height = 5;

                Grid.SetRow(gs, i);
                Grid.SetRow(button, i);

                this.rowHeaders.Children.Add(button);
                this.rowHeaders.Children.Add(gs);
            }


        }

        /// <summary>
        /// With ShowsPreview, dragging shows only a preview line; sizes change once the drag
        /// completes.
        /// </summary>
        private GridSplitter CreateSplitter()
        {
            return new GridSplitter()
            {
                ShowsPreview = true,
                Background = new SolidColorBrush(System.Windows.Media.Colors.Transparent)
            };
        }

        /// <summary>
        /// Applies the DashboardHeaderButton style if it is found; TryFindResource yields null
        /// otherwise, leaving the default style. MinWidth 0 lets narrow columns shrink the button
        /// completely.
        /// </summary>
        private Button CreateHeaderButton(string caption, bool isFixed)
        {
            Button button = new Button();
            button.Style = this.TryFindResource("DashboardHeaderButton") as Style;
            button.VerticalAlignment = VerticalAlignment.Stretch;
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.MinWidth = 0;

            if (isFixed)
            {
                button.Content = caption + "*";
                button.ToolTip = "Fixed size";
            }
            else
            {
                button.Content = caption;
            }

            return button;
        }

        /// <summary>
        /// Records the right-clicked row so the next menu command acts on it.
        /// </summary>
        private void Row_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            UIElement row = sender as UIElement;

            _activeRow= Grid.GetRow(row);
        }

        /// <summary>
        /// Records the right-clicked column for the column menu commands.
        /// </summary>
        private void Col_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            UIElement col = sender as UIElement;

            _activeColumn = Grid.GetColumn(col);
        }


        /// <summary>
        /// Turns a row splitter drag into a fixed height in points. The starting value is the
        /// stored fixed height or, if none, the row's actual height converted with DUIToPoints. The
        /// converted vertical change is added, and the result is truncated, clamped to at least 5
        /// and followed by a redraw. Example: stored 40 and a change converting to 12.6 give 52; a
        /// change converting to -50 gives 5.
        /// </summary>
        private void RowSplit_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            GridSplitter splitter = sender as GridSplitter;
            if (splitter != null)
            {
                int row = Grid.GetRow(splitter);

                e.Handled = true;

                double dimension = 0;

                if (this.ViewModel.FixedRows.ContainsKey(row))
                {
                    dimension =  this.ViewModel.FixedRows[row];
                }
                else
                {
                    dimension = this.gridLayout.RowDefinitions[row].ActualHeight.DUIToPoints();
                }

                dimension = dimension + e.VerticalChange.DUIToPoints();


                this.ViewModel.FixedRows[row] = Math.Max(5,(int)dimension);

                RedrawDashboard();
            }
        }

        /// <summary>
        /// Same calculation for columns, using the horizontal change and FixedColumns.
        /// </summary>
        private void ColSplit_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            GridSplitter splitter = sender as GridSplitter;
            if (splitter != null)
            {
                int column = Grid.GetColumn(splitter);

                e.Handled = true;

                double dimension = 0;

                if (this.ViewModel.FixedColumns.ContainsKey(column))
                {
                    dimension =  this.ViewModel.FixedColumns[column];
                }
                else
                {
                    dimension = this.gridLayout.ColumnDefinitions[column].ActualWidth.DUIToPoints();
                }

                dimension = dimension + e.HorizontalChange.DUIToPoints();

                this.ViewModel.FixedColumns[column] = Math.Max(5,(int)dimension);

                RedrawDashboard();
            }
        }

        /// <summary>
        /// A row or column with an entry in FixedRows or FixedColumns gets that value, converted
        /// back with PointsToDUI, as an absolute length. Every other row or column gets an equal
        /// star share of the remaining space.
        /// </summary>
        private void SetupFixedRowsCols(Grid updateGrid)
        {
            for (int i = 0; i < updateGrid.RowDefinitions.Count; i++)
            {
                RowDefinition rd = updateGrid.RowDefinitions[i];

                int height = 0;

                if (this.ViewModel.FixedRows.TryGetValue(i, out height))
                {
                    rd.Height = new GridLength(height.PointsToDUI());
                }
                else
                {
                    rd.Height = new GridLength(1, GridUnitType.Star);
                }
            }

            for (int i = 0; i < updateGrid.ColumnDefinitions.Count; i++)
            {
                ColumnDefinition rd = updateGrid.ColumnDefinitions[i];

                int width = 0;

                if (this.ViewModel.FixedColumns.TryGetValue(i, out width))
                {
                    rd.Width = new GridLength(width.PointsToDUI());
                }
                else
                {
                    rd.Width = new GridLength(1, GridUnitType.Star);
                }
            }
        }

        #endregion

        #region Design Active cell

        /// <summary>
        /// While the left button is held, the selection grows to include the cell under the mouse.
        /// It spans from the selection's top-left corner to the current cell in any direction.
        /// Example: corner (2,3) and mouse over column 4, row 1 give left 2, right 4, top 1, bottom
        /// 3, so Rectangle(2,1,3,3).
        /// </summary>
        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                int col, row;

                GetMouseRowCol(e.GetPosition(this), out col, out row);

                int left = Math.Min(col, this.ViewModel.ActiveCell.X);
                int right = Math.Max(col, this.ViewModel.ActiveCell.X);
                int top = Math.Min(row, this.ViewModel.ActiveCell.Y);
                int bottom = Math.Max(row, this.ViewModel.ActiveCell.Y);

                this.ViewModel.ActiveCell = new System.Drawing.Rectangle(left, top, Math.Max(1, (right - left + 1)), Math.Max(1, (bottom - top + 1)));

                UpdateActiveCellControl();
            }
        }

        /// <summary>
        /// A press starts a new 1x1 selection at the clicked cell. ActiveCell is set in every mode,
        /// but the highlight is visible only in design mode.
        /// </summary>
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            int col, row;

            GetMouseRowCol(e.GetPosition(this), out col, out row);

            this.ViewModel.ActiveCell = new System.Drawing.Rectangle(col, row, 1, 1);

            UpdateActiveCellControl();

            if (this.ViewModel.DesignMode)
            {
                _activeCell.Visibility = Visibility.Visible;
            }
            else
            {
                _activeCell.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Grid requires spans of at least 1, so the Empty rectangle's zero size is raised to 1.
        /// </summary>
        private void UpdateActiveCellControl()
        {
            Grid.SetColumn(this._activeCell, this.ViewModel.ActiveCell.X);
            Grid.SetRow(this._activeCell, this.ViewModel.ActiveCell.Y);

            Grid.SetColumnSpan(this._activeCell, Math.Max(1,this.ViewModel.ActiveCell.Width));
            Grid.SetRowSpan(this._activeCell,  Math.Max(1, this.ViewModel.ActiveCell.Height));
        }

        /// <summary>
        /// Converts a point relative to this control into cell indices. It subtracts the scroll
        /// viewer's top-left position, adds the scroll offsets, and then snaps each axis to a cell.
        /// </summary>
        private void GetMouseRowCol(Point mousepos, out int col, out int row)
        {
            Point gridOrigin = scrollViewer.TransformToAncestor(this).Transform(new Point(0,0));

            col = SnapToGrid(mousepos.X + this.scrollViewer.HorizontalOffset - gridOrigin.X, true);
            row = SnapToGrid(mousepos.Y + this.scrollViewer.VerticalOffset - gridOrigin.Y, false);
        }

        /// <summary>
        /// Adds up the actual sizes and returns the last index whose start is at most target - 20.
        /// Example: with columns 100 wide, target 150 gives 1, since 100 ≤ 130; target 110 gives 0.
        /// Targets below 20, or a grid with no definitions, give 0; targets past the end give the
        /// last index.
        /// </summary>
        private int SnapToGrid(double targetval, bool columns)
        {
            double sum = 0;
            double snapDistance = 20;

            int lastCol = 0;

            for (var i = 0; i < (columns ? this.gridLayout.ColumnDefinitions.Count : this.gridLayout.RowDefinitions.Count);i++)
            {
                if (targetval < sum + snapDistance)
                {
                    break;
                }
                lastCol = i;
                sum += columns ? this.gridLayout.ColumnDefinitions[i].ActualWidth : this.gridLayout.RowDefinitions[i].ActualHeight;

            }

            return lastCol;
        }

        /// <summary>
        /// Rectangle.Empty is the value Insert checks to decide whether a selection exists.
        /// </summary>
        private void HideActiveCell()
        {
            this._activeCell.Visibility = Visibility.Hidden;
            this.ViewModel.ActiveCell = System.Drawing.Rectangle.Empty;
        }



        #endregion

        #region Context Menu Handling

        /// <summary>
        /// Removing the fixed entry returns the row to star sizing on the next redraw.
        /// </summary>
        private void RowHeightMenu_Click(object sender, RoutedEventArgs e)
        {
            if (this.ViewModel.FixedRows.ContainsKey(this._activeRow))
            {
                this.ViewModel.FixedRows.Remove(this._activeRow);
            }

            RedrawDashboard();
        }

        /// <summary>
        /// Inserts a row before _activeRow. Items at or below it move down one, items starting
        /// above it but reaching into it grow by one row, and fixed heights at or below it move to
        /// the next index. Example: with _activeRow 2, an item at row 1 with span 2 gets span 3,
        /// and an item at row 2 moves to row 3.
        /// </summary>
        private void RowInsertMenu_Click(object sender, RoutedEventArgs e)
        {
            this.ViewModel.Rows++;

            foreach (DashboardItemViewModel item in this.ViewModel.Items)
            {
                if (item.Row >= this._activeRow)
                {
                    item.Row+=1;
                }
                else
                {
                    if (item.Row + item.RowSpan > this._activeRow)
                    {
                        item.RowSpan+=1;
                    }
                }
            }

            // ToArray takes a snapshot, so removing and adding keys inside the loop leaves the
            // enumerated sequence unchanged.
            foreach (KeyValueViewModel<int, int> row in this.ViewModel.FixedRows.ToArray())
            {
                if (row.Key >= this._activeRow)
                {
                    this.ViewModel.FixedRows.Remove(row);
                    this.ViewModel.FixedRows[row.Key + 1] = row.Value;
                }
            }

            this.RedrawDashboard();

        }

        /// <summary>
        /// Deletes row _activeRow. Items starting on it are hidden rather than removed, and items
        /// below move up one. Items starting above it but covering it shrink by one row. Its fixed
        /// height is dropped and higher fixed heights shift down one index. Example: with
        /// _activeRow 2, an item at row 1 with span 3 gets span 2, and an item at row 4 moves to
        /// row 3.
        /// </summary>
        private void RowDeleteMenu_Click(object sender, RoutedEventArgs e)
        {
            this.ViewModel.Rows--;

            foreach (DashboardItemViewModel item in this.ViewModel.Items)
            {
                if (item.Row == this._activeRow)
                {
                    item.IsHidden = true;
                }
                else
                {
                    if (item.Row > this._activeRow)
                    {
                        item.Row -=1;
                    }
                    else
                    {
                        if (item.Row + item.RowSpan > this._activeRow)
                        {
                            item.RowSpan-=1;
                        }
                    }
                }
            }

            if (this.ViewModel.FixedRows.ContainsKey(this._activeRow))
            {
                this.ViewModel.FixedRows.Remove(this._activeRow);
            }

            foreach (KeyValueViewModel<int, int> row in this.ViewModel.FixedRows.ToArray())
            {
                if (row.Key > this._activeRow)
                {
                    this.ViewModel.FixedRows.Remove(row);
                    this.ViewModel.FixedRows[row.Key - 1] = row.Value;
                }
            }
            this.RedrawDashboard();

        }



        /// <summary>
        /// Removing the fixed entry returns the column to star sizing on the next redraw.
        /// </summary>
        private void ColumnWidthMenu_Click(object sender, RoutedEventArgs e)
        {
            if (this.ViewModel.FixedColumns.ContainsKey(this._activeColumn))
            {
                this.ViewModel.FixedColumns.Remove(this._activeColumn);
            }

            RedrawDashboard();
        }

        /// <summary>
        /// Column counterpart of RowInsertMenu_Click, applied to Column, ColumnSpan and
        /// FixedColumns.
        /// </summary>
        private void ColumnInsertMenu_Click(object sender, RoutedEventArgs e)
        {
            this.ViewModel.Columns++;

            foreach (DashboardItemViewModel item in this.ViewModel.Items)
            {
                if (item.Column >= this._activeColumn)
                {
                    item.Column+=1;
                }
                else
                {
                    if (item.Column + item.ColumnSpan > this._activeColumn)
                    {
                        item.ColumnSpan+=1;
                    }
                }
            }

            foreach (KeyValueViewModel<int, int> col in this.ViewModel.FixedColumns.ToArray())
            {
                if (col.Key >= this._activeColumn)
                {
                    this.ViewModel.FixedColumns.Remove(col);
                    this.ViewModel.FixedColumns[col.Key + 1] = col.Value;
                }
            }



            this.RedrawDashboard();

        }

        /// <summary>
        /// Column counterpart of RowDeleteMenu_Click: items starting in the column are hidden and
        /// later columns shift left.
        /// </summary>
        private void ColumnDeleteMenu_Click(object sender, RoutedEventArgs e)
        {
            this.ViewModel.Columns--;

            foreach (DashboardItemViewModel item in this.ViewModel.Items)
            {
                if (item.Column == this._activeColumn)
                {
                    item.IsHidden = true;
                }
                else
                {
                    if (item.Column > this._activeColumn)
                    {
                        item.Column-=1;
                    }
                    else
                    {
                        if (item.Column + item.ColumnSpan > this._activeColumn)
                        {
                            item.ColumnSpan-=1;
                        }
                    }
                }
            }

            if (this.ViewModel.FixedColumns.ContainsKey(this._activeColumn))
            {
                this.ViewModel.FixedColumns.Remove(this._activeColumn);
            }

            foreach (KeyValueViewModel<int, int> col in this.ViewModel.FixedColumns.ToArray())
            {
                if (col.Key > this._activeColumn)
                {
                    this.ViewModel.FixedColumns.Remove(col);
                    this.ViewModel.FixedColumns[col.Key - 1] = col.Value;
                }
            }
            this.RedrawDashboard();
        }
        #endregion

        /// <summary>
        /// Either Ctrl key works. Ctrl+S saves the workbook and ignores any exception from the
        /// save, Ctrl+N creates a new workbook, and Ctrl+W closes the workbook. Each cast requires
        /// _ctx.Workbook to be the Excel model Workbook.
        /// </summary>
        private void _border_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))
            {
                if (e.Key == Key.S)
                {
                    try
                    {
                        ((Workbook)_ctx.Workbook).ExcelWorkbook.Save();
                    }
                    catch { }
                }
            }

            if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))
            {
                if (e.Key == Key.N)
                {
                    ((Workbook)_ctx.Workbook).CreateNewWorkbook();
                }
            }

            if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))
            {
                if (e.Key == Key.W)
                {
                    ((Workbook)_ctx.Workbook).ExcelWorkbook.Close();
                }
            }
        }
        /// <summary>
        /// Parent-window notifications are accepted and ignored.
        /// </summary>
        public void OnParentNotify(nint hWnd, int msg, nint lParam, nint wParam)
        {

        }

        /// <summary>
        /// Prompts for a row height in points, prefilled with the current height truncated. Empty
        /// or non-integer input leaves FixedRows unchanged. Any integer becomes the fixed height,
        /// with no minimum of 5 as on the splitter path. The dashboard is redrawn in every case.
        /// </summary>
        private void SetHeight_Click(object sender, RoutedEventArgs e)
        {
            double orgValue = this.gridLayout.RowDefinitions[this._activeRow].ActualHeight.DUIToPoints();

            var newVal = FormExtensions.ShowPrompt("dashboardHeight", ((int)orgValue).ToString());

            int heightVal;

            if (!string.IsNullOrEmpty(newVal) && int.TryParse(newVal, out heightVal))
            {
                this.ViewModel.FixedRows[this._activeRow] = heightVal;
            }

            this.RedrawDashboard();
        }


        /// <summary>
        /// Column counterpart of SetHeight_Click, storing into FixedColumns.
        /// </summary>
        private void SetWidth_Click(object sender, RoutedEventArgs e)
        {
            double orgValue = this.gridLayout.ColumnDefinitions[this._activeColumn].ActualWidth.DUIToPoints();

            var newVal = FormExtensions.ShowPrompt("dashboardWidth", ((int)orgValue).ToString());

            int widthVal;

            if (!string.IsNullOrEmpty(newVal) && int.TryParse(newVal, out widthVal))
            {
                this.ViewModel.FixedColumns[this._activeColumn] = widthVal;
            }

            this.RedrawDashboard();
        }


        /// <summary>
        /// Toggles zoom for the item whose view raised the request, taking the item from that
        /// view's DataContext.
        /// </summary>
        private void DashboardItemView_ZoomRequested(object sender, EventArgs e)
        {
            DashboardItemView view = sender as DashboardItemView;

            if (view != null)
            {
                DashboardItemViewModel item = view.DataContext as DashboardItemViewModel;

                ToggleZoom(item);
            }
        }

        /// <summary>
        /// Runs the disposal once, and later calls do nothing. SuppressFinalize keeps the finalizer
        /// from running after an explicit Dispose.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                Dispose(true);

                GC.SuppressFinalize(this);

                _disposed = true;
            }
        }

        ~DashboardView()
        {
            Dispose(false);
        }

        bool _disposed = false;

        /// <summary>
        /// Disposes every descendant of the items control that implements IDisposable, whatever the
        /// value of disposing. Any exception ends the loop and is discarded.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                foreach (var ctl in _itemsControl.FindChildren(typeof(IDisposable)))
                {
                    (ctl as IDisposable)?.Dispose();
                }
            }
            catch { }
        }
    }
}
