/*
 * Creates the floating controls that Core places on worksheets and wires their events back into
 * Core: paged and scrollable viewports, pagers, small multiple charts, Power BI reports, tiles and
 * dashboards, and repeaters. Most Add methods either hand the model to ExcelDashboardHelper when
 * the sheet is a dashboard and return null, or insert a control through ExcelResizeableControl,
 * centred when the position is RectangleF.Empty and at the given rectangle otherwise. Each then
 * gets its model objects and event handlers. A click in a scrollable viewport tries grid tracking,
 * link execution, picture links and cell editing in that order, then refreshes the viewport at
 * most once. The small multiple handlers keep the ribbon and the task panes in step with the chart
 * held in _selectedSmallMultipleChart.
 */
#define OUTPUT

namespace TalmeVio.Excel.Addin
{
	using System;
	using System.Collections.Concurrent;
	using System.Drawing;
	using System.IO.Compression;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Xml.Serialization;
	using Controller;
	using ExcelDna.Integration;
	using Excel;
	using Excel.Model;
	using Model;
	using SpreadsheetFunctions;
	using UserInterface;
	using UserInterface.Controls.TaskPanes;
	using UserInterface.Controls.Excel;
	using UserInterface.Serialisers;
	using UserInterface.Wpf.Controls.Excel;
	using ViewModel;
	using ViewModel.Interfaces;

    using Microsoft.Office.Interop.Excel;
    using Model.Shapes;
    using TalmeVio.Excel.Controller;
    using Rectangle = System.Drawing.Rectangle;
    using Workbook = TalmeVio.Excel.Model.Workbook;
    using Worksheet = TalmeVio.Excel.Model.Worksheet;
    using ExcelResizeableControl = TalmeVio.Excel.UserInterface.Controls.Excel.ExcelResizeableControl;
    using PagedViewport = TalmeVio.Model.PagedViewport;
    using SmallMultipleChart = TalmeVio.Model.SmallMultipleChart;
    using Types = TalmeVio.Model.Shapes.Types;


    /// <summary>
    ///    Core class for Excel Add-in application.
    ///    This serves as the root of the entire add-in application.
    /// </summary>
    public partial class Core : IDisposable, IClearDataEngineCacheProvider, IConnectionCallbacks
    {
        #region Windowing and View Control methods

        #region Paged view control
        /// <summary>
        /// Add a new paged viewport and control to the specified spreadsheet, either in the specified location or centred on screen
        /// </summary>
        IPagedViewport AddPagedViewportControl(Workbook oWB, Worksheet oSheet, PagedViewport viewport, RectangleF oPos)
        {
            // The lambda receives the created control, binds it to the model viewport and
            // subscribes the copy handler through SetupPagedViewportControl.
            return AddWpfSheetControl<PagedViewport, IPagedViewport>(oWB, oSheet, viewport, oPos, vp =>
            {
                vp.PagedViewport = viewport;
                SetupPagedViewportControl(vp);
            });
        }

        IPagedViewport AddPagedViewportControl(Workbook oWB, Worksheet oSheet, PagedViewport viewport)
        {
            // RectangleF.Empty selects the no-position case described in the summary above.
            return AddPagedViewportControl(oWB, oSheet, viewport, RectangleF.Empty);
        }
        #endregion

        #region Scrollable view control
        /// <summary>
        /// Add a new scrollable viewport and control to the specified spreadsheet, either in the specified location or centred on screen
        /// </summary>
        /// <param name="oWB"></param>
        /// <param name="oSheet"></param>
        /// <param name="viewport"></param>
        /// <param name="oPos"></param>
        /// <returns></returns>
        IViewport AddScrollableViewportControl(Workbook oWB, Worksheet oSheet, TalmeVio.Model.Viewport viewport, RectangleF oPos)
        {
            // Same pattern as the paged viewport: the lambda binds the model and then hooks the
            // click, double-click and copy events.
            return AddWpfSheetControl<TalmeVio.Model.Viewport, IViewport>(oWB, oSheet, viewport, oPos, vp =>
            {
                vp.Viewport = viewport;
                SetupScrollableViewportControl(vp);
            });
        }

