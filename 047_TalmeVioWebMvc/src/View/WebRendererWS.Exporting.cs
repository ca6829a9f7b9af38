/*
 * Gets the book's workbook ready for export and puts it back afterwards. PrepareForExport finds or
 * creates a very hidden definitions sheet and either writes the serialised book into it or clears
 * it. It then rewrites matching formulas, either renaming the function prefix or turning them into
 * plain values, and returns the original formulas as ReplacedFormula records that
 * FixReplacedFormulae later writes back. The Fix*ForExcelExport methods push executed grids,
 * executed tables, hyperlink targets and override formats into the workbook; grid and table
 * formatting switches Book.FormattingType to Workbook and resets it to Html in a finally block.
 * ReplaceChartNames and RestoreChartNames are a pair, and the list returned by the first must be
 * handed to the second.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SpreadsheetGear;
using SpreadsheetGear.Shapes;
using TalmeVio.Collections;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.View;
using TalmeVio.Web.Core;
using TalmeVio.Web.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.SpreadsheetFunctions;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View.GridSerialising;
using Range = TalmeVio.Model.Range;
using TalmeVio.SpreadsheetFunctions.Client;
using Pager = TalmeVio.Web.Mvc.Model.Pager;

namespace TalmeVio.Web.Mvc.View
{
    public partial class WebRendererWS : IRendererWS
    {
        #region Exporting

        /// <summary>
        /// For each shape on each web sheet, looks up the chart of the same name, or else the first
        /// chart whose name ends with the shape's name. A matching shape is renamed to that chart's
        /// OriginalName, and the shape with its previous name is recorded so RestoreChartNames can
        /// undo the rename.
        /// </summary>
        private List<Tuple<IShape, string>> ReplaceChartNames()
        {
            List<Tuple<IShape, string>> replacedCharts = new();
            foreach (WebSheet sheet in Book.WebSheets)
            {
                foreach (IShape shp in sheet.Worksheet.Shapes)
                {
                    // The indexer gives null when no chart has this exact name, which is what
                    // sends the lookup on to the suffix match below.
                    WebChart c = sheet.Charts[shp.Name];
                    if (c == null)
                    {
                        //we may have found the temp image, which will have been prefixed with something
                        c = sheet.Charts.FirstOrDefault(c => c.Name.EndsWith(shp.Name));
                    }
                    if (c != null)
                    {
                        //this is a chart or its temp image
                        string tempName = shp.Name;
                        shp.Name = c.OriginalName;
                        // Item1 is the renamed shape and Item2 the name it had before, the pair
                        // that RestoreChartNames reads.
                        replacedCharts.Add(Tuple.Create(shp, tempName));
                    }
                }
            }
            return replacedCharts;
        }

        /// <summary>
        /// Puts back every name recorded by ReplaceChartNames. Shapes that were not matched were
        /// never renamed, so they are not touched here.
        /// </summary>
        private void RestoreChartNames(List<Tuple<IShape, string>> replacedCharts)
        {
            foreach (var rc in replacedCharts)
            {
                rc.Item1.Name = rc.Item2;
            }
        }

        private void TidyupCornerImages(out List<IShape> oImages)
        {
            foreach (var sheet in Book.Worksheets)
            {
                //a Workbook may contain fewer sheets than our Book, because workbooks only contain valid, usable sheets
                //Book.Worksheets can contain sheet objects pointing at physically absent sheets
                IWorksheet wsh = Book.Workbook.Worksheets[sheet.Name];
                if (wsh != null)
                {
                    foreach (IShape ish in wsh.Shapes)
                    {
                        if (ish.Name.StartsWith("@XL3CORNER"))
                        {
                            // Flooring before the nudge gives a fixed offset: a Left of 12.7 on a
                            // name ending in "R" becomes 12, then 12.4.
                            ish.Top = Math.Floor(ish.Top);  //ensure nice round numbers
                            ish.Left = Math.Floor(ish.Left);

                            if (ish.Name.EndsWith("R"))
                            {
                                ish.Left += 0.4;
                            }
                            if (ish.Name.EndsWith("L"))
                            {
                                ish.Left -= 0.4;
                            }
                            // After the "Fixed" prefix the name no longer starts with
                            // "@XL3CORNER", so a second call skips shapes it has already moved.
                            ish.Name = "Fixed" + ish.Name;
                        }
                    }
                }
            }
            // The out list is always set to null here, so callers get no list of images back.
            oImages = null; //in .Net we can just leave things to size appropriately
        }

        /// <summary>
        /// Makes the content of the workbook consitent with the CellInfos held in the book.
        /// (non-cell based spreadsheet functions).
        /// </summary>
        protected void FormatBookFromCellInfo()
        {
            // Walks every sheet of the book and copies each cell's OverrideFormat into the
            // workbook cell. Cells with no override are left unformatted here.
            foreach (var sheet in Book.Worksheets)
            {
                //because of the way pagers are handled, some webSheets will physically have no
                //corresponding IWorksheets
                if (Book.Workbook.Worksheets[sheet.Name] == null)
                {
                    continue;
                }
                foreach (var ci in sheet.CellGrid)
                {
                    WebCellInfo wc = (WebCellInfo)ci.Value;
                    // The null-conditional skips grid entries that hold no cell info, as well as
                    // cell infos with no override format.
                    if (wc?.OverrideFormat != null)
                    {
                        // The key's Y is used as the row and X as the column.
                        CellFormat.Apply(wc.OverrideFormat, sheet.Cells[ci.Key.Y, ci.Key.X]);
                    }
                }
            }
        }

        //for XL3Links that are linked, set the hyperlink address (or sub-address) to the link target.
        protected void FixXL3LinksForExcelExport(bool forPrinting, bool FormulaeActive)
        {
            //if using formulae, don't need to do anything here
            if (FormulaeActive)
            {
                // With formulas active the links keep their formulas, so their hyperlinks are left
                // as they are.
                return;
            }

            foreach (var sheet in Book.Worksheets)
            {
                //because of the way pagers are handled, some webSheets will physically have no
                //corresponding IWorksheets
                if (Book.Workbook.Worksheets[sheet.Name] == null)
                {
                    continue;
                }
                // Partial match on formula text finds each cell whose formula contains "xl3link"
                // anywhere, searching by rows.
                foreach (Range link in sheet.Cells.FindAll("xl3link", null, TalmeVio.Model.FindLookIn.Formulas, TalmeVio.Model.LookAt.Part, TalmeVio.Model.SearchOrder.ByRows))
                {
                    // Only the first hyperlink of a cell is rewritten, and a cell with no
                    // hyperlink is left alone.
                    if (link.Hyperlinks.Count > 0)
                    {
                        WebCellInfo? XL3Link = sheet.CellGrid.TryGetValue(link.Location, out var ci) ? ci as WebCellInfo : null;
                        // All three must hold: the cell has a cell info, its content type has the
                        // XL3Link bit set (other bits may be set too), and the function runtime
                        // has a link for this sheet, column and row.
                        if (XL3Link != null && (XL3Link.CellContentType & WebCellInfo.CellContentTypes.XL3Link) == WebCellInfo.CellContentTypes.XL3Link && Book.FuncRuntime.TryGetLink(sheet.Name, link.Column, link.Row, out var linkInfo))
                        {
                            if (linkInfo.LinkTo.IsInternetAddress())
                            {
                                if (!linkInfo.LinkTo.Contains("://"))
                                {
                                    link.Hyperlinks[0].Address = @"http://" + linkInfo.LinkTo;
                                }
                                else
                                {
                                    link.Hyperlinks[0].Address = linkInfo.LinkTo;
                                }
                            }
                            else
                            {
                                // A target that is not an internet address is treated as a place
                                // inside the workbook, so it goes into SubAddress and Address is
                                // left unchanged.
                                link.Hyperlinks[0].SubAddress = linkInfo.LinkTo;
                            }
                        }
                    }
                }
            }
        }

        //Export the WebGrids
        protected void FixGridsForExcelExport(bool forPrinting, bool GridsActive)
        {
            // Grids that have not been executed have no output to format, so they are skipped.
            foreach (WebSheet sheet in Book.WebSheets)
            {
                foreach (Grid grd in sheet.Grids)
                {
                    if (grd.HasBeenExecuted)
                    {
                        FormatGridInWorkbook(sheet, grd);
                    }
                }
            }
        }

        /// <summary>
        /// Formats one grid into the workbook: filters first, then axis labels, then the grid's
        /// format areas.
        /// </summary>
        private void FormatGridInWorkbook(WebSheet ws, Grid wg)
        {
            try
            {
                Book.FormattingType = WebBook.FormattingTypes.Workbook;
                // A serialiser built with RefreshMode.None does the formatting, not a refresh of
                // the grid's data.
                GridSerialiser gser = CreateGridSerialiser(ws, wg, Grid.RefreshMode.None);
                gser.InsertFilters(null);
                gser.InsertAxisLabels();
                gser.FormatGridAreas(wg.FormatInfo, null);
            }
            finally
            {
                // Restoring Html in finally means a failure part way through never leaves the book
                // formatting into the workbook.
                Book.FormattingType = WebBook.FormattingTypes.Html;
            }
        }

        /// <summary>
        /// Every executed table on every web sheet is formatted into the workbook; tables not yet
        /// executed are skipped.
        /// </summary>
        protected void FixTablesForExcelExport(bool forPrinting, bool TablesActive)
        {
            //Export the Webtables
            foreach (WebSheet sheet in Book.WebSheets)
            {
                foreach (Table tbl in sheet.Tables)
                {
                    if (tbl.HasBeenExecuted)
                    {
                        FormatTableInWorkbook(sheet, tbl);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same FormattingType switch as FormatGridInWorkbook, and Html is restored even
        /// when FormatTable throws.
        /// </summary>
        private void FormatTableInWorkbook(WebSheet ws, Table tbl)
        {
            try
            {
                Book.FormattingType = WebBook.FormattingTypes.Workbook;
                GetTableSerialiser(tbl).FormatTable();
            }
            finally
            {
                Book.FormattingType = WebBook.FormattingTypes.Html;
            }
        }

        /// <summary>
        /// Returns the definitions sheet, creating it only when no sheet with that name exists, so
        /// calling this more than once reuses one sheet.
        /// </summary>
        protected IWorksheet CheckHiddenSheet()
        {
            // The active sheet is saved before the lookup so it can be selected again after a new
            // sheet is added.
            IWorksheet ActiveSheet = Book.Workbook.ActiveWorksheet;

            IWorksheet? XL3Sheet = Book.Workbook.Worksheets["@@TALMEVIODEFS@@"];
            if (XL3Sheet == null)
            {
                XL3Sheet = Book.Workbook.Worksheets.Add();  //put the definition data on a hidden sheet
                XL3Sheet.Name = "@@TALMEVIODEFS@@";
                // VeryHidden keeps the sheet out of the list of sheets a user can unhide from
                // within Excel.
                XL3Sheet.Visible = SpreadsheetGear.SheetVisibility.VeryHidden;
            }

            ActiveSheet.Select();  //restore active sheet

            return XL3Sheet;
        }

        public void PrepareForExport(bool XL3ObjectsActive)
        {
            // Keeps formulas rather than converting them to values and throws away the list of
            // replaced formulas, so nothing is available to restore them later.
            PrepareForExport(XL3ObjectsActive, false, out _);
        }

        /// <summary>
        /// There are three modes. With objects active, the book XML is written only when the book
        /// has TalmeVio content, and "_xll.xl3" calls are renamed. Without objects, the XML columns
        /// are cleared and formulas become values: every formula when convertFormulasToValues is
        /// set, otherwise only those containing "xl3". The out list holds the original formulas for
        /// FixReplacedFormulae.
        /// </summary>
        protected void PrepareForExport(bool XL3ObjectsActive, bool convertFormulasToValues, out List<ReplacedFormula> Formulae)
        {
            IWorksheet XL3Sheet = CheckHiddenSheet();

            //serialise the WebBook object to XML
            if (XL3ObjectsActive)
            {
                if (Book.HasTalmeVioContent)
                {
                    WriteBookXml(XL3Sheet);
                }
            }
            else
            {
                ClearBookXml(XL3Sheet);
            }

            //Replace formulae that have been inserted by formatting grids/tables - settings will get reset in AfterExportOrPrint
            if (XL3ObjectsActive)
            {
                Formulae = ReplaceFunctions("_xll.xl3", FormulaReplacer);
            }
            else
            {
                if (convertFormulasToValues)
                {
                    // Each formula starts with "=", so this prefix matches every formula cell on
                    // every sheet.
                    Formulae = ReplaceFunctions("=", ValueReplacer);
                }
                else
                {
                    //if no TalmeVio functions active and no existing XL3 output, just replace everything with
                    //plain text/values
                    Formulae = ReplaceFunctions("xl3", ValueReplacer);
                }
            }
        }

        /// <summary>
        /// Replaces a cell's formula with its current result. Text is written with a leading
        /// apostrophe so that a result such as "=1" or "007" stays literal text and is not parsed
        /// again.
        /// </summary>
        private void ValueReplacer(IRange cell)
        {
            if (cell.ValueType == SpreadsheetGear.ValueType.Text)
            {
                cell.Formula = "'" + (string)cell.Value;
            }
            else
            {
                // Assigning the value back to itself drops the formula and keeps the computed
                // number, boolean or error.
                cell.Value = cell.Value;
            }
        }

        private void FormulaReplacer(IRange cell)
        {
            // The dot is escaped and the match ignores case, so "=_xll.xl3Grid(A1)" becomes
            // "=XL3Grid(A1)" and text such as "_xllx xl3" is left alone.
            cell.Formula = Regex.Replace(cell.Formula, @"_xll\.xl3", "XL3", RegexOptions.IgnoreCase);
        }

        private void ClearBookXml(IWorksheet XL3Sheet)
        {
            // Columns 0 and 3 are the two columns that WriteBookXml fills, so both copies are
            // removed.
            XL3Sheet.Cells[0, 0].EntireColumn.Clear();
            XL3Sheet.Cells[0, 3].EntireColumn.Clear();
        }

        private void WriteBookXml(IWorksheet XL3Sheet)
        {
            // Clearing first ensures that no rows from a longer earlier XML are left below the new
            // one.
            ClearBookXml(XL3Sheet);

            string bookXml;
            try
            {
                // When the setting is on, connections are unmapped only while the XML is produced,
                // and the finally block maps them back even if serialising fails.
                if (AppSettings.UnmapConnectionsOnExport)
                {
                    UnMapConnections();
                    UpdateConnections();
                }

                //We have to write the workbook with no Guids set for pagers, otherwise the pagers will get skipped on Excel export
                var PagerReportGuids = Book.Worksheets
                    .SelectMany(ws => ws.Pagers, (ws, p) => new { ws, p })
                    .Where(a => a.p.IgnorePagerOnRenderType.HasFlag(Pager.PagerRenderTypes.ExcelFixed))
                    .Select(a => new { Pager = a.p, Guid = a.p.ReportGuid })
                    .ToArray();

                PagerReportGuids.ForEach(pair => pair.Pager.ReportGuid = Guid.Empty);
                // Book.Xml is read inside the BeginPersisting scope, and the scope is disposed as
                // soon as the XML has been read.
                using (Xml.Serialization.SerialisableObject.BeginPersisting())
                {
                    bookXml = Book.Xml;
                }
                PagerReportGuids.ForEach(pair => pair.Pager.ReportGuid = pair.Guid);
            }
            finally
            {
                if (AppSettings.UnmapConnectionsOnExport)
                {
                    MapConnections();
                    UpdateConnections();
                }
            }

            // The same XML is written twice, into column 0 and column 3, both starting at row 0.
            WriteXmlColumn(XL3Sheet, bookXml, 0, 0);
            WriteXmlColumn(XL3Sheet, bookXml, 0, 3);
        }

        /// <summary>
        /// Splits the string into pieces of at most ChunkSize characters, one per row going down
        /// from the given cell. Each piece has a leading apostrophe so it is stored as text. A
        /// length of 25 with a ChunkSize of 10 fills three rows with 10, 10 and 5 characters.
        /// </summary>
        private void WriteXmlColumn(IWorksheet XL3Sheet, string XmlString, int row, int column)
        {
            int XmlLen = XmlString.Length;
            int SubStr = 0;

            while (SubStr < XmlLen)
            {
                int SubLen = Math.Min(XmlLen - SubStr, ChunkSize);

                XL3Sheet.Cells[row, column].Value = @"'" + XmlString.Substring(SubStr, SubLen);
                SubStr += ChunkSize;
                row++;
            }

            // An empty cell right after the last piece marks where the XML ends; for an empty
            // string only this cell is set.
            XL3Sheet.Cells[row, column].Value = "";
        }

        /// <summary>
        /// Works in two passes on each sheet. First, Find collects every cell whose formula
        /// contains the prefix, ignoring case, until the search wraps back to the first hit or
        /// finds nothing. Second, each collected formula cell is recorded and passed to Replacer,
        /// unless every occurrence of the prefix in it is the start of "XL3GridPlaceHolder". The
        /// list returned is never null.
        /// </summary>
        protected List<ReplacedFormula>? ReplaceFunctions(string Prefix, Action<IRange> Replacer)
        {
            List<ReplacedFormula> Formulae = new List<ReplacedFormula>();

            foreach (IWorksheet? wSheet in Book.Workbook.Worksheets)
            {
                IRange? firstCell = null;
                IRange? currentCell = null;
                List<string> handledCells = new List<string>();
                List<string> emptyCells = new List<string>();
                List<IRange> cellsToProcessLater = new();

                currentCell = wSheet.Cells.Find(Prefix, currentCell, SpreadsheetGear.FindLookIn.Formulas, SpreadsheetGear.LookAt.Part, SpreadsheetGear.SearchOrder.ByRows, SpreadsheetGear.SearchDirection.Next, false);
                // Find wraps around the sheet, so the loop stops when the search comes back to the
                // address of the first cell found.
                while (currentCell != null && (firstCell == null || currentCell.Address != firstCell.Address) &&
                    !handledCells.Contains(currentCell.Address) && !emptyCells.Contains(currentCell.Address))
                {
                    //We remember all found cells for further processing
                    if (!cellsToProcessLater.Contains(currentCell))
                    {
                        cellsToProcessLater.Add(currentCell);
                    }
                    if (firstCell == null)
                    {
                        firstCell = currentCell;
                    }

                    currentCell = wSheet.Cells.Find(Prefix, currentCell, SpreadsheetGear.FindLookIn.Formulas, SpreadsheetGear.LookAt.Part, SpreadsheetGear.SearchOrder.ByRows, SpreadsheetGear.SearchDirection.Next, false);
                }

                foreach (IRange cell in cellsToProcessLater)
                {
                    if (cell.HasFormula)
                    {
                        //make sure XL3 isn't part of the string, which could be true for a grid template/title being in the same cell
                        bool NeedsReplacing = true;
                        int StartIndex = 0;
                        // Scans each occurrence of the prefix, ignoring case. One that is not
                        // where the next "XL3GridPlaceHolder" starts is enough to stop the scan.
                        int XL3Pos = cell.Formula.IndexOf(Prefix, StartIndex, StringComparison.InvariantCultureIgnoreCase);
                        while (XL3Pos != -1)
                        {
                            if (cell.Formula.IndexOf("XL3GridPlaceHolder", StartIndex, StringComparison.InvariantCultureIgnoreCase) != XL3Pos)
                            {
                                NeedsReplacing = false; //found one that isn't part of a grid/table
                                break;
                            }
                            StartIndex = XL3Pos + 1;
                            XL3Pos = cell.Formula.IndexOf(Prefix, StartIndex, StringComparison.InvariantCultureIgnoreCase);
                        }

                        if (NeedsReplacing)
                        {
                            handledCells.Add(cell.Address);
                        }
                        else
                        {
                            // The original formula is recorded before Replacer changes it, with
                            // the runtime's list separator, so FixReplacedFormulae can write it
                            // back.
                            Formulae.Add(new ReplacedFormula(cell, Book.FuncRuntime.ListSeparator));
                            if (cell.MergeArea.CellCount > 1)
                            {
                                try
                                {
                                    var ma = cell.MergeArea;
                                    // Unmerging lets the formula cell be rewritten, and merging
                                    // again keeps the region and the value it shows.
                                    ma.UnMerge(); //merges get lost anyway, so unmerge and remerge so the region/value is maintained.
                                    Replacer(cell);
                                    ma.Merge();
                                }
                                catch (InvalidOperationException)
                                {
                                    // If the unmerge route throws InvalidOperationException, the
                                    // cell is replaced directly, and any error from that attempt
                                    // is swallowed.
                                    try
                                    {
                                        Replacer(cell);
                                    }
                                    catch
                                    {
                                        // ignored
                                    }
                                }
                            }
                            else
                            {
                                if (cell.HasArray)
                                {
                                    // A multi-cell array is turned into values as one block and
                                    // Replacer is not called for it, even when Replacer is
                                    // FormulaReplacer.
                                    if (cell.CurrentArray.RowCount > 1 || cell.CurrentArray.ColumnCount > 1)
                                    {
                                        object v = cell.CurrentArray.Value;
                                        cell.CurrentArray.Value = v;
                                        continue;
                                    }
                                }
                                Replacer(cell);
                            }
                        }
                    }
                    else
                    {
                        // Collected cells without a formula are listed separately and are neither
                        // recorded nor changed.
                        emptyCells.Add(cell.Address);
                    }
                }
            }
            return Formulae;
        }

        /// <summary>
        /// Writes recorded formulas back into the workbook, using the sheet name and cell address
        /// stored in each record. A null list does nothing.
        /// </summary>
        protected void FixReplacedFormulae(List<ReplacedFormula>? formulae)
        {
            if (formulae != null)
            {
                HashSet<string> FormulaeDone = new HashSet<string>();   //stop duplicates being replaced
                foreach (ReplacedFormula f in formulae)
                {
                    try
                    {
                        // The key joins sheet and address, so if a cell was recorded more than
                        // once only its first record is applied.
                        var key = f.Worksheet + "!" + f.CellAddress;
                        if (FormulaeDone.Contains(key))
                        {
                            continue;
                        }
                        FormulaeDone.Add(key);
                        //a text number format would stop the formula being applied, so use General while setting it
                        var exportRange = Book.Workbook.Worksheets[f.Worksheet].Cells[f.CellAddress];

                        // A cell formatted as text "@" would keep the formula as a string, so the
                        // format is set to General while the formula goes in and then put back.
                        bool tmpFormat = exportRange.NumberFormat == "@";
                        if (tmpFormat)
                        {
                            exportRange.NumberFormat = "General";
                        }

                        if (f.IsArray)
                        {
                            try
                            {
                                // Array formulas are restored as arrays first. If that throws
                                // InvalidOperationException, a plain formula is tried, and a
                                // failure of that attempt is ignored.
                                exportRange.FormulaArray = f.Formula;
                            }
                            catch (InvalidOperationException)
                            {
                                try
                                {
                                    exportRange.Formula = f.Formula;
                                }
                                catch
                                {
                                    // ignored
                                }
                            }
                        }
                        else
                        {
                            exportRange.Formula = f.Formula;
                        }

                        if (tmpFormat)
                        {
                            exportRange.NumberFormat = "@";
                        }
                    }
                    catch (ArgumentException)
                    {
                        //might not be allowed to edit all worksheets, but throwing an exception for some is
                        //a bit harsh on the user!
                    }
                }
            }
        }

        #endregion

        #region Grid & Table Refresh and Render

        protected void ClearGrid(WebSheet sheet, Grid grd)
        {
            // A grid is left untouched when its recorded refresh mode is Export or Template. A
            // grid with no recorded mode, or with any other mode, is cleared.
            if (Book.GridRefreshModes.TryGetValue(grd, out var refreshMode) && (
                    refreshMode == Grid.RefreshMode.Export ||
                    refreshMode == Grid.RefreshMode.Template
                ))
            {
            }
            else
            {
                CreateGridSerialiser(sheet, grd, Grid.RefreshMode.None).ClearGrid(false);
            }
        }
        public List<Grid> GridsOnOtherSheetsToScript { get; set; }

        /// <summary>
        /// Virtual so that a subclass can supply its own serialiser; both FormatGridInWorkbook and
        /// ClearGrid get theirs here.
        /// </summary>
        protected virtual GridSerialiser CreateGridSerialiser(WebSheet sheet, Grid grd, Grid.RefreshMode refreshMode)
        {
            return new WebGridSerialiser(DataEngine, Book, sheet, grd, refreshMode);
        }

        #endregion

        #region Rendering

        public void PrepareReport(bool PrepareAllSheets)
        {
            HashSet<string> WSToRender;
            // Collects the name of every sheet in the book, or only the active sheet's name. The
            // HashSet keeps a name only once even if it appears twice.
            if (PrepareAllSheets)
            {
                WSToRender = new HashSet<string>();
                foreach (Worksheet sheet in Book.Worksheets)
                {
                    WSToRender.Add(sheet.Name);
                }
            }
            else
            {
                WSToRender = new HashSet<string>() { Book.ActiveWorksheet.Name };
            }

            PrepareReport(WSToRender);
        }

        public void PrepareReport(string worksheet)
        {
            // Wraps the single sheet name in a set and hands it to the set-based overload.
            PrepareReport(new HashSet<string>() { worksheet });
        }

        #endregion
    }
}
