/*
 * Partial class Core manages the add-in's task panes per active window and handles several
 * worksheet commands: guessing whether a range data source has headers, explaining "#mem!" lookup
 * errors, geocoding a one-column selection on a background worker, and applying comment parameters
 * to cells and slicers. The generic helpers GetPaneIfCreated, GetPane, IsPaneVisible and
 * TogglePane take a TaskPane<T> descriptor, and the slicer, writeback, formatting, drilldown and
 * container panes are built on them. Panes are looked up against Application.ActiveWindow, so each
 * Excel window has its own instance, created lazily on first show. The SetSelectedTaskPaneObject
 * overloads share the private selection fields and leave at most one selected object (a table
 * counts together with its sheet). Dimension-label refresh handlers are removed before a grid is
 * serialised and added back afterwards, so those two events must come in pairs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using GemBox.Spreadsheet;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Addin.Advanced.TaskPanes;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Excel.UserInterface.Controls.TaskPanes;
using static TalmeVio.Excel.UserInterface.Controls.TaskPanes.CommentsPane;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.Model;
using TalmeVio.Model.Freestyle;
using TalmeVio.Resources;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.View.DataView;
using TalmeVio.ViewModel.VueControllers;
using MessageBox = TalmeVio.Excel.UserInterface.MessageBox;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Worksheet = TalmeVio.Excel.Model.Worksheet;
using DimensionSlicerController = TalmeVio.Controller.DimensionSlicerController;

namespace TalmeVio.Excel.Addin
{
    public partial class Core : IDisposable, IClearDataEngineCacheProvider, IConnectionCallbacks
    {
        #region Connection

        /// <summary>
        /// Sets DataRangeHasHeaders to true only for range-based sources whose columns all come
        /// back typed as String. In every other case the existing value is left alone, so this
        /// never switches headers off. Because All returns true on an empty sequence, a range that
        /// yields no columns also gets headers set.
        /// </summary>
        public void GuessDataSettings(Workbook wb, IDataSourcedObject obj)
        {
            if (obj.DataSourceType == DataSourceTypes.Range)
            {
                // The dummy handler only lets the reader be built so it can infer column types; no
                // rowset is consumed here.
                ExcelDataReader d = new ExcelDataReader(obj, wb.CurrentCulture, new TalmeVio.Data.Access.DummyRowsetReaderHandler());
                d.InitialiseColumns();

                if (d.Columns.All(c => c.DataType == TalmeVio.Data.DataTypes.String))
                {
                    obj.DataRangeHasHeaders = true;
                }
            }
        }

        #endregion Connection

        /// <summary>
        /// Explains a "#mem!" result in the active cell. It re-evaluates the arguments of the
        /// calling lookup formula, then tries each caption/unique-name pair on its own to find the
        /// members that fail to resolve. A message appears only when the arguments could be
        /// evaluated; for any other value or formula the method returns silently.
        /// </summary>
        internal void FormulaErrorAnalyser()
        {
            Excel.Model.Range ActiveCell = WorkbookSet.ActiveCell;
            if (ActiveCell == null || ActiveCell.Value == null)
            {
                return;
            }

            Workbook wb = ActiveCell.Worksheet.Workbook;

            string resultMessage = null;
            // The test compares the cell's string value exactly, so it is case-sensitive and other
            // error values are ignored.
            if (ActiveCell.Value.ToString() == "#mem!")
            {
                string[] defaultCaptions = null;
                string[] defaultUniqueNames = null;
                int hierarchyIndex = -1;

                var formula = Functions.GetCaller(ActiveCell);
                if (string.IsNullOrEmpty(formula.Formula))
                {
                    return;
                }

                bool hasResult = false;
                // The RW variant must be tested first, because "XL3Lookup" is also a substring of
                // "XL3LookupRW" and would otherwise match both kinds of formula.
                if (formula.Formula.Contains("XL3LookupRW", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (wb.ArgumentSniffer.EvaluateXL3LookupRWArguments(ActiveCell, false, out hierarchyIndex, out defaultCaptions, out defaultUniqueNames))
                    {
                        hasResult = true;
                    }
                }
                else if (formula.Formula.Contains("XL3Lookup", StringComparison.InvariantCultureIgnoreCase)
                    && wb.ArgumentSniffer.EvaluateXL3LookupArguments(ActiveCell, false, out hierarchyIndex, out defaultCaptions, out defaultUniqueNames))
                {
                    hasResult = true;
                }

                if (hasResult)
                {

                    List<Tuple<string, string>> results = new List<Tuple<string, string>>();

                    // Invalid Member caption is cause of error
                    for (int i = 0; (i < defaultCaptions.Length && i < defaultUniqueNames.Length); i++)
                    {
                        string caption = defaultCaptions[i];
                        string un = defaultUniqueNames[i];

                        // Each pair is resolved on its own so that one bad member does not hide
                        // the others. Any exception counts that pair as invalid, and the exception
                        // itself is discarded.
                        try
                        {
                            wb.QueryEngine.CaptionsToUniqueNames(formula, hierarchyIndex, new[] { caption }, new[] { un });
                        }
                        catch
                        {
                            results.Add(new Tuple<string, string>(caption, un));
                        }
                    }

                    if (results.Count == 0)
                    {
                        resultMessage = TextResources.GetString("formErrorNoFound");
                    }
                    else
                    {
                        // Each invalid pair becomes one line, "caption - uniqueName", after a
                        // blank line under the heading text.
                        resultMessage = TextResources.GetString("formErrorInvalidMembers") + "\n\n";

                        foreach (var pair in results)
                        {
                            resultMessage += pair.Item1 + " - " + pair.Item2 + "\n";
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(resultMessage))
            {
                MessageBox.Show(resultMessage, MessageBoxButtons.OK, MessageBoxIcon.Information);

            }
        }

        /// <summary>
        /// Geocodes each value in a single-column selection and writes the two numbers of each
        /// result into the two columns to its right. For example, A2:A4 gives three locations, and
        /// the results go into B2:C4. The lookup runs on a BackgroundWorker while a modal progress
        /// form is shown.
        /// </summary>
        internal void GeocodeRange()
        {
            // Declared outside the worker so that DoWork can assign it and RunWorkerCompleted can
            // read it.
            System.Tuple<double, double>[] latlngs = null;

            try
            {
                var rng = WorkbookSet.SelectedRange;
                if (rng == null)
                {
                    return;
                }

                // Clipping to the used range keeps a whole-column selection from sending thousands
                // of empty cells. A selection outside the used range ends up null or invalid and
                // is rejected below.
                rng = (Excel.Model.Range)rng.Intersect(rng.Worksheet.UsedRange);

                if (rng == null || rng.ColumnCount != 1)
                {
                    MessageBox.Show(TextResources.GetString("mapGeocodeRange_Invalid"));
                    return;
                }

                //Get the locations from the selected range
                string[] locations;
                var vals = rng.Value;
                // A multi-cell range returns a 2-D array whose lower bounds may not be zero, so
                // indexing is offset by lb and by the first column index. A single cell returns a
                // scalar, which becomes a one-element array.
                if (vals is object[,])
                {
                    var valueArray = (object[,])vals;
                    var lb = valueArray.GetLowerBound(0);
                    var ub = valueArray.GetUpperBound(0);
                    var colIdx = valueArray.GetLowerBound(1);
                    locations = new string[ub - lb + 1];
                    for (int r = 0; r < locations.Length; r++)
                    {
                        var v = valueArray[lb + r, colIdx];
                        locations[r] = v == null ? null : v.ToString();
                    }
                }
                else if (vals != null)
                {
                    locations = new[] { vals.ToString() };
                }
                else
                {
                    return;
                }

                using (ProgressIndicator frm = new ProgressIndicator())
                {
                    BackgroundWorker worker = new BackgroundWorker();
                    worker.WorkerReportsProgress = true;
                    worker.WorkerSupportsCancellation = true;

                    //Add a method to do the work
                    worker.DoWork += delegate (object sender, DoWorkEventArgs e)
                      {
                          // The timer logs how long the lookup takes; the worker is passed in so
                          // the lookup can report progress and observe cancellation.
                          using (ServiceProvider.Current.GetInstance<TalmeVioLogger>().InformationTimer("Map lookup"))
                          {
                              latlngs = WebServiceClient.MapExtensions.GeocodeLocations(WorkbookSet.LicenseCheck.MapType, WorkbookSet.LicenseCheck.MapAPIKey, WorkbookSet.UserSettings.MapRegion, rng.Worksheet.Workbook.CurrentCulture, locations, worker);
                          }
                      };

                    //this gets fired when progress is changed
                    worker.ProgressChanged += delegate (object sender, ProgressChangedEventArgs e)
                    {
                        frm.SetProgress(e.ProgressPercentage);
                    };

                    //this gets fired when work is done, modify UI here
                    worker.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs e)
                    {
                        try
                        {
                            // Rethrowing here sends a failure from the background thread to the
                            // shared catch below, so it is reported on the UI thread.
                            if (e.Error != null)
                            {
                                throw e.Error;
                            }

                            if (latlngs != null && !e.Cancelled)
                            {

                                // Rows whose result is null are left as null in the array, so the
                                // matching output cells are written empty.
                                var res = new object[latlngs.Length, 2];
                                var dest = rng.Worksheet.Cells[rng.Row, rng.Column + 1, rng.Row + latlngs.Length - 1, rng.Column + 2];

                                for (int i = 0; i < latlngs.Length; i++)
                                {
                                    var v = latlngs[i];
                                    if (v != null)
                                    {
                                        res[i, 0] = v.Item1;
                                        res[i, 1] = v.Item2;
                                    }
                                }

                                // Screen updating is suspended for the block write and restored
                                // when the using block ends.
                                using (ExcelHideUpdate xhu = new ExcelHideUpdate(WorkbookSet.Application))
                                {
                                    dest.Value = res;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex);
                        }
                        finally
                        {
                            // The finally block always closes the progress form, which ends the
                            // ShowDialog call below, even when writing the results fails.
                            worker.Dispose();

                            frm.DialogResult = e.Cancelled ? DialogResult.Cancel : DialogResult.OK;
                            frm.Close();
                        }
                    };

                    //...and start!  
                    worker.RunWorkerAsync();

                    //show the Progress form
                    if (frm.ShowDialog() == DialogResult.Cancel)
                    {
                        worker.CancelAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex);
            }
        }

        /// <summary>
        /// Detaches this Core from every dimension label of the grid before it is serialised.
        /// AfterSerialiseGrid re-attaches them, so the two must run in pairs or the labels stop
        /// triggering refreshes. Removing a newly built delegate works because delegates compare
        /// equal by target and method.
        /// </summary>
        private void ExcelBookReportsSerialiser_BeforeSerialiseGrid(object sender, GridEventArgs e)
        {
            Dictionary<string, IDimensionButton> dims;
            var ws = (Worksheet)e.Worksheet;
            if (ws.DimensionLabels.TryGetValue(e.Grid, out dims))
            {
                foreach (var d in dims.Values)
                {
                    d.GridRefreshRequired -= new GridDimensionEventHandler(DimensionLabel_GridRefreshRequired);
                }
            }
        }

        /// <summary>
        /// Restores the subscriptions removed in BeforeSerialiseGrid. If it runs without a matching
        /// removal, each label raises the event twice.
        /// </summary>
        private void ExcelBookReportsSerialiser_AfterSerialiseGrid(object sender, GridEventArgs e)
        {
            Dictionary<string, IDimensionButton> dims;
            var ws = (Worksheet)e.Worksheet;
            if (ws.DimensionLabels.TryGetValue(e.Grid, out dims))
            {
                foreach (var d in dims.Values)
                {
                    d.GridRefreshRequired += new GridDimensionEventHandler(DimensionLabel_GridRefreshRequired);
                }
            }
        }

        /// <summary>
        /// The final false is passed through to RefreshGrid unchanged for every label-triggered
        /// refresh.
        /// </summary>
        private void DimensionLabel_GridRefreshRequired(object sender, GridDimensionEventArgs e)
        {
            RefreshGrid(e.Worksheet, e.Grid, e.Dimension, false);
        }

        #region Panes

        /// <summary>
        /// Returns the pane control for the active window, or null if that window has not created
        /// one. It never creates a pane.
        /// </summary>
        T GetPaneIfCreated<T>(TaskPane<T> paneType)
            where T : CustomTaskPaneBase
        {
            return paneType.GetControl(Application.ActiveWindow);
        }

        /// <summary>
        /// Creates the pane for the active window on first use, then looks it up again, so callers
        /// always get the instance registered with the window.
        /// </summary>
        T GetPane<T>(TaskPane<T> paneType)
            where T : CustomTaskPaneBase
        {
            var pane = GetPaneIfCreated(paneType);
            if (pane == null)
            {
                paneType.Initialise(Application.ActiveWindow);
                pane = paneType.GetControl(Application.ActiveWindow);
            }

            return pane;
        }

        internal bool IsPaneVisible<T>(TaskPane<T> paneType)
            where T : CustomTaskPaneBase
        {
            // Reports false when no pane exists, without creating one as a side effect.
            return GetPaneIfCreated(paneType) == null ? false : paneType.GetVisibility(Application.ActiveWindow);
        }

        /// <summary>
        /// A visible pane is hidden; otherwise GetPane makes sure the pane exists before it is
        /// shown.
        /// </summary>
        internal void TogglePane<T>(TaskPane<T> paneType)
            where T : CustomTaskPaneBase
        {
            if (IsPaneVisible(paneType) == true)
            {
                paneType.MakeVisible(false, Application.ActiveWindow, true);
            }
            else
            {
                GetPane(paneType);
                paneType.MakeVisible(true, Application.ActiveWindow, true);
            }
        }
        #endregion

        #region Comments Pane

        /// <summary>
        /// Refreshes the container pane and the slicer pane only if they are showing, then calls
        /// the comments refresh unconditionally.
        /// </summary>
        internal void UpdateVisiblePanes()
        {
            UpdateTaskPaneIfVisible();
            UpdateSlicerPaneIfVisible();

            RefreshCommentsTaskPane();
        }

            #endregion

        #region WPF Slicers

        WPFTaskPane GetSlicersPaneIfCreated()
        {
            return GetPaneIfCreated(TaskPaneFactory.DimensionSlicerPane);
        }

        WPFTaskPane GetSlicersPane()
        {
            return GetPane(TaskPaneFactory.DimensionSlicerPane);
        }

        /// <summary>
        /// Enters design mode only once per workbook. The ribbon is invalidated before
        /// EnterDesignMode runs, and the designer tab is activated on every call, even when design
        /// mode was already on.
        /// </summary>
        public void ShowDesignerRibbon()
        {
            Workbook wb = WorkbookSet.GetWorkbook();
            if (wb.IsDesignMode != true)
            {
                wb.IsDesignMode = true;
                Menus.InvalidateDashboardRibbon();

                ExcelDesignerHelper.EnterDesignMode(wb);
            }

            Menus.ActivateDesignerTab();
        }

        public void ToggleSlicersTaskPane()
        {
            TogglePane(TaskPaneFactory.DimensionSlicerPane);
            UpdateSlicerPaneIfVisible();
        }

        /// <summary>
        /// The container's content type is set first, creating the pane if needed, so that a pane
        /// which is being opened shows that content. If the container is already visible, the
        /// toggle hides it instead.
        /// </summary>
        public void ToggleChatGPTTaskPane()
        {
            GetTaskPane().CurrentPane = ContainerPane.TaskPaneTypes.ChatGPTPane;
            ToggleTaskPane();
        }

        void UpdateSlicerPaneIfVisible()
        {
            if (IsPaneVisible(TaskPaneFactory.DimensionSlicerPane) == true)
            {
                UpdateSlicerPane();
            }
        }

        /// <summary>
        /// Refreshes the slicer pane against the current workbook only if the pane exists, whether
        /// or not it is visible.
        /// </summary>
        void UpdateSlicerPane()
        {
            var ctrl = GetPaneIfCreated(TaskPaneFactory.DimensionSlicerPane);
            if (ctrl != null)
            {
                ctrl.RefreshTaskPane(WorkbookSet.GetWorkbook());
            }
        }

        /// <summary>
        /// Finds the sheet that owns the new slicer by its Guid and builds its control from the
        /// slicer's stored position and size. First throws if no sheet holds that Guid.
        /// </summary>
        private void ExcelDimensionSlicer_DimensionSlicerAdded(object sender, EventArgs<DimensionSlicer> e)
        {
            DimensionSlicer slicer = e.Data;

            var wb = WorkbookSet.GetWorkbook();

            var ws = (Worksheet)wb.Worksheets.First(s => s.DimensionSlicers[slicer.Guid] != null);

            System.Drawing.RectangleF rect = new System.Drawing.RectangleF(slicer.Left, slicer.Top, slicer.Width, slicer.Height);
            AddDimensionSlicerControl(wb, ws, slicer, rect, false);
        }

        /// <summary>
        /// Opens the slicer pane when the first workbook-level slicer is added. Toggling a hidden
        /// pane shows it, and ToggleSlicersTaskPane then refreshes it.
        /// </summary>
        private void ExcelDimensionSlicer_WorkbookDimensionSlicerAdded(object sender, EventArgs e)
        {
            if (IsPaneVisible(TaskPaneFactory.DimensionSlicerPane))
            {
                UpdateSlicerPane();
            }
            else
            {
                ToggleSlicersTaskPane();
            }
        }

        private void ExcelDimensionSlicer_WorkbookDimensionSlicerDeleted(object sender, EventArgs e)
        {
            UpdateSlicerPaneIfVisible();
        }

        #endregion

        #region CommentsPane

        ContainerPane GetCommentsPaneIfCreated()
        {
            return TaskPaneFactory.CommentsPane.GetControl(Application.ActiveWindow);
        }

        public void ToggleCommentTaskPane()
        {
        }

        /// <summary>
        /// Jumps to the comment's sheet and restores the parameter cell values saved with the
        /// comment. Each changed cell marks the slicers that output there. Those slicers are
        /// collected without duplicates and updated in one batch, so a slicer fed by several
        /// changed cells is recalculated only once.
        /// </summary>
        private void CommentsPane_CommentLinkClicked(object sender, CommentEventArgs e)
        {
            // Screen updating stays off for the sheet switch, all the cell writes and the slicer
            // updates.
            using (new ExcelHideUpdate(WorkbookSet.Application))
            {
                var sheet = e.Workbook.Worksheets[e.Comment.Sheet];
                e.Workbook.ActiveWorksheet = sheet;

                if (e.Comment.Parameters != null)
                {
                    DimensionSlicerController dcon = new TalmeVio.Controller.DimensionSlicerController(WorkbookSet.DataEngine, e.Workbook);

                    var affectedSlicers = new List<DimensionSlicer>();

                    foreach (var parameter in e.Comment.Parameters)
                    {
                        // Item1 is evaluated as a range on the comment's sheet. Addresses that do
                        // not resolve are skipped without any message.
                        var rng = sheet.EvaluateRange(parameter.Item1);
                        if (rng != null)
                        {
                            // A cell is written only when this != test finds a difference, and
                            // only written cells mark their slicers for update.
                            if (rng.Value != parameter.Item2)
                            {
                                rng.Value = parameter.Item2;
                                foreach (var affectedSlicer in dcon.GetSlicersOutputtingAt(rng))
                                {
                                    if (!affectedSlicers.Contains(affectedSlicer))
                                    {
                                        affectedSlicers.Add(affectedSlicer);
                                    }
                                }
                            }
                        }
                    }

                    // UpdateSlicers returns the slicers that actually changed, and only those are
                    // passed on to refresh their controls.
                    var updatedSlicers = dcon.UpdateSlicers(affectedSlicers);
                    UpdateChangedSlicers((Excel.Model.Workbook)e.Workbook, updatedSlicers);
                }
            }
        }

        public void RefreshCommentsTaskPane()
        {
        }


        #endregion CommentsPane
        #region Dashboard

        /// <summary>
        /// UseVueUI chooses between two dashboard pane kinds. Each branch below uses the same flag,
        /// so the pane that is created, shown and returned is always the same kind.
        /// </summary>
        WPFTaskPane GetDashboardPaneIfCreated()
        {
            if (UseVueUI)
            {
                return TaskPaneFactory.VueDashboardPane.GetControl(Application.ActiveWindow);
            }

            return TaskPaneFactory.NewDashboardPane.GetControl(Application.ActiveWindow);
        }

        /// <summary>
        /// Creates the dashboard pane for the active window if needed, then sets its visibility to
        /// the value passed in rather than toggling it. The final false is passed to MakeVisible
        /// here, where the generic toggle passes true.
        /// </summary>
        public WPFTaskPane ToggleDashboardTaskPane(bool visible)
        {
            var pane = GetDashboardPaneIfCreated();

            if (pane == null)
            {
                if (UseVueUI)
                {
                    TaskPaneFactory.VueDashboardPane.Initialise(Application.ActiveWindow);
                }
                else
                {
                    TaskPaneFactory.NewDashboardPane.Initialise(Application.ActiveWindow);
                }
            }

            if (UseVueUI)
            {
                TaskPaneFactory.VueDashboardPane.MakeVisible(visible, Application.ActiveWindow, false);
            }
            else
            {
                TaskPaneFactory.NewDashboardPane.MakeVisible(visible, Application.ActiveWindow, false);
            }

            // The pane is looked up again so that the caller gets the instance created above when
            // none existed before.
            return GetDashboardPaneIfCreated();
        }
        #endregion Dashboard

        #region FormulaDrilldown

        WPFTaskPane GetFormulaDrilldownPaneIfCreated()
        {
            return TaskPaneFactory.FormulaDrilldownPane.GetControl(Application.ActiveWindow);
        }

        /// <summary>
        /// Makes sure the drilldown pane exists and is visible, then loads the new result into it.
        /// It is shown only when currently hidden, so repeated drilldowns reuse the open pane.
        /// </summary>
        public WPFTaskPane ShowFormulaDrilldownPane(FormulaDrilldownResult formulaDrilldown)
        {
            var pane = GetPane(TaskPaneFactory.FormulaDrilldownPane);

            if (IsPaneVisible(TaskPaneFactory.FormulaDrilldownPane) != true)
            {
                TaskPaneFactory.FormulaDrilldownPane.MakeVisible(true, Application.ActiveWindow, true);
            }

            var drilldownPane = pane.HostedControl as ViewModel.Interfaces.IFormulaDrilldownPane;
            drilldownPane.SetContext(formulaDrilldown);
            // Removing the handler before adding it keeps exactly one subscription, however many
            // times the pane is reused.
            drilldownPane.ExportFormulaDrilldownRequested -= FormulaDrilldownPane_ExportFormulaDrilldownRequested;
            drilldownPane.ExportFormulaDrilldownRequested += FormulaDrilldownPane_ExportFormulaDrilldownRequested;

            return pane;
        }
        /// <summary>
        /// Turns the drilldown's report into a grid at a range the user picks. If the workbook has
        /// no connection equal to the report's, that connection is given the next free ID and
        /// added.
        /// </summary>
        private void FormulaDrilldownPane_ExportFormulaDrilldownRequested(object sender, EventArgs e)
        {
            var wb = WorkbookSet.GetWorkbook();

            var report = (e as FormulaDrilldownVueController.ExportFormulaDrilldownEventArgs).Report;
            var conn = report.Connection;

            var dupConn = wb.Connections.FirstOrDefault(c => c.Equals(conn));
            if (dupConn == null)
            {
                conn.Id = wb.Connections.GetAvailableID();
                wb.Connections.Add(conn);
            }

            // The report is rebuilt against the data engine before the grid is bound to it.
            WorkbookSet.DataEngine.RebuildReport(report);

            Grid grd = new Grid();
            grd.Report = report;

            ExcelGridController conns = new ExcelGridController(WorkbookSet.DataEngine, wb, grd);
            conns.InitDefaults(WorkbookSet.UserSettings, false);

            // These flags are set after InitDefaults, so empty rows and columns stay visible
            // whatever the user defaults say.
            grd.Report.Axes[Axes.Columns].NonEmpty = false;
            grd.Report.Axes[Axes.Rows].NonEmpty = false;

            //Select location
            var rng = ExcelUserInterfaces.ShowRangePickerPrompt(WorkbookSet, null, true, false);

            AddGrid(grd, rng);
        }
        #endregion FormulaDrilldown

        #region Writeback

        WPFTaskPane GetWritebackPaneIfCreated()
        {
            return TaskPaneFactory.WritebackPane.GetControl(Application.ActiveWindow);
        }

        /// <summary>
        /// Toggles the writeback pane, then rebinds it to the workbook set and rewires its refresh
        /// events. The rewiring happens on every call, including when the toggle hides the pane,
        /// and remove-then-add keeps each handler subscribed once.
        /// </summary>
        public WPFTaskPane ToggleWritebackTaskPane()
        {
            TogglePane(TaskPaneFactory.WritebackPane);

            var pane = GetWritebackPaneIfCreated();

            var ws = GetActiveGrid(WorkbookSet.ActiveCell);

            var ctrl = pane.HostedControl as ViewModel.Interfaces.IWritebackPane;
            ctrl.SetContext(WorkbookSet);
            ctrl.RefreshGrid -= Control_RefreshGrid;
            ctrl.RefreshFreestyle -= Control_RefreshFreestyle;
            ctrl.RefreshGrid += Control_RefreshGrid;
            ctrl.RefreshFreestyle += Control_RefreshFreestyle;

            return pane;
        }

        void Control_RefreshGrid(object sender, EventArgs e)
        {
            var grd = (e as WritebackRefreshGridArgs).Grid;
            // The last argument is true only when the grid's writeback refresh type is Refresh.
            RefreshGrid(grd.Location.Worksheet, grd, grd.WritebackRefreshType == Grid.WritebackRefreshTypes.Refresh);
        }

        void Control_RefreshFreestyle(object sender, EventArgs<FreestyleReport> e)
        {
            FreestyleRefresh(e.Data);
        }

        /// <summary>
        /// Pushes the current workbook and active cell into the writeback pane only if it has been
        /// created. A hidden pane is still updated.
        /// </summary>
        public void RefreshWritebackTaskpane()
        {
            var pane = GetWritebackPaneIfCreated();
            if (pane != null)
            {
                var ctrl = pane.HostedControl as ViewModel.Interfaces.IWritebackPane;
                ctrl.Refresh(WorkbookSet.GetWorkbook(), WorkbookSet.ActiveCell);
            }
        }

        #endregion Writeback

        #region SMCFormatting

        WPFTaskPane GetSMCFormattingPaneIfCreated()
        {
            return TaskPaneFactory.SMCFormattingPane.GetControl(Application.ActiveWindow);
        }

        void UpdateSMCFormattingPane()
        {
            var ctrl = GetPaneIfCreated(TaskPaneFactory.SMCFormattingPane);
            if (ctrl != null)
            {
                ctrl.RefreshTaskPane(WorkbookSet.GetWorkbook());
            }
        }

        void UpdateSMCFormattingPaneIfVisible()
        {
            if (IsPaneVisible(TaskPaneFactory.SMCFormattingPane) == true)
            {
                UpdateSMCFormattingPane();
            }
        }

        /// <summary>
        /// Showing the pane triggers an immediate refresh; hiding it does not.
        /// </summary>
        public void ToggleSMCFormattingTaskPane()
        {
            TogglePane(TaskPaneFactory.SMCFormattingPane);
            UpdateSMCFormattingPaneIfVisible();
        }

        #endregion SMCFormatting

        /// <summary>
        /// The overloads of SetSelectedTaskPaneObject clear every selection field and then set at
        /// most one kind of object. A table always comes with its sheet. This no-argument form
        /// leaves nothing selected.
        /// </summary>
        void SetSelectedTaskPaneObject()
        {
            _tablePaneTable = null;
            _tablePaneSheet = null;
            _selectedSmallMultipleChart = null;
            _slicerPaneGrid = null;
            _selectedTreemap = null;
        }

        void SetSelectedTaskPaneObject(Grid grd)
        {
            _tablePaneTable = null;
            _tablePaneSheet = null;
            _selectedSmallMultipleChart = null;
            _slicerPaneGrid = grd;
            _selectedTreemap = null;
        }

        void SetSelectedTaskPaneObject(Table tbl, Excel.Model.Worksheet ws)
        {
            _selectedSmallMultipleChart = null;
            _slicerPaneGrid = null;
            _tablePaneTable = tbl;
            _tablePaneSheet = ws;
            _selectedTreemap = null;
        }

        void SetSelectedTaskPaneObject(ViewModel.Interfaces.ISmallMultipleChart chart)
        {
            _tablePaneTable = null;
            _tablePaneSheet = null;
            _slicerPaneGrid = null;
            _selectedSmallMultipleChart = chart;
            _selectedTreemap = null;
        }

        void SetSelectedTaskPaneObject(ViewModel.Interfaces.ITreemap treemap)
        {
            _tablePaneTable = null;
            _tablePaneSheet = null;
            _slicerPaneGrid = null;
            _selectedSmallMultipleChart = null;
            _selectedTreemap = treemap;
        }

        #region TaskPane

        /// <summary>
        /// Creates the container pane for the active window if needed. The Get...IfCreated variant
        /// below never creates one.
        /// </summary>
        ContainerPane GetTaskPane()
        {
            return GetPane(TaskPaneFactory.ContainerPane);
        }

        ContainerPane GetTaskPaneIfCreated()
        {
            return GetPaneIfCreated(TaskPaneFactory.ContainerPane);
        }

        internal bool TaskPaneVisible { get { return IsPaneVisible(TaskPaneFactory.ContainerPane); } }

        /// <summary>
        /// The container is refreshed only after it has been toggled into view.
        /// </summary>
        internal void ToggleTaskPane()
        {
            TogglePane(TaskPaneFactory.ContainerPane);
            if (TaskPaneVisible)
            {
                UpdateTaskPane();
            }
        }

        /// <summary>
        /// The selection is cleared even when no container pane exists, so a later refresh starts
        /// with nothing selected.
        /// </summary>
        void ClearTaskPane()
        {
            SetSelectedTaskPaneObject();
            var ctrl = GetTaskPaneIfCreated();
            if (ctrl != null)
            {
                ctrl.Clear();
            }
        }

        /// <summary>
        /// forceUpdate is passed to RefreshTaskPane unchanged. Nothing happens when the pane does
        /// not exist or is hidden.
        /// </summary>
        void RefreshTaskPaneIfVisible(bool forceUpdate = false)
        {
            if (GetTaskPaneIfCreated() != null && TaskPaneVisible)
            {
                RefreshTaskPane(forceUpdate);
            }
        }


        #endregion
    }
}