        IViewport AddScrollableViewportControl(Workbook oWB, Worksheet oSheet, TalmeVio.Model.Viewport viewport)
        {
            return AddScrollableViewportControl(oWB, oSheet, viewport, RectangleF.Empty);
        }

        /// <summary>
        /// Event handlers for grid control
        /// </summary>
        /// <param name="viewCtrl"></param>
        private void SetupScrollableViewportControl(IViewport viewCtrl)
        {
            // These handlers route viewport mouse actions into Core's tracking, link, picture and
            // edit logic.
            viewCtrl.CellDoubleClick += ViewCtrl_CellDoubleClick;
            viewCtrl.CellClick += ViewCtrl_CellClick; ;

            viewCtrl.Copy += OnViewportCopy;
        }

        private void SetupPagedViewportControl(IPagedViewport viewCtrl)
        {
            // Paged viewports only get copy handling, not the cell click and double-click routing
            // that scrollable viewports receive.
            viewCtrl.Copy += OnPagedViewportCopy;
        }

        private void ViewCtrl_CellClick(object sender, EventArgs<Tuple<TalmeVio.Model.Range, Rectangle>> e)
        {
            // Clicks are ignored while WorkbookSet is in range-picking mode, and when the sender
            // is not an IViewport.
            if (sender is IViewport viewport && !WorkbookSet.PickingRange)
            {
                var mousePosition = e.Data.Item2;
                // The `as` cast leaves excelRange null when the clicked range is not the Excel
                // model range type; the null check below guards the rest of the handler.
                var excelRange = e.Data.Item1 as TalmeVio.Excel.Model.Range;
                // pageRange is the range used for link execution. For a merged cell it becomes the
                // merge's master cell, while tracking, picture checks and editing still use the
                // clicked cell itself.
                var pageRange = (TalmeVio.Excel.Model.Range)excelRange;
                if (pageRange.IsInMerge)
                {
                    // Only respond to data cell tracking resolving link object on cell[0,0] (the master cell of the merged collection)                 
                    pageRange = (TalmeVio.Excel.Model.Range)pageRange[0, 0];
                }
                
                if (excelRange != null)
                {
                    // We record this flag so we can refresh only of one of the following were true.
                    var trackerAction = false;
                    // Set by refreshHandler if any step below makes the viewport raise
                    // AfterRefreshView. The final RefreshView is then skipped, so the view is
                    // never refreshed twice for one click.
                    var refreshed = false;
                    EventHandler refreshHandler = (_s, _e) =>
                    {
                        refreshed = true;
                    };

                    var wb = WorkbookSet.GetWorkbook();

                    // We suspend Excel repaintings whilst we go and change formatting of positions possibly far away from the position clicked since
                    // this causes Excel positions to jump.
                    using (new TalmeVio.Model.Workbook.SuspendUpdateGridFormats(wb))
                    {
                        try
                        {
                            // Subscribed inside the try and removed in the finally, so the
                            // captured flag only listens for refreshes caused by this click, even
                            // if a step throws.
                            viewport.AfterRefreshView += refreshHandler;                           


                            // The branches are exclusive and ordered. Grid tracking wins, then a
                            // cell link, then a picture link, and an edit is tried only on an
                            // unprotected cell. For example, a cell that both drives tracking and
                            // carries a link only updates tracking.
                            if (UpdateGridTracking(excelRange, false))
                            {
                                trackerAction = true;
                            }
                            else if (LinkController.ExecuteLink(pageRange, 1, out var changedDimensions, out var changedGrid, out var changedFR, out var changedSMCs, TalmeVio.Controller.LinkController.CallingContext.Default))
                            { 
                                // The out values report which dimensions, grids, FR objects and
                                // small multiples the link changed, so only those are updated.
                                UpdateChangedLinkObjects(excelRange.Worksheet.Workbook, changedGrid, changedDimensions, changedFR, changedSMCs);
                                trackerAction = true;
                            }
                            else if (CheckPictureClick(excelRange))
                            {
                                trackerAction = true;
                            }
                            else if (excelRange.Protected == TalmeVio.Model.CellFormat.DoFormatting.Off)
                            {
                                // Here the edit handler's own result decides whether a refresh is
                                // needed.
                                trackerAction = viewport.HandleCellEdit(excelRange, mousePosition);
                            }

                            // The popup is shown for every click that reaches this point,
                            // whichever branch ran.
                            ShowViewportPopup(excelRange);

                            // Example: tracking returned true and nothing raised AfterRefreshView,
                            // so the view is refreshed once here. If tracking already caused a
                            // refresh, refreshed is true and this is skipped.
                            if (trackerAction && !refreshed)
                            {
                                viewport.RefreshView(false);
                            }

                        }
                        finally
                        {
                            viewport.AfterRefreshView -= refreshHandler;
                        }
                    } 
                }
            }
        }

