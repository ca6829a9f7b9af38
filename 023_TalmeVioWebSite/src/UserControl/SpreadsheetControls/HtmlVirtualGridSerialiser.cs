/*
 * Instead of emitting cell markup, fills a VirtualizedGridViewState with rows, column widths,
 * deduplicated style strings and cell records. The only HTML written is a spacer div and an
 * opening layer div, which RenderContainerEndElement closes. Each WriteCell turns the cell's
 * custom styles into a numeric style id through _styleLookup, moves colspan and rowspan out of
 * customAttrs, and appends a JsCell with its layout position, text or HTML, and vertical
 * alignment. Border widths map to one or two pixels, both in inline styles and in the CSS writer
 * this class supplies.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.UI;
using SpreadsheetGear;
using static TalmeVio.Model.Borders;
using TalmeVio.Web.Mvc;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.SpreadsheetFunctions;
using BordersIndex = SpreadsheetGear.BordersIndex;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
    public class HtmlVirtualGridSerialiser : HtmlSerialiser
    {
        public HtmlVirtualGridSerialiser()
        {
            // Without a state argument the serialiser collects into its own new
            // VirtualizedGridViewState.
            _vpState = new VirtualizedGridViewState();
        }

        public HtmlVirtualGridSerialiser(TalmeVio.ITalmeVioLogger logger, SpreadsheetViewState ssvState,
            TalmeVio.Model.Padding CssCellPadding, VirtualizedGridViewState vpState)
            : base(logger, ssvState, CssCellPadding)
        {
            _vpState = vpState;
        }

        /// <summary>
        /// All output accumulates here; with the four-argument constructor that is the caller's
        /// instance.
        /// </summary>
        private VirtualizedGridViewState _vpState;

        protected override TalmeVio.View.CssWriter CreateCellFormatWriter()
        {
            return new VirtualGridCssWriter();
        }

        protected override bool EncodeTextNotInHtml { get { return false; } }

        /// <summary>
        /// Each drawn border of cellToWrite becomes a customStyles entry "width style colour".
        /// Width is 2px when the weight is at or above the edge's threshold (Medium for bottom and
        /// right, Thick for top and left), otherwise 1px.
        /// </summary>
        protected override void WriteDefaultStyles()
        {
            static SpreadsheetGear.BorderWeight GetTwoPixelMinWeight(BordersIndex edge)
            {
                return edge switch
                {
                    BordersIndex.EdgeBottom or BordersIndex.EdgeRight => SpreadsheetGear.BorderWeight.Medium,
                    _ => SpreadsheetGear.BorderWeight.Thick
                };
            }

            void AddBorderStyle(SpreadsheetGear.BordersIndex edge, string edgeName)
            {
                IBorder b = cellToWrite.Borders[edge];
                if (b.LineStyle != LineStyle.None)
                {
                    SpreadsheetGear.BorderWeight TwoPixelMinWeight = GetTwoPixelMinWeight(edge);
                    int width = b.Weight >= TwoPixelMinWeight ? 2 : 1;
                    string styleName = TranslateLineStyle(b.LineStyle, b.Weight);
                    string colorName = System.Drawing.ColorTranslator.ToHtml(b.Color.ToNetColor());
                    customStyles["border-" + edgeName] = $"{width.ToString(CultureInfo.InvariantCulture)}px {styleName} {colorName}";
                }
            }

            AddBorderStyle(BordersIndex.EdgeTop, "top");
            AddBorderStyle(BordersIndex.EdgeBottom, "bottom");
            AddBorderStyle(BordersIndex.EdgeLeft, "left");
            AddBorderStyle(BordersIndex.EdgeRight, "right");
        }


        /// <summary>
        /// Turns off border matching and maps border weights to 1 or 2 pixels using thresholds by
        /// position: Medium for left and right, Thick for the other positions.
        /// </summary>
        private class VirtualGridCssWriter : TalmeVio.View.CssWriter
        {
            protected override bool CanMatchBorders => false;

            static TalmeVio.Model.Borders.BorderWeights GetTwoPixelMinWeight(TalmeVio.Model.Borders.BorderPositions edge)
            {
                return edge switch
                {
                    TalmeVio.Model.Borders.BorderPositions.Left or TalmeVio.Model.Borders.BorderPositions.Right => TalmeVio.Model.Borders.BorderWeights.Medium,
                    _ => TalmeVio.Model.Borders.BorderWeights.Thick
                };
            }

            protected override int GetBorderWeight(BorderWeights weight, BorderPositions positionToWrite)
            {
                BorderWeights TwoPixelMinWeight = GetTwoPixelMinWeight(positionToWrite);
                // Below the position's threshold a border is 1 pixel wide; at or above it, 2
                // pixels.
                return weight < TwoPixelMinWeight ? 1 : 2;
            }
        }

        protected override void WriteCell(HtmlTextWriter writer, int RowHeightPx, int RowMaxFontSize, int cssorient)
        {
            // Rich-text cells are rendered to a string and stored as the cell's text with the HTML
            // flag set.
            if (HasCellInfo && info.FormattedCharacters != null)
            {
                using StringWriter sw = new();
                using HtmlTextWriter hw = new(sw);
                WriteFormattedCharacters(hw, cellToWrite, info.FormattedCharacters);
                cellToWriteState.CellText = sw.ToString();
                cellToWriteState.CellTextIsHtml = true;
            }
            else if (HasValidation)
            { }

            // -1 means no custom style. Equal style sets share one id. A new id equals the
            // lookup's size before insertion, and its CSS text is appended to _vpState.styles in
            // the same step.
            int styleId = -1;
            if (customStyles.Count > 0)
            {
                WebBook.WebStyle ws = new(customStyles);
                if (!_styleLookup.TryGetValue(ws, out styleId))
                {
                    StringBuilder sb = new();
                    // Example: color red and height 20px give "color:red;height:20px;".
                    foreach (KeyValuePair<string, string> kvp in customStyles)
                        sb.Append(kvp.Key + ":" + kvp.Value + ";");
                    var cssStr = sb.ToString();
                    styleId = _styleLookup[ws] = _styleLookup.Count;
                    _vpState.styles.Add(cssStr);
                }
            }
            int colspan = 1, rowspan = 1;
            // colspan and rowspan default to 1. They are removed from the attributes so they
            // appear only as JsCell fields. A non-numeric value makes int.Parse throw.
            if (customAttrs.TryGetValue("colspan", out var cs))
            {
                colspan = int.Parse(cs, CultureInfo.InvariantCulture);
                customAttrs.Remove("colspan");
            }
            if (customAttrs.TryGetValue("rowspan", out var rs))
            {
                rowspan = int.Parse(rs, CultureInfo.InvariantCulture);
                customAttrs.Remove("rowspan");
            }

            string cellText = CellText;
            string cellHtml = null;
            // A cell carries either plain text or HTML, never both.
            if (CellTextIsHtml)
            {
                cellHtml = cellText;
                cellText = null;
            }

            // The position comes from the layout point, not the sheet cell; attrs is null when no
            // custom attributes remain.
            var cell = new JsCell()
            {
                row = cellToWriteState.layoutPt.Y,
                col = cellToWriteState.layoutPt.X,
                rowspan = rowspan,
                colspan = colspan,
                text = cellText,
                html = cellHtml,
                style = styleId,
                attrs = customAttrs.Count==0 ? null : customAttrs,
                vAlign = GetVAlign()
            };
            _vpState.cells.Add(cell);
        }

        /// <summary>
        /// Alignments other than top, center and bottom map to null.
        /// </summary>
        private string GetVAlign()
        {
            return cellToWrite.VerticalAlignment switch
            {
                VAlign.Top => "top",
                VAlign.Center => "center",
                VAlign.Bottom => "bottom",
                _ => null
            };
        }

        protected override string StandardContainerElementClass { get { return "virtual-grid"; } }

        protected override bool WriteEmptyCells { get { return false; } }

        protected override string CellElementName => null;

        protected override string EmptyElementClosingHtml => null;

        /// <summary>
        /// Records only the sheet CSS class and writes no markup.
        /// </summary>
        protected override void RenderBeginElement(HtmlTextWriter writer, WebSheet ws, System.Drawing.Point rangeOrigin)
        {
            _vpState.className = SheetCssClass;
        }

        protected override void RenderBeginContainerElementOpening(HtmlTextWriter writer)
        {
        }

        /// <summary>
        /// Opens the layer div that RenderContainerEndElement closes, then records column widths.
        /// </summary>
        protected override void RenderContainerElementCustomElements(HtmlTextWriter writer, WebSheet ws)
        {
            writer.Write("<div class=\"xl3-virtual-grid-spacer\"></div>");
            writer.Write("<div class=\"xl3-virtual-grid-layer\">");

            StoreColumnWidths(ws);
        }

        protected override void RenderBottomBorders(HtmlTextWriter writer)
        {
        }

        protected override void RenderContainerEndElement(HtmlTextWriter writer)
        {
            writer.WriteLine("</div>"); //xl3-virtual-grid-layer
        }

        /// <summary>
        /// The row number is not stored; rows are appended in call order.
        /// </summary>
        protected override void RenderRowStartElement(HtmlTextWriter writer, int row, int Height, string cssClass)
        {
            _vpState.rows.Add(new()
            {
                size = Height,
                className = cssClass,
            });
        }

        protected override void RenderRowEndElement(SpreadsheetGear.IRange lastCell, HtmlTextWriter writer)
        {
        }

        /// <summary>
        /// Hidden columns are skipped. Widths are truncated after m_WidthDelta is subtracted: 50
        /// points at 1.3333 minus 1 is 65.67, stored as 65, where the table serialiser's "0" format
        /// would give 66.
        /// </summary>
        private void StoreColumnWidths(WebSheet ws)
        {
            for (int c = 0; c < Range.ColumnCount; ++c)
            {
                IRange r = Range.Cells[0, c];
                if (ws.ColumnHidden(r))
                    continue;
                int width = (int)(ws.ColumnWidth(r) * Book.WindowInfo.PointToPixelRatio - m_WidthDelta);
                _vpState.columns.Add(new()
                {
                    size = width,
                });
            }
        }

        /// <summary>
        /// Maps each distinct style set to its id for this serialiser instance.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<WebBook.WebStyle, int> _styleLookup = new();
    }
}
