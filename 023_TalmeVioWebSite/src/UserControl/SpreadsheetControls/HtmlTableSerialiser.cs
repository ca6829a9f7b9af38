/*
 * Renders the sheet grid as an HTML table. The opening tag sets cellspacing and cellpadding to 0
 * and records the column count; one col element per visible column fixes pixel widths; each row is
 * a tr with its row number and height; cells are td elements. In standards render mode a trailing
 * 1px col and a filler gridline cell close every row. A final 1px row carries the last row's
 * bottom borders. Empty cells are written, unlike in the div layout.
 */
using System;
using System.Web.UI;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.Web.Mvc;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.SpreadsheetFunctions;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
	public class HtmlTableSerialiser : HtmlElementSerialiser
	{
		public HtmlTableSerialiser()
		{ }
		public HtmlTableSerialiser(TalmeVio.ITalmeVioLogger logger, SpreadsheetViewState ssvState, TalmeVio.Model.Padding CssCellPadding)
			: base(logger, ssvState, CssCellPadding)
		{ }
		protected override void RenderBeginContainerElementOpening(HtmlTextWriter writer)
		{
			// cols counts every column in the range, including sheet-hidden ones that RenderCols
			// leaves out.
			writer.Write("<table cellspacing=\"0\" cellpadding=\"0\" cols=\"" + this.Range.ColumnCount + "\"");
		}

		protected override string StandardContainerElementClass { get { return "xl3-ws-grid-table"; } }

		protected override void RenderContainerElementCustomElements(HtmlTextWriter writer, WebSheet ws)
		{
			RenderCols(writer, ws);
		}

		/// <summary>
		/// Output the cols element with the correct widths ready for the row being serialiased.
		/// </summary>
		/// <param name="writer">HtmlTextWriter</param>
		/// <param name="ws">WebSheet</param>
		private void RenderCols(HtmlTextWriter writer, WebSheet ws)
		{
			// Sheet-hidden columns get no col element at all.
			for (int c = 0; c < this.Range.ColumnCount; ++c)
			{
				SpreadsheetGear.IRange r = this.Range.Cells[0, c];
				if (ws.ColumnHidden(r))
					continue;
				double width = ws.ColumnWidth(r);
				//Check hidden
				if (HiddenRange != null && HiddenRange.Column <= c && c < HiddenRange.Column + HiddenRange.ColumnCount)
				{
					//Hide it (but keep the width)
					width = 0;
				}
				// Example: 48 points at a ratio of 1.3333 with m_WidthDelta 1 gives 64 - 1 = 63px.
				writer.Write("<col" + " style=\"width:" + ((width * Book.WindowInfo.PointToPixelRatio) - m_WidthDelta).ToString("0") + "px\"");

				RowColumnInfo RowColumn;
				// ColumnInfo is keyed by the sheet column index, not by the position within the
				// range; a non-empty style becomes the col's class.
				if (ws.ColumnInfo.TryGetValue(r.Column, out RowColumn))
				{
					if (!string.IsNullOrEmpty(RowColumn.Style))
						writer.Write(" class=\"" + HtmlAttributeEncode(RowColumn.Style) + "\"");
				}

				writer.WriteLine("/>");
			}
			// Matches the filler gridline td that RenderRowEndElement appends in standards mode.
			if (RenderMode == Browser.RenderModes.Standards)
				writer.Write("<col style=\"width:1px\" />");
		}

		protected override void RenderContainerEndElement(HtmlTextWriter writer)
		{
			writer.WriteLine("</table>");
		}

		protected override void RenderRowStartElement(HtmlTextWriter writer, int row, int Height, string cssClass)
		{
			// Each row carries its row number in r, an explicit pixel height with visible
			// overflow, and the encoded class.
			writer.Write("<tr" +
				" r=\"" + row + "\"" +
				" style=\"height:" + Height + "px;overflow:visible\"" +
				" class=\"" + HtmlAttributeEncode(cssClass) + "\"" +
			">");
		}

		protected override void RenderRowEndElement(SpreadsheetGear.IRange lastCell, HtmlTextWriter writer)
		{
			// Only in standards mode is a filler td added. If the last cell has no right border
			// but a non-automatic fill, the filler gets a 1px border in that fill colour: on the
			// right for Firefox, on the left otherwise.
			if (base.RenderMode == Browser.RenderModes.Standards)
			{
				string LastCellColorStyle = null;
				System.Drawing.Color LastCellBorderColor = System.Drawing.Color.Empty;

				// The cast to object forces a reference null test, bypassing any overloaded == on
				// the range type.
				if ((object)lastCell != null && lastCell.Borders[SpreadsheetGear.BordersIndex.EdgeRight].LineStyle == SpreadsheetGear.LineStyle.None
					&& !TalmeVio.Web.Mvc.Model.Range.IsBackAutomatic(lastCell.Interior.Color))
				{
					LastCellBorderColor = lastCell.Interior.Color.ToNetColor();
				}
				if (LastCellBorderColor != System.Drawing.Color.Empty)
				{
					string strColor = System.Drawing.ColorTranslator.ToHtml(LastCellBorderColor);
					string styleLeft = null, styleRight = null;
					if (Browser.IsFirefox(this.Context.Request.Browser))
						styleRight = "border-right:1px solid " + strColor + ";";
					else
						styleLeft = "border-left:1px solid " + strColor + ";";
					LastCellColorStyle = " style=\"" + styleLeft + styleRight + "\"";
				}
				writer.Write("<td class=\"xl3-ws-gridline\"" + LastCellColorStyle + ">&nbsp;</td>");
			}
			writer.WriteLine("</tr>");
		}

		protected override bool WriteEmptyCells { get { return true; } }

		protected override string CellElementName { get { return "td"; } }

		protected override string EmptyElementClosingHtml { get { return "/>"; } }

		/// <summary>
		/// Builds one td per cell of the range's last row, and each td's top border shows that
		/// cell's bottom border. When no bottom border style comes back and the cell is below sheet
		/// row 0 with a non-automatic fill, a 1px solid border in the fill colour is used.
		/// </summary>
		protected override void RenderBottomBorders(HtmlTextWriter writer)
		{
			//Add bottom rows borders
			SpreadsheetGear.IRange LastRow = Range.Cells[Range.RowCount - 1, 0, Range.RowCount - 1, Range.ColumnCount - 1];
			writer.Write("<tr style=\"height:1px\">");
			foreach (SpreadsheetGear.IRange r in LastRow)
			{
				string LowerBorderStyle = GetBorderStyleAttributes(r.Borders[SpreadsheetGear.BordersIndex.EdgeBottom]);
				if ((object)LowerBorderStyle == null && r.Row > 0 && !TalmeVio.Web.Mvc.Model.Range.IsBackAutomatic(r.Interior.Color))
					LowerBorderStyle = "1px solid " + System.Drawing.ColorTranslator.ToHtml(r.Interior.Color.ToNetColor());
				// Cells with no border style get a bare td.
				if (LowerBorderStyle.IsNullOrEmpty())
					writer.Write("<td />");
				else
					writer.Write("<td style=\"border-top:" + LowerBorderStyle + "\" />");
			}
			writer.Write("</tr>");
		}
	}
}
