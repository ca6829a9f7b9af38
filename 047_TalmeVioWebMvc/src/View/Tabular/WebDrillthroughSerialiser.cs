/*
 * Adapts the drillthrough serialiser for web output by sending its serialise call and every
 * formatting and chart-update hook through one WebTabularReportFormatter built around this
 * instance. The formatter receives base.Serialise as a delegate, so the base class still writes
 * the cells while the formatter controls what surrounds that run and handles each format callback
 * raised during it. ShiftCells adds steps after the base shift that resync the table and restore
 * its recorded position.
 */
using System;
using System.Drawing;
using TalmeVio.Collections;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.View.Tabular;

namespace TalmeVio.Web.Mvc.View.Tabular
{
    public class WebDrillthroughSerialiser : DrillthroughSerialiser
    {
        /// <summary>
        /// Created in both constructors with this serialiser as its owner; every override below
        /// relies on it being set.
        /// </summary>
        private WebTabularReportFormatter _formatter;

        /// <summary>
        /// Builds from a grid; the constructor at 22 builds from a connection and custom
        /// instructions instead, and both set up the formatter and formula localisation the same
        /// way.
        /// </summary>
        public WebDrillthroughSerialiser(Data.DataEngine de, Grid grd, Workbook book, Worksheet sheet, Point location)
            : base(de, grd, book, sheet, location)
        {
            _formatter = new WebTabularReportFormatter(this);
            LocalizeFormulae = true;
        }

        public WebDrillthroughSerialiser(Data.DataEngine de, Data.Connection conn, Data.Access.CustomInstruction[] instructions, Workbook book, Worksheet sheet, Point location)
            : base(de, conn, instructions, book, sheet, location)
        {
            _formatter = new WebTabularReportFormatter(this);
            LocalizeFormulae = true;
        }

        public override void Serialise()
        {
            // The base method is passed uncalled, so the formatter decides when it runs.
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

        protected override void FormatRange(Rectangle oRect, Range CellFmtSource)
        {
            _formatter.FormatRange(oRect, CellFmtSource);
        }

        protected override void FormatRange(Rectangle oRect, CellFormat CellFmt)
        {
            _formatter.FormatRange(oRect, CellFmt);
        }

        protected override void FormatRangeAlternate(Rectangle oRect, Range CellFmtSource, TableDisplayHelper displayHelper, bool even)
        {
            _formatter.FormatRangeAlternate(oRect, CellFmtSource, displayHelper, even);
        }

        protected override void UpdateTableCharts()
        {
            _formatter.UpdateTableCharts();
        }

        protected override void ShiftCells(object[,] vals)
        {
            // Read before the base shift so the value written back below is the one the table had
            // on entry.
            var xy = _tbl.Position;

            base.ShiftCells(vals);

            // The table etc has moved, but the underlying object has not. Fix this...
            _tbl.CheckRangeMove(true);

            // Because we moved, we need to reset the position, so that the model & view agree.
            _tbl.Position = xy;
        }
    }
}
