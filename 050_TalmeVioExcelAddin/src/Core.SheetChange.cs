/*
 * Handles cell edits, drills and link clicks for the add-in. SheetChange is the main path: it
 * first prompts about deleted grids or freestyle reports and cleans up links and visibility
 * markers, then tries sheet-level writeback and stops if that applied. Otherwise it passes the
 * edit to one handler: a grid (client calculation caption or formula, member alias, or cell
 * writeback), a table (calculation title or formula, or data entry), a freestyle report writeback,
 * the format sheet, or the SQL area check. GetGridCalcFormula and GetTableCalcFormula rebuild
 * calculation formulas by swapping same-object precedent addresses for parameter text. Writeback
 * failures are logged, recorded on the workbook and shown through WritebackError.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;

using Google.Apis.Auth.OAuth2;

using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.CubeBuilder;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Licensing;
using TalmeVio.Excel.Model;
using TalmeVio.Extensions;
using TalmeVio.Logging;
using TalmeVio.Model;
using TalmeVio.Model.Freestyle;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Excel.Publication.Advanced;
using System.Drawing;
using TalmeVio.Excel.Extensions;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Excel.Addin.Advanced;
using TalmeVio.Excel.Addin.Advanced.TaskPanes;

using Range = TalmeVio.Excel.Model.Range;
using System.IO.Compression;
using TalmeVio.Excel.UserInterface.Controls.TaskPanes;
using System.Net.Http;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Microsoft.Web.WebView2.Core;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.Excel.UserInterface.Vue.Controls.Excel.TaskPanes;
using Worksheet = TalmeVio.Excel.Model.Worksheet;
using FormulaController = TalmeVio.Excel.Controller.FormulaController;
using FreestyleReportController = TalmeVio.Excel.Controller.FreestyleReportController;
using PictureLinkController = TalmeVio.Controller.PictureLinkController;
using Tuple = System.Tuple;
using WritebackController = TalmeVio.Excel.Controller.WritebackController;
using DimensionSlice = TalmeVio.View.DimensionSlice;

namespace TalmeVio.Excel.Addin
{
	//Implements calculation UI
	public partial class Core : IDisposable, IClearDataEngineCacheProvider, IConnectionCallbacks
	{
		#region Tests and Misc Assistance Functions

		/// <summary>
		/// Three cases are tried in order: a drillable formula member, a TM1 SUBNM cell (only when
		/// TM1 functions are registered), and otherwise the member lookup editor. A new
		/// FormulaController is attached to the workbook's query engine for the whole call, and the
		/// finally block detaches it on every exit.
		/// </summary>
		public bool TryDrillMember(Range cell, int? skipToLevelNumber = null, string skipToLevel = null)
		{
			try
			{
				var formulaController = new FormulaController(WorkbookSet.DataEngine, cell.Worksheet.Workbook);
				cell.Worksheet.Workbook.QueryEngine.FormulaController = formulaController;
				if (formulaController.CanDrillFormulaMember(cell))
				{
					// The drill runs inside a safe-locale scope with Excel updating suspended;
					// both scopes are disposed, in reverse order, before the return below.
					using (ExcelSafeLocale.BeginSafeLocale())
					{
					    using (new ExcelHideUpdate(Application))
					    {
                            if (formulaController.TryDrillFormulaMember(cell, skipToLevelNumber, skipToLevel, out FormulaController.DrillFormulaMemberResult arguments))
                            {
                                // Recalculation runs only after a successful drill, so cells that
                                // the drill changed get values.
                                Calculate();

                                // When range insertion was suppressed during the drill, the
                                // calculation pass is ended explicitly after recalculating.
                                if (arguments.InsertedRangesSupressed)
                                {
                                    Functions.EndCalculationPass();
                                }
                            }
                        }
                    }
					// Returns true whenever the cell was drillable, even if TryDrillFormulaMember
					// reported false.
					return true;
				}
				else if (WorkbookSet.UserSettings.RegisterTM1Functions && formulaController.TM1.IsSUBNM(cell))
				{
					// The SUBNM slicer is rebuilt and its member nodes are copied into a new list,
					// which becomes the selector dialog's context.
					var subnminfo = formulaController.TM1.GetSUBNMInfo(cell);
					var slicer = subnminfo.Slicer;
					var slicerBuilder = new DimensionSlice.DimensionSliceBuilder(slicer, WorkbookSet.DataEngine, cell.Worksheet.Workbook);
					slicerBuilder.RebuildMembers(out _, false);
					var members = new List<OlapNode>(slicerBuilder.MemberNodes);

					IEnumerable<string> newmembers = null;
					// A null dialog result counts as cancel through GetValueOrDefault, so the cell
					// is rewritten only on a true result.
					if (FormExtensions.ShowDialog<ISlicerMemberSelector, IVueSlicerMemberSelector>(UseVueUI,
						form => form.SetContext(slicer, members), 
						form => newmembers = form.SelectedMembers).GetValueOrDefault())
					{
						// Only the first selected member is kept; an empty selection sets
						// Selection to null.
						subnminfo.Selection = newmembers.FirstOrDefault();
						formulaController.TM1.SetSUBNM(cell, subnminfo);
						return true;
					}
					return false;
				}
				else
				{
					// Neither drill case applies, so the member lookup editor's result becomes the
					// return value.
					return ShowEditMemberLookup();
				}
			}
			finally
			{
				// Runs on exceptions too, so the query engine never keeps this temporary
				// controller.
				cell.Worksheet.Workbook.QueryEngine.FormulaController = null;
			}
		}

		// Link related
		public void ActivateHyperlink()
		{
			// Any exception from the link is shown to the user rather than propagated to Excel.
			try
			{
				var wb = WorkbookSet.GetWorkbook();

				// Workbooks without add-in content are ignored.
				if (wb.HasTalmeVioContent)
				{
					using(new ExcelProtectionHandler(wb))
					{
						// On success ExecuteLink reports the slicers, grids, freestyle reports and
						// dynamic ranges the link changed. All of them are refreshed together
						// before the viewport popup is shown for the active cell.
						if (LinkController.ExecuteLink(WorkbookSet.ActiveCell, 1, out List<DimensionSlicer> changedSlicers, out Dictionary<Grid, List<TalmeVio.Model.Range>> changedGrids, out Dictionary<FreestyleReport, List<TalmeVio.Model.Range>> changedFreestyles, out List<(Rectangle, object)> changedDynamicRanges))
						{
							UpdateChangedLinkObjects(wb, changedGrids, changedSlicers, changedFreestyles, changedDynamicRanges);
							ShowViewportPopup(WorkbookSet.ActiveCell);
						}
					}
				}
			}
			catch (Exception ex)
			{
				UserInterface.MessageBox.Show(ex);
			}
		}

		/// <summary>
		/// A disabled picture link does nothing. The click runs with Excel updating suspended, and
		/// navigation happens only when it reports true. Any slicers the click changed are updated
		/// last.
		/// </summary>
		public void ActivatePictureLink(PictureLink picLink, Worksheet sheet)
		{
			if (!picLink.Enabled)
				return;

			bool res;

			var pictureLinkController = new PictureLinkController(WorkbookSet.DataEngine, sheet.Workbook, picLink);
			List<DimensionSlicer> slicers;

			using (new ExcelHideUpdate(WorkbookSet.Application))
			{
				res = pictureLinkController.PictureClicked(out slicers);
			}

			if (res)
			{
				string hyperlink = picLink.LinkToUrl;
				// LinkToUrl takes priority; the LinkTo range is consulted only when no URL is set.
				if (String.IsNullOrEmpty(hyperlink) && picLink.LinkTo != null)
				{
					if (picLink.UseLinkToValue)
					{
						// The first cell's value becomes the link text handled below; a null value
						// leaves nothing to navigate.
						hyperlink = picLink.LinkTo.ValueFromFirstCell?.ToString();
					}
					else
					{
						((TalmeVio.Excel.Model.Worksheet)picLink.LinkTo.Worksheet).Activate();
						// The sheet is activated before the range, since Excel activates ranges
						// only on the active sheet.
						picLink.LinkTo.Activate();
					}
				}

				// The prefix checks ignore case; only http and https text is opened as a website.
				if (hyperlink?.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase) == true ||
					hyperlink?.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase) == true)
				{
					ProcessExtensions.TryOpenWebsite(hyperlink);
					
				}
				else if (hyperlink?.StartsWith("XL3Toolbar:", StringComparison.OrdinalIgnoreCase) == true)
				{
					
				}
				else if (!string.IsNullOrEmpty(hyperlink))
				{
					// Other text is resolved first as a range address and then as a worksheet
					// name; if neither resolves, nothing is activated.
					Range range = LinkController.GetRangeFromAddress(hyperlink);
					if (range != null)
					{
						range.Worksheet.Activate();
						range.Activate();
					}
					else
					{
						Worksheet worksheet = LinkController.GetWorksheetFromAddress(hyperlink);
						if (worksheet != null)
							worksheet.Activate();
					}
				}

				// Runs whatever navigation happened, as long as the click succeeded.
				UpdateChangedSlicers(sheet.Workbook, slicers);
			}
		}
		// Handle a worksheet change event
		private string GetGridCalcFormula(Grid oGrid, Microsoft.Office.Interop.Excel.Range oTarget, ILinkedCalculation oCalcMem)
		{
			// Builds the stored formula for a grid client calculation from the edited cell's
			// formula text.
			string oFormula = oTarget.FormulaR1C1.ToString();
			// Text starting with '=' that Excel holds as a value, not a formula, is returned with
			// a leading apostrophe, e.g. "=A1" typed as text gives "'=A1".
			if (!StringExtensions.IsNullOrEmpty(oFormula) && oFormula[0] == '=' && !Convert.ToBoolean(oTarget.HasFormula))
				return "'" + oFormula;
			{
				try
				{
					// Loop through the precedents to see if they are part of our grid
					var paramReplacements = new List<Tuple<string, string>>();
					// Each direct precedent is tested with GetDataSlice, using the calculation's
					// linked dimensions, to see whether it lies in this same grid. Any exception
					// here, including Excel's error for a cell with no precedents, is swallowed
					// and the formula is returned unchanged.
					foreach (Microsoft.Office.Interop.Excel.Range oPrecedent in oTarget.DirectPrecedents /* must be from COM object */)
					{
						Grid oTestGrid;
						List<MemberInfo> oCurrentMemberPath;
						if (GetDataSlice(WorkbookSet.CreateRange(oPrecedent), out oTestGrid, out oCurrentMemberPath, oCalcMem.LinkedDimensions, false) && oTestGrid == oGrid)
						{
							// Found a reference in the same grid
							string[] oAddresses = null;
							string oParamValue = null;
							var sFormulaAddress =
								oPrecedent.get_Address(false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, false, oTarget);
							// The sheet name is escaped so that sLongRef reads like a
							// sheet-qualified reference, e.g. Sheet1!B4.
							var sSheetName = SpreadsheetCommon.EscapeSheetName((oTarget.Worksheet as Microsoft.Office.Interop.Excel._Worksheet).Name);

							string sLongRef = sSheetName + "!" + sFormulaAddress;
							// For a positioned calculation, only the sheet-qualified address is
							// replaced, by the relative one: "Sheet1!B4" becomes "B4".
							if (oCalcMem.LinkedMemberType.IsPositioned())
							{
								oAddresses = new string[] {sLongRef};
								oParamValue = sFormulaAddress;
							}
							else
							{
								Debug.Assert(!oCalcMem.LinkedMemberType.IsPositioned());

								// Otherwise the precedent's member unique names are joined with
								// commas inside braces, e.g. names X and Y give "{X,Y}". Both the
								// long and the short address map to that text.
								var sParamMembers = "";

								foreach (var oDim in oCurrentMemberPath)
								{
									if (sParamMembers != "")
										sParamMembers += ",";

									sParamMembers += oDim.UniqueName;
								}

								// An empty member path adds no replacement for this precedent.
								if (sParamMembers != "")
								{
									oAddresses = new string[] {sLongRef, sFormulaAddress};
									oParamValue = "{" + sParamMembers + "}";
								}
							}

							if ((oAddresses != null) && (oParamValue != null))
							{
								foreach (var oAddress in oAddresses)
								{
									paramReplacements.Add(Tuple.Create(oAddress, oParamValue));
								}
							}
						}
					}

					// Longest addresses are replaced first, so "B10" is handled before "B1" and
					// "Sheet1!B4" before "B4"; otherwise a shorter match would break the longer
					// reference.
					foreach (var oReplacement in paramReplacements.OrderByDescending(t => t.Item1.Length))
					{
						var searchText = oReplacement.Item1;
						var replaceText = oReplacement.Item2;

						oFormula = oFormula.Replace(searchText, replaceText);
					}
				}
				catch
				{
				}
			}

			return oFormula;
		}

		/// <summary>
		/// Mirrors GetGridCalcFormula for tables. A precedent counts as internal only when
		/// TryGetTable at its location returns this same table instance. With no matching
		/// precedent, or on any exception, the R1C1 text is returned unchanged.
		/// </summary>
		string GetTableCalcFormula(Table oTable, Excel.Model.Range oTarget, Table.ClientCalculation oCalc)
		{
			Worksheet oSheet = oTarget.Worksheet;

			string oFormula = oTarget.FormulaR1C1;
			// Same apostrophe rule as the grid version, for '=' text that is not a real formula.
			if (!StringExtensions.IsNullOrEmpty(oFormula) && oFormula[0] == '=' && !oTarget.HasFormula)
				return "'" + oFormula;
			{
				try
				{
					// Loop through the precedents to see if they are part of our table
					var paramReplacements = new List<Tuple<string, string>>();
					foreach (Microsoft.Office.Interop.Excel.Range oPrecedent in oTarget.ExcelRange.DirectPrecedents /* must be from COM object */)
					{
						// Each precedent is wrapped so that its Location can be tested against the
						// sheet's tables and columns.
						Range oRange = WorkbookSet.GetRange(oPrecedent);

						Table oTestTable;
						if (oSheet.TryGetTable(oRange.Location, out oTestTable) && (oTestTable == oTable))
						{
							RowsetColumn col = oTable.GetColumn(oRange.Location);
							// Found a reference in the same table
							var sFormulaAddress = oPrecedent.get_Address(false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, false, oTarget.ExcelRange);
							// Each precedent address inside this table becomes "{FieldName}" of
							// its column. Replacement runs with the longest addresses first.
							paramReplacements.Add(Tuple.Create(sFormulaAddress, "{" + col.FieldName + "}"));
						}
					}

					foreach (var oReplacement in paramReplacements.OrderByDescending(t => t.Item1.Length))
						oFormula = oFormula.Replace(oReplacement.Item1, oReplacement.Item2);
				}
				catch
				{
				}
			}

			return oFormula;
		}

		/// <summary>
		/// Read from user settings on each use; in SheetChange, edits of this many cells or more
		/// skip all per-object handling.
		/// </summary>
		int MaxWritebackCellCount => WorkbookSet.UserSettings.MaxWritebackCellCount;

		public void SheetChange(Microsoft.Office.Interop.Excel.Range Target)
		{
			// With Excel events disabled, the change is ignored entirely.
			if (!Application.EnableEvents)
				return;

			WorkbookSet.IsSaving = false;
			// Passed on to the grid refresh below; calculation edits set it to false.
			bool bUpdateIfRequired = true;

			Range oXLTarget = WorkbookSet.CreateRange(Target);

			// Cleanup runs for every change, before writeback, and may prompt about deleted grids
			// or freestyle reports.
			CheckForDeletedObjects(oXLTarget);
			LinkController.RemoveOldLinksFromRange(oXLTarget);
			LinkController.FormatNewHyperlinks(oXLTarget);
			
			RowColumnVisibleController.RemoveRowColumnVisiblesFromRange(oXLTarget);
			
			Range firstCellInError;
			
			bool HasWriteback = false;
			Workbook oWritebackWB = WorkbookSet.GetWorkbook(Target);
			
			// Sheet-level writeback needs a workbook, writeback enabled in its formula options, a
			// license that allows it, and writeable cells on the sheet.
			if (
				 oWritebackWB != null &&
				 oWritebackWB.FormulaOptions.EnabledWriteback && 
				 WorkbookSet.LicenseCheck.CanUseWriteback &&
				 oXLTarget.Worksheet.WriteableCells != null)
			{
                try
                {
                    WritebackController writebackController = new WritebackController(WorkbookSet.DataEngine);
					// firstCellInError names a cell that could not be written; its absolute
					// address goes into the message.
					HasWriteback = writebackController.SheetChange(oWritebackWB, oXLTarget, out firstCellInError);

					if (firstCellInError != null)
					{
						TalmeVio.Excel.UserInterface.MessageBox.Show(string.Format(TextResources.GetString("NonWriteableCellErrorFormat"), firstCellInError.GetAddress(true, true)));
					}
				}
				catch (WritebackException writebackEx)
				{
					// Writeback exceptions are logged, recorded and shown. Any other exception is
					// only shown, and processing continues below.
					WritebackError(oWritebackWB, writebackEx);
				}
				catch (Exception ex)
				{
					TalmeVio.Excel.UserInterface.MessageBox.Show(ex);

					// Not sure what to do, just keep going
				}
			}

			if (HasWriteback)
			{
				// Preferentially, handle writeback before anything else (since it will undo any formulas)
				return;
			}

			using (ExcelSafeLocale.BeginSafeLocale())
			{
				// Only runs with screen updating on and fewer cells than the limit. With a limit
				// of 1000, a 1000-cell paste skips grid, table, track-change and ribbon handling.
				if (Application.ScreenUpdating && oXLTarget.Count < MaxWritebackCellCount)
				{
					// A grid that has not run yet but refreshes on load is swapped for the active
					// grid at the target.
					var oGrid = WorkbookSet.GetGrid(new Range(WorkbookSet.GetWorksheet(Target), Target));
					
					if ((oGrid != null) && (!oGrid.HasBeenExecuted) && (oGrid.RefreshOnLoad))
					{
						oGrid = GetActiveGrid(oXLTarget);
					}
					
					MemberInfo oCalcMem;
					List<MemberInfo> oMemberPath;
					bool isACalc;

					// Only executed grids have member positions. GetGridMember sets isACalc and
					// oCalcMem, and GetDataSlice then overwrites oGrid and fills the data cell's
					// member path.
					if ((oGrid != null) && oGrid.HasBeenExecuted)
					{
						Axes oAxes;
						int iSliceID;
						isACalc = GetGridMember(oXLTarget, out oGrid, out oAxes, out iSliceID, out oCalcMem);
						GetDataSlice(oXLTarget, out oGrid, out oMemberPath, new List<string>(), true);
					}
					else
					{
						// The defaults make every grid branch below fall through.
						oGrid = null;
						isACalc = false;
						oCalcMem = new MemberInfo();
						oMemberPath = null;
					}

					// Change tracking receives every area of the edit, whichever object owns it.
					TrackChangesController.HandleChange(oWritebackWB, oXLTarget.Worksheet.Name, oXLTarget.GetAreas());
					

					if (oGrid != null)
					{
						bool HasMadeUpdate = false;
						bool refreshGrid = false;

						// Calculation captions and formulas are read from the top-left cell of the
						// change only.
						var firstCell = (Microsoft.Office.Interop.Excel.Range)Target[1, 1];

						// Editing a client calculation header sets its caption from the R1C1
						// formula, or from Value2 when there is none. A refresh follows without
						// update.
						if (isACalc && (oCalcMem.MemberType == MemberInfo.MemberTypes.ClientCalculation))
						{
							oGrid.Report.ClientCalculatedMembers[oCalcMem.UniqueName].Caption = firstCell.FormulaR1C1 == null ? firstCell.Value2.ToString() : firstCell.FormulaR1C1.ToString();
							HasMadeUpdate = true;
							bUpdateIfRequired = false;
						}
						else if (isACalc && (oCalcMem.MemberType == MemberInfo.MemberTypes.Member) && oWritebackWB.GridOvertypingCreatesAlias)
						{
							// When grid overtyping creates aliases, the typed text becomes a cube
							// alias. The MemberInfo at that axis position is then replaced in
							// place, keeping its other properties. HasMadeUpdate stays false, so
							// no refresh follows.
							string aliasText = oXLTarget.Text;
							new CubeAliasController(WorkbookSet.DataEngine, oWritebackWB).AddMemberAlias(oGrid.Report.Connection, oCalcMem.UniqueName, aliasText);

							Axes axes;
							int iAxisMemberIdx, iMemberPositionIdx;

							oGrid.GetMemberPosition(oXLTarget.Location, out axes, out iAxisMemberIdx, out iMemberPositionIdx);

							var axisMembers = axes == Axes.Columns ? oGrid.MembersOnColumns : oGrid.MembersOnRows;
							
							axisMembers[iAxisMemberIdx][iMemberPositionIdx] = new MemberInfo(
								oCalcMem.UniqueName,
								aliasText, 
								oCalcMem.LevelNumber,
								oCalcMem.DisplayInfo,
								oCalcMem.Props,
								oCalcMem.MemberType);
						}
						else
						{
							// For a data cell whose member path contains a client calculation, the
							// first such calculation's formula is rebuilt from the edited cell.
							if (oMemberPath != null && oMemberPath.Exists(inf => inf.MemberType == MemberInfo.MemberTypes.ClientCalculation))
							{
								var oDim = oMemberPath.First(inf => inf.MemberType == MemberInfo.MemberTypes.ClientCalculation);
								var realCalc = oGrid.Report.ClientCalculatedMembers[oDim.UniqueName] as ClientCalculatedMember;

								if (realCalc != null)
								{
									string oNewFormula = GetGridCalcFormula(oGrid, firstCell, realCalc);

									// The formula is saved, and a refresh is triggered, only when
									// it differs without regard to case.
									if (!oNewFormula.Equals(realCalc.Formula, StringComparison.InvariantCultureIgnoreCase))
									{
										realCalc.Formula = oNewFormula;
										bUpdateIfRequired = false;
										HasMadeUpdate = true;
									}
								}
							}
							else
							{
								// An ordinary data cell goes to grid writeback; a refresh then
								// uses the pager-preserving path.
								refreshGrid = true;

								try
								{
									using (new ExcelHideUpdate(WorkbookSet.Application))
									{
										// User has changed a standard dimension cell on a grid
										if (!WorkbookSet.LicenseCheck.CanUseWriteback)
											return;

										// Reached only with a writeback license; without it
										// SheetChange returns at once, skipping the refresh and
										// ribbon steps at the end.
										var oGridController = GetGridController(WorkbookSet.GetWorkbook(oXLTarget.ExcelRange), oGrid);
										HasMadeUpdate = oGridController.HandleCellChange(oXLTarget);

										if (HasMadeUpdate)
										{
											// After a successful write, the refresh updates only
											// when the grid's writeback refresh type is Refresh.
											bUpdateIfRequired = oGrid.WritebackRefreshType == Grid.WritebackRefreshTypes.Refresh;
										}

										RefreshWritebackTaskpane();
									}
								}
								catch (WritebackException writebackEx)
								{
									_logger.Error(writebackEx, "Error during writeback");

									// Writes saved offline are appended to the grid's offline
									// list. writeCount is taken first so the exception's own
									// indexes map to list positions: with 3 existing writes,
									// WriteIndex 1 becomes 4.
									if (writebackEx.Reason == WritebackException.Reasons.SavedOffline && writebackEx.Writes != null)
									{
										// Not performed, so standard handling
										int writeCount = oGrid.OfflineWrites.Count;
										oGrid.OfflineWrites.AddRange(writebackEx.Writes);

										// With the Vue UI and the writeback pane enabled, the pane
										// is opened if hidden and the failed writes are
										// highlighted; otherwise the manage-writebacks dialog
										// opens.
										if (WritebackTaskpaneEnabled() && UseVueUI)
										{
											// WritebackTaskPane has been enabled
											if (!this.IsPaneVisible<WPFTaskPane>(TaskPaneFactory.WritebackPane)) //Open taskpane if not already open
											{
												ToggleWritebackTaskPane();
											}

											int[] erroredWriteIndexes = null;
											// WriteIndex -1 means no single index, so WriteIndexes
											// is used; with neither set, the array stays null.
											if (writebackEx.WriteIndex != -1)
											{
												erroredWriteIndexes = new int[] { writeCount + writebackEx.WriteIndex };
											}
											else if (writebackEx.WriteIndexes != null)
											{
												erroredWriteIndexes = writebackEx.WriteIndexes.Select(i => writeCount + i).ToArray();
											}

											var writebackPane = GetWritebackPaneIfCreated();
											if (writebackPane != null)
											{
												var paneControl = writebackPane.HostedControl as WritebackPane;

												paneControl.HighlightErroredWrites(
													oGrid, erroredWriteIndexes, writebackEx);
											}
										}
										else
										{
											// Need to open taskpane inline
											FormExtensions.ShowDialog<IManageWritebacks>(f => f.SetContext(oGrid));
										}
									}
									else
									{
										// Other failures are recorded. With data entry enabled,
										// Excel's Undo reverts the edit with screen updating
										// suspended; otherwise the grid refreshes only if
										// WritebackRefreshAfterError is set.
										WritebackError(oWritebackWB, writebackEx);

										if (oXLTarget.Worksheet.Workbook.DataEntryOptions.EnableDataEntry)
										{
											using (new ExcelHideUpdate(Application, SuspendItems.ScreenUpdating))
												Application.Undo();
										}
										else
										{
											if (oGrid.WritebackRefreshAfterError)
											{
												HasMadeUpdate = true;
											}
										}
									}

								}
								catch (Exception ex)
								{
									UserInterface.MessageBox.Show(ex);
								}
							}
						}

						if (HasMadeUpdate)
						{
							// Writeback changes refresh while keeping pagers; calculation changes
							// use a plain refresh.
							if (refreshGrid)
							{
								RefreshGridMaintainingPagers(oXLTarget.Worksheet, oGrid, bUpdateIfRequired);
							}
							else
							{
								RefreshGrid(oXLTarget.Worksheet, oGrid, bUpdateIfRequired);
							}
						}
					}
					else
					{
						// Try the table for any client calculation change
						Table editedTable;

						// With no grid, the edit is checked against a table at the same location.
						if (oXLTarget.Worksheet.TryGetTable(oXLTarget.Location, out editedTable))
						{
							bool HasMadeUpdate = false;
							Table.ClientCalculation editedCalc;
							// On a calculation column, a header edit sets the title (the R1C1
							// formula if the cell has one, else its text), and a data edit
							// rebuilds the formula.
							if (editedTable.TryGetCalculation(oXLTarget.Location, out editedCalc))
							{
								// Change of table title
								if (editedTable.HeaderArea.Contains(oXLTarget.Location))
								{
									editedCalc.Title = oXLTarget.HasFormula ? oXLTarget.FormulaR1C1 : oXLTarget.Text;
									HasMadeUpdate = true;
								}
								else if (editedTable.DataArea.Contains(oXLTarget.Location))
								{
									// Check for formula change
									string sNewFormula = GetTableCalcFormula(editedTable, oXLTarget, editedCalc);

									if (!sNewFormula.Equals(editedCalc.Formula, StringComparison.InvariantCultureIgnoreCase))
									{
										editedCalc.Formula = sNewFormula;
										HasMadeUpdate = true;
									}
								}
							}
							else if (editedTable.EnableDataEntry)
							{
								// For data-entry tables, the controller collects messages, which
								// are shown joined by newlines after the ribbon is invalidated.
								if (editedTable.DataArea.Contains(oXLTarget.Location))
								{
									var messages = new List<string>();
									var controller = new TableDataEntryController(editedTable, WorkbookSet.DataEngine, oXLTarget.Worksheet);
									controller.HandleCellChange(oXLTarget, messages);

									Menus.InvalidateDataEntryRibbon();
									if (messages.Any())
									{
										FormExtensions.MessageBox(messages.Join(System.Environment.NewLine));
									}
								}
							}

							if (HasMadeUpdate)
							{
								// Tables refresh only after calculation title or formula changes,
								// not after data entry.
								RefreshTable(oXLTarget.Worksheet, editedTable);
							}
						}
						else
						{
							FreestyleReport oFreestyleReport;
							// Freestyle writeback: off-grid entry refreshes the writeback pane, a
							// Cube refresh type refreshes the report, and other types do nothing
							// more.
							if (oXLTarget.Worksheet.TryGetFreestyleReport(oXLTarget.Location, out oFreestyleReport))
							{
								if (oFreestyleReport.WritebackOptions.AllowWriteback)
								{
									try
									{
										// Writeback is taking place
										FreestyleReportController freestyleReportController = new FreestyleReportController(WorkbookSet.DataEngine, WorkbookSet.GetWorkbook(Target), oFreestyleReport);
										freestyleReportController.Writeback(oXLTarget);

										if (oFreestyleReport.WritebackOptions.EntryMode == WritebackEntryMode.OffGrid)
										{
											RefreshWritebackTaskpane();
										}
										else if (oFreestyleReport.WritebackRefreshType == Grid.WritebackRefreshTypes.Cube)
										{
											FreestyleRefresh(oFreestyleReport);
										}
									}
									catch (WritebackException writebackEx)
									{
										// Offline-saved writes are appended to the report's
										// offline list; no error indexes are highlighted here.
										if (writebackEx.Reason == WritebackException.Reasons.SavedOffline && writebackEx.Writes != null)
										{
											// Not performed, so standard handling
											oFreestyleReport.OfflineWrites.AddRange(writebackEx.Writes);

											if (WritebackTaskpaneEnabled() && UseVueUI)
											{
												// WritebackTaskPane has been enabled
												if (!this.IsPaneVisible<WPFTaskPane>(TaskPaneFactory.WritebackPane)) //Open taskpane if not already open
												{
													ToggleWritebackTaskPane();
												}
											}
											else
											{
												// Need to open taskpane inline
												FormExtensions.ShowDialog<IManageWritebacks>(f => f.SetContext(oGrid));
											}
										}
										else
										{
											WritebackError(oWritebackWB, writebackEx);
										}
									}
									catch (Exception ex)
									{
										_logger.Error(ex, "Error during freeform writeback");
										UserInterface.MessageBox.Show(ex);
									}
								}
							}
							else if (oXLTarget.Worksheet.Name == "TalmeVioFormats")
							{
								// Edits on the "TalmeVioFormats" sheet reload the grid format
								// definitions.
								oWritebackWB.GridFormats.SheetChanged();
							}
							else
							{
								try
								{
									// Edits outside every grid, table and freestyle report are
									// checked against SQL areas, and any error is shown.
									SQLAreaController.CheckEditedCell(oWritebackWB, oXLTarget);
								}
								catch(Exception ex)
								{
									UserInterface.MessageBox.Show(ex);
								}
							}
						}
					}

					// Reached after every branch above, unless the unlicensed early return fired.
					Menus.InvalidateDataEntryRibbon();
                    
					RefreshRangeBasedWritebacks();
				}
				
			}
		}

		/// <summary>
		/// Uses the workbook from the parameterless GetWorkbook, which need not be the edited one.
		/// </summary>
		private void RefreshRangeBasedWritebacks()
		{
			var wb = WorkbookSet.GetWorkbook();

			WritebackVueController.RefreshRangeBasedWritebacks(WorkbookSet.DataEngine, wb);
		}

		/// <summary>
		/// Logs the failure, appends a tuple with no event args, the exception and the local time
		/// to the workbook's WritebackExceptions, then shows an exclamation message.
		/// </summary>
		private void WritebackError(Workbook oWB, WritebackException wbex)
		{
			_logger.Error(wbex, "Error during writeback");

			oWB.WritebackExceptions.Add(Tuple.Create<WritebackEventArgs, Exception, DateTime>(null, wbex, DateTime.Now));

			string sMessage = "There was a problem while performing a writeback: " + wbex.Message;

			TalmeVio.Excel.UserInterface.MessageBox.Show(sMessage, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
		}

		/// <summary>
		/// Grids are checked only when the freestyle check found no freestyle report.
		/// </summary>
		private void CheckForDeletedObjects(Range targetRange)
		{
			bool bFoundFreestyle;
			CheckForDeletedFreestyles(targetRange, out bFoundFreestyle);

			if (!bFoundFreestyle)
			{
				CheckForDeletedGrids(targetRange);
			}
		}

		/// <summary>
		/// Each grid whose Location is set but no longer valid prompts the user: Yes removes the
		/// grid, No refreshes it. Grids are collected first and acted on after the loop, so the
		/// sheet's Grids collection is not changed while it is enumerated. Exceptions are
		/// swallowed.
		/// </summary>
		private void CheckForDeletedGrids(Range targetRange)
		{
			try
			{
				var oDeleteList = new List<Grid>();
				var oNormalList = new List<Grid>();
				foreach (var grid in targetRange.Worksheet.Grids)
				{
					if ((grid.Location != null) && !grid.Location.IsValid)
					{
						string sPrompt = String.Format(TextResources.GetString("deleteGridPrompt"), grid);

						if (TalmeVio.Excel.UserInterface.MessageBox.Show(sPrompt, "Grid deleted", System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
							oDeleteList.Add(grid);
						else
							oNormalList.Add(grid);
					}
				}

				if (oDeleteList.Count > 0)
				{
					oDeleteList.ForEach(grid => RemoveGrid(targetRange.Worksheet.Workbook, targetRange.Worksheet, grid, false));
					oDeleteList.Clear();
				}

				if (oNormalList.Count > 0)
				{
					oNormalList.ForEach(grid => RefreshGrid(targetRange.Worksheet, grid, false));
					oNormalList.Clear();
				}
			}
			catch
			{
			}
		}

		#endregion
	}
}