        private bool CheckPictureClick(TalmeVio.Excel.Model.Range curPos)
        {
	        // Returns true only when a picture with a registered picture link covers the clicked
	        // cell and that link was activated.
	        var xlrange = curPos;
	        var sh = xlrange.Worksheet;

	        // A shape qualifies when both its corner cells are valid and the block they span
	        // contains the click. FirstOrDefault takes the first such shape, so if a non-picture
	        // shape covering the cell comes first, the method returns false.
	        var shape = curPos.Worksheet.Shapes.FirstOrDefault(shp => shp.TopLeftCell?.IsValid == true && shp.BottomRightCell?.IsValid == true && sh.Cells[shp.TopLeftCell.Row, shp.TopLeftCell.Column, shp.BottomRightCell.Row, shp.BottomRightCell.Column].Contains(curPos));
	        
	        if (shape != null && shape.Type == Types.Picture)
	        {
		        var image = ((TalmeVio.Excel.Model.Shapes.Shape)shape).ExcelShape;
		        // Picture links are looked up by the underlying Excel shape's name; no entry
		        // leaves link null and the click unhandled.
		        var link = sh.PictureLinks[image.Name];

		        if (link != null)
		        {
			        // Activation goes through the Core instance, using the worksheet that owns the
			        // shape.
			        Instance.ActivatePictureLink(link, sh);
			        return true;
		        }
	        }

	        return false;
        }

        private void ViewCtrl_CellDoubleClick(object sender, EventArgs<TalmeVio.Model.Range> e)
        {
            if (sender is IViewport viewport && !WorkbookSet.PickingRange)
            {
                TalmeVio.Model.Range oRange = e.Data;
                // The model range is unwrapped to the Excel interop range that CellDoubleClick
                // works with.
                Microsoft.Office.Interop.Excel.Range range = ((TalmeVio.Excel.Model.Range)oRange).ExcelRange;

                CellDoubleClick(range);
                // The view is refreshed after every double-click, unlike single clicks, which
                // refresh only when an action happened.
                viewport.RefreshView(false);
            }
        }
        #endregion

        #region Page control
        /// <summary>
        /// Add a new Pager and control to the specified Excel cell
        /// </summary>
        IWpfPager AddPagerControl(Workbook oWB, Worksheet oSheet, TalmeVio.Model.Pager pager, RectangleF oPos)
        {
            // With no position, the pager is placed at the active cell's position with a default
            // 190 by 20 size. AddWpfSheetControl therefore always receives a real rectangle from
            // this method.
            if (oPos == Rectangle.Empty)
            {
                var oCell = WorkbookSet.ActiveCell;
                SizeF pageSize = new SizeF(190, 20);
                oPos = new RectangleF(oCell.Position, pageSize);
            }

            return AddWpfSheetControl<TalmeVio.Model.Pager, IWpfPager>(oWB, oSheet, pager, oPos, f =>
            {
                f.SetObjects(pager);
                // Pager refresh requests are forwarded to RefreshRequiredReports for all required
                // reports.
                f.RefreshReports += PageCtrl_RefreshReports;
            });
        }

        private void PageCtrl_RefreshReports(object sender, EventArgs e)
        {
            RefreshRequiredReports();
        }

        IWpfPager AddPagerControl(Workbook oWB, Worksheet oSheet, TalmeVio.Model.Pager pager)
        {
            return AddPagerControl(oWB, oSheet, pager, RectangleF.Empty);
        }

        private void SetupPagerControl(Workbook oWB, Worksheet oSheet, TalmeVio.Model.Pager pager, IExcelPager pageCtrl)
        {
            // Binds an Excel-hosted pager to the workbook set, workbook, sheet and pager model.
            pageCtrl.SetObjects(WorkbookSet, oWB, (TalmeVio.Model.Worksheet)oSheet, pager);
        }


