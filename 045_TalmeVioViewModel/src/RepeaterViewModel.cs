/*
 * Edits and displays one Repeater. Setting Repeater wraps it as the editing object and builds
 * range view models for its repeat, render and visibility ranges, one RepeaterDataSourceViewModel
 * per data source, and a RepeaterController. While editing, AcceptEdit checks the ranges with
 * IsValid, writes them back to the model and refreshes custom selection links. CancelEdit
 * registers every data source's report or query with the workbook again. For display,
 * RefreshRepeater serialises the repeater and RenderItemViews cuts one bitmap per item out of a
 * worksheet image; clicks on those bitmaps become drill-down, drill-up, undo and redo calls on the
 * controller. Most members dereference Repeater or Controller, so Repeater must be set first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Input;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using IConnection = TalmeVio.Data.IConnection;
using TalmeVio.Model;
using TalmeVio.Model.SpreadsheetFunctions;
using TalmeVio.Repository;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.View;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// The Repeater setter is the single entry point that rebuilds the derived range, data source
    /// and controller state.
    /// </summary>
    public class RepeaterViewModel : ResizeableControlViewModel
    {
        private RepeaterDataSourceViewModel _selectedDataSource;
        private List<RepeaterDataSourceViewModel> _dataSources;
        /// <summary>
        /// One view per rendered item; each owns a Bitmap that is disposed when the list is
        /// replaced.
        /// </summary>
        private List<RepeaterItemViewModel> _views;
        private bool _acceptTried;
        private RangeViewModel _repeatRange;
        private RangeViewModel _renderRange;
        private RangeViewModel _isVisibleRange;
        private bool _hasIsVisibleRange;
        /// <summary>
        /// Control names produced by IsValid, or null after a successful check.
        /// </summary>
        private List<string> _invalidControls;
        /// <summary>
        /// Lazily filled cache; null means the formulae have not been validated since the last
        /// change.
        /// </summary>
        private List<RepeaterFormulaValidationResultViewModel> _formulaValidationResults;

        public RepeaterViewModel(ApplicationContext ctx) : base(ctx)
        {
            // Refresh only raises RefreshRequired; the host that handles the event does the actual
            // work.
            this.Refresh = new RelayCommand(_ => this.OnRefreshRequired());
            // Back and Forward are enabled only when the current controller reports something to
            // undo or redo; both are disabled while no Repeater is set.
            this.Back = new RelayCommand(_ => this.GoBack(), _ => this.CheckUndoRedo(true));
            this.Forward = new RelayCommand(_ => this.GoFoward(), _ => this.CheckUndoRedo(false));

            this.AddQuery = new RelayCommand(_ => this.AddNewQuery());
            // Forwards to the selected data source's own command and does nothing when no data
            // source is selected.
            this.EditQuery = new RelayCommand(a => this.SelectedDataSource?.EditQuery?.Execute(a));
        }

        public RepeaterViewModel(ApplicationContext ctx, Repeater repeater) : this(ctx)
        {
            this.Repeater = repeater;
        }

        public ICommand Refresh { get; private set; }

        public ICommand Back { get; private set; }

        public ICommand Forward { get; private set; }

        public ICommand AddQuery { get; private set; }

        public ICommand EditQuery { get; private set; }

        public event EventHandler RefreshRequired;

        protected void OnRefreshRequired()
        {
            this.RefreshRequired?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Replaced each time Repeater changes, so the undo history belongs to the repeater it was
        /// resolved for.
        /// </summary>
        private TalmeVio.Controller.RepeaterController Controller { get; set; }

        public Repeater Repeater
        {
            get => (this.EditingObject as Repeater);
            set
            {
                // Reference comparison: assigning the same Repeater again rebuilds nothing and
                // keeps the current controller.
                if (this.Repeater != value)
                {
                    this.EditingObject = value;

                    // Only the repeat range gets ValidateFormulae as a callback, so formula
                    // warnings are recomputed from the repeat range rather than from the other
                    // ranges.
                    this.RepeatRange = (this.Repeater == null) ? null : new RangeViewModel(this.Context, this.Repeater.RepeatRange, false, _ => this.ValidateFormulae());
                    this.RenderRange = (this.Repeater == null) ? null : new RangeViewModel(this.Context, this.Repeater.RenderRange, false);
                    this.IsVisibleRange = (this.Repeater == null) ? null : new RangeViewModel(this.Context, this.Repeater.IsVisibleRange, true);
                    // With no Repeater there is no IsVisibleRange, so the flag is cleared.
                    this.HasIsVisibleRange = this.IsVisibleRange?.Range != null;
                    // Rebuilds the data source view models and selects the first one.
                    this.PopulateDataSources();

                    // The controller is resolved with the Repeater as a typed parameter, so each
                    // assignment gets a controller bound to that instance.
                    this.Controller = ServiceProvider.Current.GetInstance<TalmeVio.Controller.RepeaterController>(new ServiceProvider.TypedParameter(typeof(Repeater), this.Repeater));
                }
            }
        }

        /// <summary>
        /// Rebuilds every view model from the model list, so the list order always matches
        /// Repeater.DataSources. pickLast is used after an append so the new query becomes
        /// selected. Without a Repeater the list is empty and the selection is null.
        /// </summary>
        private void PopulateDataSources(bool pickLast = false)
        {
            this.DataSources = this.Repeater?.DataSources.Select(ds => new RepeaterDataSourceViewModel(this.Context, this.Repeater, ds)).ToList() ?? new List<RepeaterDataSourceViewModel>();
            this.SelectedDataSource = pickLast ? this.DataSources.LastOrDefault() : this.DataSources.FirstOrDefault();
        }

        /// <summary>
        /// Removes the data source from the model at once rather than at AcceptEdit, and then
        /// resets the selection to the first data source.
        /// </summary>
        public void DeleteQuery(RepeaterDataSourceViewModel ds)
        {
            this.Repeater.DataSources.Remove(ds.DataSource);
            this.PopulateDataSources();
        }

        public void MoveQuery(RepeaterDataSourceViewModel ds, bool moveUp)
        {
            // The index is looked up in the model list, which PopulateDataSources keeps in the
            // same order as the view models.
            var idx = this.Repeater.DataSources.IndexOf(ds.DataSource);
            // & binds tighter than ||, so this reads as (first item and moving up) or (last item
            // and moving down). With three sources, index 0 up and index 2 down (2 > 3 - 2) both
            // leave the order unchanged.
            if (idx < 1 & moveUp || (idx > this.Repeater.DataSources.Count - 2 && !moveUp)) return;

            // The move is a remove followed by an insert; for example [A,B,C] with B moving down:
            // remove at 1 gives [A,C], insert at 2 gives [A,C,B].
            var newIdx = moveUp ? idx - 1 : idx + 1;
            this.Repeater.DataSources.RemoveAt(idx);
            this.Repeater.DataSources.Insert(newIdx, ds.DataSource);
            this.PopulateDataSources();
        }

        /// <summary>
        /// Lets the user pick a connection in the connection manager, builds a data source for it
        /// and appends it only when the follow-up editor is confirmed.
        /// </summary>
        private void AddNewQuery()
        {
            Connection conn = null;
            RelationalConnection relconn = null;

            FormExtensions.ShowDialog<IConnectionManager>(new Action<IConnectionManager>((f) =>
            {
                f.SetConnections(this.Workbook.Connections, this.Workbook.RelationalConnections);
                f.PickConnection = true;
            }), (f) =>
            {
                conn = f.SelectedMultiDimensionalConnection;
                relconn = f.SelectedRelationalConnection;
            });
            // If both selections are set, the multidimensional connection wins; if neither is set,
            // nothing happens.
            var connection = (IConnection)conn ?? relconn;

            if (connection != null)
            {
                var ds = new Repeater.DataSource();
                if (TrySetDataSource(this.Workbook, this.Repeater, ds, this.DataEngine, connection))
                {
                    this.Repeater.DataSources.Add(ds);
                    // pickLast selects the data source just appended.
                    this.PopulateDataSources(true);
                }
            }
        }

        /// <summary>
        /// Fills ds according to the connection type: a cube connection gets a fresh report edited
        /// in the repeater report editor, and a relational connection gets a table query from the
        /// query editor. It returns false when the user cancels, leaving the caller to discard ds,
        /// and throws for any other connection type. Custom selection links are updated only on
        /// success.
        /// </summary>
        public static bool TrySetDataSource(
            TalmeVio.Model.Workbook book,
            TalmeVio.Model.Repeater repeater,
            TalmeVio.Model.Repeater.DataSource ds,
            TalmeVio.Data.DataEngine de,
            IConnection conn
            )
        {
            switch (conn)
            {
                case TalmeVio.Data.Connection connection:
                    {
                        var report = de.BuildReport(connection, false);
                        // Always moves index 0, so it relies on Move taking the dimension off the
                        // rows axis; the report starts with an empty rows axis.
                        while (report.Axes[Axes.Rows].Dimensions.Count > 0)
                            report.Axes[Axes.Rows].Dimensions[0].Move(Axes.Unused);

                        ds.DataSourceType = Model.DataSourceTypes.Cube;
                        ds.Report = report;

                        // GetValueOrDefault turns a null dialog result into false, so a dialog
                        // closed without a result counts as a cancel.
                        if (!FormExtensions.ShowDialog<IRepeaterReportEditor>(new Action<IRepeaterReportEditor>((f) =>
                        {
                            f.Repeater = repeater;
                            f.DataSource = ds;
                        })).GetValueOrDefault())
                        {
                            return false;
                        }
                        break;
                    }

                case TalmeVio.Data.RelationalConnection connection:
                    {
                        ITableQuery query = null;
                        FormExtensions.ShowDialog<IQueryEditor>(new Action<IQueryEditor>((f) =>
                        {
                            f.Connection = connection;
                            // The query editor gets the repeater's Guid as its table id.
                            f.TableGuid = repeater.Guid;
                        }), (f) =>
                        {
                            query = f.Query;
                        });

                        // A null query means the editor was closed without producing one.
                        if (query == null)
                            return false;

                        ds.DataSourceType = Model.DataSourceTypes.TableQuery;
                        ds.Query = query;
                        break;
                    }

                default:
                    // Only the two connection classes above are handled.
                    throw new NotImplementedException();
            }

            (new ReportLinkController(book)).UpdateCustomSelectionLinks(ds);
            return true;
        }

        /// <summary>
        /// Notifies only when a different instance is assigned.
        /// </summary>
        public RepeaterDataSourceViewModel SelectedDataSource
        {
            get => this._selectedDataSource;
            set
            {
                if (this._selectedDataSource != value)
                {
                    this._selectedDataSource = value;
                    this.OnPropertyChanged(nameof(this.SelectedDataSource));
                }
            }
        }

        /// <summary>
        /// Notifies only on a new list reference; changes made inside the list raise nothing, which
        /// is why PopulateDataSources always assigns a new list.
        /// </summary>
        public List<RepeaterDataSourceViewModel> DataSources
        {
            get => this._dataSources;
            set
            {
                if (this._dataSources != value)
                {
                    this._dataSources = value;
                    this.OnPropertyChanged(nameof(this.DataSources));
                }
            }
        }

        /// <summary>
        /// Opens the full repeater editor. On OK the undo stack is cleared, so Back and Forward
        /// cannot step into states recorded before the edit. A null property name then tells
        /// bindings that every property may have changed, and the host is asked to refresh.
        /// </summary>
        internal override void OnEdit()
        {
            if (FormExtensions.ShowDialog<IRepeaterEditor>(new Action<IRepeaterEditor>(frm => frm.Repeater = this.Repeater)).GetValueOrDefault())
            {
                this.Controller.ClearUndoStack();
                this.OnEdited();
                this.OnPropertyChanged(null);
                this.OnRefreshRequired();
            }
        }

        /// <summary>
        /// After the base revert, each data source's report or query is passed to
        /// Workbook.UpdateConnection with true; data source types other than Cube and TableQuery
        /// are skipped.
        /// </summary>
        public override void CancelEdit()
        {
            base.CancelEdit();

            foreach (TalmeVio.Model.Repeater.DataSource ds in this.Repeater.DataSources)
            {
                switch (ds.DataSourceType)
                {
                    case DataSourceTypes.Cube:
                        this.Workbook.UpdateConnection(ds.Report, true);
                        break;

                    case DataSourceTypes.TableQuery:
                        this.Workbook.UpdateConnection(ds.Query, true);
                        break;
                }
            }
        }

        /// <summary>
        /// The repeat range is required, and the render range, every data source output range and
        /// an enabled visibility range must lie wholly inside it. "Inside" means the intersection
        /// has as many cells as the range itself. For example, with repeat A1:D10 and render A1:E2
        /// the intersection A1:D2 has 8 cells against 10, so the render range is rejected; a null
        /// intersection also fails the comparison.
        /// </summary>
        public bool IsValid(out List<string> invalidControls)
        {
            invalidControls = new List<string>();

            if (this.RepeatRange.Range == null)
                invalidControls.Add("RepeatRange");

            if (this.RenderRange.Range == null || this.RenderRange.Range.Intersect(this.RepeatRange.Range)?.Count != this.RenderRange.Range.Count)
                invalidControls.Add("RenderRange");

            // Also a side effect: each data source's OutputRangeIsInvalid flag is set or cleared
            // here, and "OutputRange" is added once per failing data source, so it can appear more
            // than once.
            foreach (RepeaterDataSourceViewModel ds in this.DataSources)
            {
                if (ds.OutputRange.Range == null || ds.OutputRange.Range.Intersect(this.RepeatRange.Range)?.Count != ds.OutputRange.Range.Count)
                {
                    invalidControls.Add("OutputRange");
                    ds.OutputRangeIsInvalid = true;
                }
                else
                {
                    ds.OutputRangeIsInvalid = false;
                }
            }

            // A missing visibility range is not flagged here; IsVisibleRangeInvalid reports that
            // case from its own null check.
            if (this.HasIsVisibleRange && this.IsVisibleRange.Range != null && (this.IsVisibleRange.Range.Intersect(this.RepeatRange.Range)?.Count != this.IsVisibleRange.Range.Count))
                invalidControls.Add("IsVisibleRange");

            return invalidControls.Count == 0;
        }

        public override void AcceptEdit()
        {
            // Set before validation so that the *Invalid properties start reporting from this
            // first attempt on.
            this.AcceptTried = true;
            if (!this.IsValid(out List<string> problems))
            {
                // On failure the method returns before base.AcceptEdit, so nothing is written back
                // to the model.
                this.InvalidControls = problems;
                return;
            }
            else
            {
                this.InvalidControls = null;
            }

            if (this.Repeater != null)
            {
                this.Repeater.RepeatRange = this.RepeatRange.Range;
                this.Repeater.RenderRange = this.RenderRange.Range;
                // Clearing the HasIsVisibleRange checkbox removes the visibility range from the
                // model even if a range was picked.
                this.Repeater.IsVisibleRange = this.HasIsVisibleRange ? this.IsVisibleRange.Range : null;

                // Data sources accept first, because the link update below reads the model data
                // sources they write to.
                foreach (RepeaterDataSourceViewModel ds in this.DataSources)
                    ds.AcceptEdit();

                ReportLinkController rc = new ReportLinkController(this.Workbook);
                foreach (TalmeVio.Model.Repeater.DataSource ds in this.Repeater.DataSources)
                    rc.UpdateCustomSelectionLinks(ds);
            }

            // The base accept runs last, after all model changes above.
            base.AcceptEdit();
        }

        /// <summary>
        /// Guard flag for RefreshRepeater; it is reset in that method's finally block.
        /// </summary>
        public bool InRefresh { get; set; }

        public void RefreshRepeater()
        {
            try
            {
                // A call made while a refresh is running returns at once.
                if (this.InRefresh)
                    return;

                this.InRefresh = true;

                if (this.Repeater == null)
                {
                    this.Views = null;
                    return;
                }

                // A full serialise runs before rendering; RedrawRepeater renders with only
                // GetInputs and does not set the refresh formula.
                var ser = this.CreateSerialiser();
                ser.Serialise();

                this.RenderItemViews(ser);
                // Registers the repeater with the workbook under the "repeater" refresh formula
                // after each successful render.
                this.Context.Workbook.SetRefreshFormula("repeater", this.Repeater);
            }
            finally
            {
                this.InRefresh = false;
            }
        }

        /// <summary>
        /// Each call resolves a new serialiser bound to the current Repeater; no serialiser is kept
        /// between calls.
        /// </summary>
        private TalmeVio.View.RepeaterSerialiser CreateSerialiser()
        {
            return ServiceProvider.Current.GetInstance<TalmeVio.View.RepeaterSerialiser>(new ServiceProvider.TypedParameter(typeof(Repeater), this.Repeater));
        }

        public void RedrawRepeater()
        {
            var ser = CreateSerialiser();
            ser.GetInputs();

            this.RenderItemViews(ser);
        }

        /// <summary>
        /// Null before the first render and whenever no render ranges were produced.
        /// </summary>
        public List<RectangleF> ClickableAreas { get; private set; }

        /// <summary>
        /// Each tuple from GetRenderRanges holds the item index, its input values and its worksheet
        /// range. A single worksheet bitmap is taken and each item's rectangle is copied out of it
        /// into its own Bitmap. In Grid layout, a row and column are also assigned to each item.
        /// </summary>
        private void RenderItemViews(TalmeVio.View.RepeaterSerialiser ser)
        {
            this.ClickableAreas = null;
            var views = new List<RepeaterItemViewModel>(this.Repeater.Inputs.Count);
            // Materialised because the list is read by First, Last and the loop.
            var ranges = ser.GetRenderRanges().ToList();

            if (ranges.Count > 0)
            {
                //Work out clickable areas across the range
                this.ClickableAreas = TalmeVio.ViewModel.ViewportViewModel.FindCells(ranges.First().Item3, "xl3link").ToList();

                //Calculate offset for fences
                var firstRange = ranges.First().Item3;
                var startPoint = firstRange.Location;
                // Shift from the first render range to the serialiser's first destination cell,
                // for example location (2,5) and destination (2,20) give (0,15); every item's
                // first cell is offset by it.
                startPoint = new Point(ser.FirstDestinationCell.X - startPoint.X, ser.FirstDestinationCell.Y - startPoint.Y);

                //We'll reuse a single image as much as possible (creating each on separately lead to problems with fonts)
                var lastCell = ranges.Last().Item3.LastCell;
                // Grid bookkeeping: grpRow counts distinct grid rows seen so far, itmRow holds the
                // last grid Y and itmColumn is the position within that row.
                int grpRow = -1;
                int itmRow = -1;
                int itmColumn = -1;

                Image img = null;
                // Top of the current bitmap in points; rectangles are measured from it.
                float yfenceTop = 0;

                try
                {
                    foreach (var item in ranges)
                    {
                        var ptRect = item.Item3.Rectange;
                        var rect = this.PxRectangleFromPt(ptRect, yfenceTop, ser);

                        // A new capture is needed when there is none yet or this item's rectangle
                        // runs past the bottom of the current one. The rectangle is then
                        // recomputed against the new top.
                        if (img == null || rect.Bottom > img.Height)
                        {
                            img?.Dispose();

                            var firstCell = item.Item3[0, 0].Offset(startPoint);
                            img = firstCell.Worksheet.Cells[firstCell.Row, firstCell.Column, lastCell.Row, lastCell.Column].GetBitmap();
                            yfenceTop = (float)firstCell.Top;

                            rect = this.PxRectangleFromPt(ptRect, yfenceTop, ser);
                        }

                        // Each item gets its own copy, so the shared bitmap can be disposed in the
                        // finally block.
                        var cell = new Bitmap(rect.Width, rect.Height);
                        using (Graphics g = Graphics.FromImage(cell))
                        {
                            g.DrawImage(img, new Rectangle(0, 0, rect.Width, rect.Height), rect, GraphicsUnit.Pixel);
                        }

                        var view = new RepeaterItemViewModel()
                        {
                            Index = item.Item1,
                            InputValues = item.Item2,
                            Image = cell
                        };
                        // Items are assumed to arrive in grid-row order. For example, grid
                        // locations (0,0),(1,0),(0,1) give row 0 col 0, row 0 col 1 and row 1 col
                        // 0, because a new Y starts a new group row and resets the column.
                        if (this.Repeater.RenderLayout == Repeater.Layouts.Grid)
                        {
                            var loc = this.Repeater.GetItemGridLocation(item.Item1);
                            if (loc.Y != itmRow)
                            {
                                grpRow++;
                                itmColumn = 0;
                                itmRow = loc.Y;
                            }
                            else
                            {
                                itmColumn++;
                            }
                            view.Column = itmColumn;
                            view.Row = grpRow;
                        }
                        views.Add(view);
                    }
                }
                catch (Exception ex)
                {
                    // The error is shown to the user and not rethrown; the views built before it
                    // are still published below.
                    FormExtensions.MessageBox(ex);
                }
                finally
                {
                    img?.Dispose();
                }
            }
            // Assigning Views disposes the images of the previous list.
            this.Views = views;
        }

        /// <summary>
        /// Converts a point rectangle to pixels with the serialiser's scale factors, measured from
        /// offsetTop. The int casts truncate, so Y=120pt, offsetTop 100 and PtToPxY 1.333 give
        /// (int)26.66 = 26.
        /// </summary>
        private Rectangle PxRectangleFromPt(RectangleF rectf, float offsetTop, TalmeVio.View.RepeaterSerialiser ser)
        {
            return new Rectangle(
                (int)(rectf.X * ser.PtToPxX),
                (int)((rectf.Y - offsetTop) * ser.PtToPxY),
                (int)(rectf.Width * ser.PtToPxX),
                (int)(rectf.Height * ser.PtToPxY));
        }

        private void DrillDown(RepeaterItemViewModel item, TalmeVio.Model.SpreadsheetFunctions.Link link)
        {
            // A refresh happens only when the controller reports that the drill changed something.
            if (this.Controller.DrillDown(item.Index, link))
                this.RefreshRepeater();
        }

        public void DrillUp(TalmeVio.Model.Range cell, TalmeVio.Model.SpreadsheetFunctions.Link link)
        {
            // A fresh serialiser maps the clicked worksheet cell to the input number passed to the
            // controller.
            var inpt = this.CreateSerialiser().GetInputNumber(cell.Column, cell.Row);
            if (this.Controller.DrillUp(inpt, link))
                this.RefreshRepeater();
        }

        public void ItemClicked(RepeaterItemViewModel item, Point pos, double xscale, double yscale)
        {
            // A single click may drill down, but only through a repeater link; see
            // TryActivateLink.
            this.TryActivateLink(item, pos, xscale, yscale, 1, (link) =>
            {
                this.DrillDown(item, link);
            });
        }

        public void ItemDoubleClicked(RepeaterItemViewModel item, Point pos, double xscale, double yscale)
        {
            // A double click offers link activation with a click count of 2 and never drills.
            this.TryActivateLink(item, pos, xscale, yscale, 2);
        }

        /// <summary>
        /// Finds the item's range again from a fresh serialiser and maps the mouse position, scaled
        /// by xscale and yscale, to a cell. It asks LinkActivateRequired subscribers whether to
        /// proceed. onAfterActivate runs only when the cell holds a link of type RepeaterLink.
        /// </summary>
        private void TryActivateLink(RepeaterItemViewModel item, Point pos, double xscale, double yscale, int clickCount, Action<TalmeVio.Model.SpreadsheetFunctions.Link> onAfterActivate = null)
        {
            var ranges = this.CreateSerialiser().GetRenderRanges();
            // item.Index is used as a position in the render range sequence.
            var rng = ranges.Skip(item.Index).FirstOrDefault();
            if (rng == null) throw new Exception("Could not find item no " + item.Index.ToString() + " (" + (item.InputValues?.ToString()) + ")");

            Rectangle r;
            var cell = ViewportViewModel.GetRangeMouseCell(rng.Item3, pos, xscale, yscale, out r);
            if (cell != null)
            {
                // For a merged cell the link is looked up on the merge's first cell.
                var linkCell = cell.IsInMerge ? cell.FirstCell : cell;
                if (this.OnLinkActivateRequired(linkCell, clickCount))
                {
                    if (this.Workbook.QueryClient.TryGetLink(linkCell.Worksheet.Name, linkCell.Column, linkCell.Row, out TalmeVio.Model.SpreadsheetFunctions.Link link)
                        && link.LinkType == TalmeVio.Model.SpreadsheetFunctions.LinkType.RepeaterLink
                        && onAfterActivate != null)
                    {
                        onAfterActivate(link);
                    }
                }
            }
        }

        public event EventHandler<LinkActivateRequiredEventArgs> LinkActivateRequired;

        /// <summary>
        /// Subscribers answer through args.Value, which becomes the return value.
        /// </summary>
        private bool OnLinkActivateRequired(TalmeVio.Model.Range rng, int? clickCount)
        {
            LinkActivateRequiredEventArgs args = new LinkActivateRequiredEventArgs(rng, clickCount);
            this.LinkActivateRequired?.Invoke(this, args);
            return args.Value;
        }

        /// <summary>
        /// Undo or redo on the controller is followed by a full refresh so the displayed items
        /// match.
        /// </summary>
        private void GoBack()
        {
            this.Controller.Undo();
            this.RefreshRepeater();
        }

        private void GoFoward()
        {
            this.Controller.Redo();
            this.RefreshRepeater();
        }

        /// <summary>
        /// False while no controller exists, which disables Back and Forward before a Repeater is
        /// set.
        /// </summary>
        private bool CheckUndoRedo(bool isUndo)
        {
            if (this.Controller != null)
            {
                this.Controller.GetCanDos(out bool canUndo, out bool canRedo);
                if (isUndo)
                    return canUndo;
                else
                    return canRedo;
            }
            else
            {
                return false;
            }
        }

        public List<RepeaterItemViewModel> Views
        {
            get => this._views;
            private set
            {
                // The old list's images are disposed before it is replaced, so views taken from
                // the old list must not be drawn afterwards.
                if (this.Views != value)
                {
                    if (this.Views != null)
                    {
                        foreach (RepeaterItemViewModel item in this.Views)
                            item.Image.Dispose();
                    }

                    this._views = value;
                    this.OnPropertyChanged(nameof(this.Views));
                }
            }
        }

        /// <summary>
        /// The getter returns RenderLayout while the setter writes Repeater.Layout, so the change
        /// check compares the new value with the render layout. Scroll flags depend on it and are
        /// notified too.
        /// </summary>
        public Repeater.Layouts Layout
        {
            get => this.Repeater?.RenderLayout ?? default(Repeater.Layouts);
            set
            {
                if (this.Layout != value && this.Repeater != null)
                {
                    this.Repeater.Layout = value;
                    this.OnPropertyChanged("Layout");
                    this.OnPropertyChanged("RenderLayout");
                    this.OnPropertyChanged("CanScrollHorizontal");
                    this.OnPropertyChanged("CanScrollVertical");
                }
            }
        }

        public Repeater.Layouts RenderLayout => this.Repeater?.RenderLayout ?? default(Repeater.Layouts);

        public int GridColumnCount => this.Repeater.GridSize.Width;

        public int GridRowCount => this.Repeater.GridSize.Height;

        public int MaxRepeatCount
        {
            get => this.Repeater?.MaxRepeatCount ?? 0;
            set
            {
                if (this.MaxRepeatCount != value && this.Repeater != null)
                {
                    this.Repeater.MaxRepeatCount = value;
                    this.OnPropertyChanged("MaxRepeatCount");
                }
            }
        }

        public string Caption
        {
            get => this.Repeater?.Caption;
            set
            {
                if (this.Repeater?.Caption != value)
                {
                    this.Repeater.Caption = value;
                    this.OnPropertyChanged("Caption");
                }
            }
        }

        public bool AutoFixCellReferences
        {
            get => this.Repeater?.AutoFixCellReferences ?? false;
            set
            {
                if (this.Repeater != null && this.Repeater.AutoFixCellReferences != value)
                {
                    this.Repeater.AutoFixCellReferences = value;
                    this.OnPropertyChanged("AutoFixCellReferences");
                }
            }
        }

        /// <summary>
        /// The Repeater's own Margin object; the setters below change it in place.
        /// </summary>
        public Margin Margin => this.Repeater?.Margin;

        /// <summary>
        /// The value must be non-null whenever it differs from the current top. Margin changes
        /// raise RefreshRequired so the host can redraw.
        /// </summary>
        public int? MarginTop
        {
            get => this.Margin?.Top;
            set
            {
                if (this.Margin?.Top != value)
                {
                    this.Margin.Top = value.Value;
                    this.OnPropertyChanged("MarginTop");
                    this.OnRefreshRequired();
                }
            }
        }

        public int? MarginRight
        {
            get => this.Margin?.Right;
            set
            {
                if (this.Margin?.Right != value)
                {
                    this.Margin.Right = value.Value;
                    this.OnPropertyChanged("MarginRight");
                    this.OnRefreshRequired();
                }
            }
        }

        public int? MarginBottom
        {
            get => this.Margin?.Bottom;
            set
            {
                if (this.Margin?.Bottom != value)
                {
                    this.Margin.Bottom = value.Value;
                    this.OnPropertyChanged("MarginBottom");
                    this.OnRefreshRequired();
                }
            }
        }

        public int? MarginLeft
        {
            get => this.Margin?.Left;
            set
            {
                if (this.Margin?.Left != value)
                {
                    this.Margin.Left = value.Value;
                    this.OnPropertyChanged("MarginLeft");
                    this.OnRefreshRequired();
                }
            }
        }

        /// <summary>
        /// Only the Vertical layout turns off horizontal scrolling.
        /// </summary>
        public bool CanScrollHorizontal => this.Layout != Repeater.Layouts.Vertical;

        public bool CanScrollVertical => true;

        public bool DisplayBackForwardControls
        {
            get => this.Repeater?.DisplayBackForwardControls ?? false;
            set
            {
                if (this.DisplayBackForwardControls != value && this.Repeater != null)
                {
                    this.Repeater.DisplayBackForwardControls = value;
                    this.OnPropertyChanged("DisplayBackForwardControls");
                }
            }
        }

        public Color BackColor
        {
            get => this.Repeater?.BackColor ?? Color.Transparent;
            set
            {
                // Without a Repeater the getter returns Transparent, and any other value would
                // then be written to a null Repeater.
                if (this.BackColor != value)
                {
                    this.Repeater.BackColor = value;
                    this.OnPropertyChanged("BackColor");
                }
            }
        }

        public Color BorderColor
        {
            get => this.Repeater?.BorderColor ?? Color.Transparent;
            set
            {
                if (this.BorderColor != value)
                {
                    this.Repeater.BorderColor = value;
                    this.OnPropertyChanged("BorderColor");
                    // BorderThickness is derived from the border colour, so it is notified with
                    // it.
                    this.OnPropertyChanged("BorderThickness");
                }
            }
        }

        /// <summary>
        /// 1 pixel when the Repeater has a border colour, 0 when it is Color.Empty or there is no
        /// Repeater.
        /// </summary>
        public int BorderThickness => ((this.Repeater?.BorderColor ?? Color.Empty) == Color.Empty) ? 0 : 1;

        public override bool PrintObject
        {
            get => this.Repeater?.PrintObject ?? false;
            set
            {
                if (this.PrintObject != value && this.Repeater != null)
                {
                    this.Repeater.PrintObject = value;
                    this.OnPropertyChanged("PrintObject");
                }
            }
        }

        /// <summary>
        /// The *Invalid properties report nothing until this is true, so a form that has just
        /// opened shows no errors.
        /// </summary>
        public bool AcceptTried
        {
            get => this._acceptTried;
            set
            {
                if (this.AcceptTried != value)
                {
                    this._acceptTried = value;
                    this.OnPropertyChanged("AcceptTried");
                    this.OnPropertyChanged("RepeatRangeInvalid");
                    this.OnPropertyChanged("RenderRangeInvalid");
                    this.OnPropertyChanged("IsVisibleRangeInvalid");
                }
            }
        }

        /// <summary>
        /// Unsubscribing before the comparison and subscribing after it keeps exactly one handler
        /// on the current range, even when the same instance is assigned again.
        /// </summary>
        public RangeViewModel RepeatRange
        {
            get => this._repeatRange;
            set
            {
                if (this.RepeatRange != null)
                {
                    this.RepeatRange.PropertyChanged -= this.RepeatRange_PropertyChanged;
                }
                if (this._repeatRange != value)
                {
                    this._repeatRange = value;
                    this.OnPropertyChanged(nameof(this.RepeatRange));
                    this.OnPropertyChanged(nameof(this.HasEmbeddedObjectIntersection));
                }
                if (this.RepeatRange != null)
                {
                    this.RepeatRange.PropertyChanged += this.RepeatRange_PropertyChanged;
                }
            }
        }

        private void RepeatRange_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null property name means all properties changed, so it is treated like a Range
            // change.
            if (e.PropertyName == null || e.PropertyName == nameof(RangeViewModel.Range))
            {
                this.OnPropertyChanged(nameof(this.HasEmbeddedObjectIntersection));
            }
        }

        /// <summary>
        /// Red only after an accept attempt: either the range is unset or IsValid listed it.
        /// </summary>
        public bool RepeatRangeInvalid => this.AcceptTried && (this.RepeatRange?.Range == null || (this.InvalidControls?.Contains("RepeatRange") ?? false));

        public RangeViewModel RenderRange
        {
            get => this._renderRange;
            set
            {
                if (this._renderRange != value)
                {
                    this._renderRange = value;
                    this.OnPropertyChanged(nameof(this.RenderRange));
                }
            }
        }

        public bool RenderRangeInvalid => this.AcceptTried && (this.RenderRange?.Range == null || (this.InvalidControls?.Contains("RenderRange") ?? false));

        public RangeViewModel IsVisibleRange
        {
            get => this._isVisibleRange;
            set
            {
                if (this.IsVisibleRange != value)
                {
                    this._isVisibleRange = value;
                    this.OnPropertyChanged(nameof(this.IsVisibleRange));
                }
            }
        }

        /// <summary>
        /// Also requires HasIsVisibleRange, so the visibility range is never flagged while the
        /// feature is off.
        /// </summary>
        public bool IsVisibleRangeInvalid => this.AcceptTried && this.HasIsVisibleRange && (this.IsVisibleRange?.Range == null || (this.InvalidControls?.Contains("IsVisibleRange") ?? false));

        public bool HasIsVisibleRange
        {
            get => this._hasIsVisibleRange;
            set
            {
                if (this.HasIsVisibleRange != value)
                {
                    this._hasIsVisibleRange = value;
                    this.OnPropertyChanged(nameof(this.HasIsVisibleRange));
                }
            }
        }

        public bool RefreshOnDrivingCellChange
        {
            get => this.Repeater?.RefreshOnDrivingCellChange ?? false;
            set
            {
                if (this.Repeater != null && this.RefreshOnDrivingCellChange != value)
                {
                    this.Repeater.RefreshOnDrivingCellChange = value;
                    this.OnPropertyChanged("RefreshOnDrivingCellChange");
                }
            }
        }

        public bool IncludeRepeatRangeInDrivingRanges
        {
            get => this.Repeater?.IncludeRepeatRangeInDrivingRanges ?? false;
            set
            {
                if (this.Repeater != null && this.IncludeRepeatRangeInDrivingRanges != value)
                {
                    this.Repeater.IncludeRepeatRangeInDrivingRanges = value;
                    this.OnPropertyChanged("IncludeRepeatRangeInDrivingRanges");
                }
            }
        }

        /// <summary>
        /// Requires Controller and RepeatRange to be set. The controller checks the formulae in the
        /// repeat range, the results are cached, and both dependent properties are notified.
        /// </summary>
        private void ValidateFormulae()
        {
            var formulae = this.Controller.ValidateFormulae(this.RepeatRange.Range);
            this._formulaValidationResults = formulae.Select(r => new RepeaterFormulaValidationResultViewModel(r)).ToList();
            this.OnPropertyChanged(nameof(this.WarningDescription));
            this.OnPropertyChanged(nameof(this.FormulaValidationResults));
        }

        /// <summary>
        /// True when some area of the repeat range overlaps an embedded object area without fully
        /// containing it. With an object area spanning x 2..4, a range area spanning 0..3 cuts it,
        /// giving true; a range spanning 0..10 contains it, so the intersection equals the area,
        /// giving false. Objects outside the range do not count.
        /// </summary>
        public bool HasEmbeddedObjectIntersection
        {
            get
            {
                if (this.RepeatRange?.Range == null)
                    return false;

                var rangeAreas = this.RepeatRange.Range.GetAreas();

                foreach (var eo in this.RepeatRange.Range.Worksheet.EmbeddedObjects)
                {
                    foreach (var area in eo.Areas)
                    {
                        foreach (var ra in rangeAreas)
                        {
                            if (ra.IntersectsWith(area))
                            {
                                if (Rectangle.Intersect(ra, area) != area)
                                    return true;
                            }
                        }
                    }
                }

                return false;
            }
        }

        public string WarningDescription
        {
            get
            {
                // First read triggers validation, so the count reflects the current repeat range.
                if (this._formulaValidationResults == null)
                    this.ValidateFormulae();

                // The count is followed by a space and the localised "Warnings" text; it is 0 if
                // validation produced no list.
                return ((this._formulaValidationResults?.Count ?? 0).ToString() + " " + TextResources.GetString("Warnings"));
            }
        }

        public List<string> InvalidControls
        {
            get => this._invalidControls;
            set
            {
                // Notifications are skipped when the new list is the same object or
                // IList.Equals<string> reports it equal to the current one; the *Invalid
                // properties read this list.
                if (!Object.Equals(this.InvalidControls, value) && !IList.Equals<string>(this.InvalidControls, value))
                {
                    this._invalidControls = value;
                    this.OnPropertyChanged(nameof(this.InvalidControls));
                    this.OnPropertyChanged(nameof(this.RepeatRangeInvalid));
                    this.OnPropertyChanged(nameof(this.RenderRangeInvalid));
                    this.OnPropertyChanged(nameof(this.IsVisibleRangeInvalid));
                }
            }
        }

        public List<RepeaterFormulaValidationResultViewModel> FormulaValidationResults
        {
            get
            {
                // Fills the cache on first read in the same way as WarningDescription.
                if (this._formulaValidationResults == null)
                    this.ValidateFormulae();

                return this._formulaValidationResults;
            }
        }
    }
}
