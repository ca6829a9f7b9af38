/*
 * Shared base for the table and div grid serialisers. It writes the container opening tag and each
 * cell's markup, and subclasses supply element names, the container class, row tags and empty-cell
 * closing. RenderBeginElement calls the subclass's RenderBeginContainerElementOpening, then
 * appends the combined class, the range origin as a "p" attribute and any extra attributes.
 * WriteCell decides for each cell whether to force an explicit height, hide it or rotate its text,
 * and which wrapper divs and span go around the text; it closes them in reverse order. The
 * per-cell state it reads (cellToWrite, info, customStyles, customAttrs) is inherited from
 * HtmlSerialiser.
 */
using System.Web.UI;
using TalmeVio.Model;
using TalmeVio.Web.Mvc;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.SpreadsheetFunctions;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
    /// <summary>
    /// This base class serialises out a selection of the spreadsheet as a HTML table within a div container. This supports the very large fonts
    /// Excel 2007 uses for headings, and also supports oversized microcharts.
    /// </summary>
    public abstract class HtmlElementSerialiser : HtmlSerialiser
    {
        public HtmlElementSerialiser()
        { }
        public HtmlElementSerialiser(TalmeVio.ITalmeVioLogger logger, SpreadsheetViewState ssvState, TalmeVio.Model.Padding CssCellPadding)
            : base(logger, ssvState, CssCellPadding)
        { }
        protected override bool EncodeTextNotInHtml { get { return true; } }

        protected override void RenderBeginElement(HtmlTextWriter writer, WebSheet ws, System.Drawing.Point rangeOrigin)
        {
            // The leading space joins this onto SheetCssClass. Example: "s1" with PositionAbsolute
            // on a table gives "s1 xl3-ws-grid-table xl3-ws-grid-absolute".
            string tableClass = " " + StandardContainerElementClass;
            if (this.PositionAbsolute)
                tableClass += " xl3-ws-grid-absolute";
            string className = this.SheetCssClass + tableClass;
            RenderBeginContainerElementOpening(writer);
            // The range origin is written as "X,Y"; an origin of (3,7) gives p="3,7".
            writer.Write(" class=\"" + HtmlAttributeEncode(className) + "\"" +
                 " p=\"" + rangeOrigin.X + "," + rangeOrigin.Y + "\" ");

            foreach (string name in this.Attributes.Keys)
                writer.WriteAttribute(name, this.Attributes[name]);

            writer.WriteLine(">");
        }

        protected override void WriteDefaultStyles()
        { }

        protected override void WriteCell(HtmlTextWriter writer, int RowHeightPx, int RowMaxFontSize, int cssorient)
        {
            //Rotating text in CSS is problematic, and getting this perfect for all possible browsers is beyond the scope
            //of this project. If you want get highly aligned rotated text, here's your homework:
            //Try writing an HTML page to layout text spanning, in some case huge, fonts written vertically. Make sure that the layout is compliant with 
            //the HTML/CSS standards and implementations and not webkit/firefox/ms specific and works with doctype strict. When you've managed that implement it here..
            bool RotateText = !IsMicrochart && (cssorient == 90 || cssorient == -90);
            // Rotation applies only at exactly 90 or -90 degrees and never to microcharts.
            bool doesRotated = RotateText;
            bool WriteInlineMicrocharts = false;
            bool HeightOverride = false;
            bool IsCellOversized = false;
            int oversizedHeight = -1;
            bool hasOffsetDiv = this.CellContentOffset != System.Drawing.Size.Empty;
            if (!this.CellTextIsBlank)
            {
                // Oversize handling happens only when m_WriteDivForLargeFonts is set, and only for
                // wrapped text or a merge that is not complete.
                bool WriteOversized = m_WriteDivForLargeFonts && (
                    this.WrapText 	//Spans rows.. so default calculations will get this wrong..
                    || (this.HasCellInfo && this.info.MergeInfo != null && !this.info.MergeInfo.MergeComplete)	//Many rows.. so default calculations will get this wrong..
                );
                // && binds tighter than ||, so inline microcharts trigger whenever IsMicrochart
                // and m_InlineMicrocharts are both true. The font test scales by rowspan. Example:
                // a font of 20 against RowMaxFontSize 11 triggers when rowspan is 1 (20 > 11) but
                // not when it is 2 (20 > 22 fails).
                WriteInlineMicrocharts = m_WriteDivForLargeFonts && cellToWrite.Font.Size > RowMaxFontSize * (rowspan > 1 ? rowspan : 1)
                                            || this.IsMicrochart && m_InlineMicrocharts;
                HeightOverride = WriteOversized || WriteInlineMicrocharts;
                if (HeightOverride)
                {
                    // The rounded merge height minus one pixel; a height of 30.6 gives 31 - 1 =
                    // 30px. The same value goes to the cell style and to the inner oversize div.
                    oversizedHeight = (int)(System.Math.Round(GetCellMergeHeight(ws, cellToWrite)) - 1);	//-1 is MAGIC..
                    this.customStyles["height"] = oversizedHeight.ToString() + "px";
                }
            }

            //Check hidden
            if (HiddenRange != null && HiddenRange.Column <= cellToWrite.Column && cellToWrite.Column < HiddenRange.Column + HiddenRange.ColumnCount)
            {
                //Hide it (but keep the width)
                this.customStyles["visibility"] = "hidden";
            }

            // Rotated cells get zero padding, left text alignment and bottom vertical alignment in
            // the cell's own style.
            if (RotateText)
            {
                customStyles["padding"] = "0px";
                customStyles["text-align"] = "left";
                customStyles["vertical-align"] = "bottom";
            }
            // Custom styles are written with the opening tag, so customStyles changes after this
            // point do not reach this cell's markup.
            writer.Write("<" + CellElementName);
            this.WriteCustomStyles(writer);
            if (this.customAttrs.Count > 0)
            {
                // Custom attributes are copied into a separate AttributeCollection whose Render
                // writes them into the open tag; client events that follow are written as raw
                // name="value" pairs.
                AttributeCollection attribs = new AttributeCollection(new System.Web.UI.StateBag());
                foreach (System.Collections.Generic.KeyValuePair<string, string> pair in this.customAttrs)
                    attribs[pair.Key] = pair.Value;
                attribs.Render(writer);
            }

            if (this.HasCellInfo && info.HasClientEvents)
                foreach (System.Collections.Generic.KeyValuePair<string, string> pair in info.ClientEvents)
                    writer.Write(" " + pair.Key + "=\"" + pair.Value + "\"");

            // Blank cells get validation content, a non-breaking space, or the subclass's empty
            // closing ("/>" for td, "></div>" for div).
            if (this.CellTextIsBlank)
            {
                if (this.HasValidation)
                {
                    writer.Write(">");
                    WriteValidatedCell(writer, cellToWrite, ValidValues, HasCellInfo, info, RowHeightPx, customStyles);
                    writer.Write("</" + CellElementName + ">");
                }
                else if (m_WriteNbspInBlankCells)
                {
                    writer.Write(">&nbsp;");
                    writer.Write("</" + CellElementName + ">");
                }
                else
                {
                    writer.Write(EmptyElementClosingHtml);
                }
            }
            else
            {
                // Nesting order is offset div, rotation wrapper, oversize div, span, then content;
                // the closing tags below mirror this order.
                writer.Write(">");
                if (hasOffsetDiv)
                    WriteOffsetDiv(writer, CellContentOffset);
                if (RotateText)
                    WriteRotateDiv(writer, ws, cellToWrite, cssorient);

                if (HeightOverride)
                {
                    IsCellOversized = true;
                    writer.Write("<div class=\"xl3-cell-oversize\"");
                    writer.Write(" style=\"");
                    writer.Write("height:" + oversizedHeight + "px;");
                    // Non-rotated oversized content gets a line-height equal to its height.
                    if (!doesRotated)
                        writer.Write("line-height:" + oversizedHeight + "px;");
                    if (WrapText)
                        writer.Write("white-space:" + (this.m_SupportsWhiteSpaceCss ? "pre-wrap" : "normal") + ";word-wrap:break-word;word-break:break-word;");
                    if (doesRotated)
                        writer.Write("display:inline;");
                    writer.Write("\"");
                    writer.Write(">");
                }
                if (IsCellOversized)
                {
                    // For rotated text, the cell's horizontal alignment is mapped to the span's
                    // vertical alignment.
                    string VertAlign = doesRotated ? SSGHorizAlignToCssVertAlign(cellToWrite, cssorient) : SSGVertAlignToCssVertAlign(cellToWrite);
                    writer.Write("<span class=\"xl3-cell-oversizespan\" style=\"vertical-align:" + VertAlign + "\">");
                }
                // Formatted characters take precedence; in that branch no validation content is
                // written for a non-blank cell.
                if (HasCellInfo && info.FormattedCharacters != null)
                    WriteFormattedCharacters(writer, cellToWrite, info.FormattedCharacters);
                else
                {
                    writer.Write(this.CellText);
                    if (this.HasValidation)
                        WriteValidatedCell(writer, cellToWrite, ValidValues, HasCellInfo, info, RowHeightPx, customStyles);
                }
                if (IsCellOversized)
                {
                    writer.Write("</span>");
                }
                if (HeightOverride)
                {
                    writer.Write("</div>");
                }
                // Closes the rotation wrapper opened by WriteRotateDiv above.
                if (doesRotated)
                    writer.Write("</div>");
                if (hasOffsetDiv)
                    writer.Write("</div>");
                writer.Write("</" + CellElementName + ">");
            }
        }
    }
}
