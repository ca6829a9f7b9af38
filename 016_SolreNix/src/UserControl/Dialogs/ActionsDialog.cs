/*
 * Builds an HTML table of the actions available for a grid cell, axis member or hierarchy, one row
 * per action. Before pre-render the caller sets CellType and ActionType, plus either X and Y or
 * Axis, Dimension and Position. GetActions reads these to pick one ActionsController query.
 * Page_PreRender then turns the result into rows: a caption, a localized type label and an action
 * cell. The action cell holds a radio button in the shared "view" group for selectable types, and
 * hidden inputs with the action's statements. Any error while fetching actions or building rows is
 * logged and written to the response.
 */
using System;
using System.Collections.Generic;

using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Web;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.WebControls;
namespace SolreNix.UserControl.Dialogs {
	public partial class ActionsDialog : Dialog {
		protected HtmlTable actionstable;

		/// <summary>
		/// Property holding the current book
		/// </summary>
		public Workbook Book { get; set; }

		/// <summary>
		/// Property holding the current cell type
		/// </summary>
		public string CellType { get; set; }

		/// <summary>
		/// Property holding the current action type
		/// </summary>
		public string ActionType { get; set; }

		/// <summary>
		/// Property holding the current grid
		/// </summary>
		public Grid Grid { get; set; }

		/// <summary>
		/// Property holding the current x position
		/// </summary>
		public int X { get; set; }

		/// <summary>
		/// Property holding the current y position
		/// </summary>
		public int Y { get; set; }

		/// <summary>
		/// Property holding the currently selected axis
		/// </summary>
		public Axes Axis { get; set; }

		/// <summary>
		/// Property holding the dimension on the axis
		/// </summary>
		public int Dimension { get; set; }

		/// <summary>
		/// Property holding the position of the member on the current axis
		/// </summary>
		public int Position { get; set; }

		/// <summary>
		/// Convenience property for accessing the current connection
		/// </summary>
		private Connection Connection {
			// Used by the level, hierarchy and dimension lookups in GetActions, so Grid and its
			// Report must be set before those run.
			get { return Grid.Report.Connection; }
		}

		/// <summary>
		/// Sets up the interface with the available actions.
		/// </summary>
		protected void Page_PreRender(object sender, EventArgs e) {
			try {
				List<ActionsController.Action> actions = null;
				try {
					actions = GetActions();
				} catch (Exception exc) {
					// Wraps the failure in a localized "ActionsError" exception with warning
					// severity. The outer catch then logs it and writes it to the response, so no
					// rows are added.
					throw new LoggedException(
						new Exception(GetString("ActionsError"), exc)) { Severity = LoggedException.ExceptionSeverity.Warning };
				}

				// GetActions returns null when CellType or ActionType matches none of its cases.
				// Both null and an empty list give a single "NoActions" row spanning all three
				// columns.
				if (actions == null || actions.Count == 0) {
					HtmlTableRow tr = new HtmlTableRow();
					HtmlTableCell td = new HtmlTableCell { ColSpan = 3, InnerText = GetString("NoActions") };
					tr.Cells.Add(td);
					actionstable.Rows.Add(tr);
				} else {
					var ticked = false;
					foreach (var action in actions) {
						// Records the action's type on the row in an "actiontype" attribute.
						HtmlTableRow tr = new HtmlTableRow { Attributes = { ["actiontype"] = action.Type.ToString() } };
						HtmlTableCell tdcaption = new HtmlTableCell();
						HtmlTableCell tdactiontype = new HtmlTableCell();
						HtmlTableCell tdaction = new HtmlTableCell();

						bool showAction = false;
						tdcaption.InnerText = action.Caption;
						// Website, Rowset and Drillthrough actions get a radio button, and Rowset
						// shares the "Drillthrough" label. Any other type is labelled "Other" and
						// gets no button, so it is listed but cannot be chosen.
						switch ((ActionsController.Action.Types)action.Type) {
							case ActionsController.Action.Types.Website:
								tdactiontype.InnerText = GetString("Website");
								showAction = true;
								break;
							case ActionsController.Action.Types.Rowset:
							case ActionsController.Action.Types.Drillthrough:
								tdactiontype.InnerText = GetString("Drillthrough");
								showAction = true;
								break;
							default:
								tdactiontype.InnerText = GetString("Other");
								break;
						}
						if (showAction) {
							var rb = new HtmlInputRadioButton { Name = "view" };
							tdaction.Controls.Add(rb);
							// Only the first selectable row is pre-checked. With actions [Other,
							// Website, Drillthrough], the Website row is checked. All buttons
							// share the name "view", so only one can be selected at a time.
							if (!ticked) {
								rb.Checked = true;
								ticked = true;
							}
						}

						// Every action's statements are added as hidden inputs, including actions
						// that have no radio button.
						foreach (string statement in action.Statements) {
							HtmlInputHidden hid = new HtmlInputHidden { Value = statement };
							tdaction.Controls.Add(hid);
						}
						tr.Cells.Add(tdcaption);
						tr.Cells.Add(tdactiontype);
						tr.Cells.Add(tdaction);
						actionstable.Rows.Add(tr);
					}
				}
			} catch (Exception ex) {
				// Catches both the wrapped warning above and any error raised while building rows.
				ExceptionHandler.LogAndWriteError(ex, Response);
			}
		}

