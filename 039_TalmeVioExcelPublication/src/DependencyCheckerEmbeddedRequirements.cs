using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Office.Interop.Excel;
using System.Xml;
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TalmeVio.Excel.Model;
using TalmeVio.Model.Freestyle;
using TalmeVio.Model;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace TalmeVio.Excel.Publication
{
    public partial class DependencyCheckerEmbeddedRequirements
    {

        // The TalmeVio Model
        private TalmeVio.Excel.Model.WorkbookSet _Wbs;
        private TalmeVio.Excel.Model.Workbook _Wb;
        // Lookup from Excel Sheet Name to XmlElement
        private System.Collections.Generic.Dictionary<string, XmlElement> _dictSheetNameToElement;
        // The existing Excel workbook
        private Microsoft.Office.Interop.Excel.Workbook _OriginalWorkbook;
        // Viewport ranges aren't stored against a grid, table, query generator, etc. - but need to check them for data requirements anyway
        private Dictionary<string, List<TalmeVio.Excel.Model.Range>> _ViewportRanges;

        private List<string> _vlookupFormulae;
        public DependencyCheckerEmbeddedRequirements(TalmeVio.Excel.Model.WorkbookSet wbs, TalmeVio.Excel.Model.Workbook wb, Dictionary<string, XmlElement> dictSheetNameToElement, Microsoft.Office.Interop.Excel.Workbook OriginalWorkbook, Dictionary<string, List<TalmeVio.Excel.Model.Range>> ViewportRanges)
        {
            _Wbs = wbs;
            _Wb = wb;
            _dictSheetNameToElement = dictSheetNameToElement;
            _OriginalWorkbook = OriginalWorkbook;
            _ViewportRanges = ViewportRanges;
            // Lookup-style function names. A dependent formula using any of these narrows the
            // tracing extents in TraceDependentSheets.
            _vlookupFormulae = new List<string>();
            _vlookupFormulae.Add("vlookup");
            // Added Index as N/A return value can mean no matches to ebi data woth Index(Match) formula - so need to re-run to show that value
            _vlookupFormulae.Add("index");
            _vlookupFormulae.Add("sumif");
            _vlookupFormulae.Add("sumifs");
            _vlookupFormulae.Add("countif");
            _vlookupFormulae.Add("countifs");
        }

        public TalmeVio.Excel.Model.Workbook TalmeVioWorkbook
        {
            get { return this._Wb; }
        }

        public Microsoft.Office.Interop.Excel.Workbook OriginalWorkbook
        {
            get { return _OriginalWorkbook; }
        }

        public Microsoft.Office.Interop.Excel.Application App
        {
            get { return OriginalWorkbook.Application; }
        }

        internal System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Guid>> GetGridRequirements(ref System.Collections.Generic.Dictionary<Guid, System.Collections.Generic.Dictionary<string, Microsoft.Office.Interop.Excel.Range>> dictGridOutputs, ref System.Collections.Generic.Dictionary<Guid, System.Collections.Generic.Dictionary<string, Microsoft.Office.Interop.Excel.Range>> dictGridToUsedByRange)
        {
            // Grid charts are resolved by name, so grid-owned charts add a requirement for their
            // own sheet.
            return this.GetObjRequirements<Grid>(ref dictGridOutputs, ref dictGridToUsedByRange, GetGrids, XmlCommon.GetGridRanges, XmlCommon.GetAllGridRanges, FindGrid, FindGridChart);
        }
        internal System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Guid>> GetTableRequirements(ref System.Collections.Generic.Dictionary<Guid, System.Collections.Generic.Dictionary<string, Microsoft.Office.Interop.Excel.Range>> dictTableOutputs, ref System.Collections.Generic.Dictionary<Guid, System.Collections.Generic.Dictionary<string, Microsoft.Office.Interop.Excel.Range>> dictTableToUsedByRange)
        {
            return this.GetObjRequirements<Table>(ref dictTableOutputs, ref dictTableToUsedByRange, GetTables, XmlCommon.GetTableRanges, XmlCommon.GetAllTableRanges, FindTable, FindTableChart);
        }
        internal System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Guid>> GetQueryGeneratorRequirements(ref System.Collections.Generic.Dictionary<Guid, System.Collections.Generic.Dictionary<string, Microsoft.Office.Interop.Excel.Range>> dictQueryGenOutputs, ref System.Collections.Generic.Dictionary<Guid, System.Collections.Generic.Dictionary<string, Microsoft.Office.Interop.Excel.Range>> dictQueryGenToUsedByRange)
        {
            return this.GetObjRequirements<QueryGenerator>(ref dictQueryGenOutputs, ref dictQueryGenToUsedByRange, GetQueryGenerators, XmlCommon.GetQueryGeneratorRanges, XmlCommon.GetAllQueryGeneratorRanges, FindQueryGenerator, FindQueryGeneratorChart);
        }
        internal System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Guid>> GetFreestyleReportRequirements(ref System.Collections.Generic.Dictionary<Guid, System.Collections.Generic.Dictionary<string, Microsoft.Office.Interop.Excel.Range>> dictFreeRepOutputs, ref System.Collections.Generic.Dictionary<Guid, System.Collections.Generic.Dictionary<string, Microsoft.Office.Interop.Excel.Range>> dictFreeRepToUsedByRange)
        {
            return this.GetObjRequirements<FreestyleReport>(ref dictFreeRepOutputs, ref dictFreeRepToUsedByRange, GetFreestyleReports, XmlCommon.GetFreestyleReportRanges, XmlCommon.GetAllFreestyleReportRanges, FindFreestyleReport, FindFreestyleReportChart);
        }



        public GridCollection GetGrids(TalmeVio.Excel.Model.Worksheet ws)
        {
            return ws.Grids;
        }

        public TableCollection GetTables(TalmeVio.Excel.Model.Worksheet ws)
        {
            return ws.Tables;
        }

        public QueryGeneratorCollection GetQueryGenerators(TalmeVio.Excel.Model.Worksheet ws)
        {
            return ws.QueryGenerators;
        }

        public FreestyleReportCollection GetFreestyleReports(TalmeVio.Excel.Model.Worksheet ws)
        {
            return ws.FreestyleReports;
        }


        public Grid FindGrid(TalmeVio.Model.Range r)
        {
            return this._Wbs.GetGrid((TalmeVio.Excel.Model.Range)r);
        }

        /// <summary>
        /// Returns the Table at the range's location, or null if there isn't one.
        /// </summary>
        public Table FindTable(TalmeVio.Model.Range r)
        {
            TalmeVio.Model.Worksheet wsObj = r.Worksheet;
            Table tblOut = null;
            if (wsObj.TryGetTable(r.Location, out tblOut))
            {
                return tblOut;
            }
            return null;
        }

        public QueryGenerator FindQueryGenerator(TalmeVio.Model.Range r)
        {
            TalmeVio.Model.Worksheet wsObj = r.Worksheet;
            QueryGenerator qgOut = null;
            if (wsObj.TryGetQueryGenerator(r.Location, out qgOut))
            {
                return qgOut;
            }
            return null;
        }

        public FreestyleReport FindFreestyleReport(TalmeVio.Model.Range r)
        {
            TalmeVio.Model.Worksheet wsObj = r.Worksheet;
            FreestyleReport frOut = null;
            if (wsObj.TryGetFreestyleReport(r.Location, out frOut))
            {
                return frOut;
            }
            return null;
        }

        /// <summary>
        /// Returns the Grid owning the named grid chart, or null when the name isn't found.
        /// </summary>
        public Grid FindGridChart(string chartName)
        {
            TalmeVio.Model.Worksheet ws = null;
            Grid grd = null;
            TalmeVio.Model.GridChart grdchart = null;
            _Wb.TryFindGridChart(chartName, out ws, out grd, out grdchart);
            return grd;
        }
        public Table FindTableChart(string chartName)
        {
            TalmeVio.Model.Worksheet ws = null;
            Table grd = null;
            TalmeVio.Model.TableChart grdchart = null;
            _Wb.TryFindTableChart(chartName, out ws, out grd, out grdchart);
            return grd;
        }
        /// <summary>
        /// No chart is linked to a Query Generator, so every chart on the sheet is checked through
        /// its series instead.
        /// </summary>
        public QueryGenerator FindQueryGeneratorChart(string chartName)
        {
            return null;
        }
        public FreestyleReport FindFreestyleReportChart(string chartName)
        {
            return null;
        }

        /// <summary>
        /// Runs the four checks for one kind of embedded object and returns, per worksheet name,
        /// the Guids of the objects that sheet needs. When the workbook has no object of this kind,
        /// an empty dictionary comes back and both ref dictionaries are left exactly as the caller
        /// passed them.
        /// </summary>
        private Dictionary<string, System.Collections.Generic.List<Guid>> GetObjRequirements<T>(ref System.Collections.Generic.Dictionary<Guid, System.Collections.Generic.Dictionary<string, Microsoft.Office.Interop.Excel.Range>> dictObjOutputs, ref System.Collections.Generic.Dictionary<Guid, System.Collections.Generic.Dictionary<string, Microsoft.Office.Interop.Excel.Range>> dictObjToUsedByRange, Func<TalmeVio.Excel.Model.Worksheet, System.Collections.Generic.IEnumerable<T>> objCollectionGetter, Func<Microsoft.Office.Interop.Excel.Worksheet, T, bool, Range> objRangesGetter, Func<Microsoft.Office.Interop.Excel.Worksheet, TalmeVio.Model.Worksheet, bool, Range> sheetObjRangesGetter, Func<TalmeVio.Model.Range, T> findObj, Func<string, T> findChartObj) where T : IGuidObject, TalmeVio.Model.IEmbeddedObject
        {
            Logging.Log("Begin GetObjRequirements");
            // Skips every sheet unhide and arrow trace when no worksheet holds an object of type
            // T.
            if (TalmeVioWorkbook.Worksheets.SelectMany(ws => objCollectionGetter((TalmeVio.Excel.Model.Worksheet)ws)).Any())
            {
                Dictionary<string, List<Guid>> dict = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Guid>>();

                // Reset here and then rebuilt inside AddObjRequirementsFromCells. The chart,
                // data-sourced and viewport steps read it afterwards, so the cell step must run
                // first.
                dictObjToUsedByRange = null;
                dictObjOutputs = new Dictionary<Guid, System.Collections.Generic.Dictionary<string, Microsoft.Office.Interop.Excel.Range>>();
                // Need to unhide all sheets - they must all be visible to make dependent cells work out properly
                string originalSheetName_ = Conversions.ToString(NewLateBinding.LateGet(OriginalWorkbook.ActiveSheet, null, "Name", new object[0], null, null, null));
                Dictionary<string, Microsoft.Office.Interop.Excel.XlSheetVisibility> oSheetVis = null;
                try
                {
                    // Keeps only the sheets that were not visible, with their original state, so
                    // ReHideAllSheets restores just those.
                    oSheetVis = UnHideAllSheets();
                    Logging.Log("AddObjRequirementsFromCells");
                    this.AddObjRequirementsFromCells(dict, dictObjOutputs, ref dictObjToUsedByRange, objCollectionGetter, objRangesGetter);
                    Logging.Log("AddObjRequirementsFromCharts");
                    this.AddObjRequirementsFromCharts(dict, dictObjToUsedByRange, sheetObjRangesGetter, findObj, findChartObj);
                    Logging.Log("AddObjRequirementsFromTalmeVioObjects");
                    this.AddObjRequirementsFromTalmeVioObjects(dict, dictObjToUsedByRange, sheetObjRangesGetter, findObj);
                    Logging.Log("AddObjRequirementsFromViewports");
                    this.AddObjRequirementsFromViewports(dict, dictObjToUsedByRange, sheetObjRangesGetter, findObj);
                    Logging.Log("End GetObjRequirements");
                }
                finally
                {
                    if (oSheetVis != null)
                    {
                        ReHideAllSheets(oSheetVis);
                    }
                    NewLateBinding.LateCall(OriginalWorkbook.Sheets[originalSheetName_], null, "Activate", new object[0], null, null, null, true);
                }
                return dict;
            }
            else
            {
                return new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Guid>>();
            }
        }

        private void AddObjRequirementsFromCells<T>(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Guid>> dict, System.Collections.Generic.Dictionary<Guid, System.Collections.Generic.Dictionary<string, Microsoft.Office.Interop.Excel.Range>> dictObjOutputs, ref System.Collections.Generic.Dictionary<Guid, System.Collections.Generic.Dictionary<string, Microsoft.Office.Interop.Excel.Range>> dictObjToUsedByRange, Func<TalmeVio.Excel.Model.Worksheet, System.Collections.Generic.IEnumerable<T>> objCollectionGetter, Func<Microsoft.Office.Interop.Excel.Worksheet, T, bool, Range> objRangesGetter) where T : IGuidObject, TalmeVio.Model.IEmbeddedObject
        {
            Microsoft.Office.Interop.Excel.Worksheet originalActiveSheet = null;
            Microsoft.Office.Interop.Excel.Range originalSelection = null;

            // The cast fails when the active sheet isn't a worksheet or the selection isn't a
            // Range. In that case the variable stays null, and that part is not restored.
            try
            {
                originalActiveSheet = (Microsoft.Office.Interop.Excel.Worksheet)OriginalWorkbook.ActiveSheet;
                originalSelection = (Range)App.Selection;
            }
            catch
            {
            }



            int sheetCount = 0;


            foreach (Microsoft.Office.Interop.Excel.Worksheet ws in OriginalWorkbook.Worksheets)
            {
                // This sheet is left out of the count that marks every sheet as found.
                if (ws.Name != "@@TALMEVIODEFS@@")
                {
                    sheetCount = sheetCount + 1;
                }
            }



            System.Collections.Generic.Dictionary<Guid, System.Collections.Generic.List<string>> colObjSheetsFound = new Dictionary<Guid, List<string>>();
            System.Collections.Generic.Dictionary<Guid, System.Collections.Generic.HashSet<string>> colObjCellsFollowed = new Dictionary<Guid, System.Collections.Generic.HashSet<string>>();
            dictObjToUsedByRange = new Dictionary<Guid, System.Collections.Generic.Dictionary<string, Range>>();




            try
            {
                // This section finds the required data connections for tables and grids - i.e. which names to search for in the query generators (grids, tables) to identify where to query for data
                foreach (TalmeVio.Excel.Model.Worksheet wsModel in TalmeVioWorkbook.Worksheets)
                {
                    foreach (var objc in objCollectionGetter.Invoke(wsModel))
                    {
                        Range rng = objRangesGetter.Invoke((Microsoft.Office.Interop.Excel.Worksheet)OriginalWorkbook.Worksheets[wsModel.Name], objc, true);
                        Dictionary<string, Range> dictUsedByRanges;
                        List<string> SheetsFound;
                        System.Collections.Generic.HashSet<string> CellsFollowed;
                        // An object Guid seen again reuses its earlier found-sheets list,
                        // followed-cells set and used-by ranges, so work is shared rather than
                        // repeated.
                        if (colObjSheetsFound.ContainsKey(objc.Guid))
                        {
                            // Has it calculated the sheets already?
                            SheetsFound = colObjSheetsFound[objc.Guid];
                            // Has it already checked this new query generator with other tables?
                            CellsFollowed = colObjCellsFollowed[objc.Guid];
                            dictUsedByRanges = dictObjToUsedByRange[objc.Guid];
                        }
                        else
                        {
                            SheetsFound = new System.Collections.Generic.List<string>();
                            colObjSheetsFound.Add(objc.Guid, SheetsFound);
                            CellsFollowed = new System.Collections.Generic.HashSet<string>();
                            colObjCellsFollowed.Add(objc.Guid, CellsFollowed);
                            dictUsedByRanges = new Dictionary<string, Range>();
                            dictObjToUsedByRange.Add(objc.Guid, dictUsedByRanges);
                        }

                        // Tracing is skipped once this object is already known to be needed on
                        // every counted sheet.
                        if (SheetsFound.Count < sheetCount)
                        {
                            if (rng is object)
                            {
                                // Trace cell trees - to other sheets
                                this.TraceDependentSheets(0, objc.Guid, rng, dict, dictObjOutputs, rng.Worksheet.Name, SheetsFound, CellsFollowed, dictUsedByRanges, sheetCount);
                            }
                        }
                    }
                }
            }
            finally
            {
                if (originalActiveSheet != null)
                {
                    originalActiveSheet.Activate();
                    if (originalSelection != null)
                    {
                        // Select only works on the active sheet, so the selection is restored only
                        // when it was on the sheet that was reactivated.
                        if (originalSelection.Worksheet == originalActiveSheet)
                        {
                            originalSelection.Select();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works out how big an extra selection to check, to limit the number of checks for performance reasons
        /// e.g. For a table reference - which extends all the way down and right
        /// </summary>
        /// <param name="rng"></param>
        /// <param name="MaxCellsToCheck"></param>
        /// <param name="MaxColumnsToCheck"></param>
        /// <param name="MaxRowsToCheck"></param>
        /// <param name="MaxColumn"></param>
        /// <param name="MaxRow"></param>
        private void GetCheckingExtents(Microsoft.Office.Interop.Excel.Range rng, Microsoft.Office.Interop.Excel.Range CurrentCell, long MaxCellsToCheck, long MaxColumnsToCheck, long MaxRowsToCheck, ref long MaxColumn, ref long MaxRow)
        {
            // Range.Count is the number of cells in the range.
            if (rng.Count > MaxCellsToCheck)
            {
                MaxColumn = CurrentCell.Column + MaxColumnsToCheck - 1;
                MaxRow = CurrentCell.Row + MaxRowsToCheck - 1;
            }
            else
            {
                // 2147483647 (int.MaxValue) means no column or row limit.
                MaxColumn = 2147483647;
                MaxRow = 2147483647;
            }
        }

        private void TraceDependentSheets(long Depth, Guid ObjID, Microsoft.Office.Interop.Excel.Range rng, Dictionary<string, List<Guid>> dict, Dictionary<Guid, Dictionary<string, Range>> dictObjOutputs, string ObjSheetName, List<string> colSheetsFound, System.Collections.Generic.HashSet<string> dictCellsFollowed, Dictionary<string, Range> dictUsedByRanges, long WorkSheetMaxCount)
        {
            if (rng == null)
            {
                return;
            }
            string orgWorkbookName = Conversions.ToString(NewLateBinding.LateGet(rng.Worksheet.Parent, null, "Name", new object[0], null, null, null));
            // Both limits come from the workbook's dependency-tree settings. Depth starts at 0 for
            // the object's own range.
            long MaxArrowsCount = _Wb.DependencyTree.MaxArrowsPerCell;
            long MaxArrowsDepth = _Wb.DependencyTree.MaxArrowsDepth;
            if (Depth < MaxArrowsDepth)
            {
                long MaxColumnIndexForChecking = 0;
                long MaxRowIndexToCheck = 0;
                bool GetAllDependents = false;
                // If the range has more than 200 cells, only the first 10 columns and 20 rows from
                // its top-left cell are traced. For example, a 500-cell range starting at B5
                // (column 2, row 5) gives MaxColumn 11 and MaxRow 24. Ranges of 200 cells or fewer
                // are traced in full.
                GetCheckingExtents(rng, rng, 200, 10, 20, ref MaxColumnIndexForChecking, ref MaxRowIndexToCheck);
                List<string> arrowRangesToNotRepeat = new List<string>();
                // Show arrows for each non-empty cell to another worksheet
                foreach (Microsoft.Office.Interop.Excel.Range cellRng in rng)
                {
                    // Cells are enumerated row by row, so once a row passes the limit, no later
                    // cell can be inside it.
                    if (cellRng.Row > MaxRowIndexToCheck)
                    {
                        // Stop checking for data connections if it passes the maximum row index
                        return;
                    }
                    if (cellRng.Column <= MaxColumnIndexForChecking)
                    {
                        string cellAddress = Conversions.ToString(cellRng.get_Address(ReferenceStyle: XlReferenceStyle.xlA1));
                        string workSheeName = Conversions.ToString(cellRng.Worksheet.Name);
                        string uniqueCellAddress = "'" + workSheeName + "'!" + cellAddress;
                        if (!dictCellsFollowed.Contains(uniqueCellAddress))
                        {
                            // For a merged cell, only the top-left cell of the merge area is
                            // followed. The other cells of the merge are skipped and never marked
                            // as followed.
                            if (!(Equals(cellRng.MergeCells, true) && (Operators.ConditionalCompareObjectNotEqual(cellAddress, NewLateBinding.LateGet(cellRng.MergeArea[1, 1], null, "Address", new object[0], null, null, null), false))))
                            {
                                // Marked before recursing, so a dependency cycle that leads back
                                // to this cell stops instead of looping.
                                dictCellsFollowed.Add(uniqueCellAddress);

                                // Sheet name and address are joined without quotes, in the same
                                // format as dependantAddress, so that the two can be compared.
                                string oldCellAddress = Conversions.ToString(cellRng.Worksheet.Name + cellAddress);
                                string oldArrowDepArrowAddress = "";
                                // Draws the dependent arrows so that NavigateArrow can walk them.
                                // They are removed again with ShowDependents(true) once the loop
                                // ends.
                                cellRng.ShowDependents();
                                // At most MaxArrowsPerCell arrows are followed from one cell. The
                                // arrow index starts at 1.
                                for (long dependantCounter = 1L, loopTo = MaxArrowsCount; dependantCounter <= loopTo; dependantCounter = checked(dependantCounter + 1L))
                                {
                                    Range dependantArrowRng;
                                    bool errorRaised;
                                    dependantArrowRng = null;
                                    errorRaised = false;
                                    try
                                    {
                                        dependantArrowRng = (Range)cellRng.NavigateArrow(false, 1, dependantCounter);
                                    }
                                    catch
                                    {
                                        // Raised when there are no more dependant arrows to follow
                                        errorRaised = true;
                                    }
                                    if (errorRaised == true)
                                    {
                                        break;
                                    }
                                    object objDependantArrowMergeStatus = dependantArrowRng.MergeCells;
                                    // MergeCells reads DBNull when the range covers a mix of
                                    // merged and unmerged cells. Either way, only the first cell
                                    // is kept.
                                    if (Equals(objDependantArrowMergeStatus, true) | Equals(objDependantArrowMergeStatus, DBNull.Value))
                                    {
                                        // Must be merged if DBNull
                                        dependantArrowRng = (Range)dependantArrowRng.Cells[1, 1];
                                    }
                                    string dependantSheetName = Conversions.ToString(dependantArrowRng.Worksheet.Name);
                                    string dependantAddress = Conversions.ToString(dependantSheetName + dependantArrowRng.get_Address(ReferenceStyle: XlReferenceStyle.xlA1));
                                    // Drop out of loop if have found arrow back to start cell
                                    if (Operators.ConditionalCompareObjectNotEqual(NewLateBinding.LateGet(dependantArrowRng.Worksheet.Parent, null, "Name", new object[0], null, null, null), orgWorkbookName, false) || Operators.CompareString(dependantAddress, oldCellAddress, false) == 0 || Operators.CompareString(dependantAddress, oldArrowDepArrowAddress, false) == 0)
                                    {
                                        break;
                                    }
                                    // Dont check on the same sheet - because other considerations will detect dependant cells on the same sheet
                                    if (Operators.CompareString(dependantSheetName, ObjSheetName, false) != 0)
                                    {
                                        AddRequiredObj(ObjID, dependantSheetName, dict);
                                        AddObjOutput(ObjID, dependantArrowRng, dictObjOutputs);
                                        AddObjUsedByRange(dictUsedByRanges, dependantArrowRng);
                                        if (!colSheetsFound.Contains(dependantSheetName))
                                        {
                                            colSheetsFound.Add(dependantSheetName);
                                            // Once every countable sheet is known to need the
                                            // object, no further arrow can add anything, so
                                            // tracing stops.
                                            if (colSheetsFound.Count == WorkSheetMaxCount)
                                            {
                                                break;
                                            }
                                        }
                                    }


                                    // A microchart cell writes its result somewhere else, so that
                                    // output cell's sheet also counts as needing the object.
                                    if (ChartingCommon.IsMicrochartWithOutput(dependantArrowRng))
                                    {
                                        Range mcOutput = ChartingCommon.GetMicrochartOutput(dependantArrowRng);
                                        if (mcOutput is object)
                                        {
                                            if (Operators.CompareString(mcOutput.Worksheet.Name, ObjSheetName, false) != 0)
                                            {
                                                AddRequiredObj(ObjID, mcOutput.Worksheet.Name, dict);
                                                AddObjOutput(ObjID, mcOutput, dictObjOutputs);
                                                AddObjUsedByRange(dictUsedByRanges, mcOutput);
                                            }
                                        }
                                    }

                                    // Used to detect when have come to the end
                                    oldArrowDepArrowAddress = dependantAddress;
                                    // Check following trees if not seen before
                                    if (!arrowRangesToNotRepeat.Contains(oldArrowDepArrowAddress))
                                    {
                                        // Recursion goes one level deeper each time and is bounded
                                        // by MaxArrowsDepth.
                                        TraceDependentSheets(checked(Depth + 1L), ObjID, dependantArrowRng, dict, dictObjOutputs, ObjSheetName, colSheetsFound, dictCellsFollowed, dictUsedByRanges, WorkSheetMaxCount);
                                        arrowRangesToNotRepeat.Add(oldArrowDepArrowAddress);
                                    }
                                    if (colSheetsFound.Count == WorkSheetMaxCount)
                                    {
                                        break;
                                    }

                                    // When the first lookup-style formula is met among the
                                    // dependents, the check is narrowed to 5 columns and 4 rows
                                    // from the current cell, if the range has more than 20 cells.
                                    // This happens only once per call.
                                    if (GetAllDependents == false)
                                    {
                                        if (Conversions.ToBoolean(Operators.AndObject(!GetAllDependents, dependantArrowRng.HasFormula)))
                                        {
                                            string formulaStr = dependantArrowRng.Formula.ToString();
                                            // Matches the function name followed by "(", ignoring
                                            // case, so "sumif(" does not match inside "sumifs(".
                                            if (_vlookupFormulae.Any(formulaName => StringExtensions.Contains(formulaStr, formulaName + "(", StringComparison.CurrentCultureIgnoreCase)))
                                            {
                                                GetAllDependents = true;
                                                GetCheckingExtents(rng, cellRng, 20, 5, 4, ref MaxColumnIndexForChecking, ref MaxRowIndexToCheck);
                                            }
                                        }
                                    }
                                }
                                // Clears the arrows drawn for this cell, so they don't build up on
                                // the sheet.
                                cellRng.ShowDependents(true);
                                if (colSheetsFound.Count == WorkSheetMaxCount)
                                {
                                    return;
                                }
                            }
                        }
                    }
                }
            }
        }

        private void AddObjUsedByRange(System.Collections.Generic.Dictionary<string, Microsoft.Office.Interop.Excel.Range> oDictRanges, Range rng)
        {
            if (oDictRanges.ContainsKey(rng.Worksheet.Name))
            {
                // Union needs ranges on a single sheet; keying by sheet name guarantees that.
                var newRange = App.Union(rng, oDictRanges[rng.Worksheet.Name]);
                oDictRanges[rng.Worksheet.Name] = newRange;
            }
            else
            {
                oDictRanges.Add(rng.Worksheet.Name, rng);
            }
        }




        /// <summary>
        /// This function is to get all of the Ranges for a sheet, so that when finding cells used by objects as chart data, etc., can
        /// work out if the referenced range is on the same sheet, and then search the excel range for object ranges that intersect with it
        /// </summary>
        /// <param name="sheetObjRangesGetter"></param>
        /// <returns>Dictionary of all EBI object Excel ranges by sheet name</returns>
        private Dictionary<string, Microsoft.Office.Interop.Excel.Range> GetObjRangesBySheet(System.Func<Microsoft.Office.Interop.Excel.Worksheet, TalmeVio.Model.Worksheet, bool, Range> sheetObjRangesGetter)
        {
            System.Collections.Generic.Dictionary<string, Microsoft.Office.Interop.Excel.Range> oDictRanges = new Dictionary<string, Range>();
            foreach (Microsoft.Office.Interop.Excel.Worksheet sheet in OriginalWorkbook.Worksheets)
            {
                // Looks up each Excel sheet's model worksheet by the same name. The value may be
                // null when a sheet has no objects of this kind.
                oDictRanges.Add(sheet.Name, sheetObjRangesGetter.Invoke(sheet, TalmeVioWorkbook.Worksheets[string.Concat(sheet.Name)], true));
            }
            return oDictRanges;
        }

        private void AddObjRequirementsFromCharts<T>(Dictionary<string, List<Guid>> dict, Dictionary<Guid, Dictionary<string, Range>> dictObjToUsedByRange, Func<Microsoft.Office.Interop.Excel.Worksheet, TalmeVio.Model.Worksheet, bool, Range> sheetObjRangesGetter, Func<TalmeVio.Model.Range, T> findObj, Func<string, T> findChartObj) where T : IGuidObject, TalmeVio.Model.IEmbeddedObject
        {
            // Get a dictionary by sheet name of the cell ranges that have an EBI object contained within them
            Dictionary<string, Microsoft.Office.Interop.Excel.Range> ObjectRanges = this.GetObjRangesBySheet(sheetObjRangesGetter);
            foreach (Microsoft.Office.Interop.Excel.Worksheet wsOriginal in OriginalWorkbook.Worksheets)
            {
                // Go through the sheets, and look for chart objects, and then look at their data ranges
                int chartObjCount = Conversions.ToInteger(NewLateBinding.LateGet(wsOriginal.ChartObjects(), null, "Count", new object[0], null, null, null));
                for (int i = 1, loopTo = chartObjCount; i <= loopTo; i = checked(i + 1))
                {
                    Microsoft.Office.Interop.Excel.ChartObject ch = (Microsoft.Office.Interop.Excel.ChartObject)wsOriginal.ChartObjects(i);
                    // For Query Generators and Freestyle Reports, findChartObj always returns
                    // null, so every chart is handled through its series formulas.
                    var ebiObject = findChartObj(ch.Name);
                    if (ebiObject != null)
                    {
                        // What does this chart refer to on the sheet?
                        AddRequiredObj(ebiObject.Guid, wsOriginal.Name, dict);
                    }
                    else
                    {
                        // If not one of ours - likely a normal excel chart - so want to look at where the data for the series is referring to
                        foreach (Microsoft.Office.Interop.Excel.Series serie in (IEnumerable)ch.Chart.SeriesCollection())
                        {
                            string formula = "";
                            try
                            {
                                // Reading Formula can throw for some series. It then stays empty
                                // and the series is ignored.
                                formula = serie.Formula;
                            }
                            catch
                            {
                            }
                            // Formulas can be strings, or refs - so check that it is a range reference
                            if (Strings.Len(formula) > 0)
                            {
                                this.AddObjRequirementsFromSeries(wsOriginal, formula, dict, ObjectRanges, dictObjToUsedByRange, findObj);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks each range reference of a chart series formula (=SERIES(name, categories, values, order)) against
        /// the objects' cells, recording the objects that the chart on <paramref name="wsChart"/> reads.
        /// </summary>
        private void AddObjRequirementsFromSeries<T>(Microsoft.Office.Interop.Excel.Worksheet wsChart, string formula, Dictionary<string, List<Guid>> dict, Dictionary<string, Range> ObjectRanges, Dictionary<Guid, Dictionary<string, Range>> dictObjToUsedByRange, Func<TalmeVio.Model.Range, T> findObj) where T : IGuidObject, TalmeVio.Model.IEmbeddedObject
        {
            int open = formula.IndexOf('('), close = formula.LastIndexOf(')');
            if (open < 0 || close <= open)
                return;
            foreach (string arg in formula.Substring(open + 1, close - open - 1).Split(','))
            {
                Range rng = null;
                try
                {
                    // Names, numbers and arrays of constants are no references and give no range.
                    rng = wsChart.Evaluate(arg.Trim()) as Range;
                }
                catch
                {
                }
                if (rng == null)
                    continue;
                ObjectRanges.TryGetValue(rng.Worksheet.Name, out Range objsOnSheet);
                CheckForObjRange(wsChart, rng, dict, objsOnSheet, dictObjToUsedByRange, findObj);
            }
        }

        private void AddObjRequirementsFromTalmeVioObjects<T>(Dictionary<string, List<Guid>> dict, Dictionary<Guid, Dictionary<string, Range>> dictObjToUsedByRange, Func<Microsoft.Office.Interop.Excel.Worksheet, TalmeVio.Model.Worksheet, bool, Range> sheetObjRangesGetter, Func<TalmeVio.Model.Range, T> findObj) where T : IGuidObject, TalmeVio.Model.IEmbeddedObject
        {
            // This checks computed object ranges against possible other EBI objects (e.g. e.g. grid that feeds a table, or a dropdown that picks an option from another grid)
            // Not only is it checking whether being referred to by an Excel formula, but also what is referred to within the EBI object - e.g. a table that contains some grids for certain dimensions etc. has uses for the grid
            // Note that T here is in an overall sense an embedded object - i.e. it may be a canvas item in a freestyle report, or a grid/tbale/qg in a sheet, but must have data ranges to even be considered
            Dictionary<string, Microsoft.Office.Interop.Excel.Range> ObjectRanges = this.GetObjRangesBySheet(sheetObjRangesGetter);
            foreach (TalmeVio.Excel.Model.Worksheet oModelWorksheet in this.TalmeVioWorkbook.Worksheets)
            {
                foreach (IDataSourcedObject oDataObject in oModelWorksheet.DataSourcedObjects)
                {
                    // Check for Cell ranges for this object that are feeding out data into cells - this is where it might feed a dependent table, for instance
                    if (oDataObject.DataSourceType == TalmeVio.Model.DataSourceTypes.Range)
                    {
                        TalmeVio.Excel.Model.Range oCellRange = TalmeVio.Excel.Model.Range.Convert(oDataObject.DataRange);
                        // Only data ranges on a different sheet from the owning object are
                        // checked. Same-sheet links are found through the cell arrows.
                        if (oCellRange is object && oCellRange.IsValid && Operators.CompareString(oModelWorksheet.Name, oCellRange.Worksheet.Name, false) != 0)
                        {
                            CheckForObjRange(oModelWorksheet.ExcelWorksheet, oCellRange.ExcelRange, dict, ObjectRanges[oCellRange.Worksheet.Name], dictObjToUsedByRange, findObj);
                        }
                    }
                }
            }
        }

        private void AddObjRequirementsFromViewports<T>(Dictionary<string, List<Guid>> dict, Dictionary<Guid, Dictionary<string, Range>> dictObjToUsedByRange, Func<Microsoft.Office.Interop.Excel.Worksheet, TalmeVio.Model.Worksheet, bool, Range> sheetObjRangesGetter, Func<TalmeVio.Model.Range, T> findObj) where T : IGuidObject, TalmeVio.Model.IEmbeddedObject
        {
            // Very similar to previous function - only this time it is checking the viewports for ranges to see if they contain an embedded object with a datarange somewhere within them.
            // Viewports aren't stored by their embedded objects - so have to do the checking the other way around in this case.
            Dictionary<string, Microsoft.Office.Interop.Excel.Range> ObjectRanges = this.GetObjRangesBySheet(sheetObjRangesGetter);
            foreach (KeyValuePair<string, List<TalmeVio.Excel.Model.Range>> k in _ViewportRanges)
            {
                TalmeVio.Excel.Model.Worksheet oModelWorksheet = (TalmeVio.Excel.Model.Worksheet)TalmeVioWorkbook.Worksheets[k.Key];
                foreach (TalmeVio.Excel.Model.Range oVPRange in k.Value)
                {
                    // As with data-sourced objects, only viewport ranges on a different sheet than
                    // the key sheet are checked.
                    if (Operators.CompareString(oModelWorksheet.Name, oVPRange.Worksheet.Name, false) != 0)
                        CheckForObjRange(oModelWorksheet.ExcelWorksheet, oVPRange.ExcelRange, dict, ObjectRanges[oVPRange.Worksheet.Name], dictObjToUsedByRange, findObj);
                }
            }
        }

        private void CheckForObjRange<T>(Microsoft.Office.Interop.Excel.Worksheet RequirementSheet, Microsoft.Office.Interop.Excel.Range rng, Dictionary<string, List<Guid>> dict, Microsoft.Office.Interop.Excel.Range rngObjsOnSheet, Dictionary<Guid, Dictionary<string, Range>> dictObjToUsedByRange, Func<TalmeVio.Model.Range, T> findObj) where T : IGuidObject, TalmeVio.Model.IEmbeddedObject
        {
            Guid ObjGuid = System.Guid.Empty;
            Microsoft.Office.Interop.Excel.Range objectRange = null;
            // rngObjsOnSheet is the Range of the ranges of the cells that reference EBI objects - it is unioned, so contains the cells that have EBI formulas on the sheet that is being looked at.
            if (rngObjsOnSheet is object)
            {
                // This is checking to see if there are any references to cells that contain EBI object information on the sheet - e.g. do any embedded objects reference a table or grid directly
                objectRange = null;
                try
                {
                    // Intersect returns null when the ranges don't overlap. The catch covers the
                    // case where it throws, for example when the ranges are on different sheets.
                    objectRange = App.Intersect(rng, rngObjsOnSheet);
                }
                catch
                {
                }
                if (objectRange is object)
                {
                    foreach (Range objCellOnSheet in objectRange)
                    {
                        // Excel rows and columns are one-based; the model's Cells indexer is given
                        // each value minus one.
                        var ebiObject = findObj(TalmeVioWorkbook.Worksheets[objCellOnSheet.Worksheet.Name].Cells[objCellOnSheet.Row - 1, objCellOnSheet.Column - 1]);
                        if (ebiObject != null)
                        {
                            {
                                // The requirement is recorded against the sheet that refers to the
                                // range, not the sheet that holds the object.
                                AddRequiredObj(ebiObject.Guid, RequirementSheet.Name, dict);
                            }
                        }
                    }
                }
                objectRange = null;
                // Checks to see if there are any precedents of a formula that is on the sheet with an object on it - means it may need to have it calculated, in some cases
                try
                {
                    // Precedents throws when the range has no precedents. objectRange then stays
                    // null.
                    objectRange = App.Intersect(rng.Precedents, rngObjsOnSheet);
                }
                catch
                {
                }
                if (objectRange is object)
                {
                    foreach (Range objCellOnSheet in objectRange)
                    {
                        // If the Precedents include an EBI object (e.g. a table that is referred to as =Table1!CF) then the sheet should be included.
                        var ebiObject = findObj(TalmeVioWorkbook.Worksheets[objCellOnSheet.Worksheet.Name].Cells[objCellOnSheet.Row - 1, objCellOnSheet.Column - 1]);
                        if (ebiObject != null)
                        {
                            {
                                AddRequiredObj(ebiObject.Guid, RequirementSheet.Name, dict);
                            }
                        }
                    }
                }
            }

            // This section is to check to see whether the specific embedded object is secondarily feeding something else on the same sheet -
            // e.g. a grid (A1) is feeding another grid (which has a freestyle report linked to it) (A2) which has another grid (Country level) (A3) that is feeding a table on the same sheet (C8:D8)
            // If this dependency chain exists, then the sheet would appear twice, and the grid A1 needs to be included on the sheet as a requirement even though it isn't seemingly directly feeding anything
            foreach (KeyValuePair<Guid, Dictionary<string, Range>> kTblMain in dictObjToUsedByRange)
            {
                ObjGuid = kTblMain.Key;
                Dictionary<string, Microsoft.Office.Interop.Excel.Range> datarngs = kTblMain.Value;
                if (datarngs.ContainsKey(rng.Worksheet.Name))
                {
                    try
                    {
                        objectRange = App.Intersect(rng, datarngs[rng.Worksheet.Name]);
                    }
                    catch
                    {
                    }
                    if (objectRange is object)
                    {
                        AddRequiredObj(ObjGuid, RequirementSheet.Name, dict);
                    }
                }
            }
        }

        /// <summary>
        /// Adds rng to the object's output ranges for rng's sheet, unioning with any range already
        /// stored for that sheet.
        /// </summary>
        private void AddObjOutput(Guid ObjID, Microsoft.Office.Interop.Excel.Range rng, Dictionary<Guid, Dictionary<string, Range>> dictObjOutputs)
        {
            Dictionary<string, Range> st;
            if (dictObjOutputs.ContainsKey(ObjID))
            {
                st = dictObjOutputs[ObjID];
            }
            else
            {
                // Make sure a query generator object exists for the grid if not
                st = new Dictionary<string, Range>();
                dictObjOutputs.Add(ObjID, st);
            }
            if (st.ContainsKey(rng.Worksheet.Name))
            {
                // If it exists - extend any range there
                Microsoft.Office.Interop.Excel.Range rTmp = st[rng.Worksheet.Name];
                rTmp = App.Union(rTmp, rng);
                st[rng.Worksheet.Name] = rTmp;
            }
            else
            {
                // If it doesn't, then add the range
                st.Add(rng.Worksheet.Name, rng);
            }
        }

        /// <summary>
        /// Records ObjID as required by WorksheetName. The sheet entry is created on first use, and
        /// each Guid is listed at most once per sheet.
        /// </summary>
        internal static void AddRequiredObj(Guid ObjID, string WorksheetName, Dictionary<string, List<Guid>> dict)
        {
            List<Guid> l;
            if (dict.ContainsKey(WorksheetName))
            {
                l = dict[WorksheetName];
            }
            else
            {
                l = new List<Guid>();
                dict.Add(WorksheetName, l);
            }
            if (!l.Contains(ObjID))
                l.Add(ObjID);
        }

        /// <summary>
        /// Makes every hidden or very hidden sheet visible. Only the sheets changed here are
        /// returned, with their original visibility, for ReHideAllSheets to restore.
        /// </summary>
        private Dictionary<string, Microsoft.Office.Interop.Excel.XlSheetVisibility> UnHideAllSheets()
        {
            Dictionary<string, Microsoft.Office.Interop.Excel.XlSheetVisibility> oSheetVis = new Dictionary<string, Microsoft.Office.Interop.Excel.XlSheetVisibility>();
            foreach (Microsoft.Office.Interop.Excel.Worksheet wsTmp in OriginalWorkbook.Worksheets)
            {
                if (wsTmp.Visible != XlSheetVisibility.xlSheetVisible)
                {
                    oSheetVis.Add(wsTmp.Name, wsTmp.Visible);
                    wsTmp.Visible = XlSheetVisibility.xlSheetVisible;
                }
            }
            return oSheetVis;
        }

        private void ReHideAllSheets(Dictionary<string, Microsoft.Office.Interop.Excel.XlSheetVisibility> d)
        {
            foreach (var k in d)
            {
                try
                {
                    // If setting Visible throws, it is tried once more. If that second attempt
                    // also throws, the exception propagates.
                    NewLateBinding.LateSetComplex(OriginalWorkbook.Worksheets[k.Key], null, "Visible", new object[] { k.Value }, null, null, false, true);
                }
                catch (Exception)
                {
                    NewLateBinding.LateSetComplex(OriginalWorkbook.Worksheets[k.Key], null, "Visible", new object[] { k.Value }, null, null, false, true);
                }
            }

        }


    }
}
