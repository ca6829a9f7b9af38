/*
 * Handles activation of an Excel workbook. A book with a VBA project may have its first activation
 * deferred while a visible command bar with id 2149 exists. Otherwise the model workbook is
 * resolved and the ribbon refreshed, and the first activation of a new, non-blacklisted book runs
 * its one-time load. For TalmeVio content the load creates user controls and viewports under
 * suspended updates, batches autofits and refreshes reports; for TM1 content it creates and
 * validates connections instead. Security checks compare IRM policy, sensitivity label and author
 * with user settings, blacklisting and disabling connections on failure. Shared state includes
 * _waitingToActivate, _autoFitsDuringOpen and HookedUpQueryTables.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Model.Extensions;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Excel.UserInterface.Controls.Excel;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Excel.UserInterface.Serialisers;
using TalmeVio.Excel.Addin.Advanced.TaskPanes;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.CubeDefinition;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Interfaces;
using MessageBox = TalmeVio.Excel.UserInterface.MessageBox;
using Workbook = Microsoft.Office.Interop.Excel.Workbook;
using Worksheet = TalmeVio.Model.Worksheet;
using Viewport = TalmeVio.Excel.Model.Viewport;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using ExcelProtectionHandler = TalmeVio.Excel.UserInterface.Wpf.ExcelProtectionHandler;

namespace TalmeVio.Excel.Addin
{
    public partial class Core : IDisposable, IClearDataEngineCacheProvider, IConnectionCallbacks
    {
        /// <summary>
        /// Runs on every activation. The load block runs only while IsNewWorkbook is true, and it
        /// clears that flag itself, so later activations only refresh the ribbon and the visible
        /// panes.
        /// </summary>
        internal void WorkbookActivate(Workbook oWB)
        {
			// Deferral: the first activation that sees a visible command bar with id 2149 stores
			// the book's hash and returns without loading. The next activation finds the hash
			// already stored, skips the return and carries on. Any error while enumerating command
			// bars is swallowed, so it cannot block activation.
			if (oWB.HasVBProject)
			{
				try
				{
					_logger.Debug("Looking for command bar 2149");
					foreach (dynamic cb in Application.CommandBars)
					{
						if (cb.Visible)
						{
							int id = cb.Id;
							if (id == 2149)
							{
								_logger.Debug("Found command bar 2149");
								if (!_waitingToActivate.Contains(oWB.GetHashCode()))
								{
									_waitingToActivate.Add(oWB.GetHashCode());
									return;
								}
							}
						}
					}
				}
				catch (Exception)
				{
				}
			}

			Model.Workbook book = null;
			try
			{
				// Clears the deferral marker, so a later activation while the command bar is
				// visible would defer again.
				if (_waitingToActivate.Contains(oWB.GetHashCode()))
				{
					_waitingToActivate.Remove(oWB.GetHashCode());
				}

				book = WorkbookSet.GetWorkbook(oWB);

				Menus.UpdateRibbon();
				Menus.InvalidateDataEntryRibbon();

                // IsBlacklisted also outputs the open options, which are not read here. A
                // blacklisted new book skips all load work and keeps IsNewWorkbook true.
                if (book.IsNewWorkbook && !book.ExcelWorkbook.IsBlacklisted(out var options))
				{
					_logger.Debug("IsNewWorkbook = true");
					// The flag is cleared before the work starts, so a failure further on does not
					// make the load repeat on the next activation.
					book.IsNewWorkbook = false;

					// Retries the calculation of any cells still marked unknown for this book. A
					// failure here is only logged and does not stop the load.
					if (WorkbookSet.HasBookIsUnknownCells(book.Name))
					{
						_logger.Debug("In {caller}, retrying {recalcfn}", _logger.CallerName(), nameof(WorkbookSet.CalculateBookIsUnknownCells));
						try
						{
							WorkbookSet.CalculateBookIsUnknownCells(book);
						}
						catch (Exception oEx)
						{
							_logger.Error(oEx, "Exception in {caller} while doing {fn}", _logger.CallerName(), nameof(WorkbookSet.CalculateBookIsUnknownCells));
						}
					}

					CheckColourProfiles(book);

					if (book.HasTalmeVioContent)
					{
						_logger.Debug("HasTalmeVioContent = true");
						var versionController = new TalmeVio.Controller.VersionController(book);
						versionController.CheckForUpgrade();


						// Calls OnWorkbookOpen only when no open event has already been recorded
						// for this book's hash.
						if (_workbooksOpenFired.Contains(oWB.GetHashCode()) == false)
						{
							OnWorkbookOpen(oWB);
						}

						// Don't want this sheet to be saved, so just delete its content
						book.Worksheets["@@TALMEVIOPICKLISTS@@"]?.Cells?.Clear();

                        if (book.RemoveInvalidReportObjectsOnOpen)
						{
							_logger.Debug("RemoveInvalidReportObjects");
							var bookController = new TalmeVio.Controller.WorkbookController(book, WorkbookSet.DataEngine);
							bookController.RemoveInvalidReportObjects();
						}
							
						_logger.Debug("RemoveWebOnlyContols");
						RemoveWebOnlyContols(book);

						using (_logger.DebugTimer("WorkbookActivate loading TalmeVioContent"))
						{
							using (ExcelSafeLocale.BeginSafeLocale())
							{
								try
								{
									// Tells resizeable controls that a load is in progress. The
									// finally block resets this even if the load throws.
									ExcelResizeableControl.IsLoading = true;

									List<Worksheet> sheets = new List<Worksheet>();
									_logger.Debug("DelayControlCreation is {DelayControlCreation}", WorkbookSet.UserSettings.DelayControlCreation);
									// With delayed control creation, only the active sheet gets
									// its controls now. The other sheets stay marked as not
									// created, so ShowUserControls can create them later.
									if (WorkbookSet.UserSettings.DelayControlCreation)
									{
										sheets = new List<Worksheet> { book.ActiveWorksheet };
									}
									else
									{
										book.Worksheets.ForEach(ws => sheets.Add(ws));
									}

									// Mark every sheet as needing its controls created
									book.Worksheets.ForEach(ws => ws.ControlsCreated = false);

									// Records the server value of each database's cube connection.
									BuiltCubeFiles.AddRange(book.Databases.Select(db => db.Cube.Connection.Server.Value));

									AttachQueryTableEvents(book);

									bool hadInCellCharts;
									// These nested scopes hide screen updates and suspend
									// grid-format updates for the whole control build. They unwind
									// in reverse order even on an exception.
									using (new ExcelHideUpdate(Application, true))
									{
										using (new TalmeVio.Model.Workbook.SuspendUpdateGridFormats(book))
										{
											// A null expression in a using statement is allowed in
											// C#. Without delayed creation, no refresh-suspend
											// scope is opened.
											using (WorkbookSet.UserSettings.DelayControlCreation ? ExcelBookReportsSerialiser.BeginRefreshSheetObjectsSuspend(true) : null)
											{
												// We want to only do one autofit per sheet, as we suspend resizing of scroll bar heights during open otherwise
												// So we'll store all the autofits that happen when opening the book here
												_autoFitsDuringOpen = new HashSet<(Worksheet, bool, int)>();
												// Autofits raised during the load are collected into
												// _autoFitsDuringOpen rather than applied. The
												// handler is detached again after the pending chart
												// check below.
												book.AfterAutoFit += NewBook_AutoFitDuringOpen;

												// Captured because ShowUserControls activates each
												// sheet it builds. The original sheet is reactivated
												// once the controls exist.
												var origSheet = WorkbookSet.GetWorksheet();

												_logger.Debug("UpdateFormats");
												book.UpdateFormats();

												// If protected the user controls will be removed and need recreating
												using (var ph = new ExcelProtectionHandler(book))
												{
													// Controls are removed when the protection handler
													// reports the book was protected, so the loop below
													// recreates them.
													if (ph.WasProtected)
													{
														_logger.Debug("RemoveAllUserControls");
														RemoveAllUserControls(oWB, true);
													}

													foreach (Excel.Model.Worksheet oSheet in sheets)
													{
														_logger.Debug("ShowUserControls");
														ShowUserControls(oSheet);
													}

													_logger.Debug("ShowViewports");
													ShowViewports(book);

													// Runs after controls and viewports are placed,
													// inside the protection scope.
													WorkbookSet.ClearLoadedPositions();
												}

												if (origSheet != null)
												{
													origSheet.Activate();
												}
											}

											RefreshRequiredReports(book, false);
											// Snapshot of pending in-cell chart insertions, taken
											// before the suspension scopes close.
											hadInCellCharts = book.InCellChartFormulae.PendingInsertions.Count > 0;
										}
									}

									try
									{
                                        // Only autofit once the pending in-cell chart insertions have been done
                                        var hasInCellCharts = book.InCellChartFormulae.PendingInsertions.Count > 0;
										// Example: 3 insertions pending inside the scopes and 0
										// afterwards triggers one batched autofit. If nothing was
										// pending, or some insertions are still pending, no
										// autofit is done here.
										if (hadInCellCharts && !hasInCellCharts)
										{
											AutoFitIncellCharts();
										}

										// Inside a try with an empty catch, so an error during the
										// batched autofit is not reported.
										book.AfterAutoFit -= NewBook_AutoFitDuringOpen;
										_autoFitsDuringOpen = null;
									}
									catch {}

									try
									{
										// Remove the add-in function namespace from formulas in .xls books
										if (book.Name.EndsWith(".xls", StringComparison.CurrentCultureIgnoreCase))
										{
											foreach (Excel.Model.Worksheet sheet in book.Worksheets)
											{
												foreach (var range in sheet.FindAll("TalmeVio.Excel.Addin.FunctionsXL4", XlFindLookIn.xlFormulas, XlLookAt.xlPart)) // xlFormulas
												{
													if (range.HasFormula)
													{
														// Strips the function-namespace prefix, leaving the
														// bare function name in the formula.
														range.Formula = Regex.Replace(range.Formula, "TalmeVio.Excel.Addin.FunctionsXL4.", "", RegexOptions.IgnoreCase);
													}
												}
											}
										}
									}
									catch {}

									foreach (Excel.Model.Worksheet oSheet in sheets)
									{
										// Dashboard sheets are skipped when redrawing scrollable
										// viewports.
										if (!oSheet.IsDashboard)
										{
											ExcelBookReportsSerialiser.RedrawScrollableViewports(book, oSheet);
										}
									}

									// The slicer pane is opened only when the book has slicers and
									// the pane is hidden. It then gets the saved dock position,
									// size and design-options state.
									book.DimensionSlicers.SetDpi(WorkbookSet.DpiX);
									if (book.DimensionSlicers.Count > 0 && !IsPaneVisible(TaskPaneFactory.DimensionSlicerPane))
									{
										ToggleSlicersTaskPane();
										TaskPaneFactory.DimensionSlicerPane.SetDockPosition(Application.ActiveWindow, book.DimensionSlicers.DockPosition);
										var slicerSize = book.DimensionSlicers.Size;
										// Converts the saved point size to pixels, using the X
										// ratio for both width and height. Example: 200 points at
										// a ratio of 1.333 gives 266 pixels after the int cast
										// truncates.
										var paneSize = new Size((int)(slicerSize.Width * WorkbookSet.PointToPixelRatioX), (int)(slicerSize.Height * WorkbookSet.PointToPixelRatioX));
										TaskPaneFactory.DimensionSlicerPane.SetSize(Application.ActiveWindow, paneSize);
										TaskPaneFactory.DimensionSlicerPane.GetControl(Application.ActiveWindow).DesignOptionsVisible = book.DimensionSlicers.DesignOptionsVisible;
									}

									// Refresh the views of the viewports on the loaded sheets
									foreach (var sheet in sheets)
									{
										foreach (var vp in sheet.AllViewports)
										{
											// Finds the OLE viewport object whose Guid matches the
											// model viewport. Viewports with no matching object
											// are skipped.
											var ole = book.GetOleObject<IViewport>(x => x.Guid == vp.Guid);
											if (ole != null)
											{
												ole.RefreshView(false);
											}
										}
									}

									// Marks the book as saved, so changes made during the load do
									// not count as unsaved edits.
									if (!oWB.Saved)
									{
										oWB.Saved = true;
									}

									if (book.ExternalSources.Exceptions.Any())
									{
										// Each external-source exception is shown in its own
										// message box.
										foreach (var ex in book.ExternalSources.Exceptions)
										{
											TalmeVio.Excel.UserInterface.MessageBox.Show(ex);
										}
									}

									// Asks about conversion only when the book is an unconverted
									// V5 book with no connections. A Yes closes the book without
									// saving and imports it again from its path.
									if (book.IsUnconvertedV5 && book.Connections.Count == 0 && Excel.UserInterface.MessageBox.Show(TextResources.GetString("UnconvertedV5"), TextResources.AddinName, MessageBoxButtons.YesNo) == DialogResult.Yes)
									{
										// The full name is read before Close, because the interop
										// book is no longer used after it is closed.
										string filename = oWB.FullName;
										oWB.Close(false);
										V5Import.ImportV5Book(WorkbookSet, filename);

										ConvertMicrocharts();
									}
								}
								finally
								{
									ExcelResizeableControl.IsLoading = false;
								}
							}
						}
						#region TM1Converter
					}
					else if (WorkbookSet.UserSettings.ConvertTM1Workbooks && WorkbookSet.LicenseCheck.CanConnectToTM1 && book.TM1.HasContent)
					{
						// Returns the connections that are still missing and outputs new ones.
						// Each new connection is applied without a refresh before the missing list
						// is reported.
						List<Connection> missingConnections = book.TM1.GetMissingConnections(WorkbookSet.UserSettings, out var newConnections);

						foreach (var conn in newConnections)
						{
							DoUpdateConnection(book, conn, false);
						}

						if (missingConnections.Count > 0)
						{
							// Lists each missing connection as "database - cube" on its own line,
							// then opens the connection manager.
							MessageBox.Show("Required Connections:" + Environment.NewLine + Environment.NewLine + missingConnections.Select(c => c.Database.Value + " - " + c.Cube.Value).Join(Environment.NewLine));
							ShowManageConnections(false);
						}

						ValidateConnections(book, true, false);

						RefreshFormula();
					}
					#endregion
					
					// The chart events hooked here apply to new, non-blacklisted books on both the
					// TalmeVio and TM1 paths.
					AttachChartEvents(book, true);
				}
				// Runs on every activation that was not deferred, including blacklisted and
				// already-loaded books.
				UpdateVisiblePanes();
			}
			catch (Exception oEx)
			{
				// If the failure happened before the model book was resolved, it is resolved again
				// to learn whether the book was new. Once the book is resolved, its new flag has
				// already been cleared, so the warning is not shown.
				var wasNewWorkbook = false;
				try
				{
					if (book == null)
					{
						var newWb = WorkbookSet.GetWorkbook(oWB);
						if (newWb != null && newWb.IsNewWorkbook)
						{
							wasNewWorkbook = true;
						}
					}
				}
				catch {}
				if (wasNewWorkbook)
				{
                    // Show this warning before the details of the error
                    MessageBox.Show(TextResources.GetString("ErrorDuringLoadSaveWarning"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				}
				
				MessageBox.Show(oEx);
			}
		}
		
		/// <summary>
		/// All three checks run, whatever the earlier results, before the combined outcome is
		/// applied.
		/// </summary>
		public void CheckSecurity(Workbook book)
		{
			bool sensitivityOk = CheckSensitivity(book);
			bool irmOk = CheckIRMPolicy(book);
			bool ownerOk = CheckAuthorisedOwner(book);
			LockdownBookForSecurity(book, irmOk, sensitivityOk, ownerOk);
		}

		/// <summary>
		/// An empty pattern passes. Otherwise the book must have permissions enabled and a policy
		/// name matching the pattern. A disabled permission, a non-matching name or any exception
		/// gives false.
		/// </summary>
		private bool CheckIRMPolicy(Workbook book)
		{
			// If an IRM Policy is defined, the book's policy must match it
			string policyRegex = WorkbookSet.UserSettings.IRMPolicyRegex;
			bool isOk = true;
			if (!string.IsNullOrEmpty(policyRegex))
			{
				try
				{
					if (book.Permission.Enabled)
					{
						isOk = Regex.IsMatch(book.Permission.PolicyName, policyRegex);
					}
					else
					{
						isOk = false;
					}
					_logger.Verbose("IRM Policy check returned: {isOK}", isOk);
				}
				catch (Exception oEx)
				{
					isOk = false;
					_logger.Error(oEx, "Error getting policy");
				}
			}

			return isOk;
		}

		/// <summary>
		/// Created once on first access and subscribed to LabelChanged, so every later get returns
		/// the same controller.
		/// </summary>
		public SensitivityLabelController Sensitivity
        {
            get
            {
                if (_sensitivity == null)
                {
                    _sensitivity = new TalmeVio.Excel.Controller.SensitivityLabelController(WorkbookSet.UserSettings);
                    _sensitivity.LabelChanged += sensitivity_LabelChanged;
                }
                return _sensitivity;
            }
        }

        private bool CheckSensitivity(Workbook book)
		{
			bool isOk = Sensitivity.CheckSensitivity(book);
			_logger.Verbose("Sensitivity check passed: " + isOk);
			return isOk;
		}

		/// <summary>
		/// An empty pattern passes. A null author makes Regex.IsMatch throw, which is caught and
		/// gives false, the same as a mismatch.
		/// </summary>
		private bool CheckAuthorisedOwner(Workbook book)
		{
			// If an authorised owner pattern is defined, the book's author must match it
			bool isOk = true;
			string policyRegex = WorkbookSet.UserSettings.AuthorisedOwnerRegex;
			if (!string.IsNullOrEmpty(policyRegex))
			{
				try
				{
					isOk = Regex.IsMatch(book.Author, policyRegex);
					_logger.Verbose("AuthorisedOwner check returned {isOK}", isOk);
				}
				catch (Exception oEx)
				{
					isOk = false;
					_logger.Error(oEx, "Error getting author");
				}
			}

			return isOk;
		}

		/// <summary>
		/// The event sender is treated as a model workbook, and its Excel book is re-checked in
		/// full.
		/// </summary>
		private void sensitivity_LabelChanged(object sender, EventArgs e)
		{
			CheckSecurity((sender as Model.Workbook).ExcelWorkbook);
		}

        /// <summary>
        /// When all checks pass, a book blacklisted with ProtectedAuthenticated gets its
        /// connections re-enabled and is reactivated. When any check fails and the book is not yet
        /// blacklisted, its connections are disabled and it is blacklisted. A book already
        /// blacklisted is left alone, so the message appears once.
        /// </summary>
        private void LockdownBookForSecurity(Workbook book, bool irmOk, bool sensitivityOk, bool ownerOk)
		{
			if (irmOk && sensitivityOk && ownerOk)
			{
				// If the book was blacklisted and is now fine re-enable connections
				if (book.IsBlacklisted(out var options) && options == WorkbookSet.OpenOptions.ProtectedAuthenticated)
				{
					DisableAllConnections(WorkbookSet.GetWorkbook(book), false);
					ReactivateWorkbook();
				}
			}
			else
			{
				// If we haven't blacklisted this book before alert the user
				if (!book.IsBlacklisted(out _))
				{
					Model.Workbook model = WorkbookSet.GetWorkbook(book);
					DisableAllConnections(model, true);
					book.Blacklist(WorkbookSet.OpenOptions.ProtectedAuthenticated, false);

					if (model.HasTalmeVioContent)
					{
						ShowSecurityInsufficientMessage(model, irmOk, sensitivityOk, ownerOk);
					}
				}
			}
		}

		/// <summary>
		/// Only one reason is shown: sensitivity first, then IRM, then owner. A non-empty custom
		/// message in user settings replaces the resource text.
		/// </summary>
		public void ShowSecurityInsufficientMessage(Model.Workbook book, bool irmOk, bool sensitivityOk, bool ownerOk)
		{
			string msg = "";
			if (!sensitivityOk)
			{
				msg = string.IsNullOrEmpty(WorkbookSet.UserSettings.SensitivityLabelMessage) ? TextResources.GetString("sensitivityNotSufficient") : WorkbookSet.UserSettings.SensitivityLabelMessage;
			}
			else if (!irmOk)
			{
				msg = string.IsNullOrEmpty(WorkbookSet.UserSettings.IRMPolicyMessage) ? TextResources.GetString("irmPolicyNotSufficient") : WorkbookSet.UserSettings.IRMPolicyMessage;
			}
			else if (!ownerOk)
			{
				msg = string.IsNullOrEmpty(WorkbookSet.UserSettings.AuthorisedOwnerMessage) ? TextResources.GetString("authorisedOwnerNotSufficient") : WorkbookSet.UserSettings.AuthorisedOwnerMessage;
			}

			MessageBox.Show(msg);
		}

		/// <summary>
		/// Applies the flag to both cube and relational connections. The connections are refreshed
		/// only when being re-enabled.
		/// </summary>
		private void DisableAllConnections(TalmeVio.Excel.Model.Workbook book, bool disable)
		{
			foreach (var conn in book.Connections)
			{
				conn.Disabled = disable;
			}
			foreach (var conn in book.RelationalConnections)
			{
				conn.Disabled = disable;
			}

			// Refresh all connections since we're re-enabling them
			if (disable == false)
			{
				book.UpdateConnections();
			}
		}

		/// <summary>
		/// Builds controls only for a sheet not yet marked as created. The sheet is marked
		/// afterwards in every case, so a repeat call does nothing.
		/// </summary>
		private void ShowUserControls(Excel.Model.Worksheet oSheet)
		{
			if (!oSheet.ControlsCreated)
			{
				// Activating the sheet is why WorkbookActivate restores the original sheet after
				// the loop.
				oSheet.Activate();

				// Ensure Zoom is 100% so dashboards with user controls render correctly
				if (oSheet.IsDashboard && (double)WorkbookSet.Application.ActiveWindow.Zoom != 100)
				{
					// Dashboard sheets are set to 100% zoom before controls are created, as the
					// comment above says.
					WorkbookSet.Application.ActiveWindow.Zoom = 100;
				}

				using (ExcelSafeZoom.BeginSafeZoom(WorkbookSet.Application))
				{
					ShowUserControls(oSheet, true);
				}
			}
			oSheet.ControlsCreated = true;
		}

		/// <summary>
		/// Drops every viewport of the web-only type from each worksheet.
		/// </summary>
		private static void RemoveWebOnlyContols(Model.Workbook book)
		{
			foreach (var ws in book.Worksheets)
			{
				ws.Viewports.RemoveAll(vp => vp.Type == Viewport.Types.WebOnly);
			}
		}

        #region AutoFit During Open
        // Autofit is performed during the open; we suspend resizing of scroll bar heights to avoid this
        // But it can lead to performance issues where a lot of autofits are performed serially.
        // So we store the autofit calls and we'll do one per sheet after open
        private void NewBook_AutoFitDuringOpen(object sender, EventArgs<(TalmeVio.Model.Worksheet, bool, int)> e)
		{
			// The set drops identical sheet, flag and column tuples, so repeated identical autofit
			// requests collapse into one.
			_autoFitsDuringOpen.Add(e.Data);
		}

		/// <summary>
		/// Only entries whose flag is true cause AutoFitColumns, called with the stored integer.
		/// </summary>
		private void AutoFitIncellCharts()
        {
            foreach (var autoFit in _autoFitsDuringOpen)
            {
				if (autoFit.Item2)
				{
					autoFit.Item1.AutoFitColumns(autoFit.Item3);
				}
            }
        }
        #endregion

        /// <summary>
        /// Fills the colour profiles only when none are loaded, and only when no sheet is active or
        /// the active sheet is unprotected.
        /// </summary>
        private static void CheckColourProfiles(Excel.Model.Workbook oBook)
        {
            if (oBook.ColourProfiles == null)
            {
                if (oBook.ActiveWorksheet == null || ((TalmeVio.Excel.Model.Worksheet)oBook.ActiveWorksheet).IsProtected == false)	// might be if called from OnWorkbookOpen
                {
                    oBook.ColourProfiles = Advanced.ColourProfiles.GetColourProfiles(oBook.ExcelWorkbook);
                }
            }
        }

		/// <summary>
		/// Delegates to the model book's chart-event hooking.
		/// </summary>
		private void AttachChartEvents(Excel.Model.Workbook book, bool hookToWorkbook)
		{
			book.HookChartEvents();
		}

		/// <summary>
		/// Hooks query tables sheet by sheet across the whole book.
		/// </summary>
		private void AttachQueryTableEvents(Excel.Model.Workbook oBook)
		{
			foreach (var ws in oBook.Worksheets)
			{
				AttachQueryTableEvents(oBook, ws);
			}
		}

		/// <summary>
		/// Only databases whose source is a worksheet table have a sheet whose query tables are
		/// hooked.
		/// </summary>
		private void AttachQueryTableEvents(Excel.Model.Workbook oBook, TalmeVio.Model.CubeDefinition.Database db)
		{
			if (db.DataSource is WorksheetTable wst)
			{
				AttachQueryTableEvents(oBook, wst.TableRange.Worksheet);
			}
		}

		/// <summary>
		/// Each query table is hooked once, tracked through HookedUpQueryTables, and only when its
		/// result range intersects some database table range. The break after the first match keeps
		/// it to one handler per query table. The lambda captures the book and sheet for
		/// AfterQueryTableRefresh.
		/// </summary>
		private void AttachQueryTableEvents(Excel.Model.Workbook oBook, TalmeVio.Model.Worksheet ws)
		{
			// There'll probably only ever be one QueryTable per Database in a workbook, but this is more general
			foreach (Excel.Model.QueryTable qt in ws.QueryTables)
			{
				if (!HookedUpQueryTables.Contains(qt))
				{
					var qRange = qt.GetResultRange(ws);
					foreach (var db in oBook.Databases)
					{
						if (db.DataSource is WorksheetTable wst)
						{
							var tableRange = wst.TableRange;
							if (qRange.Intersect(tableRange) != null)
							{
								qt.AfterRefresh += (sender, e) => AfterQueryTableRefresh(oBook, (Excel.Model.Worksheet)ws, (Excel.Model.QueryTable)sender, e.Success);
								HookedUpQueryTables.Add(qt);
								break;
							}
						}
					}
				}
			}
		}

		private void FormExtensions_UserInteractionOccurred(object sender, EventArgs e)
		{
			// Any user interaction clears the skip flag, so the validate-connections message is no
			// longer suppressed.
			_skipValidateConnectionsMessage = false;
		}
	}
}
