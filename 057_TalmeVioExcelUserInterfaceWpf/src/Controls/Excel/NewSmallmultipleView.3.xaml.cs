/*
 * Hosts one small-multiple chart in a web view and connects it to its view model, a
 * SmallMultipleChartController and the Excel workbook. SetViewModel swaps the view model, moves
 * the event handlers across, queues a deferred redraw and then calls UpdateChart, which builds a
 * fresh controller and writes the chart's refresh formulas into the book. Context-menu handlers
 * read ContextMenuInfo to build member tuples or index coordinates, open an editor dialog where
 * needed, push the change through the controller and then redraw. The flags
 * _updatingFromObjectChange, SettingRefreshFormula and _refreshAfterSetViewModel are shared
 * between methods to stop nested redraws, stop nested formula writes and skip a queued refresh.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autofac;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Resources;
using TalmeVio.Security;
using TalmeVio.View.SmallMultipleCharts;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.WebServiceClient;
using TalmeVio.Excel.UserInterface.Wpf.Utility;
using System.Xml.Linq;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.Excel.UserInterface.Wpf.Controls.Charts;
using static TalmeVio.Model.SmallMultipleChart;
using static TalmeVio.Excel.Controller.SmallMultipleChartController;
using System.Text;
using TalmeVio.Model.Settings;
using Action = System.Action;
using SmallMultipleChartController = TalmeVio.Excel.Controller.SmallMultipleChartController;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
    /// <summary>
    /// Interaction logic for SmallmultipleView.xaml
    /// </summary>
    public partial class NewSmallmultipleView : WebViewControl, INewSmallMultipleChart
    {
        /// <summary>
        /// Swapping the controller also moves the LinkActivateRequired subscription, so a replaced
        /// controller no longer calls back into this view; null is accepted and leaves the view
        /// unsubscribed.
        /// </summary>
        public SmallMultipleChartController Controller
        {
            get =>  _controller;
            private set
            {
                if (_controller != null)
                {
                    _controller.LinkActivateRequired -= _controller_LinkActivateRequired;
                }
                _controller = value;
                if (_controller != null)
                {
                    _controller.LinkActivateRequired += _controller_LinkActivateRequired;

                }
            }
        }

        /// <summary>
        /// Forwards the controller's link request, passing on only the event's Data payload.
        /// </summary>
        private void _controller_LinkActivateRequired(object sender, LinkActivateRequiredEventArgs e)
        {
            OnLinkActivateRequired(e.Data);
        }

        /// <summary>
        /// Reads through ViewModel, so it throws if no view model has been set yet.
        /// </summary>
        public TalmeVio.Model.Workbook Book { get { return ViewModel.Workbook; } }

        #region ISmallMultipleView Implementation

        object ISmallMultipleChart.Chart
        {
            get
            {
                return Chart;
            }            
        }

        object ISmallMultipleChart.Controller { get { return Controller; } }

        object ISmallMultipleChart.Book { get { return Book; } }

        #endregion

        public bool IsValid => Book.IsValid && (IsDashboardItem || true);

        public event EventHandler<EventArgs<SizeF>> SetShapeSize;
        public event EventHandler ChartClicked;
        public event EventHandler ChartChanged;
        public event EventHandler<EventArgs<object>> ChartObjectSelected;
        public event EventHandler<EventArgs<object>> ChartObjectChanged;
        public event EventHandler ShowTaskPane;
        public event EventHandler ClearTaskPane;
        public event EventHandler ChartCopy;
        public event EventHandler ChartControlTypeChanged;

        /// <summary>
        /// Raised when this instance is changed or resized (from UI, or code)
        /// </summary>
        public event EventHandler DesignElementChanged;

        /// <summary>
        /// This event is raised if the control (for example, chart) resized itself.
        /// </summary>
        public event EventHandler DesignElementResized;

        protected void OnDesignElementChanged()
        {
            DesignElementChanged?.Invoke(this, EventArgs.Empty);
        }

        protected void OnDesignElementResized()
        {
            DesignElementResized?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// OnDataChanged runs before ChartChanged subscribers are told, so base-class data handling
        /// comes first.
        /// </summary>
        protected void OnChartChanged()
        {
            OnDataChanged();
            if (ChartChanged != null)
            {
                ChartChanged(this, EventArgs.Empty);
            }
        }

        protected void OnChartObjectSelected(object sender)
        {
            if (ChartObjectSelected != null)
            {
                ChartObjectSelected(this, new EventArgs<object>(sender));
            }
        }
        
        /// <summary>
        /// The flag is raised while subscribers run, so any RedrawChart call they trigger returns
        /// early; the finally block clears it even if a handler throws.
        /// </summary>
        protected void OnChartObjectChanged(object sender)
        {
			try
			{
                _updatingFromObjectChange = true;

                if (ChartObjectChanged != null)
				{
					ChartObjectChanged(this, new EventArgs<object>(sender));
				}
			}
			finally
			{
				_updatingFromObjectChange = false;
			}
        }

        protected override void OnCopy()
        {
            if (ChartCopy != null)
            {
                ChartCopy(this, EventArgs.Empty);
            }
        }

        protected void OnChartClicked()
        {
            if (ChartClicked != null)
            {
                ChartClicked(this, EventArgs.Empty);
            }
        }

        protected void OnShowTaskPane()
        {
            if (ShowTaskPane != null)
            {
                ShowTaskPane(this, EventArgs.Empty);
            }
        }

        protected void OnClearTaskPane()
        {
            if (ClearTaskPane != null)
            {
                ClearTaskPane(this, EventArgs.Empty);
            }
        }

        protected void OnChartControlTypeChanged()
        {
            if(ChartControlTypeChanged != null)
            {
                ChartControlTypeChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Returns false and changes nothing when the user does not answer Yes; otherwise removes
        /// the linked report and the chart from every worksheet that lists it before returning
        /// true.
        /// </summary>
        public override bool DoDelete()
        {
            if (MessageBox.Show(TextResources.GetString("deleteSmallMultipleCheck"), TextResources.GetString("TalmeVio"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return false;
            }

            ReportLinkController rcr = new ReportLinkController(Book);
            rcr.DeleteLinkedReport(Chart);
                
            foreach(TalmeVio.Model.Worksheet ws in _ctx.Workbook.Worksheets)
            {
                if(ws.SmallMultipleCharts.Contains(Chart))
                {
                    ws.SmallMultipleCharts.Remove(Chart);
                }
            }

            // Clears the same "smallmultiplechart" key that SetRefreshFormula writes.
            _ctx.Workbook.ClearRefreshFormula("smallmultiplechart", Chart);
            OnClearTaskPane();
            return true;
        }

        public System.Drawing.Bitmap GetBitmap()
        {
            return null;
        }


        /// <summary>
        /// Only the third argument is used; it is cast to SmallMultipleChart, so any other type
        /// throws InvalidCastException, and the workbook and worksheet arguments are ignored.
        /// </summary>
        public void SetObjects(object workbook, object worksheet, object smallmultiplechart)
        {
            SetViewModel(new SmallMultipleViewModel(_ctx, (TalmeVio.Model.SmallMultipleChart)smallmultiplechart));
        }


        /// <summary>
        /// Handlers are removed from the old view model before ViewModel is replaced, then attached
        /// to the new one; UpdateChart runs last because it reads ViewModel.Workbook and Chart to
        /// build the controller.
        /// </summary>
        public void SetViewModel(SmallMultipleViewModel vm)
        {
            DettachEvents();

            ViewModel = vm;
            // The refresh below runs later at ContextIdle priority, after AttachEvents and
            // UpdateChart have finished; it only redraws if this flag is still true when it runs,
            // and it clears the flag in every case.
            _refreshAfterSetViewModel = true;

            this.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    if (_refreshAfterSetViewModel)
                    {
                        RefreshChart(false, true, true);
                    }
                }
                //Catch the case of the internal control being disposed between scheduling of the refresh and it happening (was using the wrong control).
                //The call to _webView.EnsureCoreWebView2Async(null);, when doing navigation to ShowEmpty in Refresh
                catch (ArgumentException) 
                {
                }
                finally
                {
                    _refreshAfterSetViewModel = false;
                }
                
            }, DispatcherPriority.ContextIdle);
            AttachEvents();
            UpdateChart();
        }

        private void DettachEvents()
        {
            if (ViewModel != null)
            {
                ViewModel.Edited -= ViewModel_Edited;
                ViewModel.RefreshRequired -= ViewModel_RefreshRequired;
                ViewModel.ChartControlTypeChanged -= ViewModel_ChartControlTypeChanged;
            }
        }
        private void AttachEvents()
        {
            if (ViewModel != null)
            {
                ViewModel.Edited += ViewModel_Edited;
                ViewModel.RefreshRequired += ViewModel_RefreshRequired;
                ViewModel.ChartControlTypeChanged += ViewModel_ChartControlTypeChanged;
            }
        }

        private void ViewModel_ChartControlTypeChanged(object sender, EventArgs e)
        {
            OnChartControlTypeChanged();
        }

        private void ViewModel_RefreshRequired(object sender, EventArgs e)
        {
            RefreshChart(false, true, true);
        }

        /// <summary>
        /// An edit re-places the view, drops the controller's undo history unless the chart is
        /// being populated, redraws, and then raises ChartChanged (which also runs OnDataChanged).
        /// </summary>
        private void ViewModel_Edited(object sender, EventArgs e)
        {
            OnUpdatePlacement();
            if (!PopulatingChart)
            {
                Controller.ClearUndoStack();
            }

            RefreshChart(false, true, true);
            OnChartChanged();
        }

        public void ShowPopupMenu()
        {
            ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Creates a new controller on each call, so earlier undo state is not carried over; the
        /// Controller setter moves the link event, and Formats is given the same instance.
        /// </summary>
        public void UpdateChart()
        {
            TalmeVio.Excel.Model.WorkbookSet wbs = ServiceProvider.Current.GetInstance<TalmeVio.Excel.Model.WorkbookSet>();
            Controller = new SmallMultipleChartController(wbs, ViewModel.Workbook, Chart);
            Formats.Controller = Controller;
            SetRefreshFormula();
        }

        /// <summary>
        /// Returns while OnChartObjectChanged is raising its event; otherwise only a
        /// PropertyChanged for "Overlays" leads to a redraw, so a change to, for example, "Title"
        /// does nothing here.
        /// </summary>
        public void RedrawChart(EventArgs e)
        {
            if (_updatingFromObjectChange)
            {
                return;
            }
            
            if (e is PropertyChangedEventArgs && (e as PropertyChangedEventArgs).PropertyName == "Overlays")
            {
                RedrawOverlays();
            }
        }

        /// <summary>
        /// Redraws only the overlays, passing the first RefreshChartImpl flag as true, the other
        /// three as false, and the extra text to mark the update type.
        /// </summary>
        private void RedrawOverlays()
        {
            string additional = ",\"updateType\":\"overlays\"";
            RefreshChartImpl(true, false, false, false, additional);
        }

        public void SheetActivated()
        {
        }

        /// <summary>
        /// A call made while formulas are already being written returns at once without touching
        /// the flag; the finally block resets it even when Excel throws.
        /// </summary>
        private void SetRefreshFormula()
        {
            if (SettingRefreshFormula)
            {
                return;
            }
            try
            {
                SettingRefreshFormula = true;
                // Both formulas are written inside ExcelHideUpdate, which is disposed by the using
                // block once the chart and overlay formulas are set.
                using (ExcelHideUpdate utility = new ExcelHideUpdate(_wbs.Application))
                {
                    Book.SetRefreshFormula("smallmultiplechart", Chart);
                    Book.SetRefreshFormula("smallmultiplechartoverlays", Chart.Overlays);
                }
            }
            finally
            {
                SettingRefreshFormula = false;
            }
        }

        /// <summary>
        /// Does nothing when IsValid is false; the formulas are written before the redraw, and the
        /// legend position is queried again after it.
        /// </summary>
        public void RefreshChartAndFormula()
        {
            if (IsValid)
            {
                SetRefreshFormula();

                RefreshChart(false, true, true);
                ViewModel.RequeryLegendPosition();
            }
        }

        #region ISmallMultipleView Implementation

        bool ISmallMultipleChart.MoveAndSizeEnabled { get { return IsMoveSizeEnabled; } set { IsMoveSizeEnabled = value; } }
        bool ISmallMultipleChart.MoveAndSizeAll { get { return false; } set { } }

        #endregion

        private void ShowTaskPane_Click(object sender, RoutedEventArgs e)
        {
            OnShowTaskPane();
        }

        /// <summary>
        /// Dialog acceptance is tested with == true, so both false and null skip the redraw.
        /// </summary>
        private void Design_Click(object sender, RoutedEventArgs e)
        {
            if (this.ShowDialog<TalmeVio.ViewModel.Forms.IDynamicChartEditor>(f => { f.SetContext((TalmeVio.Model.WorkbookSet)_wbs, Book, Controller); }) == true)
            {
                RefreshChart(false, true, true);
            }

            //IF Data source is By Report, we should update the report on the Task pane so it is in sync.
            if (Chart.DataSourceType == DataSourceTypes.Cube && Chart.Report != null)
            {
                _wbs.DataEngine.RebuildReport(Chart.Report);
            }            
        }

        /// <summary>
        /// Acts only when a series is selected and its index is not -1; the series tuple comes from
        /// axis 1 of the retrieved members.
        /// </summary>
        private void SeriesSwitchAxis_Click(object sender, RoutedEventArgs e)
        {
            if (ContextMenuInfo.IsSeriesSelected)
            {
                if (ContextMenuInfo.SeriesIndex != -1)
                {
                    Controller.SetSeriesAxis(GetSelectedTuples(1, ContextMenuInfo.SeriesIndex));
                    RefreshChart(false, true, true);
                }
            }
        }

        /// <summary>
        /// Builds one tuple per requested index by taking the member at that index from each
        /// MemberInfoList on the axis; for example, two lists and index 3 give
        /// [mils[0][3].UniqueName, mils[1][3].UniqueName]. No indices give an empty list, and an
        /// index past a list's end throws.
        /// </summary>
        private List<List<string>> GetSelectedTuples(int axis, params int[] SelectedObjectIndices)
        {
            List<List<string>> selectedTuples = new List<List<string>>();
            foreach (var index in SelectedObjectIndices)
            {
                var tuple = new List<string>();
                List<MemberInfoList> mils = Chart.RetrievedMembers[axis];
                for (int j = 0; j < mils.Count; j++)
                {                    
                    tuple.Add(mils[j][index].UniqueName);
                }
               
                selectedTuples.Add(tuple);
            }

            return selectedTuples;
        }

        /// <summary>
        /// Returns null when the sender is not a MenuItem or its Tag is not a string; otherwise the
        /// tag text is parsed into a SeriesChartType.
        /// </summary>
        private static SeriesChartType? GetChartType(object sender)
        {
            string typeName = (sender as MenuItem)?.Tag as string;

            return typeName != null ? Enum.ParseEnum<SeriesChartType>(typeName) : null as SeriesChartType?;
        }

        /// <summary>
        /// A null chart type from GetChartType is passed straight on to SetChartType.
        /// </summary>
        private void RowChartType_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SeriesChartType? chartType = GetChartType(sender);
                SetRowChartType(chartType);
            }
            catch (Exception ex)
            {
                ex.MessageBox();
            }
        }

        private void RowEditMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<string> tuple = GetContextMenuRowTuple();
                if (tuple != null)
                {
                    SetAppearance(tuple);
                }
            }
            catch (Exception ex)
            {
                ex.MessageBox();
            }
        }

        /// <summary>
        /// Nothing happens when no row tuple can be taken from the context menu.
        /// </summary>
        private void SetRowChartType(SeriesChartType? chartType)
        {
            List<string> tuple = GetContextMenuRowTuple();
            if (tuple != null)
            {
                SetChartType(tuple, chartType);
            }
        }

        /// <summary>
        /// The first dialog lambda fills the editor from the series' customised tuple, the second
        /// copies the chosen template out, and the controller is updated only when the dialog
        /// returns true.
        /// </summary>
        private void SetAppearance(List<string> tuple)
        {
            var tup = Chart.CustomisedTuples.FindByTuple(tuple, CustomisedTuple.Types.Series);
            CustomSeriesTemplate template = null;
            if (this.ShowDialog<ISeriesEditor>(f => f.InitForm(_wbs, _ctx.Workbook, Chart, tup), f => template = f.SeriesTemplate) == true)
            {
                Controller.SetSeriesAppearance(tuple, template);
                RefreshChart(false, true, true);
            }
        }

        /// <summary>
        /// Builds four coordinates with -1 in the first two slots and the column and row in the
        /// last two; column 2, row 1 gives {-1, -1, 2, 1}.
        /// </summary>
        private void SetAreaAppearance(int col, int row, bool clear = false)
        {
            int[] indices = { -1, -1, col, row };
            SetAppearance(indices, CustomisedTuple.Types.ChartArea, clear);
        }

        private void SetCategoryAppearance(int cat, bool clear = false)
        {
            int[] indices = { cat };
            SetAppearance(indices, CustomisedTuple.Types.Categories, clear);
        }

       
        /// <summary>
        /// When clear is true the || short-circuits, so no dialog opens and the controller receives
        /// a null template with applyTo left at All.
        /// </summary>
        private void SetAppearance(int[] coords, CustomisedTuple.Types type, bool clear)
        {
            var tup = Chart.CustomisedTuples.FindByIndex(coords, true, type);
            CustomSeriesTemplate template = null;
            CustomisedTuple.ApplyToTypes applyTo = CustomisedTuple.ApplyToTypes.All; //just in case clear = false and no data is assigned.
            if (clear || this.ShowDialog<ISeriesEditor>(f => { f.CustomisedTupleType = type; f.InitForm(_wbs, _ctx.Workbook, Chart, tup); }, 
                f => { template = f.SeriesTemplate; applyTo = f.ApplyTo; }) == true)
            {
                Controller.SetAppearance(coords, true, type, template, applyTo);
                RefreshChart(false, true, true);
            }
        }
        
        /// <summary>
        /// Coordinates are ordered point first, then series, which is the reverse of the parameter
        /// order.
        /// </summary>
        private void SetDataPointAppearance(int seriesIdx, int pointIdx)
        {
            int[] coords = new[] { pointIdx, seriesIdx};
            var tup = Chart.CustomisedTuples.FindByIndex(coords, true, CustomisedTuple.Types.DataPoint);
            CustomSeriesTemplate template = null;
            CustomisedTuple.ApplyToTypes applyTo = CustomisedTuple.ApplyToTypes.All; //just in case clear = false and no data is assigned.
            if (this.ShowDialog<ISeriesEditor>(f =>
            {
                f.CustomisedTupleType = CustomisedTuple.Types.DataPoint; 
                f.InitForm(_wbs, _ctx.Workbook, Chart, tup);
            },
                f => { template = f.SeriesTemplate; applyTo = f.ApplyTo;}) == true) {
                Controller.SetDataPointAppearance(coords, template, applyTo);
                RefreshChart(false, true, true);
            }
        }

        

        /// <summary>
        /// The point tuple is extended with the first member of each filter dimension that has any,
        /// so filters [[A, B], [], [C]] add A and C.
        /// </summary>
        private void analyseDataToolStripMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var tuple = GetContextMenuPointTuple(true, true, true, true);
            var filters = Controller.GetFilterMembers().Where(m => m.Count > 0).Select(m => m[0]);
            tuple.AddRange(filters);

            AnalysisExecutor executor = new AnalysisExecutor(_ctx.Workbook, Chart.Report.Connection, tuple);

            // "Auto" and "Custom" select those analyses; any other tag must be GUID text, because
            // it is parsed with new Guid.
            string tag = (string) ((MenuItem)sender).Tag;
            
            if (tag == "Auto")
            {
                executor.GetAnalysisAuto();
            }
            else if (tag == "Custom")
            {
                executor.GetAnalysisCustom();
            }
            else
            {
                Guid guid = new Guid(tag);
                executor.GetAnalysis(guid);
            }

        }

        /// <summary>
        /// A cell position is passed to the table builder only when a chart area was clicked;
        /// otherwise null is passed for title and table.
        /// </summary>
        private void viewDataToolStripMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Drawing.Point? point = null;
                if (ContextMenuInfo.IsAreaSelected)
                {
                    point = new System.Drawing.Point(ContextMenuInfo.ColumnIndex, ContextMenuInfo.RowIndex);
                }
                DataTableBuilder dtb = new DataTableBuilder(_ctx.DataEngine, Chart);
                string title = dtb.GetTitle(point);
                string fmt = dtb.GetNumberFormatString();
                DataTable dt = dtb.BuildTable(point);
                this.ShowDialog<IDataTableViewer>(f => { f.WindowTitle = title; f.NumericFormatString = fmt; f.DataTable = dt; });
            }
            catch (Exception ex)
            {
                ex.MessageBox();
            }
        }

        /// <summary>
        /// A selected series sends its own tuple; any other selection sends null to AddTrendline.
        /// </summary>
        private void TrendlineAddMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ContextMenuInfo.IsSeriesSelected)
                {
                    AddTrendline(GetSelectedTuples(1, ContextMenuInfo.SeriesIndex));
                }
                else //ContextMenuInfo.IsArea || CotnextMenuInfo.IsPoint
                {
                    AddTrendline(null);
                }
            }
            catch (Exception ex)
            {
                ex.MessageBox();
            }

        }

        /// <summary>
        /// An index of -1 means no trendline was under the menu; other values index
        /// Chart.Trendlines directly.
        /// </summary>
        private void TrendlineEditMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ContextMenuInfo.TrendlineIndex != -1)
                {
                    Trendline trendline = Chart.Trendlines[ContextMenuInfo.TrendlineIndex];
                    EditTrendline(trendline);
                }
            }
            catch (Exception ex)
            {
                ex.MessageBox();
            }
        }

        private void TrendlineDeleteMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ContextMenuInfo.TrendlineIndex != -1)
                {
                    Trendline trendline = Chart.Trendlines[ContextMenuInfo.TrendlineIndex];
                    DeleteTrendline(trendline);
                }
            }
            catch (Exception ex)
            {
                ex.MessageBox();
            }
        }

        /// <summary>
        /// Labels can only be added from a chart-area click; the label's Position and Format are
        /// handed over so AddOverlay can fill them in.
        /// </summary>
        private void addLabel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ContextMenuInfo.IsAreaSelected)
                {
                    TalmeVio.Model.SmallMultipleChart.Label label = new TalmeVio.Model.SmallMultipleChart.Label();
                    AddOverlay(label, label.Position, label.Format);
                }
            }
            catch (Exception ex)
            {
                ex.MessageBox();
            }
        }

        /// <summary>
        /// The position is written to End; the extra step then puts Start on the same category as
        /// End at value 0, which is why it must run after AddOverlay has set End.
        /// </summary>
        private void addLine_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ContextMenuInfo.IsAreaSelected)
                {
                    Line line = new Line();
                    AddOverlay(line, line.End, line.TextFormat, () =>
                    {
                        line.Start.Category = new DoubleVariable(line.End.Category.Value);
                        line.Start.Value = new DoubleVariable(0);
                    });
                }
            }
            catch (Exception ex)
            {
                ex.MessageBox();
            }
        }

        /// <summary>
        /// The position is filled in after SetupDefaults has run, alignment is chosen from the
        /// final value, then the optional extra step runs before the overlay is added and redrawn.
        /// </summary>
        private void AddOverlay(Overlay overlay, Overlay.OverlayPosition pos, CellFormat fmt, Action extraConfig = null)
        {
            List<string> areaTuple = GetContextMenuPointTuple(false, false, true, true);
            overlay.ChartAreaTuple = areaTuple;
            // For cube data every member of every filter dimension is kept, flattened into one
            // list.
            if (Chart.DataSourceType == DataSourceTypes.Cube)
            {
                var filterTuple = Controller.GetFilterMembers().SelectMany(dim => dim, (dim, mem) => mem).ToList();
                overlay.FilterTuple = filterTuple;
            }
            Controller.SetupDefaults(overlay);
            if (Chart.IsXYChart)
            {
                pos.Value = new DoubleVariable(ContextMenuInfo.ValueFromPixel);
                // Category and ValueX share the same DoubleVariable instance built from the X
                // value under the cursor.
                pos.Category = pos.ValueX = new DoubleVariable(ContextMenuInfo.ValueXFromPixel); 
            }  
            else if (ContextMenuInfo.IsPoint)
            {
                // Category indices are stored one-based, so the first category (index 0) becomes
                // 1.
                pos.Category = new DoubleVariable(ContextMenuInfo.CategoryIndex + 1);
                try
                {
                    // Any failure reading the point's Y value falls through to the catch, which
                    // uses 0.
                    pos.Value = new DoubleVariable(Chart.Chart.Series[ContextMenuInfo.SeriesIndex].Points[ContextMenuInfo.CategoryIndex].YValues[0]);
                }
                catch
                {
                    //STORIES-7080: change the default value to zero instead of ignoring it.
                    pos.Value = new DoubleVariable(0);
                }                   
            }
            else
            {
                pos.Category = new DoubleVariable(ContextMenuInfo.CategoryFromPixel);
                pos.Value = new DoubleVariable(ContextMenuInfo.ValueFromPixel);
            }

            SetTextAlignment(fmt, pos.Value.Value);

            extraConfig?.Invoke();

            Chart.Overlays.Add(overlay);
            // Raising the change first sets _updatingFromObjectChange, so subscribers' RedrawChart
            // calls are skipped and only the overlay redraw below runs.
            OnChartObjectChanged(overlay);
            RedrawOverlays();
        }

        /// <summary>
        /// For bar charts, text goes Left for negative values and Right otherwise, centred
        /// vertically; for other charts it goes Bottom for negative and Top otherwise, centred
        /// horizontally. Zero counts as non-negative, so -5 on a column chart gives Bottom and 0
        /// gives Top.
        /// </summary>
        private void SetTextAlignment(CellFormat fmt, double value)
        {
            if (Chart.Chart.IsBar)
            {
                fmt.TextAlignment = value < 0 ? CellFormat.HorizontalAlignments.Left : CellFormat.HorizontalAlignments.Right;
                fmt.VerticalAlignment = CellFormat.VerticalAlignments.Center;
            }
            else
            {
                fmt.VerticalAlignment = value < 0 ? CellFormat.VerticalAlignments.Bottom : CellFormat.VerticalAlignments.Top;
                fmt.TextAlignment = CellFormat.HorizontalAlignments.Center;
            }
        }
        /// <summary>
        /// The single series tuple is wrapped in a one-item list because AddTrendline takes a list
        /// of tuples.
        /// </summary>
        private void SeriesAddTrendlineMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<string> tuple = GetContextMenuSeriesTuple();
                if (tuple != null)
                {
                    List<List<string>> specifiedTuples = new List<List<string>>();
                    specifiedTuples.Add(tuple);
                    AddTrendline(specifiedTuples);
                }
            }
            catch (Exception ex)
            {
                ex.MessageBox();
            }
        }

        private void SeriesEditSeriesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<string> tuple = GetContextMenuSeriesTuple();
                if (tuple != null)
                {
                    SetAppearance(tuple);
                }
            }
            catch (Exception ex)
            {
                ex.MessageBox();
            }
        }


        #region Drill

        /// <summary>
        /// Returns without a redraw when no cells are selected; a controller that is not an
        /// UndoableReportController fails the cast, and the catch shows the error.
        /// </summary>
        private void drillCategoryMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                List<GridMemberCell> cells = GetSelectedCellsForMemberAction();
                if (cells == null)
                    return;
                ((UndoableReportController)Controller).DrillIntoMembers(cells, false);
                RefreshChart(false, true, true);
            }
            catch (Exception ex)
            {
                ex.MessageBox();
            }

        }

        private void drillIntoMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<GridMemberCell> cells = GetSelectedCellsForMemberAction();
                if (cells == null)
                    return;
                ((UndoableReportController)Controller).DrillIntoMembers(cells, false);
                RefreshChart(false, true, true);
            }
            catch (Exception ex)
            {
                ex.MessageBox();
            }
        }

        /// <summary>
        /// Clears every drill through the controller and then redraws; any failure is shown in a
        /// message box.
        /// </summary>
        private void clearDrillsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Controller.ClearDrills();
                RefreshChart(false, true, true);
            }
            catch (Exception ex)
            {
                ex.MessageBox();
            }
        }

        /// <summary>
        /// Keeps only the selected members; no selection means an early return with no redraw.
        /// </summary>
        private void keepOnlyMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<GridMemberCell> cells = GetSelectedCellsForMemberAction();
                if (cells == null)
                    return;
                ((UndoableReportController)Controller).KeepOnlyMembers(cells);
                RefreshChart(false, true, true);
            }
            catch (Exception ex)
            {
                ex.MessageBox();
            }
        }

        #endregion


    }
}
