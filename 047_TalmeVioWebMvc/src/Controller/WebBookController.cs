/*
 * Turns user operations on repeaters, tables and chart or shape objects into changes on the web
 * book, most of them as undoable actions. Each undoable public method builds an Action through
 * CreateAction. A private overload then adds one Command to it, pairing a do delegate with an undo
 * delegate that holds state captured before the change. Finally the action goes to
 * ExecuteAndAddAction. Each Exec helper brackets its change with an OnBefore/OnAfter hook, and the
 * After hook reports the change to Book. The FuncRuntime_ handlers instead apply incoming property
 * changes straight to the book model and its SpreadsheetGear charts, most of them under a lock on
 * Book.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Model.PowerBI;
using TalmeVio.Model.Shapes;
using TalmeVio.Model.SpreadsheetFunctions;
using TalmeVio.Resources;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.SpreadsheetFunctions;
using TalmeVio.Xml.Serialization;
using Action = TalmeVio.Controller.Action;
using Range = TalmeVio.Model.Range;

namespace TalmeVio.Web.Mvc.Controller
{
    public partial class WebBookController : UndoableController, IWebBookController, IBookController, IDisposable
    {
        private IContext m_Context;
        private WebBook m_Book;
        private WorkbookController _bookController;
        private DimensionSlicerController _slicerController;
        private ConnectionsReadyTasks _connReadyTasks;

        #region Repeater Methods
        /// <summary>
        /// Contains a collection of RepeaterControllers, which should match one for one to the books repeaters.
        /// </summary>
        private Dictionary<Repeater, RepeaterController> _repeaterControllers = null;

        /// <summary>
        /// Returns the specified Repeater Controller.
        /// </summary>
        /// <param name="rep"></param>
        /// <returns></returns>
        private RepeaterController GetController(Repeater rep)
        {
            // The dictionary is created on first use, so a null map means no repeater has been
            // touched yet; RepeaterUndoState relies on that.
            if (_repeaterControllers == null)
            {
                _repeaterControllers = new Dictionary<Repeater, RepeaterController>();
            }

            RepeaterController ctrl;
            // Each repeater keeps one controller, reused across calls, so the undo and redo
            // history held by that controller survives between requests.
            if (!_repeaterControllers.TryGetValue(rep, out ctrl))
            {
                ctrl = new RepeaterController(DataEngine, Book, rep);
                _repeaterControllers.Add(rep, ctrl);
            }

            return ctrl;
        }

        /// <summary>
        /// Returns the undo state of the repeater.
        /// </summary>
        /// <param name="rep"></param>
        /// <param name="CanUndo"></param>
        /// <param name="CanRedo"></param>
        public void RepeaterUndoState(WebRepeater rep, out bool CanUndo, out bool CanRedo)
        {
            RepeaterController ctrl;
            // TryGetValue is used instead of GetController so that asking for undo state never
            // creates a controller as a side effect.
            if (_repeaterControllers == null || !_repeaterControllers.TryGetValue(rep, out ctrl))
            {
                // If we dont have it, then no undo is possible
                CanUndo = CanRedo = false;
                return;
            }
            ctrl.GetActionDescriptions(out string[] undos, out string[] redos);
            // A null description array and an empty one both mean there is nothing to undo or
            // redo.
            CanUndo = undos != null && undos.Length > 0;
            CanRedo = redos != null && redos.Length > 0;
        }

        /// <summary>
        /// Undo any operations for the repeater
        /// </summary>
        /// <param name="rep"></param>
        public void RepeaterUndo(WebRepeater rep)
        {
            // The repeater's own undo is wrapped in a book-level action, so the book's history can
            // reverse it as well.
            RepeaterController ctrl = GetController(rep);

            // Create the action
            Action act = CreateAction("Undo Repeater");

            // Create a command that will perform the operation
            Command cmd = new Command(delegate ()
            {
                // The do step calls the controller's Undo and the undo step calls Redo, which
                // keeps the two histories in step when the book-level action is itself undone.
                OnBeforeRepeaterChanged(rep);
                ctrl.Undo();
                OnAfterRepeaterChanged(rep);
            },

            delegate ()
            {
                OnBeforeRepeaterChanged(rep);
                ctrl.Redo();
                OnAfterRepeaterChanged(rep);
            });

            act.Commands.Add(cmd);
            // Nothing is added to this action beyond the single command built above.
            ExecuteAndAddAction(act);
        }

        /// <summary>
        /// Redo any operations for the repeater
        /// </summary>
        /// <param name="rep"></param>
        public void RepeaterRedo(WebRepeater rep)
        {
            // Mirror of RepeaterUndo: the do step redoes on the controller and the undo step
            // undoes.
            RepeaterController ctrl = GetController(rep);

            // Create the action
            Action act = CreateAction("Redo Repeater");

            // Create a command that will perform the operation
            Command cmd = new Command(delegate ()
            {
                OnBeforeRepeaterChanged(rep);
                ctrl.Redo();
                OnAfterRepeaterChanged(rep);
            },

            delegate ()
            {
                OnBeforeRepeaterChanged(rep);
                ctrl.Undo();
                OnAfterRepeaterChanged(rep);
            });

            act.Commands.Add(cmd);
            ExecuteAndAddAction(act);
        }

        /// <summary>
        /// Empty; it pairs with OnAfterRepeaterChanged so every repeater change is bracketed the
        /// same way.
        /// </summary>
        protected void OnBeforeRepeaterChanged(Repeater rep)
        {
        }

        protected void OnAfterRepeaterChanged(Repeater rep)
        {
            // Book.RepeaterChanged is the single point through which repeater edits reach the
            // book.
            Book.RepeaterChanged(rep);
        }

        /// <summary>
        /// Drills down on the repeater.
        /// </summary>
        /// <param name="repeater">Repeater to Drill Down.</param>
        /// <param name="index">Array ordinal.</param>
        /// <param name="link">Links which triggered the Drill Down.</param>
        public void RepeaterDrillDown(Repeater repeater, int index, Link link)
        {
            // Drill down is not recorded as a book-level action. The book is told about it only
            // when the controller returns true, meaning something changed.
            if (GetController(repeater).DrillDown(index, link))
            {
                OnAfterRepeaterChanged(repeater);
            }
        }

        /// <summary>
        /// Drills up on a repeater.
        /// </summary>
        /// <param name="repeater">Repeater to Drill Up.</param>
        /// <param name="cell">The cells from which the drill up is to be performed.</param>
        /// <param name="link">Provides context to the action.</param>
        public void RepeaterDrillUp(Repeater repeater, Range cell, Link link)
        {
            // Find the input number of the repeated item for the cell
            var serialiser = new RepeaterSerialiser(DataEngine, Book, repeater);
            // The serialiser maps the cell's column and row to the input number of the repeated
            // item, and the index overload then does the drill up.
            int index = serialiser.GetInputNumber(cell.Column, cell.Row);
            RepeaterDrillUp(repeater, index, link);
        }

        /// <summary>
        /// Drills up on a repeater.
        /// </summary>
        /// <param name="repeater">Repeater to Drill Up.</param>
        /// <param name="index">Array Index to Drill Up on.</param>
        /// <param name="link">Provides context to the action.</param>
        public void RepeaterDrillUp(Repeater repeater, int index, Link link)
        {
            // As with drill down, the book is notified only when the controller reports a change.
            if (GetController(repeater).DrillUp(index, link))
            {
                OnAfterRepeaterChanged(repeater);
            }
        }
        #endregion

        #region SetPropertyController Changes

        private void FuncRuntime_ChartPropertyChange(object sender, ChartChangeEventArgs<SetPropertyController.ChartPropertyChangeEventArgs> e)
        {
            // Locking on Book keeps these chart edits from running alongside any other code that
            // locks the same book.
            lock (Book)
            {
                // Property names are matched exactly and in lowercase; any other name falls
                // through and nothing happens.
                switch (e.OriginalArgs.Property)
                {
                    case "visible":
                        // Passing true makes an unknown object name raise ArgumentException
                        // instead of being ignored.
                        SetShapeVisibility(e.WorksheetName, e.OriginalArgs.ObjectName, (bool)e.OriginalArgs.Value, true);
                        break;
                    case "seriesdatalabels":
                        {
                            // Find the spreadsheetgear chart
                            var sgchart = Book.FindSsgChart(e.WorksheetName, e.OriginalArgs.ObjectName, StringComparison.CurrentCultureIgnoreCase);
                            // The chart name is matched ignoring case under the current culture.
                            if (sgchart == null) throw new ArgumentException("Invalid Chart Name");

                            // Value must be an object array: element 0 is the series index as an
                            // int, and element 1 is a cell address string read from the active web
                            // sheet.
                            var values = (object[])e.OriginalArgs.Value;
                            var ser = sgchart.SeriesCollection[(int)values[0]];

                            // Change the Labels
                            var ssgRange = Book.ActiveWebSheet.Cells[(string)values[1]];
                            // iPoint walks the series points in step with the cells of the range.
                            int iPoint = 0;
                            foreach (var cell in ssgRange)
                            {
                                // Surplus cells are ignored. For example, a range of 5 cells with
                                // 3 points sets labels only from the first 3 cells.
                                if (iPoint >= ser.Points.Count) break;

                                // Points without a data label are skipped but still use up a cell.
                                if (ser.Points[iPoint].DataLabel != null)
                                {
                                    // An empty cell gives an empty label rather than the text
                                    // "null".
                                    ser.Points[iPoint].DataLabel.Text = cell.Value?.ToString() ?? string.Empty;
                                }
                                iPoint++;
                            }

                            // If the range is shorter than the series, the remaining labels are
                            // blanked. For example, 2 cells and 4 points leave points 2 and 3 with
                            // empty text.
                            for (; iPoint < ser.Points.Count; iPoint++)
                            {
                                if (ser.Points[iPoint].DataLabel != null)
                                {
                                    ser.Points[iPoint].DataLabel.Text = string.Empty;
                                }
                            }
                        }
                        break;
                    case "seriesfillcolor":
                        {
                            // Find the spreadsheetgear chart
                            var sgchart = Book.FindSsgChart(e.WorksheetName, e.OriginalArgs.ObjectName, StringComparison.CurrentCultureIgnoreCase);
                            if (sgchart == null) throw new ArgumentException("Invalid Chart Name");

                            // Element 0 is the series index and element 1 a System.Drawing.Color,
                            // converted to a SpreadsheetGear colour before it is applied to the
                            // series fill.
                            var values = (object[])e.OriginalArgs.Value;
                            sgchart.SeriesCollection[(int)values[0]].Format.Fill.ForeColor.RGB = SpreadsheetGear.Drawing.Color.GetSpreadsheetGearColor((System.Drawing.Color)values[1]);
                        }
                        break;
                    case "seriesbordercolor":
                        {
                            // Find the spreadsheetgear chart
                            var sgchart = Book.FindSsgChart(e.WorksheetName, e.OriginalArgs.ObjectName, StringComparison.CurrentCultureIgnoreCase);
                            if (sgchart == null) throw new ArgumentException("Invalid Chart Name");

                            var values = (object[])e.OriginalArgs.Value;
                            // Same layout as the fill case, but the colour goes to the series
                            // border line.
                            sgchart.SeriesCollection[(int)values[0]].Format.Line.ForeColor.RGB = SpreadsheetGear.Drawing.Color.GetSpreadsheetGearColor((System.Drawing.Color)values[1]);
                        }
                        break;
                }
            }
        }

        private void FuncRuntime_ChartAxisChange(object sender, ChartChangeEventArgs<SetPropertyController.ChartAxisChangeEventArgs> e)
        {
            lock (Book)
            {
                // Find the spreadsheetgear chart
                var sgchart = Book.FindSsgChart(e.WorksheetName, e.OriginalArgs.ObjectName, StringComparison.CurrentCultureIgnoreCase);
                // Axis lookups share the chart lookup and error of the property handler.
                if (sgchart == null) throw new ArgumentException("Invalid Chart Name");

                // Get the axis
                SpreadsheetGear.Charts.AxisType type;
                SpreadsheetGear.Charts.AxisGroup group;
                // X maps to the primary category axis, X2 to the secondary category axis and Y2 to
                // the secondary value axis. Any other name reaches the default branch and gets the
                // primary value axis.
                switch (e.OriginalArgs.AxisName)
                {
                    case AxisName.X: type = SpreadsheetGear.Charts.AxisType.Category; group = SpreadsheetGear.Charts.AxisGroup.Primary; break;
                    default: type = SpreadsheetGear.Charts.AxisType.Value; group = SpreadsheetGear.Charts.AxisGroup.Primary; break;
                    case AxisName.X2: type = SpreadsheetGear.Charts.AxisType.Category; group = SpreadsheetGear.Charts.AxisGroup.Secondary; break;
                    case AxisName.Y2: type = SpreadsheetGear.Charts.AxisType.Value; group = SpreadsheetGear.Charts.AxisGroup.Secondary; break;
                }

                // The result is returned by assigning it to the event args' Axis property, wrapped
                // in the web model's Axis type.
                e.OriginalArgs.Axis = new TalmeVio.Web.Mvc.Model.SpreadsheetCharts.Axis(sgchart.Axes[type, group]);
            }
        }

        private void FuncRuntime_DimensionSlicerEnabledChange(object sender, SlicerEventArgs e)
        {
            // The slicer is cast to the MVC DimensionSlicer type; a slicer of another type would
            // throw InvalidCastException here.
            DimensionSlicerEnabledChangedDuringCalculate((Mvc.Model.DimensionSlicer)e.Slicer);
        }

        private void FuncRuntime_ShapePropertyChange(object sender, ChartChangeEventArgs<SetPropertyController.ChartPropertyChangeEventArgs> e)
        {
            lock (Book)
            {
                // Only "visible" is acted on for shapes; every other property is ignored.
                switch (e.OriginalArgs.Property)
                {
                    case "visible":
                        SetShapeVisibility(e.WorksheetName, e.OriginalArgs.ObjectName, (bool)e.OriginalArgs.Value, true);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Sets visibility on the book's shape model and keeps the matching SpreadsheetGear objects
        /// in step, recursing into groups.
        /// </summary>
        private void SetShapeVisibility(string worksheet, string name, bool visible, bool throwIfObjectNotFound)
        {
            // The shape is looked up in the book model; the extra out value is discarded.
            IShape chart = Book.FindShape(worksheet, name, out _);
            if (chart == null)
            {
                // Top-level calls can ask for an error on a missing name, while the recursive
                // calls for group members pass false and skip missing items silently.
                if (throwIfObjectNotFound) throw new ArgumentException("Invalid Shape Name");
                return;
            }

            chart.Visible = visible;

            // Update the SpreadsheetGear version if there is one
            if (chart is WebChart)
            {
                // A web chart has a parallel SpreadsheetGear chart shape whose visibility is
                // copied from the model.
                var sgchart = Book.FindSsgChartShape(worksheet, name, StringComparison.CurrentCultureIgnoreCase);
                sgchart.Visible = chart.Visible;
            }
            else if (chart is GroupedShape)
            {
                // A group applies the same visibility to each member by name, so nested groups are
                // handled by recursion.
                foreach (GroupedShape.GroupShapeItem item in ((GroupedShape)chart).GroupedItems)
                {
                    SetShapeVisibility(worksheet, item.Name, visible, false);
                }
            }
        }

        #endregion

        private void FuncRuntime_PowerBIPropertyChange(object sender, SetPropertyController.ObjectPropertyChangeEventArgs<DisplayObject> e)
        {
            // Only "activepage" is handled. A non-string value turns into null through the as
            // cast.
            switch (e.Property)
            {
                case "activepage":
                    ((Mvc.Model.PowerBI.IDisplayObject)e.Object).SetActivePageTo = e.Value as string;
                    break;
            }
        }

        private void FuncRuntime_SmallMultiplePropertyChange(object sender, SetPropertyController.ObjectPropertyChangeEventArgs<TalmeVio.Model.SmallMultipleChart> e)
        {
            // The model is not changed here. The change is queued as an anonymous object in
            // LastActionInfo.ClientActions, keyed by the chart's Guid, for the client to apply.
            Book.LastActionInfo.ClientActions.Add(new { Type = "SmallMultipleChart", Guid = e.Object.Guid.ToString(), e.Property, Value = (object)e.Value });
        }

        #region Small Multiple Chart Controllers

        Dictionary<Mvc.Model.SmallMultipleChart, SmallMultipleChartController> _smallmultipleControllers;

        #endregion

        #region Treemap Controllers

        Dictionary<Mvc.Model.Treemap, TreemapController> _treemapControllers;

        #endregion

        #region Table Methods

        private TableController CreateTableController(Table tbl)
        {
            // A new controller is created each time and subscribed to MemberSelectionChanged, so
            // selection changes made through it update the linked selections.
            TableController ret = new TableController(DataEngine, tbl);
            ret.MemberSelectionChanged += ctrl_MemberSelectionChanged;
            return ret;
        }

        /// <summary>
        /// The book applies selection links for the table, keyed by the changed dimension's unique
        /// name.
        /// </summary>
        private void ctrl_MemberSelectionChanged(object sender, TableDimensionEventArgs e)
        {
            // The dimension has changed
            Book.ApplySelectionLinks(e.Table, e.Dimension.UniqueName);
        }

        protected void OnBeforeTableChanged(Table tbl)
        {
        }

        protected void OnAfterTableChanged(Table tbl)
        {
            // Every table edit reaches the book through Book.TableChanged after the change is
            // made.
            Book.TableChanged(tbl);
        }

        /// <summary>
        ///     Updates the Members in a pivot table selection
        /// </summary>
        /// <param name="tbl"></param>
        /// <param name="NewDimensionSelection">The new selection</param>
        public void TableSelectMembers(Table tbl, Dimension NewDimensionSelection)
        {
            // Create the action
            string str = string.Concat("Select Members of ", NewDimensionSelection.Caption);
            // The action name includes the dimension caption, e.g. "Select Members of Region".
            Action act = CreateAction(str);

            SelectMembers(tbl, NewDimensionSelection, act);

            ExecuteAndAddAction(act);
        }

        private void SelectMembers(Table tbl, Dimension NewDimensionSelection, Action action)
        {
            // The current dimension is found by unique name before the command is built, so undo
            // reselects from the state that existed before this action.
            var OldDimension = tbl.Report.FindDimension(NewDimensionSelection.UniqueName);

            // Create a command that will perform the operation
            Command cmd = new Command(delegate ()
            {
                // The do step passes ClearDrivenRange as true and the undo step passes false.
                SelectMembersExec(tbl, NewDimensionSelection, true);
            },
            delegate ()
            {
                SelectMembersExec(tbl, OldDimension, false);
            });

            action.Commands.Add(cmd);
        }

        private void SelectMembersExec(Table tbl, Dimension NewDimension, bool ClearDrivenRange)
        {
            var list = new List<Dimension>();
            list.Add(NewDimension);
            SelectMembersExec(tbl, list, ClearDrivenRange);
        }

        private void SelectMembersExec(Table tbl, List<Dimension> NewDimensions, bool ClearDrivenRange)
        {
            OnBeforeTableChanged(tbl);
            // Each dimension in the list is applied in order through one controller, between a
            // single before/after pair.
            TableController ctrl = CreateTableController(tbl);
            foreach (Dimension dim in NewDimensions)
            {
                ctrl.SelectMembers(dim);
            }
            OnAfterTableChanged(tbl);
        }

        #region TableSort methods

        public void TableSort(Table tbl, int column, SortingDirection dir)
        {
            // Create the action

            string str = "Table Sort";
            Action act = CreateAction(str);

            TableSort(tbl, column, dir, act);

            ExecuteAndAddAction(act);
        }

        private void TableSort(Table tbl, int column, SortingDirection dir, Action action)
        {
            // The column index is resolved to a spreadsheet column, and sort entries are matched
            // by that column's field name.
            var col = tbl.SpreadsheetColumns[column];
            var oldEntry = tbl.Sorting.Columns.FirstOrDefault(c => c.FieldName == col.FieldName);
            // oldDir is null when the column was not sorted, so undo removes the field's sort
            // rather than restoring a direction.
            var oldDir = oldEntry?.Direction;

            // Create a command that will perform the operation
            Command cmd = new Command(delegate ()
            {
                TableSortExec(tbl, col.FieldName, dir);
            },

            delegate ()
            {
                TableSortExec(tbl, col.FieldName, oldDir);
            });

            action.Commands.Add(cmd);
        }

        private void TableSortExec(Table tbl, string field, SortingDirection? dir)
        {
            OnBeforeTableChanged(tbl);
            // A null direction removes the field from the sort; a value adds it with that
            // direction.
            if (dir == null)
            {
                tbl.Sorting.Remove(field);
            }
            else
            {
                tbl.Sorting.Add(field, dir.Value);
            }
            OnAfterTableChanged(tbl);
        }

        public void TableSortClear(Table tbl)
        {
            // Create the action

            string str = "Table Sort Clear";
            Action act = CreateAction(str);

            TableSortClear(tbl, act);

            ExecuteAndAddAction(act);
        }

        private void TableSortClear(Table tbl, Action action)
        {
            // The whole sort definition is saved as XML, so one undo restores every column's sort,
            // not only one.
            var oldsort = tbl.Sorting.Xml;

            // Create a command that will perform the operation
            Command cmd = new Command(delegate ()
            {
                TableSortClearExec(tbl, null);
            },

            delegate ()
            {
                TableSortClearExec(tbl, oldsort);
            });

            action.Commands.Add(cmd);
        }

        private void TableSortClearExec(Table tbl, string xml)
        {
            OnBeforeTableChanged(tbl);
            // A null XML value means clear; otherwise the saved XML is read back.
            if (xml == null)
            {
                tbl.Sorting.Clear();
            }
            else
            {
                // The saved XML is assigned inside an UnknownElementReader scope tied to
                // Book.ReadCustomXml, and the scope closes right after the assignment.
                using (new UnknownElementReader(Book.ReadCustomXml))
                {
                    tbl.Sorting.Xml = xml;
                }
            }
            OnAfterTableChanged(tbl);
        }
        #endregion

        #region TableTogglePivot methods

        public void TableTogglePivot(Table tbl, int column)
        {
            // Create the action

            var ctrl = CreateTableController(tbl);
            // The rendered column position is adjusted by ref before the action is built, so the
            // do and undo steps both use the adjusted index.
            ctrl.AdjustColumnFromRender(ref column);

            string str = "Table Toggle Pivot";
            Action act = CreateAction(str);

            TableTogglePivot(tbl, column, act);

            ExecuteAndAddAction(act);
        }

        private void TableTogglePivot(Table tbl, int column, Action action)
        {
            // Both the enabled flag and the pivot column are captured. The do step flips the flag
            // at the new column, and the undo step restores the old flag and column.
            var oldenabled = tbl.PivotInfo.Enabled;
            var oldcolumn = tbl.PivotInfo.Index;

            // Create a command that will perform the operation
            Command cmd = new Command(delegate ()
            {
                TableTogglePivotExec(tbl, !oldenabled, column);
            },

            delegate ()
            {
                TableTogglePivotExec(tbl, oldenabled, oldcolumn);
            });

            action.Commands.Add(cmd);
        }

        private void TableTogglePivotExec(Table tbl, bool enable, int column)
        {
            OnBeforeTableChanged(tbl);
            // A plain TableController is used here, without the selection-change subscription that
            // CreateTableController adds.
            var ctrl = new TableController(DataEngine, tbl);
            ctrl.Pivot(enable, column, null);
            OnAfterTableChanged(tbl);
        }
        #endregion
        #region TableSelectMembers methods

        public void TableSelectMembers(Table tbl, string tblName, string colName, List<TalmeVio.Data.TabularDefinition.IFilterItem> NewSelections)
        {
            var str = "TableSelectMembers";
            Action act = CreateAction(str);

            TableSelectMembers(tbl, tblName, colName, NewSelections, act);

            ExecuteAndAddAction(act);
        }

        private void TableSelectMembers(Table tbl, string tblName, string colName, List<TalmeVio.Data.TabularDefinition.IFilterItem> NewSelections, Action action)
        {
            // The table's query must be a TabularReport; the cast throws for any other query type.
            var tq = (TalmeVio.Data.TabularDefinition.TabularReport)tbl.Query;
            var col = tq.FindColumn<TalmeVio.Data.TabularDefinition.MemberColumn>(mc => mc.TableName == tblName && mc.ColumnName == colName);

            // The column's XML is saved so that undo restores the exact previous selection.
            var originalSelections = col.Xml;

            // Create a command that will perform the operation
            Command cmd = new Command(delegate ()
            {
                TableSelectMembersExec(tbl, col, NewSelections);
            },

            delegate ()
            {
                TableSelectMembersExec(tbl, col, originalSelections);
            });

            action.Commands.Add(cmd);
        }

        public void HierarchySelectMembers(Table tbl, string tblName, string hierName, List<TalmeVio.Data.TabularDefinition.IFilterItem> NewSelections)
        {
            var str = "HierarchySelectMembers";
            Action act = CreateAction(str);

            HierarchySelectMembers(tbl, tblName, hierName, NewSelections, act);

            ExecuteAndAddAction(act);
        }

        private void HierarchySelectMembers(Table tbl, string tblName, string hierName, List<TalmeVio.Data.TabularDefinition.IFilterItem> NewSelections, Action action)
        {
            var tq = (TalmeVio.Data.TabularDefinition.TabularReport)tbl.Query;
            // Same as the member-column version, but the column is matched by table and hierarchy
            // name.
            var col = tq.FindColumn<TalmeVio.Data.TabularDefinition.HierarchyColumn>(mc => mc.TableName == tblName && mc.HierarchyName == hierName);

            var originalSelections = col.Xml;

            // Create a command that will perform the operation
            Command cmd = new Command(delegate ()
            {
                TableSelectMembersExec(tbl, col, NewSelections);
            },

            delegate ()
            {
                TableSelectMembersExec(tbl, col, originalSelections);
            });

            action.Commands.Add(cmd);
        }

        private void TableSelectMembersExec(Table tbl, TalmeVio.Data.TabularDefinition.MemberColumn col, List<TalmeVio.Data.TabularDefinition.IFilterItem> NewSelections)
        {
            OnBeforeTableChanged(tbl);
            var it = TableController.GetSelectionFilterCollection(col);
            // The new selection replaces the old one entirely; it is not merged.
            it.Items.Clear(); it.Items.AddRange(NewSelections);
            OnAfterTableChanged(tbl);
        }

        private void TableSelectMembersExec(Table tbl, TalmeVio.Data.TabularDefinition.MemberColumn col, string xml)
        {
            OnBeforeTableChanged(tbl);
            using (new UnknownElementReader(Book.ReadCustomXml))
            {
                // Undo writes the saved XML back inside the same UnknownElementReader scope used
                // for sorting.
                col.Xml = xml;
            }
            OnAfterTableChanged(tbl);
        }

        #endregion
        #region Placeholder methods

        public void TableAddPlaceholder(Table tbl, string PinnedSlice, bool InsertBefore, string Title, string Formula)
        {
            // Create the action
            Action act = CreateAction("Add " + Title);

            TableAddPlaceholder(tbl, PinnedSlice, InsertBefore, Title, Formula, act);

            ExecuteAndAddAction(act);
        }

        private void TableAddPlaceholder(Table tbl, string PinnedSlice, bool InsertBefore, string Title, string Formula, Action action)
        {
            // The undo index is the current count, the slot the appended calculation will occupy.
            // For example, with 2 existing calculations the new one lands at index 2 and undo
            // calls RemoveAt(2).
            int InsertIndex = tbl.ClientCalculations.Count;

            // Create a command that will perform the operation
            Command cmd = new Command(delegate ()
            {
                TableAddPlaceholderExec(tbl, PinnedSlice, InsertBefore, Title, Formula);
            },

            delegate ()
            {
                TableRemovePlaceHolderExec(tbl, InsertIndex);
            });

            action.Commands.Add(cmd);
        }

        private void TableAddPlaceholderExec(Table tbl, string PinnedSlice, bool InsertBefore, string Title, string Formula)
        {
            OnBeforeTableChanged(tbl);
            var cp = new Table.ClientCalculation();
            cp.LinkedColumn = PinnedSlice;
            cp.Title = Title;
            cp.Formula = Formula;
            cp.InsertBefore = InsertBefore;
            tbl.ClientCalculations.Add(cp);
            OnAfterTableChanged(tbl);
        }

        public void TableUpdatePlaceholder(Table tbl, int ColumnIndex, bool InsertBefore, string Title, string Formula)
        {
            // Create the action
            Action act = CreateAction("Edit " + Title);

            TableUpdatePlaceholder(tbl, ColumnIndex, InsertBefore, Title, Formula, act);

            ExecuteAndAddAction(act);
        }

        private void TableUpdatePlaceholder(Table tbl, int ColumnIndex, bool InsertBefore, string Title, string Formula, Action action)
        {
            // Only calculated columns can be edited. For any other column no command is added and
            // the action stays empty.
            if (tbl.SpreadsheetColumns[ColumnIndex] is Table.CalculatedRowsetColumn col)
            {
                // The calculation is found by the column's Guid, and its previous settings are
                // saved for undo.
                var cp = tbl.ClientCalculations[col.CalculationGuid];
                var OriginalInsertBefore = cp.InsertBefore;
                var OriginalTitle = cp.Title;
                var OriginalFormula = cp.Formula;

                // Create a command that will perform the operation
                Command cmd = new Command(delegate ()
                {
                    TableUpdatePlaceholderExec(tbl, col.CalculationGuid, InsertBefore, Title, Formula);
                },

                delegate ()
                {
                    TableUpdatePlaceholderExec(tbl, col.CalculationGuid, OriginalInsertBefore, OriginalTitle, OriginalFormula);
                });

                action.Commands.Add(cmd);
            }
        }

        private void TableUpdatePlaceholderExec(Table tbl, Guid guid, bool InsertBefore, string Title, string Formula)
        {
            OnBeforeTableChanged(tbl);
            var cp = tbl.ClientCalculations[guid];
            cp.InsertBefore = InsertBefore;
            cp.Title = Title;
            cp.Formula = Formula;
            OnAfterTableChanged(tbl);
        }

        public void TableRemovePlaceHolder(Table tbl, Guid guid)
        {
            var action = CreateAction("Remove Table Calculation");

            TableRemovePlaceHolder(tbl, guid, action);

            ExecuteAndAddAction(action);
        }

        private void TableRemovePlaceHolder(Table tbl, Guid guid, Action action)
        {
            // All four settings are saved before removal so that undo can rebuild the calculation.
            var cp = tbl.ClientCalculations[guid];
            var OriginalLinkedColumn = cp.LinkedColumn;
            var OriginalInsertBefore = cp.InsertBefore;
            var OriginalTitle = cp.Title;
            var OriginalFormula = cp.Formula;

            // Create a command that will perform the operation
            Command cmd = new Command(delegate ()
            {
                TableRemovePlaceHolderExec(tbl, guid);
            },

            delegate ()
            {
                // Undo adds a new calculation with the saved values through Add.
                TableAddPlaceholderExec(tbl, OriginalLinkedColumn, OriginalInsertBefore, OriginalTitle, OriginalFormula);
            });

            action.Commands.Add(cmd);
        }

        private void TableRemovePlaceHolderExec(Table tbl, Guid guid)
        {
            OnBeforeTableChanged(tbl);
            // Removal looks the calculation up by Guid and then removes that object.
            Table.ClientCalculation cp = tbl.ClientCalculations[guid];
            tbl.ClientCalculations.Remove(cp);
            OnAfterTableChanged(tbl);
        }

        private void TableRemovePlaceHolderExec(Table tbl, int index)
        {
            OnBeforeTableChanged(tbl);
            tbl.ClientCalculations.RemoveAt(index);
            OnAfterTableChanged(tbl);
        }
        #endregion

        #region TableDrillDown methods

        /// <summary>
        /// The action name records the clicked coordinates, e.g. "TableDrillDown 3, 7".
        /// </summary>
        public void TableDrillDown(Table tbl, int x, int y)
        {
            // Create the action

            string str = "TableDrillDown " + x.ToString() + ", " + y.ToString();
            Action act = CreateAction(str);

            // The private overload fills act with its commands before it is executed and recorded.
            TableDrillDown(tbl, x, y, act);

            ExecuteAndAddAction(act);
        }
        #endregion
        #endregion
    }
}
