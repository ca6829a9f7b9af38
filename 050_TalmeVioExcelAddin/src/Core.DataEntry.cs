/*
 * Handles Excel selection changes, the data-entry commands and the small multiple chart ribbon
 * callbacks for the add-in core. On each selection change it records the selected values for
 * writeback and refreshes the task panes and ribbons. It then shows, positions or hides a dropdown
 * control over table cells that accept data entry. The insert, delete, discard and save commands
 * go through table and grid controllers, then refresh the grids, tables and reports they touched.
 * The small multiple callbacks read and write formatting on the chart held in
 * _selectedSmallMultipleChart and re-render it through SmallMultipleRibbonPropChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Controller;
using TalmeVio.Core.Interop;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls.Excel;
using TalmeVio.Excel.UserInterface.Controls.TaskPanes;
using TalmeVio.Excel.UserInterface.Wpf.Controls.Excel;
using TalmeVio.Model;
using TalmeVio.Model.Freestyle;
using TalmeVio.Resources;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using DoFormatting = TalmeVio.Model.CellFormat.DoFormatting;
using Grid = TalmeVio.Model.Grid;
using Range = TalmeVio.Model.Range;
using Table = TalmeVio.Model.Table;
using ExcelResizeableControl = TalmeVio.Excel.UserInterface.Controls.Excel.ExcelResizeableControl;

namespace TalmeVio.Excel.Addin
{
/// <summary>
/// Control core TalmeVio functionality
/// </summary>
public partial class Core : IDisposable, IClearDataEngineCacheProvider, IConnectionCallbacks
{
    /// <summary>
    /// Read on every selection change to decide whether the small multiple ribbon must be refreshed
    /// as well.
    /// </summary>
    public bool IsSmallMultipleRibbonVisible { get; internal set; }

    /// <summary>
    /// Finds freestyle reports on the sheet whose ranges include a non-null range that is no longer
    /// valid, asks the user, and drops them from the sheet's list. If the user answers No, it
    /// undoes the last Excel action and rebuilds each report. The out flag tells the caller whether
    /// that undo was attempted.
    /// </summary>
    private void CheckForDeletedFreestyles(TalmeVio.Excel.Model.Range targetRange, out bool undoAndRestore)
    {
        // This is a deferred query over the same list that RemoveAll later changes, so Count,
        // Contains and the copy below each re-run it against the list's current contents.
        IEnumerable<FreestyleReport> invalidReports = ((IEnumerable<FreestyleReport>)targetRange.Worksheet.FreestyleReports).Where(f => ((IEnumerable<Range>)f.Ranges).Any(r => r != null && !r.IsValid));
        undoAndRestore = false;
        var reportsToRestore = new List<FreestyleReport>();
        if (invalidReports.Count() > 0)
        {
            // Answering No means the deletion was unwanted, so the reports are queued for undo and
            // rebuild.
            if (TalmeVio.Excel.UserInterface.MessageBox.Show(TextResources.GetString("deleteFreeformPrompt"), "Freeform deleted", System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.No)
            {
                undoAndRestore = true;
                // The reports are copied into a list before RemoveAll runs; after removal the
                // deferred query would find nothing, so the copy is what keeps them for the
                // rebuild.
                reportsToRestore.AddRange(invalidReports);
            }
            // The reports are removed whatever the answer; on No they are rebuilt below from the
            // copies.
            targetRange.Worksheet.FreestyleReports.RemoveAll(f => invalidReports.Contains(f));
        }

        if (undoAndRestore)
        {
            try
            {
                //We do this after the re-calc as just re-calcing causes some range issues if the settings are not to allow logos to overlap
                using (var hideUpdate = new ExcelHideUpdate(this.Application, SuspendItems.ScreenUpdating))
                {
                    using (ExcelSafeLocale.BeginSafeLocale())
                    {
                        using (new ExcelPreserveSelection(this.Application))
                        {
                            // Reverting the user's last action brings back the deleted cells
                            // before the reports are rebuilt on top of them.
                            this.Application.Undo();

                            //Now restore the reports
                            foreach (var report in reportsToRestore)
                            {
                                // Each report is rebuilt at the cell address stored in its
                                // Position, using its own connection.
                                FreestyleRefresh(true, false, targetRange.Worksheet.Cells[report.Position], null, report.Connection, null, false, null, null);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is only logged, and undoAndRestore still reads true for the caller.
                _logger.Error(ex, "Undo freestyle deletion failed");
            }
        }
    }

    /// <summary>
    /// Entry point for an Excel selection change. The order matters: focus and saving state are
    /// reset, the value snapshot is taken, then panes and ribbons are updated, and finally the
    /// active cell drives the grid, data-entry and viewport updates.
    /// </summary>
    internal void SheetSelectionChange(Microsoft.Office.Interop.Excel.Range Target)
    {
        // When events are switched off, selection changes made by the code itself do no pane,
        // ribbon or dropdown work.
        if (!Application.EnableEvents)
        {
            return;
        }

        // After a click in a task pane, focus is handed back to the Excel main window once, and
        // then the flag is cleared.
        if (HasTaskPaneBeenClicked)
        {
            try
            {
                DllImports.SetFocus(new IntPtr(Application.Hwnd));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not focus Excel");
            }
            HasTaskPaneBeenClicked = false;
        }
        WorkbookSet.IsSaving = false;
        var selection = WorkbookSet.CreateRange(Target);
        var workbook = selection.Worksheet.Workbook;
        try
        {
            // The value snapshot is kept only when writeback is on and the selection is strictly
            // smaller than MaxWritebackCellCount. A selection exactly at the limit stores null.
            if (workbook.FormulaOptions.EnabledWriteback && selection.Count < MaxWritebackCellCount)
            {
                workbook.SelectionValueArray = selection.ValueArray;
            }
            else
            {
                workbook.SelectionValueArray = null;
            }
        }
        catch
        {
            // Any failure while reading the values also leaves no snapshot.
            workbook.SelectionValueArray = null;
        }

        UpdateTaskPaneIfVisible();
        RefreshWritebackTaskpane();
        UpdateSMCFormattingPaneIfVisible();
        Menus.UpdateRibbon(false);

        //If the pane has changed then we want to get out of designmode
        SetAllSmallMultipleDesignMode(false);

        if (IsSmallMultipleRibbonVisible)
        {
            Menus.UpdateSmallMultipleRibbon();
        }
        // These three calls use the active cell, not the whole selection.
        UpdateGridsForSelectedCell(WorkbookSet.ActiveCell);
        UpdateForDataEntry(WorkbookSet.ActiveCell);
        ShowViewportPopup(WorkbookSet.ActiveCell);
    }

    /// <summary>
    /// Shows the shared dropdown control for a table cell that has a None or List restriction and
    /// hides it everywhere else. It returns without touching the control when the cell is null or
    /// the workbook has data entry disabled.
    /// </summary>
    private void UpdateForDataEntry(TalmeVio.Excel.Model.Range cell)
    {
        if (cell == null)
        {
            return;
        }

        if (!cell.Worksheet.Workbook.DataEntryOptions.EnableDataEntry)
        {
            return;
        }

        var activeGrid = GetActiveGrid(cell);
        var activeTable = GetActiveTable(cell);

        var worksheet = cell.Worksheet;

        //We accept a PasteSpecial Values on WPF container so may need to cover other types of container here...
        // Note IExcelWPFContainer only accepts Shapes
        var contained = worksheet.DataEntryControl as IExcelWPFContainer;

        // isDropdown stays false unless a table cell is set up below. The last step sets the
        // control's visibility from it, so moving to any other cell hides a control left over from
        // an earlier cell.
        var isDropdown = false;
        // A grid with writeback enabled only activates the data-entry tab; only tables get the
        // dropdown.
        if (cell.Worksheet.Workbook.DataEntryOptions.EnableDataEntry &&
            (((activeGrid != null) && activeGrid.WritebackOptions?.AllowWriteback == true) ||
            (activeTable?.EnableDataEntry == true)))
        {
            //In Core - Shapes added at the moment but may have to support Active X
            if (activeTable != null)
            {
                // Cells outside the table's data area get no dropdown.
                if (activeTable.DataArea.Contains(cell.Location))
                {
                    var tableController = new TableDataEntryController(activeTable, (TalmeVio.Data.DataEngine)WorkbookSet.DataEngine, cell.Worksheet);
                    // SetupPicklist returns the column options for this cell, or null; a null
                    // result, or any restriction other than None or List, leaves the control
                    // hidden.
                    TableDataEntryColumnOptions columnOptions = tableController.SetupPicklist(cell);
                    if ((columnOptions != null &&
                        columnOptions.RestrictionType == TableDataEntryColumnOptions.TableDataEntryRestrictionType.None) ||
                        (columnOptions != null &&
                        columnOptions.RestrictionType == TableDataEntryColumnOptions.TableDataEntryRestrictionType.List))
                    {
                        //Create the dropdown if it doesnt exist
                        if (contained == null)
                        {
                            contained = (IExcelWPFContainer)ExcelResizeableControl.InsertWpf(ServiceProvider.Current.GetInstance<IDataEntryControl>());
                            contained.Shape.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                            contained.SetObjects(this.WorkbookSet, cell.Worksheet.Workbook);
                            worksheet.DataEntryControl = contained;
                            contained.Shape.Placement = Microsoft.Office.Interop.Excel.XlPlacement.xlMove;
                            cell.Activate();
                        }

                        IDataEntryControl dec = contained.ContainedControl as IDataEntryControl;

                        DimensionSlicerViewModel sViewModel = null;

                        // With no restriction the control is a narrow button at the cell's right
                        // edge. For a cell at Left 100, Width 60, Top 20, Height 15, the button
                        // gets Top 22, Height 11, Width 11 and Left 100+60-11-1 = 148.
                        if (columnOptions.RestrictionType == TableDataEntryColumnOptions.TableDataEntryRestrictionType.None)
                        {
                            contained.Shape.Top = cell.Top + 2f;
                            contained.Shape.Width = 11;
                            contained.Shape.Height = cell.Height - 4f;
                            contained.Shape.Left = (cell.Left + cell.Width) - contained.Shape.Width - 1f;
                        }
                        else
                        {
                            // A List restriction covers the whole cell with the slicer dropdown.
                            contained.Shape.Top = cell.Top;
                            contained.Shape.Width = cell.Width;
                            contained.Shape.Height = cell.Height;
                            contained.Shape.Left = cell.Left;
                            // The slicer view model is built and refreshed once, then stored in
                            // the column options' SlicerCache, so later selections of the same
                            // column reuse it.
                            if (columnOptions.SlicerCache == null)
                            {
                                var appContext = ServiceProvider.Current.GetInstance<ApplicationContext>();

                                sViewModel = new DimensionSlicerViewModel(appContext, columnOptions.Slicer);
                                sViewModel.RefreshSlicer(forceRefresh: false);
                                columnOptions.SlicerCache = sViewModel;
                            }
                            else
                            {
                                sViewModel = columnOptions.SlicerCache as DimensionSlicerViewModel;
                            }

                            // Always reset the slicer, seemed to be set to what we expected the first time this sequence was called, but then cache remembered the settings.
                            sViewModel.Slicer.ClearMembersSelected();

                            // Select the  selected members (this.Members)
                            sViewModel.SetupSelectedMembers(isOperational: false); ;

                            //Set any special behaviours, I.E. Override the caption text
                            sViewModel.OverrideSelectedCaptions = cell.Value?.ToString();
                        }

                        isDropdown = true;

                        // The control receives the controller, the options, the cell and the
                        // slicer model; the slicer model is null in the None case.
                        dec.SetContext(tableController, columnOptions, cell, sViewModel);
                    }
                }
            }

            // The data-entry tab is activated for any writeback grid or data-entry table, even
            // when no dropdown is shown.
            Menus.ActivateDataEntryTab();
        }

        if (contained != null)
        {
            contained.Shape.Visible = isDropdown ? Microsoft.Office.Core.MsoTriState.msoTrue : Microsoft.Office.Core.MsoTriState.msoFalse;
        }
    }

    /// <summary>
    /// Adds a row only when the active cell lies in a table. The controller's HandleAddRow returns
    /// the cell to move to, and that cell is activated. The ribbon is invalidated in every case so
    /// its button states update.
    /// </summary>
    internal void DataEntryInsert()
    {
        var activeCell = WorkbookSet.ActiveCell;

        Table activeTable = GetActiveTable(activeCell);

        if (activeTable != null)
        {
            var tableController = new TableDataEntryController(activeTable, (TalmeVio.Data.DataEngine)WorkbookSet.DataEngine, activeCell.Worksheet);

            //Add new row
            activeCell = (TalmeVio.Excel.Model.Range)tableController.HandleAddRow();

            activeCell.Activate();
        }
        Menus.InvalidateDataEntryRibbon();
    }

    /// <summary>
    /// Deletes table rows for the current Excel selection. The cast yields null when the selection
    /// is not a cell range, for example a shape, and then only the ribbon is invalidated.
    /// </summary>
    internal void DataEntryDelete()
    {
        var workbook = WorkbookSet.GetWorkbook();

        var currentCell = this.WorkbookSet.Application.Selection as Microsoft.Office.Interop.Excel.Range;

        if (currentCell != null)
        {
            var selectedRange = Model.Range.CreateRange(workbook, currentCell);

            var activeTable = GetActiveTable(selectedRange);
            if (activeTable != null)
            {
                var tableController = new TableDataEntryController(activeTable, (TalmeVio.Data.DataEngine)WorkbookSet.DataEngine, selectedRange.Worksheet);

                // Intersecting with the used range means a whole-column selection only visits
                // cells that hold content. HandleDeleteRow is called once for each cell, not once
                // for each row.
                foreach (var cell in selectedRange.Intersect(workbook.ActiveWorksheet.UsedRange))
                {
                    tableController.HandleDeleteRow(cell);
                }
            }
        }

        Menus.InvalidateDataEntryRibbon();
    }

    /// <summary>
    /// Throws away unsaved edits on every worksheet. For each grid, both its offline writes and its
    /// written-cell markers are cleared before the grid is refreshed. Each table's pending changes
    /// are cleared before the table is reloaded. Reports are refreshed once at the end, and only if
    /// something was discarded.
    /// </summary>
    internal void DataEntryDiscard()
    {
        var workbook = WorkbookSet.GetWorkbook();

        bool refreshReports = false;

        foreach (TalmeVio.Model.Worksheet worksheet in workbook.Worksheets)
        {
            foreach (TalmeVio.Model.Grid grid in worksheet.Grids)
            {
                if (grid.OfflineWrites.Any())
                {
                    grid.OfflineWrites.Clear();
                    grid.WrittenCells.Clear();
                    // The last argument is true only for grids whose writeback refresh type is
                    // Refresh.
                    this.RefreshGrid(worksheet, grid, grid.WritebackRefreshType == Grid.WritebackRefreshTypes.Refresh);
                    refreshReports = true;
                }
            }

            foreach (TalmeVio.Model.Table table in worksheet.Tables)
            {
                if (table.DataEntryOptions.PendingChanges.Any())
                {
                    table.DataEntryOptions.PendingChanges.Clear();
                    this.RefreshTable(workbook, table);
                    refreshReports = true;
                }
            }
        }

        Menus.InvalidateDataEntryRibbon();

        if (refreshReports)
        {
            this.RefreshRequiredReports(workbook);
        }
    }

    /// <summary>
    /// Commits all pending offline grid writes and table changes in the workbook. The steps run in
    /// this order: validation, the before-save hook, commits for each sheet, the after-save hook,
    /// grid refreshes, and finally report refreshes.
    /// </summary>
    internal void DataEntrySave()
    {
        var workbook = WorkbookSet.GetWorkbook();

        var  workbookController = new WorkbookDataEntryController(workbook);

        var invalidMessages = new List<string>();
        var wbIsValid = workbookController.IsWorkbookValid(invalidMessages);
        // Validation has three outcomes. A null result is a warning the user may accept or cancel;
        // closing the box without an answer counts as cancel. False shows the messages and stops.
        // True goes straight on.
        if (!wbIsValid.HasValue)
        {
            if(!FormExtensions.MessageBox(invalidMessages.Join(Environment.NewLine), warn: true).GetValueOrDefault())
            {
                return;
            }
        }
        else if(!wbIsValid.Value)
        {
            FormExtensions.MessageBox(invalidMessages.Join(Environment.NewLine), warn: false);
            return;
        }

        bool refreshReports = false;

        // The before-save and after-save hooks return true when a recalculation is needed around
        // the commits.
        if(workbookController.OnBeforeSave())
        {
            this.Calculate();
        }

        var gridsToRefresh = new List<Grid>();
        foreach (TalmeVio.Model.Worksheet worksheet in workbook.Worksheets)
        {
            // Only grids that allow writeback in Offline entry mode hold writes to commit here.
            foreach (TalmeVio.Model.Grid grid in worksheet.Grids.Where(g => g.WritebackOptions.AllowWriteback && g.WritebackOptions.EntryMode == WritebackEntryMode.Offline))
            {
                GridController gridController = new ExcelGridController(WorkbookSet.DataEngine, workbook, grid);

                if (gridController.CommitWrites())
                {
                    // Grids whose refresh type is Nothing are committed but not refreshed. The
                    // others are refreshed only after the after-save hook and its optional
                    // recalculation.
                    if (grid.WritebackRefreshType != Grid.WritebackRefreshTypes.Nothing)
                    {
                        //Total Grids need to refresh their calcs because the calc has actually changed
                        gridsToRefresh.Add(grid);

                        refreshReports = true;
                    }
                }
            }

            // Table errors are collected for each worksheet and shown in one message box per
            // worksheet that had failures.
            var errorMessages = new List<string>();
            foreach (TalmeVio.Model.Table table in worksheet.Tables)
            {
                if (table.EnableDataEntry && table.DataEntryOptions.PendingChanges.Any())
                {
                    var tableController = new TableDataEntryController(table, (TalmeVio.Data.DataEngine)WorkbookSet.DataEngine, worksheet);
                    // A table is reloaded only when its commit succeeds.
                    if (tableController.CommitChanges(errorMessages))
                    {
                        this.RefreshTable(workbook, table);
                        refreshReports = true;
                    }
                }
            }

            if(errorMessages.Any())
            {
                FormExtensions.MessageBox(errorMessages.Join(Environment.NewLine));
            }
        }

        if(workbookController.OnAfterSave())
        {
            this.Calculate();
        }

        if (gridsToRefresh.Any())
        {
            foreach (var refreshGrid in gridsToRefresh)
            {
                this.RefreshGrid(refreshGrid.Location.Worksheet, refreshGrid, refreshGrid.WritebackRefreshType == Grid.WritebackRefreshTypes.Refresh);
            }
        }
        
        Menus.InvalidateDataEntryRibbon();

        if (refreshReports)
        {
            this.RefreshRequiredReports(workbook);
        }
    }

    /// <summary>
    /// The ribbon is visible only when the task pane exists and is shown, a new-style small
    /// multiple chart is selected, and the pane shows one of the three small multiple pane types.
    /// Calling this also sets design mode: off on every chart of the active sheet when hidden, on
    /// for the selected chart when visible. When hidden, it also closes the formatting pane if that
    /// pane is open.
    /// </summary>
    internal bool GetSmallMultipleRibbonVisible()
    {
        var isVisible = false;

        var currentPane = GetTaskPaneIfCreated();

        if (currentPane == null || !TaskPaneVisible)
        {
            isVisible = false;
        }
        else
        {
            isVisible = _selectedSmallMultipleChart != null &&
                        _selectedSmallMultipleChart.IsNewSmallMultipleChart &&
                        (currentPane.CurrentPane == ContainerPane.TaskPaneTypes.SmallMultipleChart ||
                        currentPane.CurrentPane == ContainerPane.TaskPaneTypes.SmallMultipleTableChart ||
                        currentPane.CurrentPane == ContainerPane.TaskPaneTypes.SmallMultipleFormatting);
        }

        if (!isVisible)
        {
            SetAllSmallMultipleDesignMode(false);
        }
        else
        {
            var designingElement = _selectedSmallMultipleChart as INewSmallMultipleChart;
            if (designingElement != null)
            {
                designingElement.IsDesignMode = isVisible;
            }
        }

        if (!isVisible && this.IsPaneVisible<WPFTaskPane>(TalmeVio.Excel.Addin.Advanced.TaskPanes.TaskPaneFactory.SMCFormattingPane))
        {
            ToggleSMCFormattingTaskPane();
        }

        return isVisible;
    }

    /// <summary>
    /// Switches design mode on every small multiple OLE object of the active sheet that supports
    /// the new chart interface. It does nothing when there is no active sheet.
    /// </summary>
    internal void SetAllSmallMultipleDesignMode(bool isDesignMode)
    {
        if (this.WorkbookSet.ActiveSheet == null)
        {
            return;
        }

        var worksheet = this.WorkbookSet.ActiveSheet as TalmeVio.Excel.Model.Worksheet;
        //This should prevent some of the unnecessary calls to net.dll causing Excel to crash
        if (!worksheet.IsDashboard && worksheet.SmallMultipleCharts.Count == 0)
        {
            return;
        }


        foreach (var sm in worksheet.GetOleObjects<ISmallMultipleChart>())
        { 
            var designingElement = sm as INewSmallMultipleChart;
            if (designingElement != null)
            {
                designingElement.IsDesignMode = isDesignMode;
            }
        }
    }

    /// <summary>
    /// Enable state for a ribbon control id. Every id returns false when no new-style chart is
    /// selected, and unknown ids return false. Undo and Redo follow the chart's format history, and
    /// the semantic axis button applies only to x0axis.
    /// </summary>
    internal bool GetSmallMultipleButtonEnabled(string id)
    {
        var designingElement = _selectedSmallMultipleChart as INewSmallMultipleChart;
        if (designingElement != null)
        {
            if (id == "mnuSMCUndo")
            {
                return designingElement.Formats.CanUndo();
            }
            else if (id == "mnuSMCRedo")
            {
                return designingElement.Formats.CanRedo();
            }
            else if (id == "mnuSMCFormattingPane")
            {
                return true;
            }
            else if (id == "mnuSMCSemanticAxis")
            {
                return designingElement.SelectedDesignElement == "x0axis";
            }
        }
        return false;
    }

    /// <summary>
    /// Pressed state of the toggle buttons; a format counts as pressed only when it is
    /// DoFormatting.On. The formatting pane button mirrors whether that pane is open.
    /// </summary>
    private bool GetSmallMultipleRibbonButtonState(string id)
    {
        var smChart = _selectedSmallMultipleChart?.Chart;

        var designingElement = _selectedSmallMultipleChart as INewSmallMultipleChart;
        if (designingElement != null)
        {
            if (id == "mnuSMCBold")
            {
                return designingElement.Formats.Bold == DoFormatting.On;
            }
            else if (id == "mnuSMCItalic")
            {
                return designingElement.Formats.Italic == DoFormatting.On;
            }
            else if (id == "mnuSMCUnderline")
            {
                return designingElement.Formats.Underline == DoFormatting.On;
            }
            else if (id == "mnuSMCFormattingPane")
            {
                return this.IsPaneVisible<WPFTaskPane>(TalmeVio.Excel.Addin.Advanced.TaskPanes.TaskPaneFactory.SMCFormattingPane);
            }
        }
        return false;
    }

    /// <summary>
    /// Text shown in a ribbon combobox. Orientation ids carry the angle with "-" spelled as
    /// "minus", so -45 shows as "orientationminus45". With no chart selected, the element and
    /// orientation boxes default to "chartarea" and "orientation0"; any other id gives an empty
    /// string.
    /// </summary>
    private string GetSmallMultipleRibbonComboboxText(string id)
    {
        var designingElement = _selectedSmallMultipleChart as INewSmallMultipleChart;
        if (designingElement != null)
        {
            if (id == "mnuSMCFontFamily")
            {
                return designingElement.Formats.FontFamily;
            }
            else if (id == "mnuSMCFontSize")
            {
                return designingElement.Formats.FontSize.ToString();
            }
            else if (id == "mnuSMCElementSelect")
            {
                return designingElement.SelectedDesignElement;
            }
            else if (id == "mnuSMCOrientation")
            {
                return "orientation" + designingElement.Formats.Orientation.ToString().Replace("-", "minus");
            }
        }
        else
        {
            if (id == "mnuSMCElementSelect")
            {
                return "chartarea";
            }
            else if (id == "mnuSMCOrientation")
            {
                return "orientation0";
            }
        }

        return "";
    }
    /// <summary>
    /// Toggle callback. It acts only when the selected chart wraps a Model.SmallMultipleChart. For
    /// the formatting pane, changed takes the pane's visibility after the toggle, so the chart is
    /// re-rendered only when the pane opens.
    /// </summary>
    private void SetSmallMultipleRibbonButtonState(string strID, bool pressed)
    {
        var smChart = _selectedSmallMultipleChart?.Chart as Model.SmallMultipleChart;
        var designingElement = _selectedSmallMultipleChart as INewSmallMultipleChart;

        if (smChart != null)
        {
            bool changed = false;
            if (strID == "mnuSMCBold")
            {
                designingElement.Formats.Bold = pressed ? DoFormatting.On : DoFormatting.Off;
                changed = true;
            }
            if (strID == "mnuSMCItalic")
            {
                designingElement.Formats.Italic = pressed ? DoFormatting.On : DoFormatting.Off;
                changed = true;
            }
            if (strID == "mnuSMCUnderline")
            {
                designingElement.Formats.Underline = pressed ? DoFormatting.On : DoFormatting.Off;
                changed = true;
            }
            if (strID == "mnuSMCFormattingPane")
            {
                ToggleSMCFormattingTaskPane();
                changed = this.IsPaneVisible<WPFTaskPane>(TalmeVio.Excel.Addin.Advanced.TaskPanes.TaskPaneFactory.SMCFormattingPane);
            }

            if (changed)
            {
                SmallMultipleRibbonPropChanged(_selectedSmallMultipleChart);
            }
        }
    }

    /// <summary>
    /// Combobox callback. Font size and orientation values must be integer text for int.Parse.
    /// Choosing an element does not re-render the chart; it refreshes the ribbon instead, because
    /// the selected element decides which controls apply.
    /// </summary>
    private void SetSmallMultipleRibbonCombo(string strId, string value)
    {
        var designingElement = _selectedSmallMultipleChart as INewSmallMultipleChart;

        bool changed = false;
        if (designingElement != null)
        {
            if (strId == "mnuSMCFontFamily")
            {
                designingElement.Formats.FontFamily = value;
                changed = true;
            }
            if (strId == "mnuSMCFontSize")
            {
                designingElement.Formats.FontSize = int.Parse(value);
                changed = true;
            }
            if (strId == "mnuSMCElementSelect")
            {
                designingElement.SelectedDesignElement = value;
                Menus.UpdateSmallMultipleRibbon();
            }
            if (strId == "mnuSMCOrientation")
            {
                // This decodes the id format used by GetSmallMultipleRibbonComboboxText:
                // "orientationminus45" becomes "minus45", then "-45", then -45.
                designingElement.Formats.Orientation = int.Parse(value.Replace("orientation", "").Replace("minus", "-"));
                // Whenever an orientation is set while x0axis is selected, X-axis label auto
                // layout is switched off.
                if (designingElement.SelectedDesignElement == "x0axis")
                {
                    ((designingElement).Chart as TalmeVio.Model.SmallMultipleChart).Template.ChartArea.AxisX.LabelStyle.AutoLayout = false;
                }
                changed = true;
            }
            if (changed)
            {
                SmallMultipleRibbonPropChanged(_selectedSmallMultipleChart);
            }
        }
    }

    /// <summary>
    /// Every ribbon-driven formatting change re-renders the chart through this single call.
    /// </summary>
    private static void SmallMultipleRibbonPropChanged(ISmallMultipleChart smc)
    {
        smc.RefreshChart(false, false, true, true);
    }

    /// <summary>
    /// Seeds the colour picker with the current colour for the control id and writes back the
    /// chosen colour only when the dialog is confirmed. A cancel returns without re-rendering. An
    /// unknown id leaves Color.Empty in the picker, writes nothing and still re-renders.
    /// </summary>
    private void SetSmallMultipleRibbonColor(string ctrlId)
    {
        System.Drawing.Color colorid = System.Drawing.Color.Empty;
        var designingElement = _selectedSmallMultipleChart as INewSmallMultipleChart;
        switch (ctrlId)
        {
            case "mnuSMCColorFont":
                colorid = designingElement.Formats.FontColor;
                break;

            case "mnuSMCColorChartBack":
                colorid = designingElement.Formats.ChartColor;
                break;

            case "mnuSMCColorChartAreaBack":
                colorid = designingElement.Formats.ChartAreaColor;
                break;

            case "mnuSMCColorAxis":
                colorid = designingElement.Formats.AxisColor;
                break;

            case "mnuSMCColorGridline":
                colorid = designingElement.Formats.GridlineColor;
                break;

            case "mnuSMCColorBorder":
                colorid = designingElement.Formats.BorderColor;
                break;
        }


        System.Drawing.Color selectedColor = System.Drawing.Color.Empty;
        if (!FormExtensions.ShowDialog<IColourPickerWithModes>(f =>
        {
            f.SelectedColour = colorid;
        },
                f =>
                {
                    selectedColor = f.SelectedColour;
                }).GetValueOrDefault())
        {
            return;
        }

        switch (ctrlId)
        {
            case "mnuSMCColorFont":
                designingElement.Formats.FontColor = selectedColor;
                break;

            case "mnuSMCColorChartBack":
                designingElement.Formats.ChartColor = selectedColor;
                break;

            case "mnuSMCColorChartAreaBack":
                designingElement.Formats.ChartAreaColor = selectedColor;
                break;

            case "mnuSMCColorAxis":
                designingElement.Formats.AxisColor = selectedColor;
                break;

            case "mnuSMCColorGridline":
                designingElement.Formats.GridlineColor = selectedColor;
                break;

            case "mnuSMCColorBorder":
                designingElement.Formats.BorderColor = selectedColor;
                break;
        }

        SmallMultipleRibbonPropChanged(_selectedSmallMultipleChart);
    }

    /// <summary>
    /// Opens the palette editor on a copy of the current palette. The palette is replaced only when
    /// the editor is confirmed, but the chart is re-rendered either way.
    /// </summary>
    private void SetSmallMultipleRibbonCustomPalette()
    {
        var designingElement = _selectedSmallMultipleChart as INewSmallMultipleChart;

        var colours = new List<System.Drawing.Color>();
        colours.AddRange(designingElement.Formats.ColorPalette);

        if (FormExtensions.ShowDialog<IColourListEditor>(f =>
        {
            f.SetContext(colours, null);
        },
        f =>
        {
            colours = f.Colours;
        }).GetValueOrDefault())
        {
            designingElement.Formats.ColorPalette = colours;
        }

        SmallMultipleRibbonPropChanged(_selectedSmallMultipleChart);
    }

    /// <summary>
    /// The axis group is visible only while x0axis, y0axis or y1axis is the selected element.
    /// </summary>
    public bool GetSmallMultipleRibbonGroupVisible(string ctrlId)
    {
        //Ribbon is for specific axis so hide the control when we select the main chart area
        var designingElement = _selectedSmallMultipleChart as INewSmallMultipleChart;
        if (designingElement != null)
        {
            if (ctrlId == "TalmeVio.Ribbon.SMC.Axis")
            {
                return designingElement.SelectedDesignElement != null && (designingElement.SelectedDesignElement == "x0axis" || designingElement.SelectedDesignElement == "y0axis" || designingElement.SelectedDesignElement == "y1axis");
            }
        }
        return false;
    }

    /// <summary>
    /// The semantic axis item is visible only for x0axis, which matches its enable state in
    /// GetSmallMultipleButtonEnabled.
    /// </summary>
    public bool GetSmallMultipleRibbonItemVisible(string ctrlId)
    {
        //Ribbon is for specific axis so hide the control when we select the main chart area
        var designingElement = _selectedSmallMultipleChart as INewSmallMultipleChart;
        if (designingElement != null)
        {
            if (ctrlId == "mnuSMCSemanticAxis")
            {
                return designingElement.SelectedDesignElement == "x0axis";
            }
        }
        return false;
    }
}    
}