		#endregion

        #region Small Multiple Control
		/// <summary>
		/// Add a new SmallMultipleChart and control to the specified spreadsheet, either in the specified location or centred on screen
		/// </summary>
		ISmallMultipleChart AddSmallMultipleControl(Workbook oWB, Worksheet oSheet, SmallMultipleChart smc, RectangleF oPos)
        {
            // New-style small multiples use the WPF path. Callers of this overload get null on
            // that path, not the created control.
            if (smc.UseNewSmallMultiples)
            {
                AddNewSmallMultipleControl(oWB, oSheet, smc, oPos);
                return null;
            }
           
            // create a control that begins as a child of the spreadsheet being worked on
            var smcCtrl = (ISmallMultipleChart)ExcelResizeableControl.Insert(typeof(ExcelSmallMultiple), oPos, oSheet, smc, WorkbookSet.UserSettings.UseCppControlShim);

            // The legacy control is bound, refreshed, hooked and reflected in the task pane by the
            // shared setup.
            SetupSmallMultipleControl(oWB, oSheet, smc, smcCtrl);
            return smcCtrl;
        }

        ISmallMultipleChart AddNewSmallMultipleControl(Workbook oWB, Worksheet oSheet, SmallMultipleChart smc, RectangleF oPos)
        {
            // create a control that begins as a child of the spreadsheet being worked on
            var ctrl = ServiceProvider.Current.GetInstance<INewSmallMultipleChart>();
            // The sheet argument is passed as null. The sheet is only given to the container
            // insertion below when a position is supplied.
            ctrl.SetObjects(oWB, null, smc);
            IExcelWPFContainer excelCtrl = null;
            if (oPos == RectangleF.Empty)
            {
                // Create overlay centred on screen
                excelCtrl = ExcelResizeableControl.InsertWpf(ctrl);
            }
            else
            {
                excelCtrl = ExcelResizeableControl.InsertWpf(ctrl, oPos, oSheet, smc);
            }

            // The hosting container is given the workbook set and workbook separately from the
            // chart control itself.
            excelCtrl.SetObjects(WorkbookSet, oWB);

            AttachSmallmultipleEvents(ctrl);

            if (TaskPaneVisible)
            {
                // The task pane is refreshed for the new chart only when it is already visible.
                UpdateSmallMultiplePane(ctrl, true);
            }
			
			return ctrl;
        }

        /// <summary>
        /// Add small multiple to worksheet
        /// </summary>
        /// <param name="oWB"></param>
        /// <param name="oSheet"></param>
        /// <param name="smc"></param>
        /// <returns></returns>
        ISmallMultipleChart AddSmallMultipleControl(Workbook oWB, Worksheet oSheet, SmallMultipleChart smc)
        {
            // Dashboard sheets receive the model through ExcelDashboardHelper and no Excel-hosted
            // control is created.
            if (oSheet.IsDashboard)
            {
                ExcelDashboardHelper.Insert(smc, oSheet, false);
                return null;
            }

            if (smc.UseNewSmallMultiples)
            {
                // Default size for a new small multiple, used when the selection is a single cell
                // or absent.
                var  width = 360f;
                var  height = 216f;

                // Example: selecting a block 300 points wide and 60 tall gives a 300 by 60 chart.
                // The chart is still placed at the active cell's left and top, not at the
                // selection's corner.
                if (WorkbookSet.SelectedRange?.Count > 1)
                {    
                    width = (float)WorkbookSet.SelectedRange.Width;
                    height = (float)WorkbookSet.SelectedRange.Height;
                }

                var size = new RectangleF((float)WorkbookSet.ActiveCell.Left, (float)WorkbookSet.ActiveCell.Top, width, height);
                return AddNewSmallMultipleControl(oWB, oSheet, smc, size);
            }

            // The legacy control is inserted without a position, then bound and set up below.
            ISmallMultipleChart smcCtrl = (ISmallMultipleChart)ExcelResizeableControl.Insert(typeof(ExcelSmallMultiple), WorkbookSet.UserSettings.UseCppControlShim);
            SetupSmallMultipleControl(oWB, oSheet, smc, smcCtrl);
            if (oSheet.IsDashboard)
            {
                smcCtrl.UpdateChart();
            }

            return smcCtrl;
        }


