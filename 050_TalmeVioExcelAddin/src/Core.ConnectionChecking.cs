using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Model;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Extensions;
using TalmeVio.Resources;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Model.DataModel;
using TalmeVio.Data.Access;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Excel.Publication;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Model.Extensions;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.UserInterface.Serialisers;
using TalmeVio.Excel.UserInterface.Wpf.Controls.Excel;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.Data.CubeBuilder;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Data.Client;
using TalmeVio.SpreadsheetFunctions.Client;
using TalmeVio.View.DataView;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using Axes = TalmeVio.Data.ReportDefinition.Axes;

namespace TalmeVio.Excel.Addin
{
    public partial class Core : IDisposable, IClearDataEngineCacheProvider, TalmeVio.Excel.Model.IConnectionCallbacks
    {
        #region Connection Checking
        /// <summary>
        /// Attempt to connect to all Connections in the current workbook.  If there are any connections that fail, ask to make them unavailable.
        /// </summary>
        private WorkbookSet.ValidateConnectionsResult ValidateConnections(TalmeVio.Excel.Model.Workbook workbook, bool allowUserEditInvalidConnections, bool validateRelationalConnections)
        {
            // Invalid OLAP and relational connections are collected separately so both kinds can
            // be listed together in one prompt, and each is also flagged Unavailable as it is
            // found.
            List<Connection> invalidConnections = new List<Connection>();
            List<RelationalConnection> invalidRelationalConnections = new List<RelationalConnection>();
            const string APPDATA_MACRO = "%appdata%";

            // Check the OLAP connections
            foreach (Connection conn in workbook.Connections)
            {
                // XLC-6991: OLAP XMLA Security Token options should be saved in a new model element rather than as a server name
                // If we hace a Generic OLEDB connection that is pointing to the user's %appdata% folder, we need to check and replace in the current computer's appdata on the machine.

                if (conn.Type == ConnectionType.Excel && conn.Server.Value.StartsWith(APPDATA_MACRO, StringComparison.InvariantCultureIgnoreCase))
                {
                    // The macro is replaced case-insensitively, wherever it occurs in the server
                    // path. For example "%AppData%\x.xlsx" becomes the current user's roaming
                    // application data folder followed by "\x.xlsx".
                    conn.Server = new StringVariable(conn.Server.Value.Replace(APPDATA_MACRO, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringComparison.InvariantCultureIgnoreCase));
                    // This returns on the first rewritten connection without checking the rest.
                    // The caller is expected to act on ConnectionsUpdated, so the remaining
                    // connections are not validated in this pass.
                    return WorkbookSet.ValidateConnectionsResult.UpdatedByUser;
                }

                // NOTE: This is not a pivot type connection
                if (!conn.Type.IsPivotDefinition())
                {
                    // A single workbook connection can stand for several underlying ones. Each is
                    // probed on its own, so only the failing ones are marked unavailable.
                    foreach (Connection connection in conn.GetUnderlyingConnections())
                    {
                        // A non-empty CUBE_NAME counts as a successful probe. An empty or null
                        // value, or any exception other than the two filtered ones, falls through
                        // and marks the connection invalid.
                        try
                        {
                            // This is a connection there is a cube name supplied, this is a no-op for non-OLAP connections.
                            if (!string.IsNullOrEmpty(WorkbookSet.DataEngine.GetCubeProp(connection, "CUBE_NAME")))
                                continue;
                        }
                        catch (ConnectionException ex) when (ex.Reason == ConnectionException.Reasons.Excel)
                        {
                            // Excel-reason failures are not treated as a bad connection. They
                            // propagate to the caller and abort the whole validation.
                            throw;
                        }
                        catch (ConnectionException ex) when (ex.Reason == ConnectionException.Reasons.NotLicensed)
                        {
                            // Hitting the licence usage limit stops validation at once. The
                            // connections collected so far are not offered to the user.
                            TalmeVio.Excel.UserInterface.MessageBox.Show(TextResources.GetString("workbookHasDisabledConnections"));
                            return WorkbookSet.ValidateConnectionsResult.Fail;
                        }
                        catch
                        {
                            // we don't care what the error is, it's invalid
                        }

                        // This is reached both when the probe throws and when it returns no cube
                        // name. The Unavailable flag is set even if the user later declines the
                        // prompt.
                        invalidConnections.Add(connection);
                        connection.Unavailable = true;
                    }
                }
            }

            // Relational checks are optional. Only providers that report REL_HAS_DATABASES are
            // probed, and the rest are never marked invalid.
            if (validateRelationalConnections)
            {
                // check the relational connections
                foreach (RelationalConnection conn in workbook.RelationalConnections)
                {
                    if (WorkbookSet.DataEngine.GetProviderSupportsProp(conn, "REL_HAS_DATABASES"))
                    {
                        try
                        {
                            // Listing the databases is used purely as a connectivity probe, and
                            // the result is discarded.
                            WorkbookSet.DataEngine.GetDatabases(conn);
                        }
                        catch (ConnectionException ex) when (ex.Reason == ConnectionException.Reasons.Excel)
                        {
                            // As with the OLAP probe, Excel-reason failures escape to the caller
                            // rather than marking the connection invalid.
                            throw;
                        }
                        catch (ConnectionException ex) when (ex.Reason == ConnectionException.Reasons.NotLicensed)
                        {
                            TalmeVio.Excel.UserInterface.MessageBox.Show(TextResources.GetString("workbookHasDisabledConnections"));
                            return WorkbookSet.ValidateConnectionsResult.Fail;
                        }
                        catch
                        {
                            // Any other failure marks the relational connection invalid and
                            // unavailable.
                            invalidRelationalConnections.Add(conn);
                            conn.Unavailable = true;
                        }
                    }
                }
            }

            // work out if we have any invalid connnections and allow the user to make them unavailable

            if (invalidConnections.Count + invalidRelationalConnections.Count == 0)
                return WorkbookSet.ValidateConnectionsResult.OK;

            // Once set, this flag suppresses the prompt for every later failed validation, so the
            // user is asked at most once.
            if (_skipValidateConnectionsMessage)
            {
                return WorkbookSet.ValidateConnectionsResult.Fail;
            }

            // Try to supress the errors the best we can
            if (allowUserEditInvalidConnections)
            {
                // The prompt lists OLAP captions and relational captions in one message. Union
                // removes duplicate caption strings, so two connections with the same caption
                // appear as a single line.
                DialogResult dr =
                    TalmeVio.Excel.UserInterface.MessageBox.Show(string.Format(TextResources.GetString("unavailableConnectionsMessageFormat"),
                                                  string.Join(Environment.NewLine, invalidConnections.Select(c => ObjectDescriptionHelper.GetConnectionCaption(c, true, true)).Union(invalidRelationalConnections.Select(c => ObjectDescriptionHelper.GetConnectionCaption(c, true))).ToArray())),
                                                TextResources.GetString("unavailableConnectionsTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                if (dr == DialogResult.Yes)
                {
                    // Connections are updated before the manager dialog opens, so the dialog shows
                    // the current state of the workbook.
                    workbook.UpdateConnections(false, true);

                    // The manager is opened for metadata editing rather than picking. It does not
                    // update connections on exit, because the caller re-runs the checks after
                    // ConnectionsUpdated.
                    FormExtensions.ShowDialog<IConnectionManager, IVueConnectionManager>(UseVueUI, (IConnectionManager f) =>
                    {
                        f.PickConnection = false;
                        f.QueryType = QueryTypes.Multidimensional;
                        f.SetConnections(workbook.Connections, workbook.RelationalConnections);
                        f.UpdateConnectionsOnExit = false;
                    });

                    return WorkbookSet.ValidateConnectionsResult.UpdatedByUser;
                }
            }

            // Reached when the user declines, or when editing is not allowed. Either way the
            // warning is suppressed from now on.
            _skipValidateConnectionsMessage = true;
            return WorkbookSet.ValidateConnectionsResult.Fail;
        }
        #endregion
        #region Disable Book
        /// <summary>
        /// Disable the book and if required apply the blacklist change.
        /// 
        /// Disable Book the prevent opening the book when its not required.
        /// </summary>
        /// <param name="book">The book to disable</param>
        /// <returns>True if the user clicked Yes, false otherwise</returns>
        private bool DisableBookAfterConnectionCancel(TalmeVio.Excel.Model.Workbook book)
        {
            // Only a Yes answer blacklists the book, and it is tagged with the
            // DisableBookAfterConnectionCancel open option.
            bool retVal = false;

            if (TalmeVio.Excel.UserInterface.MessageBox.Show(TextResources.GetString("disableBookAfterConnectionCancel"), TextResources.AddinName, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
            {
                book.ExcelWorkbook.Blacklist(WorkbookSet.OpenOptions.DisableBookAfterConnectionCancel, true);
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Returns 0 when no choice is made, 1 for restore backup and 2 for clear backup. Restore
        /// takes precedence if both flags are set.
        /// </summary>
        private int GetXmlBackupAction()
        {
            int action = 0;

            FormExtensions.ShowDialog<IBackupXmlActionPicker>(null, (f) =>
            {
                if (f.RestoreBackup)
                    action = 1;
                else if (f.ClearBackup)
                    action = 2;
            });

            return action;
        }
        #endregion

        /// <summary>
        /// Runs after each sheet recalculation. A depth counter guards against re-entrant
        /// recalculations that the refresh steps below can trigger.
        /// </summary>
        internal void SheetCalculate(Microsoft.Office.Interop.Excel.Worksheet worksheet)
        {
            // While unwinding, every nested call returns at once until the outermost call clears
            // the flag in its finally block.
            if (UnwindSheetCalculateStack)
                return;

            try
            {
                // The counter is incremented inside the try, so the finally block always balances
                // it, including on the early returns below.
                SheetCalculateDepth++;

                // Going past the maximum depth starts unwinding the stack rather than recursing
                // further.
                if (SheetCalculateDepth > MaxSheetCalculateDepth)
                {
                    _logger.Warning("UnwindSheetCalculateStack begun.");
                    UnwindSheetCalculateStack = true;
                    return;
                }

                // When Excel events are disabled, this call only adjusts the depth counter.
                if (Application.EnableEvents)
                {
                    using (_logger.DebugTimer("SheetCalculate"))
                    {
                        //turn off saving functionality
                        WorkbookSet.IsSaving = false;
                        // Deleted reports are detected from the active cell, so this check is
                        // skipped when there is no active cell.
                        if (WorkbookSet.ActiveCell != null)
                        {
                            CheckForDeletedObjects(WorkbookSet.ActiveCell);
                        }

                        //if there isnt a workbook for the sheet explode
                        Model.Workbook book = WorkbookSet.GetWorkbook(worksheet);

                        // The data engine cache is cleared so that formulas re-query after
                        // authentication. The flag is then reset so the cache is cleared only once
                        // per request.
                        if (book.FormulaConnectionRequiresAuthentication)
                        {
                            // We have a formula connection that requires authentication
                            // Clear the Cache and set the flag back to false
                            ClearDataEngineCache(true);
                            book.FormulaConnectionRequiresAuthentication = false;
                        }

                        //Send the pending writebacks if we have the writeback option turned on.
                        if (book.FormulaOptions.EnabledWriteback && WorkbookSet.LicenseCheck.CanUseWriteback)
                        {
                            // Highlight the cells that will be written back on recalc
                            var writebackController = new TalmeVio.Excel.Controller.WritebackController(WorkbookSet.DataEngine);
                            // The cells are highlighted before sending, so the highlight reflects
                            // the writebacks pending at this recalculation.
                            writebackController.HighlightWritebackFormulaCells((TalmeVio.Excel.Model.Worksheet)book.Worksheets[worksheet.Name]);

                            // Writebacks are sent only when the workbook option is enabled and the
                            // licence allows writeback.
                            writebackController.SendPendingWritebacks(book);
                        }

                        // Formula actions run before slicer output is applied, so that any slicer
                        // changes they cause are picked up in this pass.
                        book.ExecuteFormulaActions();

                        //apply any dimension slicer output changes
                        var updatedSlicers = DimensionSlicerControllerCollection.Instance.ApplySlicerOutputChanges(book);

                        //create visuals for any updated slicers
                        DimensionSlicerView.SetupUpdatedSlicers(book, updatedSlicers);

                        //refresh the reports that have no changed slicers

                        RefreshRequiredReports(book);

                        // XLC-7155 - handle native functions referencing slicers and hence reports
                        // Call this again after slicer changes to allow formulae to be refreshed.
                        Functions.EndCalculationPass();
                        // This second refresh is needed because EndCalculationPass can flag
                        // further reports through native functions that reference slicers.
                        RefreshRequiredReports(book);

                        // The steps from here on run after both report refreshes, so they see the
                        // final report output.
                        RefreshRequiredInCellCharts(book);

                        LinkController.RefreshHyperlinks();

                        // XLC-5357 - Perform RowColumnVisibles when Grids/Tables are rendered to views (i.e. ColumnWidth)
                        RowColumnVisibleController.ExecuteRowColumnVisibles();

                        TryRerunFlexReports(book);

                        RefreshRequiredViewports(book);

                        if (!book.QueryEngine.FirstPass)
                            ExcelBookReportsSerialiser.RefreshRequiredAnnotatedViewports(WorkbookSet, book);

                        // The comments pane is refreshed only for the active worksheet, and only
                        // when it is flagged as needing a refresh.
                        if (((TalmeVio.Excel.Model.Worksheet)book.ActiveWorksheet).CommentsNeedRefresh)
                            RefreshCommentsTaskPane();
                    }
                }
            }
            finally
            {
                // The stack has fully unwound once the outermost call brings the depth back to
                // zero. The flag is then cleared so normal handling resumes.
                SheetCalculateDepth--;

                if (UnwindSheetCalculateStack && SheetCalculateDepth == 0)
                {
                    _logger.Warning("UnwindSheetCalculateStack ended.");
                    UnwindSheetCalculateStack = false;
                }
            }
        }

        /// <summary>
        /// Returns true to cancel the close. That happens only when the user cancels the
        /// outstanding-writes dialog.
        /// </summary>
        internal bool WorkbookBeforeClose(Microsoft.Office.Interop.Excel.Workbook Wb)
        {
            // OnWorkbookClose runs before the pending-writes check, so it also runs when the close
            // is then cancelled.
            OnWorkbookClose(Wb);
            Model.Workbook book = WorkbookSet.GetWorkbook(Wb);

            using (ExcelSafeLocale.BeginSafeLocale())
            {
                // Store this away - we will set it back afterwards in OnWorkbookClose
                bool originalSaved = Wb.Saved;

                // check for outstanding writes, and stop the close if there are any
                if (WritesPendingForWorkbook(book))
                {
                    // The dialog is disposed on every branch, including the early return on
                    // cancel.
                    using (var writebackDlg = new TalmeVio.Excel.UserInterface.Forms.OutstandingWritesDialog())
                    {
                        switch (writebackDlg.ShowDialog())
                        {
                            // An unrecognised dialog result is treated the same as Cancel, which
                            // keeps the workbook open.
                            case TalmeVio.Excel.UserInterface.Forms.OutstandingWritebackActionType.Cancel:
                            default:
                                return true;
                            case TalmeVio.Excel.UserInterface.Forms.OutstandingWritebackActionType.SubmitAndContinue:
                                SubmitAllWritesForWorkbook(book);
                                break;
                            case TalmeVio.Excel.UserInterface.Forms.OutstandingWritebackActionType.IgnoreAndContinue:
                                // do nothing - just close
                                break;
                        }
                    }
                }

                // XLC-7186 - Clean up any hyperlink cells still present on the workbook and remove the data from the controller.
                LinkController.RemoveNewHyperlinks(book);

                // The hyperlink and row/column visibility cleanup can change the Saved flag, which
                // is why it is restored afterwards.
                RowColumnVisibleController.RemoveRowColumnVisiblesFromWorkbook(book);

                // The original Saved state is put back so that this cleanup does not make Excel
                // prompt to save.
                if (Wb.Saved != originalSaved)
                    Wb.Saved = originalSaved;
            }

            return false;
        }
        #region License

        internal void ShowLicenseStatus()
        {
            using (TalmeVio.Excel.UserInterface.Forms.LicensingForm diag = new TalmeVio.Excel.UserInterface.Forms.LicensingForm())
            {
                diag.InitLicenseForm(WorkbookSet);
                diag.ShowDialog();
            }
        }

        #endregion

        #region Formula bar funcitons

        internal string GetFormula(Microsoft.Office.Interop.Excel.Range Target)
        {
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                // Only the top-left cell of a multi-cell range is read. An empty string means that
                // cell has no formula.
                Microsoft.Office.Interop.Excel.Range oTarget = (Microsoft.Office.Interop.Excel.Range)Target.Cells[1, 1];
                if (oTarget.HasFormula)
                    return oTarget.Formula.ToString();
                else
                    return "";
            }
        }
        #endregion
        #region Insert

        internal void InsertFavourite(string oRepTag)
        {
            // The tag's first three characters are dropped, and the rest must equal a favourite's
            // hash code as a decimal string. For example "cmd12345" gives "12345".
            string sFavouriteID = oRepTag.Remove(0, 3); //remove cmd

            // Get the active workbook and cell to insert the table/grid into
            TalmeVio.Excel.Model.Workbook oWB = (TalmeVio.Excel.Model.Workbook)WorkbookSet.GetWorkbook();
            Model.Range oDest = WorkbookSet.ActiveCell;

            // An invalid destination aborts the insert before any favourite is looked up.
            if (!CheckGridInsertLocation(oDest))
                return;

            // search for the favourite based on the hashcode of the object and insert it if it exists
            foreach (KeyValuePair<string, List<PublishedFile>> favType in WorkbookSet.UserSettings.Favourites)
            {
                foreach (PublishedFile oFav in favType.Value)
                {
                    // Matching is by GetHashCode, so every favourite whose hash equals the ID is
                    // inserted, not only the first.
                    if (oFav.GetHashCode().ToString() == sFavouriteID)
                        InsertFavourite(oWB, oDest, oFav);
                }
            }
        }

        public void OnConnectionAdded(Model.Workbook workbook, Connection connection)
        {
            DoUpdateConnection(workbook, connection, false);
        }

        private void InsertFavourite(TalmeVio.Excel.Model.Workbook oWB, Model.Range oDest, PublishedFile oFav)
        {
            // Only grids and tables are handled here. Other published file types are ignored
            // without any message.
            if (oFav is PublishedGrid)
            {
                var gridController = new ExcelGridController(WorkbookSet.DataEngine, oWB);

                // This handler lets the grid's newly added connections be registered with the
                // workbook during conversion.
                gridController.ConnectionAdded += new EventHandler<EventArgs<Connection>>(controllerConnectionAdded);

                // Grab the grid details from the favourite and add to the sheet 
                PublishedGrid pg = gridController.ConvertFavouriteForInsert((PublishedGrid)oFav);

                // On a dashboard sheet the grid goes through InsertGrid instead of at the active
                // cell. The return also skips the ribbon and task pane updates below.
                if (oDest.Worksheet.IsDashboard)
                {
                    InsertGrid(pg.Grid);
                    return;
                }
                else
                {
                    WorkbookSet.AddGrid(oDest, pg.Grid);

                    EnsureGridFormats(oWB, pg.Grid);

                    RefreshRequiredReports(); // XLC-7744 - ensure the AppendParameters of the newly inserted grid is updated
                }

                Menus.UpdateRibbon(false);

                //Update the task pane now we've added the query
                UpdateTaskPaneIfVisible();
            }
            else if (oFav is PublishedTable)
            {
                var tableController = new ExcelTableController(WorkbookSet.DataEngine, oWB, null);

                tableController.ConnectionAdded += new EventHandler<EventArgs<Connection>>(controllerConnectionAdded);

                // Grab the table from the favourite and add to the sheet 
                PublishedTable pt = tableController.ConvertFavouriteForInsert((PublishedTable)oFav);

                InsertTableAtCell(oWB, oDest, pt.Table);

                RefreshRequiredReports(); // XLC-7744 - ensure the AppendParameters of the newly inserted table is updated

                Menus.UpdateRibbon(false);

                //Update the task pane now we've added the query
                UpdateTaskPaneIfVisible();
            }
        }

        // used during creation of layout items such as grids or tables
        private void controllerConnectionAdded(object sender, EventArgs<Connection> e)
        {
            // The workbook is taken from the sender, which must be a GridController or an
            // ExcelTableController. Any other sender would fail the cast.
            TalmeVio.Model.Workbook workbook;

            if (sender is GridController)
                workbook = (sender as GridController).Book;
            else
                workbook = (sender as ExcelTableController).Book;

            DoUpdateConnection(workbook as TalmeVio.Excel.Model.Workbook, e.Data, false);
        }
        #endregion
        #region Data Slice

        /// <summary>
        /// Given the passed cell get the slice of data that it represents in the parent output control.
        /// </summary>
        /// <param name="oTarget">The cell to use as a basis for the returned data slice.</param>
        /// <returns>True if oTarget is in a control's data area.</returns>
        internal bool GetDataSlice(TalmeVio.Excel.Model.Range oTarget, out Grid oGrid, out List<MemberInfo> oAllMembers, List<string> oLimitDims, bool blnDataAreaOnly)
        {
            return GetDataSlice(oTarget, out oGrid, out oAllMembers, oLimitDims, new List<string>(), blnDataAreaOnly);
        }

        /// <param name="oLimitDims">if empty all dimensions will be included in oAllMembers, otherwise only those matching the unique name</param>
        /// <param name="blnDataAreaOnly">uses only cells present in the data area</param>
        internal bool GetDataSlice(TalmeVio.Excel.Model.Range oTarget, out Grid oGrid, out List<MemberInfo> oAllMembers, List<string> oLimitDims, List<string> oExcludeDims, bool blnDataAreaOnly)
        {
            List<string> dims;
            return GetDataSlice(oTarget, out oGrid, out oAllMembers, out dims, oLimitDims, oExcludeDims, blnDataAreaOnly);
        }

        internal bool GetDataSlice(TalmeVio.Excel.Model.Range oTarget, out Grid oGrid, out List<MemberInfo> oAllMembers, out List<string> hierarchies, List<string> oLimitDims, List<string> oExcludeDims, bool blnDataAreaOnly)
        {
            // The out values are always set, even when the target is null or not on a grid.
            bool blnRetVal = false;
            oGrid = null;
            oAllMembers = new List<MemberInfo>();
            hierarchies = new List<string>();
            // Need a location to find the control
            if (oTarget == null)
                return false;

            // Get the parent control that the cell sits in
            oGrid = GetActiveGrid(oTarget);

            if (oGrid != null)
            {
                if (blnDataAreaOnly)
                {
                    // Make sure we're in the data area
                    GridFormatType oGridType, oGridSection;
                    // With blnDataAreaOnly, a cell outside the data area returns false, but oGrid
                    // is still set.
                    GetGridCellLocation(oTarget, out oGridType, out oGridSection);
                    if (oGridType != GridFormatType.Data)
                    {
                        return false;
                    }
                }


                // Now work out these globals
                Point oLocation = (Point)oTarget.Location;
                // Positions are made relative to the data origin. For example, location (5,7) with
                // origin (3,4) gives x=2 and y=3; a negative value means the cell lies in a header
                // and not in the body on that axis.
                Point oOrigin = oGrid.GetDataOrigin();
                int nCellXpos = oLocation.X - oOrigin.X;
                int nCellYpos = oLocation.Y - oOrigin.Y;
                int nPosIdx = 0;

                // Row members are indexed by the row offset, and column members by the column
                // offset further down. Both are collected when the cell is inside both bodies.
                if (nCellYpos >= 0)
                {
                    // We're in the body of the control
                    blnRetVal = true;
                    foreach (MemberInfoList oMemCol in oGrid.MembersOnRows)
                    {
                        string hierarchyUniqueName = oGrid.MembersOnRows[nPosIdx].UniqueName;
                        // Process this dimension if it hasnt been specified, or it meets the limit conditions
                        if (oLimitDims.Count == 0 || oLimitDims.Contains(hierarchyUniqueName))
                        {
                            // An empty exclude list excludes nothing. Exclusion is checked after
                            // the limit list, so a dimension named in both is left out.
                            if (oExcludeDims.Count == 0 || !oExcludeDims.Contains(hierarchyUniqueName))
                            {
                                // This assumes the offset falls within each member list, since the
                                // indexer is not range-checked here.
                                oAllMembers.Add(oMemCol[nCellYpos]);
                                hierarchies.Add(hierarchyUniqueName);
                            }
                        }

                        nPosIdx++;
                    }
                }
                if (nCellXpos >= 0)
                {
                    // We're in the body of the control
                    blnRetVal = true;
                    nPosIdx = 0;
                    foreach (MemberInfoList oMemCol in oGrid.MembersOnColumns)
                    {
                        string hierarchyUniqueName = oGrid.MembersOnColumns[nPosIdx].UniqueName;
                        // Process this dimension if it hasnt been specified, or it meets the limit conditions
                        if (oLimitDims.Count == 0 || oLimitDims.Contains(hierarchyUniqueName))
                        {
                            if (oExcludeDims.Count == 0 || !oExcludeDims.Contains(hierarchyUniqueName))
                            {
                                oAllMembers.Add(oMemCol[nCellXpos]);
                                hierarchies.Add(hierarchyUniqueName);
                            }
                        }

                        nPosIdx++;
                    }
                }
            }
            return blnRetVal;
        }

        #endregion
        #region Output Control Members

        internal bool GetGridMember(TalmeVio.Excel.Model.Range oTarget, out Grid oGrid, out Data.ReportDefinition.Axes nAxis, out int nDimension, out MemberInfo oMember)
        {
            Data.ReportDefinition.Dimension oDim;
            int nMemberIndex;

            return GetDimensionMemberImpl(false, oTarget, out oGrid, out nAxis, out nDimension, out oDim, out oMember, out nMemberIndex);
        }

        internal bool GetGridMember(TalmeVio.Excel.Model.Range oTarget, out Grid oGrid, out Data.ReportDefinition.Axes nAxis, out int nDimension, out MemberInfo oMember, out int memberIndex)
        {
            Data.ReportDefinition.Dimension oDim;

            return GetDimensionMemberImpl(false, oTarget, out oGrid, out nAxis, out nDimension, out oDim, out oMember, out memberIndex);
        }

        internal bool GetDimensionMember(TalmeVio.Excel.Model.Range oTarget, out Grid oGrid, out Data.ReportDefinition.Dimension oDim, out MemberInfo oMember)
        {
            Data.ReportDefinition.Axes nAxis;
            int nDimension;
            int nMemberIndex;

            return GetDimensionMemberImpl(true, oTarget, out oGrid, out nAxis, out nDimension, out oDim, out oMember, out nMemberIndex);
        }

        internal bool GetDimensionMember(TalmeVio.Excel.Model.Range oTarget, out Grid oGrid, out Data.ReportDefinition.Axes nAxis, out int nDimension, out Data.ReportDefinition.Dimension oDim, out MemberInfo oMember, out int memberIndex)
        {
            return GetDimensionMemberImpl(true, oTarget, out oGrid, out nAxis, out nDimension, out oDim, out oMember, out memberIndex);
        }

        private bool GetDimensionMemberImpl(bool requiresDimensionObject, TalmeVio.Excel.Model.Range oTarget, out Grid oGrid, out Data.ReportDefinition.Axes nAxis, out int nDimension, out Data.ReportDefinition.Dimension oDim, out MemberInfo oMember, out int memberIndex)
        {
            bool blnRetVal = false;

            oDim = null;
            oMember = new MemberInfo();
            oGrid = null;
            nDimension = -1;
            memberIndex = -1;

            // The defaults mean "not found": axis NA, index -1, a null dimension and an empty
            // member.
            nAxis = Data.ReportDefinition.Axes.Unknown;

            // Get the parent control that the cell sits in
            oGrid = GetActiveGrid(oTarget);
            
            // And the dimension for that member on the grid
            if (oGrid != null)
            {
                oGrid.GetMemberPosition(oTarget.Location, out nAxis, out nDimension, out memberIndex);

                // If we found a position then get the member
                if (nDimension != -1 && memberIndex != -1)
                {
                    Data.ReportDefinition.Axis axis = oGrid.Report.Axes[nAxis];

                    // If we require the dimension to be present on the grid, then check that the dimension exists 
                    if (!requiresDimensionObject || nDimension < axis.Dimensions.Count)
                    {
                        // The member may be present on the grid but the corresponding dimension may not
                        if (nDimension < axis.Dimensions.Count)
                        {
                            oDim = axis.Dimensions[nDimension];
                        }

                        if (oGrid.GetMemberInfo(oTarget.Location, out oMember))
                        {
                            blnRetVal = true;
                        }
                    }
                }
            }

            return blnRetVal;
        }

        private bool GetGridMemberProperty(TalmeVio.Excel.Model.Range oTarget, out Grid oGrid, out Data.ReportDefinition.Axes nAxis, out int nDimension, out int nPropIdx)
        {
            bool blnRetVal = false;

            oGrid = null;
            nDimension = -1;
            nPropIdx = -1;
            nAxis = Data.ReportDefinition.Axes.Unknown;

            // Get the parent report that the cell sits in
            oGrid = GetActiveGrid(oTarget);

            // And the dimension for that member on the report
            if (oGrid != null)
            {
                int nMemIdx;
                oGrid.GetMemberPropertyPosition(oTarget.Location, out nAxis, out nDimension, out nPropIdx, out nMemIdx);

                // If we found a position then return that we found a Member property position
                blnRetVal = nAxis != TalmeVio.Data.ReportDefinition.Axes.Unknown;
            }

            return blnRetVal;
        }

        #endregion

        #region Porting old 84015 QueryEngine Fixer (2.6)

        /// <summary>
        /// Drills all selected members of the grids in the given cells, or in the current selection if none are given.
        /// </summary>
        internal void DrillAll(Model.Range cells = null)
        {
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                var book = WorkbookSet.GetWorkbook();
                // Each grid maps an (axis, dimension index) key to a list of (member index,
                // member) pairs.
                Dictionary<Grid, Dictionary<Tuple<Axes, int>, List<Tuple<int, MemberInfo>>>> selectedGrids = null;

                if (cells == null)
                {
                    selectedGrids = GetSelectedMembersWithMemberIndexes();
                }
                else
                {
                    selectedGrids = GetSelectedMembersWithMemberIndexes(cells);
                }

                // Iterate over the grids and the map of dimensions with members
                foreach (KeyValuePair<Grid, Dictionary<Tuple<Axes, int>, List<Tuple<int, MemberInfo>>>> gridDic in selectedGrids)
                {
                    var grid = gridDic.Key;

                    // Iterate over the map of dimension and members
                    foreach (var dimMemberDict in gridDic.Value)
                    {
                        Tuple<Axes, int> dimension = dimMemberDict.Key;

                        // Check if at least one of the drill options is allowed
                        if (grid.ApplyRestrictionsInExcel)
                        {
                            // When restrictions apply, any dimension on an axis whose drill
                            // permission is denied is skipped. Other axes are not checked here.
                            switch (dimension.Item1)
                            {
                                // For column axis (vertical) -> SpreadsheetDrillColumn has to be allowed
                                case Axes.Columns when !grid.Permissions.IsPermissionAllowed(GridPermissions.ColumnNavigation):
                                    continue;
                                // For row axis (horizontal) -> SpreadsheetDrillRow has to be allowed
                                case Axes.Rows when !grid.Permissions.IsPermissionAllowed(GridPermissions.RowNavigation):
                                    continue;
                            }
                        }

                        var gridController = new GridController(WorkbookSet.DataEngine, book, grid);
                        List<GridMemberCell> gmHis = new List<GridMemberCell>();

                        // Store the member names and their positions to be drilled for the dimension
                        foreach (var memberInfo in dimMemberDict.Value)
                        {
                            // Member index from main axis
                            int dim = memberInfo.Item1;
                            // Info of the level the member is at
                            MemberInfo memberingrid = memberInfo.Item2;

                            var gridMemberCell = new GridMemberCell(dimension.Item1, dimension.Item2, dim, memberingrid.UniqueName, memberingrid.MemberType);

                            // Prevent duplicates when Hierarchy is the Drill mode
                            bool isPresent;
                            // In ExplodeLevels mode every selected cell is kept. In other modes
                            // only the first cell for each unique member name is drilled.
                            if (grid.Report.DrillMode == Data.ReportDefinition.DrillModes.Expand)
                            {
                                isPresent = true;
                            }
                            else
                            {
                                isPresent = !gmHis.Exists(gmc => gmc.UniqueName == gridMemberCell.UniqueName);
                            }

                            if (isPresent)
                            {
                                gmHis.Add(gridMemberCell);
                            }
                        }

                        //gmHis is the list of grid members that you should be drilling in the model
                        gridController.DrillMembers(gmHis);

                        //check for selection links
                        if (grid.Report.Axes[dimension.Item1].UsingDimensionSelections)
                        {
                            // Selection links are applied using the dimension that was drilled,
                            // after the drill has been made.
                            book.ApplySelectionLinks(grid, grid.Report.Axes[dimension.Item1].Dimensions[dimension.Item2].UniqueName);
                        }
                    }

                    // Each grid is refreshed once, after all of its dimensions have been drilled.
                    book.RefreshGrid(grid);
                }

                RefreshRequiredReports(book);
            }



        }


        internal void DrillAcrossHierarchy(string hierun)
        {
            DrillAcross(hierun, null);
        }

        internal void DrillAcrossLevel(string levelun)
        {
            DrillAcross(null, levelun);
        }

        #endregion
    }
}
