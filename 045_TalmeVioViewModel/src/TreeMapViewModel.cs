/*
 * Drives a treemap view. It builds rectangles through TreemapBuilder, wraps the plotted ones in
 * TreemapValueViewModel items with colour, text and tooltip, and publishes them as Values. Drill,
 * undo (Back) and redo (Forward) go through a TreemapController and then call RefreshTreemap,
 * which redraws. Every Redraw caches the builder's numeric columns and top-level rectangles in
 * cols and rects. ResizeTreemap reuses that cache, and so does a refresh while drilled into a
 * non-Range source, instead of repopulating from the data engine. So at least one successful
 * redraw must come before those paths work.
 */
using TalmeVio.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Windows.Input;
using TalmeVio.Controller;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.View.Treemaps;
using TalmeVio.ViewModel.Forms;


namespace TalmeVio.ViewModel
{
    public class TreemapViewModel : ResizeableControlViewModel
    {
        /// <summary>
        /// Remembered from the last right-click, so the Drill command can run on that item from a
        /// context menu.
        /// </summary>
        private TreemapValueViewModel _itemRightClicked;
        private List<RowsetColumn> _currentnumericcolumns;
        List<RowsetColumn> cols;
        List<TreemapValue> rects;

        public TreemapController Controller { get; private set; }

        public TreemapViewModel(ApplicationContext ctx)
            : this(ctx, null)
        {
        }

        bool _interactionControlsVisible = true;

        /// <summary>
        /// SetTreemap runs before the commands are assigned, so the change notification it raises
        /// reports null commands.
        /// </summary>
        public TreemapViewModel(ApplicationContext ctx, TalmeVio.Model.Treemap treemap)
            : base(ctx)
        {
            SetTreemap(treemap);
            _currentnumericcolumns = new List<RowsetColumn>();
            Refresh = new RelayCommand(_ => RefreshTreemap());
            Click = new RelayCommand(i => OnValueClicked(i as TreemapValueViewModel));
            RightClick = new RelayCommand(i => OnValueRightClicked(i as TreemapValueViewModel));
            // Drill is enabled only after a right-click has recorded an item. Back, Forward and
            // ClearSelection ask the controller or the current selection whether they can run.
            Drill = new RelayCommand(i => OnDrill(i as TreemapValueViewModel), _ => _itemRightClicked != null);
            Back = new RelayCommand(p => GoBack(), p => CheckUndoRedo(true));
            Forward = new RelayCommand(p => GoFoward(), p => CheckUndoRedo(false));
            ClearSelection = new RelayCommand(p => OnClearSelection(), p => HasSelection());
        }

        public bool ShowClearSelection
        {
            // False when no treemap is set; the setter assumes one is.
            get { return Treemap?.ShowClearSelection == true; }
            set
            {
                if (ShowClearSelection != value)
                {
                    Treemap.ShowClearSelection = value;
                    OnPropertyChanged(nameof(ShowClearSelection));
                }
            }
        }

        /// <summary>
        /// Raises ValueClicked with a null item, which subscribers receive as "clear the
        /// selection".
        /// </summary>
        private void OnClearSelection()
        {
            OnValueClicked(null);
        }

        private bool HasSelection()
        {
            return Treemap?.SelectedMembers?.Count > 0;
        }

        private void GoBack()
        {
            Controller.Undo();
            RefreshTreemap();
        }

        private void GoFoward()
        {
            Controller.Redo();
            RefreshTreemap();
        }

        /// <summary>
        /// With no controller, neither direction is available.
        /// </summary>
        private bool CheckUndoRedo(bool isUndo)
        {
            if (Controller != null)
            {
                Controller.GetCanDos(out bool back, out bool forward);
                return isUndo ? back : forward;
            }
            return false;
        }

        private void OnValueRightClicked(TreemapValueViewModel item)
        {
            if (item != null)
                _itemRightClicked = item;
        }

        public event EventHandler<EventArgs<TreemapValueViewModel>> ValueClicked;