        /// <summary>
        /// Setup small multiple control for worksheet
        /// </summary>
        /// <param name="smcCtrl"></param>
        ///
        void SetupSmallMultipleControl(ISmallMultipleChart smcCtrl)
        {
            // Passing nulls skips SetObjects, so only the refresh, event hookup and task pane
            // update run for an already-bound control.
            SetupSmallMultipleControl(null, null, null, smcCtrl);
        }

        void SetupSmallMultipleControl(Workbook oWB, Worksheet oSheet, SmallMultipleChart smc, ISmallMultipleChart smcCtrl)
        {
            // Model objects are bound only when workbook, sheet and chart are all supplied.
            if (oWB != null && oSheet != null && smc != null)
            {
                
                smcCtrl.SetObjects(oWB, oSheet, smc);
                
            }

            // Refreshes unless a dashboard is loading, except that a legacy chart is refreshed
            // even then. With a null smc the right-hand test is null == false, which is false, so
            // nothing refreshes during dashboard loading.
            if (!ApplicationContext.LoadingDashboard || smc?.UseNewSmallMultiples == false)
            {
                smcCtrl.RefreshChart(false, true, true, false);
            }

            AttachSmallmultipleEvents(smcCtrl);

			if (TaskPaneVisible)
			{
				UpdateSmallMultiplePane(smcCtrl, true);
			}
        }

        private void AttachSmallmultipleEvents(ISmallMultipleChart smcCtrl)
        {
            // These events are common to both chart types and route selection, change, copy and
            // task pane requests into Core.
            smcCtrl.ChartChanged += OnSmallMultipleChartChanged;
            smcCtrl.ChartObjectSelected += OnSmallMultipleChartObjectSelected;
            smcCtrl.ChartObjectChanged += OnSmallMultipleChartObjectChanged;
            smcCtrl.ChartClicked += OnSmallMultipleChartClicked;
            smcCtrl.ShowTaskPane += OnShowSmallMultipleChartTaskPane;
            smcCtrl.ClearTaskPane += OnClearSmallMultipleChartTaskPane;
            smcCtrl.ChartCopy += OnSmallMultipleChartCopy;
            smcCtrl.ChartControlTypeChanged += OnChartControlTypeChanged;

            // Design element events exist only on the new chart type.
            if (smcCtrl is INewSmallMultipleChart newSmallMultipleChart)
            {
                newSmallMultipleChart.DesignElementChanged += OnSmallMultipleDesignElementChanged;
                newSmallMultipleChart.DesignElementResized += OnSmallMultipleDesignElementResized;
            }
        }

        private bool UseDynamicChartTaskPane
        {
            get
            {
                // Returns true unconditionally, so the dynamic pane branches in the design element
                // handlers depend only on the selected chart type.
                return true;
            }
        }

        private bool UseNewTableProperties
        {
            get
            {
                // Returns true unconditionally.
                return true;
            }
        }

        private bool UseVueUI
        {
            get
            {
                // Always use the old task panes when the shift key is pressed since not all features are supported on VUE.
                return WorkbookSet.UserSettings.UseNewGridTaskPane && System.Windows.Forms.Control.ModifierKeys != System.Windows.Forms.Keys.Shift;
            }
        }


        private void OnSmallMultipleDesignElementChanged(object sender, EventArgs e)
        {
            // The ribbon is updated for every design element change, before the task pane check.
            Menus.UpdateSmallMultipleRibbon();

            if (_selectedSmallMultipleChart is INewSmallMultipleChart selectedNewSMC && UseDynamicChartTaskPane)
            {
                var containerPane = GetTaskPaneIfCreated();
                // The selected element is held as a string and parsed case-insensitively into
                // ChartDesignElements; Enum.Parse throws on a name that matches no member.
                var designElement = (TalmeVio.Model.Charting.ChartDesignElements)System.Enum.Parse(typeof(TalmeVio.Model.Charting.ChartDesignElements), selectedNewSMC.SelectedDesignElement, true);
                containerPane.DynamicChartPane.SetChartDesignElement(designElement);
            }
        }

