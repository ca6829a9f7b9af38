/*
 * Handles user actions on a web workbook: following cell links, running script processes from
 * links and buttons, adding, inserting, deleting and switching sheets, and pivoting, drilling,
 * excluding and selecting members on report grids. Most public methods follow one pattern:
 * CreateAction makes an undoable action, a private helper adds a Command with a do delegate and an
 * undo delegate, and ExecuteAndAddAction runs it and records it. The undo state is usually
 * captured when the command is built, such as the old active sheet, the old axis dimensions, the
 * exclusion count or the grid XML. Sheet deletion is different: it captures its state when the
 * command runs. Every grid change runs through a fresh GridController, wrapped between
 * OnBeforeGridChanged and OnAfterGridChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.SessionState;
using System.Xml;
using SpreadsheetGear;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.DataModel;
using TalmeVio.Model.SpreadsheetFunctions;
using TalmeVio.Model.TM1;
using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Controller
{
	using Model = TalmeVio.Model;

	public partial class WebBookController : UndoableController, IWebBookController
	{
        #region Actions

        #region Link
        /// <summary>
        /// Follows the link in a clicked cell. First it marks the cell as followed. If the cell
        /// grid flags the cell as an XL3Link and the function runtime has a link for it, the link
        /// either drills up a repeater or writes its values into its target cells, and the click is
        /// recorded in LastActionInfo. Otherwise, only an internal hyperlink's SubAddress is used
        /// as the target. When a target range exists, the action switches to its sheet and, if the
        /// target lies in a grid, first positions that grid on it.
        /// </summary>
        public void HyperLinkActivate(string SheetName, int Column, int Row)
        {
            SetLinkFollowed(SheetName, Column, Row);
            IRange rng = Book.Workbook.Worksheets[SheetName].Cells[Row,Column];
            Model.Range linkedFrom = Book.Worksheets[SheetName].Cells[Row, Column];
            Model.Range linkTo = null;

            // The caption uses the cell's displayed text, so it matches what the user clicked.
            TalmeVio.Controller.Action a = CreateAction("Link to " + rng.Text);
               
            // Both tests are needed: the cell must have an entry in the cell grid, and its content
            // flags must include XL3Link. A plain hyperlink cell goes to the else-if branch
            // instead.
            if (CellGrid.TryGetValue(Book.Worksheets[SheetName].CellGrid, Row, Column, out WebCellInfo wci) && (wci.CellContentType & WebCellInfo.CellContentTypes.XL3Link) == WebCellInfo.CellContentTypes.XL3Link)  
            {
                Link lnk;
                
                if (Book.FuncRuntime.TryGetLink(SheetName, Column, Row, out lnk))
                {
                    if (!lnk.LinkToIsEmpty)
                    {
                        // Here the target string is resolved against the active worksheet, with a
                        // fallback to a sheet name. The linkedTo value below is resolved against
                        // the link's own sheet, with no fallback.
                        linkTo = GetLinkToFromString(lnk.LinkTo);
                    }

                    if (lnk.LinkType == Model.SpreadsheetFunctions.LinkType.DrillUp)
                    {
                        string linkRepeater;
                        string repeaterName;

                        LinkController.GetDrillUpParameters(lnk, out linkRepeater, out repeaterName);
                        // A null first parameter is treated the same as the literal "repeater", so
                        // a drill-up link with no parameters still targets a repeater.
                        if (linkRepeater == "repeater" || linkRepeater == null)
                        {
                            Model.Range rngFrom = linkedFrom;
                            //tries to find first repeater with caption == repeater name parameter
                            Model.Repeater repeater = null;

                            if (!repeaterName.IsNullOrEmpty())
                            {
                                // Finds the first repeater whose caption matches the name,
                                // ignoring case under the current culture.
                                repeater = Book.FindRepeater(r => string.Equals(r.Caption, repeaterName, StringComparison.CurrentCultureIgnoreCase));
                            }
                            if (repeater == null)
                            {
                                // Fallback when no name is given or no caption matches: the first
                                // repeater that lives on the clicked sheet. If none is found, the
                                // drill-up does nothing.
                                repeater = Book.FindRepeater(r => r.GetWorksheetName() == SheetName);
                            }
                            if (repeater != null)
                            {
                                // The drill-up is not given the action, so it adds no command to
                                // it. Any undo step comes only from the activation commands added
                                // below.
                                RepeaterDrillUp(repeater, rngFrom, lnk); 
                            }
                        }
                    }
                    else
                    {
                        // Non-drill-up links copy their stored values into the referenced cells.
                        // The writes are added to action a, so undo reverts them with the sheet
                        // switch.
                        SetReferenceValues(rng.Worksheet, lnk.Cells, (object[])lnk.Values, a);
                    }



                    // Recorded for the client after any link handling, whether or not a target
                    // resolved.
                    Model.Range linkedTo = lnk.LinkToIsEmpty ? null : linkedFrom.Worksheet.EvaluateRange(lnk.LinkTo);
                    Book.LastActionInfo.XL3LinkClickInfo = new ActionInfo.XL3LinkInfo(linkedFrom, linkedTo, lnk);
                }
            }
            else if (rng.Hyperlinks.Count > 0 && rng.Hyperlinks[0].SubAddress != null)
                // It's an internal hyperlink, so find the specified cell
                linkTo = Book.ActiveWorksheet.EvaluateRange(rng.Hyperlinks[0].SubAddress);

            if (linkTo != null)
            {
                // Where we can simply select a dimension member using HyperLinks.add(), linkTo will just point to the cell, not the report as would be required
                // To activate a sheet with a grid on it and have that grid already be correctly positioned.
                // So check for that and alter it if necessary.

                Point linkToPoint = linkTo.Location;

                Grid linkGrid;
                // Only targets inside a grid need the extra step. The grid maps the point to the
                // member positions on its X and Y axes, where -1 means no member on that axis.
                if (linkTo.Worksheet.TryGetGrid(linkToPoint, out linkGrid))
                {
                    int XMemberPos = -1;
                    int YMemberPos = -1;

                    linkGrid.GetMemberPositions(linkToPoint, out XMemberPos, out YMemberPos);

                    // Tracking is set when at least one axis has a member. For example, a point in
                    // a row header may give X = -1 and Y = 3, and that still moves the grid.
                    if (XMemberPos != -1 || YMemberPos != -1)
                    {
                        GridSetActiveCellTracking(linkGrid, XMemberPos, YMemberPos, a);
                    }
                }

                // The activation is added after the grid tracking command, so the sheet is shown
                // with the grid already positioned.
                ActivateSheet(linkTo.Worksheet.Name, a);

            }

            // A link that added no commands, such as a drill-up or a link with no target, is not
            // executed and leaves no empty entry in the undo history.
            if (a.Commands.Count > 0)
            {
                ExecuteAndAddAction(a);
            }

        }


        /// <summary>
        /// Returns null for a null string. Otherwise it evaluates the string as a range on the
        /// active worksheet. If that gives nothing, it treats the string as a sheet name and
        /// returns that sheet's top-left cell (0,0). It returns null if neither works.
        /// </summary>
        private Model.Range GetLinkToFromString(string linkTo)
        {
            if (linkTo == null)
            {
                return null;
            }

            Model.Range linkedTo = Book.ActiveWorksheet.EvaluateRange(linkTo);
            if (linkedTo == null)
            {
                Model.Worksheet sheetTo = Book.Worksheets[linkTo];
                if (sheetTo != null)
                {
                    linkedTo = sheetTo.Cells[0, 0];
                }
            }
            return linkedTo;
        }

        /// <summary>
        /// Runs the script that a link cell points to. LinkController resolves the connection and
        /// the instruction from the link and the book. The outcome is stored in a new
        /// ExecutionInformation on the link, where later reads can find it. The run is not added to
        /// the undo history.
        /// </summary>
        public void LinkExecuteScript(string SheetName, int Column, int Row, DataEngine de = null)
        {
            SetLinkFollowed(SheetName, Column, Row);
            _ = Book.Worksheets[SheetName].Cells[Row, Column];
            Model.SpreadsheetFunctions.Link lnk;
            Book.FuncRuntime.TryGetLink(SheetName, Column, Row, out lnk);

            Connection conn;
            ExecutableScriptInstruction script;

            TalmeVio.Controller.LinkController.GetScriptInstruction(lnk, Book, out conn, out script);

            lnk.ExecutionInfo = new ExecutionInformation(conn.Id);
            ExecuteScript(conn, script, lnk.ExecutionInfo, de);
        }

        /// <summary>
        /// Runs the process set on a TM1 action button. Each entry in parameters becomes a named
        /// ObjectVariable, and dictionary keys are unique, so no variable name is added twice.
        /// After the run, the button's ExecutionInfo carries the status, an optional recalculation
        /// request, and a success or failure message if the button's settings ask for one.
        /// </summary>
        public void ButtonExecuteScript(string SheetName, int btnIdx, Dictionary<string,object> parameters, DataEngine de = null)
        {
            WebButton wb = Book.WebSheets[SheetName].Buttons[btnIdx];

            Connection conn = wb.TM1ActionButton.GetConnection(Book);
            ExecutableScriptInstruction script = new ExecutableScriptInstruction()
            {
                ScriptName = wb.TM1ActionButton.TiAction.ProcessName
            };

            foreach(var kvp in parameters)
            {
                script.Variables.Add(kvp.Key, new ObjectVariable(){
                    Name = kvp.Key, Value = kvp.Value
                });
            }

            wb.ExecutionInfo = new ExecutionInformation(conn.Id);
            // Any recalculation mode other than None asks for a recalculation after the process
            // completes.
            if (wb.TM1ActionButton.TiAction.ProcessRecalcMode != ActionButton.RecalcModes.None)
            {
                wb.ExecutionInfo.PostComplete = ExecutionInformation.Actions.Recalculate;
            }
            ExecuteScript(conn, script, wb.ExecutionInfo, de);
            // The message is chosen after ExecuteScript has returned, because ExecuteScript stores
            // any failure in Exception instead of throwing. If the matching Show flag is off,
            // Message is left unchanged.
            if (wb.ExecutionInfo.Exception == null && wb.TM1ActionButton.TiAction.ShowSuccessMessage)
                wb.ExecutionInfo.Message = wb.TM1ActionButton.TiAction.SuccessMessage;
            else if (wb.ExecutionInfo.Exception != null && wb.TM1ActionButton.TiAction.ShowFailureMessage)
                wb.ExecutionInfo.Message = wb.TM1ActionButton.TiAction.FailureMessage;
        }

        /// <summary>
        /// Runs an instruction through the data engine and reports the result only through
        /// execInfo. Exceptions are logged and stored with status Faulted instead of being
        /// rethrown, so callers must check execInfo.Exception. When de is null, the controller's
        /// own DataEngine is used.
        /// </summary>
        public void ExecuteScript(Connection conn, ExecutableScriptInstruction instr, ExecutionInformation execInfo, DataEngine de = null)
        {
            try
            {
                execInfo.Status = TaskStatus.Running;
                
                de = de ?? DataEngine;
                
                object retVal = de.ExecuteNonQuery(conn, instr);

                // A Lordanor calculation returns a batch id instead of finishing. Status still
                // becomes RanToCompletion here, and CompletesAsynchronously tells the client to
                // poll OperationID for the real outcome.
                if (conn.Type.IsLordanor())
                {
                    // A Lordanor connection that returns anything other than a CalcScriptResult is
                    // treated as a normal synchronous completion.
                    var calcScriptResult = retVal as TalmeVio.Data.Lordanor.CalcScriptResult;
                    if (calcScriptResult != null)
                    {
                        execInfo.CompletesAsynchronously = true;
                        execInfo.OperationID = calcScriptResult.BatchId;
                    }
                    // If this is a Lordanor calculation then the batch will be run asynchronously, so no immediate further action should be taken,
                    // instead we tell the client that an async operation has been started and then process it's status later, when polled.
                }
                execInfo.Status = TaskStatus.RanToCompletion;
            }
            catch (Exception e)
            {
                new LoggedException(e).LogException();
                execInfo.Exception = e;
                execInfo.Status = TaskStatus.Faulted;
            }
        }

        /// <summary>
        /// Before a link update runs, this records the formulas of the cells the link will edit,
        /// but only if the link exists and has UndoFormulaChanges set. Each tuple gives a sheet
        /// name, column and row, and an empty sheet name means the link's own sheet. Cells without
        /// a formula, and cells in array formulas, are not recorded, so their new values stay.
        /// </summary>
        public List<(Model.Range, string)> GetLinkUpdatedCellUndos(string SheetName, int Column, int Row, List<Tuple<string, int, int, string>> cellsEdited)
        {
            var retVal = new List<(Model.Range, string)>();
         
            Link lnk;
            if (Book.FuncRuntime.TryGetLink(SheetName, Column, Row, out lnk) && lnk.UndoFormulaChanges)
            {
                foreach (Tuple<string, int, int, string> t in cellsEdited)
                {
                    string sn = t.Item1.IsNullOrEmpty() ? SheetName : t.Item1;
                    // The tuple's Item3 is the row and Item2 is the column, matching the
                    // Cells[row, column] indexer.
                    Model.Range rng = Book.Worksheets[sn].Cells[t.Item3, t.Item2];
                    if (rng.HasFormula && !rng.HasArray)
                        retVal.Add((rng, rng.Formula));
                }
            }

            return retVal;
        }

        // Executed after the update from the link has completed, so as to replace the undo formulas and discard the changes done by the link.
        public void ExecuteLinkUpdatedCellUndos(List<(Model.Range, string)> undos)
        {
            // An empty list skips the recalculation as well as the restore.
            if (undos.Count == 0)
            {
                return;
            }

            // The book is recalculated with the link's edits in place before the original formulas
            // are written back.
            Book.Calculate();
            foreach ((Model.Range, string) t in undos)
            {
                t.Item1.Formula = t.Item2;
            }
        }
        #endregion

        #region Sheet Actions
        /// <summary>
        /// Resolves the index to a sheet name and uses the name-based overload, so both paths
        /// create the same undoable action.
        /// </summary>
        public void SheetActivate(int SheetIndex)
        {
            SheetActivate(Book.Worksheets[SheetIndex].Name);
        }

        public void SheetActivate(string SheetName)
        {
            TalmeVio.Controller.Action a = CreateAction("Change to '"+ SheetName + "'");

            ActivateSheet(SheetName, a);

            ExecuteAndAddAction(a);
        }

        /// <summary>
        /// Adds a command to the action that switches to SheetName. The current active sheet name
        /// is captured now, when the command is built, so undo returns to the sheet that was active
        /// before the action.
        /// </summary>
        private void ActivateSheet(string SheetName, TalmeVio.Controller.Action action)
        {
            string NewSheet = SheetName;
            string OldSheet = Book.ActiveWorksheet.Name;
            Command c = new Command(delegate() { ActivateSheetExec(NewSheet); }, delegate() { ActivateSheetExec(OldSheet); });

            action.Commands.Add(c);
        }

        /// <summary>
        /// A name that matches no web sheet is ignored, and the active sheet stays as it is.
        /// </summary>
        private void ActivateSheetExec(string SheetName)
        {
            WebSheet sh = Book.WebSheets[SheetName];
            if (sh != null)
            {
                Book.ActiveWorksheet = sh;
            }
        }

        /// <summary>
        /// Adds a sheet and an activation as one undoable action. When ActivateNewSheet is false,
        /// the activation targets the sheet that was already active, so the action still has an
        /// activation step for undo.
        /// </summary>
        public void SheetAdd(string SheetName, bool ActivateNewSheet)
        {
            string ActiveSheetName = Book.ActiveWorksheet.Name;
            
            TalmeVio.Controller.Action a = CreateAction("Add sheet '" + SheetName + "'");

            AddSheet(SheetName, a);
            ActivateSheet(ActivateNewSheet ? SheetName : ActiveSheetName, a);

            ExecuteAndAddAction(a);
        }

        /// <summary>
        /// Undo removes the sheet by name. This relies on the name still identifying the added
        /// sheet.
        /// </summary>
        private void AddSheet(string SheetName, TalmeVio.Controller.Action action)
        {
            Command c = new Command(delegate () { AddSheetExec(SheetName); }, delegate () { DeleteSheetExec(SheetName); });

            action.Commands.Add(c);
        }

        /// <summary>
        /// Like SheetAdd, but the new sheet is placed at Index instead of at the end.
        /// </summary>
        public void SheetInsert(string SheetName, int Index, bool ActivateNewSheet)
        {
            string ActiveSheetName = Book.ActiveWorksheet.Name;

            TalmeVio.Controller.Action a = CreateAction("Insert sheet '" + SheetName + "'");

            InsertSheet(SheetName, Index, a);
            ActivateSheet(ActivateNewSheet ? SheetName : ActiveSheetName, a);

            ExecuteAndAddAction(a);
        }

        private void InsertSheet(string SheetName, int Index, TalmeVio.Controller.Action action)
        {
            Command c = new Command(delegate () { InsertSheetExec(SheetName, Index); }, delegate () { DeleteSheetExec(SheetName); });

            action.Commands.Add(c);
        }

        public void SheetDelete(string SheetName)
        {
            TalmeVio.Controller.Action a = CreateAction("Delete sheet '" + SheetName + "'");
            DeleteSheet(SheetName, a);
            ExecuteAndAddAction(a);
        }

        /// <summary>
        /// Deleting a sheet changes the SpreadsheetGear workbook as well as the web sheet list, so
        /// the do delegate takes a snapshot first. It keeps the WebSheet object and its index, and
        /// copies the worksheet into a new workbook created with the book's culture. These locals
        /// are set each time the command runs, not when it is built. Undo then passes them to
        /// RestoreSheetExec.
        /// </summary>
        private void DeleteSheet(string SheetName, TalmeVio.Controller.Action action)
        {
            int index = -1;
            WebSheet deletedSheet = null;
            SpreadsheetGear.IWorkbook savedBook = null;
            Command c = new Command(delegate ()
            {
                deletedSheet = Book.WebSheets[SheetName];
                index = Book.WebSheets.IndexOf(deletedSheet);
                savedBook = SpreadsheetGear.Factory.GetWorkbook(Book.CurrentCulture);
                Book.Workbook.Worksheets[SheetName].CopyBefore(savedBook.Worksheets[0]);
                DeleteSheetExec(SheetName);
            }, delegate () { RestoreSheetExec(SheetName, index, deletedSheet, savedBook); });

            action.Commands.Add(c);
        }

        /// <summary>
        /// Puts the saved WebSheet back at its old index and copies the saved worksheet back to the
        /// same position. The copy is renamed to the old name and bound to the WebSheet. Example:
        /// with three sheets, deleting index 2 leaves two. Index 2 then equals Count, so the copy
        /// goes after Worksheets[1].
        /// </summary>
        private void RestoreSheetExec(string SheetName, int Index, WebSheet sheet, SpreadsheetGear.IWorkbook savedBook)
        {
            Book.WebSheets.Insert(Index, sheet);
            if (Index < Book.Workbook.Worksheets.Count)
                savedBook.Worksheets[0].CopyBefore(Book.Workbook.Worksheets[Index]);
            else
                savedBook.Worksheets[0].CopyAfter(Book.Workbook.Worksheets[Index - 1]);
            // The name is set explicitly after the copy, so the restored sheet has its original
            // name and later lookups by name work.
            Book.Workbook.Worksheets[Index].Name = SheetName;
            sheet.Worksheet = Book.Workbook.Worksheets[Index];
        }

        /// <summary>
        /// Appends a WebSheet and a SpreadsheetGear worksheet together, so the two collections stay
        /// aligned by index.
        /// </summary>
        private void AddSheetExec(string SheetName)
        {
            WebSheet NewSheet = new WebSheet(Book);
            Book.WebSheets.Add(NewSheet);

            SpreadsheetGear.ISheet newSheet = Book.Workbook.Worksheets.Add();
            newSheet.Name = SheetName;
        }

        /// <summary>
        /// Index must be an existing worksheet position, because the new worksheet is added before
        /// the sheet at that index in both collections.
        /// </summary>
        private void InsertSheetExec(string SheetName, int Index)
        {
            WebSheet NewSheet = new WebSheet(Book);
            Book.WebSheets.Insert(Index, NewSheet);

            SpreadsheetGear.ISheet newSheet = Book.Workbook.Worksheets.AddBefore(Book.Workbook.Worksheets[Index]);
            newSheet.Name = SheetName;
        }

        /// <summary>
        /// Removes a sheet from both collections. If the removed sheet was active, the sheet before
        /// it becomes active, or the new first sheet if index 0 was removed. Example: deleting the
        /// active sheet at index 2 activates the sheet now at index 1.
        /// </summary>
        private void DeleteSheetExec(string SheetName)
        {
            int activeSheetIndex = -1;

            var activeSheet = Book.ActiveWebSheet;
            var deletingSheet = Book.WebSheets[SheetName];

            if (activeSheet == deletingSheet)
            {
                // The index is taken before removal, because after Remove the deleted sheet can no
                // longer be found.
                activeSheetIndex = Book.WebSheets.IndexOf(deletingSheet);
            }

            Book.WebSheets.Remove(deletingSheet);
            Book.Workbook.Worksheets[SheetName].Delete();

            if (activeSheetIndex != -1)
            {
                if (activeSheetIndex > 0) activeSheetIndex--;
                ActivateSheetExec(Book.WebSheets[activeSheetIndex].Name);
            }
        }

        /// <summary>
        /// Records the clicked cell as a Point(Column, Row) on its sheet, once only, so the cell
        /// can be shown as visited.
        /// </summary>
        private void SetLinkFollowed(string SheetName, int Column, int Row)
        {
            WebSheet sh = Book.WebSheets[SheetName];
            Point p = new Point(Column, Row);

            if (!sh.FollowedLinks.Contains(p))
            {
                sh.FollowedLinks.Add(p);
            }
        }
        #endregion
        #endregion

        #region Events
        public void FireClientEvent(string Sender)
        {

        }

        public void FireAjaxEvent(string Sender, HttpResponse Response)
        {

        }
        #endregion

        #region Grid Functions
        #region Helpers
        /// <summary>
        /// Looks up the grid by its guid and discards it, for callers that only need the
        /// controller.
        /// </summary>
        private GridController CreateGridController(Guid guid)
        {
            return CreateGridController(guid, out _);
        }

        private GridController CreateGridController(Guid guid, out Grid Grid)
        {
            Grid = Book.GetGrid(guid);
            return CreateGridController(Grid);
        }

        /// <summary>
        /// Each call makes a new controller bound to the current data engine and book. It
        /// subscribes to member selection changes, so selection links are applied whenever a grid
        /// operation changes a selection.
        /// </summary>
        private GridController CreateGridController(Grid grd)
        {
            GridController ctrl = new GridController(DataEngine, m_Book, grd );
            ctrl.MemberSelectionChanged += new EventHandler<GridDimensionEventArgs>(ctrl_MemberSelectionChanged);
            return ctrl;
        }

        /// <summary>
        /// Applies the book's selection links for the grid and dimension named in the event, using
        /// the dimension's UniqueName.
        /// </summary>
        void ctrl_MemberSelectionChanged(object sender, GridDimensionEventArgs e)
        {
            Book.ApplySelectionLinks(e.Grid, e.Dimension.UniqueName);
        }
        #endregion

        #region Movement
        public void GridMoveDimensions(Grid grd, Axes AxisTo, string[] Dimensions)
        {
            string ActionCaption = "Move Dimsensions";
            TalmeVio.Controller.Action a = CreateAction(ActionCaption);
            GridMoveDimensions(grd, AxisTo, Dimensions,a);
            ExecuteAndAddAction(a);
        }

        /// <summary>
        /// Records the unique names of the target axis's current dimensions when the command is
        /// built. Undo reapplies that list, which restores the axis's old order and contents.
        /// </summary>
        private void GridMoveDimensions(Grid grd, Axes AxisTo, string[] Dimensions, TalmeVio.Controller.Action action)
        {
            Axis ax = grd.Report.Axes[AxisTo];
            string[] OldDimensions = new string[ax.Dimensions.Count];
            for (int i = 0; i < OldDimensions.Length; i++)
            {
                OldDimensions[i] = ax.Dimensions[i].UniqueName;
            }

            Command c = new Command(delegate() { GridMoveDimensionsExec(grd, AxisTo, Dimensions); },
                                    delegate() { GridMoveDimensionsExec(grd, AxisTo, OldDimensions); });

            action.Commands.Add(c);
        }

        private void GridMoveDimensionsExec(Grid grd, Axes AxisTo, string[] Dimensions)
        {
            OnBeforeGridChanged(grd);
            GridController ctrl = CreateGridController(grd);
            ctrl.MoveDimensions(AxisTo, Dimensions);
            OnAfterGridChanged(grd);
        }

        public void GridMoveDimension(Grid grd, Dimension dim, Axes AxisTo)
        {
            Axes AxisFrom = dim.Dimensions.Axis.ID;
            int FromIndex = dim.Dimensions.IndexOf(dim);

            Axis ax = grd.Report.Axes[AxisTo];
            int ToIndex = ax.Dimensions.Count;

            GridMoveDimension(grd, AxisFrom, AxisTo, FromIndex, ToIndex);
        }

        /// <summary>
        /// Rejects indexes out of range. FromIndex must name an existing dimension on the source
        /// axis. ToIndex may be one past the end of the target axis, which appends. For example,
        /// with 3 dimensions on the target axis, ToIndex 3 is accepted and 4 returns without making
        /// an action.
        /// </summary>
        public void GridMoveDimension(Grid grd, Axes AxisFrom, Axes AxisTo, int FromIndex, int ToIndex)
        {
            // Check the action isn't redundant
            if (FromIndex >= grd.Report.Axes[AxisFrom].Dimensions.Count || ToIndex >= grd.Report.Axes[AxisTo].Dimensions.Count + 1)
            {
                return;
            }

            string ActionCaption = "Move " + grd.Report.Axes[AxisFrom].Dimensions[FromIndex].Caption;
            TalmeVio.Controller.Action a = CreateAction(ActionCaption);
            GridMoveDimension(grd, AxisFrom, AxisTo, FromIndex, ToIndex, a);
            ExecuteAndAddAction(a);
        }

        /// <summary>
        /// Undo swaps both the axes and the indexes, moving the dimension from where it landed back
        /// to where it started.
        /// </summary>
        private void GridMoveDimension(Grid grd, Axes AxisFrom, Axes AxisTo, int FromIndex, int ToIndex, TalmeVio.Controller.Action action)
        {


            Command c = new Command(
                delegate() { GridMoveDimensionExec(grd, AxisFrom, AxisTo, FromIndex, ToIndex); },
                delegate() { GridMoveDimensionExec(grd, AxisTo, AxisFrom, ToIndex, FromIndex); }
            );

            action.Commands.Add(c);
        }

        private void GridMoveDimensionExec(Grid grd, Axes AxisFrom, Axes AxisTo, int IndexFrom, int IndexTo)
        {
            OnBeforeGridChanged(grd);
            GridController ctrl = CreateGridController(grd);
            ctrl.MoveDimension(AxisFrom, AxisTo, IndexFrom, IndexTo);
            OnAfterGridChanged(grd);
        }
        #endregion

        #region Swap
        /// <summary>
        /// Unlike a move, a swap needs ToIndex to name an existing dimension on the target axis, so
        /// Count is not accepted as a value.
        /// </summary>
        public void GridSwapDimension(Grid grd, Axes AxisFrom, Axes AxisTo, int FromIndex, int ToIndex)
        {

            // Check the action isn't redundant
            if (FromIndex >= grd.Report.Axes[AxisFrom].Dimensions.Count || ToIndex >= grd.Report.Axes[AxisTo].Dimensions.Count)
            {
                return;
            }

            string ActionCaption = "Move " + grd.Report.Axes[AxisFrom].Dimensions[FromIndex].Caption;
            TalmeVio.Controller.Action a = CreateAction(ActionCaption);
            SwapDimension(grd, AxisFrom, AxisTo, FromIndex, ToIndex, a);
            ExecuteAndAddAction(a);
        }

        /// <summary>
        /// Undo swaps the same two positions again, with the source and target roles reversed.
        /// </summary>
        private void SwapDimension(Grid grd, Axes AxisFrom, Axes AxisTo, int FromIndex, int ToIndex, TalmeVio.Controller.Action action)
        {
            Command c = new Command(
                delegate() { SwapDimensionExec(grd, AxisFrom, AxisTo, FromIndex, ToIndex); },
                delegate() { SwapDimensionExec(grd, AxisTo, AxisFrom, ToIndex, FromIndex); }
            );

            action.Commands.Add(c);
        }

        private void SwapDimensionExec(Grid grd, Axes AxisFrom, Axes AxisTo, int IndexFrom, int IndexTo)
        {
            OnBeforeGridChanged(grd);
            GridController ctrl = CreateGridController(grd);
            ctrl.SwapDimension(AxisFrom, AxisTo, IndexFrom, IndexTo);
            OnAfterGridChanged(grd);
        }
        #endregion
        #endregion

        #region Dimension Actions
        /// <summary>
        /// The caption shows the member's unique name for a single drilled member, and otherwise
        /// the number of members. An empty collection gives "Drill 0 members".
        /// </summary>
        public void GridDrillMembers(Grid grd, TalmeVio.Data.ReportDefinition.Dimension dim, DrilledMemberCollection drilledMembers)
        {
            string ActionCaption = "Drill ";
            if (drilledMembers.Count == 1)
            {
                ActionCaption += drilledMembers[0].UniqueName;
            }
            else
            {
                ActionCaption += drilledMembers.Count.ToString() + " members";
            }

            TalmeVio.Controller.Action a = CreateAction(ActionCaption);
            DrillMembers(grd, dim, drilledMembers, a);
            ExecuteAndAddAction(a);
            
        }

        private void DrillMembers(Grid grd, Dimension dim, DrilledMemberCollection drilledMembers, TalmeVio.Controller.Action action)
        {
            Command c = new Command(delegate() { DrillMembersExec(grd, dim, drilledMembers); }, delegate() { DrillMembersExec(grd, dim, drilledMembers); });

            action.Commands.Add(c);
        }

        private void DrillMembersExec(Grid grd, Dimension dim, DrilledMemberCollection drilledMembers)
        {
            OnBeforeGridChanged(grd);
            GridController ctrl = CreateGridController(grd);
            ctrl.DrillMembers(dim, drilledMembers);
            OnAfterGridChanged(grd);
        }

        /// <summary>
        /// Drills the clicked member cells. Cells the grid's permissions do not allow are removed
        /// first. This changes the caller's list, and the action is created even if no cells
        /// remain.
        /// </summary>
        public void GridDrillMembers(Grid grd, List<GridMemberCell> cells) {

            // Remove any cells that cannot be drilled
            cells.RemoveAll(cell => !IsCellDrillable(grd, cell));
            
            string actionCaption = "Drill ";
            if (cells.Count == 1)
            {
                actionCaption += cells[0].UniqueName;
            }
            else
            {
                actionCaption += (cells.Count.ToString() + " members");
            }

            TalmeVio.Controller.Action action = CreateAction(actionCaption);
            DrillMembers(grd, cells, action);
            ExecuteAndAddAction(action);

        }

        /// <summary>
        /// Column cells need ColumnNavigation permission and row cells need RowNavigation
        /// permission. Cells on any other axis are never drillable.
        /// </summary>
        private bool IsCellDrillable(Grid grd, GridMemberCell cell) {
            switch (cell.Axis) {
                case Axes.Columns:
                    return grd.Permissions.IsPermissionAllowed(GridPermissions.ColumnNavigation);
                case Axes.Rows:
                    return grd.Permissions.IsPermissionAllowed(GridPermissions.RowNavigation);
                default:
                    return false;
            }
        }

        private void DrillMembers(Grid grd, List<GridMemberCell> cells, TalmeVio.Controller.Action action) 
        {
            Command c = new Command(delegate() { DrillMembersExec(grd, cells); }, delegate() { DrillMembersExec(grd, cells); });

            action.Commands.Add(c);
        }

        private void DrillMembersExec(Grid grd, List<GridMemberCell> cells)
        {
            OnBeforeGridChanged(grd);
            GridController ctrl = CreateGridController(grd);
            ctrl.DrillMembers(cells);
            OnAfterGridChanged(grd);
        }

        public void GridExcludeMembers(Grid grd, TalmeVio.Model.Range rng)
        {
            string ActionCaption = "Exclude " + rng.GetAddress(false, false);
            TalmeVio.Controller.Action a = CreateAction(ActionCaption);
            ExcludeMembers(grd, rng, a);
            ExecuteAndAddAction(a);
        }

        /// <summary>
        /// Undo passes the exclusion count recorded when the command was built to ReincludeTuples.
        /// For example, if the report had 2 excluded tuples before, undo passes 2 no matter how
        /// many this exclusion added.
        /// </summary>
        private void ExcludeMembers(Grid grd, TalmeVio.Model.Range rng, TalmeVio.Controller.Action action)
        {
            int CurrentExclusionCount = grd.Report.ExcludedTuples.Count;

            Command c = new Command(delegate() { ExcludeMembersExec(grd, rng); }, delegate() { ReincludeMembersExec(grd, CurrentExclusionCount); });

            action.Commands.Add(c);
        }

        private void ExcludeMembersExec(Grid grd, TalmeVio.Model.Range rng)
        {
            OnBeforeGridChanged(grd);
            GridController ctrl = CreateGridController(grd);
            ctrl.ExcludeTuples(rng);
            OnAfterGridChanged(grd);
        }

        private void ReincludeMembersExec(Grid grd, int PreviousExclusionCount)
        {
            OnBeforeGridChanged(grd);
            GridController ctrl = CreateGridController(grd);
            ctrl.ReincludeTuples(PreviousExclusionCount);
            OnAfterGridChanged(grd);
        }

        public void GridDrillAcross(Grid grd, string hier, string level, string[] members)
        {
            string ActionCaption = "Drill Across";
            TalmeVio.Controller.Action a = CreateAction(ActionCaption);
            GridDrillAcrossExec(grd, hier, level, members, a);
            ExecuteAndAddAction(a);
        }

        /// <summary>
        /// Only builds the command. The grid's full XML is saved first, so undo restores the whole
        /// grid state instead of reversing the drill-across step by step.
        /// </summary>
        private void GridDrillAcrossExec(Grid grd, string hier, string level, string[] members, TalmeVio.Controller.Action action)
        {
            // Save session
            string gridXml = grd.Xml;

            Command c = new Command(
                delegate() { GridDrillAcrossExec(grd, hier, level, members); },
                delegate() { GridRestore(grd, gridXml); }
            );

            action.Commands.Add(c);
        }

        private void GridDrillAcrossExec(Grid grd, string hier, string level, string[] members)
        {
            OnBeforeGridChanged(grd);
            GridController ctrl = CreateGridController(grd);
            ctrl.DrillAcross(hier, level, members);
            OnAfterGridChanged(grd);
        }
        /// <summary>
        /// Reloads the grid from saved XML while an UnknownElementReader scope with
        /// Book.ReadCustomXml is open. The report's connection is then updated, because the
        /// reloaded report needs it again.
        /// </summary>
        private void GridRestore(Grid grd, string xml)
        {
            using (new UnknownElementReader(Book.ReadCustomXml))
            {
                grd.Xml = xml;
            }

            Book.UpdateConnection(grd.Report, true);
        }

        public void GridSelectMembers(Grid grd, Dimension NewDimensionSelection)
        {
            string ActionCaption = "Select Members of " + NewDimensionSelection.Caption;
            TalmeVio.Controller.Action a = CreateAction(ActionCaption);
            SelectMembers(grd, NewDimensionSelection, a);
            ExecuteAndAddAction(a);
        }

        /// <summary>
        /// The grid's current dimension with the same unique name is found before the change, so
        /// undo can apply the old selection. Redo passes true for ClearDrivenRange and undo passes
        /// false.
        /// </summary>
        private void SelectMembers(Grid grd, Dimension NewDimensionSelection, TalmeVio.Controller.Action action)
        {
            // Store off drilled member list
            Dimension OldDimension = grd.Report.FindDimension(NewDimensionSelection.UniqueName);

            Command c = new Command(delegate() { SelectMembersExec(grd, NewDimensionSelection, true); },
                                    delegate() { SelectMembersExec(grd, OldDimension, false); });

            action.Commands.Add(c);
        }

        /// <summary>
        /// Wraps the single dimension in a list and passes it to the list overload with the same
        /// ClearDrivenRange flag.
        /// </summary>
        private void SelectMembersExec(Grid grd, Dimension NewDimension, bool ClearDrivenRange)
        {
            List<Dimension> dimensions = new List<Dimension>();
            dimensions.Add(NewDimension);

            SelectMembersExec(grd, dimensions, ClearDrivenRange);
        }
        #endregion
    }
}
