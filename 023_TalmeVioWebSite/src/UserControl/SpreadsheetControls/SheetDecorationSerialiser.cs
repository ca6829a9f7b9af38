/*
 * Renders a spreadsheet range's outline grouping as one HTML table, either for its columns or for
 * its rows. Callers set Book, Range, Layout, LayoutRange and Direction before rendering. Layout is
 * indexed [column-or-row, level] and gives the image type for each grouping cell. Render turns the
 * worksheet's point sizes into pixel sizes, then passes each visible cell to WriteColumnCell or
 * WriteRowCell, which map the image type to a CSS class. Any index whose level-0 entry is Hidden
 * is skipped in every loop.
 */
namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
	using System;
	using System.Globalization;
	using System.Web.UI;

	using SpreadsheetGear;

	using TalmeVio.Model;
	using TalmeVio.Web.Mvc.Model;

	public class SheetDecorationSerialiser : WebControls.UserControl
	{
		/// <summary>
		/// We need to draw elements way off the screen, this is a large number we deduct from the width
		/// </summary>
		private const int ColsMinusWidth = 1000;
		/// <summary>
		/// RowsMinusHeight does the same job for the vertical offset of row minus icons, and
		/// HalfMinusSize is half the icon size in pixels.
		/// </summary>
		private const int RowsMinusHeight = 500;
		private const int HalfMinusSize = 8;

		public SheetDecorationSerialiser()
		{
			// Level numbers and cell titles stay off unless the caller turns them on.
			this.ShowLevelIndicators = this.ShowCellTitles = false;
		}

		internal WebBook	Book	{ get; set; }
		internal IRange		Range	{ get; set; }

		/// <summary>
		/// The first dimension is the column or row index within Range and the second is the
		/// grouping level, so GetUpperBound(1) is the deepest level drawn.
		/// </summary>
		internal GroupingCalculator.GroupingImageType[,]	Layout			{ get; set; }
		/// <summary>
		/// Item1 and Item2 are the inclusive first and last indexes to render, and the loops also
		/// stop at the end of Layout.
		/// </summary>
		internal Tuple<int, int>							LayoutRange		{ get; set; }
		internal Directions									Direction		{ get; set; }
		/// <summary>
		/// Only the row layout reads this: the top plus bottom padding is taken off each row's
		/// pixel height.
		/// </summary>
		internal Padding									CssCellPadding	{ get; set; }
		internal bool										ShowLevelIndicators	{ get; set; }
		internal bool										ShowCellTitles	{ get; set; }

		protected override void Render(HtmlTextWriter writer)
		{
			// The web sheet is found by the range's worksheet name. Its ColumnWidth and RowHeight
			// return points, which are scaled by PointToPixelRatio.
			var wsh = this.Book.WebSheets[this.Range.Worksheet.Name];

			const int dif = 0;

			string idclass = this.Direction == Directions.Horizontal ? "xl3-group-columns" : "xl3-group-rows";
			writer.Write("<table class=\"xl3-group " + idclass + "\" cellspacing=\"0\" cellpadding=\"0\">");

			if (this.Direction == Directions.Horizontal) 
			{
				// Adding this to a layout index gives the sheet-absolute column number written
				// into idx attributes.
				int offset = this.Range.Column;
				// --- Write cols ---
				float[] colsWidth = new float[this.Range.ColumnCount];

				writer.Write("<colgroup>");
				// The extra 16px column holds the level-number cell that starts each level row.
				if (this.ShowLevelIndicators)
				{
					writer.Write("<col style=\"width:16px\" />");
				}

				// Widths are stored by layout index so the level rows below can pass each column's
				// width to WriteColumnCell. Entries for skipped columns stay 0.
				for (int x = this.LayoutRange.Item1; x < this.Range.ColumnCount && x <= this.LayoutRange.Item2; x++)
				{
					if (this.Layout[x, 0] == GroupingCalculator.GroupingImageType.Hidden) continue;
					var c = this.Range.Cells[0, x];
					// For example, a 48-point column at a ratio of 1.333 gives 63.98, which is
					// written as 64px.
					float width = (wsh.ColumnWidth(c) * this.Book.WindowInfo.PointToPixelRatio) - dif;
					colsWidth[x] = width;

					writer.Write("<col style=\"width:" + width.ToString("0") + "px\" />");
				}
				writer.Write("</colgroup>");

				// Draw level markers for cols
				for (int lvl = 0; lvl <= this.Layout.GetUpperBound(1); lvl++)
				{
					// Each grouping level gets one table row, starting at level 0.
					writer.Write("<tr class=\"xl3-group-cols\">");
					if (this.ShowLevelIndicators)
					{
						writer.Write("<td class=\"xl3-group-number\" lvl=\"" + lvl.ToString(CultureInfo.InvariantCulture) + "\">" + (lvl + 1) + "</td>");
					}

					// Columns hidden at level 0 have no col element, so they write no cell at any
					// level.
					for (int x = this.LayoutRange.Item1; x <= this.Layout.GetUpperBound(0) && x <= this.LayoutRange.Item2; x++)
					{
						if (this.Layout[x, 0] == GroupingCalculator.GroupingImageType.Hidden) continue;
						this.WriteColumnCell(writer, this.Layout[x, lvl], x + offset, colsWidth[x]);
					}
					writer.Write("</tr>");
				}

				if (this.ShowCellTitles)
				{
					writer.Write("<tr>");
					for (int x = this.LayoutRange.Item1; x <= this.Layout.GetUpperBound(0) && x <= this.LayoutRange.Item2; x++)
					{
						if (this.Layout[x, 0] == GroupingCalculator.GroupingImageType.Hidden) continue;
						writer.Write("<td class=\"xl3-column-title\">" + TalmeVio.SpreadsheetCommon.ColumnLetter(x) + "</td>");
					}
					writer.Write("</tr>");
				}
			}
			else
			{
				// This is the row version of the column offset, so x + offset is the sheet row
				// number.
				int offset = this.Range.Row;
				// --- Write cols ---
				writer.Write("<colgroup>");
				// Each level gets one 16px column, and an optional 32px column on the right holds
				// the row numbers.
				for (int lvl = 0; lvl <= this.Layout.GetUpperBound(1); lvl++)
				{
					writer.Write("<col style=\"width:16px\" />");
				}

				if (this.ShowCellTitles)
				{
					writer.Write("<col style=\"width:32px\" />");
				}

				writer.Write("</colgroup>");

				// Draw level markers for rows
				if (this.ShowLevelIndicators)
				{
					writer.Write("<tr>");
					for (int lvl = 0; lvl <= this.Layout.GetUpperBound(1); lvl++)
					{
						writer.Write("<td class=\"xl3-group-number\" lvl=\"" + lvl.ToString(CultureInfo.InvariantCulture) + "\">" + (lvl + 1) + "</td>");
					}
					writer.Write("</tr>");
				}

				// For example, a 15-point row at a ratio of 1.333 with 2+2 padding gives
				// round(19.995 - 4) = 16px.
				int cellMargin = CssCellPadding.Top + CssCellPadding.Bottom;

				for (int x = this.LayoutRange.Item1; x <= this.Layout.GetUpperBound(0) && x <= this.LayoutRange.Item2; x++)
				{
					if (this.Layout[x, 0] == GroupingCalculator.GroupingImageType.Hidden) continue;
					var c = this.Range.Cells[x, 0];
					var heightAdjusted = (int)System.Math.Round((double)(wsh.RowHeight(c) * this.Book.WindowInfo.PointToPixelRatio - cellMargin));
					writer.Write("<tr style=\"height:" + heightAdjusted + "px;\">");
					for (int lvl = 0; lvl <= this.Layout.GetUpperBound(1); lvl++)
					{
						// Each level becomes one cell in this row, placed left to right.
						this.WriteRowCell(writer, this.Layout[x, lvl], x + offset, heightAdjusted);
					}

					if (this.ShowCellTitles)
					{
						// IDs are 0 based in TalmeVio server land - but spreadsheet land is 1-based - so +1 for this label
						writer.Write("<td class=\"xl3-row-title\">" + (x + 1).ToString(CultureInfo.InvariantCulture) + "</td>");
					}
					writer.Write("</tr>");
				}
			}
			writer.Write("</table>");
		}

		private void WriteColumnCell(HtmlTextWriter writer, GroupingCalculator.GroupingImageType img, int idx, float width)
		{
			// A value with no case here, such as Hidden, writes nothing, which leaves that level's
			// row one cell short.
			switch (img)
			{
				case GroupingCalculator.GroupingImageType.None:
					writer.WriteLine("<td class=\"xl3-group-none\"/>");
				   break;
				case GroupingCalculator.GroupingImageType.End:
					writer.WriteLine("<td class=\"xl3-group-cols-end\"/>");
					break;
				case GroupingCalculator.GroupingImageType.Line:
					writer.WriteLine("<td class=\"xl3-group-cols-line\"/>");
					break;
				// For example, a 64px column gives -1000 + (32 + 8) = -960px as the horizontal
				// background offset.
				case GroupingCalculator.GroupingImageType.Minus:
					// Position at far left (off view), then add half the column width and half the icon width.
					float position = -ColsMinusWidth + (width / 2.0f + HalfMinusSize);
					writer.WriteLine("<td class=\"xl3-group-cols-minus\" idx=\"" + idx.ToString(CultureInfo.InvariantCulture) + "\" style=\"background-position:" + position.ToString("0", CultureInfo.InvariantCulture) + "px center\"/>");
					break;
				case GroupingCalculator.GroupingImageType.Plus:
					// Only Plus and Minus cells carry the idx attribute.
					writer.WriteLine("<td class=\"xl3-group-cols-plus\" idx=\"" + idx.ToString(CultureInfo.InvariantCulture) + "\"/>");
					break;
				case GroupingCalculator.GroupingImageType.Dot:
					writer.WriteLine("<td class=\"xl3-group-cols-dot\"/>");
					break;
			}
		}

		private void WriteRowCell(HtmlTextWriter writer, GroupingCalculator.GroupingImageType img, int idx, float height)
		{
			// This uses the same mapping as WriteColumnCell, but with row classes and the Minus
			// offset applied on the vertical axis.
			switch (img)
			{
				case GroupingCalculator.GroupingImageType.None:
					writer.WriteLine("<td class=\"xl3-group-none\"/>");
					break;
				case GroupingCalculator.GroupingImageType.End:
					writer.WriteLine("<td class=\"xl3-group-rows-end\"/>");
					break;
				case GroupingCalculator.GroupingImageType.Line:
					writer.WriteLine("<td class=\"xl3-group-rows-line\"/>");
					break;
				// For example, a 16px row gives -500 + (8 + 8) = -484px as the vertical background
				// offset.
				case GroupingCalculator.GroupingImageType.Minus:
					// Position at far top (off view), then add half the row height and half the icon size.
					float position = -RowsMinusHeight + ((height / 2.0f) + HalfMinusSize);
					writer.WriteLine("<td class=\"xl3-group-rows-minus\" idx=\"" + idx.ToString(CultureInfo.InvariantCulture) + "\" style=\"background-position:center " + position.ToString("0", CultureInfo.InvariantCulture) + "px\"/>");
					break;
				case GroupingCalculator.GroupingImageType.Plus:
					writer.WriteLine("<td class=\"xl3-group-rows-plus\" idx=\"" + idx.ToString(CultureInfo.InvariantCulture) + "\"/>");
					break;
				case GroupingCalculator.GroupingImageType.Dot:
					writer.WriteLine("<td class=\"xl3-group-rows-dot\"/>");
					break;
			}
		}
	}
}