        /// <summary>
        /// Requerying command state lets ClearSelection re-evaluate HasSelection after subscribers
        /// change the selection.
        /// </summary>
        private void OnValueClicked(TreemapValueViewModel item)
        {
            ValueClicked?.Invoke(this, new EventArgs<TreemapValueViewModel>(item));
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Falls back to the right-clicked item when the command has no parameter. Range sources
        /// drill by unique names, with an empty parent at top level, and always refresh. Other
        /// sources drill by first caption, depth, child presence and parent caption, and refresh
        /// only when the controller reports a change.
        /// </summary>
        private void OnDrill(TreemapValueViewModel item)
        {
            if (item == null)
                item = _itemRightClicked;
            if (item != null)
            {
                TreemapValue tv = item.TreeMapValue;
                if (Treemap.DataSourceType == DataSourceTypes.Range)
                {
                    var parent = tv.Parent != null ? tv.Parent.UniqueNames : Enumerable.Empty<string>();
                    Controller.DrillArea(parent, tv.UniqueNames);
                    RefreshTreemap();
                }
                else
                {
                    bool hasChildren = tv.Children != null && tv.Children.Count > 0;
                    string parentCaption = tv.Parent == null ? null : tv.Parent.Captions[0];

                    if (Controller.DrillArea(tv.Captions[0], tv.Depth, hasChildren, parentCaption))
                        RefreshTreemap();
                }
            }
        }

        public Treemap Treemap { get; private set; }

        /// <summary>
        /// After an accepted edit, a fresh controller is built and the drill path and report drills
        /// are cleared, so the refresh starts from the top level. OnPropertyChanged(null) marks
        /// every property as changed.
        /// </summary>
        internal override void OnEdit()
        {
            bool ok = FormExtensions.ShowDialog<ITreemapEditor>(f => f.Treemap = Treemap).GetValueOrDefault();

            if (ok)
            {
                Controller = new TreemapController(DataEngine, _ctx.Workbook, Treemap);
                Treemap.DrillPath.Clear();
                Treemap.Report.ClearDrills();
                RefreshTreemap();
                OnPropertyChanged(null);
                OnEdited();
            }
        }

        /// <summary>
        /// Returns null outside a dashboard sheet; otherwise the returned object is disposed once
        /// the layout has been calculated.
        /// </summary>
        private IDisposable GetSavedSelections(Treemap tm)
        {
            if (!IsDashboardSheet)
                return null;
            TreemapController ctrl = new TreemapController(DataEngine, Workbook, tm);
            return ctrl.GetSelectionInfo();
        }

        private float ptToDUI { get { return 1.33333F; } }

        /// <summary>
        /// Formats are updated before building. A drilled non-Range treemap lays out the cached
        /// columns and rectangles, while any other case repopulates from DataEngine.
        /// </summary>
        public void RefreshTreemap()
        {
            Workbook.UpdateFormats();
            Redraw(b =>
            {
                if (IsDrilledFromQuery)
                    b.CalculateLayoutForDrilledPath(cols, rects, ptToDUI);
                else b.Populate(DataEngine, Workbook.CurrentCulture, ptToDUI);
            });
        }

        /// <summary>
        /// Requires cached columns, so the first refresh after a drill on a fresh view model still
        /// repopulates.
        /// </summary>
        private bool IsDrilledFromQuery => Treemap.DataSourceType != DataSourceTypes.Range && Treemap.DrillPath.Count > 0 && cols != null;

        /// <summary>
        /// Does nothing until a redraw has cached rectangles.
        /// </summary>
        public void ResizeTreemap()
        {
            if (rects == null)
                return;
            Redraw(b => b.CalculateLayout(cols, rects, ptToDUI));
        }

        /// <summary>
        /// Any exception is shown in a message box. Because the caches and Values are assigned
        /// last, a failure leaves the previous display and cache in place.
        /// </summary>
        public void Redraw(Action<TreemapBuilder> calcRects)
        {
            try
            {
                TreemapBuilder builder = new TreemapBuilder(Workbook, Treemap);
                using (GetSavedSelections(Treemap))
                    calcRects(builder);
                TreemapHelper th = new TreemapHelper(Treemap, Workbook.CurrentCulture);
                TitleStyle = th.GetTitleStyle();
                ObservableCollection<TreemapValueViewModel> items = new ObservableCollection<TreemapValueViewModel>();
                if (builder.Rectangles.Count > 0)
                {
                    // When drilled, levels are counted from the drill depth. Example:
                    // PlotMaxLevels 2 with one drill step gives topPlottingLevel 1, so depths 1
                    // and 2 pass the filter below.
                    int topPlottingLevel = IsDrilledFromQuery ? Treemap.DrillPath.Count : 0;
                    // Only top-level rectangles and their direct children are considered, and
                    // Union drops duplicates.
                    IEnumerable<TreemapValue> rects = builder.Rectangles.Union(builder.Rectangles.Where(r => r.Children != null).SelectMany(r => r.Children));
                    rects = rects.Where(r => r.Depth < (Treemap.PlotMaxLevels + topPlottingLevel));
                    if (rects.Any())
                    {
                        int deepest = rects.Max(r => r.Depth);
                        string name = null;
                        string tooltip = null;
                        foreach (TreemapValue tm in rects)
                        {
                            // For sources other than XL3 and Query, the depth limit, moved down by
                            // topPlottingLevel, also counts as lowest.
                            bool isLowest = (tm.Depth == deepest) || (Treemap.DataSourceType != DataSourceTypes.Range && Treemap.DataSourceType != DataSourceTypes.TableQuery && tm.Depth >= (Treemap.PlotMaxLevels + topPlottingLevel - 1));
                            // Only lowest values become items, unless OverPlot mode also draws the
                            // parents.
                            if (isLowest || Treemap.ParentPlottingMode == TalmeVio.Model.Treemap.ParentPlottingModes.OverPlot)
                            {
                                TreemapValueViewModel vm = new TreemapValueViewModel(_ctx, tm);
                                // MinMaxs is indexed relative to the top plotted level; with one
                                // drill step, a depth-1 value uses MinMaxs[0].
                                vm.Colour = GetColour(tm.Color, builder.MinMaxs[tm.Depth - topPlottingLevel]);
                                // name and tooltip are written by GetRectText on each
                                // iteration.
                                th.GetRectText(tm, builder.NumericColumns, tm.Depth == deepest, out name, out tooltip);
                                vm.Text = name;
                                vm.Tooltip = tooltip;
                                vm.IsLowest = isLowest;
                                items.Add(vm);
                            }
                        }
                    }
                }
                // Caches the full top-level rectangle list, not the depth-filtered one; this.rects
                // is needed because the local rects shadows the field.
                cols = builder.NumericColumns;
                this.rects = builder.Rectangles;
                Values = items;
                OnPropertyChanged(null);
            }
            catch (Exception ex)
            {
                ex.MessageBox();
            }
        }

        public ICommand RightClick { get; set; }

        public ICommand Click { get; set; }

        public ICommand Drill { get; set; }

        /// <summary>
        /// A value with no colour data is drawn in silver; others are interpolated within its
        /// level's range along the treemap's gradient.
        /// </summary>
        private Color GetColour(double? color, MinMax minmax)
        {
            if (color == null)
                return Color.Silver;
            return ColorGenerator.InterpolateColor(minmax.Min, minmax.Max, (double)color, Treemap.ColorGradient);
        }

        ObservableCollection<TreemapValueViewModel> _values;
        public ObservableCollection<TreemapValueViewModel> Values
        {
            get { return _values; }
            set
            {
                if (_values != value)
                {
                    _values = value;
                    OnPropertyChanged("Values");
                }
            }
        }

        public ICommand Refresh { get; set; }

        public ICommand Back { get; set; }

        public ICommand Forward { get; set; }

        public ICommand ClearSelection { get; set; }

        /// <summary>
        /// Also raises HasNavigationControls, which depends on this flag.
        /// </summary>
        public bool InteractionControlsVisible
        {
            get { return _interactionControlsVisible; }
            set
            {
                if (InteractionControlsVisible != value)
                {
                    _interactionControlsVisible = value;
                    OnPropertyChanged(nameof(InteractionControlsVisible));
                    OnPropertyChanged(nameof(HasNavigationControls));
                }
            }
        }
        /// <summary>
        /// False when no treemap is set.
        /// </summary>
        public bool HasNavigationControls => InteractionControlsVisible && (Treemap?.DisplayBackForwardControls ?? false);

        public bool IsDashboardSheet { get; set; }

        public CellFormat TitleStyle { get; private set; }
        public CellFormat Style => Treemap.TextFormat;

        /// <summary>
        /// A controller is built only for a non-null treemap, but InitControl runs and all
        /// properties are raised in either case.
        /// </summary>
        public void SetTreemap(TalmeVio.Model.Treemap value)
        {
            Treemap = value;
            if (Treemap != null)
                Controller = new TreemapController(DataEngine, Workbook, Treemap);
            InitControl(Treemap);
            OnPropertyChanged(null);
        }
    }
}
