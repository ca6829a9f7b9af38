/*
 * Routes Excel ribbon events (refresh, cache clearing, toggles, buttons, combos and galleries) to
 * handlers that act on the report under the active cell. It also answers the ribbon's pressed,
 * enabled and text queries from that same report state. Toggle, combo, gallery and pressed-state
 * routing checks control-id prefixes (mnuSMC for small multiples, tbl for tables, freestyle for
 * freestyle reports) before grid and dashboard ids. Grid sort, rank and filter commands find the
 * grid member under the target range, reject members that are not cube members, and apply the
 * change through the grid's controller. They refresh the grid and its dependent reports only when
 * the controller reports a change. Cache clearing resets the engine, metadata and connections,
 * then logs connections on again and re-registers session calculations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Cache;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Excel.UserInterface.Wpf.Controls.Excel;
using TalmeVio.Identity;
using TalmeVio.Model;
using TalmeVio.Model.Freestyle;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.Utility;
using MessageBox = TalmeVio.Excel.UserInterface.MessageBox;
using ActiveDirectoryAuthentication = TalmeVio.Excel.Controller.ActiveDirectoryAuthentication;

namespace TalmeVio.Excel.Addin
{
    public partial class Core : IDisposable, TalmeVio.Excel.Model.IClearDataEngineCacheProvider, TalmeVio.Excel.Model.IConnectionCallbacks
    {
        /// <summary>
        /// Each flag selects one kind of report, and currentSheetOnly narrows the scope from every
        /// worksheet to the active one. Refreshes run in a fixed order: slicers, grids, tables,
        /// freestyle reports, small multiple charts. RefreshRequiredReports runs last, even when
        /// every flag is false. Slicers receive the sheet scope, but the small multiple refresh is
        /// called without it.
        /// </summary>
        internal void RefreshAll(bool grids, bool tables, bool slicers, bool smallmultiples, bool freestyle, bool currentSheetOnly = false)
        {
            Excel.Model.Workbook wb = WorkbookSet.GetWorkbook();
            IEnumerable<TalmeVio.Model.Worksheet> sheets, sheetsOnBook, sheetsOnCurrentSheet;

            // Example: with currentSheetOnly true, sheets is a one-element sequence holding only
            // the active worksheet, so grids on other sheets are skipped.
            sheetsOnCurrentSheet = new[] { wb.ActiveWorksheet };
            sheetsOnBook = wb.Worksheets;
            sheets = currentSheetOnly ? sheetsOnCurrentSheet : sheetsOnBook;

            if (slicers)
                RefreshAllDimensionSlicers(currentSheetOnly);

            // SelectMany flattens the grids of every chosen sheet into one sequence; the result
            // selector drops the sheet. Each grid is then refreshed separately through the
            // workbook.
            if (grids) sheets
                .SelectMany(
                    ws => ws.Grids,
                    (ws, grd) => grd
                )
                .ForEach(g => wb.RefreshGrid(g));


            if (tables) sheets
                .SelectMany(
                    ws => ws.Tables,
                    (ws, tbl) => tbl
                ).ForEach(t => wb.RefreshTable(t));

            if (freestyle) sheets
                .SelectMany(
                    ws => ws.FreestyleReports,
                    (ws, tbl) => tbl
                ).ForEach(f => wb.RefreshFreestyleReport(f));

            if (smallmultiples)
                RefreshAllSmallMultipleCharts();

            // Runs whatever flags were passed, so dependent reports are brought up to date after
            // the selected refreshes.
            RefreshRequiredReports(wb);
        }

        /// <summary>
        /// Public entry point that clears engine caches and reconnects but keeps session
        /// credentials, by passing false.
        /// </summary>
        public void ClearDataEngineCache()
        {
            ClearDataEngineCache(false);
        }

        /// <summary>
        /// Tears down and rebuilds data access in a fixed order. Optionally drop credentials, clear
        /// engine and metadata caches, close connections, collect garbage, reset every workbook's
        /// connections and rules, log on again, then update connections and re-run session
        /// calculations. When clearSessionPasswords is true, ForcePromptOverride stays set for the
        /// whole method, so logons made here prompt afresh.
        /// </summary>
        internal void ClearDataEngineCache(bool clearSessionPasswords)
        {
            try
            {
                // Cleared before any other step, so it stays false even if a later step throws.
                WorkbookSet.IsSaving = false;

                // Drops every stored credential kind: user/password pairs, auth codes, web tokens,
                // Active Directory tokens, the authentication state, and WebView2 and forms
                // cookies.
                if (clearSessionPasswords)
                {
                    WorkbookSet.UserSettings.SessionUserAndPasswords.Clear();
                    WorkbookSet.UserSettings.SessionAuthCodes.Clear();
                    WorkbookSet.UserSettings.WebAuthTokens.Clear();

                    ServiceProvider.Current.GetInstance<ActiveDirectoryAuthentication>().ClearTokens();

                    Authentication.Clear();

                    UserInterface.Wpf.Utility.WebViewUtils.ClearWebView2Cookies();
                    DataAccessAuthenticationChecker.ForcePromptOverride = true;

                    UserInterface.Wpf.Forms.WebAuthentication.ClearFormsCookies();
                }

                // The engine-wide cache and connections are closed first; the loop below then
                // closes each of the active workbook's own connections.
                WorkbookSet.DataEngine.ClearCache();
                WorkbookSet.DataEngine.CloseConnections();

                // The metadata structure cache is an optional service and is cleared only when one
                // is registered.
                IMetadataStructureCache msCache;
                if (ServiceProvider.Current.TryGetInstance(out msCache))
                {
                    msCache.Clear();
                }

                var wb = WorkbookSet.GetWorkbook();
                var connections = wb.Connections;

                foreach (var conn in connections)
                {
                    WorkbookSet.DataEngine.CloseConnection(conn);
                }

                wb.QueryEngine.ClearMetadata();

                wb.RemoveExtraGridLabels();
                WorkbookSet.ClearBookIsUnknownCells(wb.Name);

                // The first collection queues unreachable objects for finalization,
                // WaitForPendingFinalizers lets those finalizers run, and the second collection
                // reclaims what they released.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();

                // Every workbook in the set is reset before any logon happens, so no connection
                // keeps a cached variable or an old connection state into the logon step.
                foreach (Excel.Model.Workbook workbook in WorkbookSet)
                {
                    workbook.ResetConnections();

                    foreach (var conn in workbook.Connections)
                    {
                        conn.ClearVariableCache();
                    }

                    workbook.BusinessRuleManager.Refresh();
                }

                // Credentials are renewed only for the active workbook's connections, after all
                // workbooks have been reset.
                UpdateConnectionPasswords(wb);

                // This second pass over all workbooks runs after logon, so connection updates and
                // calculation registration use the renewed credentials.
                foreach (Excel.Model.Workbook workbook in WorkbookSet)
                {
                    foreach (var conn in workbook.Connections)
                    {
                        DoUpdateConnection(workbook, conn, false);
                    }

                    RegisterCalculations(workbook);
                }
            }
            finally
            {
                // Reset in finally so a failure part-way through does not leave later logons
                // forced to prompt.
                DataAccessAuthenticationChecker.ForcePromptOverride = false;
            }
        }

        /// <summary>
        /// Passes the workbook's connections together with its session calculations to the engine
        /// in a single RunCalculations call.
        /// </summary>
        private void RegisterCalculations(Excel.Model.Workbook wb)
        {
            WorkbookSet.DataEngine.RunCalculations(wb.Connections, wb.SessionCalculations);
        }

        /// <summary>
        /// Works in two passes for each connection kind: first clear every stale credential, then
        /// log on. A logon therefore never sees a password or token left over from before. For
        /// multidimensional connections, the first pass also records which ones had a security
        /// token, so those are logged on again even when they need no password.
        /// </summary>
        private void UpdateConnectionPasswords(Excel.Model.Workbook wb)
        {
            var connectionsRefreshedToNewSecurityToken = new HashSet<int>();

            foreach (var connection in wb.Connections)
            {
                if (connection.RequiresPassword.Value) connection.Password = null;

                // Remove returns true only when the key was present. Example: a connection with Id
                // 7 that holds the token but has RequiresPassword false loses the token, gets 7
                // added to the set, and is logged on in the next loop.
                if (connection.Properties.Remove("XL3_SECURITYTOKEN"))
                    connectionsRefreshedToNewSecurityToken.Add(connection.Id);
            }

            foreach (var connection in wb.Connections)
            {
                if (connection.RequiresPassword.Value
                    || connectionsRefreshedToNewSecurityToken.Contains(connection.Id))
                {
                    DoConnectionLogon(connection);
                }
            }

            // Relational connections that prompt for credentials follow the same pattern: all
            // prompted passwords are cleared first, then each one goes through a SQL logon.
            foreach (var con in wb.RelationalConnections)
            {
                if (con.PromptCredentials)
                {
                    con.PromptedPassword = null;
                }
            }

            foreach (var con in wb.RelationalConnections)
            {
                if (con.PromptCredentials)
                {
                    DoSqlConnectionLogon(con);
                }
            }
        }

        /// <summary>
        /// Delegates to the dashboard helper, scoped to the active sheet.
        /// </summary>
        internal bool GetDashboardButtonEnabled(string control)
        {
            return this.ExcelDashboardHelper.GetDashboardButtonEnabled(control, WorkbookSet.ActiveSheet);
        }

        internal bool GetDashboardIsDesignMode()
        {
            return this.ExcelDashboardHelper.IsDesignMode();
        }


        /// <summary>
        /// Prefix checks are case-sensitive and run before the lowercased switch, so any id
        /// starting with mnuSMC, tbl or freestyle never reaches the grid cases. The switch
        /// lowercases the id: for example grdMnuNonEmptyCol becomes grdmnunonemptycol. Ids that
        /// match nothing are ignored.
        /// </summary>
        internal void HandleRibbonItemToggle(string strID, string strParm, bool Pressed)
        {
            if (strID.StartsWith("mnuSMC"))
            {
                SetSmallMultipleRibbonButtonState(strID, Pressed);
                return;
            }
            if (strID.StartsWith("tbl"))
            {
                SetTableRibbonButtonState(strID, Pressed);
                return;
            }
            if (strID.StartsWith("freestyle"))
            {
                SetFreestyleRibbonButtonState(strID, Pressed);
                return;
            }
            switch (strID.ToLower())
            {
                case "grdmnucompactstyle":
                    ToggleGridCompactStyle(Pressed);
                    return;
                case "grdmnunonemptycol":
                    ToggleGridNonEmpty(Axes.Columns, Pressed);
                    return;
                case "grdmnunonemptyrow":
                    ToggleGridNonEmpty(Axes.Rows, Pressed);
                    return;
                case "dashribdesignmode":
                    SetDashboardDesignMode(Pressed);
                    return;
                case "dashribautocategorymode":
					SetDashboardAutoAssignCategories(Pressed);
                    return;
                // The three drill cases set a mode whatever Pressed is, so the buttons act like a
                // radio group. RibbonItemPressed reports them through the D_S, D_A and D_R codes.
                case "grdmnustandarddrill":
                    SetGridDrillMode(DrillModes.Expand);
                    return;
                case "grdmnuasymetricdrill":
                    SetGridDrillMode(DrillModes.Asymmetric);
                    return;
                case "grdmnureplacedrill":
                    SetGridDrillMode(DrillModes.Replace);
                    return;
                // The attribute drill is set up separately; RibbonItemPressed reports it as
                // Asymmetric mode with UseDrillableAttributePaths set.
                case "grdmnuasymetricattributedrill":
                    SetupGridDrillableAttributePaths();
                    return;
                case "gridmnusubtotalsmerge":
                    MergeSubtotalsToggle(WorkbookSet.ActiveCell);
                    return;
            }
        }

        /// <summary>
        /// Ids are matched exactly and case-sensitively here, and nothing happens when no freestyle
        /// report sits at the active cell. Null and zero suppression settings trigger a refresh
        /// only when switched on. Switching one off leaves the current output until the next
        /// refresh. The alias caption option always refreshes, and unknown ids return without
        /// refreshing.
        /// </summary>
        private void SetFreestyleRibbonButtonState(string strID, bool pressed)
        {
            FreestyleReport report = TryGetFreestyleReport(WorkbookSet.ActiveCell, false);
            if (report == null) return;

            switch (strID)
            {
                case "freestylemnuNonEmptyCol":
                    report.Columns.SuppressNullsOnRefresh = pressed;
                    break;
                case "freestylemnuNonEmptyRow":
                    report.Rows.SuppressNullsOnRefresh = pressed;
                    break;
                case "freestylemnuNonZeroCol":
                    report.Columns.SuppressZerosOnRefresh = pressed;
                    break;
                case "freestylemnuNonZeroRow":
                    report.Rows.SuppressZerosOnRefresh = pressed;
                    break;

                case "freestyleUseAliasAsCaption":
                    report.RenderMemberPropertiesAsCaptions = pressed;
                    RefreshSelectedFreestyleReport(false);
                    return;
                default:
                    return;
            }

            // Reached only from the four suppression cases.
            if (!pressed) return;
            RefreshSelectedFreestyleReport(false);
        }

        /// <summary>
        /// Matching is case-insensitive. Only the zero-filter item uses the pressed state; the
        /// drill items set a mode regardless.
        /// </summary>
        private void SetTableRibbonButtonState(string strID, bool pressed)
        {
            switch (strID.ToLower())
            {
                case "tblmnustandarddrill":
                    SetTableDrillMode(DrillModes.Expand);
                    return;

                case "tblmnuasymetricdrill":
                    SetTableDrillMode(DrillModes.Asymmetric);
                    return;

                case "tblmnureplacedrill":
                    SetTableDrillMode(DrillModes.Replace);
                    return;

                case "tblmnuasymetricattributedrill":
                    SetupTableDrillableAttributePaths();
                    return;

                case "tblmnufilterzeros":
                    TableFilterZeroColumn(pressed);
                    return;
            }
        }

        /// <summary>
        /// Only small multiple chart combos are handled; any other control id is ignored.
        /// </summary>
        internal void HandleRibbonComboChanged(string controlId, string value)
        {
            if (controlId.StartsWith("mnuSMC"))
            {
                SetSmallMultipleRibbonCombo(controlId, value);
                return;
            }
        }

        /// <summary>
        /// Only small multiple galleries are handled, and they receive the item index rather than
        /// the item id.
        /// </summary>
        internal void HandleRibbonGalleryChanged(string controlId, string itemId, int itemIndex)
        {
            if (controlId.StartsWith("mnuSMC"))
            {
                SetSmallMultipleRibbonGallery(controlId, itemIndex);
                return;
            }
        }

        /// <summary>
        /// Every branch acts on the currently selected small multiple chart. Exceptions from any
        /// branch are shown in a message box rather than propagating back to the ribbon.
        /// </summary>
        internal void HandleRibbonButtonPressed(string controlId)
        {
            try
            {
                if (controlId == "mnuSMCCustomColorPalette")
                    SetSmallMultipleRibbonCustomPalette();
                else if (controlId.StartsWith("mnuSMCColor"))
                    SetSmallMultipleRibbonColor(controlId);
                else if (controlId == "mnuSMCUndo")
                {
                    (_selectedSmallMultipleChart as INewSmallMultipleChart).Formats.Undo();
                    // The chart is refreshed after the format history moves, so the undone or
                    // redone formatting becomes visible.
                    _selectedSmallMultipleChart.RefreshChart(false, false, true, false);
                }
                else if (controlId == "mnuSMCRedo")
                {
                    (_selectedSmallMultipleChart as INewSmallMultipleChart).Formats.Redo();
                    _selectedSmallMultipleChart.RefreshChart(false, false, true, false);
                }
                else if (controlId.StartsWith("mnuSMCStyle"))
                {
                    // Style buttons apply defaults through the chart's
                    // SmallMultipleChartController, using ChartBuilder's axis and grid line
                    // colours. Any other mnuSMCStyle id skips the defaults but still refreshes.
                    var ctrl = (_selectedSmallMultipleChart as INewSmallMultipleChart).Controller as TalmeVio.Excel.Controller.SmallMultipleChartController;
                    if (controlId == "mnuSMCStyleStandard")
                        ctrl.SetupStandardDefaults(TalmeVio.View.ChartBuilder.AxisLineColor, TalmeVio.View.ChartBuilder.GridLineColor);
                    else if (controlId == "mnuSMCStyleIBCS")
                        ctrl.SetupIBCSDefaults(TalmeVio.View.ChartBuilder.AxisLineColor, TalmeVio.View.ChartBuilder.GridLineColor);
                    _selectedSmallMultipleChart.RefreshChart(false, false, true, false);
                }
                else if (controlId == "mnuSMCFormattingPane")
                {
                    // The pane is toggled first; then the selected chart is pushed into it.
                    ToggleSMCFormattingTaskPane();
                    UpdateChartForSmallMultipleFormattingTaskPane();
                }
                else if (controlId == "mnuSMCManualLayout")
                    SmallMultipleManualLayout();
                else if (controlId == "mnuSMCSemanticAxis")
                {
                    // The chart is refreshed only when the editor dialog returns true; false or
                    // null leaves it unchanged.
                    if (FormExtensions.ShowDialog<ISemanticAxisEditor>((f) =>
                    {
                        f.Init(_selectedSmallMultipleChart.Chart as TalmeVio.Excel.Model.SmallMultipleChart);
                    }, null) == true)
                    {
                        _selectedSmallMultipleChart.RefreshChart(false, false, true, false);
                    }
                }
            }
            catch (Exception ex)
            {
                FormExtensions.MessageBox(ex, null);
            }
        }

        /// <summary>
        /// Handles update requests from the formatting pane. The flag is set only for the duration
        /// of the refresh, so code reached during it can tell that the request came from the panel.
        /// </summary>
        private void SmallMultipleFormattingPane_UpdateRequested(object sender, EventArgs e)
        {
            if (_selectedSmallMultipleChart != null)
            {
                _RefreshRequestedFromFormattingPanel = true;
                _selectedSmallMultipleChart.RefreshChart(false, false, false, true);
                _RefreshRequestedFromFormattingPanel = false;
            }
        }

        /// <summary>
        /// Entering or leaving design mode follows these steps. Show or hide the task pane, give
        /// its manager the view model for the active sheet, and lay out for the active window. Then
        /// switch the mode, invalidate the ribbon so pressed states are queried again, and switch
        /// every small multiple chart to match.
        /// </summary>
        private void SetDashboardDesignMode(bool isDesign)
        {
            var task = this.ToggleDashboardTaskPane(isDesign);
            var manager = ((IDashboardManager)task.HostedControl);
            manager.SetViewModel(this.ExcelDashboardHelper.GetViewModel(WorkbookSet.ActiveSheet));

            this.ExcelDashboardHelper.HandleWindowResize(WorkbookSet.Application.ActiveWindow);

            this.ExcelDashboardHelper.ToggleDesignMode(isDesign);
            Menus.InvalidateDashboardRibbon();

            this.SetAllSmallMultipleDesignMode(isDesign);
        }

        private void SetDashboardAutoAssignCategories(bool autoAssign)
        {
            this.ExcelDashboardHelper.AutoAssignCategories = autoAssign;
        }

        /// <summary>
        /// Closing the pane always leaves design mode, with the same ribbon and small multiple
        /// updates as turning it off.
        /// </summary>
        private void DashboardTaskPaneClosed()
        {
            bool isDesign = false;
            this.ExcelDashboardHelper.ToggleDesignMode(isDesign);
            Menus.InvalidateDashboardRibbon();


            this.SetAllSmallMultipleDesignMode(isDesign);
        }

        /// <summary>
        /// Exact dashboard ids are checked first, then the small multiple, table and freestyle
        /// prefixes. Anything else is a grid item, resolved from the grid at the active cell and
        /// identified by parm, except the subtotal merge item, which is identified by id. Example:
        /// D_A is true only for Asymmetric mode without attribute paths and D_AA only with them, so
        /// at most one of the two shows as pressed.
        /// </summary>
        internal bool RibbonItemPressed(string id, string parm)
        {
            if (id == "dashRibDesignMode")
            {
                return this.ExcelDashboardHelper.IsDesignMode();
            }
            if (id == "dashRibAutoCategoryMode")
            {
                return this.ExcelDashboardHelper.AutoAssignCategories;
            }
            if (id.StartsWith("mnuSMC"))
            {
                return GetSmallMultipleRibbonButtonState(id);
            }
            if (id.StartsWith("tbl"))
            {
                return GetTableRibbonButtonState(id, parm);
            }
            if (id.StartsWith("freestyle"))
            {
                return GetFreestyleRibbonButtonState(id, parm);
            }

            Grid grid = WorkbookSet.GetGrid(WorkbookSet.ActiveCell);

            if (grid == null) return false;

            if (id == "gridmnuSubtotalsMerge")
                return grid.MergeClientSubtotals;

            switch (parm)
            {
                case "D_S":
                    return grid.Report.DrillMode == DrillModes.Expand;
                case "D_A":
                    return grid.Report.DrillMode == DrillModes.Asymmetric && !grid.Report.UseDrillableAttributePaths;
                case "D_R":
                    return grid.Report.DrillMode == DrillModes.Replace;
                case "D_AA":
                    return grid.Report.DrillMode == DrillModes.Asymmetric && grid.Report.UseDrillableAttributePaths;
                case "NE_C":
                    return grid.Report.Axes[Axes.Columns].NonEmpty;
                case "NE_R":
                    return grid.Report.Axes[Axes.Rows].NonEmpty;
                case "COMPACT":
                    return grid.Layout == MultidimensionalLayouts.Compact;
            }
            return false;
        }

        /// <summary>
        /// Looks up the controller for the report under the active cell and asks it whether undo or
        /// redo is possible. It returns false when no report is found or for any other id.
        /// </summary>
        internal bool GetFreestyleButtonEnabled(string id)
        {
            if (!WorkbookSet.ActiveSheet.TryGetFreestyleReport(WorkbookSet.ActiveCell.Location, out var r))
                return false;

            var wb = WorkbookSet.GetWorkbook();
            FreestyleReportControllerCollection.Get(WorkbookSet.DataEngine, wb, r).GetCanDos(out var canundo, out var canredo);
            
            if (id == "freestylemnuUndo") return canundo;
            if (id == "freestylemnuRedo") return canredo;

            return false;
        }

        /// <summary>
        /// Each parm code maps to one report setting: NE means suppress nulls and NZ means suppress
        /// zeros, with the _C and _R suffixes for columns and rows.
        /// </summary>
        private bool GetFreestyleRibbonButtonState(string id, string parm)
        {
            FreestyleReport report = TryGetFreestyleReport(WorkbookSet.ActiveCell, false);
            if (report == null) return false;

            switch (parm)
            {
                case "NE_C":
                    return report.Columns.SuppressNullsOnRefresh;
                case "NE_R":
                    return report.Rows.SuppressNullsOnRefresh;
                case "NZ_C":
                    return report.Columns.SuppressZerosOnRefresh;
                case "NZ_R":
                    return report.Rows.SuppressZerosOnRefresh;

                case "USE_ALIAS_AS_CAP":
                    return report.RenderMemberPropertiesAsCaptions;
            }

            return false;
        }

        /// <summary>
        /// Drill items are identified by parm, using the same mapping as for grids. The zero-filter
        /// item is identified by id and is pressed only when the table's query is a TabularReport
        /// with RemoveZeros set.
        /// </summary>
        private bool GetTableRibbonButtonState(string id, string parm)
        {
            Table tbl;
            if (!WorkbookSet.ActiveSheet.TryGetTable(WorkbookSet.ActiveCell.Location, out tbl))
                return false;

            switch (parm)
            {
                case "D_S":
                    return tbl.Report.DrillMode == DrillModes.Expand;
                case "D_A":
                    if (tbl.Report.DrillMode == DrillModes.Asymmetric)
                        return !tbl.Report.UseDrillableAttributePaths;
                    else
                        return false;
                case "D_R":
                    return tbl.Report.DrillMode == DrillModes.Replace;
                case "D_AA":
                    if (tbl.Report.DrillMode == DrillModes.Asymmetric)
                        return tbl.Report.UseDrillableAttributePaths;
                    else
                        return false;
                default:
                    if (id == "tblmnuFilterZeros")
                    {
                        var tabular = tbl.Query as TabularReport;

                        if (tabular != null)
                            return tabular.RemoveZeros;
                        else
                            return false;
                    }
                    return false;
            }
        }

        /// <summary>
        /// Controls other than small multiple charts get an empty string.
        /// </summary>
        internal string RibbonComboboxText(string id)
        {
            if (id.StartsWith("mnuSMC"))
            {
                return GetSmallMultipleRibbonComboboxText(id);
            }
            return "";
        }



        /// <summary>
        /// Returns the target's offset from the grid's data origin along one axis: X for columns, Y
        /// for rows. Example: a target at (8, 5) with the origin at (3, 4) gives 5 for columns and
        /// 1 for rows. A target before the origin gives a negative index.
        /// </summary>
        private int GetMemberIndex(Grid oGrid, bool blnCols, Excel.Model.Range oTarget)
        {
            System.Drawing.Point Start = oTarget.Location;
            System.Drawing.Point DataOrigin = oGrid.GetDataOrigin();

            int x = Start.X - DataOrigin.X;
            int y = Start.Y - DataOrigin.Y;

            if (blnCols)
                return x;
            else
                return y;
        }

        /// <summary>
        /// Sort, rank and filter are allowed only on cube members; any other member produces the
        /// InvalidOnXL3Calc message.
        /// </summary>
        private static bool CanApplyCubeSetFunction(MemberInfo oMember) => oMember.IsCubeMember;

        /// <summary>
        /// The sort is applied by axis, with a null sorting passed by ref for the controller to
        /// fill. The grid and its dependent reports are refreshed only when the controller reports
        /// a change.
        /// </summary>
        internal void ApplyGridAlphaSort(bool blnAsc, Excel.Model.Range oTarget)
        {
            Grid oGrid;
            Axes oAxis;
            int nIndex;
            MemberInfo oMember;

            if (GetGridMember(oTarget, out oGrid, out oAxis, out nIndex, out oMember))
            {
                if (!CanApplyCubeSetFunction(oMember))
                {
                    MessageBox.Show(TextResources.GetString("InvalidOnXL3Calc"));

                    return;
                }

                Excel.Model.Workbook wb = WorkbookSet.GetWorkbook();

                ExcelGridController controller = GetGridController(wb, oGrid);
                Sorting sorting = null;

                if (controller.ApplyGridSort(oAxis, blnAsc, ref sorting))
                {
                    wb.RefreshGrid(oGrid);
                    RefreshRequiredReports(wb);
                }
            }
        }

        /// <summary>
        /// Two target kinds are handled. A grid member is sorted by its index along the axis. If
        /// the target is not a member, a member property is sorted by dimension and property index.
        /// If the target is neither, nothing happens.
        /// </summary>
        internal void ApplyGridSort(bool blnAsc, bool blnPreserve, Excel.Model.Range oTarget)
        {
            Grid oGrid;
            Axes oDim;
            int nDimIndex;
            MemberInfo oMember;
            if (GetGridMember(oTarget, out oGrid, out oDim, out nDimIndex, out oMember))
            {
                if (!CanApplyCubeSetFunction(oMember))
                {
                    MessageBox.Show(TextResources.GetString("InvalidOnXL3Calc"));

                    return;
                }

                Excel.Model.Workbook wb = WorkbookSet.GetWorkbook();

                bool blnCol = (oDim == Axes.Columns);

                if (GetGridController(wb, oGrid).ApplyGridSort(GetMemberIndex(oGrid, blnCol, oTarget), blnCol, blnAsc, blnPreserve))
                {
                    wb.RefreshGrid(oGrid);
                    RefreshRequiredReports(wb);
                }
            }
            else if (GetGridMemberProperty(oTarget, out oGrid, out oDim, out nDimIndex, out int nPropIndex))
            {
                // The property path skips the cube member check and uses the dimension and
                // property indexes that GetGridMemberProperty returned.
                Excel.Model.Workbook wb = WorkbookSet.GetWorkbook();

                bool blnCol = (oDim == Axes.Columns);

                if (GetGridController(wb, oGrid).ApplyGridSort(nDimIndex, nPropIndex, blnCol, blnAsc, blnPreserve))
                {
                    wb.RefreshGrid(oGrid);
                    RefreshRequiredReports(wb);
                }
            }
        }

        /// <summary>
        /// A supplied nCount is used directly. Without one, the rank dialog asks for the count, and
        /// cancelling leaves the grid unchanged. The axis comes from the dimension's owning axis,
        /// and the member index is taken along that axis.
        /// </summary>
        internal void ApplyGridRank(bool blnTop, int? nCount, Excel.Model.Range oTarget)
        {
            Grid oGrid;
            Dimension oDim;
            MemberInfo oMember;
            if (GetDimensionMember(oTarget, out oGrid, out oDim, out oMember))
            {
                if (!CanApplyCubeSetFunction(oMember))
                {
                    MessageBox.Show(TextResources.GetString("InvalidOnXL3Calc"));

                    return;
                }

                int nRank = 10;

                if (nCount.HasValue)
                {
                    nRank = nCount.Value;
                }
                else
                {
                    using (ApplyRankForm frm = new ApplyRankForm())
                    {
                        if (frm.ShowDialog() == DialogResult.Cancel)
                            return;

                        nRank = (int)frm.Value;
                    }
                }

                Excel.Model.Workbook wb = WorkbookSet.GetWorkbook();
                bool blnCol = (oDim.Dimensions.Axis.ID == Axes.Columns);

                if (GetGridController(wb, oGrid).ApplyGridRank(GetMemberIndex(oGrid, blnCol, oTarget), blnCol, blnTop, nRank))
                {
                    wb.RefreshGrid(oGrid);
                    RefreshRequiredReports(wb);
                }
            }
        }


        /// <summary>
        /// An empty expression means the user is asked for the filter, either through the Vue
        /// dialog or the WinForms form. When an expression is passed in, it is applied directly
        /// without any dialog.
        /// </summary>
        internal void ApplyGridFilter(string strExpression, double dblValue, Excel.Model.Range oTarget)
        {
            Dimension oDim;
            Grid oGrid;
            MemberInfo oMember;
            if (GetDimensionMember(oTarget, out oGrid, out oDim, out oMember))
            {
                if (!CanApplyCubeSetFunction(oMember))
                {
                    MessageBox.Show(TextResources.GetString("InvalidOnXL3Calc"));

                    return;
                }

                Excel.Model.Workbook wb = WorkbookSet.GetWorkbook();
                bool blnCol = (oDim.Dimensions.Axis.ID == Axes.Columns);

                var controller = GetGridController(wb, oGrid);

                if (string.IsNullOrEmpty(strExpression))
                {
                    // If the Vue dialog is not confirmed, execution falls through with the
                    // expression still empty, and the final check skips the apply.
                    if (UseVueUI)
                    {
                        Filter filter = new Filter();

                        if (FormExtensions.ShowDialog<IApplyFilterForm>(
                            (f) =>
                            {
                                f.Init(oDim, oGrid.Report);

                            }, (f) =>
                            {
                                filter = f.Filter;
                            }) == true)
                        {
                            strExpression = Filter.GetOperation(filter.FilterOperation.Value);
                            dblValue = filter.Value.Value;
                            // The Vue path applies the whole Filter object rather than an operator
                            // and value pair.
                            if (controller.ApplyGridFilter(GetMemberIndex(oGrid, blnCol, oTarget), blnCol, filter))
                            {
                                wb.RefreshGrid(oGrid);
                                RefreshRequiredReports(wb);
                            }

                            // Returning here stops the operator-based apply below from running a
                            // second time.
                            return;
                        }
                    }
                    else
                    {
                        // Cancelling the form returns before anything is applied; otherwise its
                        // expression and value feed the operator-based apply below.
                        using (ApplyFilterForm frm = new ApplyFilterForm())
                        {
                            if (frm.ShowDialog() == DialogResult.Cancel)
                                return;

                            strExpression = frm.Expression;
                            dblValue = frm.Value;
                        }
                    }
                }

                // Null or empty is checked before conversion; an unrecognised operator string makes
                // GetOperator throw.
                if (!string.IsNullOrEmpty(strExpression) && controller.ApplyGridFilter(GetMemberIndex(oGrid, blnCol, oTarget), blnCol, GetOperator(strExpression), dblValue))
                {
                    wb.RefreshGrid(oGrid);
                    RefreshRequiredReports(wb);
                }
            }
        }

        /// <summary>
        /// Maps exactly six symbols to comparison operators, with &lt;&gt; meaning not equal.
        /// Matching is exact, so surrounding spaces or any other text reach the throw.
        /// </summary>
        private static ComparisonOperators GetOperator(string op)
        {
            switch (op)
            {
                case "=": return ComparisonOperators.EqualTo;
                case "<": return ComparisonOperators.LessThan;
                case "<=": return ComparisonOperators.LessThanOrEqualTo;
                case ">": return ComparisonOperators.GreaterThan;
                case ">=": return ComparisonOperators.GreaterThanOrEqualTo;
                case "<>": return ComparisonOperators.NotEqualTo;
            }
            throw new ArgumentException("ComparisonOperators GetOperator");
        }
    }
}