		/// <summary>
		/// Gets the available actions based on the current cell.
		/// </summary>
		/// <returns>The available actions</returns>
		private List<ActionsController.Action> GetActions() {
			// Each nested switch maps a CellType and ActionType pair to one controller query.
			// Pairs not listed, such as CellType "Cell" with ActionType "Level", leave actions
			// null.
			var actioncontroller = new ActionsController(DataEngine, Grid.Report.Connection, Book);
			List<ActionsController.Action> actions = null;
			switch (CellType) {
				case "Cell":
					switch (ActionType) {
						case "All":
							// Book.IgnoreMultiMembersForAvailableActions is passed to both cell
							// queries, so Book must be set for "Cell" requests.
							actions = actioncontroller.GetAllCellActions(Grid, X, Y, Book.IgnoreMultiMembersForAvailableActions);
							break;
						case "Cell":
							actions = actioncontroller.GetCellActions(Grid, X, Y, Book.IgnoreMultiMembersForAvailableActions);
							break;
						case "Cube":
							actions = actioncontroller.GetCubeActions();
							break;
					}
					break;
				case "Member":
					string member;
					// Reads the member list of the chosen axis, then the entry at Dimension and
					// Position. For example, Axis Rows, Dimension 1 and Position 4 read
					// Grid.MembersOnRows[1][4]. An out-of-range index throws and surfaces as the
					// ActionsError warning.
					var olapObjects = ((Axis == Axes.Columns ? Grid.MembersOnColumns : Grid.MembersOnRows)[Dimension])[Position];
					member = olapObjects.UniqueName;
					switch (ActionType) {
						case "All":
							actions = actioncontroller.GetAllMemberActions(member);
							break;
						case "Member":
							actions = actioncontroller.GetMemberActions(member);
							break;
						case "Level":
							// The level, hierarchy and dimension queries need a unique name, which
							// is read from the member's properties through the data engine.
							actions = actioncontroller.GetLevelActions(DataEngine.GetMemberProp(Connection, member, "LEVEL_UNIQUE_NAME"));
							break;
						case "Hierarchy":
							actions = actioncontroller.GetHierarchyActions(DataEngine.GetMemberProp(Connection, member, "HIERARCHY_UNIQUE_NAME"));
							break;
						case "Dimension":
							actions = actioncontroller.GetDimensionActions(DataEngine.GetMemberProp(Connection, member, "DIMENSION_UNIQUE_NAME"));
							break;
						case "Cube":
							actions = actioncontroller.GetCubeActions();
							break;
					}
					break;
				case "Hierarchy":
					// For hierarchy cells, the unique name comes from the report's axis
					// definition, not from the grid's member lists.
					var hierarchy = Grid.Report.Axes[Axis].Dimensions[Dimension].UniqueName;
					switch (ActionType) {
						case "All":
							actions = actioncontroller.GetAllHierarchyActions(hierarchy);
							break;
						case "Hierarchy":
							actions = actioncontroller.GetHierarchyActions(hierarchy);
							break;
						case "Dimension":
							// The dimension is found from the hierarchy's own property, not from a
							// member.
							actions = actioncontroller.GetDimensionActions(DataEngine.GetHierProp(Connection, hierarchy, "DIMENSION_UNIQUE_NAME"));
							break;
						case "Cube":
							actions = actioncontroller.GetCubeActions();
							break;
					}
					break;
			}
			return actions;
		}
	}
}