        private void OnSmallMultipleDesignElementResized(object sender, EventArgs e)
        {
            if (_selectedSmallMultipleChart is INewSmallMultipleChart selectedNewSMC && UseDynamicChartTaskPane )
            {
                var containerPane = GetTaskPaneIfCreated();
                // After a design element is resized, the dynamic pane only needs its layout
                // recomputed, not a new element selection.
                containerPane.DynamicChartPane.UpdateChartLayout();
            }
        }

        private void OnSmallMultipleChartClicked(object sender, EventArgs e)
        {
            var smcCtrl = (ISmallMultipleChart)sender;
            if (TaskPaneVisible)
            {
				// Both the container task pane and the formatting pane are brought up to date with
				// the clicked chart.
				UpdateSmallMultiplePane(smcCtrl, false);
				UpdateChartForSmallMultipleFormattingTaskPane();
			}
        }

        private void UpdateChartForSmallMultipleFormattingTaskPane()
        {            
            var smcFormatPane = GetSMCFormattingPaneIfCreated();
            // Rebinding happens only when the formatting pane exists, is visible and a chart is
            // selected.
            if (smcFormatPane != null && smcFormatPane.Visible && _selectedSmallMultipleChart != null)
            {
                ((ISmallMultipleFormattingPane)smcFormatPane.HostedControl).FormattingPropertyChanged -= SmallMultipleFormattingPane_UpdateRequested;
                ((ISmallMultipleFormattingPane)smcFormatPane.HostedControl).SetChart((SmallMultipleChart)_selectedSmallMultipleChart.Chart);
                ((ISmallMultipleFormattingPane)smcFormatPane.HostedControl).FormattingPropertyChanged += SmallMultipleFormattingPane_UpdateRequested;
            }
        }

        private void UpdateChartForDynamicChartTaskPane()
        {
            var smcFormatPane = GetTaskPaneIfCreated();
            if (smcFormatPane != null && smcFormatPane.Visible && _selectedSmallMultipleChart != null)
            {
                // Removing before adding keeps exactly one subscription however often this runs,
                // so each pane event reaches the handler once.
                smcFormatPane.DynamicChartPane.FormattingPropertyChanged -= SmallMultipleFormattingPane_UpdateRequested;
                smcFormatPane.DynamicChartPane.FormattingPropertyChanged += SmallMultipleFormattingPane_UpdateRequested;

                smcFormatPane.DynamicChartPane.DesignElementSelectionChanged -= DynamicChartPane_DesignElementSelectionChanged;
                smcFormatPane.DynamicChartPane.DesignElementSelectionChanged += DynamicChartPane_DesignElementSelectionChanged;
            }
        }

        private void DynamicChartPane_DesignElementSelectionChanged(object sender, EventArgs<TalmeVio.Model.Charting.ChartDesignElements> e)
        {
            if (_selectedSmallMultipleChart is INewSmallMultipleChart selectedNewSMC)
            {
                // The reverse of the design element handler: the pane's enum selection is written
                // back to the chart as its name string.
                var designElementResult = e.Data.ToString();
                selectedNewSMC.SelectedDesignElement = designElementResult;
            }
        }

        private void SmallMultipleFormattingPaneNotVisible(object sender, EventArgs e)
		{
			// Refreshes the selected chart, if any, once its formatting pane is no longer shown.
			_selectedSmallMultipleChart?.RefreshChart(false, false, true, false);
		}

        /// <summary>
        /// Update special links to chart after chart changed
        /// </summary>
        /// <param name="sender">The chart that changed</param>
        /// <param name="e"></param>
        private void OnSmallMultipleChartChanged(object sender, EventArgs e)
        {
            var smcCtrl = (ISmallMultipleChart)sender;
            var oWB = (Workbook)smcCtrl.Book;
            // Dependent reports are refreshed only when the serialiser allows it for this
            // workbook.
            if (ExcelBookReportsSerialiser.CanRefreshReports(Application, oWB))
            {
                RefreshRequiredReports(oWB);
            }

	        if (TaskPaneVisible)
	        {
		        // Only refresh if no chart is selected or the changed chart is the selected one.
                if (_selectedSmallMultipleChart?.Chart == null || _selectedSmallMultipleChart?.Chart == smcCtrl?.Chart)
		        {
			        UpdateSmallMultiplePane(smcCtrl, true);
		        }
	        }
        }

