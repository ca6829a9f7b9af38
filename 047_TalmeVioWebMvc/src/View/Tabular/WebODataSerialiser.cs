/*
 * Adapts the OData serialiser for web output: a WebTabularReportFormatter owning this instance
 * wraps the base serialise run and receives every formatting, alternate-row and chart-update
 * callback. ShiftCells lets the base move the cells, asks the table to catch up with the moved
 * range, then restores the table's original position.
 */
using System;
using TalmeVio.Collections;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.View.Tabular;
using TalmeVio.Web.Mvc.View.Widgets;

namespace TalmeVio.Web.Mvc.View.Tabular
{
    public class WebODataSerialiser : ODataSerialiser
    {
        /// <summary>
        /// Built once in the constructor and used by every override, so it must exist before
        /// Serialise is called.
        /// </summary>
        protected WebTabularReportFormatter _formatter;

        public WebODataSerialiser(Data.DataEngine de, Workbook book, Worksheet sheet, Table tbl)
             : base(de, book, sheet, tbl)
        {
            _formatter = new WebTabularReportFormatter(this);
            LocalizeFormulae = true;
        }

        public override void Serialise()
        {
            // base.Serialise is handed over as a delegate rather than called here, so the
            // formatter wraps the whole base run.
            _formatter.Serialise(base.Serialise);
        }

        protected override void OnFormatRangeBegin()
        {
            _formatter.OnFormatRangeBegin();
        }

        protected override void OnFormatRangeEnd()
        {
            _formatter.OnFormatRangeEnd();
        }

        protected override void FormatRange(System.Drawing.Rectangle oRect, Range CellFmtSource)
        {
            _formatter.FormatRange(oRect, CellFmtSource);
        }

        protected override void FormatRange(System.Drawing.Rectangle oRect, CellFormat CellFmt)
        {
            _formatter.FormatRange(oRect, CellFmt);
        }

        protected override void FormatRangeAlternate(System.Drawing.Rectangle oRect, Range CellFmtSource, TableDisplayHelper displayHelper, bool even)
        {
            _formatter.FormatRangeAlternate(oRect, CellFmtSource, displayHelper, even);
        }

        protected override void UpdateTableCharts()
        {
            _formatter.UpdateTableCharts();
        }

        protected override void ShiftCells(object[,] vals)
        {
            // Saved first so the table ends at the position it held before the shift, whatever
            // CheckRangeMove does to it.
            var xy = _tbl.Position;

            base.ShiftCells(vals);

            // The table etc has moved, but the underlying object has not. Fix this...
            _tbl.CheckRangeMove(true);

            // Because we moved, we need to reset the position, so that the model & view agree.
            _tbl.Position = xy;
        }
    }
}
