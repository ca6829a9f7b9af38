/*
 * Handles ribbon-driven refresh of pivot views, tables, grids and freestyle reports, plus in-cell
 * and spark chart insert, edit, delete and format, recalculation, microchart formula conversion,
 * dynamic pictures, formula exception display and cube building. The four "selected" refresh
 * handlers share one pattern: a WinForms timer with a 100 ms interval is created lazily, a
 * per-kind flag blocks new requests while one is pending, the target is resolved from a tag string
 * into instance fields, and the Tick handler does the refresh and then clears those fields and the
 * flag in a finally block. In-cell chart refreshes run with Excel updating suspended except for
 * events, and they set the static ExcelHideUpdate.InCellRefresh flag around the work. The cube
 * methods run the CubeWizard or SpreadsheetCubeBuilder, register the resulting database with the
 * workbook and then refresh the data that depends on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using ExcelDna.Integration;
using TalmeVio.Controller;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Data.CubeBuilder;
using TalmeVio.Excel.Addin.Advanced;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Licensing;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Excel.UserInterface.Serialisers;
using TalmeVio.Excel.Extensions;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.CubeDefinition;
using TalmeVio.Model.Freestyle;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.ViewModel;
using TalmeVio.WebServiceClient;
using Microsoft.Office.Interop.Excel;
using GemBox.Presentation;
using Excel = Microsoft.Office.Interop.Excel;
using WebForms = System.Windows.Forms;
using System.Drawing;
using Google.Apis.Util;
using FormulaController = TalmeVio.Excel.Controller.FormulaController;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.Addin
{
    public partial class Core : IDisposable, IClearDataEngineCacheProvider, IConnectionCallbacks
    {
        #region Pivot View Refresh
        /// <summary>
        /// Refreshes the Pivot View for the chosen data warehouse.
        /// </summary>
        /// <param name="strPivotViewTag">The pivot view tag.</param>
        internal void RefreshObjectsForPivotView(string strPivotViewTag)
        {
            // The timer is created on first use and then reused. When it already exists and a
            // pivot refresh is still pending, the request is dropped, so repeated clicks before
            // the tick produce a single refresh.
            if (_pivotViewTimer == null)
            {
                _pivotViewTimer = new WebForms.Timer();
                // A WinForms timer ticks on the UI thread's message loop, so the 100 ms delay
                // moves the real refresh out of the current ribbon callback.
                _pivotViewTimer.Interval = 100;
            }
            else if (_pivotViewTimerSet)
            {
                return;
            }
            // The tag is the "allpivotview" prefix followed by a connection id. For example,
            // "allpivotview12" yields id 12. The tag must be at least as long as the prefix, or
            // Substring throws. The handler, flag and targets are set only when the id parses and
            // maps to a pivot-definition connection.
            if (Int32.TryParse(strPivotViewTag.Substring("allpivotview".Length), out Int32 id))
            {
                var book = WorkbookSet.GetWorkbook();
                // The connection is looked up by id in the active workbook's connections, and the
                // next line tests the result for null before using it.
                TalmeVio.Data.Connection conn = book.Connections[id];
                if (conn != null && conn.Type.IsPivotDefinition())
                {
                    _pivotViewTimerSet = true;
                    // The handler is attached here and detached at the start of the Tick handler,
                    // and the pending flag blocks re-entry in between, so only one subscription
                    // exists at a time.
                    _pivotViewTimer.Tick += _pivotViewTimer_Tick;
                    _refreshPivotViewConnection = conn;
                    _refreshPivotViewWorkbook = book;
                }
            }
            _pivotViewTimer.Start();
        }

        /// <summary>
        /// Handles the Tick event of the _pivotViewTimer control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void _pivotViewTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Stop timer.
                _pivotViewTimer.Tick -= _pivotViewTimer_Tick;
                _pivotViewTimer.Stop();

                // Refresh pivot view objects.
                if (_refreshPivotViewConnection != null)
                {
                    // The refresh override and safe locale are disposable scopes, and they are
                    // released in reverse order even when the refresh throws.
                    using (ExcelBookReportsSerialiser.BeginRefreshOverride(true))
                    {
                        using (ExcelSafeLocale.BeginSafeLocale())
                        {
                            // All objects bound to the stored connection id are refreshed first,
                            // and then the reports flagged as needing a refresh are updated from
                            // that new data.
                            _refreshPivotViewWorkbook.RefreshConnectionObjects(_refreshPivotViewConnection.Id);
                            RefreshRequiredReports();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are shown to the user here instead of escaping the timer callback.
                TalmeVio.Excel.UserInterface.MessageBox.Show(ex);
            }
            finally
            {
                // The targets and the pending flag are reset in finally, so the next request is
                // accepted even after a failed refresh.
                _refreshPivotViewConnection = null;
                _refreshPivotViewWorkbook = null;
                _pivotViewTimerSet = false;
            }
        }
        #endregion

        #region All tables Refresh
        /// <summary>
        /// All Tables, Tables, Refresh
        /// </summary>
        internal void AllTablesTableSelected(string strTableTag)
        {
            // This follows the same lazy-timer and pending-flag pattern as the pivot view refresh.
            // While a table refresh is queued, further requests are ignored.
            if (_tableTimer == null)
            {
                _tableTimer = new WebForms.Timer();
                _tableTimer.Interval = 100;
            }
            else if (_tableTimerSet)
            {
                return;
            }
            _tableTimerSet = true;
            _tableTimer.Tick += _tableTimer_Tick;

            // The first 8 characters of the tag are a fixed prefix. The remainder is the hash code
            // of the target table as a string; for example, an 8-character prefix followed by
            // "43942917" leaves "43942917".
            string strTable = strTableTag.Remove(0, 8);

            TalmeVio.Excel.Model.Workbook wb = WorkbookSet.GetWorkbook();
            bool blnFound = false;
            foreach (TalmeVio.Model.Worksheet ws in wb.Worksheets)
            {
                foreach (TalmeVio.Model.Table oTable in ws.Tables)
                {
                    // A table is identified by comparing its GetHashCode string with the tag, so
                    // the tag must have been produced from the same live object. The first match
                    // across all worksheets wins.
                    if (oTable.GetHashCode().ToString() == strTable)
                    {
                        _refreshTable = oTable;
                        _refreshTableSheet = ws;
                        blnFound = true;
                        break;
                    }
                }
                // The inner break only leaves the table loop, so the flag is needed to stop
                // scanning the remaining worksheets.
                if (blnFound)
                {
                    break;
                }
            }
            _tableTimer.Start();
        }

        /// <summary>
        /// Do the real table selection processing, after Excel has done its' processing.
        /// </summary>
        private void _tableTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Stop timer.
                _tableTimer.Tick -= _tableTimer_Tick;
                _tableTimer.Stop();

                // Refresh table.
                using (ExcelBookReportsSerialiser.BeginRefreshOverride(true))
                {
                    using (ExcelSafeLocale.BeginSafeLocale())
                    {
                        // The stored worksheet is cast to the Excel model worksheet that
                        // RefreshTable expects. Required reports are then refreshed after the
                        // table's data changes.
                        RefreshTable((TalmeVio.Excel.Model.Worksheet) _refreshTableSheet, _refreshTable);
                        RefreshRequiredReports();

                        // The refreshed table's sheet is activated first, and then its range, so
                        // the selection lands on the table. Hidden sheets are left alone.
                        if (_refreshTable.Location.Worksheet.Visible == TalmeVio.Model.Worksheet.Visibility.Visible)
                        {
                            ((TalmeVio.Excel.Model.Worksheet) _refreshTable.Location.Worksheet).ExcelWorksheet.Activate();
                            ((TalmeVio.Excel.Model.Range)_refreshTable.Location).Activate();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TalmeVio.Excel.UserInterface.MessageBox.Show(ex);
            }
            finally
            {
                // The targets and flag are cleared whatever the outcome, which re-enables table
                // refresh requests.
                _refreshTable = null;
                _refreshTableSheet = null;
                _tableTimerSet = false;
            }
        }
        #endregion

        #region All Grids Refresh
        /// <summary>
        /// All Grids, Grids, Refresh
        /// </summary>
        internal void AllGridsGridSelected(string strGridTag)
        {
            // This uses the same deferred-refresh pattern as tables, with a separate timer and
            // flag so grid requests do not block table or pivot requests.
            if (_gridTimer == null)
            {
                _gridTimer = new WebForms.Timer();
                _gridTimer.Interval = 100;
            }
            else if (_gridTimerSet)
            {
                return;
            }
            _gridTimerSet = true;
            _gridTimer.Tick += _gridTimer_Tick;

            // The first 7 characters of the tag are the prefix, and the rest is the grid's hash
            // code as a string, compared the same way as for tables.
            string strGrid = strGridTag.Remove(0, 7);

            TalmeVio.Excel.Model.Workbook wb = WorkbookSet.GetWorkbook();
            bool blnFound = false;
            foreach (TalmeVio.Model.Worksheet ws in wb.Worksheets)
            {
                foreach (TalmeVio.Model.Grid oGrid in ws.Grids)
                {
                    if (oGrid.GetHashCode().ToString() == strGrid)
                    {
                        _refreshGrid = oGrid;
                        _refreshGridSheet = ws;
                        blnFound = true;
                        break;
                    }
                }
                if (blnFound)
                {
                    break;
                }
            }
            _gridTimer.Start();
        }

        /// <summary>
        /// Do the real Grid selection processing, after Excel has done its' processing.
        /// </summary>
        private void _gridTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Stop timer.
                _gridTimer.Tick -= _gridTimer_Tick;
                _gridTimer.Stop();

                // Refresh Grid.
                using (ExcelBookReportsSerialiser.BeginRefreshOverride(true))
                {
                    using (ExcelSafeLocale.BeginSafeLocale())
                    {
                        // The grid is refreshed on its own worksheet, and then the dependent
                        // reports are refreshed.
                        RefreshGrid(_refreshGridSheet, _refreshGrid, false);
                        RefreshRequiredReports();

                        // For a visible sheet, the sheet is activated and then the grid's range is
                        // selected.
                        if (_refreshGrid.Location.Worksheet.Visible == TalmeVio.Model.Worksheet.Visibility.Visible)
                        {
                            ((TalmeVio.Excel.Model.Worksheet) _refreshGrid.Location.Worksheet).ExcelWorksheet.Activate();

                            ((TalmeVio.Excel.Model.Range)_refreshGrid.Location).Activate();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TalmeVio.Excel.UserInterface.MessageBox.Show(ex);
            }
            finally
            {
                // Clearing the fields in finally lets the next grid request through even when the
                // refresh failed.
                _refreshGrid = null;
                _refreshGridSheet = null;
                _gridTimerSet = false;
            }
        }
        #endregion

        #region All Freestyle Refresh
        /// <summary>
        /// Refreshes the selected Freestyle Report
        /// </summary>
        /// <param name="strFreestyleTag">The freestyle tag.</param>
        internal void AllFreestyleReportsFreestyleSelected(string strFreestyleTag)
        {
            // This uses the same deferred pattern for freestyle reports, with its own timer and
            // pending flag.
            if (_freestyleTimer == null)
            {
                _freestyleTimer = new WebForms.Timer();
                _freestyleTimer.Interval = 100;
            }
            else if (_freestyleTimerSet)
            {
                return;
            }
            _freestyleTimerSet = true;
            _freestyleTimer.Tick += _freestyleTimer_Tick;

            // The prefix length is taken from the literal, so the remainder is the report's hash
            // code string. For example, "allfreestylereport" + "5512" leaves "5512".
            string strFreestyle = strFreestyleTag.Remove(0, "allfreestylereport".Length);

            TalmeVio.Excel.Model.Workbook wb = WorkbookSet.GetWorkbook();
            bool blnFound = false;
            foreach (TalmeVio.Model.Worksheet ws in wb.Worksheets)
            {
                foreach (FreestyleReport fsReport in ws.FreestyleReports)
                {
                    if (fsReport.GetHashCode().ToString() == strFreestyle)
                    {
                        _refreshFreestyle = fsReport;
                        _refreshFreestyleSheet = ws;
                        blnFound = true;
                        break;
                    }
                }
                if (blnFound)
                {
                    break;
                }
            }
            _freestyleTimer.Start();
        }

        /// <summary>
        /// Do the real freestyle selection processing, after Excel has done its' processing.
        /// </summary>
        private void _freestyleTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Stop timer.
                _freestyleTimer.Tick -= _freestyleTimer_Tick;
                _freestyleTimer.Stop();

                // Refresh freestyle.
                using (ExcelBookReportsSerialiser.BeginRefreshOverride(true))
                {
                    using (ExcelSafeLocale.BeginSafeLocale())
                    {
                        // The freestyle report is refreshed through the workbook that owns its
                        // sheet, and then the reports depending on it are refreshed.
                        _refreshFreestyleSheet.Workbook.RefreshFreestyleReport(_refreshFreestyle);
                        RefreshRequiredReports();

                        if (_refreshFreestyle.Location.Worksheet.Visible == TalmeVio.Model.Worksheet.Visibility.Visible)
                        {
                            ((TalmeVio.Excel.Model.Worksheet) _refreshFreestyle.Location.Worksheet).ExcelWorksheet.Activate();

                            ((TalmeVio.Excel.Model.Range)_refreshFreestyle.Location).Activate();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TalmeVio.Excel.UserInterface.MessageBox.Show(ex);
            }
            finally
            {
                // The stored report, its sheet and the flag are reset so later freestyle refreshes
                // are accepted.
                _refreshFreestyle = null;
                _refreshFreestyleSheet = null;
                _freestyleTimerSet = false;
            }
        }
        #endregion

        #region Refresh Required Viewports
        /// <summary>
        /// Refresh the viewports to the current values (after data has changed - i.e. a selection).  Either refreshes (with new data) or displays the cached data, as required.
        /// </summary>
        public void RefreshRequiredViewports(TalmeVio.Excel.Model.Workbook book)
        {
            // The work is delegated to the serialiser, which receives both the workbook set and
            // the specific book to update.
            ExcelBookReportsSerialiser.RefreshRequiredViewports(WorkbookSet, book);
        }
        #endregion

        #region Refresh InCell Charts
        /// <summary>
        /// Refreshes the In Cell Charts to the current values (after data has changed - i.e. a selection).
        /// </summary>
        public void RefreshRequiredInCellCharts(TalmeVio.Excel.Model.Workbook book)
        {
            // The queue of charts awaiting refresh is filled elsewhere. When it is empty, no
            // locale or screen-update scope is opened at all.
            if(book.InCellChartsToRefresh.Count > 0)
            {
                using (ExcelSafeLocale.BeginSafeLocale())
                {
                    // XOR with Events clears that one bit from All, so everything except event
                    // handling is suspended for the duration of the refresh.
                    using (new ExcelHideUpdate(this.Application, SuspendItems.All ^ SuspendItems.Events))  // Note: Need EventHandling to make Protect work.
                    {
                        try
                        {
                            // Set flag so that effects from protect etc are not recorded on undo stack.
                            ExcelHideUpdate.InCellRefresh = true;

                            // We only need the latest data so refresh each once.
                            foreach (InCellChart oInCellChart in book.InCellChartsToRefresh)
                            {
                                // A chart whose cells the user has removed is detected here and
                                // skipped, but it still leaves the queue when the queue is cleared
                                // below.
                                oInCellChart.CheckUserDeleted();
                                if (!oInCellChart.UserDeleted)
                                {
                                    // A builder is created for each chart against its destination
                                    // worksheet, and it redraws the chart from current data.
                                    var builder = new InCellChartBuilder(oInCellChart, oInCellChart.Destination.Worksheet);
                                    builder.RefreshInCellChart();
                                }
                            }
                        }
                        finally
                        {
                            // The queue is emptied and the flag reset in finally, so a chart that
                            // threw is not retried on the next call. The exception still
                            // propagates to the caller.
                            book.InCellChartsToRefresh.Clear();
                            ExcelHideUpdate.InCellRefresh = false;
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Refreshes the current in cell chart.
        /// </summary>
        /// <param name="oInCellChart">The in cell chart to refresh.</param>
        /// <param name="blnClearExistingLabel">True to clear existing in label, false to leave it.</param>
        /// <remarks>
        /// Typically used to refresh the in cell chart after editing it.
        /// </remarks>
        public void RefreshInCellChart(InCellChart oInCellChart, Boolean blnClearExistingLabel)
        {
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                using (new ExcelHideUpdate(this.Application, SuspendItems.All ^ SuspendItems.Events))  // Note: Need EventHandling to make Protect work.
                {
                    try
                    {
                        // Set flag so that effects from protect etc are not recorded on undo stack.
                        ExcelHideUpdate.InCellRefresh = true;

                        // The builder targets the chart's destination sheet. When requested, the
                        // existing label is cleared before the redraw, as after an edit from the
                        // form.
                        var builder = new InCellChartBuilder(oInCellChart, oInCellChart.Destination.Worksheet);
                        if (blnClearExistingLabel)
                        {
                            builder.ClearInCellLabel();
                        }
                        builder.RefreshInCellChart();
                    }
                    finally
                    {
                        // The static flag is reset even if the builder throws, so later protect
                        // operations are recorded on the undo stack as usual.
                        ExcelHideUpdate.InCellRefresh = false;
                    }
                }
            }
        }
        #endregion
      
        #region Insert InCell Chart 
        /// <summary>
        /// Shows the in cell chart form to Insert an in cell chart
        /// </summary>
        internal void ShowInsertIncellChart(TalmeVio.Model.MicroChartTypes chartType = TalmeVio.Model.MicroChartTypes.Line)
        {
            // Nothing happens without an active cell, because the form and the formula insertion
            // both work on that cell.
            if(WorkbookSet.ActiveCell == null)
            {
                return;
            }

            using (TalmeVio.Excel.UserInterface.Forms.IncellCharts.IncellChartForm form = new TalmeVio.Excel.UserInterface.Forms.IncellCharts.IncellChartForm(this.WorkbookSet, WorkbookSet.GetWorkbook(), chartType))
            {
                // The form runs in formula mode. On OK, its chart object is turned into a spark
                // chart formula rather than being stored as in-cell chart metadata.
                form.ForFormula = true;
                if (form.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    InsertSparkChartFormula(form.InCellChartObject);
                }
            }
        }

            
        /// <summary>
        /// Gets the in-cell chart object for the selected cell.
        /// </summary>
        /// <param name="oTarget">The target.</param>
        /// <returns>The meta-data for the in-cell chart or null if none is found.</returns>
        internal InCellChart GetInCellChart(TalmeVio.Excel.Model.Range oTarget)
        {
            // The target's location is tested against every in-cell chart in the workbook. The
            // first chart whose valid used range or valid axis range contains it is returned.
            var relativePoint = oTarget.Location;

            foreach (var chart in oTarget.Worksheet.Workbook.InCellCharts)
            {
                // Because && binds tighter than ||, the axis-range test forms one group, so a null
                // or invalid range on either side is skipped without failing the other test.
                if ((chart.UsedRange != null && chart.UsedRange.IsValid && chart.UsedRange.ContainsPoint(relativePoint))
                    || (chart.AxisRange != null) && chart.AxisRange.IsValid && chart.AxisRange.ContainsPoint(relativePoint))
                {
                    return chart;
                }
            }
            // Null means the cell belongs to no in-cell chart, and callers then do nothing.
            return null;
        }
        #endregion
        
        #region Edit InCell Chart
        /// <summary>
        /// Shows the in cell chart form to Edit an in cell chart
        /// </summary>
        internal void ShowEditIncellChart()
        {
            if (WorkbookSet.ActiveCell == null)
            {
                return;
            }

            using (TalmeVio.Excel.Model.ExcelSafeLocale.BeginSafeLocale())
            {
                // Excel's active cell is wrapped in a model range so it can be matched against the
                // stored chart ranges.
                var oRangeSel = WorkbookSet.CreateRange(((Excel::_Application)Application).ActiveCell);

                var chart = GetInCellChart(oRangeSel);
                if (chart != null)
                {
                    // Show form.
                    using (TalmeVio.Excel.UserInterface.Forms.IncellCharts.IncellChartForm form =
                        new TalmeVio.Excel.UserInterface.Forms.IncellCharts.IncellChartForm(this.WorkbookSet, WorkbookSet.GetWorkbook(), chart))
                    {
                        // Only OK applies changes. The chart is then rebuilt with its existing
                        // label cleared, through the same refresh path as the public
                        // RefreshInCellChart.
                        if (form.ShowDialog() == DialogResult.OK)
                        {
                            // If OK update.
                            RefreshInCellChart(chart, true);
                        }
                    }
                }
            }
        }
        #endregion
        
        #region Delete InCell Chart
        /// <summary>
        /// Deletes the in cell chart of the active cell.
        /// </summary>
        internal void DeleteIncellChart()
        {
            if (WorkbookSet.ActiveCell == null)
            {
                return;
            }

            using (TalmeVio.Excel.Model.ExcelSafeLocale.BeginSafeLocale())
            {
                // The active cell is wrapped through Range.CreateRange with the active workbook,
                // and the chart covering it is looked up.
                var oRangeSel = TalmeVio.Excel.Model.Range.CreateRange(WorkbookSet.GetWorkbook(), ((Excel::_Application)Application).ActiveCell);
                var chart = GetInCellChart(oRangeSel);
                if (chart != null)
                {
                    // Confirm deletion.
                    if (TalmeVio.Excel.UserInterface.MessageBox.Show(TextResources.GetString("deleteInCellCheck"),  TextResources.AddinName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    {
                        // Any answer other than Yes cancels, and both the sheet and the metadata
                        // are left untouched.
                        return;
                    }

                    // The chart's drawing is cleared from the sheet while the chart object is
                    // still available. It is then removed from the workbook's chart list, and
                    // formulas tied to "incellobject" for this chart are flagged for refresh.
                    new InCellChartBuilder(chart,oRangeSel.Worksheet).ClearInCellChart();
                    oRangeSel.Worksheet.Workbook.InCellCharts.Remove(chart);

                    // Set refresh flags
                    oRangeSel.Worksheet.Workbook.SetRefreshFormula("incellobject", chart);
                }
            }
        }
        #endregion

        #region Edit sparkchart type

        /// <summary>
        /// The form is opened on the active cell itself. On OK, the edited chart is written back as
        /// a spark chart formula.
        /// </summary>
        internal void EditSparkChartType()
        {
            if(WorkbookSet.ActiveCell == null)
            {
                return;
            }

            using (TalmeVio.Excel.Model.ExcelSafeLocale.BeginSafeLocale())
            {
                using (TalmeVio.Excel.UserInterface.Forms.IncellCharts.IncellChartForm form = new TalmeVio.Excel.UserInterface.Forms.IncellCharts.IncellChartForm(this.WorkbookSet, WorkbookSet.GetWorkbook(), WorkbookSet.ActiveCell))
                {
                    if (form.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // If OK update.
                        InsertSparkChartFormula(form.InCellChartObject);
                    }
                }
            }
        }
        #endregion

        #region Format Spark Chart

        /// <summary>
        /// This shortcut formats the spark chart in the active cell.
        /// </summary>
        internal void FormatSparkChart()
        {
            FormatSparkChart(WorkbookSet.ActiveCell);
        }

        /// <summary>
        /// A null argument falls back to the active cell. If there is still no cell, the method
        /// returns without prompting.
        /// </summary>
        private void FormatSparkChart(TalmeVio.Excel.Model.Range formulaCell)
        {
            if (formulaCell == null)
            {
                formulaCell = WorkbookSet.ActiveCell;
            }

            if (formulaCell == null)
            {
                return;
            }

            // When TryEditInCellChart returns false, the user is asked whether to create a new
            // spark formula instead. On Yes, that cell is activated first so the insert UI works
            // on it.
            if (!TryEditInCellChart(formulaCell))
            {
                if (TalmeVio.Excel.UserInterface.MessageBox.Show(TextResources.GetString("SparkChartParseError"), TextResources.AddinName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    formulaCell.Activate();
                    ShowInsertSparkFormula();
                }
            }
        }


        #endregion

        #region FindSparkChartFormula

        /// <summary>
        /// Jump to the formula, that has a dependency to this cell
        /// </summary>
        internal void GoToSparkChartFormula()
        {
            if (WorkbookSet.ActiveCell == null)
            {
                return;
            }

            using (TalmeVio.Excel.Model.ExcelSafeLocale.BeginSafeLocale())
            {
                TalmeVio.Excel.Model.Range formulaCell;
                // Only cells that directly depend on the active cell are searched, and the first
                // one holding an in-cell chart formula is activated.
                if (TryFindSparkChartFormula(WorkbookSet.ActiveCell, out formulaCell))
                {
                    formulaCell.Activate();
                    // The ribbon state is updated after the active cell moves to the formula cell.
                    Menus.UpdateRibbon(false);
                }
            }
        }

        /// <summary>
        /// Format the spark chart of the formula, that has a dependency to this cell
        /// </summary>
        internal void FormatSparkChartFormula()
        {
            if (WorkbookSet.ActiveCell == null)
            {
                return;
            }

            using (TalmeVio.Excel.Model.ExcelSafeLocale.BeginSafeLocale())
            {
                TalmeVio.Excel.Model.Range formulaCell;
                // The formula cell found from the data cell is passed on explicitly, so
                // FormatSparkChart works on it instead of the active cell.
                if (TryFindSparkChartFormula(WorkbookSet.ActiveCell, out formulaCell))
                {
                    FormatSparkChart(formulaCell);
                }
            }
        }

        /// <summary>
        /// Finds the Formula Range that receives data from the spark chart range, based on the selected range, or the supplied
        /// <para>chartRange is the range containing a sparkchart formula
        /// </para>
        /// <para>formulaRange is set to null if no formula was found, and the spark chart range only contains static information/formula
        /// </para>
        /// </summary>
        /// <param name="chartRange">the selected range, that may contain a spark chart</param>
        private bool TryFindSparkChartFormula(TalmeVio.Excel.Model.Range chartRange, out TalmeVio.Excel.Model.Range formulaRange)
        {
            // A formula controller is built for the data engine and the range's workbook, and it
            // parses each candidate cell's formula.
            var controller = new FormulaController(WorkbookSet.DataEngine, chartRange.Worksheet.Workbook);
            MicroChartTypes type;
            string dataSource;

            // Each cell that directly depends on chartRange is tested in turn. The chart type and
            // data source the parser returns are not used here.
            foreach (var cell in chartRange.FindDirectlyDependentCells(WorkbookSet))
            {
                if (controller.IsInCellChart(cell, out type, out dataSource))
                {
                    formulaRange = cell;
                    return true;
                }
            }

            // The out value is set to null on failure so callers never see a stale range.
            formulaRange = null;
            return false;
        }

        #endregion

        #region IRefresh implementation
        /// <summary>
        /// Refresh the currently selected cell
        /// </summary>
        internal void RefreshSelection()
        {
            using (TalmeVio.Excel.Model.ExcelSafeLocale.BeginSafeLocale())
            {
                using (new ExcelHideUpdate(this.Application, SuspendItems.ScreenUpdating))
                {
                    // The selection is cast with "as", so a selection that is not a cell range
                    // gives null and nothing is recalculated.
                    var rng = WorkbookSet.Application.Selection as Excel::Range;

                    if (rng != null)
                    {
                        // Dirty marks the cells for recalculation so that Calculate recomputes
                        // them even when Excel considers them up to date.
                        rng.Dirty();
                        rng.Calculate();
                    }
                }
            }
        }

        /// <summary>
        /// Refresh all cells in the TalmeVio model
        /// </summary>
        internal void RefreshFormula()
        {
            RefreshFormula(false);
        }

        /// <summary>
        /// Refresh all cells in the TalmeVio model
        /// </summary>
        internal void RefreshFormula(bool blnSkipSendKeys)
        {
            using (TalmeVio.Excel.Model.ExcelSafeLocale.BeginSafeLocale())
            {
                // Calculation and screen updating are suspended while the sheets are dirtied and
                // recalculated one by one.
                using (new ExcelHideUpdate(this.Application, SuspendItems.Calculation | SuspendItems.ScreenUpdating))
                {
                    // The keystroke route is used only when keystrokes are not skipped, fewer than
                    // 2 workbooks are open and ExcelVersion is greater than 12. In every other
                    // case, each sheet is recalculated individually.
                    if (!blnSkipSendKeys && this.WorkbookSet.Application.Workbooks.Count < 2 &&
                        WorkbookSet.ExcelVersion > 12)
                    {
                        // "+^%{F9}" sends Ctrl+Alt+Shift+F9, Excel's full recalculation with
                        // dependency rebuild. SendKeys queues the keys, so the recalculation
                        // happens after this method returns.
                        WebForms.SendKeys.Send("+^%{F9}");
                    }
                    else
                    {
                        var wb = WorkbookSet.GetWorkbook();
                        // The active sheet is remembered because the loop below activates each
                        // user worksheet in turn.
                        var ws = (TalmeVio.Excel.Model.Worksheet)wb.ActiveWorksheet;
                        foreach (TalmeVio.Excel.Model.Worksheet oWorksheet in wb.Worksheets.UserWorksheets)
                        {
                            oWorksheet.Activate();
                            // The used range of every user sheet is dirtied and then recalculated,
                            // one sheet at a time.
                            oWorksheet.ExcelWorksheet.UsedRange.Dirty();
                            oWorksheet.ExcelWorksheet.Calculate();
                        }

                        // The sheet that was active before the loop is restored, if there was one.
                        if (ws != null)
                        {
                            ws.Activate();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Convert micro charts created using old methodology (before CR #3116) to use the new system.
        /// </summary>
        internal void ConvertMicrocharts()
        {
            // Two passes run inside a single hidden-update scope, one for formulas containing
            // "micro" and one for formulas containing "bulletgraph".
            using (new ExcelHideUpdate(this.Application))
            {
                var book = WorkbookSet.GetWorkbook();
                ConvertMicrocharts(book, "micro");
                ConvertMicrocharts(book, "bulletgraph");
            }
        }

        /// <summary>
        /// Convert micro charts in the provided worksheet containing the microchart part of the formula (0 - Line to 4 - BulletGraph).
        /// </summary>
        /// <param name="book">Workbook</param>
        /// <param name="formulaPart">Formula part, e.g. micro, bulletgraph</param>
        internal void ConvertMicrocharts(TalmeVio.Excel.Model.Workbook book, string formulaPart)
        {
            foreach (TalmeVio.Model.Worksheet oWorksheet in book.Worksheets)
            {
                // xlFormulas with xlPart matches the text anywhere inside a cell's formula, so any
                // formula containing the fragment is a candidate.
                foreach (var cell in ((TalmeVio.Excel.Model.Worksheet) oWorksheet).FindAll(formulaPart, Excel::XlFindLookIn.xlFormulas, Excel::XlLookAt.xlPart, false))
                {
                    // Cells that merely display the text as a constant are skipped, so only real
                    // formulas are rewritten.
                    if (cell.HasFormula)
                    {
                        // Formulas are read and rewritten in invariant culture, so list separators
                        // and decimals are consistent with Formula, which uses English syntax.
                        cell.Formula = InCellChartFormulaeConvertor.ConvertFormula(cell.Formula, System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }
        }
        #endregion

        #region HandleException
        /// <summary>
        /// Handle the error message that comes from the 'ExcelFormulaData_CellProgress' event.
        /// </summary>
        /// <param name="ex">Exception</param>
        internal void ShowErrorMessage(Exception ex)
        {
            // Any exception is shown through the add-in's own message box.
            TalmeVio.Excel.UserInterface.MessageBox.Show(ex);
        }
        #endregion

        #region FormatGridInCellChart
        /// <summary>
        /// The active cell must lie in a grid on a spark chart member. Otherwise the method ends
        /// silently at one of the checks below.
        /// </summary>
        internal void FormatGridInCellChart()
        {
            var selectedRange = WorkbookSet.ActiveCell;
            var wb = WorkbookSet.GetWorkbook();
            var grid = GetActiveGrid(selectedRange);
            if (grid != null)
            {
                Data.ReportDefinition.Dimension dimension;
                TalmeVio.Data.MemberInfo mi;
                System.Drawing.Point relPoint;
                // When the point is not on a spark chart member, relPoint stays Point.Empty and
                // nothing is done.
                CheckPointIsSparkChartMember(grid, selectedRange.Location, out relPoint);
                if (relPoint != System.Drawing.Point.Empty)
                {
                    // The cell at relPoint is resolved to its grid, dimension and member info. The
                    // grid variable is overwritten here, and the designer opens only for micro
                    // chart members.
                    if (GetDimensionMember((TalmeVio.Excel.Model.Range)selectedRange.Worksheet.Cells[relPoint], out grid, out dimension, out mi) && mi.IsMicroChartMember)
                    {
                        // The member's selection is looked up by unique name, and a missing entry
                        // ends the method.
                        var member = dimension.MemberSelections[mi.UniqueName];
                        if (member == null)
                        {
                            return;
                        }
                        var micro = member.Item as TalmeVio.Data.ReportDefinition.MicroChartMember;

                        using (InCellChartDesigner designer = new InCellChartDesigner(WorkbookSet))
                        {
                            // The designer starts from the member's current chart type and
                            // parameters.
                            designer.Init((MicroChartTypes)micro.ChartType, micro.Parameters, false);
                            if (designer.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                            {
                                // The parameters are replaced, not merged, with the designer's
                                // list minus its first three entries, before the grid variables
                                // are updated.
                                micro.Parameters.Clear();
                                micro.Parameters.AddRange(designer.ParametersWithoutFirstThree);
                                InCellChartController.UpdateVariables(grid, micro);
                                // The grid is refreshed only after its variables have been
                                // updated, and then the reports that depend on it are refreshed.
                                wb.RefreshGrid(grid);
                                RefreshRequiredReports(wb);
                            }
                        }

                    }
                }
            }
        }
        #endregion

        #region Dynamic Pictures

        /// <summary>
        /// Refresh dynamic pictures in a workbook
        /// </summary>
        internal void RefreshDynamicPictures()
        {
            var book = WorkbookSet.GetWorkbook();
            RefreshDynamicPictures(book);
        }

        /// <summary>
        /// Refresh dynamic pictures in a workbook
        /// </summary>
        internal void RefreshDynamicPictures(TalmeVio.Excel.Model.Workbook wb)
        {
            // The picture controller is passed the user's setting for using default proxy
            // credentials when pictures are fetched.
            new PictureController(WorkbookSet, wb).RefreshDynamicPictures(WorkbookSet.UserSettings.UseProxyDefaultCredentials);
        }

        #endregion

        #region Formula Exceptions
        /// <summary>
        /// Shows the form to see details of the exceptions.
        /// </summary>
        /// <param name="exType">Type of exception</param>
        internal void ShowFormulaExceptions(FormulaExceptions.ExceptionTypes exType)
        {
            // The dialog is modal, and it is disposed when closed.
            using (FormulaExceptions fe = new FormulaExceptions(WorkbookSet, WorkbookSet.GetWorkbook(), exType))
            {
                fe.ShowDialog();
            }
        }

        #endregion

        #region BuildCube
        /// <summary>
        /// Buld the cube - custom options.
        /// </summary>
        internal void BuildCubeCustom()
        {
            using (TalmeVio.Excel.UserInterface.Forms.CubeWizard wizard = new TalmeVio.Excel.UserInterface.Forms.CubeWizard())
            {
                // This uses the static Instance's workbook set rather than this object's.
                var book = Instance.WorkbookSet.GetWorkbook();
                wizard.Init(Instance.WorkbookSet, book);

                // Nothing is registered unless the user confirms and the wizard actually produced
                // a database.
                if (wizard.ShowDialog() == DialogResult.OK && wizard.DatabaseResult != null)
                {
                    book.Databases.Add(wizard.DatabaseResult);

                    // The server value is recorded. BuildCubeExportFile copies this same value as
                    // a local cube file path.
                    BuiltCubeFiles.Add(wizard.DatabaseResult.Cube.Connection.Server.Value);

                    // Query table events are attached so that a refresh of the source tables can
                    // trigger AfterQueryTableRefresh and rebuild the cube.
                    this.AttachQueryTableEvents(book, wizard.DatabaseResult);

                    Menus.InvalidateCubeBuilderRibbon();
                }
            }
        }

        /// <summary>
        /// Builds the cube - automatic.
        /// </summary>
        internal void BuildCubeAuto()
        {
            // Null arguments mean the grid goes below the current selection and the cube
            // definition is not adjusted.
            BuildCubeAuto(null, null);
        }

        /// <summary>
        /// Builds the cube - automatic.
        /// </summary>
        /// <param name="DestRange"></param>
        /// <param name="UpdateCubeDef"></param>
        internal void BuildCubeAuto(TalmeVio.Excel.Model.Range DestRange, Action<Cube> UpdateCubeDef)
        {
            using (TalmeVio.Excel.UserInterface.Forms.CubeWizard wizard = new TalmeVio.Excel.UserInterface.Forms.CubeWizard())
            {
                var book = WorkbookSet.GetWorkbook();
                wizard.Init(WorkbookSet, book);
                wizard.UpdateCubeDef = UpdateCubeDef;
                // The wizard runs without a dialog, and a null result simply skips registration.
                // The grid is still inserted afterwards.
                wizard.AutoWizard();

                if (wizard.DatabaseResult != null)
                {
                    book.Databases.Add(wizard.DatabaseResult);

                    BuiltCubeFiles.Add(wizard.DatabaseResult.Cube.Connection.Server.Value);

                    this.AttachQueryTableEvents(book, wizard.DatabaseResult);
                }

                if (DestRange == null)
                {
                    // The cell one row below the selection's end is activated, leaving one blank
                    // row. For example, a selection starting at row 5 with 10 rows ends at row 14,
                    // and the method activates row 16.
                    var range = WorkbookSet.SelectedRange;
                    if (range != null)
                    {
                        range.Worksheet.Cells[range.Row + range.RowCount + 1, range.Column].Activate();
                    }
                }
                else
                {
                    ((Excel::Worksheet)DestRange.Worksheet.ExcelWorksheet).Select(Type.Missing);
                    // Excel can only select a range on the active sheet, so the sheet is selected
                    // on the line before this one.
                    DestRange.ExcelRange.Select();
                }

                // A null connection is cast to pick the InsertGrid overload that takes a
                // Connection.
                InsertGrid((Connection)null);
                Menus.UpdateRibbon(false);
            }
        }

        /// <summary>
        /// Builds the cube - redesign - selected table.
        /// </summary>
        internal void BuildCubeRedesign()
        {
            // The cube table under the selection is resolved into its workbook, database and
            // controller. If either the database or the controller is missing, the method returns.
            FindSelectedCubeTable(true, out TalmeVio.Excel.Model.Workbook book, out Database database, out CubeBuildController ctrl);

            if (database == null || ctrl == null)
            {
                return;
            }

            using (TalmeVio.Excel.UserInterface.Forms.CubeWizard wizard = new TalmeVio.Excel.UserInterface.Forms.CubeWizard())
            {
                // The wizard is initialised with the existing database so it edits that design
                // rather than creating a new one.
                wizard.Init(Instance.WorkbookSet, book, database);

                if (wizard.ShowDialog() == DialogResult.OK && wizard.DatabaseResult != null)
                {
                    // The data is refreshed through the original database's cube connection.
                    RefreshDataAfterCubeBuild(book, database.Cube.Connection);
                }
            }
        }

        /// <summary>
        /// Queries the after refresh.
        /// </summary>
        /// <param name="wb">The wb.</param>
        /// <param name="ws">The ws.</param>
        /// <param name="qt">The qt.</param>
        internal void AfterQueryTableRefresh(TalmeVio.Excel.Model.Workbook wb, TalmeVio.Excel.Model.Worksheet ws, TalmeVio.Excel.Model.QueryTable qt, bool success)
        {
            // Failed query table refreshes are ignored. After a success, the refreshed result
            // range is used to locate the cube table it feeds.
            if (success)
            {
                TalmeVio.Excel.Model.Range refreshedRange = (TalmeVio.Excel.Model.Range)qt.GetResultRange((TalmeVio.Model.Worksheet)ws);
                FindCubeTable(false, wb, refreshedRange, out Database database, out CubeBuildController ctrl);

                if (database != null && ctrl != null)
                {
                    // Only query tables that back a cube table trigger a rebuild.
                    BuildCubeRefresh(wb, database, ctrl);
                }
            }
        }

        /// <summary>
        /// Builds the cube - refresh - selected table.
        /// </summary>
        internal void BuildCubeRefresh()
        {
            // This resolves the selected cube table the same way as redesign, and then runs the
            // shared rebuild.
            FindSelectedCubeTable(true, out TalmeVio.Excel.Model.Workbook book, out Database database, out CubeBuildController ctrl);

            if (database == null || ctrl == null)
            {
                return;
            }

            BuildCubeRefresh(book, database, ctrl);
        }

        /// <summary>
        /// Builds the cube - refresh - selected table.
        /// </summary>
        /// <param name="oWB">The o wb.</param>
        /// <param name="database">The database.</param>
        /// <param name="ctrl">The CTRL.</param>
        internal void BuildCubeRefresh(TalmeVio.Excel.Model.Workbook oWB, Database database, CubeBuildController ctrl)
        {
            // Field validation runs first. All errors are shown, one per line, and no cube is
            // built.
            if (!ctrl.CheckFields(out IEnumerable<string> errors))
            {
                TalmeVio.Excel.UserInterface.MessageBox.Show(errors.Join("\n"));
                return;
            }

            using (new ExcelHideUpdate(this.Application))
            {
                // Must clear the DataEngine cache, as we need data from the query tables, and not cache when we refresh the data.
                this.ClearDataEngineCache(false);

                var builder = new TalmeVio.Data.CubeBuilder.SpreadsheetCubeBuilder();
                // The builder writes the cube for this database and returns the connection.
                // Existing connections in the workbook are then updated to it before the data is
                // refreshed.
                Connection conn = builder.BuildCube(this.WorkbookSet.DataEngine, oWB, database);
                builder.UpdateExistingConnections(conn, oWB);

                RefreshDataAfterCubeBuild(oWB, conn);
            }
        }

        /// <summary>
        /// Exports the local cube file of the active cube.
        /// </summary>
        internal void BuildCubeExportFile()
        {
            // The database is taken from the active cell, and nothing happens when the cell is not
            // in a cube.
            var database = GetActiveDatabase(WorkbookSet.ActiveCell);
            if (database == null)
            {
                return;
            }
            using (System.Windows.Forms.SaveFileDialog bFileDialog = new System.Windows.Forms.SaveFileDialog())
            {
                bFileDialog.Filter = "Local cube (*.cub)|*.cub";
                bFileDialog.Title = "Export the cube file";
                // The default file name is the cube connection's database value with a ".cub"
                // extension.
                bFileDialog.FileName = (database.Cube.Connection.Database.Value + ".cub");

                if (bFileDialog.ShowDialog() == DialogResult.OK && !String.IsNullOrEmpty(bFileDialog.FileName))
                {
                    // The cube file at the connection's server path is copied to the chosen
                    // location, overwriting any existing file.
                    System.IO.File.Copy(database.Cube.Connection.Server.Value, bFileDialog.FileName, true);
                }
            }
        }
        #endregion
    }
}