        private void OnSmallMultipleChartObjectSelected(object sender, EventArgs<Object> e)
        {
            var smcCtrl = (ISmallMultipleChart)sender;
            var oWB = (Workbook)smcCtrl.Book;
	        if (TaskPaneVisible)
            {
                // Forwards the chart's selected object to the task pane only while the pane is
                // visible.
                SelectSmallMultiplePaneObject(smcCtrl, e.Data);
            }
        }

        private void OnSmallMultipleChartObjectChanged(object sender, EventArgs<Object> e)
        {
            var smcCtrl = (ISmallMultipleChart)sender;
            var oWB = (Workbook)smcCtrl.Book;
	        if (TaskPaneVisible)
            {
                // Forwards the changed chart object to the task pane only while the pane is
                // visible.
                UpdateSmallMultiplePaneObject(smcCtrl, e.Data);
            }
        }

        #endregion

        #region Power BI Control
        /// <summary>
        /// Add a new Power BI Report and control to the specified spreadsheet, either in the specified location or centred on screen
        /// </summary>
        /// <param name="oWB"></param>
        /// <param name="oSheet"></param>
        /// <param name="rep"></param>
        /// <returns></returns>
        IPowerBIReport AddPowerBIReportControl(Workbook oWB, Worksheet oSheet, TalmeVio.Model.PowerBI.Report rep)
        {
            // Delegates to the positioned overload with RectangleF.Empty, which selects the
            // centred insertion in the generic helper.
            return AddPowerBIReportControl(oWB, oSheet, rep, RectangleF.Empty);
        }

        IPowerBIReport AddPowerBIReportControl(Workbook oWB, Worksheet oSheet, TalmeVio.Model.PowerBI.Report rep, RectangleF oPos)
        {
            // Reports, tiles and dashboards differ only in their model, view model and control
            // types, so they all go through the generic helper.
            return AddPowerBIDisplayObjectControl<TalmeVio.Model.PowerBI.Report, IPowerBIReport, ExcelPowerBIReport>(oWB, oSheet, rep, oPos);
        }

        /// <summary>
        /// Add a new Power BI Tile and control to the specified spreadsheet, either in the specified location or centred on screen
        /// </summary>
        /// <param name="oWB"></param>
        /// <param name="oSheet"></param>
        /// <param name="tile"></param>
        /// <returns></returns>
        IPowerBITile AddPowerBITileControl(Workbook oWB, Worksheet oSheet, TalmeVio.Model.PowerBI.Tile tile)
        {
            return AddPowerBITileControl(oWB, oSheet, tile, RectangleF.Empty);
        }

        IPowerBITile AddPowerBITileControl(Workbook oWB, Worksheet oSheet, TalmeVio.Model.PowerBI.Tile tile, RectangleF oPos)
        {
            return AddPowerBIDisplayObjectControl<TalmeVio.Model.PowerBI.Tile, IPowerBITile, ExcelPowerBITile>(oWB, oSheet, tile, oPos);
        }

        /// <summary>
        /// Add a new Power BI Dashboard and control to the specified spreadsheet, either in the specified location or centred on screen
        /// </summary>
        /// <param name="oWB"></param>
        /// <param name="oSheet"></param>
        /// <param name="dashboard"></param>
        /// <returns></returns>
        IPowerBIDashboard AddPowerBIDashboardControl(Workbook oWB, Worksheet oSheet, TalmeVio.Model.PowerBI.Dashboard dashboard)
        {
            return AddPowerBIDashboardControl(oWB, oSheet, dashboard, RectangleF.Empty);
        }

        IPowerBIDashboard AddPowerBIDashboardControl(Workbook oWB, Worksheet oSheet, TalmeVio.Model.PowerBI.Dashboard dashboard, RectangleF oPos)
        {
            return AddPowerBIDisplayObjectControl<TalmeVio.Model.PowerBI.Dashboard, IPowerBIDashboard, ExcelPowerBIDashboard>(oWB, oSheet, dashboard, oPos);
        }

