/*
 * Adapts the shared grid serialiser to write a grid into a web sheet backed by a SpreadsheetGear
 * worksheet. Serialise runs the base pass with the function runtime in metadata-only mode. It then
 * registers microcharts added outside calculation and updates other embedded objects' locations,
 * restoring the mode even on failure. Formatting goes through the sheet's range objects, borders
 * in every grid area are set to none, and the deepest row indent is recorded per column. The
 * nested Handler writes member and data cells straight into the sheet's cell values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.View.Grids;
using TalmeVio.Web.Mvc.Model;

namespace TalmeVio.Web.Mvc.View.GridSerialising {
    public class WebGridSerialiser : GridSerialiser {
        private WebBook m_webbook;
        private WebSheet m_websheet;

        /// <summary>
        /// book and sheet must be a WebBook and WebSheet; the casts throw otherwise.
        /// </summary>
        public WebGridSerialiser(DataEngine de, TalmeVio.Model.Workbook book, Worksheet sheet, Grid grd, Grid.RefreshMode refreshMode)
            : base(de, book, sheet, grd, refreshMode) {
            m_webbook = (WebBook)book;
            m_websheet = (WebSheet)sheet;
        }

        public override void Serialise() {
            // The finally block clears the flag even if serialisation throws, so the runtime is
            // not left in metadata-only mode.
            m_webbook.FuncRuntime.MetadataOnly = true;
            try {
                base.Serialise();

                m_webbook.FuncRuntime.MicrochartsAddedOutsideCalc();
                UpdateOtherObjectLocations();
            } finally {
                m_webbook.FuncRuntime.MetadataOnly = false;
            }
        }

        private void UpdateOtherObjectLocations() {
            var b = new EmbeddedObjectRangeTracker(book);
            b.UpdateOtherObjectLocations(sheet, grid);
        }

        protected WebSheet WebSheet => sheet as WebSheet;

        /// <summary>
        /// Every area list returned by GetGridAreas is cleared; a rectangle whose cell lookup gives
        /// null is skipped.
        /// </summary>
        protected override void ClearBorders() {
            grid.GetGridAreas(out var etlHeaderRects, out var etlGridRects, out var columnMemberRects, out var rowMemberRects, out var dataAreaRects, out var tableRects, out var measureHeaderRects, out var grandTotalRects, out var measureMetaDataRects, out var layoutAreaRects, out var filterAreaRects);

            SetBordersToNone(dataAreaRects);
            SetBordersToNone(tableRects);
            SetBordersToNone(rowMemberRects);
            SetBordersToNone(columnMemberRects);
            SetBordersToNone(measureHeaderRects);
            SetBordersToNone(grandTotalRects);
            SetBordersToNone(measureMetaDataRects);
            SetBordersToNone(layoutAreaRects);
            SetBordersToNone(filterAreaRects);
            SetBordersToNone(etlHeaderRects);
            SetBordersToNone(etlGridRects);
        }

        private void SetBordersToNone(List<Rectangle> rects) {
            foreach (Rectangle r in rects) {
                SetBordersToNone(r);
            }
        }

        private void SetBordersToNone(Rectangle rect) {
            var r = (TalmeVio.Web.Mvc.Model.Range)sheet.Cells[rect];
            if (r != null) {
                r.SetBordersToNone();
            }
        }

        protected override void OnFormatRangeBegin() {
            // Do Nothing
        }

        protected override void OnFormatRangeEnd() {
            // Do Nothing
        }

        protected override void FormatRange(Rectangle oRect, CellFormat CellFmt) {
            TalmeVio.Model.Range oRange = WebSheet.RangeFromRectangle(oRect);

            if (oRange != null) {
                CellFormat.Apply(CellFmt, oRange);
            }
        }

        protected override void FormatRange(Rectangle oRect, TalmeVio.Model.Range CellFmtSource) {
            TalmeVio.Model.Range oRange = WebSheet.RangeFromRectangle(oRect);

            if (oRange != null) {
                oRange.Format(CellFmtSource);
            }
        }

        /// <summary>
        /// The base call may change alignment, so cells whose top-left cell was Automatic
        /// beforehand have the whole area set back to Automatic. Then the deepest indent per row
        /// member is kept in ColumnInfo under the area's X column, only ever raising
        /// MaxIndentLevel. Example: indents {0, 2, 1} with a stored level of 1 gives 2.
        /// </summary>
        protected override void FormatIndents(List<Rectangle> rowMembers, int[][] rowIndents) {
            var alignLeft = new bool[rowMembers.Count];

            for (int i = 0; i < rowMembers.Count; i++) {
                alignLeft[i] = sheet.Cells[rowMembers[i].Location].TextAlignment == CellFormat.HorizontalAlignments.Automatic;
            }

            base.FormatIndents(rowMembers, rowIndents);

            for (int i = 0; i < rowMembers.Count; i++) {
                if (alignLeft[i]) {
                    TalmeVio.Model.Range r = sheet.Cells[rowMembers[i]];
                    if (r != null) {
                        r.TextAlignment = CellFormat.HorizontalAlignments.Automatic;
                    }
                }
            }
            // Stops at the shorter of the two lists; an empty indent array leaves ColumnInfo
            // untouched.
            for (int i = 0; i < rowMembers.Count && i < rowIndents.Length; i++) {
                var indents = rowIndents[i];
                if (indents.Length > 0) {
                    var max = indents.Max();
                    if (!WebSheet.ColumnInfo.TryGetValue(rowMembers[i].X, out var rowColInfo)) {
                        rowColInfo = new RowColumnInfo();
                        WebSheet.ColumnInfo.Add(rowMembers[i].X, rowColInfo);
                    }

                    rowColInfo.MaxIndentLevel = Math.Max(rowColInfo.MaxIndentLevel, max);
                }
            }
        }

        /// <summary>
        /// UpdateNumbersOnly is true only in UpdateNumbers refresh mode. The BeforeSerialise hook
        /// clears the grid first in ReplaceAll mode.
        /// </summary>
        protected override GridSerialisationHandler CreateSerialisationHandler() {
            var handler = new Handler(dataEngine, grid, m_webbook, m_websheet, this.ApplyGridFormat, this.RefreshMode == Grid.RefreshMode.UpdateNumbers);
            handler.BeforeSerialise += OnBeforeSerialisation;
            return handler;
        }

        private void OnBeforeSerialisation(object sender, System.ComponentModel.CancelEventArgs e) {
            if (this.RefreshMode == Grid.RefreshMode.ReplaceAll) {
                this.ClearGrid(false);
            }
        }

        /// <summary>
        /// No axis indicators or warnings are added or cleared by this serialiser.
        /// </summary>
        protected override void AddAxisOperationIndicator(System.Drawing.Point point, string desc) {
            return;
        }

        protected override void ClearAxisOperationIndicator(System.Drawing.Point point) {
            return;
        }

        public override void AddDrivingCellOutOfSyncWarning() {
            return;
        }

        public override void AddWritebackRefreshWarning() {
            return;
        }

        /// <summary>
        /// SpreadsheetGear's IValues takes (row, column), so every Point is passed as (Y, X).
        /// </summary>
        internal class Handler : GridSerialisationHandler {
            WebBook webbook;
            SpreadsheetGear.Advanced.Cells.IValues sheetValues;

            internal Handler(DataEngine de, Grid grd, WebBook book, WebSheet sheet, bool ApplyGridFormat, bool UpdateNumbersOnly)
                : base(de, grd, book, sheet, ApplyGridFormat, UpdateNumbersOnly) {
                this.webbook = book;
                this.sheetValues = (SpreadsheetGear.Advanced.Cells.IValues)sheet.Worksheet;
            }

            protected override void SetMemberText(Axes axis, Point p, string text) {
                SetText(p, text);
            }

            protected override void SetMemberValue(Axes axis, Point p, object value) {
                SetValue(p, value);
            }

            /// <summary>
            /// Member formulas are parsed in A1 style and localized; one that the sheet rejects
            /// with ArgumentException is written as the text "#REF!". The reference style is set to
            /// R1C1 afterwards whether or not the formula succeeded.
            /// </summary>
            protected override void SetMemberFormula(Axes axis, Point p, string formula) {
                try {
                    webbook.Workbook.WorkbookSet.ReferenceStyle = SpreadsheetGear.ReferenceStyle.A1;
                    string localizedFormula = webbook.FuncRuntime.Queries.SpreadsheetCommon.LocalizeFormula(formula);
                    sheetValues.SetFormula(p.Y, p.X, localizedFormula);
                } catch (ArgumentException) {
                    SetMemberText(axis, p, "#REF!");
                } finally {
                    webbook.Workbook.WorkbookSet.ReferenceStyle = SpreadsheetGear.ReferenceStyle.R1C1;
                }
            }

            protected override void SetDataValue(Point p, double value) {
                sheetValues.SetNumber(p.Y, p.X, value);
            }

            protected override void SetDataValue(Point p, bool value) {
                sheetValues.SetLogical(p.Y, p.X, value);
            }

            protected override void SetDataValue(Point p, string value) {
                SetText(p, value);
            }

            /// <summary>
            /// Unlike member formulas, data formulas get no reference-style switch or error
            /// fallback.
            /// </summary>
            protected override void SetDataFormula(Point p, string formula) {
                string localizedFormula = webbook.FuncRuntime.Queries.SpreadsheetCommon.LocalizeFormula(formula);
                sheetValues.SetFormula(p.Y, p.X, localizedFormula);
            }

            private void SetText(Point p, string text) {
                if (text is null) {
                    sheetValues.Clear(p.Y, p.X);
                } else {
                    sheetValues.SetText(p.Y, p.X, text);
                }
            }

            /// <summary>
            /// Matches the exact runtime type. Dates are stored as OLE Automation serial numbers (1
            /// Jan 2000 becomes 36526). Null and any other type, such as int or decimal, clear the
            /// cell.
            /// </summary>
            private void SetValue(Point p, object value) {
                if (value is null) {
                    sheetValues.Clear(p.Y, p.X);
                } else if (value.GetType() == typeof(string)) {
                    sheetValues.SetText(p.Y, p.X, (string)value);
                } else if (value.GetType() == typeof(double)) {
                    sheetValues.SetNumber(p.Y, p.X, (double)value);
                } else if (value.GetType() == typeof(DateTime)) {
                    sheetValues.SetNumber(p.Y, p.X, ((DateTime)value).ToOADate());
                } else if (value.GetType() == typeof(bool)) {
                    sheetValues.SetLogical(p.Y, p.X, (bool)value);
                } else {
                    sheetValues.Clear(p.Y, p.X);
                }
            }

            /// <summary>
            /// The grid's position is saved before the base shift and CheckGridRangeMove, then
            /// restored, so the recorded position is unchanged afterwards.
            /// </summary>
            protected override void ShiftCells() {
                Point position = m_Grid.Position;

                base.ShiftCells();
                m_Grid.CheckGridRangeMove(true);

                m_Grid.Position = position;
            }
        }
    }
}
