/*
 * Data-only variant of the web grid serialiser. It reuses WebGridSerialiser.Handler to write cell
 * values into the web sheet and applies formats through the sheet's ranges. It leaves borders,
 * axis indicators and warnings untouched.
 */
using System;
using System.Drawing;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.View.Grids;
using TalmeVio.Web.Mvc.Model;

namespace TalmeVio.Web.Mvc.View.GridSerialising {
    public class WebGridSerialiserDataOnly : GridSerialiserDataOnly {
        private WebBook m_webbook;
        private WebSheet m_websheet;

        /// <summary>
        /// Takes WebBook and WebSheet directly, so no casts are needed.
        /// </summary>
        public WebGridSerialiserDataOnly(DataEngine de, WebBook book, WebSheet sheet, Grid grd) : base(de, book, sheet, grd) {
            m_webbook = book;
            m_websheet = sheet;
        }

        protected override void ClearBorders() {
            // Do nothing.
        }

        public override void AddWritebackRefreshWarning() {
            //Blank method. Not required in data-only scenario.
        }

        protected override void FormatRange(Rectangle oRect, CellFormat CellFmt) {
            CellFormat.Apply(CellFmt, sheet.RangeFromRectangle(oRect));
        }

        /// <summary>
        /// A null destination range leaves formatting unchanged.
        /// </summary>
        protected override void FormatRange(Rectangle oRect, TalmeVio.Model.Range CellFmtSource) {
            TalmeVio.Model.Range dst = sheet.RangeFromRectangle(oRect);
            if (dst != null) {
                CellFormat.Apply(CellFmtSource, dst);
            }
        }

        protected override void OnFormatRangeBegin() {
        }

        protected override void OnFormatRangeEnd() {
        }

        protected override GridSerialisationHandler CreateSerialisationHandler() {
            // Uses the same handler as the full serialiser with UpdateNumbersOnly true only in
            // UpdateNumbers mode. No BeforeSerialise handler is attached, so the grid is not
            // cleared before writing.
            return new WebGridSerialiser.Handler(dataEngine, grid, m_webbook, m_websheet, this.ApplyGridFormat, RefreshMode == Grid.RefreshMode.UpdateNumbers);
        }

        protected override void AddAxisOperationIndicator(System.Drawing.Point point, string desc) {
            return;
        }

        protected override void ClearAxisOperationIndicator(System.Drawing.Point point) {
            return;
        }
        public override void AddDrivingCellOutOfSyncWarning() {
            return;
        }
    }
}
