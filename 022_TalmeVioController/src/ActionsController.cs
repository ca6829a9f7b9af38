/*
 * Gathers the actions defined in the connection's metadata for a cell, member, level, hierarchy,
 * dimension or the cube, and turns each returned row into an Action. The GetAll methods put
 * results together from the narrowest scope outward. For a member that is its own actions, then
 * those of its level, hierarchy and dimension, then the cube's. Each containing name is looked up
 * through the engine's member or hierarchy properties. Cell actions come from a cloned grid with
 * the given axis items selected. Each report the combinator yields gives a tuple, and actions are
 * merged by name so that one action can gather a statement per combination.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.Controller
{
    public class ActionsController
    {
        /// <summary>
        /// Shared by every lookup: the connection scopes all metadata queries except cell ones,
        /// which use the connection of each combined report.
        /// </summary>
        private DataEngine _de;
        private TalmeVio.Data.Connection _conn;
        private Model.Workbook _book;

        public ActionsController(DataEngine de, TalmeVio.Data.Connection conn, Model.Workbook book)
        {
            _de = de;
            _conn = conn;
            _book = book;
        }

        /// <summary>
        /// X and Y are the column and row axis item positions, and -1 leaves that axis unselected.
        /// Cell actions come first in the result, then the cube's.
        /// </summary>
        public List<Action> GetAllCellActions(Model.Grid grd, int X, int Y, bool blnIgnoreMultiMembers)
        {
            List<Action> actions = new List<Action>();
            actions.AddRange(GetCellActions(grd, X, Y, blnIgnoreMultiMembers));
            actions.AddRange(GetCubeActions());

            return actions;
        }

        public List<Action> GetAllCellActions(string[] Hiers, string[] Tuple)
        {
            List<Action> actions = new List<Action>();
            actions.AddRange(GetCellActions(Hiers, Tuple));
            actions.AddRange(GetCubeActions());

            return actions;
        }

        /// <summary>
        /// Results are appended, not merged, so an action returned at more than one scope appears
        /// once per scope.
        /// </summary>
        public List<Action> GetAllMemberActions(string member)
        {
            List<Action> actions = new List<Action>();
            actions.AddRange(GetMemberActions(member));
            actions.AddRange(GetLevelActions(_de.GetMemberProp(_conn, member, "LEVEL_UNIQUE_NAME")));
            actions.AddRange(GetHierarchyActions(_de.GetMemberProp(_conn, member, "HIERARCHY_UNIQUE_NAME")));
            actions.AddRange(GetDimensionActions(_de.GetMemberProp(_conn, member, "DIMENSION_UNIQUE_NAME")));
            actions.AddRange(GetCubeActions());

            return actions;
        }

        public List<Action> GetAllHierarchyActions(string hierarchy)
        {
            List<Action> actions = new List<Action>();
            actions.AddRange(GetHierarchyActions(hierarchy));
            actions.AddRange(GetDimensionActions(_de.GetHierProp(_conn, hierarchy, "DIMENSION_UNIQUE_NAME")));
            actions.AddRange(GetCubeActions());

            return actions;
        }

        public List<Action> GetCubeActions()
        {
            // The connection's current cube name is the coordinate.
            return ConvertMetadata(_de.GetActions(_conn, CoordinateTypes.Cube, _conn.Cube.Value));
        }

        public List<Action> GetMemberActions(string member)
        {
            return ConvertMetadata(_de.GetActions(_conn, CoordinateTypes.Member, member));
        }

        public List<Action> GetLevelActions(string level)
        {
            return ConvertMetadata(_de.GetActions(_conn, CoordinateTypes.Level, level));
        }

        public List<Action> GetHierarchyActions(string hier)
        {
            return ConvertMetadata(_de.GetActions(_conn, CoordinateTypes.Hierarchy, hier));
        }

        public List<Action> GetDimensionActions(string dim)
        {
            return ConvertMetadata(_de.GetActions(_conn, CoordinateTypes.Dimension, dim));
        }

        public List<Action> GetCellActions(Model.Grid grd, int X, int Y, bool blnIgnoreMultiMembers)
        {
            List<Action> actions = new List<Action>();

            // Axis selections below act on the clone, so the caller's grid keeps its own
            // selection.
            Model.Grid grdClone = grd.Clone(_de, _book);
            _book.UpdateConnection(grdClone.Report);

            GridController gc = new GridController(_de, _book, grdClone);

            // With -1 the column axis keeps the selection it had when cloned; the same holds for Y
            // and rows.
            if (X != -1)
            {
                gc.SelectAxisItem(X, TalmeVio.Data.ReportDefinition.Axes.Columns);
            }

            if (Y != -1)
            {
                gc.SelectAxisItem(Y, TalmeVio.Data.ReportDefinition.Axes.Rows);
            }

            // Each report the combinator yields is reduced to a page-axis tuple and queried as a
            // Cell coordinate. Rows for an action name already found add a statement to it instead
            // of a new entry.
            foreach (Data.ReportDefinition.Report r in new ReportMemberCombinator(_de, grdClone.Report, blnIgnoreMultiMembers))
            {
                string tuple = GetActionTuple(r);

                MergeMetadata(actions, _de.GetActions(r.Connection, CoordinateTypes.Cell, tuple));
            }

            return actions;
        }

        public List<Action> GetCellActions(string[] Hiers, string[] Tuple)
        {
            // Formula texts become member sets, and a fresh report on this controller's connection
            // is set up from the hierarchy names and those sets. The grid-based path is then used
            // with no axis item selected and the workbook's multi-member setting.
            string[][] mbrSets = _book.QueryClient.ConvertFormulaWithMembers(_conn, Tuple);

            Model.Grid grd = new Model.Grid();
            grd.Report = _de.BuildReport(_conn, false);
            GridController gc = new GridController(_de, _book, grd);

            gc.SetupReportFromLookupFormula(Hiers, mbrSets);

            return GetCellActions(grd, -1, -1, _book.IgnoreMultiMembersForAvailableActions);
        }

        /// <summary>
        /// Each metadata row becomes its own Action with a single statement from CONTENT. A row
        /// missing one of the five keys throws KeyNotFoundException, and a non-numeric ACTION_TYPE
        /// throws FormatException.
        /// </summary>
        private List<Action> ConvertMetadata(List<Dictionary<string, string>> metadata)
        {
            List<Action> actions = new List<Action>();

            foreach (Dictionary<string, string> retrievedAction in metadata)
            {
                Action action = new Action();
                action.Name = retrievedAction["ACTION_NAME"];
                action.Caption = retrievedAction["ACTION_CAPTION"];
                action.Type = Convert.ToInt32(retrievedAction["ACTION_TYPE"]);
                action.Statements.Add(retrievedAction["CONTENT"]);
                action.Description = retrievedAction["DESCRIPTION"];

                actions.Add(action);
            }

            return actions;
        }

        /// <summary>
        /// Caption, type and description come from the first row seen for a name. Example: rows
        /// A/x, B/y, A/z give A with statements x and z, and B with y.
        /// </summary>
        private void MergeMetadata(List<Action> actions, List<Dictionary<string, string>> metadata)
        {
            foreach (Dictionary<string, string> retrievedAction in metadata)
            {
                Action action = actions.Where(act => act.Name == retrievedAction["ACTION_NAME"]).FirstOrDefault();

                if (action == null)
                {
                    action = new Action();
                    action.Name = retrievedAction["ACTION_NAME"];
                    action.Caption = retrievedAction["ACTION_CAPTION"];
                    action.Type = Convert.ToInt32(retrievedAction["ACTION_TYPE"]);
                    action.Description = retrievedAction["DESCRIPTION"];

                    actions.Add(action);
                }

                action.Statements.Add(retrievedAction["CONTENT"]);
            }
        }

        /// <summary>
        /// Builds a parenthesised, comma-separated tuple from the page-axis dimensions. For
        /// example, two page dimensions with members M1 and M2 give (M1,M2). Dimensions with no
        /// selection are skipped, so a report with none selected gives ().
        /// </summary>
        private string GetActionTuple(Data.ReportDefinition.Report rep)
        {
            StringBuilder tuple = new StringBuilder();
            string separator = "";

            tuple.Append("(");
            foreach (Data.ReportDefinition.Dimension dim in rep.Axes[TalmeVio.Data.ReportDefinition.Axes.Pages].Dimensions)
            {
                if (dim.MemberSelections.Count > 1)
                {
                    // Several selections on one page dimension cannot form a single tuple, so the
                    // whole lookup fails.
                    throw new Exception("Can not get Actions with more than one member selected.");
                }

                if (dim.MemberSelections.Count == 1)
                {
                    string memberUniqueName = null;

                    // A custom selection adds only its first member, resolved by the engine
                    // against the dimension. If it yields no member, the dimension is left out of
                    // the tuple.
                    if (dim.MemberSelections[0].Item is Data.ReportDefinition.CustomSelectionItem csi)
                    {
                        var tempMemberUniqueName = csi.GetMembers().FirstOrDefault();
                        if (tempMemberUniqueName != null)
                            memberUniqueName = _de.FixMemberName(rep.Connection, tempMemberUniqueName, dim.UniqueName);
                    }
                    else
                    {
                        memberUniqueName = dim.MemberSelections[0].Item.UniqueName;
                    }

                    if (memberUniqueName != null)
                    {
                        tuple.Append(separator + memberUniqueName);
                        // The separator turns into a comma only after the first member is written,
                        // so no leading comma appears.
                        separator = ",";
                    }
                }
            }

            tuple.Append(")");

            return tuple.ToString();
        }

        /// <summary>
        /// Statements collects one CONTENT value per metadata row merged into the action. Instances
        /// can only be created inside this assembly.
        /// </summary>
        public class Action
        {
            internal Action() 
            { 
                Statements = new List<string>(); 
            }

            public string Name { get; set; }

            public string Caption { get; set; }

            public int Type { get; set; }

            public string Description { get; set; }

            public List<string> Statements { get; private set; }

            /// <summary>The ACTION_TYPE codes the dialogs tell apart (Properties ActionTypes values).</summary>
            public enum Types
            {
                Website = 1,
                Rowset = 16,
                Drillthrough = 256
            }
        }
    }
}
