/*
 * Turns a click on a nested treemap area into a member selection, writes the clicked path into the
 * treemap's output cells as one undoable action, and passes the base class's undo and redo
 * operations through the IWebBookController interface. A click walks the treemap value tree along
 * an index path and collects unique names. It then hands them to the treemap's controller, applies
 * the selection links and raises the selection-changed notification, all before any cell is
 * written. Clearing follows the same sequence with an empty selection and null cells. getValues
 * pairs each cell of a range with its old and new value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.Web.Mvc.Controller
{
    /// <summary>
    /// Book Controller for web spreadsheets.
    /// </summary>
    public partial class WebBookController : TalmeVio.Controller.UndoableController, IWebBookController
    {
        /// <summary>
        /// Shortcut to do a simple tuple to unique name conversion
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="tuple"></param>
        /// <returns></returns>
        string[] ToUnqName (Connection conn, string[] tuple)
        {
            // Each member of the tuple is replaced by its HIERARCHY_UNIQUE_NAME property, looked
            // up on the given connection, so the result keeps the tuple's order and length.
            return tuple.Select(mem => DataEngine.GetMemberProp(conn, mem, "HIERARCHY_UNIQUE_NAME")).ToArray();
        }

        /// <summary>
        /// Given a Range and an old and new value, provide a 1 dim set of values.
        /// </summary>
        /// <returns>The values.</returns>
        /// <param name="rng">Rng.</param>
        /// <param name="oldVal">Old value.</param>
        /// <param name="newVal">New value.</param>
        internal static IEnumerable<(Range cell, object oldValFromArray, object newValFromArray)> getValues(Range rng, object oldVal, object newVal) {

            // A single-cell range gets the values back exactly as passed, so an array given for
            // one cell is not unwrapped.
            if (rng.Count == 1) {
                return new[] { (rng, oldVal, newVal) };
            }
            IEnumerable<object> oldValues;
            // Cast enumerates a 2-D array row by row, so {{a,b},{c,d}} yields a, b, c, d, and the
            // cells are paired with the values in that order.
            if (oldVal is object[,] oldVals) {
                oldValues = oldVals.Cast<object>();
            }
            else {
                // A scalar is repeated once per cell, so a 3-cell range given 5 yields 5, 5, 5.
                oldValues = Enumerable.Repeat(oldVal, (int)rng.Count);
            }
            IEnumerable<object> newValues;
            if (newVal is object[,] newVals) {
                newValues = newVals.Cast<object>();
            }
            else {
                newValues = Enumerable.Repeat(newVal, (int)rng.Count);
            }
            // Zip stops at the shorter sequence, so if an array holds fewer values than the range
            // has cells, the trailing cells are left out of the result rather than padded.
            var cellsWithOldValues = rng.Zip(oldValues, (cell, oldValFromArray) => (cell, oldValFromArray));
            return cellsWithOldValues.Zip(newValues, (pair, newValFromArray) => (pair.cell, pair.oldValFromArray, newValFromArray));
        }

        /// <summary>
        /// Tasks to run once the connections are ready.
        /// </summary>
        private class ConnectionsReadyTasks {
            internal List<DimensionSlicer> SlicersToUpdateFromParameters;

            internal void Clear() {
                SlicersToUpdateFromParameters = null;
            }
        }

        /// <inheritdoc />
        public void TreemapAreaClick(Mvc.Model.Treemap tm, int[] area) {
            var ctrl = GetController(tm);
            var vals = GetTreemapValues(Book, tm);
            var selections = new List<string>();
            var valsAtI = vals;
            // area is a path of child indices: {2, 0} picks the third top-level value and then its
            // first child, adding the unique names of both levels to the selection. An index
            // outside a level's values throws.
            for (var i = 0; i < area.Length; i++) {
                var val = valsAtI[area[i]];
                selections.AddRange(val.UniqueNames);
                valsAtI = val.Children;
            }
            ctrl.SetSelectedMembers(selections);
            Book.ApplyCustomMemberSelectionLinks(tm);
            ObjectSelectionChanged(tm);
            if (tm.HasOutputRange) {
                var actionCaption = "Clicked Treemap area " + string.Join(", ", area.Select(i => i.ToString()));
                var act = CreateAction(actionCaption);
                // Output cells are filled in order from this array, one value per cell.
                var treemapValues = GetValues(vals, area).ToArray();
                // 2009/09/21: Don't clear the contents, ever.
                var c = 0;
                // Once the values run out, each remaining output cell is written with null.
                foreach (var cell in tm.OutputRange) {
                    object cellValue = null;
                    if (c < treemapValues.Length) {
                        var value = treemapValues[c];
                        // The first unique name is written when there is one; otherwise the first
                        // caption is used.
                        cellValue = value.UniqueNames == null || value.UniqueNames.Count == 0 ? value.Captions[0] : value.UniqueNames[0];
                    }
                    SetCellValue(cell.Worksheet.Name, cell.Column, cell.Row, cellValue, act);
                    c++;
                }
                if (tm.LinkToCell != null) {
                    Book.LastActionInfo.TreemapClickInfo = new Mvc.Model.ActionInfo.TreemapLinkInfo(tm.LinkToCell);
                    // The sheet activation is recorded in the same action as the cell writes, so
                    // undo reverts both together.
                    ActivateSheet(tm.LinkToCell.Worksheet.Name, act);
                }
                // The cell writes and any activation run together and are stored as a single undo
                // step; the range activation that follows is not part of that action.
                ExecuteAndAddAction(act);
                ActivateRange(tm.ActivateRangeOnSelection);
            }
        }

        /// <summary>
        /// Clear selections.
        /// </summary>
        /// <param name="tm">Tm.</param>
        void ClearSelections(Mvc.Model.Treemap tm) {
            // The same steps as a click run here, but with no members selected and every output
            // cell set to null.
            tm.SelectedMembers.Clear();
            Book.ApplyCustomMemberSelectionLinks(tm);
            ObjectSelectionChanged(tm);
            if (tm.HasOutputRange) {
                var actionCaption = "Cleared Treemap area";
                var act = CreateAction(actionCaption);
                foreach (var cell in tm.OutputRange) {
                    SetCellValue(cell.Worksheet.Name, cell.Column, cell.Row, null, act);
                }
                ExecuteAndAddAction(act);
                ActivateRange(tm.ActivateRangeOnSelection);
            }
        }

        #region IWebBookController Members

        /// <summary>
        /// These explicit interface members forward to the inherited undoable-controller methods
        /// without adding any behaviour.
        /// </summary>
        void IWebBookController.Undo() {
            Undo();
        }

        void IWebBookController.Redo() {
            Redo();
        }

        int IWebBookController.StateID {
            get {
                return StateID;
            }
        }

        void IWebBookController.DoTo(int StateID) {
            DoTo(StateID);
        }

        void IWebBookController.GetActionDescriptions(out string[] Undos, out string[] Redos) {
            GetActionDescriptions(out Undos, out Redos);
        }

        void IWebBookController.GetActionDescriptions(int StateID, out string[] Undos, out string[] Redos) {
            GetActionDescriptions(StateID, out Undos, out Redos);
        }

        void IWebBookController.BeginCompositeAction(string Title) {
            BeginCompositeAction(Title);
        }

        void IWebBookController.EndCompositeAction() {
            EndCompositeAction();
        }

        #endregion
    }

}
