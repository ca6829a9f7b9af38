/*
 * Wraps one Excel interop worksheet behind the model's worksheet base class, turning its range,
 * row, column, copy, delete, visibility, protection and evaluation requests into Excel
 * object-model calls, many of them inside a BeginSafeLocale scope. Much of the class renders
 * in-cell microcharts: most Add methods turn per-cell arguments into MicroChartRangeFormat entries
 * through InCellChartRenderer. They then pass the list to ApplyMicrocharts, which writes the chart
 * text in as few range assignments as the cell layout allows and then applies character fonts and
 * colours through ApplyInCellFormats. The class also round-trips sheet state through custom XML,
 * collects writeback highlight ranges, finds ActiveX controls and charts, and forwards chart
 * events to the owning Workbook.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.Collections;

using TalmeVio.Model.Widgets;
using TalmeVio.Model.Shapes;
using System.IO;
using TalmeVio.SpreadsheetFunctions;

namespace TalmeVio.Excel.Model {
    using Excel = Microsoft.Office.Interop.Excel;
    using Point = System.Drawing.Point;

    /// <summary>
    /// Holds the COM worksheet in ExcelWorksheet until Dispose releases it; after that, IsValid
    /// returns false and most other members would dereference null.
    /// </summary>
    public class Worksheet : TalmeVio.Model.Worksheet, IDisposable {
        /// <summary>
        /// Both counts are static, so the first sheet that reads MaxColumns or MaxRows fixes the
        /// value for every Worksheet instance; -1 marks "not read yet".
        /// </summary>
        private static int _WorksheetColumnCount = -1;
        private static int _WorksheetRowCount = -1;
        /// <summary>
        /// EvaluateValue compares formula length against this limit to decide whether to try its
        /// own string-concatenation evaluation.
        /// </summary>
        internal const int MAX_EVALUATE_LENGTH = 255;

        public bool RedrawUserControls { get; set; }

        /// <summary>
        /// Set once in the constructor and cleared to null by Dispose after the COM object is
        /// released.
        /// </summary>
        public Excel.Worksheet ExcelWorksheet { get; private set; }

        /// <summary>
        /// Two-level lookup: for each grid, a map from a string key to its dimension button;
        /// Dispose walks every inner value and disposes those that implement IDisposable.
        /// </summary>
        public Dictionary<TalmeVio.Model.Grid, Dictionary<string, IDimensionButton>> DimensionLabels { get; set; }

        /// <summary>
        /// Hides the base property with the Excel-specific Workbook type; the getter casts, so a
        /// base Workbook of another type would throw InvalidCastException here.
        /// </summary>
        public new Workbook Workbook {
            get {
                return (Workbook)base.Workbook;
            }
            protected set {
                base.Workbook = value;
            }
        }

        public TalmeVio.Model.Grid ActiveGrid { get; set; }
        public bool CommentsNeedRefresh { get; set; }

        /// <summary>
        /// The chart hook set is created before anything else, so HookChartEvents can run on any
        /// constructed sheet; every widget collection starts empty.
        /// </summary>
        public Worksheet(Excel.Worksheet ws, Workbook oParent) : base(oParent) {
            _hookedCharts = new HashSet<Excel.Chart>();
            ExcelWorksheet = ws;
            Workbook = oParent;
            DimensionLabels = new Dictionary<TalmeVio.Model.Grid, Dictionary<string, IDimensionButton>>();
            // Reading ListObjects can throw on some sheets; the error is swallowed and
            // QueryTableCollection then receives null for the list objects.
            dynamic oListObjects = null;
            try {
                oListObjects = ws.ListObjects;
            } catch { }
            QueryTables = new QueryTableCollection(ws.QueryTables, oListObjects);
            // The RangeComparer decides key equality, so two distinct Range wrappers for the same
            // cells map to one WritebackCell.
            WriteableFormulae = new DynamicDictionary<TalmeVio.Model.Range, WritebackCell>(new TalmeVio.Collections.RangeComparer());
            SmallMultipleCharts = new SmallMultipleChartCollection();
            BusinessCharts = new BusinessChartCollection();
            Treemaps = new TreemapCollection();
            Maps = new MapCollection();
            DimensionSlicers = new DimensionSlicerCollection();
            DimensionSlicerLists = new DimensionSlicerListCollection();
            Viewports = new ViewportCollection();
            PagedViewports = new PagedViewportCollection();
            Pagers = new PagerCollection();
            PictureLinks = new PictureLinkCollection();
            ViewportsWithTrigger = new ViewportWithTriggerCollection();
            Repeaters = new RepeaterCollection();
            CommentFrames = new CommentFrameCollection();
            AnnotatedViewports = new AnnotatedViewportCollection();
            WidgetContainers = new WidgetContainerCollection();
            PowerBIReports = new TalmeVio.Model.PowerBI.ReportCollection();
            PowerBIDashboards = new TalmeVio.Model.PowerBI.DashboardCollection();
            PowerBITiles = new TalmeVio.Model.PowerBI.TileCollection();
        }

        /// <summary>
        /// Both stay null unless ReadCustomElement meets a scale element with a usable, non-zero
        /// width or height.
        /// </summary>
        public double? XScaleFactor { get; private set; }
        public double? YScaleFactor { get; private set; }
        /// <summary>
        /// Emits the writeablecells element only when WriteableCells is set, so a sheet without
        /// writeable cells leaves no trace in the XML that ReadCustomElement would need to handle.
        /// </summary>
        protected override void WriteCustomElements(XmlWriter writer) {
            base.WriteCustomElements(writer);

            if(WriteableCells != null) {
                writer.WriteStartElement("writeablecells");
                Workbook.WriteRangeElement(writer, WriteableCells, false);
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Handles the sheet-specific elements and passes every other name to the base reader. The
        /// four scale cases set XScaleFactor or YScaleFactor as the current size divided by the
        /// stored size; the writeablecells case reads back what WriteCustomElements wrote.
        /// </summary>
        protected override void ReadCustomElement(XmlReader reader) {
            switch(reader.Name) {
                case "newwidthforscale":	// Get the scale factor between current sheet and captured sheet
                    TalmeVio.Model.Range cellsForScale = CellsForScale;

                    // The stored number is parsed with the invariant culture, so a decimal point
                    // is expected regardless of the user's locale; malformed text throws
                    // FormatException. Example: CellsForScale.Width 600 and stored 400 give
                    // XScaleFactor 1.5.
                    double dWidth = double.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture);
                    // A zero stored value, a null CellsForScale or a zero current width leaves
                    // XScaleFactor unchanged, which avoids division by zero and avoids a zero
                    // factor.
                    if(dWidth != 0 && cellsForScale != null && cellsForScale.Width != 0) {
                        XScaleFactor = cellsForScale.Width / dWidth;
                    }
                    break;
                case "newheightforscale":
                    TalmeVio.Model.Range cellsForScaleHeight = CellsForScale;

                    double dHeight = double.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture);
                    if(dHeight != 0 && cellsForScaleHeight != null && cellsForScaleHeight.Height != 0) {
                        YScaleFactor = cellsForScaleHeight.Height / dHeight;
                    }
                    break;
                case "widthforscale":
                    // The older element names use the single CellForScale range; only the stored
                    // value is checked for zero here, so a zero current width yields a factor of
                    // 0.
                    TalmeVio.Model.Range oldCellForScale = CellForScale;
                    double dOldWidthForScale = double.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture);
                    if(dOldWidthForScale != 0 && oldCellForScale != null) {
                        XScaleFactor = oldCellForScale.Width / dOldWidthForScale;
                    }
                    break;
                case "heightforscale":
                    TalmeVio.Model.Range oldCellForScaleHeight = CellForScale;
                    double dOldHeightForScale = double.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture);
                    if(dOldHeightForScale != 0 && oldCellForScaleHeight != null) {
                        YScaleFactor = oldCellForScaleHeight.Height / dOldHeightForScale;
                    }
                    break;
                case "writeablecells":
                    // Step into the child element before ReadCustomXml parses the range, then step
                    // once more to move past it; the two Read calls bracket the wrapper written by
                    // WriteCustomElements.
                    reader.Read();
                    WriteableCells = (Range)Workbook.ReadCustomXml(this, reader);
                    reader.Read();
                    break;
                default:
                    base.ReadCustomElement(reader);
                    break;
            }
        }
        public object DataEntryControl { get; set; }

        /// <summary>
        /// Reads the sheet name through late binding; a null ExcelWorksheet, an empty name, or any
        /// exception from the COM call all yield false.
        /// </summary>
        public override bool IsValid {
            get {
                dynamic oParent = ExcelWorksheet;
                if(oParent == null) return false;

                try {
                    return ((string)oParent.Name).Length > 0;
                } catch {
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads and writes go straight to the Excel sheet inside a safe-locale scope; the setter
        /// gets whatever exception Excel raises for a name it rejects.
        /// </summary>
        public override string Name {
            get {
                using(ExcelSafeLocale.BeginSafeLocale()) {
                    return ExcelWorksheet.Name;
                }
            }
            set {
                using(ExcelSafeLocale.BeginSafeLocale()) {
                    ExcelWorksheet.Name = value;
                }
            }
        }

        /// <summary>
        /// Both public copy overrides funnel into CopyWorksheet, differing only in which of the
        /// before and after slots holds the anchor sheet.
        /// </summary>
        protected override void CopyWorksheetBefore(TalmeVio.Model.Worksheet ws, string newName, bool copyTalmeVioObjects) {
            CopyWorksheet(ws, null, newName, copyTalmeVioObjects);
        }

        protected override void CopyWorksheetAfter(TalmeVio.Model.Worksheet ws, string newName, bool copyTalmeVioObjects) {
            CopyWorksheet(null, ws, newName, copyTalmeVioObjects);
        }

        /// <summary>
        /// Copies the Excel sheet next to the anchor, finds the new sheet by name, renames it, and
        /// optionally strips the add-in shapes from the copy.
        /// </summary>
        private void CopyWorksheet(TalmeVio.Model.Worksheet wsBefore, TalmeVio.Model.Worksheet wsAfter, string newName, bool copyTalmeVioObjects) {
            using(ExcelSafeLocale.BeginSafeLocale()) {
                // The target workbook comes from the anchor sheet, so copying next to a sheet in
                // another workbook puts the copy there; this Workbook is used only when the anchor
                // has none.
                TalmeVio.Model.Workbook book = (wsBefore ?? wsAfter).Workbook ?? this.Workbook;

                // The name snapshot is taken before the copy because Excel gives the new sheet its
                // own generated name; the one name not in the snapshot identifies it.
                List<string> sheetNames = book.Worksheets.Select(sheet => sheet.Name).ToList();
                // Type.Missing fills whichever slot is unused, so Excel receives exactly one
                // placement argument.
                object objBefore = wsBefore == null ? Type.Missing : ((Worksheet)wsBefore).ExcelWorksheet;
                object objAfter = wsAfter == null ? Type.Missing : ((Worksheet)wsAfter).ExcelWorksheet;
                ExcelWorksheet.Copy(objBefore, objAfter);
                // First throws InvalidOperationException if no new name appears in the workbook's
                // sheet list after the copy.
                var copySheet = (Worksheet)book.Worksheets.First(sheet => !sheetNames.Contains(sheet.Name));
                var excelSheet = copySheet.ExcelWorksheet;
                excelSheet.Name = newName;

                // When TalmeVio objects should not come along, RemoveSheetUserControls runs with
                // justHide false and alwaysDelete true, so matching shapes are deleted rather than
                // hidden.
                if(!copyTalmeVioObjects) {
                    copySheet.RemoveSheetUserControls(false, true);
                }
            }
        }

        /// <summary>
        /// Passing neither sheet sends two Type.Missing arguments, leaving placement to Excel's
        /// Move defaults.
        /// </summary>
        public void Move(Worksheet before = null, Worksheet after = null) {
            ExcelWorksheet.Move(before?.ExcelWorksheet ?? Type.Missing, after?.ExcelWorksheet ?? Type.Missing);
        }

        // Deletes the sheet - assumes that a majority of the sheet will have been deleted already
        // by using the RemoveSheetUserControls method
        public override void Delete() {
            // DisplayAlerts is switched off so Excel's delete confirmation does not block, and the
            // sheet is made visible before Delete is called.
            using(ExcelSafeLocale.BeginSafeLocale()) {
                var displayAlerts = true;
                Microsoft.Office.Interop.Excel.Application oApp = null;
                try {
                    oApp = ExcelWorksheet.Application;

                    // The previous DisplayAlerts value is captured first so the finally block can
                    // put back exactly what the user had.
                    displayAlerts = oApp.DisplayAlerts;
                    oApp.DisplayAlerts = false;
                    ExcelWorksheet.Visible = XlSheetVisibility.xlSheetVisible;
                    ExcelWorksheet.Delete();
                } finally {
                    // Runs even when Delete throws; oApp is null only if reading Application
                    // itself failed, in which case nothing was changed.
                    if(oApp != null) {
                        oApp.DisplayAlerts = displayAlerts;
                    }
                }
            }
        }

        // Remove anything drawn by us, but cannot use ParentTalmeVio property since that could have
        // changed when we make changes.
        public override void RemoveSheetUserControls(bool justHide, bool alwaysDelete) {
            // Matching shapes are gathered into a list first and acted on in a second pass, so no
            // shape is deleted or hidden while the Shapes collection is being enumerated.
            var items = new List<object>();
            foreach(dynamic item in ExcelWorksheet.Shapes) {
                if(item is Excel.Shape) {
                    Excel.Shape shape = (Excel.Shape)item;
                    string shapeName = shape.Name;
                    string shapeAlternativeText = null;
                    // AlternativeText can throw on some shape types; the failure leaves it null,
                    // so only the name prefixes can match that shape.
                    try {
                        shapeAlternativeText = shape.AlternativeText;
                    } catch { }

                    // A shape qualifies if its name starts with one of the listed prefixes or its
                    // alternative text starts with the grid-label marker that
                    // RemoveExtraGridLabels also looks for.
                    if(shapeName.StartsWith("TalmeVio.Excel.UserInterface.DimensionLabel")
                        || shapeName.StartsWith("ExcelSmallMultiple")
                        || shapeName.StartsWith("ExcelMap")
                        || shapeName.StartsWith("ExcelDimensionSlicer")
                        || shapeName.StartsWith("ExcelTreemap")
                        || shapeName.StartsWith("ExcelPager")
                        || (!string.IsNullOrEmpty(shapeAlternativeText) && shapeAlternativeText.StartsWith("XL3GRIDLABEL"))
                        ) {
                        items.Add(item);
                    }
                }
            }

            foreach(var itemToRemove in items) {
                if(itemToRemove is Excel.Shape) {
                    Excel.Shape shapeToRemove = (Excel.Shape)itemToRemove;
                    bool actuallyDelete = alwaysDelete;

                    // Probes whether the shape's drawing object is an OLE object whose Object can
                    // be reached; any exception forces deletion, whatever alwaysDelete says.
                    try {
                        var foo = ((Excel.OLEObject)shapeToRemove.DrawingObject).Object;
                    } catch(Exception) {
                        actuallyDelete = true;
                    }

                    // With justHide and no forced delete the shape is only hidden. Otherwise it is
                    // deleted when forced, already hidden, or under 1 point tall or wide. Example:
                    // justHide false, alwaysDelete false, visible 50 by 20 shape with a reachable
                    // control: it is left alone.
                    if(justHide && !actuallyDelete) {
                        shapeToRemove.Visible = MsoTriState.msoFalse;
                    } else if(actuallyDelete || shapeToRemove.Visible == MsoTriState.msoFalse ||
                        (shapeToRemove.Height < 1f || shapeToRemove.Width < 1f)) {
                        shapeToRemove.Delete();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the live Excel name, so ToString throws once Dispose has cleared ExcelWorksheet.
        /// </summary>
        public override string ToString() {
            return Name;
        }

        /// <summary>
        /// A new Range wrapper around the sheet's Cells is built on every access; nothing is
        /// cached.
        /// </summary>
        public override TalmeVio.Model.Range Cells {
            get {
                using(ExcelSafeLocale.BeginSafeLocale()) {
                    return new Range(this, ExcelWorksheet.Cells);
                }
            }
        }

        /// <summary>
        /// Like Cells, this wraps Excel's current UsedRange afresh on each read, so the result
        /// reflects edits made since the last call.
        /// </summary>
        public override TalmeVio.Model.Range UsedRange {
            get {
                using(ExcelSafeLocale.BeginSafeLocale()) {
                    return new Range(this, ExcelWorksheet.UsedRange);
                }
            }
        }

        /// <summary>
        /// Returns null for a null or empty formula, for any entry in Workbook.IllegalNames, and
        /// when Excel's Evaluate yields something other than a range, such as a value or an error.
        /// </summary>
        public override TalmeVio.Model.Range EvaluateRange(string Formula) {
            if(string.IsNullOrEmpty(Formula) || TalmeVio.Model.Workbook.IllegalNames.Contains(Formula)) {
                return null;
            }

            using(ExcelSafeLocale.BeginSafeLocale()) {
                Excel.Range oRange = ExcelWorksheet.Evaluate(Formula) as Excel.Range;
                if(oRange == null) return null;
                return Range.CreateRange(Workbook, oRange);
            }
        }

        /// <summary>
        /// Prefixes "=" when missing, evaluates on the sheet, and if the result is a range returns
        /// the top-left cell's Value2 rather than the range itself.
        /// </summary>
        public override object EvaluateValue(string Formula) {
            using(ExcelSafeLocale.BeginSafeLocale()) {
                if(!Formula.StartsWith("=")) {
                    Formula = "=" + Formula;
                }

                // The length of the formula string cannot exceed 255 characters - known limitation when using excel formulas
                // Hence DAX string is chopped up
                // If larger than MAX_EVALUATE_LENGTH, we try to evaluate the string ourselves and return the value.
                object oRet = ExcelWorksheet.Evaluate(Formula);
                string s;
                // The fallback runs only for an int result, which is how the Excel object model
                // reports error values, on a formula longer than MAX_EVALUATE_LENGTH that
                // TryEvaluateStringConcat accepts; any other result is kept.
                if(oRet is int && Formula.Length > MAX_EVALUATE_LENGTH && TryEvaluateStringConcat(Formula, out s)) {
                    oRet = s;
                }

                // For a multi-cell range only the value at position 1,1 is returned; other cells
                // are ignored.
                Excel.Range oRange = oRet as Excel.Range;
                if(oRange != null) {
                    return oRange.Cells[1, 1].Value2;
                }

                return oRet;
            }
        }

        /// <summary>
        /// Extracts the text of a formula made of quoted literals joined by ampersands; it accepts
        /// only input that starts with a quote (optionally after "="), ends with a quote and
        /// contains "&amp;".
        /// </summary>
        private bool TryEvaluateStringConcat(string arg, out string s) {
            if(arg.StartsWith("=\"") || arg.StartsWith("\"")) {
                if(arg.EndsWith("\"")) {
                    if(arg.Contains("&")) {
                        // Handle the evaluation ourselves.
                        // =five strings concatenated
                        // ="asdasd"&"bcv" & "ccc" & "" & "dddd""
                        StringBuilder oSetLiteralText = new StringBuilder();
                        // bet literals from arguments - each text element will be enclosed in double quotes
                        // use "insideQuotes" flag to remember whether in the middle of a quoted section
                        // Cannot use "startIndex+1" notation because quotes can be repeated like "aaaa""dddd"
                        bool insideQuotes = arg[0] != '=';
                        for(int position = insideQuotes ? 1 : 0; position < arg.Length; position++) {
                            if(arg[position] == '\"') {
                                // Example: ="ab"&"c""d" yields abc"d, since the doubled quote
                                // inside the second literal becomes one quote character and both
                                // closing quotes toggle back out.
                                if(insideQuotes && position < arg.Length - 1 && arg[position + 1] == '"') {
                                    // repeated double-quote means a single double-quote literal
                                    oSetLiteralText.Append('\"');
                                    position += 1;
                                } else {
                                    insideQuotes = !insideQuotes;
                                }
                                continue;
                            }

                            // Characters outside quotes, such as "&", spaces or the leading "=",
                            // are dropped, so only literal text survives; anything else outside
                            // quotes contributes nothing to the result.
                            if(insideQuotes) {
                                oSetLiteralText.Append(arg[position]);
                            }
                        }
                        s = oSetLiteralText.ToString();
                        return true;
                    }
                }
            }

            s = null;
            return false;
        }

        /// <summary>
        /// Lazily yields every cell Find reports across the whole sheet, scanning by rows forward;
        /// a Find exception ends the sequence instead of propagating.
        /// </summary>
        public IEnumerable<Range> FindAll(object what, XlFindLookIn findIn, XlLookAt lookAt, bool matchCase = false) {
            Excel.Range start = null;
            List<string> uniqueAddresses = new List<string>();
            object afterParam;

            // Because this is an iterator, the safe-locale scope stays open between yields and
            // closes only when enumeration ends or the caller disposes the enumerator.
            using(ExcelSafeLocale.BeginSafeLocale()) {
                // Searching after A1 means a match in A1 itself is reported last, once Find has
                // wrapped round to the start.
                afterParam = ExcelWorksheet.Cells[1, 1];
                uniqueAddresses = new List<string>();
                // Find has weird behaviour in that it will re-start from the beginning when it reaches the end, so we
                // test for duplicates to fix this.
                try {
                    start = ExcelWorksheet.Cells.Find(what, afterParam, findIn, lookAt, XlSearchOrder.xlByRows, XlSearchDirection.xlNext, matchCase);
                } catch {
                    start = null;
                }
                while(start != null) {
                    if(start == null) {
                        throw (new Exception("cell is null"));
                    }
                    // Stops at the first address seen before, which is the point where Find has
                    // wrapped and begun repeating; a sheet with three matches yields three ranges
                    // and then stops.
                    string key = start.Address;
                    if(uniqueAddresses.Contains(key))
                        break;

                    uniqueAddresses.Add(key);
                    yield return new Range(this, start);

                    afterParam = start;
                    try {
                        start = ExcelWorksheet.Cells.Find(what, afterParam, findIn, lookAt, XlSearchOrder.xlByRows, XlSearchDirection.xlNext, matchCase);
                    } catch {
                        start = null;
                    }
                }
                start = null;
                uniqueAddresses = null;
            }
        }

        /// <summary>
        /// Read from Excel once and then served from the static cache shared by all sheets.
        /// </summary>
        public override Int32 MaxColumns {
            get {
                if(_WorksheetColumnCount == -1) {
                    using(ExcelSafeLocale.BeginSafeLocale()) {
                        _WorksheetColumnCount = ExcelWorksheet.Columns.Count;
                    }
                }
                return _WorksheetColumnCount;
            }
        }

        /// <summary>
        /// Same caching as MaxColumns: the first call anywhere stores the row count for the life of
        /// the process.
        /// </summary>
        public override Int32 MaxRows {
            get {
                if(_WorksheetRowCount == -1) {
                    using(ExcelSafeLocale.BeginSafeLocale()) {
                        _WorksheetRowCount = ExcelWorksheet.Rows.Count;
                    }
                }
                return _WorksheetRowCount;
            }
        }

        /// <summary>
        /// Expands a start and count into explicit column indexes; Column 2 with Width 3 gives 2, 3
        /// and 4, and a Width of 0 or less fits nothing.
        /// </summary>
        public override void AutoFitColumns(Int32 Column, Int32 Width) {
            using(ExcelSafeLocale.BeginSafeLocale()) {
                List<Int32> columns = new List<int>();
                for(int i = Column; i < (Column + Width); i++) {
                    columns.Add(i);
                }

                AutoFitColumns(columns.ToArray());
            }
        }

        /// <summary>
        /// Each index is turned into a whole-column reference through
        /// SpreadsheetCommon.ColumnLetter and evaluated on this sheet.
        /// </summary>
        public override void AutoFitColumns(params Int32[] Columns) {
            using(ExcelSafeLocale.BeginSafeLocale()) {
                foreach(Int32 i in Columns) {
                    string sCol = SpreadsheetCommon.ColumnLetter(i);

                    Range oRange = new Range(this, (Excel.Range)ExcelWorksheet.Evaluate(sCol + ":" + sCol));
                    oRange = (Range)oRange.EntireColumn;
                    // Hidden columns are skipped and raise no OnAfterAutoFit, so listeners hear
                    // only about columns that were actually fitted.
                    if(!oRange.Hidden) {
                        oRange.ExcelRange.AutoFit();
                        OnAfterAutoFit(true, i);
                    }
                }
            }
        }

        /// <summary>
        /// Same expansion as AutoFitColumns: Row 0 with Height 2 fits offsets 0 and 1.
        /// </summary>
        public override void AutoFitRows(Int32 Row, Int32 Height) {
            using(ExcelSafeLocale.BeginSafeLocale()) {
                List<Int32> rows = new List<int>();
                for(int i = Row; i < (Row + Height); i++) {
                    rows.Add(i);
                }

                AutoFitRows(rows.ToArray());
            }
        }

        public override void AutoFitRows(params Int32[] Rows) {
            using(ExcelSafeLocale.BeginSafeLocale()) {
                foreach(Int32 i in Rows) {
                    // Rows are zero-based offsets: offset 0 becomes the reference 1:1.
                    string sRow = (i + 1).ToString();
                    Range oRange = new Range(this, (Excel.Range)ExcelWorksheet.Evaluate(sRow + ":" + sRow));
                    oRange = (Range)oRange.EntireRow;
                    // Hidden rows are left at their height and raise no OnAfterAutoFit.
                    if(!oRange.Hidden) {
                        oRange.ExcelRange.AutoFit();
                        OnAfterAutoFit(false, i);
                    }
                }
            }
        }

        /// <summary>
        /// Maps Excel's three sheet states to the model's enum; any other value read from Excel is
        /// reported as Visible.
        /// </summary>
        public override TalmeVio.Model.Worksheet.Visibility Visible {
            get {
                using(ExcelSafeLocale.BeginSafeLocale()) {
                    switch(ExcelWorksheet.Visible) {
                        case XlSheetVisibility.xlSheetVisible:
                            return TalmeVio.Model.Worksheet.Visibility.Visible;
                        case XlSheetVisibility.xlSheetHidden:
                            return TalmeVio.Model.Worksheet.Visibility.Hidden;
                        case XlSheetVisibility.xlSheetVeryHidden:
                            return TalmeVio.Model.Worksheet.Visibility.VeryHidden;
                        default:
                            return TalmeVio.Model.Worksheet.Visibility.Visible;
                    }
                }
            }
            // Any enum value other than Hidden or VeryHidden, including unknown ones, makes the
            // sheet visible.
            set {
                using(ExcelSafeLocale.BeginSafeLocale()) {
                    switch(value) {
                        case TalmeVio.Model.Worksheet.Visibility.Hidden:
                            ExcelWorksheet.Visible = XlSheetVisibility.xlSheetHidden;
                            break;
                        case TalmeVio.Model.Worksheet.Visibility.VeryHidden:
                            ExcelWorksheet.Visible = XlSheetVisibility.xlSheetVeryHidden;
                            break;
                        case TalmeVio.Model.Worksheet.Visibility.Visible:
                        default:
                            ExcelWorksheet.Visible = XlSheetVisibility.xlSheetVisible;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Shapes, ChartObjects and Names each return a new wrapper collection per access, built
        /// from this sheet.
        /// </summary>
        public override IShapeCollection Shapes {
            get {
                using(ExcelSafeLocale.BeginSafeLocale()) {
                    return new Model.Shapes.ShapeCollection(this);
                }
            }
        }

        public override IChartObjectCollection ChartObjects {
            get {
                using(ExcelSafeLocale.BeginSafeLocale()) {
                    return new Model.Shapes.ChartObjectCollection(this);
                }
            }
        }

        public override TalmeVio.Model.INameCollection Names {
            get {
                using(ExcelSafeLocale.BeginSafeLocale()) {
                    return new Model.NameCollection(this);
                }
            }
        }

        /// <summary>
        /// Row offsets are zero-based: offsets 4 to 6 become the reference 5:7, and the rows are
        /// inserted above it, shifting existing rows down.
        /// </summary>
        public override void InsertRows(Int32 row1Offset, Int32 row2Offset, InsertedValueHandling valueHandling) {
            using(ExcelSafeLocale.BeginSafeLocale()) {
                string rangeRef = (row1Offset + 1) + ":" + (row2Offset + 1);
                // Insert's dynamic result is null-checked first; with no result there is nothing
                // to clear.
                dynamic Result = ((Range)EvaluateRange(rangeRef)).ExcelRange.Insert(XlDirection.xlDown);
                if(Result == null) { return; }
                // Want to clear the formatting if the user wants the default format
                if((bool)Result && valueHandling == InsertedValueHandling.DefaultFormat) {
                    // The same reference is evaluated again after insertion, so it now points at
                    // the newly inserted rows, and only their inherited formats are cleared.
                    EvaluateRange(rangeRef).ClearFormats();
                }
            }
        }

        /// <summary>
        /// Zero-based offsets become a full-row reference, and the rows below move up to close the
        /// gap.
        /// </summary>
        public override void DeleteRows(Int32 row1Offset, Int32 row2Offset) {
            using(ExcelSafeLocale.BeginSafeLocale()) {
                string rangeRef = (row1Offset + 1) + ":" + (row2Offset + 1);
                ((Range)EvaluateRange(rangeRef)).ExcelRange.Delete(XlDirection.xlUp);
            }
        }

        /// <summary>
        /// Column offsets become letter references through ColumnLetter; formats on the inserted
        /// columns are cleared only when Insert succeeds and DefaultFormat is requested.
        /// </summary>
        public override void InsertColumns(Int32 column1Offset, Int32 column2Offset, InsertedValueHandling valueHandling) {
            using(ExcelSafeLocale.BeginSafeLocale()) {
                string colFrom = SpreadsheetCommon.ColumnLetter(column1Offset);
                string colTo = SpreadsheetCommon.ColumnLetter(column2Offset);
                string rangeRef = colFrom + ":" + colTo;
                dynamic Result = ((Range)EvaluateRange(rangeRef)).ExcelRange.Insert(XlDirection.xlToRight);
                if(Result == null) { return; }
                // Want to clear the formatting if the user wants the default format
                if((bool)Result && valueHandling == InsertedValueHandling.DefaultFormat) {
                    EvaluateRange(rangeRef).ClearFormats();
                }
            }
        }

        /// <summary>
        /// Deletes whole columns and shifts the columns on the right to the left.
        /// </summary>
        public override void DeleteColumns(Int32 column1Offset, Int32 column2Offset) {
            using(ExcelSafeLocale.BeginSafeLocale()) {
                string colFrom = SpreadsheetCommon.ColumnLetter(column1Offset);
                string colTo = SpreadsheetCommon.ColumnLetter(column2Offset);
                string rangeRef = colFrom + ":" + colTo;
                ((Range)EvaluateRange(rangeRef)).ExcelRange.Delete(XlDirection.xlToLeft);
            }
        }

        /// <summary>
        /// Result is null-checked before the bool cast, so a null return skips the format clearing
        /// instead of throwing.
        /// </summary>
        public override void InsertCells(Int32 row1Offset, Int32 column1Offset, Int32 row2Offset, Int32 column2Offset, InsertShiftDirection direction, InsertedValueHandling valueHandling) {
            using(ExcelSafeLocale.BeginSafeLocale()) {
                XlDirection toDirection = (direction == InsertShiftDirection.Right) ? XlDirection.xlDown : XlDirection.xlToRight;

                dynamic Result = ((Range)Cells[row1Offset, column1Offset, row2Offset, column2Offset]).ExcelRange.Insert(toDirection);
                if(Result != null && (bool)Result && valueHandling == InsertedValueHandling.DefaultFormat) {
                    Cells[row1Offset, column1Offset, row2Offset, column2Offset].ClearFormats();
                }
            }
        }

        /// <summary>
        /// DeleteShiftDirection.Up shifts cells up; every other value shifts them left.
        /// </summary>
        public override void DeleteCells(Int32 row1Offset, Int32 column1Offset, Int32 row2Offset, Int32 column2Offset, DeleteShiftDirection direction) {
            using(ExcelSafeLocale.BeginSafeLocale()) {
                XlDirection toDirection = (direction == DeleteShiftDirection.Up) ? XlDirection.xlUp : XlDirection.xlToLeft;

                ((Range)Cells[row1Offset, column1Offset, row2Offset, column2Offset]).ExcelRange.Delete(toDirection);
            }
        }

        /// <summary>
        /// Copies the source block onto the destination block through Excel's Copy with a
        /// destination range.
        /// </summary>
        public override void CopyCells(Int32 row1OffsetFrom, Int32 column1OffsetFrom, Int32 row2OffsetFrom, Int32 column2OffsetFrom, Int32 row1OffsetTo, Int32 column1OffsetTo, Int32 row2OffsetTo, Int32 column2OffsetTo) {
            using(ExcelSafeLocale.BeginSafeLocale()) {
                ((Range)Cells[row1OffsetFrom, column1OffsetFrom, row2OffsetFrom, column2OffsetFrom]).ExcelRange.Copy(((Range)Cells[row1OffsetTo, column1OffsetTo, row2OffsetTo, column2OffsetTo]).ExcelRange);
            }
        }

        public void Activate() {
            using(ExcelSafeLocale.BeginSafeLocale()) {
                ExcelWorksheet.Activate();
            }
        }
        /// <summary>
        /// Builds one column microchart per argument cell, then writes them all with
        /// ApplyMicrocharts; cells with null Values still get an entry, with a null format, so they
        /// are cleared.
        /// </summary>
        public override void AddMicroColumn(IList<string> parameters, MicroColumnArguments arguments, Int32 ColourBar, Int32 ColourBarNegative, Int32 ColourPeriod, Int32 ColourPeriodNegative, Int32 PeriodLength, Int32 ColourOpen, Int32 ColourClose, Int32 ColourLow, Int32 ColourHigh, Int32 ColourRefValue, bool useAverageForReference, double[] referenceValues, bool UseMin, double MinVal, bool UseMax, double MaxVal, Int32 columnWidth) {
            List<Tuple<Point, MicroChartRangeFormat>> cells = new List<Tuple<Point, MicroChartRangeFormat>>(arguments.Count);
            string strFontName = null;

            foreach(MicroColumnArgument oArgs in arguments) {
                MicroChartRangeFormat microChartParams = null;
                if(oArgs.Values != null) {
                    // A per-cell reference series wins over the shared referenceValues array,
                    // which is converted to nullable form for the renderer.
                    Double?[] valueReferences = oArgs.Reference ?? InCellChartRenderer.NonNullableToNullable(referenceValues);

                    bool blnHaveMin;
                    double dMin;
                    // Per-cell Minimum and Maximum override the shared settings. Example: Minimum
                    // 5 gives dMinVal 5 whatever UseMin says, while a null Minimum with UseMin
                    // false gives dMinVal null, leaving the lower bound open.
                    if(oArgs.Minimum.HasValue) {
                        blnHaveMin = true;
                        dMin = oArgs.Minimum.Value;
                    } else {
                        blnHaveMin = UseMin;
                        dMin = MinVal;
                    }
                    bool blnHaveMax;
                    double dMax;
                    if(oArgs.Maximum.HasValue) {
                        blnHaveMax = true;
                        dMax = oArgs.Maximum.Value;
                    } else {
                        blnHaveMax = UseMax;
                        dMax = MaxVal;
                    }

                    double? dMaxVal = null;
                    if(blnHaveMax) dMaxVal = dMax;

                    double? dMinVal = null;
                    if(blnHaveMin) dMinVal = dMin;

                    // The reference line type is Average when requested, otherwise Values when a
                    // reference series exists, otherwise None.
                    InCellFormatterCollection InCellChart = InCellChartRenderer.GenerateColumns(oArgs.Values, ColourBar,
                          ColourBarNegative, ColourOpen, ColourClose, ColourHigh, ColourLow, ColourRefValue, ColourPeriod, ColourPeriodNegative, PeriodLength, dMaxVal, dMinVal, useAverageForReference ? InCellRefLineType.Average
                          : valueReferences != null ? InCellRefLineType.Values : InCellRefLineType.None, valueReferences, columnWidth);

                    microChartParams = new MicroChartRangeFormat((Range)Cells[oArgs.Cell], InCellChart);
                    // The last rendered chart's font name is kept and later applied by
                    // ApplyMicrocharts to every cell in the batch.
                    strFontName = InCellChart.FontName;
                }
                cells.Add(Tuple.Create(oArgs.Cell, microChartParams));
            }
            ApplyMicrocharts(cells, strFontName);
        }
        /// <summary>
        /// Renders one sparkline per argument cell; bounds, references and banding may come per
        /// cell or from shared per-series arrays.
        /// </summary>
        public override void AddSparkLine(IList<string> parameters, MicroLineArguments Arguments, Int32 ColourLine, Int32 ColourPoint, Int32 ColourPeriod, Int32 PeriodLength, Int32 LineType, Int32 ScaleFactor, Int32 ColourOpen, Int32 ColourClose, Int32 ColourLow, Int32 ColourHigh, Int32 ColourNmlBand, bool UseStdDevForLower, double[][] lowerBounds, bool UseStdDevForUpper, double[][] upperBounds, double StdDevFactor, Int32 ColourRefValue, bool useAverageForReference, double[][] RefVals, bool UseMin, double MinVal, bool UseMax, double MaxVal, Int32 missingValueHandling, Int32 ColourArea, Int32 ColourNegPoint, InCellBandType bandingType, Double?[][] bandingValues, Int32[] bandingColours, double[][] percentiles) {

            List<Tuple<Point, MicroChartRangeFormat>> cells = new List<Tuple<Point, MicroChartRangeFormat>>(Arguments.Count);
            string strFontName = null;

            Double?[] firstValues = null;
            double[] firstPercentile = null;
            // If banding is requested without explicit band values, every series' values are
            // pooled into one flat array. For 3 series of 12 points the array holds 36 slots, with
            // series 1 at indexes 12 to 23. A shorter or missing series leaves the rest of its
            // slots null.
            if(bandingType != InCellBandType.None && bandingValues == null) {
                // copy all values to a new temporary band property.
                Int32 arrayCount = Math.Max(1, Arguments.Count);
                Int32 arrayLength = Arguments.Max(ar => ar.Values?.Length ?? 0);

                bandingValues = new Double?[1][];
                bandingValues[0] = new double?[arrayCount * arrayLength];
                for(int arr = 0; arr < arrayCount; arr++) {
                    for(int idx = 0; idx < arrayLength; idx++) {
                        bandingValues[0][(arr * arrayLength) + idx] = Arguments[arr].Values != null && idx < Arguments[arr].Values.Length ? Arguments[arr].Values[idx] : null;
                    }
                }
            }

            // Each series resolves its reference, lower and upper bounds from its own argument
            // when set, otherwise from the shared arrays through GetFittingValueRanges with the
            // series index, series count and value count.
            for(int series = 0; series < Arguments.Count; series++) {
                MicroLineArgument oArgs = Arguments[series];
                MicroChartRangeFormat microChartParams = null;
                if(oArgs.Values != null) {
                    double?[] oCells = oArgs.Values;
                    double[] RefDbl =
                        oArgs.Reference == null ?
                            MicroChartBase.GetFittingValueRanges(RefVals, series, Arguments.Count, oCells.Length) :
                            MicroChartBase.ConvertNullableToNonNullable<double>(oArgs.Reference);
                    double[] lowerBound =
                        oArgs.LowerBounds == null ?
                            MicroChartBase.GetFittingValueRanges(lowerBounds, series, Arguments.Count, oCells.Length) :
                            MicroChartBase.ConvertNullableToNonNullable<double>(oArgs.LowerBounds);
                    double[] upperBound =
                        oArgs.UpperBounds == null ?
                            MicroChartBase.GetFittingValueRanges(upperBounds, series, Arguments.Count, oCells.Length) :
                            MicroChartBase.ConvertNullableToNonNullable<double>(oArgs.UpperBounds);

                    bool blnHaveMin;
                    double dMin;
                    if(oArgs.Minimum.HasValue) {
                        blnHaveMin = true;
                        dMin = oArgs.Minimum.Value;
                    } else {
                        blnHaveMin = UseMin;
                        dMin = MinVal;
                    }
                    bool blnHaveMax;
                    double dMax;
                    if(oArgs.Maximum.HasValue) {
                        blnHaveMax = true;
                        dMax = oArgs.Maximum.Value;
                    } else {
                        blnHaveMax = UseMax;
                        dMax = MaxVal;
                    }

                    double? dMaxVal = null;
                    if(blnHaveMax) dMaxVal = dMax;

                    double? dMinVal = null;
                    if(blnHaveMin) dMinVal = dMin;

                    // firstValues and firstPercentile change only when the series has its own
                    // entry, so a series past the end reuses the last one assigned; with pooled
                    // banding the single entry serves every series.
                    if(bandingValues != null && series < bandingValues.Length) {
                        firstValues = bandingValues[series];
                    }
                    if(percentiles != null && series < percentiles.Length) {
                        firstPercentile = percentiles[series];
                    }

                    // Each band side uses StandardDeviation when its flag is set and Percentile
                    // otherwise; LineType and missingValueHandling are cast directly to the
                    // renderer's enums.
                    InCellFormatterCollection InCellChart = InCellChartRenderer.GenerateLine(oCells, ColourLine, ColourPoint, ColourPeriod, PeriodLength, (InCellLineType)LineType, ScaleFactor,
                        ColourOpen, ColourClose, ColourLow, ColourHigh, ColourNmlBand, UseStdDevForLower ? InCellNormalBandType.StandardDeviation : InCellNormalBandType.Percentile,
                        UseStdDevForUpper ? InCellNormalBandType.StandardDeviation : InCellNormalBandType.Percentile,
                        lowerBound, upperBound, StdDevFactor, ColourRefValue,
                        useAverageForReference ? InCellRefLineType.Average
                                            : RefDbl != null ? InCellRefLineType.Values : InCellRefLineType.None,
                        InCellChartRenderer.NonNullableToNullable(RefDbl), dMinVal, dMaxVal, ColourArea, (InCellMissingValueType)missingValueHandling, ColourNegPoint,
                        bandingType, firstValues, bandingColours,
                        firstPercentile);

                    microChartParams = new MicroChartRangeFormat((Range)Cells[oArgs.Cell], InCellChart);
                    strFontName = InCellChart.FontName;
                }
                cells.Add(Tuple.Create(oArgs.Cell, microChartParams));
            }

            ApplyMicrocharts(cells, strFontName);
        }

        /// <summary>
        /// The eight colour arguments are passed to GeneratePie as one array in order; cells
        /// without values get a null format.
        /// </summary>
        public override void AddMicroPieChart(IList<string> parameters, MicroPieArguments arguments, int Colour1, int Colour2, int Colour3, int Colour4, int Colour5, int Colour6, int Colour7, int Colour8, string label) {
            List<Tuple<Point, MicroChartRangeFormat>> cells = new List<Tuple<Point, MicroChartRangeFormat>>(arguments.Count);
            string strFontName = null;

            foreach(MicroPieArgument oArgs in arguments) {
                MicroChartRangeFormat microChartParams;
                if(oArgs.Values == null) {
                    microChartParams = null;
                } else {
                    InCellFormatterCollection InCellChart = InCellChartRenderer.GeneratePie(oArgs.Values, new Int32[] {
                            Colour1, Colour2, Colour3,
                            Colour4, Colour5, Colour6,
                            Colour7, Colour8
                    });
                    microChartParams = new MicroChartRangeFormat((Range)Cells[oArgs.Cell], InCellChart);
                    strFontName = InCellChart.FontName;
                }
                cells.Add(Tuple.Create(oArgs.Cell, microChartParams));
            }
            ApplyMicrocharts(cells, strFontName);
        }

        /// <summary>
        /// Win/lose values are converted to a non-nullable array before rendering.
        /// </summary>
        public override void AddMicroWinLoseChart(IList<string> parameters, MicroWinLoseArguments arguments, int ColourWin, int ColourLose, int ColourDraw) {
            List<Tuple<Point, MicroChartRangeFormat>> cells = new List<Tuple<Point, MicroChartRangeFormat>>(arguments.Count);
            string strFontName = null;

            foreach(MicroWinLoseArgument oArgs in arguments) {
                MicroChartRangeFormat microChartParams;
                if(oArgs.Values == null) {
                    microChartParams = null;
                } else {
                    InCellFormatterCollection InCellChart = InCellChartRenderer.GenerateWinLose(MicroChartBase.ConvertNullableToNonNullable<double>(oArgs.Values), ColourWin, ColourLose, ColourDraw);
                    microChartParams = new MicroChartRangeFormat((Range)Cells[oArgs.Cell], InCellChart);
                    strFontName = InCellChart.FontName;
                }
                cells.Add(Tuple.Create(oArgs.Cell, microChartParams));
            }
            ApplyMicrocharts(cells, strFontName);
        }

        /// <summary>
        /// Writes a comment's text into one cell and applies each of its character formats; a null
        /// comment clears the cell's value and applies nothing.
        /// </summary>
        public override void AddFormattedComment(Point outputpt, CubeComment comment) {
            Range oRange = (Range)Cells[outputpt];
            if(comment == null) {
                oRange.Value = null;
                return;
            }
            oRange.Value = comment.Text;
            foreach(CubeCommentFormat oFormat in comment.Formats) {
                // Excel's Characters start is one-based, so a format starting at 0 with length 4
                // covers characters 1 to 4.
                var formatChars = (Excel.Characters)(oRange.ExcelRange.Characters[oFormat.Start + 1, oFormat.Length]);
                // Keep going in the cast that there is a null
                if(formatChars != null) {
                    // Each font flag is tested separately in the FontStyle bit mask, so a format
                    // can be bold and underlined at once.
                    formatChars.Font.Bold = (oFormat.FontStyle & FontStyle.Bold) == FontStyle.Bold;
                    formatChars.Font.Italic = (oFormat.FontStyle & FontStyle.Italic) == FontStyle.Italic;
                    formatChars.Font.Strikethrough = (oFormat.FontStyle & FontStyle.Strikeout) == FontStyle.Strikeout;
                    formatChars.Font.Underline = (oFormat.FontStyle & FontStyle.Underline) == FontStyle.Underline;
                    formatChars.Font.Name = oFormat.FontName;
                    formatChars.Font.Size = oFormat.FontSize;
                    formatChars.Font.Color = ColorTranslator.ToOle(oFormat.Colour);
                }
            }
        }

        /// <summary>
        /// Groups identical formatters by key and unions their ranges, so each distinct formatter
        /// is applied once; ten cells sharing one red 1-to-3 formatter become one Characters call
        /// on the union.
        /// </summary>
        private void ApplyInCellFormats(IEnumerable<MicroChartRangeFormat> oAllCharts) {
            var mergedRanges = new Dictionary<string, MicroChartRangeFormat>();

            foreach(var oChartParams in oAllCharts) {
                foreach(var oFormatter in oChartParams.InCellFormatters) {
                    var key = MicroChartRangeFormat.GetFormatterKey(oFormatter);

                    MicroChartRangeFormat y;
                    // The merged entry is a new object created here, so the union updates only
                    // that entry and leaves the callers' ranges untouched.
                    if(mergedRanges.TryGetValue(key, out y)) {
                        y.Range = (Range)y.Range.Union(oChartParams.Range);
                    } else {
                        mergedRanges.Add(key, new MicroChartRangeFormat(oChartParams.Range, oFormatter));
                    }
                }
            }

            // Only the grouped formatting calls run inside the safe-locale scope; the grouping
            // above makes no Excel calls apart from Union.
            using(ExcelSafeLocale.BeginSafeLocale()) {
                foreach(var oChartParams in mergedRanges.Values) {
                    FormatInCellRange(oChartParams.Range.ExcelRange, oChartParams.InCellFormatter);
                }
            }
        }

        /// <summary>
        /// Applies one formatter to a character span of a possibly multi-cell range. Negative
        /// Colour means automatic, 0 to 0xFFFFFF is a colour value, and larger values encode a
        /// palette index.
        /// </summary>
        private void FormatInCellRange(Excel.Range oRange, InCellFormatter oFormat) {
            Excel.Characters excelRange = oRange.Characters[oFormat.From, oFormat.Length];
            if(oFormat.Colour < 0) {
                excelRange.Font.ColorIndex = XlColorIndex.xlColorIndexAutomatic;
            } else if(oFormat.Colour <= 0xFFFFFF) {
                excelRange.Font.Color = oFormat.Colour;
            } else {
                // Example: Colour 0x1000003 gives ColorIndex 3, because 0xFFFFFF + 1 is
                // subtracted.
                excelRange.Font.ColorIndex = oFormat.Colour - 0xFFFFFF - 1;
            }

            // A zero or negative size, an empty font name, or Bold false leaves the existing
            // setting in place rather than resetting it.
            if(oFormat.FontSize > 0) {
                excelRange.Font.Size = oFormat.FontSize;
            }

            if(!string.IsNullOrEmpty(oFormat.FontName)) {
                excelRange.Font.Name = oFormat.FontName;
            }

            if(oFormat.Bold) {
                excelRange.Font.Bold = oFormat.Bold;
            }
        }

        /// <summary>
        /// Writes the chart text for a batch of cells using the fewest range writes the layout
        /// allows: one stripe, one rectangle, several stripes, or cell by cell, then applies the
        /// character formats.
        /// </summary>
        private void ApplyMicrocharts(List<Tuple<Point, MicroChartRangeFormat>> points, string fontname, string numberformat = "") {

            Point firstpt;
            bool allhoriz, allvert, firsthoriz, firstvert;
            Int32 firstrunlength;
            // Reports where the list starts and whether the first points, or all of them, step one
            // cell right or one cell down.
            TestPointsShape(points, out firstpt, out allhoriz, out allvert, out firsthoriz, out firstvert, out firstrunlength);

            var thingsToSet = new List<Tuple<Range, object[,]>>();

            // A fully contiguous row or column is written as one stripe of all points, starting at
            // list index 0.
            if(allhoriz || allvert) {
                if(allhoriz) {
                    thingsToSet.Add(CreateHorizontalStripe(firstpt.Y, 0, points.Count, points));
                } else {
                    thingsToSet.Add(CreateVerticalStripe(firstpt.X, 0, points.Count, points));
                }
            } else if(firstrunlength > 1 && (firsthoriz || firstvert)) {
                if(CheckRectangle(points, firstrunlength, firsthoriz ? Directions.Horizontal : Directions.Vertical)) {
                    SetValuesIntoRectangle(points, firstpt, firsthoriz, firstrunlength, thingsToSet);
                } else {
                    SplitValuesIntoStripes(points, firsthoriz, thingsToSet);
                }
            }

            // The cell-by-cell fallback runs for a single point, for points that are not
            // contiguous from the start, and for an empty list, where nothing is written.
            if(thingsToSet.Count == 0) {
                foreach(var point in points) {
                    // Cells without a chart are resolved from their point and receive empty text,
                    // so stale chart text is cleared.
                    Range r = point.Item2 == null ? (Range)Cells[point.Item1] : point.Item2.Range;
                    string value = GetValue(point);
                    r.Value = value;
                    if(fontname != null) {
                        r.ExcelRange.Font.Name = fontname;
                    }
                    // numberformat defaults to the empty string and none of the callers here pass
                    // it, so every written cell gets an empty NumberFormat unless null is passed.
                    if(numberformat != null) {
                        r.NumberFormat = numberformat;
                    }
                }
            } else {
                // Each stripe or rectangle is written with one two-dimensional array assignment,
                // and the font and number format are set on the whole block.
                foreach(var tuple in thingsToSet) {
                    tuple.Item1.Value = tuple.Item2;
                    if(fontname != null) {
                        tuple.Item1.ExcelRange.Font.Name = fontname;
                    }
                    if(numberformat != null) {
                        tuple.Item1.NumberFormat = numberformat;
                    }

                }
            }

            //now do the inline charting text
            var formats = points.Where(point => point.Item2 != null).Select(point => point.Item2);

            // Make sure that we call this on the UI thread - not via RunTask
            this.ApplyInCellFormats(formats);
        }

        /// <summary>
        /// Scans the points in order, tracking whether each step moves exactly one column right
        /// (horizontal) or one row down (vertical), and counts the run until that pattern breaks.
        /// </summary>
        private static void TestPointsShape(List<Tuple<Point, MicroChartRangeFormat>> points, out Point firstpt, out bool allhoriz, out bool allvert, out bool firsthoriz, out bool firstvert, out Int32 firstrunlength) {
            Point prevpt = Point.Empty;
            firstpt = Point.Empty;
            allhoriz = false;
            allvert = false;
            firsthoriz = false;
            firstvert = false;
            firstrunlength = 0;

            for(int i = 0; i < points.Count; i++) {
                Point thispt = points[i].Item1;
                if(i == 0) {
                    firstpt = thispt;
                } else if(i == 1) {
                    // The first step fixes the direction. For (1,1),(2,1),(3,1),(1,2) the run is
                    // horizontal, and the step to (1,2) breaks it, giving firstrunlength 3 with
                    // allhoriz false.
                    allhoriz = firsthoriz = (thispt.Y == prevpt.Y && thispt.X == prevpt.X + 1);
                    allvert = firstvert = (thispt.X == prevpt.X && thispt.Y == prevpt.Y + 1);
                } else {
                    allhoriz = allhoriz && (thispt.Y == prevpt.Y && thispt.X == prevpt.X + 1);
                    allvert = allvert && (thispt.X == prevpt.X && thispt.Y == prevpt.Y + 1);
                }
                // The loop stops before counting the breaking point, so firstrunlength is the
                // length of the contiguous run; a lone point gives 1 and an empty list 0.
                if(i > 0 && !allhoriz && !allvert) {
                    break;
                }
                prevpt = thispt;
                firstrunlength++;
            }
        }

        /// <summary>
        /// Copies the point values into a 2-D array shaped like the rectangle and records the
        /// target range from the first point; CheckRectangle has already confirmed the layout.
        /// </summary>
        private void SetValuesIntoRectangle(List<Tuple<Point, MicroChartRangeFormat>> points, Point firstpt, bool firsthoriz,
            Int32 firstrunlength, List<Tuple<Range, object[,]>> thingsToSet) {

            object[,] values;
            Range thatRange;

            if(firsthoriz) {
                // Horizontal runs are rows: 6 points in runs of 3 give a 2 by 3 array filled row
                // by row.
                values = new object[points.Count / firstrunlength, firstrunlength];

                Int32 index = 0;
                for(int i = 0; i <= values.GetUpperBound(0); i++) {
                    for(int j = 0; j <= values.GetUpperBound(1); j++) {
                        Tuple<Point, MicroChartRangeFormat> point = points[index];
                        values[i, j] = GetValue(point);
                        index++;
                    }
                }
            } else {
                // Vertical runs are columns: the array has firstrunlength rows and is filled
                // column by column, matching the order the points arrive in.
                values = new object[firstrunlength, points.Count / firstrunlength];

                Int32 index = 0;
                for(int j = 0; j <= values.GetUpperBound(1); j++) {
                    for(int i = 0; i <= values.GetUpperBound(0); i++) {
                        Tuple<Point, MicroChartRangeFormat> point = points[index];
                        values[i, j] = GetValue(point);
                        index++;
                    }
                }
            }

            // Y is the row and X the column, so the range spans from the first point to the upper
            // bounds of the array.
            thatRange = (Range)Cells[firstpt.Y, firstpt.X, (firstpt.Y + values.GetUpperBound(0)), firstpt.X + values.GetUpperBound(1)];

            thingsToSet.Add(Tuple.Create(thatRange, values));
        }

        /// <summary>
        /// Splits the point list into maximal contiguous runs in the given direction and adds one
        /// stripe per run. Example: (1,1),(2,1),(3,1),(1,2),(2,2) gives stripes of 3 and 2.
        /// </summary>
        private void SplitValuesIntoStripes(List<Tuple<Point, MicroChartRangeFormat>> points, bool firsthoriz, List<Tuple<Range, object[,]>> thingsToSet) {
            if(firsthoriz) {
                int runstart = Int32.MinValue;
                // runlength starts negative so the first point opens a run without flushing an
                // empty one.
                Int32 runlength = Int32.MinValue;
                Point start = new Point(Int32.MinValue, Int32.MinValue);
                for(int i = 0; i < points.Count; i++) {
                    Tuple<Point, MicroChartRangeFormat> point = points[i];
                    // start holds the position the next point must have to extend the current run;
                    // any other point flushes the run and opens a new one at that point.
                    if(point.Item1 != start) {
                        if(runlength > 0) {
                            thingsToSet.Add(CreateHorizontalStripe(start.Y, runstart, runlength, points));
                        }
                        runstart = i;
                        start = point.Item1;
                        runlength = 0;
                    }
                    // Only X advances for horizontal runs, so start.Y still holds the run's row
                    // when the stripe is flushed.
                    start.Offset(1, 0);
                    runlength++;
                }
                if(runlength > 0) {
                    thingsToSet.Add(CreateHorizontalStripe(start.Y, runstart, runlength, points));
                }
            } else {
                int runstart = Int32.MinValue;
                Int32 runlength = Int32.MinValue;
                Point start = new Point(Int32.MinValue, Int32.MinValue);
                for(int i = 0; i < points.Count; i++) {
                    Tuple<Point, MicroChartRangeFormat> point = points[i];
                    if(point.Item1 != start) {
                        if(runlength > 0) {
                            thingsToSet.Add(CreateVerticalStripe(start.X, runstart, runlength, points));
                        }
                        runstart = i;
                        start = point.Item1;
                        runlength = 0;
                    }
                    // Only Y advances for vertical runs, so start.X is still the run's column at
                    // flush time.
                    start.Offset(0, 1);
                    runlength++;
                }
                if(runlength > 0) {
                    thingsToSet.Add(CreateVerticalStripe(start.X, runstart, runlength, points));
                }

            }
        }

        /// <summary>
        /// A cell without a chart yields empty text, which clears whatever the cell held.
        /// </summary>
        private static string GetValue(Tuple<Point, MicroChartRangeFormat> point) {
            return point.Item2 == null ? "" : point.Item2.InCellFormatters.Value;
        }

        /// <summary>
        /// Builds a one-row range starting at the column of points[firstindex] and a 1-by-runlength
        /// array of the matching values.
        /// </summary>
        private Tuple<Range, object[,]> CreateHorizontalStripe(int row, int firstindex, Int32 runlength, List<Tuple<Point, MicroChartRangeFormat>> points) {
            int col = points[firstindex].Item1.X;

            Range thatRange = (Range)Cells[row, col, row, col + runlength - 1];
            object[,] values = new object[1, runlength];
            for(int i = 0; i < runlength; i++) {
                Tuple<Point, MicroChartRangeFormat> point = points[firstindex + i];
                values[0, i] = GetValue(point);
            }

            return Tuple.Create(thatRange, values);
        }

        /// <summary>
        /// Vertical counterpart: a one-column range from the row of points[firstindex], with values
        /// in a runlength-by-1 array.
        /// </summary>
        private Tuple<Range, object[,]> CreateVerticalStripe(int column, int firstindex, Int32 runlength, List<Tuple<Point, MicroChartRangeFormat>> points) {
            int row = points[firstindex].Item1.Y;

            Range thatRange = (Range)Cells[row, column, row + runlength - 1, column];
            object[,] values = new object[runlength, 1];
            for(int i = 0; i < runlength; i++) {
                Tuple<Point, MicroChartRangeFormat> point = points[firstindex + i];
                values[i, 0] = GetValue(point);
            }

            return Tuple.Create(thatRange, values);
        }

        /// <summary>
        /// Confirms that the points tile a rectangle made of equal runs: the count must divide
        /// evenly by the run length, and each run must start one step across from the previous
        /// run's start.
        /// </summary>
        private bool CheckRectangle(List<Tuple<Point, MicroChartRangeFormat>> points, Int32 firstrunlength, Directions direction) {
            if((points.Count % firstrunlength) != 0) {
                return false;
            }

            Point start, expectedPoint;
            start = expectedPoint = points[0].Item1;
            int offsetx = direction == Directions.Horizontal ? 1 : 0;
            int offsety = direction == Directions.Vertical ? 1 : 0;

            for(int index = firstrunlength; index < points.Count; index++) {
                // For horizontal runs a new run begins one row below the previous start, and
                // points within a run step one column right; vertical runs swap the two axes.
                if((index % firstrunlength) == 0) {
                    start.Offset(offsety, offsetx);
                    expectedPoint = start;
                } else {
                    expectedPoint.Offset(offsetx, offsety);
                }
                if(points[index].Item1 != expectedPoint) {
                    return false;
                }
            }

            return true; //we have checked them all and they appear to be in a perfect rectangle.
        }


        /// <summary>
        /// Renders a compare chart per cell with a value; the cell's own background colour is
        /// passed as the fill so the chart blends with it.
        /// </summary>
        public override void AddCompareChart(IList<string> parameters, MicroCompareChartArguments arguments, Int32 ColourVal1, Int32 ColourVal2, Int32 ColourNegVal1, Int32 ColourNegVal2, float Width, double min, double max) {
            List<Tuple<Point, MicroChartRangeFormat>> cells = new List<Tuple<Point, MicroChartRangeFormat>>(arguments.Count);
            string strFontName = null;

            for(int idx = 0; idx < arguments.Count; idx++) {
                MicroCompareChartArgument oArgs = arguments[idx];
                MicroChartRangeFormat microChartParams;
                if(!oArgs.Value.HasValue) {
                    microChartParams = null;
                } else {
                    Range cell = (Range)Cells[oArgs.Cell];
                    double value = oArgs.Value.Value;
                    int fillColor = ColorTranslator.ToOle(cell.BackColor);

                    // If cell has transparent color, show the compare chart in white background - XCD-3003
                    if(cell.BackColor.IsEmpty || cell.BackColor.IsTransparent()) {
                        fillColor = ColorTranslator.ToOle(Color.White);
                    }

                    InCellFormatterCollection InCellChart = InCellChartRenderer.GenerateCompareChart(
                        value,
                        ColourVal1, ColourVal2, ColourNegVal1, ColourNegVal2, (Int32)Width, min, max, oArgs.RefValue, arguments.SpliceAtValue,
                        arguments.SpliceAtLength,
                        arguments.ChartType,
                        fillColor);

                    microChartParams = new MicroChartRangeFormat(cell, InCellChart);
                    strFontName = InCellChart.FontName;
                }

                cells.Add(Tuple.Create(oArgs.Cell, microChartParams));
            }

            ApplyMicrocharts(cells, strFontName);
        }

        /// <summary>
        /// Each call also receives the row index and the collection's SharedState, so the renderer
        /// is given the position of each cell within the batch.
        /// </summary>
        public override void AddMicroWaterfallChart(IList<string> parameters, MicroWaterfallArguments arguments, Int32 length, Int32 ColourPos, Int32 ColourNeg, Int32 ColourPosTotal, Int32 ColourNegTotal, Int32 DataLabelAlign, Int32 ColourDataLabel, string FormatString, string FontName, float FontSize, double min, double max, Int32 inlineAxisType) {
            List<Tuple<Point, MicroChartRangeFormat>> cells = new List<Tuple<Point, MicroChartRangeFormat>>(arguments.Count);
            string strFontName = null;

            for(int idx = 0; idx < arguments.Count; idx++) {
                MicroWaterfallArgument arg = arguments[idx];
                MicroChartRangeFormat microChartParams;
                if(arg.Values == null) {
                    microChartParams = null;
                } else {
                    InCellFormatterCollection InCellChart = InCellChartRenderer.GenerateWaterfall(
                        arg.Values, arg.PointType, (Int32)length, ColourPos, ColourNeg, ColourPosTotal, ColourNegTotal,
                        (InCellBarLabelType)DataLabelAlign, ColourDataLabel, FormatString, FontName,
                        FontSize, min, max, Workbook.CurrentCulture, idx, arguments.SharedState, (InCellInLineAxisType)inlineAxisType);

                    microChartParams = new MicroChartRangeFormat((Range)Cells[arg.Cell], InCellChart);
                    strFontName = InCellChart.FontName;
                }

                cells.Add(Tuple.Create(arg.Cell, microChartParams));
            }

            ApplyMicrocharts(cells, strFontName);
        }


        /// <summary>
        /// A lolliplot is rendered even for a missing value when an inline axis type is set, so
        /// axis-only cells still get output.
        /// </summary>
        public override void AddLolliPlot(IList<string> parameters, MicroLolliplotArguments arguments,
          int ColourBar, int ColourPop, int ColourNegBar, int ColourNegPop, float Width, double min, double max, Int32 ColourRef,
          bool blnSquare, InCellBarLabelType dataLabelAlignment, Int32 datalabelcolor, string formatstring, string oFontName,
          float fontsize, InCellInLineAxisType inlineaxistype) {
            List<Tuple<Point, MicroChartRangeFormat>> cells = new List<Tuple<Point, MicroChartRangeFormat>>(arguments.Count);
            string strFontName = null;

            for(int idx = 0; idx < arguments.Count; idx++) {
                MicroLolliplotArgument arg = arguments[idx];
                MicroChartRangeFormat microChartParams;
                if(!arg.Value.HasValue && inlineaxistype == InCellInLineAxisType.None) {
                    microChartParams = null;
                } else {
                    double? val = arg.Value;
                    bool reverseFormats = arg.ReverseFormatting;
                    InCellFormatterCollection InCellChart = InCellChartRenderer.GenerateLolliPlot(
                      val, ColourBar, ColourPop, ColourNegBar, ColourNegPop, (Int32)Width, min, max, arg.RefValue, ColourRef,
                      blnSquare, dataLabelAlignment, datalabelcolor, formatstring, oFontName, fontsize, Workbook.CurrentCulture, idx, arguments.SharedState, reverseFormats, inlineaxistype);

                    microChartParams = new MicroChartRangeFormat((Range)Cells[arg.Cell], InCellChart);
                    strFontName = InCellChart.FontName;
                }
                cells.Add(Tuple.Create(arg.Cell, microChartParams));
            }

            ApplyMicrocharts(cells, strFontName);
        }


        /// <summary>
        /// Renders a dot plot per cell; stack values follow the same carry-forward rule as
        /// sparkline banding, so series past the end of stackValues reuse the last one.
        /// </summary>
        public override void AddSparkDotPlot(IList<string> parameters, MicroDotArguments arguments, long Length, Int32 plotType, Int32 stackType, Int32 stackValueType, Double?[][] stackValues, Int32 Colour1, Int32 Colour2, Int32 Colour3, Int32 Colour4, Int32 Colour5, Int32 Colour6, Int32 Colour7, Int32 Colour8, double min, double max, double ymin, double ymax) {
            Double?[] firstStackValues = null;

            List<Tuple<Point, MicroChartRangeFormat>> cells = new List<Tuple<Point, MicroChartRangeFormat>>(arguments.Count);
            string strFontName = null;

            for(int series = 0; series < arguments.Count; series++) {
                MicroDotArgument args = arguments[series];
                MicroChartRangeFormat microChartParams;
                if(args.Values == null) {
                    microChartParams = null;
                } else {
                    if(stackValues != null && series < stackValues.Length) {
                        firstStackValues = stackValues[series];
                    }
                    InCellFormatterCollection InCellChart = InCellChartRenderer.GenerateDotPlot(args.Values, plotType, stackType, stackValueType, firstStackValues,
                      (Int32)Length, new Int32[] {
                            Colour1, Colour2, Colour3,
                            Colour4, Colour5, Colour6,
                            Colour7, Colour8
                      }, min, max, ymin, ymax);

                    microChartParams = new MicroChartRangeFormat((Range)Cells[args.Cell], InCellChart);
                    strFontName = InCellChart.FontName;
                }

                cells.Add(Tuple.Create(args.Cell, microChartParams));
            }

            ApplyMicrocharts(cells, strFontName);
        }

        /// <summary>
        /// Each candle receives the series' previous close value together with the shared colours
        /// and optional min and max.
        /// </summary>
        public override void AddSparkCandle(IList<string> parameters, SparkCandleArguments arguments, long Length, Int32 Colour1, Int32 Colour2, Int32 Colour3, double? min, double? max) {
            List<Tuple<Point, MicroChartRangeFormat>> cells = new List<Tuple<Point, MicroChartRangeFormat>>(arguments.Count);
            string strFontName = null;

            for(int idx = 0; idx < arguments.Count; idx++) {
                var arg = arguments[idx];
                MicroChartRangeFormat microChartParams;
                if(arg.Values == null) {
                    microChartParams = null;
                } else {
                    InCellFormatterCollection InCellChart = InCellChartRenderer.GenerateCandle(arg.Values, (Int32)Length, new Int32[] {
                            Colour1, Colour2, Colour3
                    }, min, max, arg.PrevCloseValue);

                    microChartParams = new MicroChartRangeFormat((Range)Cells[arg.Cell], InCellChart);
                    strFontName = InCellChart.FontName;
                }

                cells.Add(Tuple.Create(arg.Cell, microChartParams));
            }

            ApplyMicrocharts(cells, strFontName);
        }

        /// <summary>
        /// Renders a box plot per cell, picking percentiles and the two extra value series per row.
        /// </summary>
        public override void AddMicroBoxChart(IList<string> parameters, MicroBoxArguments arguments, long Length, Int32 Colour1, Int32 Colour2, Int32 Colour3, Int32 Colour4, Int32 Colour5, Int32 Colour6, Int32 Colour7, Int32 Colour8, double[][] Percentiles, double? min, double? max, InCellBoxValType whiskerType, InCellBoxValType dotType, double?[][] vals1, int colorVals1, double?[][] vals2, int colorVals2, InCellBoxMarkerType oVal1Type, InCellBoxMarkerType oVal2Type) {
            double[] firstPercentile = null;

            List<Tuple<Point, MicroChartRangeFormat>> cells = new List<Tuple<Point, MicroChartRangeFormat>>(arguments.Count);
            string strFontName = null;

            for(int idx = 0; idx < arguments.Count; idx++) {
                MicroBoxArgument arg = arguments[idx];
                MicroChartRangeFormat microChartParams;
                if(arg.Values == null) {
                    microChartParams = null;
                } else {
                    // When Percentiles is shorter than the argument list, later rows reuse the
                    // last percentile set assigned.
                    if(idx < Percentiles.Length) {
                        firstPercentile = Percentiles[idx];
                    }
                    double?[] final1 = null;
                    double?[] final2 = null;
                    if(vals1 != null) {
                        // The index is clamped to the last entry: with vals1 of length 2, row 5
                        // uses vals1[1].
                        final1 = vals1[Math.Min(idx, vals1.Length - 1)];
                    }
                    if(vals2 != null) {
                        final2 = vals2[Math.Min(idx, vals2.Length - 1)];
                    }

                    InCellFormatterCollection InCellChart = InCellChartRenderer.GenerateBoxPlot(arg.Values, (Int32)Length, new Int32[] {
                            Colour1, Colour2, Colour3,
                            Colour4, Colour5, Colour6,
                            Colour7, Colour8
                    }, firstPercentile, min, max, whiskerType, dotType, final1, colorVals1, final2, colorVals2, oVal1Type, oVal2Type);

                    microChartParams = new MicroChartRangeFormat((Range)Cells[arg.Cell], InCellChart);
                    strFontName = InCellChart.FontName;
                }

                cells.Add(Tuple.Create(arg.Cell, microChartParams));
            }

            ApplyMicrocharts(cells, strFontName);
        }

        /// <summary>
        /// Renders a bar chart per cell, passing the row index and SharedState to the renderer like
        /// the waterfall and lolliplot methods.
        /// </summary>
        public override void AddMicroBarChart(IList<string> parameters, MicroBarArguments arguments, long LongestBarLength, Int32 Colour1, Int32 Colour2, Int32 Colour3, Int32 Colour4, Int32 Colour5, Int32 Colour6, Int32 Colour7, Int32 Colour8, Int32 DataLabelAlign, Int32 ColourDataLabel, string FormatString, string FontName, float FontSize, bool IsStacked, bool ShowZeroBars, double min, double max, InCellInLineAxisType inlineAxisType) {
            List<Tuple<Point, MicroChartRangeFormat>> cells = new List<Tuple<Point, MicroChartRangeFormat>>(arguments.Count);
            string strFontName = null;
            for(int idx = 0; idx < arguments.Count; idx++) {
                MicroBarArgument arg = arguments[idx];
                MicroChartRangeFormat iccf;
                if(arg.Values == null) {
                    iccf = null;
                } else {
                    int[] colors;
                    // ReverseFormat swaps the first four colours with the last four before
                    // rendering.
                    if(arg.ReverseFormat) {
                        colors = new Int32[] {
                                      Colour5, Colour6, Colour7, Colour8,
                                      Colour1, Colour2, Colour3, Colour4, };
                    } else {
                        colors = new Int32[] {
                                      Colour1, Colour2, Colour3, Colour4,
                                      Colour5, Colour6, Colour7, Colour8, };
                    }
                    InCellFormatterCollection iccfc = InCellChartRenderer.GenerateBar(
                      arg.Values, IsStacked, (Int32)LongestBarLength, colors, (InCellBarLabelType)DataLabelAlign, ColourDataLabel,
                      FormatString, FontName, FontSize, ShowZeroBars, min, max, Workbook.CurrentCulture, idx, arguments.SharedState, inlineAxisType);

                    iccf = new MicroChartRangeFormat((Range)Cells[arg.Cell], iccfc);
                    strFontName = iccfc.FontName;
                }
                cells.Add(Tuple.Create(arg.Cell, iccf));
            }
            ApplyMicrocharts(cells, strFontName);
        }

        /// <summary>
        /// Renders an axis once and returns its text and font; min and max are passed by reference
        /// to GenerateAxis, so the caller sees any values it changes.
        /// </summary>
        public static string GetMicroAxis(Workbook book, ref double min, ref double max, double units,
                            long width, Int32 tickmarkLabelStyle, bool autoUnits, bool autoRoundMinMax, Int32 numberTickmarks, string numberFormatTickmarkLabel, out string FontName, SharedStateResults state = null) {

            InCellFormatterCollection iccfc = InCellChartRenderer.GenerateAxis(1, ref min, ref max, units, (int)width, (InCellAxisLabelStyle)tickmarkLabelStyle, autoRoundMinMax, autoUnits, numberTickmarks, numberFormatTickmarkLabel, book.CurrentCulture, state);
            FontName = iccfc.FontName;
            return iccfc.Value;
        }

        public override void AddMicroAxisChart(List<Point> AxisCells, ref double min, ref double max, double units,
                            long width, Int32 tickmarkLabelStyle, bool autoRoundMinMax, bool autoUnits, Int32 numberTickmarks, string numberFormatTickmarkLabel, string label) {
            // An empty cell list returns early, so min and max are left untouched and no axis is
            // generated.
            if(AxisCells.Count == 0) {
                return;
            }

            InCellFormatterCollection iccfc = InCellChartRenderer.GenerateAxis(1, ref min, ref max,
                                                    units, (Int32)width, (InCellAxisLabelStyle)tickmarkLabelStyle, autoRoundMinMax, autoUnits,
                                                    numberTickmarks, numberFormatTickmarkLabel, Workbook.CurrentCulture);

            var axisFormats = new List<MicroChartRangeFormat>();
            // Every axis cell gets the same text, an empty number format and the axis font; points
            // are read as column X and row Y.
            foreach(Point oCell in AxisCells) {
                var cell = Cells[oCell.Y, oCell.X] as Range;
                cell.Value = iccfc.Value;
                cell.NumberFormat = "";
                cell.ExcelRange.Font.Name = iccfc.FontName;

                axisFormats.Add(new MicroChartRangeFormat(cell, iccfc));
            }

            // The axis formats go straight to ApplyInCellFormats, bypassing ApplyMicrocharts
            // because the text was already written above.
            ApplyInCellFormats(axisFormats);
            foreach(var axises in axisFormats) {
                // for axises, set the text alignment to be left - so they do not slant
                axises.Range.TextAlignment = TalmeVio.Model.CellFormat.HorizontalAlignments.Left;
            }
        }

        /// <summary>
        /// Renders a horizon chart per cell, resolving min and max exactly as the column and
        /// sparkline methods do.
        /// </summary>
        public override void AddSparkHorizon(IList<string> parameters, MicroLineArguments arguments, Int32[] Colours, Int32[] ColoursNegative, Int32 ScaleFactor, bool UseMin, double MinVal, bool UseMax, double MaxVal, Int32 missingValueHandling, bool blnFlipped) {
            List<Tuple<Point, MicroChartRangeFormat>> cells = new List<Tuple<Point, MicroChartRangeFormat>>(arguments.Count);
            string strFontName = null;

            foreach(MicroLineArgument oArgs in arguments) {
                MicroChartRangeFormat microChartParams;
                if(oArgs.Values == null) {
                    microChartParams = null;
                } else {

                    bool blnHaveMin;
                    double dMin;
                    if(oArgs.Minimum.HasValue) {
                        blnHaveMin = true;
                        dMin = oArgs.Minimum.Value;
                    } else {
                        blnHaveMin = UseMin;
                        dMin = MinVal;
                    }
                    bool blnHaveMax;
                    double dMax;
                    if(oArgs.Maximum.HasValue) {
                        blnHaveMax = true;
                        dMax = oArgs.Maximum.Value;
                    } else {
                        blnHaveMax = UseMax;
                        dMax = MaxVal;
                    }

                    double? dMaxVal = null;
                    if(blnHaveMax) dMaxVal = dMax;

                    double? dMinVal = null;
                    if(blnHaveMin) dMinVal = dMin;

                    InCellFormatterCollection InCellChart = InCellChartRenderer.GenerateHorizon(oArgs.Values, Colours, ColoursNegative
                          , ScaleFactor, dMinVal, dMaxVal, (InCellMissingValueType)missingValueHandling, blnFlipped
                          );

                    microChartParams = new MicroChartRangeFormat((Range)Cells[oArgs.Cell], InCellChart);
                    strFontName = InCellChart.FontName;
                }
                cells.Add(Tuple.Create(oArgs.Cell, microChartParams));
            }
            ApplyMicrocharts(cells, strFontName);
        }

        /// <summary>
        /// Renders a bullet graph per cell with a value; each per-cell setting falls back to its
        /// shared counterpart.
        /// </summary>
        public override void AddBulletGraphChart(IList<string> parameters, MicroBulletArguments arguments, Int32 ColourPerformance, Int32 Colour1, Int32 Colour2, Int32 Colour3, Int32 Colour4, Int32 Colour5, Int32 bulletGraphType, float Width, Int32 ColourReference, double referenceValue, Int32 ColourProjection, double projectionValue, Int32 ColourReference2, double reference2Value, double[] rangeOrder, double[] QualativeRanges) {
            List<Tuple<Point, MicroChartRangeFormat>> cells = new List<Tuple<Point, MicroChartRangeFormat>>(arguments.Count);
            string strFontName = null;

            for(int idx = 0; idx < arguments.Count; idx++) {
                MicroBulletArgument arg = arguments[idx];
                MicroChartRangeFormat microChartParams;
                if(!arg.Value.HasValue) {
                    microChartParams = null;
                } else {
                    double value = arg.Value.Value;
                    double[] ranges = MicroChartBase.ConvertNullableToNonNullable<double>(arg.Ranges);
                    // Per-cell ranges win, then the shared QualativeRanges, then the fixed default
                    // passed to GenerateBullet below.
                    ranges = ranges ?? QualativeRanges;

                    double reference1 = (arg.Reference1.HasValue) ? arg.Reference1.Value : referenceValue;
                    double reference2 = (arg.Reference2.HasValue) ? arg.Reference2.Value : reference2Value;
                    double projection = (arg.Projection.HasValue) ? arg.Projection.Value : projectionValue;
                    // Reverse comes from the cell, else rangeOrder[idx], else rangeOrder[0] when
                    // the array is shorter, else 1. Example: rangeOrder {1, -1} and idx 3 give 1.
                    double reverse = (arg.Reverse.HasValue) ? arg.Reverse.Value :
                           (rangeOrder != null && rangeOrder.Length > 0) ? ((rangeOrder.Length > idx) ? rangeOrder[idx] : rangeOrder[0])
                           : 1;

                    InCellFormatterCollection InCellChart = InCellChartRenderer.GenerateBullet(
                        value, ColourPerformance, ranges == null ? new double[] { 0, 0.8, 1.2, 2.0 } : ranges,
                        new Int32[] {
                            Colour1, Colour2,
                            Colour3, Colour4, Colour5
                        }, (InCellBulletType)bulletGraphType, (Int32)Width, ColourReference, reference1,
                            ColourProjection, projection, ColourReference2, reference2
                            , reverse
                            , Workbook.CurrentCulture
                        );

                    microChartParams = new MicroChartRangeFormat((Range)Cells[arg.Cell], InCellChart);
                    strFontName = InCellChart.FontName;
                }

                cells.Add(Tuple.Create(arg.Cell, microChartParams));
            }

            ApplyMicrocharts(cells, strFontName);
        }

        /// <summary>
        /// Renders an icon per cell with a value; per-cell colours, borders, order and shapes
        /// override the shared settings position by position.
        /// </summary>
        public override void AddMicroIconChart(IList<string> parameters, MicroIconArguments arguments, string iconSet, string operatorSet, int rangeCount, double Border1, double Border2, double Border3, double Border4, int Colour1, int Colour2, int Colour3, int Colour4, int Colour5, int RangeOrder, string label, int colourRangeCount, string colourOperatorSet, double colourBorder1, double colourBorder2, double colourBorder3, double colourBorder4, int colourOrder) {
            List<Tuple<Point, MicroChartRangeFormat>> cells = new List<Tuple<Point, MicroChartRangeFormat>>(arguments.Count);
            string strFontName = null;

            foreach(MicroIconArgument oArgs in arguments) {
                MicroChartRangeFormat microChartParams;
                if(!oArgs.Value.HasValue) {
                    microChartParams = null;
                } else {
                    double value = oArgs.Value.Value;

                    int colour1 = Colour1;
                    int colour2 = Colour2;
                    int colour3 = Colour3;
                    int colour4 = Colour4;
                    int colour5 = Colour5;
                    // Only positions present and non-null in the cell's arrays override; Colours
                    // {null, 7} changes colour2 alone.
                    if(oArgs.Colours != null) {
                        if(oArgs.Colours.Length > 0 && oArgs.Colours[0].HasValue) {
                            colour1 = (int)oArgs.Colours[0].Value;
                        }
                        if(oArgs.Colours.Length > 1 && oArgs.Colours[1].HasValue) {
                            colour2 = (int)oArgs.Colours[1].Value;
                        }
                        if(oArgs.Colours.Length > 2 && oArgs.Colours[2].HasValue) {
                            colour3 = (int)oArgs.Colours[2].Value;
                        }
                        if(oArgs.Colours.Length > 3 && oArgs.Colours[3].HasValue) {
                            colour4 = (int)oArgs.Colours[3].Value;
                        }
                        if(oArgs.Colours.Length > 4 && oArgs.Colours[4].HasValue) {
                            colour5 = (int)oArgs.Colours[4].Value;
                        }
                    }

                    double border1 = Border1;
                    double border2 = Border2;
                    double border3 = Border3;
                    double border4 = Border4;
                    if(oArgs.Ranges != null) {
                        if(oArgs.Ranges.Length > 0 && oArgs.Ranges[0].HasValue) {
                            border1 = oArgs.Ranges[0].Value;
                        }
                        if(oArgs.Ranges.Length > 1 && oArgs.Ranges[1].HasValue) {
                            border2 = oArgs.Ranges[1].Value;
                        }
                        if(oArgs.Ranges.Length > 2 && oArgs.Ranges[2].HasValue) {
                            border3 = oArgs.Ranges[2].Value;
                        }
                        if(oArgs.Ranges.Length > 3 && oArgs.Ranges[3].HasValue) {
                            border4 = oArgs.Ranges[3].Value;
                        }
                    }

                    int rangeOrder = oArgs.Reverse == null ? RangeOrder : (int)oArgs.Reverse;
                    // Per-cell shape names are joined with "|" into one icon set string that
                    // replaces the shared one.
                    string iconSetToUse = oArgs.Shapes == null ? iconSet : string.Join("|", oArgs.Shapes);

                    InCellFormatterCollection InCellChart = InCellChartRenderer.GenerateIcons(value, iconSetToUse, operatorSet, rangeCount, new[] { border1, border2, border3, border4 }, new[] { colour1, colour2, colour3, colour4, colour5 }, rangeOrder, oArgs.ColourValue, colourRangeCount, colourOperatorSet, new double[] { colourBorder1, colourBorder2, colourBorder3, colourBorder4 }, colourOrder);
                    microChartParams = new MicroChartRangeFormat((Range)Cells[oArgs.Cell], InCellChart);
                    strFontName = InCellChart.FontName;
                }
                cells.Add(Tuple.Create(oArgs.Cell, microChartParams));
            }
            ApplyMicrocharts(cells, strFontName);
        }

        /// <summary>
        /// All heat-map settings come from the argument collection; only the value varies per cell.
        /// </summary>
        public override void AddHeatMapChart(IList<string> parameters, MicroHeatmapArguments Arguments, string label) {
            List<Tuple<Point, MicroChartRangeFormat>> cells = new List<Tuple<Point, MicroChartRangeFormat>>(Arguments.Count);
            string strFontName = null;

            foreach(MicroHeatmapArgument oArgs in Arguments) {
                MicroChartRangeFormat microChartParams;
                if(!oArgs.Value.HasValue) {
                    microChartParams = null;
                } else {
                    double value = oArgs.Value.Value;

                    InCellFormatterCollection InCellChart = InCellChartRenderer.GenerateHeatMap(value, Arguments.Icon, Arguments.StartColour, Arguments.EndColour, Arguments.MidColour, Arguments.StepCount, Arguments.Min, Arguments.Max);
                    microChartParams = new MicroChartRangeFormat((Range)Cells[oArgs.Cell], InCellChart);
                    strFontName = InCellChart.FontName;
                }
                cells.Add(Tuple.Create(oArgs.Cell, microChartParams));
            }
            ApplyMicrocharts(cells, strFontName);
        }

        /// <summary>
        /// The set of cells accepting writeback, persisted by WriteCustomElements and restored by
        /// ReadCustomElement.
        /// </summary>
        public Range WriteableCells { get; set; }
        public DynamicDictionary<TalmeVio.Model.Range, WritebackCell> WriteableFormulae { get; private set; }

        public TalmeVio.Model.Range WritebackHighlightDataRange { get; private set; }

        /// <summary>
        /// Each of the three Add methods unions a cell into its accumulated range; the first call
        /// unions with a null existing range.
        /// </summary>
        public void AddWritebackHighlightDataCell(Range cell) {
            WritebackHighlightDataRange = cell.Union(WritebackHighlightDataRange);
        }

        public TalmeVio.Model.Range WritebackHighlightMemberRange { get; private set; }

        public void AddWritebackHighlightMemberCell(Range cell) {
            WritebackHighlightMemberRange = cell.Union(WritebackHighlightMemberRange);
        }

        public TalmeVio.Model.Range WritebackUnhighlightRange { get; private set; }

        public void AddWritebackUnhighlightCell(Range cell) {
            WritebackUnhighlightRange = cell.Union(WritebackUnhighlightRange);
        }

        /// <summary>
        /// Resets all three highlight ranges to null in one statement.
        /// </summary>
        public void ClearWritebackHighlightCells() {
            WritebackHighlightMemberRange = WritebackHighlightDataRange = WritebackUnhighlightRange = null;
        }

        /// <summary>
        /// Looks up a chart object by name without regard to case, returning null when none
        /// matches.
        /// </summary>
        public Excel.Chart FindExcelChart(string ChartName) {
            using(ExcelSafeLocale.BeginSafeLocale()) {
                Excel.ChartObjects charts = (Excel.ChartObjects)ExcelWorksheet.ChartObjects();
                // ChartObjects.Item is one-based, so the loop runs from 1 to Count.
                for(int i = 1; i <= charts.Count; i++) {
                    Excel.ChartObject oChartObj = (Excel.ChartObject)charts.Item(i);

                    // Check the chart's name
                    if(string.Equals(oChartObj.Name, ChartName, StringComparison.CurrentCultureIgnoreCase)) {
                        return oChartObj.Chart;
                    } else if(oChartObj.Chart.Shapes.Count > 0) {
                        // Some charts in excel don't return their dashboard name as itself, but as the name of the first shape
                        foreach(Excel.Shape shape in oChartObj.Chart.Shapes) {
                            if(string.Equals(shape.Name, ChartName, StringComparison.CurrentCultureIgnoreCase)) {
                                // When a shape inside the chart carries the requested name, the
                                // chart object is renamed to match, so later lookups succeed on
                                // the first test.
                                oChartObj.Name = ChartName;
                                return oChartObj.Chart;
                            }
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Parameters arrive column first but Cells is indexed row first. A null or invalid
        /// WriteableCells is replaced by this one cell; a cell already included is not added again.
        /// </summary>
        public void AddWriteableCell(int Column, int Row) {
            if(WriteableCells == null || !WriteableCells.IsValid) {
                WriteableCells = (Range)Cells[Row, Column];
                return;
            }

            if(!WriteableCells.ContainsPoint(new Point(Column, Row))) {
                WriteableCells = (Range)Cells[Row, Column].Union(WriteableCells);
            }
        }

        /// <summary>
        /// Rebuilds WriteableCells from the elements of WriteableCells whose Location lies outside
        /// range; removing every cell leaves it null.
        /// </summary>
        public void RemoveWriteableCell(Range range) {
            Range newRange = null;
            foreach(TalmeVio.Model.Range loopRange in WriteableCells) {
                if(!range.ContainsPoint(loopRange.Location)) {
                    newRange = (Range)loopRange.Union(newRange);
                }
            }

            WriteableCells = newRange;
        }

        /// <summary>
        /// Lazily yields controls of type T from three sources in order: the dashboard's controls
        /// when IsDashboard, each dimension slicer list's controls, then the ActiveX controls on
        /// the sheet.
        /// </summary>
        public override IEnumerable<T> GetOleObjects<T>() {

            if(IsDashboard) {
                foreach(var ctrl in (List<object>)Dashboard.GetControls(typeof(T))) {
                    T o = ctrl as T;
                    if(o != null) {
                        yield return o;
                    }
                }
            }
            foreach(DimensionSlicerList ctrl in DimensionSlicerLists) {
                foreach(var o1 in (List<object>)ctrl.GetControls(typeof(T))) {
                    T o2 = o1 as T;
                    if(o2 != null) {
                        yield return o2;
                    }
                }
            }
            // The safe-locale scope covers only the OLE object loop and stays open between yields
            // of this iterator.
            using(ExcelSafeLocale.BeginSafeLocale()) {
                foreach(Excel.OLEObject shape in ExcelWorksheet.OLEObjects()) {
                    T result;
                    if(shape.TryGetActiveXControl(out result)) {
                        yield return result;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first control that satisfies the predicate, in GetOleObjects order, or
        /// default(T) when none does.
        /// </summary>
        public override T GetOleObject<T>(Predicate<T> predicate) {
            foreach(T ctrl in this.GetOleObjects<T>()) {
                if(predicate(ctrl)) {
                    return ctrl;
                }
            }

            return default(T);
        }

        /// <summary>
        /// Returns the window split as zero-based offsets: SplitColumn 3 and SplitRow 2 give (2,
        /// 1), and no split, where both are 0, gives (-1, -1).
        /// </summary>
        public override Point GetSplitInfo() {
            Point p = new Point(0, 0);

            Excel.Worksheet oActiveSheet = ExcelWorksheet.Application.ActiveSheet as Excel.Worksheet;
            // Events and screen updating are suspended while this sheet is briefly activated to
            // read Windows[1], and the previously active sheet is reactivated before the scope
            // ends.
            using(new ExcelHideUpdate(ExcelWorksheet.Application, SuspendItems.Events | SuspendItems.ScreenUpdating)) {
                ExcelWorksheet.Activate();
                Excel.Window helper = ExcelWorksheet.Application.Windows[1];
                p = new Point(helper.SplitColumn - 1, helper.SplitRow - 1);
                oActiveSheet.Activate();
            }

            return p;
        }

        /// <summary>
        /// Deletes grid-label OLE objects whose grid no longer exists or now hides its dimension
        /// labels.
        /// </summary>
        public void RemoveExtraGridLabels() {
            Excel.OLEObjects oOleObjects = ExcelWorksheet.OLEObjects(Type.Missing) as Excel.OLEObjects;
            if(oOleObjects == null) {
                return;
            }

            // Walks from the last item to the first so deleting an item does not shift the indexes
            // still to be visited.
            for(int i = oOleObjects.Count; i >= 1; i--) {
                Excel.OLEObject shpObj = oOleObjects.Item(i) as Excel.OLEObject;
                if(shpObj != null) {
                    if(shpObj.ShapeRange != null) {
                        string altText = shpObj.ShapeRange.AlternativeText;

                        if(altText != null && altText.StartsWith("XL3GRIDLABEL")) {
                            // The alt text is split on ':' and the second part parsed as the
                            // grid's Guid; text without a parsable Guid is left alone.
                            string[] s = altText.Split(':');
                            System.Guid xl3guid;
                            if(s.Length >= 2 && System.Guid.TryParse(s[1], out xl3guid)) {
                                TalmeVio.Model.Grid xl3grid = base.Grids[xl3guid];
                                if(xl3grid == null || xl3grid.HideDimensionLabels) {
                                    shpObj.Delete();
                                }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Reports content protection; setting it protects or unprotects with ProtectionPassword
        /// when one is set.
        /// </summary>
        public override bool IsProtected {
            get {
                return ExcelWorksheet.ProtectContents;
            }
            set {
                if(value) {
                    if(!string.IsNullOrEmpty(ProtectionPassword)) {
                        ExcelWorksheet.Protect(ProtectionPassword, Contents: true);
                    } else {
                        ExcelWorksheet.Protect(Contents: true);
                    }
                } else {
                    // Any Unprotect failure, such as a password Excel rejects, is swallowed, so
                    // the sheet may remain protected.
                    try {
                        if(!string.IsNullOrEmpty(ProtectionPassword)) {
                            ExcelWorksheet.Unprotect(ProtectionPassword);
                        } else {
                            ExcelWorksheet.Unprotect();
                        }
                    } catch {
                        // Do nothing
                    }
                }
            }
        }

        #region IDisposable Members
        /// <summary>
        /// Runs the cleanup and suppresses the finalizer, since the COM reference has already been
        /// released.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag is not consulted, so Dispose and the finalizer do the same work:
        /// dispose every disposable dimension label, then release the COM worksheet.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if(DimensionLabels != null) {
                foreach(IDisposable label in this.DimensionLabels.Values.SelectMany(dict => dict.Values).OfType<IDisposable>()) {
                    label.Dispose();
                }
            }
            // FinalReleaseComObject drops the runtime wrapper's references to the sheet; nulling
            // the property makes a second call skip this step.
            if(ExcelWorksheet != null) {
                Marshal.FinalReleaseComObject(ExcelWorksheet);
                ExcelWorksheet = null;
            }
        }

        ~Worksheet() {
            Dispose(false);
        }
        #endregion
        #region chartEvents

        /// <summary>
        /// Holds the charts already hooked, so repeated HookChartEvents calls do not attach
        /// duplicate handlers.
        /// </summary>
        private HashSet<Excel.Chart> _hookedCharts;

        public void HookChartEvents() {
            using(ExcelSafeLocale.BeginSafeLocale()) {
                Excel.ChartObjects charts = (Excel.ChartObjects)ExcelWorksheet.ChartObjects();
                for(int i = 1; i <= charts.Count; i++) {
                    Excel.ChartObject chartObj = (Excel.ChartObject)charts.Item(i);
                    Excel.Chart chart = chartObj.Chart;
                    // Each chart is hooked once, however often the sheet is hooked.
                    if(!_hookedCharts.Add(chart))
                        continue;
                    // chartObj is declared inside the loop, so each lambda captures its own chart
                    // object and reports the right chart to the Workbook.
                    chart.Calculate += () => Chart_Calculate(chartObj);
                    chart.Resize += () => Chart_Resize(chartObj);
                    chart.SeriesChange += (seriesIndex, pointIndex) => Chart_SeriesChange(chartObj, seriesIndex, pointIndex);
                }
            }
        }

        /// <summary>
        /// The three chart handlers forward to the Workbook, passing this sheet and the chart
        /// object.
        /// </summary>
        private void Chart_Calculate(Excel.ChartObject chartObj) {
            this.Workbook.OnChartCalculate(this, chartObj);
        }

        private void Chart_Resize(Excel.ChartObject chartObj) {
            this.Workbook.OnChartResize(this, chartObj);
        }

        private void Chart_SeriesChange(Excel.ChartObject chartObj, int SeriesIndex, int PointIndex) {
            this.Workbook.OnChartSeriesChange(this, chartObj, SeriesIndex, PointIndex);
        }
        #endregion
        /// <summary>
        /// Created on first access from the Excel tab and reused after that.
        /// </summary>
        private WorksheetTab _tab;
        public override TalmeVio.Model.WorksheetTab Tab {
            get {
                if(_tab == null)
                    _tab = new WorksheetTab(this.ExcelWorksheet.Tab);
                return _tab;
            }
        }

        #region MicroFunctionDisplayType
        /// <summary>
        /// Pairs a target range with the in-cell formatters that draw a microchart there;
        /// ApplyInCellFormats builds single-formatter instances keyed by GetFormatterKey.
        /// </summary>
        internal class MicroChartRangeFormat {
            public MicroChartRangeFormat(Range oRange, InCellFormatter oInCellFormatter) {
                InCellFormatters = new InCellFormatterCollection();
                InCellFormatters.Add(oInCellFormatter);
                Range = oRange;
            }
            public MicroChartRangeFormat(Range oRange, InCellFormatterCollection oInCellFormatters) {
                InCellFormatters = oInCellFormatters;
                Range = oRange;
            }
            public Range Range { get; set; }
            public InCellFormatterCollection InCellFormatters { get; private set; }
            /// <summary>
            /// Returns the first formatter, or null when the collection is missing or empty;
            /// FormatInCellRange uses this single formatter.
            /// </summary>
            public InCellFormatter InCellFormatter { get {
                    if (InCellFormatters != null && InCellFormatters.Count > 0) return InCellFormatters[0];
                    return null;
                } }

            /// <summary>
            /// Joins the six formatting fields with tabs, so formatters equal in all six share a
            /// key. Example: size 8, colour 255, from 1, length 3, not bold, font F give
            /// "8\t255\t1\t3\tFalse\tF".
            /// </summary>
            internal static string GetFormatterKey(InCellFormatter oFormatter) {
                return oFormatter.FontSize + "\t" + oFormatter.Colour + "\t" + oFormatter.From + "\t" + oFormatter.Length + "\t" + oFormatter.Bold + "\t" + oFormatter.FontName;
            }


        }
        #endregion


    }
}