        /// <summary>
        /// Add a new Power BI display object
        /// </summary>
        /// <typeparam name="TModel"></typeparam>
        /// <typeparam name="TViewModel"></typeparam>
        /// <typeparam name="TControl"></typeparam>
        /// <param name="oWB"></param>
        /// <param name="oSheet"></param>
        /// <param name="dispObj"></param>
        /// <param name="oPos"></param>
        /// <returns></returns>
        TViewModel AddPowerBIDisplayObjectControl<TModel, TViewModel, TControl>(Workbook oWB, Worksheet oSheet, TModel dispObj, RectangleF oPos)
            where TModel : TalmeVio.Model.IFloatingObject, IGuidObject
            where TViewModel : class, IPowerBIDataContainer
            where TControl : IExcelPowerBIDisplayObject, TViewModel
        {
            // TControl implements TViewModel, so the inserted control is cast through object to
            // TControl and stored as the view model type.
            TViewModel control = null;

            // If we are in a dashboard then we do not want Excel based controls but Wpf based controls.
            if (oSheet.IsDashboard)
            {
                ExcelDashboardHelper.Insert(dispObj, oSheet, false);
                return null;
            }

            // Empty means no position: the control is inserted without a sheet or model, and the
            // model is bound just below.
            if (oPos == RectangleF.Empty)
            {
                control = (TControl)(object)ExcelResizeableControl.Insert(typeof(TControl), WorkbookSet.UserSettings.UseCppControlShim);
            }
            else
            {
                control = (TControl)(object)ExcelResizeableControl.Insert(typeof(TControl), oPos, oSheet, dispObj, WorkbookSet.UserSettings.UseCppControlShim);
            }

            ((TControl)control).SetObjects(oWB, oSheet, dispObj);
            // The access token is set only after the control is bound to its model.
            SetupPowerBIControl(control);

            return control;
        }

        private void SetupPowerBIControl(IPowerBIDataContainer pbiCtrl)
        {
            // A token is requested each time a Power BI control is set up.
            pbiCtrl.AccessToken = GetPowerBIAccessToken();
        }
        #endregion

        #region Repeater Control
        /// <summary>
        /// Add a new Repeater and control to the specified spreadsheet, either in the specified location or centred on screen
        /// </summary>
        /// <param name="oWB"></param>
        /// <param name="oSheet"></param>
        /// <param name="repeater"></param>
        /// <param name="oPos"></param>
        /// <returns></returns>
        IRepeater AddRepeaterControl(Workbook oWB, Worksheet oSheet, TalmeVio.Model.Repeater repeater, RectangleF oPos)
        {
            IRepeater repeatCtrl = null;
            // If we are in a dashboard then we do not wnat Excel based controls but Wpf based controls.
            if (oSheet.IsDashboard)
            {
                // Dashboard sheets receive the model through ExcelDashboardHelper and no
                // Excel-hosted control is created.
                ExcelDashboardHelper.Insert(repeater, oSheet, false);
                return null;
            }

            // The repeater view comes from the service provider and is then wrapped in an Excel
            // WPF container.
            repeatCtrl = ServiceProvider.Current.GetInstance<IRepeater>();

            IExcelWPFContainer excelControl = null;
            if (oPos == RectangleF.Empty)
            {
                excelControl = ExcelResizeableControl.InsertWpf(repeatCtrl);
            }
            else
            {
                excelControl = ExcelResizeableControl.InsertWpf(repeatCtrl, oPos, oSheet, repeater);
            }
            // The container is bound before the repeater model is assigned to the control.
            excelControl.SetObjects(WorkbookSet, oWB);

            repeatCtrl.Repeater = (TalmeVio.Model.Repeater)repeater;
            SetupRepeaterControl(repeatCtrl);

            return repeatCtrl;
        }

        IRepeater AddRepeaterControl(Workbook oWB, Worksheet oSheet, TalmeVio.Model.Repeater repeater)
        {
            return AddRepeaterControl(oWB, oSheet, repeater, RectangleF.Empty);
        }

        private void SetupRepeaterControl(IRepeater repeatCtrl)
        {
            // The only repeater event handled here is copy.
            repeatCtrl.Copy += OnRepeaterCopy;
        }
        #endregion
        #endregion
    }
}
