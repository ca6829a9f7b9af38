/*
 * Applies grid edits for the workbook controller, mostly as undoable actions. A public method
 * names an Action, a private helper records the state before the change and adds a Command, and
 * ExecuteAndAddAction runs and records it. The Command's first delegate calls an Exec method and
 * its second puts back the recorded state. Each Exec method calls OnBeforeGridChanged before its
 * GridController call and OnAfterGridChanged after it, though sort, rank and filter make the
 * second call only when the controller reports success. The drill, axis-menu and breakout
 * forwarders record nothing, and the small-multiple and lookup methods build new grids.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Web;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.View;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Repository;
using TalmeVio.Web.SpreadsheetFunctions;
using TalmeVio.Xml;
using TalmeVio.Xml.Serialization;
using System.Xml.Serialization;
using TalmeVio.Web.Mvc.View.GridSerialising;
using Action = TalmeVio.Controller.Action;
using SmallMultipleChart = TalmeVio.Model.SmallMultipleChart;

namespace TalmeVio.Web.Mvc.Controller
{
	public partial class WebBookController : UndoableController, IWebBookController, IBookController, IDisposable
	{
		#region Dimension
		/// <summary>
		/// Used by undo paths to put back whole dimension definitions saved earlier. Each dimension
		/// goes through controller.SelectMembers in list order, all inside one before/after pair,
		/// so the grid is notified once per batch.
		/// </summary>
		private void SelectMembersExec(Grid grd, List<Dimension> NewDimensions, bool ClearDrivenRange)
		{
			OnBeforeGridChanged(grd);

			GridController controller = CreateGridController(grd);
			foreach (Dimension dim in NewDimensions)
			{
				controller.SelectMembers(dim);
			}

			OnAfterGridChanged(grd);
		}

        #region Select Members
        /// <summary>
        /// The description carries dim.Caption. The helper only adds the command, and
        /// ExecuteAndAddAction then runs it and records the action for undo.
        /// </summary>
        public void GridSelectMembers(Grid grd, Dimension dim, IEnumerable<string> MemberNames, MemberSelectionType Type)
		{
			string desc = "Select Members of " + dim.Caption;
			Action action = CreateAction(desc);

			SelectMembers(grd, dim, MemberNames, Type, action);

			ExecuteAndAddAction(action);
		}

		/// <summary>
		/// The clone is made when the command is built, before the first delegate runs. The undo
		/// delegate therefore holds the definition as it was before the new members were applied to
		/// the live dim.
		/// </summary>
		private void SelectMembers(Grid grd, Dimension dim, IEnumerable<string> MemberNames, MemberSelectionType Type, Action action)
		{
			
			// Clone dim to save it in the undo AND the command
			Dimension OldDimension = CloneDimension(grd.Report.Connection, dim);

			// create commands
			Command setDimsCmd = new Command(
				delegate
				{
					SelectMembersExec(grd, dim, MemberNames, Type);
				},
				delegate
				{
					// Restores through the list overload, which calls SelectMembers with the whole
					// cloned dimension rather than with a list of names.
					SelectMembersExec(grd, OldDimension, false);

					// If we're applying after custom members have been made then remove them
					foreach (var ms in OldDimension.MemberSelections)
						if (ms.Item is CustomSelectionItem)
						{
                            // Only selections whose Item is a CustomSelectionItem are taken out of
                            // Book.CustomSelectionItems. Other selections in the clone stay as
                            // they are.
                            Book.CustomSelectionItems.Remove((CustomSelectionItem)ms.Item);
						}

				});

			action.Commands.Add(setDimsCmd);
		}

        /// <summary>
        /// Builds a new Dimension by unique name and copies the definition into it through its Xml
        /// property. It then rebuilds the copy against the connection, so the result comes from the
        /// serialized XML and not from the live dimension's state.
        /// </summary>
        private Dimension CloneDimension(Data.Connection conn, Dimension dim)
        {
            var newDim = DataEngine.InitDimension(conn, dim.UniqueName);
            // Book.ReadCustomXml is active only while the XML is assigned. The scope is disposed
            // before RebuildDimension runs.
            using (new UnknownElementReader(Book.ReadCustomXml))
            {
                newDim.Xml = dim.Xml;
            }
            DataEngine.RebuildDimension(conn, newDim);
            return newDim;
        }
		#endregion


		/// <summary>
		/// The controller applies the member names with the given selection type to this one
		/// dimension.
		/// </summary>
		private void SelectMembersExec(Grid grd, Dimension dim, IEnumerable<string> MemberNames, MemberSelectionType SelectionType)
		{
			OnBeforeGridChanged(grd);

			CreateGridController(grd).SelectMembers(dim, MemberNames, SelectionType);

			OnAfterGridChanged(grd);
		}

		/// <summary>
		/// One cell gives "Keep only " plus its unique name. Three cells give "Keep only 3
		/// members", and an empty list gives "Keep only 0 members".
		/// </summary>
		public void GridKeepOnly(Grid grd, List<GridMemberCell> cells)
		{
			string desc = "Keep only ";
			if (cells.Count == 1)
		    {
		       desc += cells[0].UniqueName;
            }
			else
			{
				desc += cells.Count.ToString() + " members";
			}

			Action action = CreateAction(desc);

			KeepOnly(grd, cells, action);

			ExecuteAndAddAction(action);
		}

		/// <summary>
		/// Keep-only can change several dimensions at once, so every dimension touched by the cells
		/// is snapshotted before the change.
		/// </summary>
		private void KeepOnly(Grid grd, List<GridMemberCell> cells, Action action)
		{

			List<Dimension> OldDimensionReferences = new List<Dimension>();
			// Each cell's Axis and Dimension indexes locate its dimension in the report. Contains
			// stops duplicates, so three cells with two in row dimension 0 and one in column
			// dimension 1 give two entries.
			foreach (GridMemberCell cell in cells)
			{
				Dimension dim = grd.Report.Axes[cell.Axis].Dimensions[cell.Dimension];
				if (!(OldDimensionReferences.Contains(dim)))
				{
					OldDimensionReferences.Add(dim);
				}
			}

			// These clones are taken while the command is built. Undo restores them all in one
			// SelectMembersExec batch.
			List<Dimension> OldDimensions = new List<Dimension>();
			foreach (var dim in OldDimensionReferences)
			{
				Dimension oldDim = CloneDimension(grd.Report.Connection, dim);
				OldDimensions.Add(oldDim);
			}

			Command keepOnlyCmd = new Command(
				delegate
				{
					// The same cells list is reused if the action is redone after undo.
					KeepOnlyExec(grd, cells);
				},
				delegate
				{
					SelectMembersExec(grd, OldDimensions, false);
				});

			action.Commands.Add(keepOnlyCmd);
		}

		/// <summary>
		/// The controller works out the new selection from the cells themselves.
		/// </summary>
		private void KeepOnlyExec(Grid grd, List<GridMemberCell> cells)
		{
			OnBeforeGridChanged(grd);

			CreateGridController(grd).KeepOnly(cells);

			OnAfterGridChanged(grd);
		}

		/// <summary>
		/// Builds the description the same way as GridKeepOnly. For example, two cells give "Keep
		/// all except 2 members".
		/// </summary>
		public void GridKeepAllExcept(Grid grd, List<GridMemberCell> cells)
		{
			string desc = "Keep all except ";
			if (cells.Count == 1)
			{
				desc += cells[0].UniqueName;
			}
			else
			{
				desc += cells.Count.ToString() + " members";
			}

			Action action = CreateAction(desc);

			KeepAllExcept(grd, cells, action);

			ExecuteAndAddAction(action);
		}

		/// <summary>
		/// Follows the keep-only pattern: it gathers the distinct dimensions, clones them, and
		/// restores the clones on undo.
		/// </summary>
		private void KeepAllExcept(Grid grd, List<GridMemberCell> cells, Action action)
		{
			

			List<Dimension> OldDimensionReferences = new List<Dimension>();
			foreach (GridMemberCell cell in cells)
			{
				Dimension dim = grd.Report.Axes[cell.Axis].Dimensions[cell.Dimension];
				if (!(OldDimensionReferences.Contains(dim)))
				{
					OldDimensionReferences.Add(dim);
				}
			}

			List<Dimension> OldDimensions = new List<Dimension>();
			foreach (var dim in OldDimensionReferences)
			{
				Dimension oldDim = CloneDimension(grd.Report.Connection, dim);
				OldDimensions.Add(oldDim);
			}

			// Undo puts back every touched dimension's full definition rather than reversing the
			// exclusion.
			Command keepAllExceptCmd = new Command(
				delegate
				{
					KeepAllExceptExec(grd, cells);
				},
				delegate
				{
					SelectMembersExec(grd, OldDimensions, false);
				});

			action.Commands.Add(keepAllExceptCmd);
		}

		private void KeepAllExceptExec(Grid grd, List<GridMemberCell> cells)
		{
			OnBeforeGridChanged(grd);

			CreateGridController(grd).KeepAllExcept(cells);

			OnAfterGridChanged(grd);
		}
		#endregion


		#region Set Function

		public void GridSort(Grid grd, Axes axis, int Member, bool Asc, bool Preserve)
		{
			string desc = "Sort Grid";
			Action action = CreateAction(desc);

			GridSort(grd, axis, Member, Asc, Preserve, action);

			ExecuteAndAddAction(action);
		}

		/// <summary>
		/// sort is declared outside the delegates, so both capture the same variable. The first
		/// delegate fills it through the out parameter, and the second removes that exact Sorting.
		/// Before the first delegate has run, sort is still null.
		/// </summary>
		private void GridSort(Grid grd, Axes axis, int Member, bool Asc, bool Preserve, Action action)
		{
			Sorting sort = null;

			Command setSortingCmd = new Command(
				delegate
				{
					GridSortExec(grd, axis, Member, Asc, Preserve, out sort);
				},
				delegate
				{
					GridSetFunctionRemove(grd, sort);
				});

			action.Commands.Add(setSortingCmd);
		}

		/// <summary>
		/// The axis is passed as a flag that is true only for Axes.Columns. OnAfterGridChanged runs
		/// only when ApplyGridSort returns true.
		/// </summary>
		private void GridSortExec(Grid grd, Axes axis, int Member, bool Asc, bool Preserve, out Sorting sort)
		{
			OnBeforeGridChanged(grd);

			if (CreateGridController(grd).ApplyGridSort(Member, (axis == Axes.Columns), Asc, Preserve, out sort))
			{
				OnAfterGridChanged(grd);
			}
		}

		public void GridRank(Grid grd, Axes axis, int Member, bool Top, int Count)
		{
			string desc = "Sort Grid";
			Action action = CreateAction(desc);

			GridRank(grd, axis, Member, Top, Count, action);

			ExecuteAndAddAction(action);
		}

		/// <summary>
		/// Uses the same captured-variable pattern as sorting, with the Ranking produced by the
		/// first delegate removed on undo.
		/// </summary>
		private void GridRank(Grid grd, Axes axis, int Member, bool Top, int Count, Action action)
		{
			Ranking rank = null;

			Command setRankingCmd = new Command(
				delegate
				{
					GridRankExec(grd, axis, Member, Top, Count, out rank);
				},
				delegate
				{
					GridSetFunctionRemove(grd, rank);
				});

			action.Commands.Add(setRankingCmd);
		}

		/// <summary>
		/// Top and Count go unchanged to ApplyGridRank, and OnAfterGridChanged runs only when it
		/// returns true.
		/// </summary>
		private void GridRankExec(Grid grd, Axes axis, int Member, bool Top, int Count, out Ranking rank)
		{
			OnBeforeGridChanged(grd);

			if (CreateGridController(grd).ApplyGridRank(Member, (axis == Axes.Columns), Top, Count, out rank))
			{
				OnAfterGridChanged(grd);
			}
		}

		public void GridFilter(Grid grd, Axes axis, int Member, ComparisonOperators Op, double Value)
		{
			string desc = "Sort Grid";
			Action action = CreateAction(desc);

			GridFilter(grd, axis, Member, Op, Value, action);

			ExecuteAndAddAction(action);
		}

		/// <summary>
		/// The Filter created by ApplyGridFilter is captured so that undo can remove that one set
		/// function.
		/// </summary>
		private void GridFilter(Grid grd, Axes axis, int Member, ComparisonOperators Op, double Value, Action action)
		{
			Filter filter = null;

			Command setFilterCmd = new Command(
				delegate
				{
					GridFilterExec(grd, axis, Member, Op, Value, out filter);
				},
				delegate
				{
					GridSetFunctionRemove(grd, filter);
				});

			action.Commands.Add(setFilterCmd);
		}

		/// <summary>
		/// Op and Value are passed through as they are, and the change event fires only when
		/// ApplyGridFilter succeeds.
		/// </summary>
		private void GridFilterExec(Grid grd, Axes axis, int Member, ComparisonOperators Op, double Value, out Filter filter)
		{
			OnBeforeGridChanged(grd);

			if (CreateGridController(grd).ApplyGridFilter(Member, (axis == Axes.Columns), Op, Value, out filter))
			{
				OnAfterGridChanged(grd);
			}
		}

		/// <summary>
		/// Shared by sort, rank and filter as their undo. It removes the single set function that
		/// the matching Exec call produced.
		/// </summary>
		private void GridSetFunctionRemove(Grid grd, SetFunction setfunc)
		{
			OnBeforeGridChanged(grd);

			CreateGridController(grd).RemoveGridSetFunction(grd, setfunc);

			OnAfterGridChanged(grd);
		}

		public void GridClearSetFunctions(Grid grd, Axes axis, int Member)
		{
			string desc = "Sort Grid";
			Action action = CreateAction(desc);

			GridClearSetFunctions(grd, axis, Member, action);

			ExecuteAndAddAction(action);
		}

		/// <summary>
		/// Set functions are cleared on the opposite axis. For example, axis Columns clears those
		/// on the Rows dimensions.
		/// </summary>
		private void GridClearSetFunctions(Grid grd, Axes axis, int Member, Action action)
		{
			Axes opAxis = (axis == Axes.Columns) ? Axes.Rows : Axes.Columns;
			// ClearSetFunctions empties each dimension's list, so each dimension's list is kept for undo.
			Dictionary<Dimension, List<SetFunction>> funcs = grd.Report.Axes[opAxis].Dimensions.ToDictionary(d => d, d => d.SetFunctions.ToList());

			// The snapshot is taken when the command is built. Each list is copied with ToList, so
			// clearing the live lists does not empty the saved ones.
			Command clearSetFunctionsCmd = new Command(delegate
			{
				GridClearSetFunctionsExec(grd, axis, Member);
			},
			delegate
			{
				GridSetFunctionAdd(grd, funcs);
			});

			action.Commands.Add(clearSetFunctionsCmd);
		}

		/// <summary>
		/// The opposite axis is worked out the same way as during setup, so undo's snapshot covers
		/// the same dimensions that this call clears.
		/// </summary>
		private void GridClearSetFunctionsExec(Grid grd, Axes axis, int Member)
		{
			OnBeforeGridChanged(grd);

			Axes opAxis = (axis == Axes.Columns) ? Axes.Rows : Axes.Columns;

			CreateGridController(grd).ClearSetFunctions(opAxis);

			OnAfterGridChanged(grd);
		}

		/// <summary>
		/// AddRange appends the saved lists. Any set functions already present on a dimension stay,
		/// and the restored ones follow them.
		/// </summary>
		private void GridSetFunctionAdd(Grid grd, Dictionary<Dimension, List<SetFunction>> funcs)
		{
			OnBeforeGridChanged(grd);

			foreach (KeyValuePair<Dimension, List<SetFunction>> f in funcs)
				f.Key.SetFunctions.AddRange(f.Value);

			OnAfterGridChanged(grd);
		}
		#endregion

		#region Subtotal
		public void GridSetSubtotal(Grid grd, Axes axis, int Dimension, AggregateTypes aggType)
		{
			string desc = "Subtotal Grid";
			Action action = CreateAction(desc);

			GridSetSubtotal(grd, axis, Dimension, aggType, action);

			ExecuteAndAddAction(action);
		}

		/// <summary>
		/// The current aggregate function is read when the command is built, and undo reapplies it
		/// through the same Exec method.
		/// </summary>
		private void GridSetSubtotal(Grid grd, Axes axis, int Dimension, AggregateTypes aggType, Action action)
		{

			AggregateTypes oldAggType = grd.Report.Axes[axis].Dimensions[Dimension].Subtotal.AggregateFunction;


			Command setSubtotalCmd = new Command(
				delegate
				{
					GridSetSubtotalExec(grd, axis, Dimension, aggType);
				},
				delegate
				{
					GridSetSubtotalExec(grd, axis, Dimension, oldAggType);
				});

			action.Commands.Add(setSubtotalCmd);
		}

		private void GridSetSubtotalExec(Grid grd, Axes axis, int Dimension, AggregateTypes aggType)
		{
			OnBeforeGridChanged(grd);
			CreateGridController(grd).SetSubtotal(axis, Dimension, aggType);
			OnAfterGridChanged(grd);
		}
		#endregion

		#region Drill Selector
		/// <summary>
		/// Returns the controller's result directly and records no undo action.
		/// </summary>
		public string[] SelectAxisItem(Grid wg, int Pos, Axes Axis)
		{
			return CreateGridController(wg).SelectAxisItem(Pos, Axis);
		}

		/// <summary>
		/// Does the same as SelectAxisItem and also records no undo action.
		/// </summary>
		public string[] GridSelectAxisItem(Grid wg, int Pos, Axes Axis)
		{
			
			return CreateGridController(wg).SelectAxisItem(Pos, Axis);
		}
		#endregion

		#region Axis Menu
		/// <summary>
		/// Adds the default member straight through the controller, with no undo command.
		/// </summary>
		public void AddDefaultMember(Grid wg, Axes Axis, int DimensionIndex)
		{
			CreateGridController(wg).AddDefaultMember(Axis, DimensionIndex);
		}

		public void GridAddDefaultMember(Grid wg, Axes Axis, int DimensionIndex)
		{
			CreateGridController(wg).AddDefaultMember(Axis, DimensionIndex);
		}

		/// <summary>
		/// The description takes the caption of the dimension found at DimensionIndex on the given
		/// axis.
		/// </summary>
		public void GridHideDimesion(Grid grd, Axes Axis, int DimensionIndex, bool Hide)
		{
			string desc = "Hide dimension " + grd.Report.Axes[Axis].Dimensions[DimensionIndex].Caption;
			Action action = CreateAction(desc);

			HideDimesion(grd, Axis, DimensionIndex, Hide, action);

			ExecuteAndAddAction(action);
		}

		/// <summary>
		/// Undo passes the inverse of the Hide flag rather than a recorded earlier state.
		/// </summary>
		private void HideDimesion(Grid grd, Axes Axis, int DimensionIndex, bool Hide, Action action)
		{
			bool UnHide = !(Hide);

			Command hideDimesionCmd = new Command(
				delegate
				{
					HideDimesionExec(grd, Axis, DimensionIndex, Hide);
				},
				delegate
				{
					HideDimesionExec(grd, Axis, DimensionIndex, UnHide);
				});

			action.Commands.Add(hideDimesionCmd);
		}

		private void HideDimesionExec(Grid grd, Axes Axis, int DimensionIndex, bool Hide)
		{
			OnBeforeGridChanged(grd);

			CreateGridController(grd).HideDimesion(grd.Report.Axes[Axis].Dimensions[DimensionIndex], Hide);

			OnAfterGridChanged(grd);
		}

		/// <summary>
		/// Returns the controller's string[][] for the cell at X, Y and records no undo action.
		/// </summary>
		public string[][] GridBreakout(Grid grd, string DimensionUniqueName, MemberSelectionCollection Members, bool RankTop, bool ExcludeZero, int Count, int X, int Y)
		{
			return CreateGridController(grd).BreakoutReport(DimensionUniqueName, Members, RankTop, ExcludeZero, Count, X, Y);
		}

        /// <summary>
        /// This overload receives the parallel lists of hierarchy and member names collected by
        /// CreateSmallMultipleBreakoutGrid.
        /// </summary>
        public void GridBreakout(Grid grd, string DimensionUniqueName, MemberSelectionCollection Members, bool RankTop, bool ExcludeZero, int Count, IList<string> BreakoutHierarchies, IList<string> BreakoutMembers)
        {
            CreateGridController(grd).BreakoutReport(DimensionUniqueName, Members, RankTop, ExcludeZero, Count, BreakoutHierarchies, BreakoutMembers);
        }
		#endregion

		#region Small Multiples
		/// <summary>
		/// Create a breakout grid based on the given report and insert it as the active worksheet
		/// </summary>
		/// <param name="smc">The small multiple source to base the breakout on</param>
		/// <param name="coords">The grid within the visualisation that the user selected</param>
		public Grid SmallMultipleBreakoutToSheet(SmallMultipleChart smc, int[] coords, BreakoutDefinition breakoutDef = null)
		{
			// The back link occupies cell [0, 0] of the new sheet, and the grid is placed at
			// Point(0, 1).
			const int row = 0;
			const int col = 0;

			// Store the cell we were at for the back link
			var back = Book.ActiveWorksheet.Cells[row, col];

			// Don't put the grid on the source sheet since we'd hit the data size threshold.
			// Add it below to a new sheet called 'Destination Sheet for Source Sheet' + "Breakout"
			var smcTitle = smc.Title.IsNullOrEmpty()
				? TextResources.GetString("SmallmultipleChart", Book.LangID)
				: smc.Title;
			// The sheet name is the chart title, or a localized default when the title is empty,
			// followed by a space and the localized "Breakout" text. The indexer's null result
			// means no such sheet exists yet.
			string newSheetName = smcTitle + " " + TextResources.GetString("Breakout", Book.LangID);
			Worksheet newSheet = Book.Worksheets[newSheetName];

			if (newSheet == null)
			{
				newSheet = Book.Worksheets.Add(newSheetName);
			}
			else
			{
				// We're regenerating the breakout, so remove the old one
				Grid existingGrid = newSheet.Grids[0];
				// An existing sheet is expected to hold the earlier breakout as Grids[0]. Its
				// cells are cleared first, the grid is then removed from the sheet, and its
				// dependency entries are dropped by Guid.
				WebGridSerialiser wgs = new WebGridSerialiser(DataEngine, Book, newSheet, existingGrid, Grid.RefreshMode.ReplaceAll);
				wgs.ClearGrid(removeFromGridCollection: false); // XLC-22921 Remove all the cell highlights that the Breakout might have generated, but to stop an exception only remove the grid later
				newSheet.Grids.Remove(existingGrid);
				Book.DependencyTree.RemoveAll(di => di.ID == existingGrid.Guid.ToString());
			}

			// The new sheet is activated before the link formula and format are written to it.
			SheetActivate(newSheet.Name);
			// The formula gets the back cell's address with absolute flags, and its label is "< "
			// followed by the localized "Back" text.
			newSheet.Cells[row,col].Formula = "=XL3Link(\"" + back.GetAddress(true, true, true) + "\", \"< " + TextResources.GetString("Back", Book.LangID) + "\")";
			// The blue underlined format is added only when the cell has no cell info yet, so an
			// existing entry keeps its own format.
			if (!newSheet.CellGrid.ContainsKey(row, col))
			{
				newSheet.CellGrid[row, col] = new WebCellInfo
				{
					OverrideFormat = new CellFormat() { ForeColor = Color.Blue, Underline = CellFormat.DoFormatting.On }
				};
			}

			// The grid is built and placed before it joins the sheet's collection, and RefreshGrid
			// runs only after that.
			Grid grd = CreateSmallMultipleBreakoutGrid(smc, coords, breakoutDef);
			grd.Position = new Point(0, 1);

			newSheet.Grids.Add(grd);

			// This will both refresh the cells and update the dependency tree
			Book.RefreshGrid(grd);
			// A Grid dependency entry keyed by the new grid's Guid ties it to the new sheet.
			// Regenerating the sheet removes that entry again by Guid.
			var newDependentSheet = Book.DependencyTree;
			newDependentSheet.Add(new DependentItem
				{
					SheetName = newSheet.Name,
					ItemType = DependentItem.ItemTypes.Grid,
					ID = grd.Guid.ToString()
				}
			);
			
			return grd;
		}

		/// <summary>
		/// Builds a report on the chart's connection with non-empty axes. It first copies the chart
		/// report's filter selections, then adds the members picked by coords as further filters,
		/// and finally runs a breakout using those hierarchy and member names.
		/// </summary>
		private Grid CreateSmallMultipleBreakoutGrid(SmallMultipleChart smc, int[] coords, BreakoutDefinition breakoutDef)
		{
			Grid grd = new Grid();
			var newReport = grd.Report = DataEngine.BuildReport(smc.Report.Connection, true);

			Book.UpdateConnection(grd.Report);

			// Build the new report and wire up the filter members

			grd.AutoFitColumns = true;
			grd.MergeColumnCells = grd.MergeRowCells = true;

			grd.Report.Axes[Axes.Columns].NonEmpty = grd.Report.Axes[Axes.Rows].NonEmpty = true;

			List<(string, List<string>)> dimsAndFilters;
			using (new UnknownElementReader(Book.ReadCustomXml))
			{
				// Reads the source report's filter hierarchies with their member names while
				// Book.ReadCustomXml is in scope.
				dimsAndFilters = DataEngine.GetFilterHierarchiesAndMembers(smc.Report, true);
			}
			foreach ((string Dim, List<string> Filters) in dimsAndFilters)
			{
				var dim = Dim;
				var filters = Filters;
				
				// Each name is looked up in the new report. Every listed member is added with a
				// Children selection, and the dimension is then moved to the Filters axis.
				Dimension filterDim = newReport.FindDimension(dim);
				foreach (var hier in filters)
				{
					var member = DataEngine.InitMember(newReport.Connection, hier);
					filterDim.MemberSelections.Add(new MemberSelection(member, MemberSelectionType.Children, 0));
				}
				filterDim.Move(Axes.Filters);
			}
			// Inner takes priority
			var x = new List<string>();
			var y = new List<string>();

			// Add filters from the 4 coordinates
			for (int i = 0; i < coords.Length; ++i)
			{
				int sel = coords[i];
				// A value of -1 means the chart has no selection on that axis. Any other value
				// indexes a member within each hierarchy retrieved for the axis.
				if (sel == -1) continue; // Not on this axis at all, so skip

				int iAxis;
				// Map the coordinate index to the retrieved members axis index
				switch (i)
				{
					case 0:
						iAxis = 0;
						break;
					case 1:
						iAxis = 1;
						break;
					case 2:
						iAxis = 2;
						break;
					case 3:
						iAxis = 3;
						break;

					default:
						// Any coordinate index past 3 throws, so coords can hold at most four
						// entries.
						throw new ArgumentOutOfRangeException("Invalid coordinate:" + i);
				}

				// For example, coords {2, -1, 0, -1} uses member 2 of each hierarchy in
				// RetrievedMembers[0], skips index 1, and uses member 0 of each hierarchy in
				// RetrievedMembers[2].
				var hiers = smc.RetrievedMembers[iAxis];

				// Apply the selected tuple to the cloned grid as filters
				for (int j = 0; j < hiers.Count; ++j)
				{
					string hier = hiers[j].UniqueName;
					// j picks the hierarchy and sel picks that hierarchy's member at the chosen
					// position.
					string mem = hiers[j][sel].UniqueName;
					x.Add(hier);
					y.Add(mem);

					Dimension dim = newReport.FindDimension(hier);
					var member = DataEngine.InitMember(newReport.Connection, mem);
					dim.MemberSelections.Add(new MemberSelection(member, MemberSelectionType.Children, 0));
					dim.Move(Axes.Filters);
				}
			}

			// An explicit breakoutDef takes precedence, and otherwise the chart's QuickBreakoutDef
			// is used.
			BreakoutDefinition bod = breakoutDef ?? smc.QuickBreakoutDef;

			// The hierarchy and member lists go to the overload that takes hierarchy and member
			// lists, which records no undo action.
			GridBreakout(grd, bod.HierarchyUniqueName, bod.MemberSelections, bod.DoTop, bod.ExcludeZero, bod.Count, x, y);

			return grd;
		}

		#endregion

		public Grid GridSetupForSelectedCell(Grid grd, int X, int Y)
		{
			// We clone the grid here as a 'temporary' grid that will be used for the drillback. It still shares
			// the same Report object though, so take the extra step of creating a BuildReport and serialzing
			// the old reports settings to it

			Grid tempgrd = grd.Clone(DataEngine, Book);

			// Don't want to reference the original report since it might contain broken dimensions
			Book.UpdateConnection(tempgrd.Report);

			// The controller configures the clone for the cell at X, Y. The clone is returned
			// without being added to any sheet here.
			CreateGridController(tempgrd).GridSetupForSelectedCell(X, Y);

			return tempgrd;
		}

		/// <summary>
		/// Creates a grid to generate a data source under the lookup formula
		///
		/// Hides the 'Totals' column sets it up as a grid of data respecting the specified hierarchies and members.
		/// Handles lowest level of granularity to ensure that the values all match up.
		/// </summary>
		/// <param name="connection">The connection to use for the report</param>
		/// <param name="hierarchies">The hierarchies to build the report with</param>
		/// <param name="memberLists">The members in each of the required hierarchies</param>
		/// <returns>A valid grid that results in the required table of results</returns>
		public Grid GridSetupForLookupFormula(Connection connection, string[] hierarchies, IEnumerable<string>[] memberLists)
		{
			// A new Guid is generated for each grid, and the report is built with false where the
			// small-multiple path passes true.
			Grid grd = new Grid
			{
				Report = DataEngine.BuildReport(connection, false),
				Guid = Guid.NewGuid(),
				FilterColumns = 1, // For a nice layout with a default filter
				AutoFitColumns = true,
				AutoFitRows = false // XLQ-402 AutoFitRows defeats the purpose of just having single row cell output.
			};

			var ctrl = CreateGridController(grd);

			// The controller fills the report from the hierarchies and the matching member lists.
			ctrl.SetupReportFromLookupFormula(hierarchies, memberLists);

			return grd;
		}
		#region Add Member Properties from Grid Only
		public void GridSelectMemberProperties(Grid grd, Dimension dim, string Level, string[] Properties)
		{
			string desc = "Select Member Properties";
			Action action = CreateAction(desc);

			SelectMemberProperties(grd, dim, Level, Properties, action);

			ExecuteAndAddAction(action);
		}

		/// <summary>
		/// The existing property names are captured for undo. OldLevel is overwritten on each pass,
		/// so only the last property's level survives. With no properties, undo gets a null level
		/// and an empty array.
		/// </summary>
		private void SelectMemberProperties(Grid grd, Dimension dim, string Level, string[] Properties, Action action)
		{
			string OldLevel = null;
			string[] OldProperties = new string[dim.MemberProperties.Count];
			for (int i = 0; i < dim.MemberProperties.Count; ++i)
			{
				OldProperties[i] = dim.MemberProperties[i].Name;
				OldLevel = dim.MemberProperties[i].LevelUniqueName;
			}

			// create commands
			Command memberPropertyCmd = new Command(
				delegate
				{
					SelectMemberPropertiesExec(grd, dim, Level, Properties);
				},
				delegate
				{
					SelectMemberPropertiesExec(grd, dim, OldLevel, OldProperties);
				});

			action.Commands.Add(memberPropertyCmd);
		}

		/// <summary>
		/// dim is the live dimension object, so redo and undo both change the same instance.
		/// </summary>
		private void SelectMemberPropertiesExec(Grid grd, Dimension dim, string Level, string[] Properties)
		{
			OnBeforeGridChanged(grd);

			CreateGridController(grd).SelectMemberProperties(dim, Level, Properties);

			OnAfterGridChanged(grd);
		}
		#endregion
	}
}
