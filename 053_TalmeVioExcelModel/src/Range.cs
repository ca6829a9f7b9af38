/*
 * Wraps one Excel COM range and its owning worksheet wrapper behind the model's Range API. Rows
 * and columns are counted from zero on the model side and converted to Excel's one-based numbers
 * wherever a cell is read or indexed. Most reads and writes go straight to the COM object inside
 * an ExcelSafeLocale scope. Areas, borders, comment and validation wrappers are cached per
 * instance. Each operation that returns another range (indexers, Offset, Intersect, Union, merge
 * area, find results, dependents) wraps a fresh Excel range in a new instance on the same
 * worksheet, and any of these can return null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Microsoft.Office.Interop.Excel;

using TalmeVio.Excel.Extensions;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.Excel.Model.Extensions;

// ReSharper disable UseCollectionExpression

namespace TalmeVio.Excel.Model {
    /// <summary>
    /// Every instance holds exactly one Excel range. Cached helpers belong to that instance, so two
    /// wrappers of the same cells do not share caches.
    /// </summary>
    public class Range : TalmeVio.Model.Range {
        /// <summary>
        /// Cached result of GetAreas. It is reused only while the range's Location and its
        /// column-by-row size still equal the values stored in _areasLocation and _areasSize.
        /// </summary>
        System.Drawing.Rectangle[] _areas;
        System.Drawing.Point _areasLocation;
        Size _areasSize;
        /// <summary>
        /// Created on first access with the column and row counts of that moment, then reused for
        /// the life of this instance.
        /// </summary>
        Borders _borders;
        /// <summary>
        /// Created from ExcelRange when Comment is first read, then returned on every later read.
        /// </summary>
        Comment _comment;
        /// <summary>
        /// Created from ExcelRange.Validation when Validation is first read, then returned on every
        /// later read.
        /// </summary>
        Validation _validation;

        public Worksheet Worksheet { get; private set; }

        public Microsoft.Office.Interop.Excel.Range ExcelRange { get; private set; }

        /// <summary>
        /// Nothing is checked here: the worksheet wrapper and the COM range are stored as given.
        /// Use CreateRange when rng may be null.
        /// </summary>
        public Range(Worksheet worksheet, Microsoft.Office.Interop.Excel.Range rng)
            : base(worksheet) {
            this.Worksheet = worksheet;
            ExcelRange = rng;
        }

        /// <summary>
        /// Returns an image of the range taken through the clipboard, or null when every attempt
        /// fails. Two CopyPicture attempts come first. Before each later attempt the code waits 10
        /// ms and clears the clipboard. The last resort is a plain Copy. Every exception is
        /// swallowed along the way.
        /// </summary>
        public static Image GetBitmap(Microsoft.Office.Interop.Excel.Range range) {
            bool screenUpdatingOn = range.Application.ScreenUpdating;
            try {
                // Screen updating is switched on for the duration of the copy. The finally block
                // puts back whatever value was read before this line.
                range.Application.SetScreenUpdating(true);

                try {
                    // First attempt. A failure falls through to the pause and the retry below.
                    return DoPictureCopy(range);
                } catch {
                }

                try {
                    // The 10 ms pause and the clipboard clear are each wrapped in their own try,
                    // so neither one can stop the next attempt.
                    System.Threading.Thread.Sleep(10);
                    System.Windows.Forms.Clipboard.Clear();
                } catch {
                }

                try {
                    // Second attempt. It is the same call as the first, made after the clipboard
                    // has been cleared.
                    return DoPictureCopy(range);
                } catch {
                }

                try {
                    System.Threading.Thread.Sleep(10);
                    System.Windows.Forms.Clipboard.Clear();
                } catch {
                }

                try {
                    // Last resort. Copy puts the range itself on the clipboard instead of a
                    // picture, and ImageFromClipboard reads whatever image that produces.
                    return DoPictureCopyBackupPlan(range);
                } catch {
                }
                // Reached only when all three attempts threw.
                return null;
            }
            finally {
                // Runs on every exit path, including the early returns above, so the caller's
                // screen-updating state is always put back.
                range.Application.SetScreenUpdating(screenUpdatingOn);
            }
        }

        public override Image GetBitmap() {
            return GetBitmap(ExcelRange);
        }

        /// <summary>
        /// Copies the range as a screen-appearance bitmap and reads the image back from the
        /// clipboard. The whole exchange goes through the process-wide clipboard.
        /// </summary>
        private static System.Drawing.Image DoPictureCopy(Microsoft.Office.Interop.Excel.Range r) {
            r.CopyPicture(
                XlPictureAppearance.xlScreen,
                XlCopyPictureFormat.xlBitmap
                );
            return ShapeExtensions.ImageFromClipboard();
        }

        /// <summary>
        /// Plain Copy, used as a fallback when CopyPicture fails.
        /// </summary>
        private static System.Drawing.Image DoPictureCopyBackupPlan(Microsoft.Office.Interop.Excel.Range r) {
            r.Copy();
            return ShapeExtensions.ImageFromClipboard();
        }


        /// <summary>
        /// A plain Excel range always reports no name here. Names are reached through TryConvert
        /// instead.
        /// </summary>
        public override string Name => null;

        /// <summary>
        /// Any read throws, because a range wrapper carries no name scope.
        /// </summary>
        public override TalmeVio.Model.Name.Scopes NameScope {
            get { throw new InvalidOperationException(); }
        }

        public override long Count {
            get { return ExcelRange.Count; }
        }

        /// <summary>
        /// Excel's Row is one-based, so the first row of the sheet reads as 0 here.
        /// </summary>
        public override Int32 Row {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    return ExcelRange.Row - 1;
                }
            }
        }

        /// <summary>
        /// Excel's Column is one-based, so column A reads as 0 here.
        /// </summary>
        public override Int32 Column {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    return ExcelRange.Column - 1;
                }
            }
        }

        public override double Width {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    return (double)ExcelRange.Width;
                }
            }
        }

        public override double Height {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    return (double)ExcelRange.Height;
                }
            }
        }

        public override double ColumnWidth {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    return (double)ExcelRange.ColumnWidth;
                }
            }
            set {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    ExcelRange.ColumnWidth = value;
                }
            }
        }

        public override double RowHeight {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    return (double)ExcelRange.RowHeight;
                }
            }
            set {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    ExcelRange.RowHeight = value;
                }
            }
        }

        public override double Left {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    return (double)ExcelRange.Left;
                }
            }
        }

        public override double Top {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    return (double)ExcelRange.Top;
                }
            }
        }

        /// <summary>
        /// Returns one rectangle per Excel area, in zero-based sheet coordinates: X is the column,
        /// Y is the row, width is the column count and height is the row count. The result is
        /// cached in _areas.
        /// </summary>
        public override System.Drawing.Rectangle[] GetAreas() {
            using (ExcelSafeLocale.BeginSafeLocale()) {
                var excelRange = ExcelRange;
                var location = this.Location;
                // Width is the column count and height is the row count, matching the layout of
                // the rectangles built below.
                var size = new Size(this.ColumnCount, this.RowCount);
                // The cache is rebuilt when it is empty, when the range has moved, or when its
                // size has changed. Otherwise the same array is returned, so callers share one
                // instance.
                if (_areas == null || _areasLocation != location || _areasSize != size) {
                    var areas = new List<System.Drawing.Rectangle>();
                    // Excel's Areas collection is indexed from 1 to Count inclusive.
                    for (int areaIndex = 1; areaIndex <= excelRange.Areas.Count; areaIndex++) {
                        var area = excelRange.Areas[areaIndex];
                        // Example: the area C2:D5 has Column 3 and Row 2, with 2 columns and 4
                        // rows, so it becomes Rectangle(2, 1, 2, 4).
                        areas.Add(new System.Drawing.Rectangle(area.Column - 1, area.Row - 1, area.Columns.Count, area.Rows.Count));
                    }
                    _areas = areas.ToArray();
                    _areasLocation = location;
                    _areasSize = size;
                }
                return _areas;
            }
        }

        /// <summary>
        /// Reads the A1 address as a probe. Any exception from that read, of any type, makes the
        /// range count as invalid.
        /// </summary>
        public override bool IsValid {
            get {
                try {
                    ExcelRange.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                    return true;
                }
                catch {
                    return false;
                }
            }

        }

        /// <summary>
        /// X is the zero-based column and Y the zero-based row, so cell B3 gives Point(1, 2).
        /// </summary>
        public static System.Drawing.Point GetLocation(Microsoft.Office.Interop.Excel.Range range) {
            // Returns the Number - 1 as this is in place for interop
            return new System.Drawing.Point(range.Column - 1, range.Row - 1);
        }

        public override int RowCount {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    return ExcelRange.Rows.Count;
                }
            }
        }

        public override int ColumnCount {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    return ExcelRange.Columns.Count;
                }
            }
        }

        /// <summary>
        /// Areas are joined with ":" here, where GetAddress joins them with ",". Only the model's
        /// two reference styles are told apart: anything other than A1 becomes R1C1.
        /// </summary>
        public override string GetAddressForFormula(bool rowAbsolute, bool columnAbsolute, bool includeWorksheet, ReferenceStyles refStyle = ReferenceStyles.A1) {
            var excelRefStyle = refStyle == ReferenceStyles.A1 ? XlReferenceStyle.xlA1 : XlReferenceStyle.xlR1C1;
            return GetAddress(ExcelRange, rowAbsolute, columnAbsolute, includeWorksheet, ":", excelRefStyle);
        }

        /// <summary>
        /// Public static entry point for callers that hold a raw Excel range. It joins areas with
        /// ",".
        /// </summary>
        public static string GetAddress(
            Microsoft.Office.Interop.Excel.Range excelRange,
            bool rowAbsolute,
            bool columnAbsolute,
            bool includeWorksheet,
            ReferenceStyles refStyle = ReferenceStyles.A1
            ) {
            var excelRefStyle = refStyle == ReferenceStyles.A1 ? XlReferenceStyle.xlA1 : XlReferenceStyle.xlR1C1;
            return GetAddress(excelRange, rowAbsolute, columnAbsolute, includeWorksheet, ",", excelRefStyle);
        }

        /// <summary>
        /// Builds the address from Excel's get_Address. A range with several areas is handled by
        /// calling this method once per area and joining the results with rangeDelimiter. Each area
        /// then gets its own sheet prefix when includeWorksheet is set.
        /// </summary>
        static string GetAddress(Microsoft.Office.Interop.Excel.Range excelRange, bool rowAbsolute, bool columnAbsolute, bool includeWorksheet, string rangeDelimiter, XlReferenceStyle style) {
            using (ExcelSafeLocale.BeginSafeLocale()) {
                // The sheet name is always quoted, and any apostrophe in it is doubled. A sheet
                // named Bob's gives 'Bob''s'! as the prefix.
                var sheetPrefix = "'" + ((_Worksheet)excelRange.Worksheet).Name.Replace("'", "''") + "'!";
                if (excelRange.Areas.Count == 1) {
                    // Single-area case. The prefix is placed in front only when includeWorksheet
                    // is true, and every comma in Excel's address is followed by the prefix.
                    return (includeWorksheet ? sheetPrefix : "") + excelRange.get_Address(rowAbsolute, columnAbsolute, style).Replace(",", "," + sheetPrefix);
                }
                var result = "";
                // Example with two areas A1 and C3 on sheet S, both parts absolute, including the
                // worksheet: GetAddress gives 'S'!$A$1,'S'!$C$3, and GetAddressForFormula gives
                // 'S'!$A$1:'S'!$C$3.
                foreach (object oArea in excelRange.Areas) {
                    if (result != "") {
                        result += rangeDelimiter;
                    }
                    result += GetAddress((Microsoft.Office.Interop.Excel.Range)oArea, rowAbsolute, columnAbsolute, includeWorksheet, rangeDelimiter, style);
                }
                return result;
            }
        }

        /// <summary>
        /// Same as the static overload, applied to this range and joining areas with ",".
        /// </summary>
        public override string GetAddress(bool blnRowAbsolute, bool blnColumnAbsolute, bool blnIncludeWorksheet, ReferenceStyles refStyle) {
            var excelRefStyle = refStyle == ReferenceStyles.A1 ? XlReferenceStyle.xlA1 : XlReferenceStyle.xlR1C1;
            return GetAddress(ExcelRange, blnRowAbsolute, blnColumnAbsolute, blnIncludeWorksheet, ",", excelRefStyle);
        }

        /// <summary>
        /// Zero-based and relative to this range. this[0, 0] becomes ExcelRange[1, 1], the top-left
        /// cell of the range, not cell A1 of the sheet.
        /// </summary>
        public override TalmeVio.Model.Range this[int Row, int Column] {
            get {
                Row += 1;
                Column += 1;
                return new Range(this.Worksheet, (Microsoft.Office.Interop.Excel.Range)ExcelRange[Row, Column]);
            }
        }


        /// <summary>
        /// Both corners are zero-based and relative to this range, and both are shifted by one
        /// before Excel's indexer is used. The result spans the two corner cells.
        /// </summary>
        public override TalmeVio.Model.Range this[int Row1, int Column1, int Row2, int Column2] {
            get {
                Row1 += 1;
                Column1 += 1;
                Row2 += 1;
                Column2 += 1;
                return new Range(this.Worksheet, ExcelRange.get_Range(ExcelRange[Row1, Column1], ExcelRange[Row2, Column2]));
            }
        }


        public override TalmeVio.Model.Range this[string Address] {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    // Excel resolves the address relative to this range, so "A1" here means the
                    // range's own top-left cell.
                    return new Range(this.Worksheet, ExcelRange.get_Range(Address, Type.Missing));
                }
            }
        }


        /// <summary>
        /// Offsets are relative, so no one-based shift is needed: Offset(1, 0) is the same shape,
        /// one row down.
        /// </summary>
        public override TalmeVio.Model.Range Offset(int Row, int Column) {
            return new Range(this.Worksheet, ExcelRange.get_Offset(Row, Column));
        }

        public override TalmeVio.Model.Range EntireRow {
            get {
                return new Range(this.Worksheet, ExcelRange.EntireRow);
            }
        }

        public override TalmeVio.Model.Range EntireColumn {
            get {
                return new Range(this.Worksheet, ExcelRange.EntireColumn);
            }
        }

        public override bool HasFormula {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    // The cast needs Excel to return a bool. When the cells of the range disagree,
                    // Excel returns no bool and this cast throws. HasFormulaInAnyCell and
                    // HasFormulaInEveryCell handle that case.
                    return (bool)ExcelRange.HasFormula;
                }
            }
        }

        public override bool HasFormulaInAnyCell {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    var hasFormula = ExcelRange.HasFormula;
                    // A bool means all cells agree. Any other result means the cells are mixed, so
                    // at least one holds a formula and the answer is true.
                    if (hasFormula is bool rangeHasFormula) {
                        return rangeHasFormula;
                    }
                    return true;
                }
            }
        }

        /// <summary>
        /// HasFormula is true only when every cell holds a formula; a mix of cells gives no bool.
        /// </summary>
        public override bool HasFormulaInEveryCell {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    return ExcelRange.HasFormula is bool rangeHasFormula && rangeHasFormula;
                }
            }
        }

        /// <summary>
        /// A new view is built on each read. It reads Excel's collection live, so it always
        /// reflects the current links.
        /// </summary>
        public override TalmeVio.Model.HyperlinkCollection Hyperlinks {
            get { return new ExcelHyperlinkCollection(this); }
        }

        /// <summary>
        /// The hyperlinks in an Excel range, read live; the model counts from zero, Excel's collection from one.
        /// </summary>
        private class ExcelHyperlinkCollection : TalmeVio.Model.HyperlinkCollection {
            private readonly Range _range;

            internal ExcelHyperlinkCollection(Range range) {
                _range = range;
            }

            private dynamic Links {
                // Late-bound through dynamic, so member names are resolved at run time.
                get { return _range.ExcelRange.Hyperlinks; }
            }

            public override int Count {
                get { return (int)Links.Count; }
            }

            public override TalmeVio.Model.Hyperlink this[int index] {
                // Model index 0 is Excel's item 1.
                get { return new ExcelHyperlink(Links[index + 1]); }
            }

            public override TalmeVio.Model.Hyperlink Add(TalmeVio.Model.Range anchor, string address, string subaddress, string screenTip, string textToDisplay) {
                // The link is added through the worksheet's collection, anchored on the given
                // range. The anchor must be this Excel Range type, otherwise the cast throws.
                dynamic sheetLinks = _range.ExcelRange.Worksheet.Hyperlinks;
                return new ExcelHyperlink(sheetLinks.Add(((Range)anchor).ExcelRange, address, subaddress, screenTip, textToDisplay));
            }

            public override void Delete() {
                // Deletes every hyperlink in the range, not a single one.
                Links.Delete();
            }
        }

        /// <summary>One Excel hyperlink.</summary>
        private class ExcelHyperlink : TalmeVio.Model.Hyperlink {
            /// <summary>
            /// A late-bound Excel hyperlink. Each property below reads or writes it directly, with
            /// no caching.
            /// </summary>
            private readonly dynamic _link;

            internal ExcelHyperlink(object link) {
                _link = link;
            }

            public override string Address { get { return (string)_link.Address; } set { _link.Address = value; } }
            public override string EmailSubject { get { return (string)_link.EmailSubject; } set { _link.EmailSubject = value; } }
            public override string ScreenTip { get { return (string)_link.ScreenTip; } set { _link.ScreenTip = value; } }
            public override string SubAddress { get { return (string)_link.SubAddress; } set { _link.SubAddress = value; } }
            public override string TextToDisplay { get { return (string)_link.TextToDisplay; } set { _link.TextToDisplay = value; } }

            public override void Delete() {
                _link.Delete();
            }
        }

        public override string Formula {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    return (string)ExcelRange.Formula;
                }
            }
            set {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    ExcelRange.Formula = value;
                }
            }
        }

        /// <summary>
        /// Reads the stored formula and converts it to the local form. The setter converts the
        /// other way before storing, so Excel always receives the formula through the Formula
        /// property.
        /// </summary>
        public override string FormulaLocal {
            get {
                return Worksheet.Workbook.QueryEngine.SpreadsheetCommon.LocalizeFormula(this.Formula);
            }
            set {
                this.Formula = Worksheet.Workbook.QueryEngine.SpreadsheetCommon.GlobalizeFormula(value);
            }
        }

        public override string FormulaR1C1 {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    return (string)ExcelRange.FormulaR1C1;
                }
            }
            set {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    // The screen-updating flag read before the assignment is written back
                    // afterwards, so any change the assignment makes to it does not last.
                    var preCalcScreenUpdating = ExcelRange.Application.ScreenUpdating;
                    ExcelRange.FormulaR1C1 = value;
                    ExcelRange.Application.ScreenUpdating = preCalcScreenUpdating;
                }
            }
        }

        /// <summary>
        /// Same round trip as FormulaLocal, in R1C1 notation. Writes go through the FormulaR1C1
        /// setter and so also keep the screen-updating flag.
        /// </summary>
        public override string FormulaR1C1Local {
            get {
                return Worksheet.Workbook.QueryEngine.SpreadsheetCommon.LocalizeFormula(this.FormulaR1C1);
            }
            set {
                this.FormulaR1C1 = Worksheet.Workbook.QueryEngine.SpreadsheetCommon.GlobalizeFormula(value);
            }
        }

        public override string FormulaArray {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    return (string)ExcelRange.FormulaArray;
                }
            }
            set {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    ExcelRange.FormulaArray = value;
                }
            }
        }

        /// <summary>
        /// Same round trip as FormulaLocal, applied to the array formula.
        /// </summary>
        public override string FormulaArrayLocal {
            get {
                return Worksheet.Workbook.QueryEngine.SpreadsheetCommon.LocalizeFormula(this.FormulaArray);
            }
            set {
                this.FormulaArray = Worksheet.Workbook.QueryEngine.SpreadsheetCommon.GlobalizeFormula(value);
            }
        }

        public override bool HasArray {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    return (bool)ExcelRange.HasArray;
                }
            }
        }

        public override TalmeVio.Model.Range CurrentArray {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    // Excel's array range is wrapped on this worksheet. Reading it where the cell
                    // holds no array formula fails in Excel.
                    return new Range(this.Worksheet, ExcelRange.CurrentArray);
                }
            }
        }

        /// <summary>
        /// If the NumberFormat is 'General' then this will return null.
        /// </summary>
        public override string NumberFormat {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    var format = ExcelRange.NumberFormat;

                    // A null format from Excel and the literal "General" are both reported as
                    // null, so callers see one value for the default format.
                    if (format == null || format.ToString() == "General") {
                        return null;
                    }
                    return format.ToString();
                }
            }
            set {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    ExcelRange.NumberFormat = value;
                }
            }
        }

        public override string NumberFormatLocal {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    return (string)ExcelRange.NumberFormatLocal;
                }
            }
            set {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    ExcelRange.NumberFormatLocal = value;
                }
            }
        }

        /// <summary>
        /// Classifies Value2. On a single cell, Value2 gives null, a double, a string, a bool or an
        /// Int32 error code. Any other type, such as the 2-D array Excel returns for a multi-cell
        /// range, falls to Empty.
        /// </summary>
        public override CellValueTypes ValueType {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    var value = ExcelRange.Value2;

                    if (value == null) {
                        return CellValueTypes.Empty;
                    }

                    if (value is double) {
                        return CellValueTypes.Number;
                    }

                    if (value is string) {
                        return CellValueTypes.Text;
                    }

                    if (value is bool) {
                        return CellValueTypes.Logical;
                    }

                    // Value2 delivers cell errors as Int32 codes, so an int is treated as an
                    // error, not as a number.
                    if (value is int || value is Microsoft.Office.Interop.Excel.Error) {
                        return CellValueTypes.Error;
                    }

                    return CellValueTypes.Empty;
                }
            }
        }

        public override string Text {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    return (string)ExcelRange.Text;
                }
            }
        }

        public override object Value {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    return ExcelRange.Value2;
                }
            }
            set {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    ExcelRange.Value2 = value;
                }
            }
        }

        /// <summary>
        /// Converts the Int32 error code only when ValueType says the cell holds an error.
        /// Everything else gives None.
        /// </summary>
        public override CellErrorType Error {
            get {
                if (ValueType == CellValueTypes.Error) {
                    return ConvertErrorNumber(System.Convert.ToInt32(Value));
                }
                return CellErrorType.None;
            }
        }

        /// <summary>
        /// Each case accepts a code in two forms: the plain number, or the same number with 0x800A
        /// in the high 16 bits. For example, 0x800A07D0 has 0x07D0 = 2000 in its low half. Any code
        /// not listed gives None.
        /// </summary>
        CellErrorType ConvertErrorNumber(Int32 ErrorNumber) {
            switch (ErrorNumber) {
                case 2000:
                case unchecked((int)0x800A07D0):
                    return CellErrorType.Div0;
                case 2007:
                case unchecked((int)0x800A07D7):
                    return CellErrorType.NA;
                case 2015:
                case unchecked((int)0x800A07DF):
                    return CellErrorType.Name;
                case 2023:
                case unchecked((int)0x800A07E7):
                    return CellErrorType.Num;
                case 2029:
                case unchecked((int)0x800A07ED):
                    return CellErrorType.Ref;
                case 2036:
                case unchecked((int)0x800A07F4):
                    return CellErrorType.Null;
                case 2042:
                case unchecked((int)0x800A07FA):
                    return CellErrorType.Value;
                default:
                    return CellErrorType.None;
            }
        }

        /// <summary>
        /// Copies the formats of Source onto this range and keeps this range's own values. Nothing
        /// happens unless Source is this Excel Range type.
        /// </summary>
        public override void Format(TalmeVio.Model.Range Source) {
            using (ExcelSafeLocale.BeginSafeLocale()) {
                // Copying & Pasting has to occur between 2 native Ranges
                var excelSource = Source as Range;
                if (excelSource != null) {
                    // Get an array of the current values
                    var originalArray = this.ValueArray;
                    // Paste the Source Range to over the top
                    excelSource.ExcelRange.Copy(ExcelRange);
                    // Restore the Values
                    Value = originalArray;
                    // The values restored may not be correct as stringified numbers will want to be numbers, so modification are required
                    var updateValues = false;
                    // The values as Excel now holds them after the restore, compared cell by cell
                    // with the saved ones.
                    var valueArray = ValueArray;
                    // Wherever the originalArray contains a string
                    for (int row = originalArray.GetLowerBound(0); row <= originalArray.GetUpperBound(0); row++) {
                        for (int col = originalArray.GetLowerBound(1); col <= originalArray.GetUpperBound(1); col++) {
                            var stringValue = originalArray[row, col] as string;
                            if (stringValue != null) {
                                // ... And the restored value isn't a string, convert it to a string value
                                if (!(valueArray[row, col] is string)) {
                                    // Prefixing an apostrophe makes Excel keep the entry as text.
                                    // For example, the saved string 00123 read back as the number
                                    // 123, so "'00123" is written instead.
                                    originalArray[row, col] = '\'' + stringValue;
                                    updateValues = true;
                                }
                            }
                        }
                    }
                    // Update Values in Destination Range
                    if (updateValues) {
                        // A second write happens only if at least one cell needed the apostrophe.
                        Value = originalArray;
                    }
                }
            }
        }

        public override bool Hidden {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    return (bool)ExcelRange.Hidden;
                }
            }
            set {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    ExcelRange.Hidden = value;
                }
            }
        }

        public override bool Locked {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    return (bool)ExcelRange.Locked;
                }
            }
            set {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    ExcelRange.Locked = value;
                }
            }
        }

        public override void Clear() {
            using (ExcelSafeLocale.BeginSafeLocale()) {
                ExcelRange.Clear();
            }
        }

        public override void ClearFormats() {
            using (ExcelSafeLocale.BeginSafeLocale()) {
                ExcelRange.ClearFormats();
            }
        }

        /// <summary>
        /// This will clear the formulas/Contents only of a range object.
        /// </summary>
        public override void ClearContents() {
            using (ExcelSafeLocale.BeginSafeLocale()) {
                // When the range is inside a merge, the whole merge area is cleared. Clearing only
                // part of a merged block would not succeed in Excel.
                if (IsInMerge) {
                    ExcelRange.MergeArea.ClearContents();
                } else {
                    ExcelRange.ClearContents();
                }
            }
        }

        /// <summary>
        /// Goes through the clipboard: a plain Copy, then PasteSpecial on the destination. The
        /// destination must be this Excel Range type, and the copy replaces whatever was on the
        /// clipboard.
        /// </summary>
        public override void Copy(TalmeVio.Model.Range destination, PasteType pasteType, PasteOperation pasteOperation, bool skipBlanks, bool transpose, bool overwriteMerged) {
            // Destination merges are undone first when overwriteMerged is set, so the paste can
            // land on separate cells.
            if (overwriteMerged)
                destination.UnMerge();
            ExcelRange.Copy();
            ((Range)destination).ExcelRange.PasteSpecial(ConvertPasteType(pasteType), ConvertPasteOperation(pasteOperation), skipBlanks, transpose);
        }

        /// <summary>
        /// Maps each model paste type to its Excel constant. A value with no mapping throws
        /// ArgumentException.
        /// </summary>
        public static XlPasteType ConvertPasteType(PasteType pasteType) {
            switch (pasteType) {
                case PasteType.All: return XlPasteType.xlPasteAll;
                case PasteType.AllExceptBorders: return XlPasteType.xlPasteAllExceptBorders;
                case PasteType.ColumnWidths: return XlPasteType.xlPasteColumnWidths;
                case PasteType.Comments: return XlPasteType.xlPasteComments;
                case PasteType.Formats: return XlPasteType.xlPasteFormats;
                case PasteType.Formulas: return XlPasteType.xlPasteFormulas;
                case PasteType.FormulasAndNumberFormats: return XlPasteType.xlPasteFormulasAndNumberFormats;
                case PasteType.Validation: return XlPasteType.xlPasteValidation;
                case PasteType.Values: return XlPasteType.xlPasteValues;
                case PasteType.ValuesAndNumberFormats: return XlPasteType.xlPasteValuesAndNumberFormats;
                default: throw new ArgumentException("Unknown PasteType");
            }
        }

        /// <summary>
        /// Maps the model's five arithmetic paste operations to Excel's. Any other value throws
        /// ArgumentException.
        /// </summary>
        public static XlPasteSpecialOperation ConvertPasteOperation(PasteOperation pasteOperation) {
            switch (pasteOperation) {
                case PasteOperation.None: return XlPasteSpecialOperation.xlPasteSpecialOperationNone;
                case PasteOperation.Add: return XlPasteSpecialOperation.xlPasteSpecialOperationAdd;
                case PasteOperation.Subtract: return XlPasteSpecialOperation.xlPasteSpecialOperationSubtract;
                case PasteOperation.Multiply: return XlPasteSpecialOperation.xlPasteSpecialOperationMultiply;
                case PasteOperation.Divide: return XlPasteSpecialOperation.xlPasteSpecialOperationDivide;
                default: throw new ArgumentException("Unknown PasteOperation");
            }
        }

        /// <summary>
        /// With blnUseLastCellValue set, the bottom-right cell's value is written to every cell
        /// before merging. That makes it the value Excel keeps in the merged cell. An empty last
        /// cell writes nothing, so the merge keeps whatever Excel keeps by default.
        /// </summary>
        public override void Merge(bool blnUseLastCellValue) {
            using (ExcelSafeLocale.BeginSafeLocale()) {
                if (blnUseLastCellValue) {
                    // Using Last because Excel does
                    var lastCell = (Microsoft.Office.Interop.Excel.Range)ExcelRange[ExcelRange.Rows.Count, ExcelRange.Columns.Count];
                    var value = lastCell.Value2;
                    if (value != null) {
                        var stringVal = value as string;
                        if (stringVal != null) {
                            // Text is written as a formula with a leading apostrophe, so a string
                            // such as =1 stays literal text and is not evaluated.
                            ExcelRange.Formula = '\'' + stringVal;
                        } else {
                            ExcelRange.Value2 = value;
                        }
                    }
                }
                // The merge is applied whether or not a value was copied above.
                ExcelRange.MergeCells = true;
            }
        }

        public override void Merge() {
            using (ExcelSafeLocale.BeginSafeLocale()) {
                ExcelRange.MergeCells = true;
            }
        }

        public override void UnMerge() {
            using (ExcelSafeLocale.BeginSafeLocale()) {
                ExcelRange.MergeCells = false;
            }
        }

        public override TalmeVio.Model.Range GetMergedArea() {
            return new Range(this.Worksheet, ExcelRange.MergeArea);
        }

        public override bool IsInMerge {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    // MergeCells is true, false, or a non-bool when only some cells are merged. A
                    // non-bool counts as in a merge.
                    return (ExcelRange.MergeCells as bool?).GetValueOrDefault(true);
                }
            }
        }

        /// <summary>
        /// Defers to the base check. A COM error with this exact code is read as not the root; any
        /// other exception still propagates.
        /// </summary>
        public override bool IsMergeRoot {
            get {
                try {
                    return base.IsMergeRoot;
                }
                catch (COMException e) when (e.ErrorCode == unchecked((int)0x800A03EC)) {
                    // This is the code of the exception thrown by Excel.
                    return false;
                }
            }
        }

        public override void Dirty() {
            using (ExcelSafeLocale.BeginSafeLocale()) {
                // The cheap path, Dirty alone, is taken only when the range's sheet is the active
                // sheet and the workbook has no full dirty pending. Otherwise the range is first
                // calculated and then marked dirty.
                if ((object)ExcelRange.Worksheet == (object)ExcelRange.Application.ActiveSheet && !Worksheet.Workbook.FullDirtyOnNextCalc) {
                    ExcelRange.Dirty();
                } else {
                    ExcelRange.Calculate();
                    ExcelRange.Dirty();
                }
            }
        }

        /// <summary>
        /// Enumerating the COM range visits it cell by cell, and each cell is wrapped in a new
        /// Range on this worksheet.
        /// </summary>
        public override IEnumerator<TalmeVio.Model.Range> GetEnumerator() {
            foreach (Microsoft.Office.Interop.Excel.Range eRng in ExcelRange) {
                yield return new Range(this.Worksheet, eRng);
            }
            yield break;
        }

        /// <summary>
        /// Returns this when other cannot be resolved to an Excel range, and null when the ranges
        /// are on different sheets or do not overlap.
        /// </summary>
        public override TalmeVio.Model.Range Intersect(TalmeVio.Model.Range other) {
            using (ExcelSafeLocale.BeginSafeLocale()) {
                // Convert resolves a NamedRange to the cells it names, so a named range can be
                // intersected too.
                var otherRange = Convert(other);
                if (otherRange == null) {
                    return this;
                }
                // Sheets and workbooks are compared by name only. Any mismatch returns null before
                // Excel is asked.
                if (this.Worksheet.Name != other.Worksheet.Name || this.Worksheet.Workbook.Name != otherRange.Worksheet.Workbook.Name) {
                    return null;
                }
                // Excel's Intersect returns null when the two ranges share no cell.
                Microsoft.Office.Interop.Excel.Range intersection = ExcelRange.Application.Intersect(ExcelRange, otherRange.ExcelRange);
                if (intersection == null) {
                    return null;
                }
                return new Range(this.Worksheet, intersection);
            }
        }

        public override TalmeVio.Model.Range Union(TalmeVio.Model.Range other) {
            using (ExcelSafeLocale.BeginSafeLocale()) {
                // Unlike Intersect, this accepts only this Excel Range type. Any other input, a
                // NamedRange included, returns this unchanged.
                if (!(other is Range otherRange)) {
                    return this;
                }
                if (this.Worksheet.Name != other.Worksheet.Name || this.Worksheet.Workbook.Name != otherRange.Worksheet.Workbook.Name) {
                    return null;
                }
                var union = ExcelRange.Application.Union(ExcelRange, otherRange.ExcelRange);
                if (union == null) {
                    return null;
                }
                return new Range(this.Worksheet, union);
            }
        }

        public override void Activate() {
            using (ExcelSafeLocale.BeginSafeLocale()) {
                // Activates the whole merge area. For a cell that is not merged, that area is the
                // range itself.
                ExcelRange.MergeArea.Activate();
            }
        }

        public override void FillDown() {
            using (ExcelSafeLocale.BeginSafeLocale()) {
                ExcelRange.FillDown();
            }
        }

        public override void FillRight() {
            using (ExcelSafeLocale.BeginSafeLocale()) {
                ExcelRange.FillRight();
            }
        }

        public override void FillLeft() {
            using (ExcelSafeLocale.BeginSafeLocale()) {
                ExcelRange.FillLeft();
            }
        }

        public override void FillUp() {
            using (ExcelSafeLocale.BeginSafeLocale()) {
                ExcelRange.FillUp();
            }
        }

        /// <summary>
        /// Null in, null out. Otherwise the workbook looks up the wrapper for the range's own
        /// worksheet.
        /// </summary>
        public static Range CreateRange(Workbook workbook, Microsoft.Office.Interop.Excel.Range rng) {
            if (rng == null) {
                return null;
            }
            return new Range(workbook.GetWorksheet(rng.Worksheet), rng);
        }

        /// <summary>
        /// Null in, null out. The given worksheet is used as is.
        /// </summary>
        public static Range CreateRange(Worksheet worksheet, Microsoft.Office.Interop.Excel.Range rng) {
            if (rng == null) {
                return null;
            }
            return new Range(worksheet, rng);
        }


        public override void ClearConditionalFormats() {
            using (ExcelSafeLocale.BeginSafeLocale()) {
                ExcelRange.FormatConditions.Delete();
            }
        }

        /// <summary>
        /// Creates a new conditional format on this range of the same kind as copyFrom, then copies
        /// its settings across. copyFrom must be this Excel ConditionalFormat type.
        /// </summary>
        public override TalmeVio.Model.ConditionalFormat AddConditionalFormat(TalmeVio.Model.ConditionalFormat copyFrom) {
            var copyFromCfmt = (ConditionalFormat)copyFrom;
            ConditionalFormat cfmt = null;
            object formatCondition = null;

            switch (copyFromCfmt.Type) {
                case TalmeVio.Model.ConditionalFormatType.CellValue:
                case TalmeVio.Model.ConditionalFormatType.Text:
                case TalmeVio.Model.ConditionalFormatType.BlanksCondition:
                case TalmeVio.Model.ConditionalFormatType.NoBlanksCondition:
                case TalmeVio.Model.ConditionalFormatType.ErrorsCondition:
                case TalmeVio.Model.ConditionalFormatType.NoErrorsCondition:
                    // These kinds go through the typed Add overload below, which already returns a
                    // wrapped format.
                    cfmt = (ConditionalFormat)AddConditionalFormat(copyFromCfmt.Type, copyFromCfmt.Operation, copyFromCfmt.Formula1, copyFromCfmt.Formula2);
                    break;
                case TalmeVio.Model.ConditionalFormatType.ColorScale:
                    // Kinds with their own FormatConditions factory return a raw COM object, which
                    // is wrapped after the switch.
                    formatCondition = ExcelRange.FormatConditions.AddColorScale(copyFromCfmt.ColorScaleType);
                    break;
                case TalmeVio.Model.ConditionalFormatType.Databar:
                    formatCondition = ExcelRange.FormatConditions.AddDatabar();
                    break;
                case TalmeVio.Model.ConditionalFormatType.IconSets:
                    formatCondition = ExcelRange.FormatConditions.AddIconSetCondition();
                    break;
                case TalmeVio.Model.ConditionalFormatType.Top10:
                    formatCondition = ExcelRange.FormatConditions.AddTop10();
                    break;
                case TalmeVio.Model.ConditionalFormatType.AboveAverageCondition:
                    formatCondition = ExcelRange.FormatConditions.AddAboveAverage();
                    break;
                case TalmeVio.Model.ConditionalFormatType.UniqueValues:
                    formatCondition = ExcelRange.FormatConditions.AddUniqueValues();
                    break;
                case TalmeVio.Model.ConditionalFormatType.TextString:
                    cfmt = (ConditionalFormat)AddConditionalFormat(copyFromCfmt.TextOperator, copyFromCfmt.Text);
                    break;
                case TalmeVio.Model.ConditionalFormatType.TimePeriod:
                    cfmt = (ConditionalFormat)AddConditionalFormat(copyFromCfmt.DateOperator);
                    break;
            }

            // Only the factory branches reach this line with cfmt still null. The raw object is
            // wrapped here, using this range's size.
            if (cfmt == null) {
                cfmt = new ConditionalFormat(this.Worksheet, formatCondition, this.ColumnCount, this.RowCount);
            }
            // The settings copy is done by a ConditionalFormat instance taken from the service
            // provider. It copies from copyFrom into the new format.
            var cfmtset = ServiceProvider.Current.GetInstance<ConditionalFormat>();
            cfmtset.CopySettings(copyFromCfmt, cfmt);

            return cfmt;
        }

        public override TalmeVio.Model.ConditionalFormat AddConditionalFormat(TalmeVio.Model.ConditionalFormatType Type, ComparisonOperators Operation, string Formula1, string Formula2) {
            using (ExcelSafeLocale.BeginSafeLocale()) {
                var excelType = ConditionalFormat.ConvertEnum(Type);
                var excelOperator = ConditionalFormat.ConvertEnum(Operation);

                // Both enums are converted to Excel's types before FormatConditions.Add. The
                // formulas are passed through unchanged.
                return new ConditionalFormat(this.Worksheet, (FormatCondition)ExcelRange.FormatConditions.Add(excelType, excelOperator, Formula1, Formula2), ColumnCount, RowCount);
            }
        }

        public override TalmeVio.Model.ConditionalFormat AddConditionalFormat(SearchStringTypes textop, string text) {
            using (ExcelSafeLocale.BeginSafeLocale()) {
                var cfsType = ConditionalFormat.ConvertEnum(TalmeVio.Model.ConditionalFormatType.TextString);
                var excelTextoperator = ConditionalFormat.ConvertEnum(textop);

                // Positional Add arguments: the text goes in the fifth slot and its operator in
                // the sixth. The operator and both formulas are left missing.
                return new ConditionalFormat(this.Worksheet, (FormatCondition)ExcelRange.FormatConditions.Add(cfsType, Type.Missing, Type.Missing, Type.Missing, text, excelTextoperator), ColumnCount, RowCount);
            }
        }

        public override TalmeVio.Model.ConditionalFormat AddConditionalFormat(TalmeVio.Model.ConditionalFormat.TimePeriods dateop) {
            using (ExcelSafeLocale.BeginSafeLocale()) {
                var cfsType = ConditionalFormat.ConvertEnum(TalmeVio.Model.ConditionalFormatType.TimePeriod);
                var excelDateop = ConditionalFormat.ConvertEnum(dateop);

                // The date operator goes in the seventh positional slot of Add. Every slot before
                // it except the type is missing.
                return new ConditionalFormat(this.Worksheet, (FormatCondition)ExcelRange.FormatConditions.Add(cfsType, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, excelDateop), this.ColumnCount, this.RowCount);
            }
        }

        public override IList<TalmeVio.Model.ConditionalFormat> GetConditionalFormats() {
            using (ExcelSafeLocale.BeginSafeLocale()) {
                var conditionalFormats = new List<TalmeVio.Model.ConditionalFormat>();

                foreach (object fc in ExcelRange.FormatConditions) {
                    // Each existing Excel condition is wrapped with this range's column and row
                    // counts.
                    var formatCondition = new ConditionalFormat(this.Worksheet, fc, this.ColumnCount, this.RowCount);
                    conditionalFormats.Add(formatCondition);
                }
                return conditionalFormats;
            }
        }

        public override Color BackColor {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    var colour = ExcelRange.Interior;
                    // The colour is worked out from both the colour index and the RGB value that
                    // Excel reports.
                    return FormatConvertor.ConvertColour(colour.ColorIndex, colour.Color);
                }
            }
            set {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    // Color.Empty means leave the fill unchanged. CellFormat.NoneColor removes the
                    // fill. Any other colour is written as an OLE colour.
                    if (value != Color.Empty) {
                        if (value == CellFormat.NoneColor) {
                            ExcelRange.Interior.ColorIndex = XlColorIndex.xlColorIndexNone;
                        } else {
                            ExcelRange.Interior.Color = ColorTranslator.ToOle(value);
                        }
                    }
                }
            }
        }

        public override Patterns Pattern {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    var colour = ExcelRange.Interior;
                    // Excel reports DBNull when the cells have different patterns, and that is
                    // read as Automatic.
                    return (colour.Pattern is DBNull ? Patterns.Automatic : FormatConvertor.Convert((XlPattern)colour.Pattern));
                }
            }
            set {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    ExcelRange.Interior.Pattern = FormatConvertor.Convert(value);
                }
            }
        }

        public override Color PatternColor {
            get {
                // With an automatic pattern, Color.Empty is returned without reading Excel's
                // pattern colour.
                if (CellFormat.PatternIsAutomatic(Pattern)) {
                    return Color.Empty;
                }
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    var colour = ExcelRange.Interior;
                    return FormatConvertor.ConvertColour(colour.PatternColorIndex, colour.PatternColor);
                }
            }
            set {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    // Color.Empty leaves the pattern colour unchanged.
                    if (value != Color.Empty) {
                        ExcelRange.Interior.PatternColor = ColorTranslator.ToOle(value);
                    }
                }
            }
        }

        /// <summary>
        /// Converts an Excel font flag to On, Off or Automatic. When the workbook's
        /// AllowFormatToOverride is false, Off is downgraded to Automatic. When it is true or null,
        /// the converted value is kept.
        /// </summary>
        private CellFormat.DoFormatting GetDoFormatting(object property) {
            var formatting = FormatConvertor.ConvertFontFormatting(property);
            if (Worksheet.Workbook.AllowFormatToOverride == false && formatting == CellFormat.DoFormatting.Off) {
                formatting = CellFormat.DoFormatting.Automatic;
            }
            return formatting;
        }

        public override CellFormat.DoFormatting Bold {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    return GetDoFormatting(ExcelRange.Font.Bold);
                }
            }
            set {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    // Only On and Off write to Excel. Any other value, including Automatic, leaves
                    // the font unchanged.
                    if (value == CellFormat.DoFormatting.On) {
                        ExcelRange.Font.Bold = true;
                    } else if (value == CellFormat.DoFormatting.Off) {
                        ExcelRange.Font.Bold = false;
                    }
                }
            }
        }

        public override IBorders Borders {
            get {
                // The column and row counts are fixed when this property is first read.
                _borders ??= new Borders(ExcelRange.Borders, this.ColumnCount, this.RowCount, false);
                return _borders;
            }
        }

        public override string FontFamily {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    object name = ExcelRange.Font.Name;
                    // Mixed fonts come back as DBNull and are reported as null.
                    if (name == DBNull.Value) {
                        return null;
                    }
                    return (string)name;
                }
            }
            set {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    // A null or empty name leaves the font unchanged, and a name equal to the
                    // current one is not written again.
                    if (!string.IsNullOrEmpty(value)) {
                        if (FontFamily != value) {
                            ExcelRange.Font.Name = value;
                        }
                    }
                }
            }
        }

        public override void ClearFontFamily() {
            using (ExcelSafeLocale.BeginSafeLocale()) {
                // Resets to the application's standard font through the FontFamily setter, so the
                // skip-if-equal check applies.
                FontFamily = ExcelRange.Application.StandardFont;
            }
        }

        public override void ClearComments() {
            using (ExcelSafeLocale.BeginSafeLocale()) {
                ExcelRange.ClearComments();
            }
        }

        public override Int32 FontSize {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    // The double size is truncated, so 10.5 reads as 10.
                    var fontSize = (Int32)(double)ExcelRange.Font.Size;
                    if (fontSize != -1) {
                        return fontSize;
                    }
                    return -1;
                }
            }
            set {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    // -1 and anything below it leave the size unchanged.
                    if (value > -1) {
                        ExcelRange.Font.Size = value;
                    }
                }
            }
        }

        public override Color ForeColor {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    var colour = ExcelRange.Font;
                    return FormatConvertor.ConvertColour(colour.ColorIndex, colour.Color);
                }
            }
            // Same rules as BackColor, applied to the font: Empty leaves it unchanged, NoneColor
            // clears the colour index, and anything else is written as an OLE colour.
            set {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    if (value != Color.Empty) {
                        if (value == CellFormat.NoneColor) {
                            ExcelRange.Font.ColorIndex = XlColorIndex.xlColorIndexNone;
                        } else {
                            ExcelRange.Font.Color = ColorTranslator.ToOle(value);
                        }
                    }
                }
            }
        }

        public override Int32 IndentLevel {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    // DBNull, which Excel gives when the cells differ, reads as 0. An indent of 0
                    // reads as -1. The setter ignores -1.
                    if (ExcelRange.IndentLevel is DBNull) {
                        return 0;
                    }
                    var indentLevel = (Int32)ExcelRange.IndentLevel;
                    if (indentLevel != 0) {
                        return indentLevel;
                    }
                    return -1;
                }
            }
            set {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    if (value != -1) {
                        ExcelRange.IndentLevel = value;
                    }
                }
            }
        }

        public override Int32 Orientation {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    // Three special codes from Excel become 90, -90 and 0. Any value outside -90
                    // to 90 becomes 0. The setter writes the value to Excel unchanged.
                    var vertDir = (Int32)ExcelRange.Orientation;
                    switch (vertDir) {
                        case -4171:
                            vertDir = 90;
                            break;
                        case -4170:
                            vertDir = -90;
                            break;
                        case -4128:
                            vertDir = 0;
                            break;
                    }
                    if (vertDir < -90 || vertDir > 90) {
                        vertDir = 0;
                    }
                    return vertDir;
                }
            }
            set {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    ExcelRange.Orientation = value;
                }
            }
        }

        public override CellFormat.DoFormatting Protected {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    return FormatConvertor.ConvertFontFormatting(ExcelRange.Locked);
                }
            }
            set {
                // Any exception from the write is swallowed, so the Locked state may silently stay
                // as it was.
                try {
                    using (ExcelSafeLocale.BeginSafeLocale()) {
                        if (value == CellFormat.DoFormatting.On) {
                            ExcelRange.Locked = true;
                        } else if (value == CellFormat.DoFormatting.Off) {
                            ExcelRange.Locked = false;
                        }
                    }
                } catch {
                }
            }
        }

        public override CellFormat.DoFormatting Italic {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    return GetDoFormatting(ExcelRange.Font.Italic);
                }
            }
            set {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    if (value == CellFormat.DoFormatting.On) {
                        ExcelRange.Font.Italic = true;
                    } else if (value == CellFormat.DoFormatting.Off) {
                        ExcelRange.Font.Italic = false;
                    }
                }
            }
        }

        public override CellFormat.HorizontalAlignments TextAlignment {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    // DBNull, which Excel gives for mixed alignment, reads as Automatic.
                    if (ExcelRange.HorizontalAlignment is DBNull) {
                        return CellFormat.HorizontalAlignments.Automatic;
                    }
                    return FormatConvertor.Convert((XlHAlign)ExcelRange.HorizontalAlignment);
                }
            }
            set {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    // For a cell inside a merge that is not its root, each cell is set on its own.
                    foreach (var innerRange in GetRangesForRangeAcrossMerge()) {
                        innerRange.HorizontalAlignment = FormatConvertor.Convert(value);
                    }
                }
            }
        }

        public override CellFormat.DoFormatting Strikethrough {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    return GetDoFormatting(ExcelRange.Font.Strikethrough);
                }
            }
            set {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    if (value == CellFormat.DoFormatting.On) {
                        ExcelRange.Font.Strikethrough = true;
                    } else if (value == CellFormat.DoFormatting.Off) {
                        ExcelRange.Font.Strikethrough = false;
                    }
                }
            }
        }

        public override CellFormat.DoFormatting Underline {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    var underline = GetDoFormatting(ExcelRange.Font.Underline);
                    // When AllowFormatToOverride is true, anything other than On is reported as
                    // Off.
                    if (this.Worksheet.Workbook.AllowFormatToOverride.GetValueOrDefault() && underline != CellFormat.DoFormatting.On) {
                        underline = CellFormat.DoFormatting.Off;
                    }
                    return underline;
                }
            }
            set {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    if (value == CellFormat.DoFormatting.On) {
                        ExcelRange.Font.Underline = true;
                    } else if (value == CellFormat.DoFormatting.Off) {
                        ExcelRange.Font.Underline = false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns each cell's Excel range separately when this range is inside a merge but is not
        /// the merge root. Otherwise it returns the range itself. The per-cell sequence is lazy and
        /// is enumerated by the alignment and wrap setters.
        /// </summary>
        IEnumerable<Microsoft.Office.Interop.Excel.Range> GetRangesForRangeAcrossMerge() {
            if (IsInMerge && !IsMergeRoot) {
                return from c in this select ((Range)c).ExcelRange;
            }
            return new Microsoft.Office.Interop.Excel.Range[] { ExcelRange };
        }

        public override CellFormat.DoFormatting WrapText {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    return FormatConvertor.ConvertFontFormatting(ExcelRange.WrapText);
                }
            }
            set {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    foreach (var innerRange in GetRangesForRangeAcrossMerge()) {
                        if (value == CellFormat.DoFormatting.On) {
                            innerRange.WrapText = true;
                        } else if (value == CellFormat.DoFormatting.Off) {
                            innerRange.WrapText = false;
                        }
                    }
                }
            }
        }

        public override CellFormat.VerticalAlignments VerticalAlignment {
            get {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    return FormatConvertor.Convert((XlVAlign)ExcelRange.VerticalAlignment);
                }
            }
            set {
                using (ExcelSafeLocale.BeginSafeLocale()) {
                    foreach (var innerRange in GetRangesForRangeAcrossMerge()) {
                        innerRange.VerticalAlignment = FormatConvertor.Convert(value);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the cells that depend directly on one cell by drawing Excel's dependent arrows and
        /// following them. Screen updates are held off through ExcelHideUpdate from construction
        /// until Dispose.
        /// </summary>
        class DependentCellFinder : IDisposable {
            private WorkbookSet _workbookSet;
            private Range _cellToSearchFrom;
            private IDisposable _excelHider;

            public DependentCellFinder(WorkbookSet workbookSet, Range cellToSearchFrom) {
                _workbookSet = workbookSet;
                _cellToSearchFrom = cellToSearchFrom;
                // The hider is created here, so updates are held off as soon as the finder exists,
                // even before any search starts.
                _excelHider = new ExcelHideUpdate(_workbookSet.Application);
            }

            public IEnumerable<Range> FindDirectlyDependentCells() {
                if (_cellToSearchFrom == null) {
                    yield break;
                }

                // Only a single cell can be searched. A larger range throws before any arrows are
                // drawn.
                if (_cellToSearchFrom.Count > 1L) {
                    throw new InvalidOperationException();
                }

                // The arrows must be on the sheet before NavigateArrow can follow them.
                _cellToSearchFrom.ExcelRange.ShowDependents();

                // Follows link numbers 1 to 49 of the first dependent arrow. A link that fails or
                // yields no range is skipped, and the loop continues.
                for (int i = 1; i < 50; i++) {
                    Range depCell = null;
                    try {

                        // false means toward dependents. The 1 selects the first arrow and i is
                        // the link number on it.
                        var foundExcelCell = _cellToSearchFrom.ExcelRange.NavigateArrow(false, 1, i) as Microsoft.Office.Interop.Excel.Range;
                        if (foundExcelCell != null) {
                            depCell = _workbookSet.CreateRange(foundExcelCell);
                        }
                    } catch (Exception) {
                        // No Scope for any exceptions to be pushed through this function
                        depCell = null;
                    }

                    if (depCell != null) {
                        yield return depCell;
                    }

                }
            }

            public void Dispose() {
                try {
                    // Removes the dependent arrows drawn during the search. Each cleanup step has
                    // its own try, so a failure in one still lets the hider be disposed.
                    _cellToSearchFrom.ExcelRange.ShowDependents(true);
                }
                catch {
                }
                try {
                    _excelHider.Dispose();
                } catch {
                }
            }
        }

        /// <summary>
        /// The finder is created only when enumeration starts. Its arrows and update hiding last
        /// until the caller's foreach ends or the enumerator is disposed.
        /// </summary>
        public IEnumerable<Range> FindDirectlyDependentCells(WorkbookSet workbookSet) {
            using (var cellFinder = new DependentCellFinder(workbookSet, this)) {
                foreach (var depCell in cellFinder.FindDirectlyDependentCells()) {
                    yield return depCell;
                }
            }
        }

        /// <summary>
        /// Horizontal maps to sorting columns and Vertical to sorting rows. Up to three keys use
        /// Range.Sort. More than three use the worksheet's Sort object.
        /// </summary>
        public override void Sort(Directions direction, bool caseSensitive, params RangeSortKey[] keys) {
            var xlsortdir = direction == Directions.Horizontal ? XlSortOrientation.xlSortColumns : XlSortOrientation.xlSortRows;
            if (keys.Length > 3) {
                SortWorksheet(direction, caseSensitive, keys, xlsortdir);
            } else {
                SortRange(direction, caseSensitive, keys, xlsortdir);
            }
        }

        void SortWorksheet(Directions direction, bool caseSensitive, RangeSortKey[] keys, XlSortOrientation xlsortdir) {
            // Late-bound through dynamic.
            dynamic xlWsh = this.Worksheet.ExcelWorksheet;
            dynamic xlWshSort = xlWsh.Sort;
            dynamic xlSortFields = xlWshSort.SortFields;
            // The worksheet's sort fields persist between sorts, so they are cleared before this
            // sort's keys are added.
            xlSortFields.Clear();
            foreach (var key in keys) {
                object keyobj;
                XlSortOrder xlOrderDir;
                GetSortOptions(direction, key, out keyobj, out xlOrderDir);
                xlSortFields.Add(keyobj, 0, xlOrderDir, Type.Missing, XlSortDataOption.xlSortNormal);
            }
            // The range is set after the fields are added. Header is always No, so the first row
            // or column is sorted with the rest.
            xlWshSort.SetRange(ExcelRange);
            xlWshSort.Header = XlYesNoGuess.xlNo;
            xlWshSort.MatchCase = caseSensitive;
            xlWshSort.Orientation = xlsortdir;
            xlWshSort.SortMethod = XlSortMethod.xlPinYin;
            xlWshSort.Apply();
        }

        private void SortRange(Directions direction, bool caseSensitive, RangeSortKey[] keys, XlSortOrientation xlsortdir) {
            // Unused keys stay missing with ascending order. An empty keys array fails at keys[0].
            object Key1, Key2, Key3;
            Key2 = Key3 = Type.Missing;
            XlSortOrder Order1, Order2, Order3;
            Order2 = Order3 = XlSortOrder.xlAscending;
            XlSortDataOption DataOption1, DataOption2, DataOption3;
            DataOption1 = DataOption2 = DataOption3 = XlSortDataOption.xlSortNormal;

            GetSortOptions(direction, keys[0], out Key1, out Order1);
            if (keys.Length > 1) {
                GetSortOptions(direction, keys[1], out Key2, out Order2);
                if (keys.Length > 2) {
                    GetSortOptions(direction, keys[2], out Key3, out Order3);
                }
            }

            ExcelRange.Sort(
                Key1, Order1,
                Key2, Type.Missing, Order2,
                Key3, Order3, XlYesNoGuess.xlNo,
                Type.Missing, caseSensitive, xlsortdir, XlSortMethod.xlPinYin, DataOption1, DataOption2, DataOption3
                );
        }

        /// <summary>
        /// The key is the range's top-left cell moved by CellIndex in the direction opposite to the
        /// sort direction, so that it picks the key column or key row. Ascending maps to
        /// xlAscending; any other direction maps to descending.
        /// </summary>
        void GetSortOptions(Directions direction, RangeSortKey sortkey, out object key, out XlSortOrder order) {
            var offsetDir = direction == Directions.Vertical ? Directions.Horizontal : Directions.Vertical;
            key = ((Range)this[0, 0].Offset(sortkey.CellIndex, offsetDir)).ExcelRange;
            order = sortkey.Direction == SortingDirection.Ascending ? XlSortOrder.xlAscending : XlSortOrder.xlDescending;
        }

        /// <summary>
        /// This is an iterator, so invalid enum arguments throw only when enumeration begins, not
        /// at the call.
        /// </summary>
        public override IEnumerable<TalmeVio.Model.Range> FindAll(string what, TalmeVio.Model.Range after, FindLookIn lookIn, LookAt lookAt, SearchOrder searchOrder, SearchDirection searchDirection, bool matchCase) {
            Microsoft.Office.Interop.Excel.Range eFound;
            XlFindLookIn eLookIn;
            switch (lookIn) {
                case FindLookIn.Formulas:
                    eLookIn = XlFindLookIn.xlFormulas;
                    break;
                case FindLookIn.Values:
                    eLookIn = XlFindLookIn.xlValues;
                    break;
                default:
                    throw new ArgumentException("Invalid FindLookIn.");
            }
            XlLookAt eLookAt;
            switch (lookAt) {
                case LookAt.Part:
                    eLookAt = XlLookAt.xlPart;
                    break;
                case LookAt.Whole:
                    eLookAt = XlLookAt.xlWhole;
                    break;
                default:
                    throw new ArgumentException("Invalid LookAt.");
            }
            XlSearchOrder eSearchOrder;
            switch (searchOrder) {
                case SearchOrder.ByRows:
                    eSearchOrder = XlSearchOrder.xlByRows;
                    break;
                case SearchOrder.ByColumns:
                    eSearchOrder = XlSearchOrder.xlByColumns;
                    break;
                default:
                    throw new ArgumentException("Invalid SearchOrder.");
            }
            XlSearchDirection eSearchDirection;
            switch (searchDirection) {
                case SearchDirection.Next:
                    eSearchDirection = XlSearchDirection.xlNext;
                    break;
                case SearchDirection.Previous:
                    eSearchDirection = XlSearchDirection.xlPrevious;
                    break;
                default:
                    throw new ArgumentException("Invalid SearchDirection.");
            }

            Range cell = null;
            string cellAddress = null;
            string firstCellAddress = null;
            // The first search starts after `after`, or at Excel's default start when after is
            // null.
            eFound = ExcelRange.Find(
                what,
                after == null ? Type.Missing : ((Range)after).ExcelRange,
                eLookIn,
                eLookAt,
                eSearchOrder,
                eSearchDirection,
                matchCase,
                Type.Missing,
                Type.Missing
                );
            MoveCell(eFound, ref cell, ref cellAddress);
            // Excel's Find wraps around, so the loop stops when the first address found comes up
            // again. Example: with matches at A1 and B3, it yields A1 and then B3, then meets A1
            // again and stops.
            while (cell != null && (firstCellAddress == null || cellAddress != firstCellAddress)) {
                yield return cell;
                if (firstCellAddress == null) {
                    firstCellAddress = cellAddress;
                }
                // Each later search starts after the cell just yielded.
                eFound = ExcelRange.Find(
                    what,
                    cell.ExcelRange,
                    eLookIn,
                    eLookAt,
                    eSearchOrder,
                    eSearchDirection,
                    matchCase,
                    Type.Missing,
                    Type.Missing
                    );
                MoveCell(eFound, ref cell, ref cellAddress);
            }
        }

        /// <summary>
        /// Null clears both outputs. Otherwise the cell is wrapped and its absolute address,
        /// without the sheet name, is kept for the wrap-around check.
        /// </summary>
        void MoveCell(Microsoft.Office.Interop.Excel.Range eCell, ref Range cell, ref string cellAddress) {
            if (eCell == null) {
                cell = null;
                cellAddress = null;
            } else {
                cell = new Range(this.Worksheet, eCell);
                cellAddress = cell.GetAddress(true, true, false);
            }
        }

        public Range Dependents {
            get {
                return GetDepPercRange(r => r.Dependents);
            }
        }

        public Range DirectDependents {
            get {
                return GetDepPercRange(r => r.DirectDependents);
            }
        }

        public Range Precedents {
            get {
                return GetDepPercRange(r => r.Precedents);
            }
        }

        public Range DirectPrecedents {
            get {
                return GetDepPercRange(r => r.DirectPrecedents);
            }
        }

        /// <summary>
        /// Excel throws when there are no dependents or precedents to return, and any such
        /// exception becomes null.
        /// </summary>
        Range GetDepPercRange(Func<Microsoft.Office.Interop.Excel.Range, Microsoft.Office.Interop.Excel.Range> getDepPrec) {
            try {
                var depPrecRange = getDepPrec(ExcelRange);
                return new Range(this.Worksheet, depPrecRange);
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Succeeds only when the range is exactly the range of an Excel Name. Any exception along
        /// the way gives false with a null result.
        /// </summary>
        public static bool TryConvert(WorkbookSet wbs, Range rng, out TalmeVio.Model.NamedRange namedRange) {
            try {
                var name = GetName(rng);
                if (name != null) {
                    var nameText = name.NameLocal;
                    // The worksheet wrapper comes from the sheet the name refers to.
                    var refersToWs = wbs.GetWorksheet(name.RefersToRange);
                    // A name whose parent is a workbook gets workbook scope. Any other parent gets
                    // worksheet scope.
                    var scope = (name.Parent is Microsoft.Office.Interop.Excel.Workbook ? TalmeVio.Model.Name.Scopes.Workbook : TalmeVio.Model.Name.Scopes.Worksheet);
                    namedRange = new TalmeVio.Model.NamedRange(refersToWs, nameText, scope);
                    return true;
                }
            } catch {
            }
            namedRange = null;
            return false;
        }

        /// <summary>
        /// Reading Name on an unnamed range throws in Excel, so any exception becomes null.
        /// </summary>
        [DebuggerStepThrough]
        private static Microsoft.Office.Interop.Excel.Name GetName(Range rng) {
            try {
                return rng.ExcelRange.Name as Microsoft.Office.Interop.Excel.Name;
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// A NamedRange is evaluated through its worksheet. Any other input is cast, which gives
        /// null for other Range types.
        /// </summary>
        public static Range Convert(TalmeVio.Model.Range inputRange) {
            if (inputRange is TalmeVio.Model.NamedRange namedRange) {
                return (Range)namedRange.Worksheet.EvaluateRange(namedRange.Name);
            }
            return inputRange as Range;
        }

        /// <summary>
        /// Created once and then reused.
        /// </summary>
        public override IComment Comment =>
            _comment ??= new Comment(ExcelRange);

        /// <summary>
        /// The getter reads the active window's setting, which does not depend on this range. Any
        /// failure reads as false.
        /// </summary>
        public override bool FreezePanes {
            get {
                try {
                    using (ExcelSafeLocale.BeginSafeLocale()) {
                        return ExcelRange.Application.ActiveWindow.FreezePanes;
                    }
                } catch {
                    return false;
                }
            }
            set {
                // Freezing happens at the selection, so this range's sheet and cells are selected
                // first. The previously active cell is then reselected if possible.
                var preSelection = ExcelRange.Application.ActiveCell;
                ExcelRange.Worksheet.Select();
                ExcelRange.Select();
                ExcelRange.Application.ActiveWindow.FreezePanes = value;
                try {
                    preSelection.Worksheet.Select();
                    preSelection.Select();
                } catch {
                }
            }
        }

        /// <summary>
        /// Reading Validation.Type throws when the range has no validation, and any exception means
        /// false.
        /// </summary>
        public override bool HasValidation {
            get {
                try {
                    using (ExcelSafeLocale.BeginSafeLocale()) {
                        var result = ExcelRange.Validation.Type;
                        return true;
                    }
                }
                catch {
                    return false;
                }
            }
        }

        public override TalmeVio.Model.Validation Validation {
            get {
                // Created once from the range's Validation object and then reused.
                _validation ??= new Validation(ExcelRange.Validation);
                return _validation;
            }
        }
    }
}
