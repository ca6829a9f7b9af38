/*
 * Wraps Excel's border collection for a range or a conditional format, and hands out single-edge
 * wrappers so model code can set colour, weight and line style without touching interop indexes.
 * Each request for an edge builds a new Border over the Excel border chosen through
 * FormatConvertor. For a normal range spanning several rows or columns, that Border also carries
 * the matching inside border, so one write styles the inner grid lines too. The bulk Color, Weight
 * and Style setters and the enumerator all go through the indexer in the order Top, Left, Bottom,
 * Right.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Microsoft.Office.Interop.Excel;
using TalmeVio.Model;

namespace TalmeVio.Excel.Model
{
    using System.Collections;
    using System.Drawing;
    using XlBordersIndex = Microsoft.Office.Interop.Excel.XlBordersIndex;

    public class Borders : IBorders
    {
        /// <summary>
        /// Row and column counts are fixed at construction and only decide whether an edge also
        /// drives the inside lines; they are not refreshed if the range changes later.
        /// </summary>
        private int _columnCount;
        private int _rowCount;
        /// <summary>
        /// When true, edges never get an inside partner, and FormatConvertor is told to map
        /// positions for a conditional format.
        /// </summary>
        private bool _isConditionalFormat;

        public Microsoft.Office.Interop.Excel.Borders ExcelBorders { get; private set; }

        public Borders(Microsoft.Office.Interop.Excel.Borders borders, int columnCount, int rowCount, bool isConditionalFormat)
        {
            ExcelBorders = borders;
            _columnCount = columnCount;
            _rowCount = rowCount;
            _isConditionalFormat = isConditionalFormat;
        }

        /// <summary>
        /// Builds a fresh wrapper on each call, so nothing is cached. For a 3x1 range, Top and
        /// Bottom pair with xlInsideHorizontal while Left and Right fall through to a single
        /// border, because only one column exists.
        /// </summary>
        public IBorder this[TalmeVio.Model.Borders.BorderPositions border]
        {
            get
            {
                switch (border)
                {
                    case TalmeVio.Model.Borders.BorderPositions.Top:
                    case TalmeVio.Model.Borders.BorderPositions.Bottom:
                        {
                            // A single-row range has no horizontal inner lines, so the inside
                            // border is only paired when _rowCount is at least 2.
                            if (_rowCount > 1)
                                return new Border(ExcelBorders[FormatConvertor.Convert(border, _isConditionalFormat)], _isConditionalFormat ? null : ExcelBorders[XlBordersIndex.xlInsideHorizontal]);
                            break;
                        }
                    case TalmeVio.Model.Borders.BorderPositions.Left:
                    case TalmeVio.Model.Borders.BorderPositions.Right:
                        {
                            if (_columnCount > 1)
                                return new Border(ExcelBorders[FormatConvertor.Convert(border, _isConditionalFormat)], _isConditionalFormat ? null : ExcelBorders[XlBordersIndex.xlInsideVertical]);
                            break;
                        }
                }
                // Reached for single-row or single-column ranges, and for any position not listed
                // in the switch.
                return new Border(ExcelBorders[FormatConvertor.Convert(border, _isConditionalFormat)]);
            }
        }

        /// <summary>
        /// Write-only; each edge set here also writes its inside partner where there is one, so
        /// inner lines can be written twice with the same value.
        /// </summary>
        public Color Color
        {
            set
            {
                this[TalmeVio.Model.Borders.BorderPositions.Top].Color = value;
                this[TalmeVio.Model.Borders.BorderPositions.Left].Color = value;
                this[TalmeVio.Model.Borders.BorderPositions.Bottom].Color = value;
                this[TalmeVio.Model.Borders.BorderPositions.Right].Color = value;
            }
        }

        public TalmeVio.Model.Borders.BorderWeights Weight
        {
            set
            {
                this[TalmeVio.Model.Borders.BorderPositions.Top].Weight = value;
                this[TalmeVio.Model.Borders.BorderPositions.Left].Weight = value;
                this[TalmeVio.Model.Borders.BorderPositions.Bottom].Weight = value;
                this[TalmeVio.Model.Borders.BorderPositions.Right].Weight = value;
            }
        }

        public TalmeVio.Model.Borders.BorderStyles Style
        {
            set
            {
                this[TalmeVio.Model.Borders.BorderPositions.Top].Style = value;
                this[TalmeVio.Model.Borders.BorderPositions.Left].Style = value;
                this[TalmeVio.Model.Borders.BorderPositions.Bottom].Style = value;
                this[TalmeVio.Model.Borders.BorderPositions.Right].Style = value;
            }
        }

        /// <summary>
        /// Yields freshly built wrappers in the same order the bulk setters use.
        /// </summary>
        public IEnumerator<IBorder> GetEnumerator()
        {
            yield return this[TalmeVio.Model.Borders.BorderPositions.Top];
            yield return this[TalmeVio.Model.Borders.BorderPositions.Left];
            yield return this[TalmeVio.Model.Borders.BorderPositions.Bottom];
            yield return this[TalmeVio.Model.Borders.BorderPositions.Right];
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Applies every write to a primary Excel border and, when present, to a second border that
    /// mirrors it; reads always come from the primary only.
    /// </summary>
    public class Border : IBorder
    {
        private Microsoft.Office.Interop.Excel.Border _excelBorder;
        /// <summary>
        /// Null for a single edge; otherwise the inside border kept in step with the primary.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Border _excelAltBorder;

        public Border(Microsoft.Office.Interop.Excel.Border border)
        {
            _excelBorder = border;
            _excelAltBorder = null;
        }

        public Border(Microsoft.Office.Interop.Excel.Border border, Microsoft.Office.Interop.Excel.Border altborder)
        {
            _excelBorder = border;
            _excelAltBorder = altborder;
        }

        public System.Drawing.Color Color
        {
            // FormatConvertor gets both the palette index and the raw colour and decides which of
            // them to report.
            get { return FormatConvertor.ConvertColour(_excelBorder.ColorIndex, _excelBorder.Color); }
            set
            {
                // Color.Empty means no colour was chosen, so Excel's current colours stay
                // untouched instead of being overwritten.
                if (value != System.Drawing.Color.Empty)
                {
                    // The OLE integer is the form Excel's Border.Color property takes, and the
                    // same value goes to both borders.
                    int colour = System.Drawing.ColorTranslator.ToOle(value);
                    _excelBorder.Color = colour;
                    if (_excelAltBorder != null)
                    {
                        _excelAltBorder.Color = colour;
                    }
                }
            }
        }

        public TalmeVio.Model.Borders.BorderStyles Style
        {
            get { return FormatConvertor.ConvertBorderLineStyle(_excelBorder); }
            set
            {
                // Converted once and the same Excel line style is applied to both borders, so the
                // edge and the inner lines cannot drift apart.
                var xlLineStyle = FormatConvertor.Convert(value);
                _excelBorder.LineStyle = xlLineStyle;
                if (_excelAltBorder != null)
                {
                    _excelAltBorder.LineStyle = xlLineStyle;
                }
            }
        }

        public TalmeVio.Model.Borders.BorderWeights Weight
        {
            get { return FormatConvertor.ConvertBorderLineWeight(_excelBorder); }
            set
            {
                // As with Style, one converted weight is written to the primary and then the
                // mirrored border.
                var weight = FormatConvertor.Convert(value);
                _excelBorder.Weight = weight;
                if (_excelAltBorder != null)
                {
                    _excelAltBorder.Weight = weight;
                }
            }
        }
    }
}
