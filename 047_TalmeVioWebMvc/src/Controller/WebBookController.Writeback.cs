/*
 * Partial controller that turns browser requests about grids, placeholders, writeback,
 * member-lookup formulas, maps and cell edits into workbook changes. Most public entry points
 * follow one pattern: CreateAction names an action, private builders add Command objects that pair
 * a do delegate with an undo delegate, and ExecuteAndAddAction runs the action and records it.
 * Writeback builds ValueTuple values per cell and groups them into one WritebackEventArgs per
 * connection id. FireWritebackEvents then checks and writes each batch and records the
 * transactions on the book. Grids in offline entry mode instead queue their values in
 * Grid.OfflineWrites until WriteBackOfflineChanges sends them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Globalization;
using System.Web;
using SpreadsheetGear;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.Web.Mvc.Model;
using Action = TalmeVio.Controller.Action;
using TalmeVio.Data.ReportDefinition;
using Map = TalmeVio.Model.Map;
using ValueTuple = TalmeVio.Data.ValueTuple;
using Range = TalmeVio.Model.Range;

namespace TalmeVio.Web.Mvc.Controller
{
    public partial class WebBookController : TalmeVio.Controller.UndoableController, IWebBookController
    {
        #region grids
        /// <summary>
        /// Undoable removal of one member property from a dimension on a grid: the command is built
        /// first and runs only when the action is executed.
        /// </summary>
        public void GridRemoveMemberProperty(Grid grd, Dimension dim, int PropertyIndex)
        {
            string CommandName = "Remove Member Property";
            Action action = CreateAction(CommandName);

            RemoveMemberProperty(grd, dim, PropertyIndex, action);

            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Adds to the given action a command that removes the property and whose undo reselects
        /// the full list of property names captured before the removal.
        /// </summary>
        void RemoveMemberProperty(Grid grd, Dimension dim, int PropertyIndex,
            Action action)
        {

            // OldLevel ends up holding the level of the last property in the list and stays null
            // when the dimension has no member properties; the names are copied into an array so
            // undo does not depend on the live collection.
            string OldLevel = null;
            string[] OldProperties = new string[dim.MemberProperties.Count];
            for (int i = 0; i < dim.MemberProperties.Count; i++)
            {
                OldProperties[i] = dim.MemberProperties[i].Name;
                OldLevel = dim.MemberProperties[i].LevelUniqueName;
            }

            // Both delegates capture grd, dim and the snapshot, so undo restores the names as they
            // were when the command was built, not when it ran.
            var command = new Command(
                delegate { RemoveMemberPropertyExec(grd, dim, PropertyIndex); },
                delegate { SelectMemberPropertiesExec(grd, dim, OldLevel, OldProperties); });

            action.Commands.Add(command);

        }

        /// <summary>
        /// The before and after grid notifications bracket the change made through a fresh grid
        /// controller.
        /// </summary>
        void RemoveMemberPropertyExec(Grid grd, Dimension dim, int PropertyIndex)
        {
            OnBeforeGridChanged(grd);
            CreateGridController(grd).RemoveMemberProperty(dim, PropertyIndex);
            OnAfterGridChanged(grd);
        }
        #endregion

        #region placeholders
        /// <summary>
        /// The action is named from the title, for example "Add Total"; the overload receiving the
        /// action adds the commands and is given this controller's grid-change callbacks.
        /// </summary>
        public void GridAddPlaceholder(Grid grd, IList<string> PinnedSlice,
            bool InsertBefore, string Title, string Formula)
        {
            Action action = CreateAction("Add " + Title);
            this.GridAddPlaceholder(action, grd, PinnedSlice, InsertBefore, Title,
                Formula, OnBeforeGridChanged, OnAfterGridChanged);
            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Same pattern as adding, with the existing placeholder picked by its index and the action
        /// named "Edit " plus the title.
        /// </summary>
        public void GridUpdatePlaceholder(Grid grd, int PlaceholderIndex,
            bool InsertBefore, string Title, string Formula)
        {
            Action action = CreateAction("Edit " + Title);
            this.GridUpdatePlaceholder(action, grd, PlaceholderIndex, InsertBefore, Title,
                Formula, OnBeforeGridChanged, OnAfterGridChanged);
            ExecuteAndAddAction(action);
        }

        public void GridRemovePlaceHolder(Grid grd, string UniqueName)
        {
            // The entry for UniqueName is cast to ClientCalculatedMember only to read its caption
            // for the action name; an entry of another type throws InvalidCastException.
            ClientCalculatedMember ccm =
                (ClientCalculatedMember)grd.Report.ClientCalculatedMembers[UniqueName];

            Action action = CreateAction("Edit " + ccm.Caption);
            this.GridRemovePlaceHolder(action, grd, UniqueName, OnBeforeGridChanged,
                OnAfterGridChanged);
            ExecuteAndAddAction(action);
        }
        #endregion

        #region writeback
        /// <summary>
        /// from jsp page, called when form submitted with writeback data.
        /// instant writeback
        /// </summary>
        public void WriteBackFormulae(IList<string> SheetNames, IList<int> Xs, IList<int> Ys,
            IList<object> Values, IList<string> AllocationMethods, IList<string> WeightExpressions)
        {
            // One WritebackEventArgs per connection id; every cell that resolves to the same
            // connection joins that batch, so three cells on two connections give two batches.
            Dictionary<int, WritebackEventArgs> WritebackEvents = new Dictionary<int, WritebackEventArgs>();
            for (int i = 0; i < SheetNames.Count; i++)
            {
                // get this cell
                
                Worksheet ws = Book.Worksheets[SheetNames[i]];
                // Cells and CellGrid are indexed row first, so Ys[i] picks the row and Xs[i] the
                // column; the six lists are read by the same index and must each hold at least
                // SheetNames.Count entries.
                Range cell = ws.Cells[Ys[i], Xs[i]];
                WebCellInfo webCell = ws.CellGrid[Ys[i], Xs[i]] as WebCellInfo;

                int ConnectionId;
                string[] properties;
                string[] HierarchyAnames;
                // Cells marked as DBRW content have their arguments read by EvaluateDBRW; any
                // other cell is read as a lookup read/write formula. Both give the connection id
                // and the hierarchy names used by the value.
                if (webCell != null && webCell.CellContentType.HasFlag(WebCellInfo.CellContentTypes.DBRW))
                {
                    Book.ArgumentSniffer.EvaluateDBRW(cell, true, out ConnectionId, out properties, out HierarchyAnames);
                }
                else 
                {
                    Book.ArgumentSniffer.EvaluateXL3LookupRWArguments(cell, out ConnectionId, out properties, out HierarchyAnames);
                }

                // The current cell value is kept as the starting value only when it is numeric;
                // text or empty cells leave it null.
                double? initialValue = null;
                if (cell.ValueType == CellValueTypes.Number)
                {
                    initialValue = (double)cell.Value;
                }
                // Options for these batches come from the book-wide WritebackOptions, not from any
                // grid.
                ValueTuple value = new ValueTuple(
                    initialValue,
                    Values[i], HierarchyAnames, AllocationMethods[i], WeightExpressions[i]);

                WritebackEventArgs args;
                // An existing batch gets the value appended; otherwise the value seeds a new batch
                // through the constructor.
                if (WritebackEvents.TryGetValue(ConnectionId, out args))
                {
                    args.Values.Add(value);
                }
                else
                {
                    args = new WritebackEventArgs(Book.Connections[ConnectionId],
                        Book.WritebackOptions, value);
                }
                // Stores the batch for this connection; for an existing batch this writes back the
                // same object.
                WritebackEvents[ConnectionId] = args;

            }

            // and do it.
            // at the moment, these are always in separate batches, as it may be a 
            // different connection for each one.
            FireWritebackEvents(WritebackEvents.Values);
        }

        /// <summary>
        /// Returns true when at least one grid allowing writeback had queued offline values, and
        /// false with nothing fired otherwise.
        /// </summary>
        public bool WriteBackOfflineChanges()
        {
            //At the moment, there is no way for rows to be added after the offlineWrites have been made, so the coordinates will always remain correct.
            bool retVal = false;
            // The query is lazy: Any() and the foreach below each run it again, and each grid's
            // OfflineWrites is tested when the enumeration reaches it.
            IEnumerable<Grid> gridsWithWrites = Book.WebSheets.SelectMany(ws => ws.Grids).Where(g => g.WritebackOptions.AllowWriteback && g.OfflineWrites.Any());

            if (gridsWithWrites.Any())
            {
                retVal = true;
                // Batches are keyed by connection id, and a batch takes the writeback options of
                // the first grid seen for that connection.
                Dictionary<int, WritebackEventArgs> WritebackEvents = new Dictionary<int, WritebackEventArgs>();
                foreach (Grid gridWithOfflineWrites in gridsWithWrites)
                {
                    Connection connection = gridWithOfflineWrites.Report.Connection;

                    // Each queued value is added as it stands; the values were built when the
                    // cells were edited, so the grid coordinates in them are those of that moment.
                    foreach (ValueTuple offlineWrite in gridWithOfflineWrites.OfflineWrites)
                    {
                            WritebackEventArgs args;
                        if (WritebackEvents.TryGetValue(connection.Id, out args))
                        {
                            args.Values.Add(offlineWrite);
                        }
                        else
                        {
                            // Here the new batch is stored only in this branch; the other branch
                            // mutates the batch already held by the dictionary.
                            args = new WritebackEventArgs(connection, gridWithOfflineWrites.WritebackOptions, offlineWrite);
                            WritebackEvents[connection.Id] = args;
                        }
                    }
                    //Kill the offline values, as we have written them
                    gridWithOfflineWrites.OfflineWrites.Clear();

                }
                // and do it.
                // at the moment, these are always in separate batches, as it may be a 
                // different connection for each one.
                FireWritebackEvents(WritebackEvents.Values);
            }
            return retVal;
        }

        /// <summary>
        /// Writes cells picked by grid-relative data coordinates: entry i of each list describes
        /// one cell, so all lists must be at least as long as Grids.
        /// </summary>
        public void WriteBackGrids(List<Grid> Grids, List<int> Xs, List<int> Ys,
            List<object> Values, List<string> AllocationMethods, List<string> WeightExpressions)
        {
            Dictionary<int, WritebackEventArgs> WritebackEvents = new Dictionary<int, WritebackEventArgs>();
            for (int i = 0; i < Grids.Count; i++)
            {
                // get this cell
                Grid grd = Grids[i];
                int x = Xs[i];
                int y = Ys[i];

                // May return null when the cell is locked or has no writeback coordinates; such
                // nulls are skipped further down.
                ValueTuple value = CreateValueTuple(grd, x, y, Values[i], AllocationMethods[i], WeightExpressions[i]);

                var otherValues = new List<ValueTuple>();
                otherValues.Add(value);

                //Handle any other cells with calculated members on them
                if (grd.WritebackOptions.CalculatedMembers.Any())
                {
                    // With calculated members configured, the edited cell is located at data
                    // origin plus the relative offset, for example origin (3,5) with x=2, y=1
                    // gives row 6, column 5, and the grid controller supplies extra values for the
                    // cells tied to it.
                    Point origin = grd.GetDataOrigin();
                    TalmeVio.Model.Range cell = grd.Location.Worksheet.Cells[origin.Y + y, origin.X + x];

                    var controller = new TalmeVio.Controller.GridController(DataEngine, Book, grd);
                    ValueTuple[] calcWritebacks = controller.ExpandForWritebackForCalcs(DataEngine, cell, new Point(x, y), value);
                    foreach(var calcWriteback in calcWritebacks)
                    {
                        otherValues.Add(calcWriteback);
                    }
                }
               

                // The edited value comes first in the list, followed by any values from calculated
                // members.
                foreach (ValueTuple singleValue in otherValues)
                {
                    if (singleValue != null)
                    {
                        // Offline entry needs both the book-level data entry switch and the grid's
                        // Offline mode; the value is then only queued on the grid and nothing is
                        // sent now.
                        if (Book.DataEntryOptions.EnableDataEntry &&
                            grd.WritebackOptions.EntryMode == WritebackEntryMode.Offline)
                        {
                            grd.OfflineWrites.Add(singleValue);
                        }
                        else
                        {

                            // Online values are batched by the connection of the grid's report, so
                            // edits in two grids on one connection go out together.
                            Connection conn = grd.Report.Connection;
                            WritebackEventArgs args;
                            if (WritebackEvents.TryGetValue(conn.Id, out args))
                            {
                                args.Values.Add(singleValue);
                            }
                            else
                            {
                                args = new WritebackEventArgs(conn,
                                    grd.WritebackOptions, singleValue);
                                WritebackEvents[conn.Id] = args;
                            }
                        }
                    }
                }
            }

            // and do it.
            // at the moment, these are always in separate batches, as it may be a 
            // different connection for each one.
            FireWritebackEvents(WritebackEvents.Values);
        }

        /// <summary>
        /// Shorthand with no starting value, so the overload below reads it from the cell.
        /// </summary>
        ValueTuple CreateValueTuple(Grid grd, int x, int y, object newValue,
            string allocMethod, string weightExpr)
        {
            return CreateValueTuple(grd, x, y, newValue,null, allocMethod, weightExpr);
        }

        /// <summary>
        /// Builds the value to write for one data cell of a grid, or returns null when it cannot be
        /// written.
        /// </summary>
        public ValueTuple CreateValueTuple(Grid grd, int x, int y, object newValue, object initialValue, 
            string allocMethod, string weightExpr)
        {
            var controller = new TalmeVio.Controller.GridController(DataEngine, this.Book, grd);

            // Relative x, y are offsets from the grid's data origin; WriteBackCellCoords is the
            // absolute sheet position used for the lock check and for WrittenCells.
            Point p = grd.GetDataOrigin();
            Worksheet ws = Book.GetSheetForGrid(grd);

            Point WriteBackCellCoords = new Point(p.X + x, p.Y + y);
            TalmeVio.Model.Range cell = ws.Cells[WriteBackCellCoords];

            // A locked cell is refused only when the grid options ask for it; the user gets an
            // information message with the cell address and the caller receives null.
            if (grd.WritebackOptions.CellMustBeUnlocked && cell.Locked)
            {
                AddMessage(new UIMessage(LoggedException.ExceptionSeverity.Information, "Writeback cell was locked: " + cell.GetAddress()));
                return null; 
            }
            // A caller-supplied starting value wins; otherwise a numeric cell value is used and
            // any other cell content leaves it null.
            if (initialValue == null)
            {
                if (cell.ValueType == CellValueTypes.Number)
                {
                    initialValue = (Double)cell.Value;
                }
            }


            ValueTuple value = null;
            TalmeVio.Data.ReportDefinition.Axes[] axes;
            string[] propertyNames;
            string[] HierarchyAnames;
            // When the grid controller cannot map x, y to axis coordinates, value stays null and
            // the cell is not recorded as written.
            if (controller.GetWritebackCoordinates(x, y, out axes, out propertyNames, out HierarchyAnames))
            {
                Point rel = new Point(x, y);
                value = controller.CreateValueTuple(initialValue, newValue, axes, HierarchyAnames, allocMethod, weightExpr, cell, rel);

                // The absolute position is recorded so later data refreshes leave this cell's
                // format alone.
                grd.WrittenCells.Add(WriteBackCellCoords); //make sure we don't reformat these cells in GetData
            }
            return value;
        }

        /// <summary>
        /// Processes batches one at a time, each with its own WritebackController for the batch's
        /// connection.
        /// </summary>
        void FireWritebackEvents(IEnumerable<WritebackEventArgs> WritebackEvents)
        {
            foreach (WritebackEventArgs eventArgs in WritebackEvents)
            {

                TalmeVio.Controller.Writeback.WritebackController wbController =
                    new TalmeVio.Controller.Writeback.WritebackController(
                    DataEngine, Book, eventArgs.Connection);

                // check cells are writeable
                if (eventArgs.Values.Any(write => !wbController.IsTupleWriteable(
                        eventArgs.Connection, eventArgs.Options, write.Tuple, ToUnqName(eventArgs.Connection, write.Tuple))))
                {
                    // If any value in a batch is not writeable, the whole batch is refused with a
                    // WritebackException; batches handled before it have already been written and
                    // later ones are not reached.
                    throw new TalmeVio.Data.Access.WritebackException(
                            "Cell is not writeable", TalmeVio.Data.Access.WritebackException.Reasons.WritebackNotAllowed, null, null);
                }

                // Only a successful write is recorded, both in the book's writeback manager and in
                // the info about the current action.
                if (wbController.WritebackCells(eventArgs))
                {
                    WritebackTransaction Writeback = new WritebackTransaction(eventArgs.Connection, eventArgs.Values);
                    Book.WritebackManager.Writes.Add(Writeback);

                    // Writes on LastActionInfo is created on first use, so several batches in one
                    // request all land in the same list.
                    if (Book.LastActionInfo.Writes==null)
                    {
                        Book.LastActionInfo.Writes = new List<WritebackTransaction>();
                    }

                    Book.LastActionInfo.Writes.Add(Writeback);

                }
            }
        }
        #endregion


        #region Cubelinkfunctions
        /// <summary>
        /// Rewrites a member-lookup formula with a new member list while keeping its other
        /// arguments, as one undoable change of the cell.
        /// </summary>
        public void CellSetFormulaMemberLookup(string SheetName, int X, int Y, List<string> Members)
        {
            Workbook.ArgumentSnifferInfo.FormulaSniffingTypes functionType;
            int ConnectionId; string Hierarchy;
            string[] HierarchyAnames;
            int? Index, Row_Col;
            string Sort; int? Level;

            // The existing arguments are read from the cell at row Y, column X of the active
            // worksheet.
            Book.ArgumentSniffer.EvaluateXL3MemberFormula(
                Book.ActiveWorksheet.Cells[Y, X], out functionType,
                out ConnectionId, out Hierarchy, out HierarchyAnames, out Index, out Row_Col,
                out Sort, out Level);

            string formula = FormulaController.XL3MemberFormula(functionType, ConnectionId, Hierarchy, Members, Index, Row_Col, Sort,
                Level);

            Connection Connection = Book.Connections[ConnectionId];
            // The action name shows the caption of the first member, read through the data engine,
            // or the hierarchy name when the list is empty.
            string caption = Members.Count == 0 ? Hierarchy : DataEngine.GetMemberProp(Connection, Members[0], "MEMBER_CAPTION");
            // Row numbers in the name are one-based, so Y = 4 shows as row 5.
            string CommandName = "Change cell " + TalmeVio.SpreadsheetCommon.ColumnLetter(X) + (Y + 1).ToString() + " to " + caption;

            Action action = CreateAction(CommandName);
            SetCellFormula(SheetName, X, Y, formula, action);
            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Joins the arguments with the workbook runtime's list separator, for example "SUM" with
        /// "A1" and "B1" and a comma separator gives "=SUM(A1,B1)"; with a semicolon separator it
        /// gives "=SUM(A1;B1)".
        /// </summary>
        string CreateFormula(string FormulaName, params string[] Arguments)
        {
            return "=" + FormulaName + "(" + string.Join(Book.FuncRuntime.ListSeparator.ToString(), Arguments) + ")";
        }
        #endregion

        #region "flex expand/drill"
        /// <summary>
        /// Flex expand passes a numeric level and no cube level; flex drill does the reverse, and
        /// both share the builder below.
        /// </summary>
        public void FormulaFlexExpand(string SheetName, int X, int Y, int Level)
        {
            string CommandName = "FormulaFlexExpand at '" + SpreadsheetCommon.GetCellAddressFromRef(SpreadsheetCommon.GetBaseCellRef(SheetName, X, Y)) + "'";
            Action action = CreateAction(CommandName);
            FormulaFlexExpandOrDrill(SheetName, X, Y, Level, null, action);
            ExecuteAndAddAction(action);
        }

        public void FormulaFlexDrill(string SheetName, int X, int Y, string Level)
        {
            string CommandName = "FormulaFlexDrill at '" + SpreadsheetCommon.GetCellAddressFromRef(SpreadsheetCommon.GetBaseCellRef(SheetName, X, Y)) + "'";
            Action action = CreateAction(CommandName);
            FormulaFlexExpandOrDrill(SheetName, X, Y, null, Level, action);
            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Adds a command that builds a flex formula from the member formula at the cell and
        /// registers it for the cell to the right; the undo delegate is empty, so undo does not
        /// reverse it.
        /// </summary>
        void FormulaFlexExpandOrDrill(string SheetName, int X, int Y,
            int? FlexLevel, string CubeLevel, Action a)
        {
            Grid result = null;

            // All the work is inside the do delegate, so the arguments are read from the cell when
            // the action executes.
            var command = new Command(
                delegate
                {
                    int ConnectionId;
                    string[] Properties;
                    string HierarchyAname;
                    int? Index, RowOrCol;
                    string Sort;
                    int? OldLevel;

                    Workbook.ArgumentSnifferInfo.FormulaSniffingTypes FormulaType;
                    Book.ArgumentSniffer.EvaluateXL3MemberFormula(Book.Worksheets[SheetName].Cells[Y, X],
                        out FormulaType, out ConnectionId, out HierarchyAname, out Properties, out Index, out RowOrCol,
                        out Sort, out OldLevel);

                    // Only when the cell to the right lies inside the used range, its formula text
                    // is searched with a case-sensitive substring test; a match stops the command
                    // after an information message.
                    if (X + 1 < Book.Workbook.Worksheets[SheetName].UsedRange.ColumnCount)
                        if (Book.Workbook.Worksheets[SheetName].Cells[Y, X + 1].Formula.Contains("EXPAND") == true ||
                            Book.Workbook.Worksheets[SheetName].Cells[Y, X + 1].Formula.Contains("DRILLUP") == true ||
                            Book.Workbook.Worksheets[SheetName].Cells[Y, X + 1].Formula.Contains("DRILLDOWN") == true ||
                            Book.Workbook.Worksheets[SheetName].Cells[Y, X + 1].Formula.Contains("COLUMN") == true ||
                            Book.Workbook.Worksheets[SheetName].Cells[Y, X + 1].Formula.Contains("ROW") == true)
                        {
                            AddMessage(new UIMessage(LoggedException.ExceptionSeverity.Information, "Not allowed to apply flex function to cell with expand"));
                            return;
                        }

                    // The level moves one step deeper: none becomes 1 and 2 becomes 3.
                    OldLevel = OldLevel == null ? 1 : OldLevel + 1;

                    //clone these to ensure that the sorting takes place with respect to the previous arguments
                    string[] AdditionalPropertyArgument = (string[])Book.ArgumentSniffer.AdditionalPropertyArguments.Clone();
                    string[] AdditionalSelectionArgument = (string[])Book.ArgumentSniffer.AdditionalSelectionArguments.Clone();

                    // The member hierarchy list is passed empty, and the MDX level name of the
                    // hierarchy is read through the data engine for the formula.
                    string formula = FormulaController.XL3MemberFormula(
                        FormulaType,
                        ConnectionId,
                        Properties,
                        new string[] { },   //Member hierarchies
                        Index,
                        RowOrCol,
                        Sort,
                        OldLevel,
                        AdditionalPropertyArgument,
                        AdditionalSelectionArgument,
                        DataEngine.GetHierProp(Book.Connections[ConnectionId], HierarchyAname, "MDX_LEVELNAME"),
                        FlexLevel,
                        CubeLevel
                        );

                    Dictionary<String, String> calculationList = new Dictionary<String, String>();
                    // The new dictionary is replaced by the evaluation context's shared sheet
                    // calculation list, so the update below changes that shared list directly.
                    calculationList = Book.ArgumentSniffer.FormulaEvaluationContext.SheetCalList;

                    // The key is the sheet name, an underscore and the address of the cell to the
                    // right; an existing entry is overwritten, otherwise one is added.
                    if (calculationList.ContainsKey(SheetName + "_" + SpreadsheetCommon.GetCellAddressFromRef(SpreadsheetCommon.GetBaseCellRef(SheetName, X + 1, Y))))
                        calculationList[SheetName + "_" + SpreadsheetCommon.GetCellAddressFromRef(SpreadsheetCommon.GetBaseCellRef(SheetName, X + 1, Y))] = formula;
                    else
                        calculationList.Add(SheetName + "_" + SpreadsheetCommon.GetCellAddressFromRef(SpreadsheetCommon.GetBaseCellRef(SheetName, X + 1, Y)), formula);
                    // The formula is also registered as a reference at row Y, column X + 1, the
                    // same cell used for the key.
                    Book.FormulaReferences.AddFormulaReference(SheetName, Y, (X + 1), formula);


                    return;
                },
                delegate
                {
                });

            // The command is only queued here and runs when the caller executes the action.
            a.Commands.Add(command);
        }

        #endregion


        #region "Joabreakout"
        /// <summary>
        /// Creates a grid for the lookup formula's hierarchies and members and then has its grid
        /// controller break the report out by the given hierarchy, selections and top/zero/count
        /// settings.
        /// </summary>
        public Grid FormulaBreakout(Connection connection,
            string[] hierarchies, IEnumerable<string>[] members,
            string Hierarchy, MemberSelectionCollection Selections,
            bool DoTop, bool ExcludeZero, int Count)
        {

            Grid g = this.GridSetupForLookupFormula(connection, hierarchies, members);
            this.CreateGridController(g).BreakoutReportFromFormula(Hierarchy, Selections, DoTop, ExcludeZero, Count, hierarchies, members);
            return g;
        }
        #endregion
        

        #region Member Dialog
        /// <summary>
        /// Undoable drill on a member-lookup cell; the action name carries the cell address.
        /// </summary>
        public void DrillFormulaMemberLookup(string sheetName, int x, int y)
        {
            string CommandName = "Drill XL3MemberLookup at '" + SpreadsheetCommon.GetCellAddressFromRef(SpreadsheetCommon.GetBaseCellRef(sheetName, x, y)) + "'";
            Action action = CreateAction(CommandName);
            DrillFormulaMemberLookup(sheetName, x, y, action);
            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Queues a command that opens a grid for the hierarchy of the member formula at the cell
        /// and makes it the active object; the undo delegate is empty.
        /// </summary>
        void DrillFormulaMemberLookup(string sheetName, int x, int y, Action a)
        {
            Grid result = null;

            var command = new Command(
                delegate
                {
                    Workbook.ArgumentSnifferInfo.FormulaSniffingTypes functionType;
                    int connectionId;
                    string hierarchyAname;
                    string[] memberProperties;
                    string sortFilter;
                    int? index, rowOrCol;
                    int? level;                   

                    Book.ArgumentSniffer.EvaluateXL3MemberFormula(
                        Book.Worksheets[sheetName].Cells[y, x], out functionType,
                            out connectionId, out hierarchyAname, out memberProperties, out index, out rowOrCol,
                                out sortFilter, out level);
                    // The sniffed hierarchy becomes a one-entry array, which is the form the grid
                    // setup and formula helpers take.
                    string[] hierarchyAnames = { hierarchyAname };

                    var Connection = Book.Connections[connectionId];
                    // Members with their descendants are read at the level taken from the formula,
                    // which may be null.
                    var leafMembers = DataEngine.GetMembersWithDescendants(Connection, hierarchyAnames[0], level);

                    List<string> LocatingMembers = new List<string>();
                    // The list starts with the hierarchy's default member written as hierarchy
                    // name plus ".[Default]", so it holds one entry at this point.
                    LocatingMembers.Add(hierarchyAnames[0] + ".[Default]");
                    if (LocatingMembers.Count > 0)
                    {
                        // The grid is built only when the descendant count differs from one; with
                        // exactly one descendant no grid is made here.
                        if (leafMembers.Count() != LocatingMembers.Count)
                        {
                            LocatingMembers.AddRange(leafMembers);

                            result = GridSetupForLookupFormula(Connection, hierarchyAnames, 
                                this.FormulaController.FormulaHierarchies(functionType, hierarchyAnames, LocatingMembers));
                            
                            Dimension d = result.Report.ValueAxis.Expression.Dimension;
                            
                            MemberSelection newMemberSelection = new MemberSelection(hierarchyAnames[0], LocatingMembers, false);

                            // Positions of default members of the value-axis dimension that belong
                            // to this hierarchy are noted before the new selection is appended, so
                            // the appended entry is not among them.
                            List<int> delInt = new List<int>();
                            int j = 0;

                            foreach (var m in d.DefaultMembers)
                            {
                                if (Connection.GetMemberDimension(m.Item.UniqueName).UniqueName == hierarchyAnames[0])
                                    delInt.Add(j);
                                j++;
                            }

                            // The appended selection holds the default member followed by all
                            // descendants.
                            d.DefaultMembers.Add(newMemberSelection);

                            // A noted entry is removed only when the connection has a first
                            // selection for its dimension, looked up first by the entry's
                            // dimension and then by the dimension of its member.
                            foreach (var i in delInt)
                            {
                                MemberSelection IsPresent= Connection.GetFirstSelection(d.DefaultMembers[i].Dimension);
                                if (IsPresent == null)
                                    IsPresent = Connection.GetFirstSelection(Connection.GetMemberDimension(d.DefaultMembers[i].Item.UniqueName));
                                if (IsPresent != null)
                                    d.DefaultMembers.RemoveAt(i);
                            }
                        }
                    }

                    int commaIndex=0;
                    // Only the first property argument is parsed; the markers for descendants and
                    // a trailing comma are stripped before splitting.
                    memberProperties[0] = memberProperties[0].Trim();
                    int IndexOfHier = 0;
                    string newProperties = memberProperties[0];
                    newProperties = newProperties.Replace(", DESCENDANTSINCLUDED", "");
                    newProperties = newProperties.Replace(" DESCENDANTSINCLUDED", "");
                    if (newProperties.EndsWith(",")) newProperties = newProperties.Remove(newProperties.Length - 1);
                    newProperties = newProperties.Trim();

                    // The cleaned text must have at least three dot-separated parts, or indexing
                    // throws IndexOutOfRangeException; part 1 is taken as the hierarchy name used
                    // below.
                    string newdimen = newProperties.Split(new[] { '.' })[1];
                    string newMem = "[" + newProperties.Split(new[] { '.' })[2];

                    // The counter starts at zero, so the branch keyed on it applies only from the
                    // second hierarchy name on.
                    foreach (var hA in hierarchyAnames)
                    {
                        // For a hierarchy named HRR_PRIOR_YEAR the text is parsed again, cut at
                        // the first comma when it holds PROPERTY or RESET, and the parts are taken
                        // only when the first part is not HIER.
                        if (hA == "HRR_PRIOR_YEAR")
                        {
                            newProperties = memberProperties[0];
                            newProperties = newProperties.Replace(", DESCENDANTSINCLUDED", "");
                            newProperties = newProperties.Replace(" DESCENDANTSINCLUDED", "");
                            if (newProperties.EndsWith(",")) newProperties = newProperties.Remove(newProperties.Length - 1);
                            if (newProperties.Contains("PROPERTY")|| newProperties.Contains("RESET"))
                            {
                                commaIndex = newProperties.IndexOf(',');
                                if(commaIndex != -1)
                                    newProperties = newProperties.Substring(0, commaIndex);
                            }
                            newProperties = newProperties.Trim();

                            if (newProperties.Split(new[] { '.' })[0] != "HIER")
                            {
                                newdimen = newProperties.Split(new[] { '.' })[1];
                                newMem = "[" + newProperties.Split(new[] { '.' })[2];
                            }
                        }
                        else if(IndexOfHier!=0)
                        {
                            newProperties = memberProperties[0];
                            newProperties = newProperties.Replace(", DESCENDANTSINCLUDED", "");
                            newProperties = newProperties.Replace(" DESCENDANTSINCLUDED", "");
                            if (newProperties.EndsWith(",")) newProperties = newProperties.Remove(newProperties.Length - 1);
                            if (newProperties.Contains("PROPERTY") || newProperties.Contains("RESET"))
                            {
                                commaIndex = newProperties.IndexOf(',');
                                if (commaIndex != -1)
                                    newProperties = newProperties.Substring(0, commaIndex);
                            }
                            newProperties = newProperties.Trim();
                            newdimen = newProperties.Split(new[] { '.' })[1];
                            newMem = "[" + newProperties.Split(new[] { '.' })[2];
                        }

                        IndexOfHier = IndexOfHier + 1;
                    }

                    // The formula is copied into the new grid only when the argument does not
                    // include descendants and names a hierarchy other than HIER.
                    if (!memberProperties[0].Contains("DESCENDANTSINCLUDED") && newdimen != "HIER")
                    {
                        // The hierarchy's default member is looked up, and its generation must
                        // read "0" for the copy to happen.
                        string Isdefault1 = DataEngine.GetHierProp(Connection, newdimen, "DEFAULT_MEMBER");
                        if (DataEngine.GetMemberProp(Connection, Isdefault1, "MEMBER_GENERATION") == "0")
                        //Restricting Expansion when down lower than base Generation in time dimension.. protects against "Exception has been thrown by the target of an invocation"
                        {
                            // The target is the grid cell at data origin plus the original x, y;
                            // the current formula is written with its strings preserved.
                            Worksheet ws = Book.GetSheetForGrid(result);
                            Point p = result.GetDataOrigin();
                            WebBook.CellInfo ci = new WebBook.CellInfo(Book, ws, new Point(p.X + x, p.Y + y));
                            ci.SetFormula(FormulaController.FormulaPreserveStrings(Book.ArgumentSniffer.CurrentFormula));
                        }
                    }

                    // The grid built above becomes the book's active object.
                    Book.ActiveObject = result;
                    
                    return;
                },
                delegate
                {
                });

            a.Commands.Add(command);
        }

        /// <summary>
        /// Recomputes where embedded objects sit on the named sheet after its ranges have moved.
        /// </summary>
        void UpdateGridLocations(string sheetName)
        {
            var tracker = new EmbeddedObjectRangeTracker(Book);
            tracker.UpdateObjectLocations(Book.Worksheets[sheetName]);
        }
        #endregion

        #region Maps
        /// <summary>
        /// Clears the map's output cells in one undoable action; a layer without an output range
        /// leaves everything as it is.
        /// </summary>
        public void MapClearSelections(Map map)
        {
            Map.IMapOverlay Layer = map.ActiveOverlay;
            if (!Layer.HasOutputRange)
            {
                return;
            }
            Range mnoc = Layer.MapNameOutputCell;
            Range onoc = Layer.ObjectNameOutputCell;
            string CommandName = "Change Map";

            Action action = CreateAction(CommandName);
            // The map name cell and every cell of the object name output range are set to null,
            // each through its own undoable command.
            if (mnoc != null)
            {
                SetCellValue(mnoc.Worksheet.Name, mnoc.Column, mnoc.Row,null, action);
            }
            if (onoc != null)
            {
                foreach (Range r in Layer.ObjectNameOutputCell)
                {
                    SetCellValue(r.Worksheet.Name, r.Column, r.Row, null, action);                    
                }
            }

                
            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Marker clicks go to the marker layer, while polygon clicks go to the active overlay;
        /// both share MapLayerClick.
        /// </summary>
        public void MapMarkerClick(Map map, string MapName, string UniqueName)
        {
            MapLayerClick(map.Markers, MapName, UniqueName);
        }

        public void MapPolygonClick(Map map, string MapName, string UniqueName)
        {
            MapLayerClick(map.ActiveOverlay, MapName, UniqueName);
        }

        /// <summary>
        /// Passes clicked coordinates straight to a map controller; this path creates no action and
        /// so has no undo.
        /// </summary>
        public void MapLatLngsClick(Map map, string mapname, Map.LatLng[] latlngs)
        {
            TalmeVio.Controller.MapController mc = new TalmeVio.Controller.MapController(map);
            mc.OutputLatLngs(latlngs);

        }
        /// <summary>
        /// Writes the clicked map and object names into the layer's output cells as one undoable
        /// action, then activates the configured range.
        /// </summary>
        public void MapLayerClick(Map.IMapOverlay layer, string MapName, string UniqueName)
        {
            if (!layer.HasOutputRange)
            {
                return;
            }
            Range mnoc = layer.MapNameOutputCell;
            Range onoc = layer.ObjectNameOutputCell;
            string CommandName = "Change Map";

            Action action = CreateAction(CommandName);
            if (mnoc != null)
            {
                // The leading apostrophe makes the spreadsheet keep the name as text instead of
                // parsing it as a number or formula.
                SetCellValue(mnoc.Worksheet.Name, mnoc.Column, mnoc.Row,
                    "'" + MapName
                    , action);
            }
            if (onoc != null)
            {
                // In multi-select mode the output range is cleared at once through ClearContents,
                // not through a command in the action.
                if (layer.MultiSelect)
                {
                    layer.ObjectNameOutputCell.ClearContents();
                }

                // Several names arrive joined by the character with code 1; they are written to
                // the output cells in order, so two names into a three-cell range fill the first
                // two cells.
                string[] UniqueNames = UniqueName.Split(Convert.ToChar(1));
                int i = 0;
                foreach (Range r in layer.ObjectNameOutputCell)
                {
                    // Names beyond the number of output cells are not written.
                    if (i >= UniqueNames.Length) break;
                    SetCellValue(r.Worksheet.Name, r.Column, r.Row,
                        "'" + UniqueNames[i],
                        action);
                    i++;
                }
            }
            // A go-to cell records link info for the response and adds a sheet activation to the
            // same action.
            if (layer.OutputGoToCell != null)
            {
                Book.LastActionInfo.MapLayerClickInfo = new TalmeVio.Web.Mvc.Model.ActionInfo.MapLinkInfo(layer.OutputGoToCell);
                ActivateSheet(layer.OutputGoToCell.Worksheet.Name, action);
            }

            // The range is activated only after the action has run, so it sees the written values.
            ExecuteAndAddAction(action);
            ActivateRange(layer.ActivateRangeOnSelection);
        }
        #endregion

        #region Validation (actions)
        /// <summary>
        /// Set a cell from either formula or data validation based on what the Formula is.
        /// Value (non-formula) => Data Validation
        /// Formula => Formula
        /// </summary>
        public void CellSetFormulaOrDataValidationValue(string SheetName, int X, int Y, string Formula)
        {
            // Text of plain digits, with no sign, spaces or separators, sets a validation output
            // when the cell has data validation; "3" picks index 3, while "-1", " 3" or any cell
            // without validation go through the formula path.
            int index;
            string[] OutputLabels;
            if (int.TryParse(Formula, NumberStyles.None, CultureInfo.InvariantCulture, out index) &&
                WebValidationCell.HasValidation(Book.Workbook.Worksheets[SheetName].Cells[Y, X], Book, out OutputLabels))
            {
                ValidationSetOutput(SheetName, X, Y, index);
            }
            else
            {
                CellSetFormula(SheetName, X, Y, Formula);
            }
        }

        /// <summary>
        /// Set a cell from javascript with a formula
        /// </summary>
        public void CellSetFormula(string SheetName, int X, int Y, string Formula)
        {
            // One-based row in the name, for example X = 0, Y = 0 names the first cell; the name
            // ends with the formula text.
            string CommandName = "Change cell " + TalmeVio.SpreadsheetCommon.ColumnLetter(X) + (Y + 1).ToString() + " to " + Formula;

            Action action = CreateAction(CommandName);
            SetCellFormula(SheetName, X, Y, Formula, action);
            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Set a cell from javascript with a formulae
        /// </summary>
        public void CellSetFormulae(string SheetName, int X, int Y, string[][] Formulae)
        {
            // Formulae is row-major: Formulae[r][c] goes to column X + c, row Y + r, rows may
            // differ in length, and locked cells are skipped instead of changed.
            string CommandName = "Change cell " + TalmeVio.SpreadsheetCommon.ColumnLetter(X) + (Y + 1).ToString();
            Action action = CreateAction(CommandName);
            for (int Row = 0; Row < Formulae.Length; Row++)
            {
                string[] Rows = Formulae[Row];
                for (int Column = 0; Column < Rows.Length; Column++)
                {
                    SetCellFormula(SheetName, X + Column, Y + Row, Rows[Column], true, action);
                }
            }
            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// Set a cell from javascript with a value
        /// </summary>
        public void CellSetValue(string SheetName, int X, int Y, object Value)
        {
            // A null value shows as an empty string in the action name and is stored as null.
            string CommandName = "Change cell " + TalmeVio.SpreadsheetCommon.ColumnLetter(X) + (Y + 1).ToString() + " to " + (Value == null ? "" : Value.ToString());

            Action action = CreateAction(CommandName);
            SetCellValue(SheetName, X, Y, Value, action);
            ExecuteAndAddAction(action);
        }

        /// <summary>
        /// CheckStringForNumber decides the path: a number is stored as a value, otherwise the text
        /// it returns in result is set as a formula.
        /// </summary>
        void SetCellFormulaOrValue(string SheetName, int X, int Y, string Formula, Action action)
        {
            string result;
            double val;
            if (CheckStringForNumber(Formula, out result, out val))
            {
                SetCellValue(SheetName, X, Y, val, action);
            }
            else
            {
                SetCellFormula(SheetName, X, Y, result, action);
            }
        }

        /// <summary>
        /// Adapter that takes sheet, column and row from a model range.
        /// </summary>
        void SetCellFormula(TalmeVio.Model.Range cell, string Formula, Action action)
        {
            SetCellFormula(cell.Worksheet.Name, cell.Column, cell.Row, Formula, action);
        }

        void SetCellFormula(string SheetName, int X, int Y, string Formula, Action action)
        {
            SetCellFormula(SheetName, X, Y, Formula, false, action);
        }

        /// <summary>
        /// Builds one command for a single cell; with CheckCellIsUnlocked set, a locked cell gets
        /// no command, so nothing changes for it and nothing is undone.
        /// </summary>
        void SetCellFormula(string SheetName, int X, int Y, string Formula,
            bool CheckCellIsUnlocked, Action action)
        {
            // Do not use GetCell() here, it will clone the cell and split it!
            // When Formula is an empty string, it handles the undo case when the cell has no value. Otherwise Spreadsheetgear throws an error (#VALUE!) as you cannot assign an empty string
            SpreadsheetGear.IRange ssCell = Book.Workbook.Worksheets[SheetName].Cells[Y, X];

            if (CheckCellIsUnlocked && ssCell.Locked) return;

            // The formula is captured when the command is built, so undo restores what the cell
            // held before this action, including an empty string for an empty cell.
            string OldFormula = ssCell.Formula;

            var command = new Command(
                delegate { SetCellFormulaExec(ssCell, Formula); },
                delegate { SetCellFormulaExec(ssCell, OldFormula); });

                action.Commands.Add(command);
        }

        /// <summary>
        /// Applies a formula, then keeps SQL areas, change tracking and row layout in step with it.
        /// </summary>
        void SetCellFormulaExec(SpreadsheetGear.IRange ssCell, string Formula)
        {
            try
            {
                // The row height is read before the change so growth from wrapping or larger
                // content can be measured.
                double height = ssCell.EntireRow.Height;

                if (string.IsNullOrEmpty(Formula))
                {
                    ssCell.Value = null;
                }
                else
                {
                    ssCell.Formula = Formula;
                }
                
                // Passes the changed cell to WriteToSQLArea.
                WriteToSQLArea(ssCell);

                // Change tracking runs only on sheets with tracked areas; each area of the range
                // becomes a rectangle of column, row, column count and row count.
                if (Book.Worksheets[ssCell.Worksheet.Name].TrackChangesAreas.Any())
                {
                    List<Rectangle> changedAreas = new List<Rectangle>();
                    for (int i = 0; i < ssCell.Areas.Count; i++)
                    {
                        SpreadsheetGear.IRange r = ssCell.Areas[i];
                        changedAreas.Add(new Rectangle(r.Column, r.Row, r.ColumnCount, r.RowCount));
                    }
                    TalmeVio.Controller.TrackChangesController.HandleChange(Book, ssCell.Worksheet.Name, changedAreas.ToArray());
                }

                double newHeight = ssCell.EntireRow.Height;
                // Only growth is handled: a row going from 15 to 30 points adds 15 to the web
                // sheet row height and inserts 15 points of vertical space at that row, moving
                // ranges below it.
                if (newHeight > height)
                {
                    float extend = (float)(newHeight - height);

                    WebSheet ws = Book.WebSheets[ssCell.Worksheet.Name];
                    ws.SetRowHeight(ssCell, (ws.RowHeight(ssCell) + extend));

                    ws.InsertVerticalSpace(ssCell.Row, extend, WebSheet.SpaceInsertionMode.MovingRange);
                }

                // An ArgumentException from any step in the try block is ignored, so the action
                // goes on with its next command.
                OnAfterRangeChanged(ssCell);

            }
            catch (ArgumentException)
            {

            }
        }

        /// <summary>
        /// Adapter that takes sheet, column and row from a model range.
        /// </summary>
        void SetCellValue(TalmeVio.Model.Range cell, string Value, Action action)
        {
            SetCellValue(cell.Worksheet.Name, cell.Column, cell.Row, Value, action);
        }

        void SetCellValue(string SheetName, int X, int Y, object Value, Action action)
        {
            // The old value is read when the command is built and is restored by undo.
            object OldValue = Book.Workbook.Worksheets[SheetName].Cells[Y, X].Value;

            var command = new Command(
                delegate { SetCellValueExec(SheetName, X, Y, Value); },
                delegate { SetCellValueExec(SheetName, X, Y, OldValue) ; }  );

            action.Commands.Add(command);
        }

        /// <summary>
        /// Assigns the value on the cell at row Y, column X and raises the range-changed
        /// notification; an ArgumentException is ignored as in the formula path.
        /// </summary>
        void SetCellValueExec(string SheetName, int X, int Y, object Value)
        {
            
            IRange cell = this.Book.Workbook.Worksheets[SheetName].Cells[Y, X];
          
            try
            {
                cell.Value = Value;
                OnAfterRangeChanged(cell);
            }
            catch (ArgumentException)
            {

            }
        }
        #endregion
    }
}
