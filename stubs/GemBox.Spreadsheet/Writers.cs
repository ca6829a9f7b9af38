// Part of the GemBox.Spreadsheet stand-in: HTML export of a sheet's used range and a plain PDF export (PDFsharp)
// of each sheet's cell text in a grid.
using System.IO;
using System.Linq;
using System.Xml;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace GemBox.Spreadsheet
{
	static class HtmlWriter
	{
		public static void Write(ExcelWorksheet ws, HtmlSaveOptions options, XmlWriter w)
		{
			w.WriteStartElement("table");
			var used = ws.GetUsedCellRange();
			if (used != null)
				for (int r = used.FirstRowIndex; r <= used.LastRowIndex; r++)
				{
					w.WriteStartElement("tr");
					for (int c = used.FirstColumnIndex; c <= used.LastColumnIndex; c++)
					{
						var cell = ws.Cells[r, c];
						w.WriteStartElement("td");
						if (options.WriteCellAddress) w.WriteAttributeString("data-cell", cell.Name);
						var style = Style(cell);
						if (style.Length > 0) w.WriteAttributeString("style", style);
						w.WriteString(cell.StringValue);
						w.WriteEndElement();
					}
					w.WriteEndElement();
				}
			w.WriteEndElement();
			w.Flush();
		}

		static string Html(SpreadsheetColor c) => System.Drawing.ColorTranslator.ToHtml(System.Drawing.Color.FromArgb(c.ToArgb())).ToLowerInvariant();

		static string Style(ExcelCell cell)
		{
			var s = cell.Style; var sb = new System.Text.StringBuilder();
			if (s.Font.Weight >= ExcelFont.BoldWeight) sb.Append("font-weight:bold;");
			if (s.Font.Italic) sb.Append("font-style:italic;");
			if (!s.Font.Color.IsEmpty && (s.Font.Color.ToArgb() & 0xFFFFFF) != 0) sb.Append("color:" + Html(s.Font.Color) + ";");
			if (s.FillPattern.PatternStyle == FillPatternStyle.Solid && !s.FillPattern.PatternBackgroundColor.IsEmpty) sb.Append("background-color:" + Html(s.FillPattern.PatternBackgroundColor) + ";");
			switch (s.HorizontalAlignment)
			{
				case HorizontalAlignmentStyle.Center: case HorizontalAlignmentStyle.CenterAcross: sb.Append("text-align:center;"); break;
				case HorizontalAlignmentStyle.Right: sb.Append("text-align:right;"); break;
			}
			return sb.ToString();
		}
	}

	static class PdfWriter
	{
		public static void Write(ExcelFile file, Stream stream)
		{
			var doc = new PdfDocument();
			SystemFontResolver.Ensure();
			// Every cell is drawn as black 9-point Arial text. Cell fonts, fills, alignment and
			// borders are ignored here, unlike GemBox, whose PDF output keeps cell formatting.
			var font = new XFont("Arial", 9);
			foreach (var ws in file.Worksheets)
			{
				var page = doc.AddPage();
				var g = XGraphics.FromPdfPage(page);
				double top = 36;
				// Rows that do not fit on a sheet's single page are dropped in this stub, whereas
				// GemBox carries them on to further pages.
				var used = ws.GetUsedCellRange(true);
				if (used != null)
					for (int r = used.FirstRowIndex; r <= used.LastRowIndex && top < page.Height.Point - 36; r++)
					{
						if (ws.Rows[r].Hidden) continue;
						double left = 36, h = ws.Rows[r].GetHeight(LengthUnit.Point);
						for (int c = used.FirstColumnIndex; c <= used.LastColumnIndex; c++)
						{
							if (ws.Columns[c].Hidden) continue;
							double cw = ws.Columns[c].GetWidth(LengthUnit.Point);
							g.DrawString(ws.Cells[r, c].StringValue, font, XBrushes.Black, new XRect(left + 2, top, cw - 4, h), XStringFormats.CenterLeft);
							left += cw;
						}
						top += h;
					}
				g.Dispose();
			}
			if (doc.PageCount == 0) doc.AddPage();
			doc.Save(stream, false);
		}
	}
}
