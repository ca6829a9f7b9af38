/*
 * Turns one named event from the analytics web client into a call on the analytics book's
 * controller. The public entry point first applies any serialized book state, then clears the
 * controller's changed-hierarchy list, then switches on the event name to a private handler. It
 * also reports through an out flag whether slicers may have changed. Most handlers find a control
 * on the active sheet by panel or Guid, map client coordinates to member unique names through the
 * grid or chart, and hand those names to the controller. The Excel export also needs the request
 * context, because it writes the file as an attachment.
 */
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.Analytics;
using TalmeVio.Model.Charting;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.SpreadsheetFunctions;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using SmallMultipleChart = TalmeVio.Model.SmallMultipleChart;

namespace TalmeVio.Web.Site.MvcShim.Controller
{
	/// <summary>
	/// Every member is static and the class keeps no fields, so each call works only on the book
	/// and the values carried by the parameter object.
	/// </summary>
	public class AnalyticsDispatcher
	{
		/// <summary>
		/// Overload for callers with no request context. It forwards null as the context, which
		/// only the SaveToExcel handler reads.
		/// </summary>
		public static void DispatchEventToController(AnalyticsDispatcherParameterBase param, out bool slicersChangedByAction)
		{
			AnalyticsDispatcher.DispatchEventToController(param, null, out slicersChangedByAction);
		}

