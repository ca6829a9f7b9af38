/*
 * Keeps the add-in's task pane in step with what is selected in the workbook: a grid, a table, a
 * small multiple chart or a cube treemap. Each Update*Pane method returns early unless the pane
 * exists and is visible. It then detaches its handler from the sub-pane, records the selection
 * through SetSelectedTaskPaneObject, and reads the stored selection field back to set CurrentPane,
 * the context and the handler again. The handlers turn the sub-panes' update and redraw requests
 * into refreshes of the selected object and show any exception in a message box. The same partial
 * class also edits lookup formulas, reruns flex reports, adds slicers from grids, reacts to sheet
 * activation, applies member number formats and fires grid link actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Data.Common;
using System.Xml;
using System.Data;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Threading;
using TalmeVio;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Excel.UserInterface.Controls.TaskPanes;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Excel.UserInterface.Serialisers;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Addin.Advanced;
using TalmeVio.Resources;
using TalmeVio.Collections;
using TalmeVio.Xml.Serialization;
using TalmeVio.Excel.UserInterface.Wpf;
using System.Collections.Immutable;
using TalmeVio.View.SmallMultipleCharts;
using TalmeVio.Excel.Extensions;
using TalmeVio.ViewModel;
using TalmeVio.Excel.Licensing;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.Model.FlexReporting;
using TalmeVio.Excel.Publication.Advanced;

namespace TalmeVio.Excel.Addin
{
	public partial class Core : IDisposable, IClearDataEngineCacheProvider, IConnectionCallbacks
	{
		/// <summary>
		/// Re-shows the pane from the stored selection fields in a fixed priority: grid, then table
		/// (sheet and table both needed), then small multiple chart (also refreshing its formatting
		/// pane), then treemap only when its data source is a cube; with nothing stored the pane is
		/// cleared. forceUpdate only reaches the grid branch, where it lets the grid already shown
		/// be loaded again.
		/// </summary>
		private void RefreshTaskPane(bool forceUpdate = false)
		{
			if (_slicerPaneGrid is not null)
			{
				UpdateGridPane(_slicerPaneGrid, forceUpdate);
			}
			else if (_tablePaneSheet is not null && _tablePaneTable is not null)
			{
				UpdateTablePane(_tablePaneSheet, _tablePaneTable);
			}
			else if (_selectedSmallMultipleChart is not null)
			{
				UpdateSmallMultiplePane(_selectedSmallMultipleChart, false);
				UpdateSmallMultipleFormattingPaneIfVisible();
			}
			else if (_selectedTreemap is not null && _selectedTreemap.Treemap.DataSourceType == TalmeVio.Model.DataSourceTypes.Cube)
			{
				UpdateTreemapCubePane(_selectedTreemap, false);
			}
			else
			{
				ClearTaskPane();
			}
		}

		private void UpdateTaskPaneIfVisible()
		{
			if (TaskPaneVisible)
				UpdateTaskPane();
		}

		/// <summary>
		/// Chooses the pane from the active cell rather than the stored selection: a grid under the
		/// cell wins over a table, and with neither the pane is cleared.
		/// Dispatcher.CurrentDispatcher belongs to the calling thread, so Invoke runs the lambda
		/// synchronously on it.
		/// </summary>
		private void UpdateTaskPane()
		{
			Dispatcher.CurrentDispatcher.Invoke(() =>
			{
				{
					var grd = WorkbookSet.GetGrid(WorkbookSet.ActiveCell);
					if (grd is not null)
					{
						UpdateGridPane(grd);
						return;
					}
				}

				// TryGetTable looks for a table at the active cell's location, so both the active
				// sheet and the active cell must be present first.
				if (WorkbookSet.ActiveSheet is not null && WorkbookSet.ActiveCell is not null && WorkbookSet.ActiveSheet.TryGetTable(WorkbookSet.ActiveCell.Location, out TalmeVio.Model.Table tbl))
				{
					UpdateTablePane(WorkbookSet.ActiveSheet, tbl);
					return;
				}

				ClearTaskPane();
			});
		}

		/// <summary>
		/// Returns without work when the pane isn't created or is hidden, or when grd is the grid
		/// already shown and no force was asked, so selecting cells inside one grid does not reload
		/// the pane each time.
		/// </summary>
		private void UpdateGridPane(TalmeVio.Model.Grid grd, bool forceUpdateForSameGrid = false)
		{
			var paneControl = GetTaskPaneIfCreated();
			if ((paneControl is null) || (!TaskPaneVisible) || ((ReferenceEquals(grd, _slicerPaneGrid)) && (forceUpdateForSameGrid == false)))
				return;

			// While the grid pane sets IgnoreUpdateRequest, the stored selection and the handlers
			// are left as they are.
			if (paneControl.GridPane.IgnoreUpdateRequest == false)
			{
				SetSelectedTaskPaneObject();
				// Detaching before the attach below keeps GridPaneControl_UpdateRequested from
				// being subscribed twice when the same pane is set up again.
				paneControl.GridPane.UpdateRequested -= GridPaneControl_UpdateRequested;
				SetSelectedTaskPaneObject(grd);
				// The field is read back instead of using grd, because SetSelectedTaskPaneObject
				// decides what is stored; if nothing was stored the pane is cleared and no handler
				// is attached.
				if (_slicerPaneGrid is not null)
				{
					paneControl.CurrentPane = ContainerPane.TaskPaneTypes.Grid;
					paneControl.GridPane.SetContext(_slicerPaneGrid);
					paneControl.GridPane.UpdateRequested += GridPaneControl_UpdateRequested;
				}
				else
				{
					paneControl.GridPane.Clear();
				}
			}
		}

		/// <summary>
		/// Refreshes the grid shown in the pane on its own worksheet; an exception goes to a
		/// message box instead of leaving the event handler.
		/// </summary>
		void GridPaneControl_UpdateRequested(object? sender, EventArgs e)
		{
			if (_slicerPaneGrid is not null)
			{
				try
				{
					RefreshGrid(_slicerPaneGrid.Location.Worksheet, _slicerPaneGrid, false);
				}
				catch (System.Exception exc)
				{
					Excel.UserInterface.MessageBox.Show(exc);
				}
			}
		}

		/// <summary>
		/// Returns early when the pane is missing or hidden, like the other pane updates.
		/// </summary>
		private void UpdateTablePane(TalmeVio.Excel.Model.Worksheet worksheet, TalmeVio.Model.Table tbl)
		{
			var paneControl = GetTaskPaneIfCreated();
			if (paneControl is null || (TaskPaneVisible == false))
			{
				return;
			}

			if (paneControl.TabularPane.IgnoreUpdateRequest == false)
			{
				// All three table sub-panes are detached because the previously shown table may
				// have used any of them.
				paneControl.TabularPane.UpdateRequested -= TablePaneControl_UpdateRequested;
				paneControl.VueTabularPane.UpdateRequested -= TablePaneControl_UpdateRequested;
				paneControl.TableTemplatePane.UpdateRequested -= TablePaneControl_UpdateRequested;
				SetSelectedTaskPaneObject(tbl, worksheet);
				if (_tablePaneSheet is not null && _tablePaneTable is not null)
				{
					// A TabularReport query goes to the Vue or classic tabular pane by UseVueUI,
					// both under the TableTemplate pane type; a business table template goes to
					// the template pane; any other table gets a message pane and no handler.
					if (_tablePaneTable.Query is TalmeVio.Data.TabularDefinition.TabularReport)
					{
						paneControl.CurrentPane = ContainerPane.TaskPaneTypes.TableTemplate;

						if (UseVueUI)
						{
							paneControl.VueTabularPane.SetContext(WorkbookSet, WorkbookSet.GetWorkbook(), _tablePaneTable);
							paneControl.VueTabularPane.UpdateRequested += TablePaneControl_UpdateRequested;
						}
						else
						{
							paneControl.TabularPane.SetContext(WorkbookSet, WorkbookSet.GetWorkbook(), _tablePaneTable);
							paneControl.TabularPane.UpdateRequested += TablePaneControl_UpdateRequested;
						}
						return;
					}
					else if (_tablePaneTable.HasBusinessTableTemplate)
					{
						paneControl.CurrentPane = ContainerPane.TaskPaneTypes.TableTemplate;
						paneControl.TableTemplatePane.SetContext(_tablePaneTable);
						paneControl.TableTemplatePane.UpdateRequested += TablePaneControl_UpdateRequested;
						return;
					}
					else
					{
						paneControl.CurrentPane = ContainerPane.TaskPaneTypes.Message;
						paneControl.MessagePane.Message = TextResources.GetString("noSuchTaskPane");
					}
				}
				else
				{
					// When no table was stored, only the classic tabular pane is cleared.
					paneControl.TabularPane.Clear();
				}
			}
		}

		/// <summary>
		/// Only _tablePaneTable is checked; the ! on _tablePaneSheet relies on the sheet being
		/// stored along with the table.
		/// </summary>
		private void TablePaneControl_UpdateRequested(object? sender, EventArgs e)
		{
			if (_tablePaneTable is not null)
			{
				try
				{
					RefreshTable(_tablePaneSheet!, _tablePaneTable);
				}
				catch (System.Exception exc)
				{
					Excel.UserInterface.MessageBox.Show(exc);
				}
			}
		}

		/// <summary>
		/// Skips charts that belong to a workbook other than the current one. Cube charts use the
		/// dynamic chart pane or the small multiple pane by UseDynamicChartTaskPane; other data
		/// sources use the table-chart pane. The ribbon update at the end runs even when the
		/// sub-pane ignores the request.
		/// </summary>
		private void UpdateSmallMultiplePane(TalmeVio.ViewModel.Interfaces.ISmallMultipleChart? chart, bool forceUpdate)
		{
			var paneControl = GetTaskPaneIfCreated();
			if (paneControl is null || (TaskPaneVisible == false))
			{
				return;
			}

			var book = WorkbookSet.GetWorkbook();
			if (chart is not null && !ReferenceEquals(chart.Book, book))
			{
				return;
			}

			ContainerPane.TaskPaneTypes pane;
			TalmeVio.ViewModel.Interfaces.ISmallMultipleTaskPaneCommon taskPane;
			if (((TalmeVio.Model.SmallMultipleChart)chart!.Chart).DataSourceType == TalmeVio.Model.DataSourceTypes.Cube)
			{
				if (UseDynamicChartTaskPane)
				{
					pane = ContainerPane.TaskPaneTypes.DynamicChart;
					taskPane = paneControl.DynamicChartPane;
				}
				else
				{
					pane = ContainerPane.TaskPaneTypes.SmallMultipleChart;
					taskPane = paneControl.SmallMultiplePane;
				}
			}
			else
			{
				pane = ContainerPane.TaskPaneTypes.SmallMultipleTableChart;
				taskPane = paneControl.SmallMultipleTablePane;
			}

			if (taskPane.IgnoreUpdateRequest == false)
			{
				// Both handlers are detached before SetSelectedTaskPaneObject and attached again
				// only for a valid chart, so each is subscribed at most once by this method.
				taskPane.UpdateRequested -= SmallMultiplePaneControl_UpdateRequested;
				taskPane.RedrawRequested -= SmallMultiplePaneControl_RedrawRequested;
				SetSelectedTaskPaneObject(chart);
				// A stored chart that is no longer valid clears the sub-pane instead of receiving
				// a context.
				if (_selectedSmallMultipleChart is not null && _selectedSmallMultipleChart.IsValid)
				{
					paneControl.CurrentPane = pane;
					taskPane.SetContext(WorkbookSet, book!, (TalmeVio.Controller.SmallMultipleChartController)_selectedSmallMultipleChart.Controller, forceUpdate);
					taskPane.UpdateRequested += SmallMultiplePaneControl_UpdateRequested;
					taskPane.RedrawRequested += SmallMultiplePaneControl_RedrawRequested;

					// With the dynamic chart pane, the chart is also updated for that pane after
					// the context is set.
					if (UseDynamicChartTaskPane)
						UpdateChartForDynamicChartTaskPane();
				}
				else
				{
					taskPane.Clear();
				}
			}

			Menus.UpdateSmallMultipleRibbon();
		}

		/// <summary>
		/// Does nothing while _RefreshRequestedFromFormattingPanel is set; otherwise, if the pane
		/// registered as TaskPaneFactory.SMCFormattingPane is visible, it is refreshed with the
		/// current workbook and the chart is then updated for it.
		/// </summary>
		private void UpdateSmallMultipleFormattingPaneIfVisible()
		{
			if (_RefreshRequestedFromFormattingPanel)
				return;

			bool formattingPaneVisible = IsPaneVisible<TalmeVio.Excel.UserInterface.Controls.TaskPanes.WPFTaskPane>(TalmeVio.Excel.Addin.Advanced.TaskPanes.TaskPaneFactory.SMCFormattingPane);
			if (formattingPaneVisible)
			{
				UpdateSmallMultipleFormattingPane();
				UpdateChartForSmallMultipleFormattingTaskPane();
			}
		}
		/// <summary>
		/// Refreshes the formatting pane only if it has been created, passing the current workbook.
		/// </summary>
		private void UpdateSmallMultipleFormattingPane()
		{
			var paneControl = GetPaneIfCreated<TalmeVio.Excel.UserInterface.Controls.TaskPanes.WPFTaskPane>(TalmeVio.Excel.Addin.Advanced.TaskPanes.TaskPaneFactory.SMCFormattingPane);

			if (paneControl is not null)
			{
				var book = WorkbookSet.GetWorkbook();
				paneControl.RefreshTaskPane(book);
			}
		}

		/// <summary>
		/// Passes the selected object to the chart's sub-pane through
		/// SmallMultiplePaneObjectAction, which applies the visibility and workbook checks.
		/// </summary>
		private void SelectSmallMultiplePaneObject(TalmeVio.ViewModel.Interfaces.ISmallMultipleChart chart, object? selected)
		{
			SmallMultiplePaneObjectAction(chart, (taskPane) =>
			{
				taskPane.ObjectSelected(selected);
			});
		}

		/// <summary>
		/// Same path as SelectSmallMultiplePaneObject, but reports a changed object with
		/// ObjectUpdated.
		/// </summary>
		private void UpdateSmallMultiplePaneObject(TalmeVio.ViewModel.Interfaces.ISmallMultipleChart chart, object? changed)
		{
			SmallMultiplePaneObjectAction(chart, (taskPane) =>
			{
				taskPane.ObjectUpdated(changed);
			});
		}

		/// <summary>
		/// Uses the same guards and sub-pane choice as UpdateSmallMultiplePane, but leaves
		/// CurrentPane, context and handlers alone; it only records the chart as selected and runs
		/// action, and only if that sub-pane accepts updates.
		/// </summary>
		private void SmallMultiplePaneObjectAction(TalmeVio.ViewModel.Interfaces.ISmallMultipleChart? chart, Action<TalmeVio.ViewModel.Interfaces.ISmallMultipleTaskPaneCommon> action)
		{
			var paneControl = GetTaskPaneIfCreated();
			if (paneControl is null || (TaskPaneVisible == false))
			{
				return;
			}

			var book = WorkbookSet.GetWorkbook();
			if (chart is not null && !ReferenceEquals(chart.Book, book))
			{
				return;
			}

			TalmeVio.ViewModel.Interfaces.ISmallMultipleTaskPaneCommon taskPane;
			if (((TalmeVio.Model.SmallMultipleChart)chart!.Chart).DataSourceType == TalmeVio.Model.DataSourceTypes.Cube)
			{
				if (UseDynamicChartTaskPane)
				{
					taskPane = paneControl.DynamicChartPane;
				}
				else
				{
					taskPane = paneControl.SmallMultiplePane;
				}
			}
			else
			{
				taskPane = paneControl.SmallMultipleTablePane;
			}

			if (taskPane.IgnoreUpdateRequest == false)
			{
				SetSelectedTaskPaneObject(chart);
				action(taskPane);
			}
		}

		/// <summary>
		/// A pane update request re-runs the selected chart together with its formula, but only
		/// while the chart is still valid.
		/// </summary>
		void SmallMultiplePaneControl_UpdateRequested(object? sender, EventArgs e)
		{
			if ((_selectedSmallMultipleChart is not null) && (_selectedSmallMultipleChart.IsValid))
			{
				try
				{
					_selectedSmallMultipleChart.RefreshChartAndFormula();
				}
				catch (System.Exception exc)
				{
					Excel.UserInterface.MessageBox.Show(exc);
				}
			}
		}

		/// <summary>
		/// A redraw request passes the pane's PropertyChangedEventArgs on to RedrawChart, so the
		/// chart receives the property change that caused it.
		/// </summary>
		void SmallMultiplePaneControl_RedrawRequested(object? sender, PropertyChangedEventArgs e)
		{
			if ((_selectedSmallMultipleChart is not null) && (_selectedSmallMultipleChart.IsValid))
			{
				try
				{
					_selectedSmallMultipleChart.RedrawChart(e);
				}
				catch (System.Exception exc)
				{
					Excel.UserInterface.MessageBox.Show(exc);
				}
			}
		}

		private void SmallMultipleFormattingPaneObjectAction(TalmeVio.ViewModel.Interfaces.ISmallMultipleChart? chart, Action<TalmeVio.ViewModel.Interfaces.ISmallMultipleTaskPaneCommon> action)
		{
		}

		/// <summary>
		/// Acts like SmallMultiplePaneControl_UpdateRequested, refreshing the valid selected chart
		/// and its formula.
		/// </summary>
		void SmallMultipleFormattingPaneControl_UpdateRequested(object? sender, EventArgs e)
		{
			if ((_selectedSmallMultipleChart is not null) && (_selectedSmallMultipleChart.IsValid))
			{
				try
				{
					_selectedSmallMultipleChart.RefreshChartAndFormula();
				}
				catch (System.Exception exc)
				{
					Excel.UserInterface.MessageBox.Show(exc);
				}
			}
		}

		/// <summary>
		/// Acts like SmallMultiplePaneControl_RedrawRequested, forwarding the change arguments to
		/// RedrawChart.
		/// </summary>
		void SmallMultipleFormattingPaneControl_RedrawRequested(object? sender, PropertyChangedEventArgs e)
		{
			if ((_selectedSmallMultipleChart is not null) && (_selectedSmallMultipleChart.IsValid))
			{
				try
				{
					_selectedSmallMultipleChart.RedrawChart(e);
				}
				catch (System.Exception exc)
				{
					Excel.UserInterface.MessageBox.Show(exc);
				}
			}
		}
		/// <summary>
		/// Only cube treemaps have a pane here; for other data sources the pane is left as it is.
		/// </summary>
		private void UpdateTreemapPane(TalmeVio.ViewModel.Interfaces.ITreemap treemap, bool forceUpdate)
		{
			if (treemap.Treemap.DataSourceType == TalmeVio.Model.DataSourceTypes.Cube)
			{
				UpdateTreemapCubePane(treemap, false);
			}
		}

		/// <summary>
		/// Same pattern as the grid pane: detach, record the treemap, then set context and reattach
		/// only if _selectedTreemap is still stored.
		/// </summary>
		private void UpdateTreemapCubePane(TalmeVio.ViewModel.Interfaces.ITreemap treemap, bool forceUpdate)
		{
			var paneControl = GetTaskPaneIfCreated();
			if (paneControl is null || (TaskPaneVisible == false))
			{
				return;
			}

			if (paneControl.TreemapCubePane.IgnoreUpdateRequest == false)
			{
				paneControl.TreemapCubePane.UpdateRequested -= UpdateTreemapCubePane_UpdateRequested;
				SetSelectedTaskPaneObject(treemap);
				if (_selectedTreemap is not null) //in case it has been deleted after the selection
				{
					paneControl.CurrentPane = ContainerPane.TaskPaneTypes.TreemapCube;
					paneControl.TreemapCubePane.SetContext(WorkbookSet, WorkbookSet.GetWorkbook(), _selectedTreemap.Controller, forceUpdate);
					paneControl.TreemapCubePane.UpdateRequested += UpdateTreemapCubePane_UpdateRequested;
				}
				else
				{
					paneControl.TreemapCubePane.Clear();
				}
			}
		}

		/// <summary>
		/// Refreshes the selected treemap and its formula, showing any exception in a message box.
		/// </summary>
		void UpdateTreemapCubePane_UpdateRequested(object? sender, EventArgs e)
		{
			if (_selectedTreemap is not null)
			{
				try
				{
					_selectedTreemap.RefreshChartAndFormula();
				}
				catch (System.Exception exc)
				{
					Excel.UserInterface.MessageBox.Show(exc);
				}
			}
		}

		/// <summary>
		/// Opens the member lookup editor when the active cell's formula, lower-cased, starts with
		/// one of three calls; returns true once a formula is recognised, even if the dialog is
		/// cancelled, and false otherwise. The "(" ends each prefix, so "=XL3MemberLookup(" doesn't
		/// match "=xl3member(" and keeps XL3Member as the name only for that exact call.
		/// </summary>
		internal bool ShowEditMemberLookup()
		{
			using (Excel.Model.ExcelSafeLocale.BeginSafeLocale())
			{
				var workbook = WorkbookSet.GetWorkbook();
				var rng = WorkbookSet.ActiveCell;
				bool showedMemberLookup = false;

				if ((rng is not null) && (rng.HasFormula))
				{
					string strFormula = rng.Formula.ToLower();

					if (strFormula.StartsWith("=xl3memberlookup(") || strFormula.StartsWith("=xl3member(") || strFormula.StartsWith("=xl3flexmember("))
					{
						// Vue UI that doesn't have FlexMember support
						if (UseVueUI)
						{
							// The Vue path returns its own result and skips the classic dialog,
							// including for flex member formulas.
							return (ShowVueInsertMemberLookup());
						}

						using (InsertMemberLookup objInsertMemberLookup = new InsertMemberLookup())
						{
							string strFormulaName = "XL3Member";

							if (strFormula.StartsWith("=xl3memberlookup("))
								strFormulaName = "XL3MemberLookup";
							else if (strFormula.StartsWith("=xl3flexmember("))
								strFormulaName = "XL3FlexMember";

							objInsertMemberLookup.InitInsertMemberLookup(WorkbookSet, workbook);
							objInsertMemberLookup.EditExisting(rng, strFormulaName);

							// Only OK applies the edit; a cancel leaves the cell's formula as it
							// was.
							if (objInsertMemberLookup.ShowDialog() == DialogResult.OK)
							{
								objInsertMemberLookup.ApplyChanges(strFormulaName);

								//Flex Reporting - if an edit has occurred to a FlexMember function then the relevant flex path may
								//need to be rerun so check here and move over to the appropriate function
								if (strFormulaName == "XL3FlexMember")
								{
									workbook.FlexPaths.CheckEditedCell(rng);
									TryRerunFlexReports(workbook);
								}
								CalculateIfInAutomaticMode();
							}
						}

						showedMemberLookup = true;
					}
				}

				return showedMemberLookup;
			}
		}

		/// <summary>
		/// Runs only with queued flex paths and the query engine in its first pass. Paths are taken
		/// from the end and removed before running; a path whose filter area is missing or invalid
		/// is dropped without a rerun. Each rerun starts at the top-left cell of the filter area,
		/// with screen updates hidden for the whole loop.
		/// </summary>
		private void TryRerunFlexReports(Excel.Model.Workbook oWB)
		{
			if (oWB.FlexPaths.RerunFlexPaths.Count > 0 && oWB.QueryEngine.FirstPass) // Only rerun first pass flex paths, FogCreek TFS 261021
			{
				var oFC = new FormulaController(WorkbookSet.DataEngine, oWB);

				using (new ExcelHideUpdate(WorkbookSet.Application))
				{
					while (oWB.FlexPaths.RerunFlexPaths.Count > 0)
					{
						//We must rerun the Flex paths on a LIFO basis
						FlexPath oFP = oWB.FlexPaths.RerunFlexPaths.Last();
						oWB.FlexPaths.RerunFlexPaths.Remove(oFP);


						if (oFP.FilterArea is not null && oFP.FilterArea.IsValid)
						{
							oFC.ReRunFlexReport(oFP.FilterArea[0, 0]);
						}
					}

				}
			}
		}

		/// <summary>
		/// Acts only when the active cell lies on a grid member in the Unused axis. Builds a new
		/// report on the grid's connection, makes a list-box slicer from it, adds it to the sheet
		/// and grid, then includes the slicer's selection in the grid dimension and refreshes the
		/// pane with force.
		/// </summary>
		internal void GridAddSlicer()
		{
			var rng = WorkbookSet.ActiveCell;
			var grd = GetActiveGrid(rng);
			if (grd is not null)
			{
				grd.GetMemberPosition(rng.Location, out Axes axes, out int dimensionIndex, out int memberIndex);
				if (axes == Axes.Unused)
				{
					Report slicerReport = WorkbookSet.DataEngine.BuildReport(grd.Report.Connection, false);

					//Clear the Non axes
					{
						// Walking from the end keeps the indices of unvisited dimensions valid if
						// Move takes a dimension out of the Unused list.
						for (int i = slicerReport.Axes[Axes.Unused].Dimensions.Count - 1; i >= 0; i--)
						{
							slicerReport.Axes[Axes.Unused].Dimensions[i].Move(Axes.Filters);
						}
					}

					//Determine the dimension to add as a slicer - could be a filter or a non
					Dimension dim = grd.Report.Axes[axes].Dimensions[dimensionIndex];
					string dimension = dim.UniqueName;
					var sheet = rng.Worksheet;
					var wb = sheet.Workbook;

					if (dim.MemberSelections.Count > 0)
					{
						//Already exists as a filter or a slicer - ask the user what to do
						switch (Excel.UserInterface.MessageBox.Show(TextResources.GetString("slicerExists"), TextResources.AddinName, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Exclamation))
						{
							// Cancel stops before anything is added to the sheet; Yes clears the
							// existing selections; No keeps them and adds the slicer selection
							// next to them.
							case DialogResult.Cancel:
								return;
							case DialogResult.Yes:
								dim.MemberSelections.Clear();
								break;
						}
					}


					//Flip to the dimension axes to make life easy later
					var slicerDimension = slicerReport.FindDimension(dimension);
					slicerDimension.Move(Axes.Filters);


					Level level;
					// When the hierarchy has no ALL_MEMBER property, the level at index 0 is
					// looked up by its unique name and selected on the slicer dimension.
					if (WorkbookSet.DataEngine.GetHierProp(slicerReport.Connection, slicerDimension.UniqueName, "ALL_MEMBER") == null)
					{
						string levelUniqueName = WorkbookSet.DataEngine.GetLevelProp(slicerReport.Connection, slicerDimension.UniqueName, 0, "LEVEL_UNIQUE_NAME")!;
						level = WorkbookSet.DataEngine.InitLevel(slicerReport.Connection, levelUniqueName);

						//Add it to the report, it gets added back in FillInDerivedProperties later
						slicerDimension.MemberSelections.Add(new MemberSelection(level));
					}


					// Create our custom slicer
					var slicer = new TalmeVio.Model.DimensionSlicer(slicerReport, TalmeVio.Model.DimensionSlicer.DimensionSlicerType.Listbox);

					//Deselect all members on the slicer - from within an unknown elements handling context so that any relevant dependencies are resolved properly
					using (var reader = new Xml.Serialization.UnknownElementReader(wb.ReadCustomXml))
					{
						// The grid's filter members are indexed by dimensionIndex, the same index
						// used to find dim above.
						slicer.SetMembersSelected(WorkbookSet.DataEngine.GetFilterMembers(grd.Report, false)[dimensionIndex]);
					}

					//Add the slicer to the worksheet - must happen before 'AddDimensionSlicerControl'
					sheet.DimensionSlicers.Add(slicer);


					// Add the slicer to the Grid
					AddDimensionSlicerControl(sheet.Workbook, rng.Worksheet, slicer);

					// Add the slicer selection item into the grid report
					var memberSelection = new MemberSelection(new TalmeVio.Model.DimensionSlicerSelectionItem(wb, slicer), MemberSelectionType.Include);
					dim.MemberSelections.Add(memberSelection);

					new TalmeVio.Controller.ReportLinkController(wb).UpdateCustomSelectionLinks(grd);

					RefreshTaskPaneIfVisible(true);
				}
			}
		}

		public bool GridRibbonVisible { get; internal set; }

		/// <summary>
		/// SheetActivate compares this with the ribbon's own dashboard tab state and invalidates
		/// the dashboard ribbon on a mismatch.
		/// </summary>
		public bool DashboardRibbonVisible { get; internal set; }

		public bool DataEntryRibbonVisible { get; internal set; }

		/// <summary>
		/// Updates panes and ribbon first. With delayed control creation, a sheet's controls are
		/// made on its first activation under hidden updates, suspended grid formats and protection
		/// handling. A sheet flagged for redraw has the flag reset and all controls shown;
		/// otherwise only its charts are notified. Dashboard sheets then get the view model, a
		/// resize check and their tab.
		/// </summary>
		internal void SheetActivate(Microsoft.Office.Interop.Excel.Worksheet worksheet)
		{
			UpdateVisiblePanes();
			Menus.UpdateRibbon(false);

			var sheet = WorkbookSet.GetWorksheet(worksheet);
			if (WorkbookSet.UserSettings.DelayControlCreation && !sheet.ControlsCreated)
			{
				using (new ExcelHideUpdate(Application, true))
				using (new TalmeVio.Model.Workbook.SuspendUpdateGridFormats(sheet.Workbook))
				using (new ExcelProtectionHandler(sheet.Workbook))
				{
					ShowUserControls(sheet);
					ExcelBookReportsSerialiser.RedrawScrollableViewports(sheet.Workbook, sheet);
				}
			}

			if (sheet is not null && sheet.RedrawUserControls)
			{
				sheet.RedrawUserControls = false;
				ExcelUserInterfaces.SetUserControlsVisibility(WorkbookSet, sheet, true);
			}
			else
			{
				RedrawExcelControlsOnActivate(sheet);
			}

			if (DashboardRibbonVisible != Menus.GetDashboardRibbonTabVisible())
				Menus.InvalidateDashboardRibbon();

			if (sheet is not null && sheet.IsDashboard)
			{
				var dashboardPane = GetDashboardPaneIfCreated();
				if (dashboardPane is not null)
				{
					((TalmeVio.ViewModel.Interfaces.IDashboardManager)dashboardPane.HostedControl).SetViewModel(ExcelDashboardHelper.GetViewModel(WorkbookSet.ActiveSheet));
				}

				ExcelDashboardHelper.HandlePossibleWindowResize(Application.ActiveWindow);
				Menus.ActivateDashboardTab();
			}
		}

		/// <summary>
		/// On non-dashboard sheets each small multiple chart is matched to its OLE object by Guid
		/// and told the sheet was activated; charts with no matching object are skipped by ?.
		/// </summary>
		private static void RedrawExcelControlsOnActivate(TalmeVio.Excel.Model.Worksheet oSheet)
		{
			if (!oSheet.IsDashboard)
			{
				foreach (TalmeVio.Model.SmallMultipleChart smc in oSheet.SmallMultipleCharts)
				{
					oSheet.GetOleObject<TalmeVio.ViewModel.Interfaces.ISmallMultipleChart>(smc2 => smc2.Guid == smc.Guid)?.SheetActivated();
				}
			}
		}

		/// <summary>
		/// Chart events for the deactivated sheet's workbook are detached, then the pane is rebuilt
		/// from the active cell if visible.
		/// </summary>
		internal void SheetDeactivate(Microsoft.Office.Interop.Excel.Worksheet worksheet)
		{
			AttachChartEvents(WorkbookSet.GetWorkbook(worksheet), false);
			UpdateTaskPaneIfVisible();
		}

		/// <summary>
		/// With an active cell, opens either the Vue property lookup or the classic dialog in edit
		/// mode for that cell.
		/// </summary>
		internal void ShowEditPropertyLookup()
		{
			if (WorkbookSet.ActiveCell is null)
				return;

			if (UseVueUI)
			{
				ShowVueInsertPropertyLookup();
				return;
			}

			using (InsertMemberProperty objInsertMemberProperty = new InsertMemberProperty())
			{
				objInsertMemberProperty.InitInsertMemberProperty(WorkbookSet);
				objInsertMemberProperty.EditExisting(WorkbookSet.ActiveCell);
				objInsertMemberProperty.ShowDialog();
			}
		}

		/// <summary>
		/// Works only when the active cell resolves to a member of a grid dimension; when the form
		/// reports a change, that grid is refreshed and then the other reports that need it.
		/// </summary>
		internal void ApplyMemberNumberFormat()
		{
			var rng = WorkbookSet.ActiveCell;
			if (rng is null)
				return;

			if (GetDimensionMember(rng, out TalmeVio.Model.Grid grd, out Dimension dim, out TalmeVio.Data.MemberInfo member))
			{
				bool formatChanged = false;
				if (member.MemberType == TalmeVio.Data.MemberInfo.MemberTypes.ClientCalculation)
				{
					// Calculated members have their format stored under the fixed
					// "TalmeVioCalculation" key with the caption. Regular members and measures use
					// the dimension and unique name. Other member types open no form.
					formatChanged = FormatMemberForm.ShowFormatForm("TalmeVioCalculation", member.Caption, WorkbookSet, false, true);
				}
				else if (member.MemberType == TalmeVio.Data.MemberInfo.MemberTypes.Member || member.MemberType == TalmeVio.Data.MemberInfo.MemberTypes.Member)
				{
					formatChanged = FormatMemberForm.ShowFormatForm(dim.UniqueName, member.UniqueName, WorkbookSet, false, true);
				}

				if (formatChanged)
				{
					RefreshGrid(rng.Worksheet, grd, false);
					RefreshRequiredReports();
				}
			}
		}

		/// <summary>
		/// action is a row index into grd.ActionList; with three rows, 0 to 2 run and 3 or more do
		/// nothing. When the grid tracks the active cell and waits for an action, tracking is
		/// updated before the row's first cell is passed to the link handler.
		/// </summary>
		internal void HandleGridLinkAction(int action)
		{
			var grd = GetActiveGrid();
			if (grd is null)
				return;

			if (grd.ActionList is not null && grd.ActionList.RowCount > action)
			{
				if (grd.ActiveCellTracking && grd.TrackWaitForAction)
					UpdateGridTracking(WorkbookSet.ActiveCell, true);

				var actionCell = grd.ActionList[action, 0];
				Ctrl_LinkActivateRequired(null, new TalmeVio.ViewModel.Interfaces.LinkActivateRequiredEventArgs(actionCell, null));
			}
		}
	}
}