		/// <summary>
		/// The order matters: the book state is applied and the changed-hierarchy list is cleared
		/// before the handler runs. An unrecognized event name throws only after both of these
		/// steps have already happened.
		/// </summary>
		public static void DispatchEventToController(AnalyticsDispatcherParameterBase param, TalmeVio.Web.Mvc.Model.IContext context, out bool slicersChangedByAction)
		{
			AnalyticsDispatcher.UpdateBookState(param);
			// Cleared before every dispatch, so anything the list holds afterwards was added while
			// handling this event.
			param.Analyticsbook.Controller.ChangedHierarchies.Clear();
			// Starts as true. Handlers that only reshape, drill, sort or filter a grid or chart,
			// or change one slicer's selection, set it to false. Selections, drill-across, sheet
			// operations, undo/redo, refresh, resizing, calculations and export leave it true.
			slicersChangedByAction = true;
			string serverEvent = param.ServerEvent;
			switch (serverEvent)
			{
				case "ApplySelections":
					AnalyticsDispatcher.ApplySelections(param);
					return;
				case "KeepOnlyGrid":
					AnalyticsDispatcher.KeepOnlyGrid(param);
					slicersChangedByAction = false;
					return;
				case "KeepOnlyExceptGrid":
					AnalyticsDispatcher.KeepOnlyExceptGrid(param);
					slicersChangedByAction = false;
					return;
				case "DrillDownGrid":
					AnalyticsDispatcher.DrillGrid(param, false);
					slicersChangedByAction = false;
					return;
				case "DrillUpGrid":
					AnalyticsDispatcher.DrillGrid(param, true);
					slicersChangedByAction = false;
					return;
				case "DrillAcrossGrid":
					AnalyticsDispatcher.DrillAcrossGrid(param);
					return;
				case "DrillSmallMultipleChartPoint":
					AnalyticsDispatcher.DrillSmallMultipleChartPoint(param);
					slicersChangedByAction = false;
					return;
				case "DrillSmallMultipleChartSeries":
					AnalyticsDispatcher.DrillSmallMultipleChartSeries(param);
					slicersChangedByAction = false;
					return;
				case "DrillSmallMultipleArea":
					AnalyticsDispatcher.DrillSmallMultipleArea(param);
					slicersChangedByAction = false;
					return;
				case "DrillSmallMultipleTitle":
					AnalyticsDispatcher.DrillSmallMultipleTitle(param);
					slicersChangedByAction = false;
					return;
				case "SortGridAxis":
					AnalyticsDispatcher.SortGridAxis(param);
					slicersChangedByAction = false;
					return;
				case "RankGridAxis":
					AnalyticsDispatcher.RankGridAxis(param);
					slicersChangedByAction = false;
					return;
				case "FilterGridAxis":
					AnalyticsDispatcher.FilterGridAxis(param);
					slicersChangedByAction = false;
					return;
				case "ClearAxisSetFuncs":
					AnalyticsDispatcher.ClearAxisSetFuncs(param);
					slicersChangedByAction = false;
					return;
				case "DimensionSlicerSelectionChanged":
					AnalyticsDispatcher.DimensionSlicerSelectionChanged(param);
					slicersChangedByAction = false;
					return;
				case "SmallMultipleChartSetChartType":
					AnalyticsDispatcher.SmallMultipleChartSetChartType(param);
					slicersChangedByAction = false;
					return;
				case "SmallMultipleChartSetLegendPosition":
					AnalyticsDispatcher.SmallMultipleChartSetLegendPosition(param);
					slicersChangedByAction = false;
					return;
				case "TreemapDrill":
					AnalyticsDispatcher.TreemapDrill(param);
					slicersChangedByAction = false;
					return;
				case "AddSheet":
					AnalyticsDispatcher.AddSheet(param);
					return;
				case "ChangeSheet":
					AnalyticsDispatcher.ChangeSheet(param);
					return;
				case "Undo":
					AnalyticsDispatcher.Undo(param);
					return;
				case "Redo":
					AnalyticsDispatcher.Redo(param);
					return;
				case "SheetTabRename":
					AnalyticsDispatcher.SheetTabRename(param);
					return;
				case "SheetTabMove":
					AnalyticsDispatcher.SheetTabMove(param);
					return;
				case "SheetTabDelete":
					AnalyticsDispatcher.SheetTabDelete(param);
					return;
				case "SheetTabLayout":
					AnalyticsDispatcher.SheetTabLayout(param);
					return;
				case "Refresh":
					AnalyticsDispatcher.Refresh(param);
					return;
				case "ResizePanel":
					AnalyticsDispatcher.ResizePanel(param);
					return;
				case "AddClientCalculation":
					AnalyticsDispatcher.AddClientCalculation(param);
					return;
				case "DeleteClientCalculation":
					AnalyticsDispatcher.DeleteClientCalculation(param);
					return;
				case "SaveToExcel":
					AnalyticsDispatcher.RenderExcelXml(param, context);
					return;
				// Any other name, including a null event string, ends up here.
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// A null or empty state string skips the update, so handlers work on the book state the
		/// server already holds.
		/// </summary>
		private static void UpdateBookState(AnalyticsDispatcherParameterBase param)
		{
			string bookState = param.BookState;
			if (!string.IsNullOrEmpty(bookState))
			{
				param.Analyticsbook.Controller.UpdateBookState(bookState);
			}
		}

		/// <summary>
		/// An ID of -1 adds a new calculated placeholder to the grid, and any other ID updates the
		/// existing one. A non-empty number format also adds a slice highlight on the
		/// pseudo-hierarchy "TalmeVioCalculation". For example, name "Margin" with format "0.0%"
		/// adds a highlight for hierarchies ["TalmeVioCalculation"] and members ["Margin"], with
		/// that number format.
		/// </summary>
		private static void AddClientCalculation(AnalyticsDispatcherParameterBase param)
		{
			Guid guid = param.Guid;
			Grid grid = (Grid)param.Analyticsbook.Book.ActiveSheet.Layout.FindControl(guid);
			Axes axis = param.Axis;
			int id = param.ID;
			bool isTrue = param.IsTrue;
			string name = param.Name;
			string format = param.Format;
			string formula = param.Formula;
			string[] uniqueNames = param.UniqueNames;
			// The formula is resolved only while the decoder scope is open. The decoder is
			// disposed before the controller changes the grid.
			using (new DispatcherBase.GridUiViewDecoder(grid))
			{
				formula = DispatcherBase.ResolveFormula(param.DataEngine, formula, grid, axis, uniqueNames);
			}
			if (id == -1)
			{
				param.Analyticsbook.Controller.GridAddPlaceholder(grid, uniqueNames, isTrue, name, formula);
			}
			else
			{
				param.Analyticsbook.Controller.GridUpdatePlaceholder(grid, id, isTrue, name, formula);
			}
			if (!string.IsNullOrEmpty(format))
			{
				List<string> hierarchies = new List<string>();
				List<string> members = new List<string>();
				CellFormat cellFormat = new CellFormat();
				cellFormat.NumberFormat = format;
				hierarchies.Add("TalmeVioCalculation");
				members.Add(name);
				param.Analyticsbook.Controller.AddSliceHighlight(hierarchies, members, null, cellFormat);
			}
		}

		/// <summary>
		/// ID is a position in the grid report's ClientCalculatedMembers list, not a name. The
		/// unique name is read from that entry and then used for the removal.
		/// </summary>
		private static void DeleteClientCalculation(AnalyticsDispatcherParameterBase param)
		{
			Guid guid = param.Guid;
			Grid grid = (Grid)param.Analyticsbook.Book.ActiveSheet.Layout.FindControl(guid);
			int id = param.ID;
			string uniqueName = grid.Report.ClientCalculatedMembers[id].UniqueName;
			param.Analyticsbook.Controller.GridRemovePlaceHolder(grid, uniqueName);
		}

		/// <summary>
		/// For this event, X carries the sheet index to activate.
		/// </summary>
		private static void ChangeSheet(AnalyticsDispatcherParameterBase param)
		{
			int x = param.X;
			param.Analyticsbook.Controller.ActivateSheet(x);
		}

		private static void AddSheet(AnalyticsDispatcherParameterBase param)
		{
			Directions directions = ((param.ID == 0) ? Directions.Horizontal : Directions.Horizontal);
			param.Analyticsbook.Controller.AddSheet(param.Name, param.Type, directions);
		}

		private static void Undo(AnalyticsDispatcherParameterBase param)
		{
			param.Analyticsbook.Controller.Undo();
		}

		private static void Redo(AnalyticsDispatcherParameterBase param)
		{
			param.Analyticsbook.Controller.Redo();
		}

		private static void SheetTabRename(AnalyticsDispatcherParameterBase param)
		{
			param.Analyticsbook.Controller.RenameSheetTab(param.ID, param.Name);
		}

		private static void SheetTabMove(AnalyticsDispatcherParameterBase param)
		{
			param.Analyticsbook.Controller.ReorderSheetTabs(param.IDs);
		}

		private static void SheetTabDelete(AnalyticsDispatcherParameterBase param)
		{
			param.Analyticsbook.Controller.DeleteSheetTab(param.ID);
		}

		/// <summary>
		/// X indexes Book.Sheets directly, so this can change a sheet other than the active one.
		/// Mode must be an integer string, because int.Parse throws on anything else; the number is
		/// cast to DrillModes. The page and section member counts and the wrap flag come from named
		/// values, and wrapping is on only when "wrapchartareas" is exactly 1.
		/// </summary>
		private static void SheetTabLayout(AnalyticsDispatcherParameterBase param)
		{
			Sheet sheet = param.Analyticsbook.Book.Sheets[param.X];
			Directions layoutType = ((param.Type == "h") ? Directions.Horizontal : Directions.Horizontal);
			int[] ids = param.IDs;
			DrillModes drillModes = (DrillModes)int.Parse(param.Mode);
			int pageMembers = param.FindInt("pagemems");
			int sectionMembers = param.FindInt("sectionmems");
			bool wrapChartAreas = param.FindInt("wrapchartareas") == 1;
			param.Analyticsbook.Controller.UpdateLayout(sheet, sheet.Layout, layoutType, ids, drillModes, pageMembers, sectionMembers, wrapChartAreas);
		}

		/// <summary>
		/// The slicer is looked up by Guid on the active sheet. It is then cast from the web model
		/// type to the core model type the controller expects, together with the selected names.
		/// </summary>
		private static void DimensionSlicerSelectionChanged(AnalyticsDispatcherParameterBase param)
		{
			TalmeVio.Web.Mvc.Model.DimensionSlicer dimensionSlicer = (TalmeVio.Web.Mvc.Model.DimensionSlicer)param.Analyticsbook.Book.ActiveSheet.Slicers[param.Guid];
			param.Analyticsbook.Controller.SetSlicerSelections((TalmeVio.Model.DimensionSlicer)dimensionSlicer, param.Names);
		}

		/// <summary>
		/// Builds a map from each axis to the hierarchies the client placed on it. Any hierarchy
		/// that has member selections but appears on no axis goes under Axes.Unused. For example,
		/// with selections for A, B and C, Filters listing A and Rows listing B, C is sent as
		/// Unused with no slicer.
		/// </summary>
		private static void ApplySelections(AnalyticsDispatcherParameterBase param)
		{
			// Member selections are resolved against the connection of the first report on the
			// active sheet.
			Connection connection = param.Analyticsbook.Book.ActiveSheet.GetFirstReport().Connection;
			Dictionary<string, MemberSelectionCollection> allHierarchyMembers = param.GetAllHierarchyMembers(connection);
			// A separate copy is made so that removing placed hierarchies doesn't affect lookups
			// in allHierarchyMembers.
			Dictionary<string, MemberSelectionCollection> unplacedHierarchies = new Dictionary<string, MemberSelectionCollection>();
			foreach (KeyValuePair<string, MemberSelectionCollection> hierarchyMembers in allHierarchyMembers)
			{
				unplacedHierarchies.Add(hierarchyMembers.Key, hierarchyMembers.Value);
			}
			Axes[] allAxes = new Axes[] { Axes.Filters, Axes.Columns, Axes.Rows, Axes.Pages, Axes.Sections, Axes.User };
			Dictionary<Axes, List<AnalyticsbookController.HierarchyInfo>> hierarchiesByAxis = new Dictionary<Axes, List<AnalyticsbookController.HierarchyInfo>>();
			foreach (Axes axis in allAxes)
			{
				string[] axisHierarchies = param.GetAxisHierarchies(axis);
				// An axis the client didn't send gets no entry in the map at all. An empty array
				// instead gives that axis an empty list.
				if (axisHierarchies != null)
				{
					List<AnalyticsbookController.HierarchyInfo> hierarchyInfos = new List<AnalyticsbookController.HierarchyInfo>(axisHierarchies.Length);
					// Only the Filters axis reads requires-slicer flags. Every other axis gets an
					// all-false array of matching length.
					bool[] requiresSlicers = ((axis == Axes.Filters) ? param.GetAxisHierarchiesRequiresSlicers(axis) : new bool[axisHierarchies.Length]);
					for (int j = 0; j < axisHierarchies.Length; j++)
					{
						string hierarchy = axisHierarchies[j];
						// A missing flag array, or an array shorter than the hierarchy list,
						// counts as false for the positions it doesn't cover.
						bool requiresSlicer = requiresSlicers != null && j < requiresSlicers.Length && requiresSlicers[j];
						MemberSelectionCollection memberSelectionCollection;
						allHierarchyMembers.TryGetValue(hierarchy, out memberSelectionCollection);
						unplacedHierarchies.Remove(hierarchy);
						AnalyticsbookController.HierarchyInfo hierarchyInfo;
						// A placed hierarchy without selections gets an info with no member
						// collection.
						if (memberSelectionCollection == null)
						{
							hierarchyInfo = new AnalyticsbookController.HierarchyInfo(hierarchy, requiresSlicer);
						}
						else
						{
							hierarchyInfo = new AnalyticsbookController.HierarchyInfo(hierarchy, requiresSlicer, memberSelectionCollection);
						}
						hierarchyInfos.Add(hierarchyInfo);
					}
					hierarchiesByAxis.Add(axis, hierarchyInfos);
				}
			}
			if (unplacedHierarchies.Count > 0)
			{
				List<AnalyticsbookController.HierarchyInfo> hiddenHierarchyInfos = new List<AnalyticsbookController.HierarchyInfo>(unplacedHierarchies.Count);
				foreach (KeyValuePair<string, MemberSelectionCollection> hierarchyMembers in unplacedHierarchies)
				{
					hiddenHierarchyInfos.Add(new AnalyticsbookController.HierarchyInfo(hierarchyMembers.Key, false, hierarchyMembers.Value));
				}
				hierarchiesByAxis.Add(Axes.Unused, hiddenHierarchyInfos);
			}
			param.Analyticsbook.Controller.ApplySelections(hierarchiesByAxis);
		}

		/// <summary>
		/// Maps each clicked point to a member unique name. A point the grid can't resolve throws
		/// ArgumentException and aborts the whole action. A resolvable point that isn't a member is
		/// skipped silently. The list is built in full before it is returned.
		/// </summary>
		private static IEnumerable<string> GetMembersFromPoints(AnalyticsDispatcherParameterBase param, Grid grid)
		{
			List<string> members = new List<string>();
			foreach (Point point in param.Points)
			{
				MemberInfo memberInfo;
				if (!grid.GetMemberInfo(point, out memberInfo))
				{
					throw new ArgumentException();
				}
				if (memberInfo.MemberType == MemberInfo.MemberTypes.Member)
				{
					members.Add(memberInfo.UniqueName);
				}
			}
			return members;
		}

		/// <summary>
		/// Keeps only the members under the clicked grid cells. The except variant below also
		/// passes the grid to the controller.
		/// </summary>
		private static void KeepOnlyGrid(AnalyticsDispatcherParameterBase param)
		{
			Grid grid = (Grid)param.Analyticsbook.Book.ActiveSheet.Layout.FindControl(param.Panel);
			IEnumerable<string> membersFromPoints = AnalyticsDispatcher.GetMembersFromPoints(param, grid);
			param.Analyticsbook.Controller.KeepOnly(membersFromPoints);
		}

		private static void KeepOnlyExceptGrid(AnalyticsDispatcherParameterBase param)
		{
			Grid grid = (Grid)param.Analyticsbook.Book.ActiveSheet.Layout.FindControl(param.Panel);
			IEnumerable<string> membersFromPoints = AnalyticsDispatcher.GetMembersFromPoints(param, grid);
			param.Analyticsbook.Controller.KeepOnlyExcept(grid, membersFromPoints);
		}

		/// <summary>
		/// A drillup value of true drills up and false drills down. A position that isn't a member
		/// does nothing, while an unresolvable point throws.
		/// </summary>
		private static void DrillGrid(AnalyticsDispatcherParameterBase param, bool drillup)
		{
			Grid grid = (Grid)param.Analyticsbook.Book.ActiveSheet.Layout.FindControl(param.Panel);
			Point point = new Point(param.X, param.Y);
			MemberInfo memberInfo;
			if (!grid.GetMemberInfo(point, out memberInfo))
			{
				throw new ArgumentException();
			}
			if (memberInfo.MemberType == MemberInfo.MemberTypes.Member)
			{
				param.Analyticsbook.Controller.Drill(memberInfo.UniqueName, drillup);
			}
		}

		/// <summary>
		/// Drills across using the whole tuple at the clicked position, one member per nesting
		/// level. Name and ID go to the controller unchanged.
		/// </summary>
		private static void DrillAcrossGrid(AnalyticsDispatcherParameterBase param)
		{
			Grid grid = (Grid)param.Analyticsbook.Book.ActiveSheet.Layout.FindControl(param.Panel);
			Point point = new Point(param.X, param.Y);
			string name = param.Name;
			int id = param.ID;
			Axes axis;
			int dimension;
			int member;
			grid.GetMemberPosition(point, out axis, out dimension, out member);
			string[] membersAtPosition = AnalyticsDispatcher.GetMembersAtPosition(grid, axis, member);
			param.Analyticsbook.Controller.DrillAcross(membersAtPosition, name, id);
		}

		/// <summary>
		/// Returns one unique name per nesting level, taken at index mem on the columns or rows
		/// axis. For example, with rows nested Year then Region and mem = 3, the result is [Year
		/// member 3, Region member 3]. Any other axis throws.
		/// </summary>
		private static string[] GetMembersAtPosition(Grid grid, Axes axis, int mem)
		{
			List<MemberInfoList> levels;
			switch (axis)
			{
				case Axes.Columns:
					levels = grid.MembersOnColumns;
					break;
				case Axes.Rows:
					levels = grid.MembersOnRows;
					break;
				default:
					throw new ArgumentException();
			}
			string[] uniqueNames = new string[levels.Count];
			for (int i = 0; i < levels.Count; i++)
			{
				uniqueNames[i] = levels[i][mem].UniqueName;
			}
			return uniqueNames;
		}

		/// <summary>
		/// Index 0 of RetrievedMembers is used for a chart point, and the series handler below uses
		/// index 1. Both find the chart by Panel.
		/// </summary>
		private static void DrillSmallMultipleChartPoint(AnalyticsDispatcherParameterBase param)
		{
			SmallMultipleChart smallMultipleChart = (SmallMultipleChart)param.Analyticsbook.Book.ActiveSheet.Layout.FindControl(param.Panel);
			AnalyticsDispatcher.DrillSmallMultipleChart(param, smallMultipleChart, 0, param.X);
		}

		private static void DrillSmallMultipleChartSeries(AnalyticsDispatcherParameterBase param)
		{
			SmallMultipleChart smallMultipleChart = (SmallMultipleChart)param.Analyticsbook.Book.ActiveSheet.Layout.FindControl(param.Panel);
			AnalyticsDispatcher.DrillSmallMultipleChart(param, smallMultipleChart, 1, param.X);
		}

		/// <summary>
		/// X drills on index 2. Y drills on index 3 only when wrapping is off, so a wrapped layout
		/// drills by X alone. Both drills run between BeginCompositeAction and EndCompositeAction
		/// under one label.
		/// </summary>
		private static void DrillSmallMultipleArea(AnalyticsDispatcherParameterBase param)
		{
			SmallMultipleChart smallMultipleChart = (SmallMultipleChart)param.Analyticsbook.Book.ActiveSheet.Layout.FindControl(param.Guid);
			int x = param.X;
			int y = param.Y;
			param.Analyticsbook.Controller.BeginCompositeAction("Drill chart area");
			AnalyticsDispatcher.DrillSmallMultipleChart(param, smallMultipleChart, 2, x);
			if (!smallMultipleChart.IsWrappingOn)
			{
				AnalyticsDispatcher.DrillSmallMultipleChart(param, smallMultipleChart, 3, y);
			}
			param.Analyticsbook.Controller.EndCompositeAction();
		}

		/// <summary>
		/// An ID of 3 maps to retrieved-member index 2, and any other ID maps to index 3. For
		/// example, ID 3 gives 2 and ID 2 gives 3.
		/// </summary>
		private static void DrillSmallMultipleTitle(AnalyticsDispatcherParameterBase param)
		{
			SmallMultipleChart smallMultipleChart = (SmallMultipleChart)param.Analyticsbook.Book.ActiveSheet.Layout.FindControl(param.Guid);
			int axis = ((param.ID == 3) ? 2 : 3);
			AnalyticsDispatcher.DrillSmallMultipleChart(param, smallMultipleChart, axis, param.X);
		}

		/// <summary>
		/// Drills down on the member at position pt in every level of the chosen axis, one
		/// controller call per level.
		/// </summary>
		private static void DrillSmallMultipleChart(AnalyticsDispatcherParameterBase param, SmallMultipleChart smc, int axis, int pt)
		{
			List<MemberInfoList> levels = smc.RetrievedMembers[axis];
			for (int i = 0; i < levels.Count; i++)
			{
				string uniqueName = levels[i][pt].UniqueName;
				param.Analyticsbook.Controller.Drill(uniqueName, false);
			}
		}

		/// <summary>
		/// Sort, rank, filter and clear act on the axis opposite the one that was clicked. Any axis
		/// other than Columns or Rows throws NotImplementedException.
		/// </summary>
		private static Axes GetOppositeAxis(Axes axis)
		{
			switch (axis)
			{
				case Axes.Columns:
					return Axes.Rows;
				case Axes.Rows:
					return Axes.Columns;
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// The clicked header's tuple selects the values to sort by, and the opposite axis is the
		/// one sorted. For example, clicking a column header sorts the Rows axis by that column.
		/// </summary>
		private static void SortGridAxis(AnalyticsDispatcherParameterBase param)
		{
			Grid grid = (Grid)param.Analyticsbook.Book.ActiveSheet.Layout.FindControl(param.Panel);
			Point point = new Point(param.X, param.Y);
			string type = param.Type;
			Axes axis;
			int dimension;
			int member;
			grid.GetMemberPosition(point, out axis, out dimension, out member);
			string[] membersAtPosition = AnalyticsDispatcher.GetMembersAtPosition(grid, axis, member);
			axis = AnalyticsDispatcher.GetOppositeAxis(axis);
			param.Analyticsbook.Controller.SortAxis(axis, type, membersAtPosition);
		}

		/// <summary>
		/// Only the exact, case-sensitive Type "TOP" sets top to true; any other value gives false.
		/// ID is passed through with the tuple, and the ranking applies to the opposite axis.
		/// </summary>
		private static void RankGridAxis(AnalyticsDispatcherParameterBase param)
		{
			Grid grid = (Grid)param.Analyticsbook.Book.ActiveSheet.Layout.FindControl(param.Panel);
			Point point = new Point(param.X, param.Y);
			bool top = param.Type == "TOP";
			int id = param.ID;
			Axes axis;
			int dimension;
			int member;
			grid.GetMemberPosition(point, out axis, out dimension, out member);
			string[] membersAtPosition = AnalyticsDispatcher.GetMembersAtPosition(grid, axis, member);
			axis = AnalyticsDispatcher.GetOppositeAxis(axis);
			param.Analyticsbook.Controller.RankAxis(axis, top, id, membersAtPosition);
		}

		/// <summary>
		/// The comparison operator comes from the Type string, and Value is the threshold. Both
		/// apply to the axis opposite the clicked header, using the clicked tuple.
		/// </summary>
		private static void FilterGridAxis(AnalyticsDispatcherParameterBase param)
		{
			Grid grid = (Grid)param.Analyticsbook.Book.ActiveSheet.Layout.FindControl(param.Panel);
			Point point = new Point(param.X, param.Y);
			ComparisonOperators @operator = Dispatcher.GetOperator(param.Type);
			double value = param.Value;
			Axes axis;
			int dimension;
			int member;
			grid.GetMemberPosition(point, out axis, out dimension, out member);
			string[] membersAtPosition = AnalyticsDispatcher.GetMembersAtPosition(grid, axis, member);
			axis = AnalyticsDispatcher.GetOppositeAxis(axis);
			param.Analyticsbook.Controller.FilterAxis(axis, @operator, value, membersAtPosition);
		}

		/// <summary>
		/// No tuple is needed here: only the clicked axis matters, and its opposite is cleared.
		/// </summary>
		private static void ClearAxisSetFuncs(AnalyticsDispatcherParameterBase param)
		{
			Grid grid = (Grid)param.Analyticsbook.Book.ActiveSheet.Layout.FindControl(param.Panel);
			Point point = new Point(param.X, param.Y);
			Axes axis;
			int dimension;
			int member;
			grid.GetMemberPosition(point, out axis, out dimension, out member);
			axis = AnalyticsDispatcher.GetOppositeAxis(axis);
			param.Analyticsbook.Controller.ClearAxisSetFuncs(axis);
		}

		/// <summary>
		/// Translates the client's type name into series type and marker settings. All four scatter
		/// names map to Point and differ only in their marker styles. An unrecognized name keeps
		/// Column with no markers. The custom chart type is never reassigned, so None is always
		/// what gets passed.
		/// </summary>
		private static void SmallMultipleChartSetChartType(AnalyticsDispatcherParameterBase param)
		{
			SmallMultipleChart smallMultipleChart = (SmallMultipleChart)param.Analyticsbook.Book.ActiveSheet.Layout.FindControl(param.Panel);
			string type = param.Type;
			SmallMultipleChart.CustomChartTypes customChartTypes = SmallMultipleChart.CustomChartTypes.None;
			SeriesChartType seriesChartType = SeriesChartType.Column;
			MarkerStyle markerStyle = MarkerStyle.None;
			MarkerStyleEx markerStyleEx = MarkerStyleEx.None;
			switch (type)
			{
				case "Area":
					seriesChartType = SeriesChartType.Area;
					break;
				case "StackedArea":
					seriesChartType = SeriesChartType.StackedArea;
					break;
				case "StackedArea100":
					seriesChartType = SeriesChartType.StackedArea100;
					break;
				case "Bar":
					seriesChartType = SeriesChartType.Bar;
					break;
				case "StackedBar":
					seriesChartType = SeriesChartType.StackedBar;
					break;
				case "StackedBar100":
					seriesChartType = SeriesChartType.StackedBar100;
					break;
				case "Column":
					seriesChartType = SeriesChartType.Column;
					break;
				case "StackedColumn":
					seriesChartType = SeriesChartType.StackedColumn;
					break;
				case "StackedColumn100":
					seriesChartType = SeriesChartType.StackedColumn100;
					break;
				case "Line":
					seriesChartType = SeriesChartType.Line;
					break;
				case "Spline":
					seriesChartType = SeriesChartType.Spline;
					break;
				case "ScatterPoint":
					seriesChartType = SeriesChartType.Point;
					markerStyle = MarkerStyle.Cross;
					markerStyleEx = MarkerStyleEx.None;
					break;
				case "ScatterDot":
					seriesChartType = SeriesChartType.Point;
					markerStyle = MarkerStyle.None;
					markerStyleEx = MarkerStyleEx.Circle;
					break;
				case "ScatterBubble":
					seriesChartType = SeriesChartType.Point;
					markerStyle = MarkerStyle.Circle;
					markerStyleEx = MarkerStyleEx.Bubble;
					break;
				case "ScatterBubbleRing":
					seriesChartType = SeriesChartType.Point;
					markerStyle = MarkerStyle.None;
					markerStyleEx = MarkerStyleEx.Bubble;
					break;
			}
			param.Analyticsbook.Controller.SetSmallMultipleChartType(smallMultipleChart, customChartTypes, seriesChartType, markerStyle, markerStyleEx);
		}

		/// <summary>
		/// The Type string goes to the controller without any parsing.
		/// </summary>
		private static void SmallMultipleChartSetLegendPosition(AnalyticsDispatcherParameterBase param)
		{
			SmallMultipleChart smallMultipleChart = (SmallMultipleChart)param.Analyticsbook.Book.ActiveSheet.Layout.FindControl(param.Panel);
			string type = param.Type;
			param.Analyticsbook.Controller.SetSmallMultipleLegendPosition(smallMultipleChart, type);
		}

		/// <summary>
		/// IDs are passed unchanged as the treemap drill path.
		/// </summary>
		private static void TreemapDrill(AnalyticsDispatcherParameterBase param)
		{
			TalmeVio.Web.Mvc.Model.Treemap treemap = (TalmeVio.Web.Mvc.Model.Treemap)param.Analyticsbook.Book.ActiveSheet.Layout.FindControl(param.Panel);
			int[] ids = param.IDs;
			param.Analyticsbook.Controller.DrillTreemap(treemap, ids);
		}

		/// <summary>
		/// Refreshes only the active sheet, and goes through the book rather than the controller.
		/// </summary>
		private static void Refresh(AnalyticsDispatcherParameterBase param)
		{
			param.Analyticsbook.Book.Refresh(param.Analyticsbook.Book.ActiveSheet);
		}

		private static void ResizePanel(AnalyticsDispatcherParameterBase param)
		{
			// ID names the panel, and Value is narrowed from double to float for the new size.
			param.Analyticsbook.Controller.ResizePanel(param.ID, (float)param.Value);
		}

		/// <summary>
		/// Renders the book as a spreadsheet. When the renderer returns null bytes, nothing is
		/// written to the response. The file name is the publication name if there is one,
		/// otherwise "My Report". The extension comes from the workbook's file format, and the MIME
		/// type is derived from that extension.
		/// </summary>
		private static void RenderExcelXml(AnalyticsDispatcherParameterBase param, TalmeVio.Web.Mvc.Model.IContext context)
		{
			RangeRenderType rangeRenderType = RangeRenderType.XlsRange;
			WebRendererWS webRenderer = new WebRendererAnalytics(context)
			{
				AnalyticsBook = param.Analyticsbook.Book
			};
			byte[] excelXls = webRenderer.GetExcelXls(rangeRenderType, null);
			if (excelXls == null)
			{
				return;
			}
			string fileName;
			if (param.Analyticsbook.Book.PublicationInfo != null && !string.IsNullOrEmpty(param.Analyticsbook.Book.PublicationInfo.Name))
			{
				fileName = param.Analyticsbook.Book.PublicationInfo.Name;
			}
			else
			{
				fileName = "My Report";
			}
			string fileExtension = param.Analyticsbook.Book.WebBook.Workbook.FileFormat.GetFileExtension();
			Response.WriteAttachment(context.Response, MimeTypes.GetMimeType(fileExtension, true), fileName, fileExtension, excelXls);
		}
	}
}
