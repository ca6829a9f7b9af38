// Part of the GemBox.Document stand-in: HTML and RTF reading and writing of paragraphs and runs (bold, italic,
// underline), and the page layout used for paging, PNG images (System.Drawing) and PDF (PDFsharp).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace GemBox.Document
{
	static class Formats
	{
		public static void WriteText(Stream s, string text) { var b = Encoding.UTF8.GetBytes(text); s.Write(b, 0, b.Length); }

		/// <summary>
		/// The walk is recursive, so paragraphs inside table cells come out as ordinary paragraphs
		/// in text, HTML and RTF output. Tables are never written as tables here, unlike in
		/// GemBox.Document.
		/// </summary>
		public static IEnumerable<Paragraph> Paragraphs(DocumentModel d) => d.GetChildElements(true).OfType<Paragraph>();

		public static DocumentModel FromText(string text)
		{
			var d = new DocumentModel();
			d.Sections.Add(new Section(d, text.Replace("\r\n", "\n").Split('\n').Select(l => (Block)new Paragraph(d, l)).ToArray()));
			return d;
		}

		/// <summary>Block tags start paragraphs; b/strong, i/em and u set run formats; other tags are dropped.</summary>
		public static DocumentModel FromHtml(string html)
		{
			var d = new DocumentModel(); var s = new Section(d); d.Sections.Add(s);
			Paragraph p = null; int bold = 0, italic = 0, under = 0;
			html = Regex.Replace(html, @"<(head|style|script)\b.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
			foreach (Match m in Regex.Matches(html, @"<(/?)(\w+)[^>]*>|([^<]+)", RegexOptions.Singleline))
			{
				if (m.Groups[3].Success)
				{
					var text = WebUtility.HtmlDecode(Regex.Replace(m.Groups[3].Value, @"\s+", " "));
					if (text.Trim().Length == 0 && p == null) continue;
					if (p == null) s.Blocks.Add(p = new Paragraph(d));
					p.Inlines.Add(new Run(d, text) { CharacterFormat = new CharacterFormat { Bold = bold > 0, Italic = italic > 0, UnderlineStyle = under > 0 ? UnderlineType.Single : UnderlineType.None } });
					continue;
				}
				int delta = m.Groups[1].Value == "/" ? -1 : 1;
				switch (m.Groups[2].Value.ToLowerInvariant())
				{
					case "b": case "strong": bold = Math.Max(0, bold + delta); break;
					case "i": case "em": italic = Math.Max(0, italic + delta); break;
					case "u": under = Math.Max(0, under + delta); break;
					case "br": if (p == null) s.Blocks.Add(p = new Paragraph(d)); p.Inlines.Add(new SpecialCharacter(d)); break;
					case "p": case "div": case "li": case "h1": case "h2": case "h3": case "tr": p = null; break;
				}
			}
			if (s.Blocks.Count == 0) s.Blocks.Add(new Paragraph(d));
			return d;
		}

		public static string ToHtml(DocumentModel d)
		{
			var sb = new StringBuilder("<html><body>");
			foreach (var p in Paragraphs(d))
			{
				sb.Append("<p style=\"text-align:").Append(p.ParagraphFormat.Alignment.ToString().ToLowerInvariant()).Append("\">");
				foreach (var r in p.Inlines.SelectMany(i => new[] { i }.Concat(i.GetChildElements(true))).OfType<Run>())
				{
					var f = r.CharacterFormat; var st = "";
					if (f.Bold) st += "font-weight:bold;";
					if (f.Italic) st += "font-style:italic;";
					if (f.UnderlineStyle != UnderlineType.None) st += "text-decoration:underline;";
					sb.Append("<span style=\"").Append(st).Append("\">").Append(WebUtility.HtmlEncode(r.Text)).Append("</span>");
				}
				sb.Append("</p>");
			}
			return sb.Append("</body></html>").ToString();
		}

		static string RtfEscape(string t) => string.Concat((t ?? "").Select(c => c == '\\' || c == '{' || c == '}' ? "\\" + c : c > 127 ? "\\u" + (short)c + "?" : c.ToString()));

		/// <summary>
		/// Only alignment, bold, italic, underline and font size reach the RTF. Font name, colour,
		/// strikethrough and superscript are dropped. Hyperlinks and fields keep only the runs of
		/// their display or result inlines.
		/// </summary>
		public static string ToRtf(DocumentModel d)
		{
			var sb = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Calibri;}}");
			foreach (var p in Paragraphs(d))
			{
				sb.Append(p.ParagraphFormat.Alignment switch { HorizontalAlignment.Center => @"\pard\qc ", HorizontalAlignment.Right => @"\pard\qr ", HorizontalAlignment.Justify => @"\pard\qj ", _ => @"\pard ", });
				foreach (var r in p.Inlines.SelectMany(i => new[] { i }.Concat(i.GetChildElements(true))).OfType<Run>())
				{
					var f = r.CharacterFormat;
					sb.Append("{").Append(f.Bold ? @"\b" : "").Append(f.Italic ? @"\i" : "").Append(f.UnderlineStyle != UnderlineType.None ? @"\ul" : "").Append(@"\fs").Append((int)(f.Size * 2)).Append(' ').Append(RtfEscape(r.Text)).Append("}");
				}
				sb.Append(@"\par").Append("\n");
			}
			return sb.Append("}").ToString();
		}

		/// <summary>Reads paragraphs (\par) and runs with \b, \i and \ul; groups of destinations are skipped.</summary>
		public static DocumentModel FromRtf(string rtf)
		{
			var d = new DocumentModel(); var s = new Section(d); d.Sections.Add(s);
			var p = new Paragraph(d); s.Blocks.Add(p);
			var stack = new Stack<(bool b, bool i, bool u, bool skip)>(); var cur = (b: false, i: false, u: false, skip: false);
			var text = new StringBuilder();
			void Flush() { if (text.Length > 0 && !cur.skip) p.Inlines.Add(new Run(d, text.ToString()) { CharacterFormat = new CharacterFormat { Bold = cur.b, Italic = cur.i, UnderlineStyle = cur.u ? UnderlineType.Single : UnderlineType.None } }); text.Clear(); }
			for (int k = 0; k < rtf.Length; k++)
			{
				char c = rtf[k];
				if (c == '{') { Flush(); stack.Push(cur); if (k + 1 < rtf.Length && rtf[k + 1] == '\\' && (k + 2 < rtf.Length && rtf[k + 2] == '*' || Regex.IsMatch(rtf.Substring(k + 2, Math.Min(12, rtf.Length - k - 2)), @"^(fonttbl|colortbl|stylesheet|info|pict)"))) cur.skip = true; }
				else if (c == '}') { Flush(); if (stack.Count > 0) cur = stack.Pop(); }
				else if (c == '\\')
				{
					var m = Regex.Match(rtf.Substring(k + 1), @"^(?:([a-z]+)(-?\d+)? ?|'([0-9a-f]{2})|(.))", RegexOptions.IgnoreCase);
					k += m.Length;
					if (m.Groups[4].Success) { text.Append(m.Groups[4].Value); continue; }
					if (m.Groups[3].Success) { text.Append((char)Convert.ToInt32(m.Groups[3].Value, 16)); continue; }
					var word = m.Groups[1].Value; var off = m.Groups[2].Value == "0";
					switch (word)
					{
						case "par": Flush(); if (!cur.skip) s.Blocks.Add(p = new Paragraph(d)); break;
						case "b": Flush(); cur.b = !off; break;
						case "i": Flush(); cur.i = !off; break;
						case "ul": Flush(); cur.u = !off; break;
						case "ulnone": Flush(); cur.u = false; break;
						case "plain": Flush(); cur.b = cur.i = cur.u = false; break;
						case "u": if (int.TryParse(m.Groups[2].Value, out var u)) text.Append((char)(short)u); if (k + 1 < rtf.Length && rtf[k + 1] == '?') k++; break;
						case "tab": text.Append('\t'); break;
					}
				}
				else if (c != '\r' && c != '\n') text.Append(c);
			}
			Flush();
			if (p.Inlines.Count == 0 && s.Blocks.Count > 1) s.Blocks.Remove(p);
			return d;
		}
	}

	static class Layout
	{
		static System.Drawing.Font Font(CharacterFormat f) =>
			new System.Drawing.Font(f.FontName ?? "Arial", (float)f.Size, (f.Bold ? System.Drawing.FontStyle.Bold : 0) | (f.Italic ? System.Drawing.FontStyle.Italic : 0) | (f.UnderlineStyle != UnderlineType.None ? System.Drawing.FontStyle.Underline : 0), System.Drawing.GraphicsUnit.Point);

		static IEnumerable<(Section s, string text, CharacterFormat f)> Lines(DocumentModel d) =>
			d.Sections.SelectMany(s => s.GetChildElements(true).OfType<Paragraph>().Select(p => (s, p.Text, p.Inlines.OfType<Run>().FirstOrDefault()?.CharacterFormat ?? d.DefaultCharacterFormat)));

		/// <summary>Pages needed: paragraph heights measured at each section's text width.</summary>
		public static int PageCount(DocumentModel d)
		{
			using (var bmp = new System.Drawing.Bitmap(1, 1))
			using (var g = System.Drawing.Graphics.FromImage(bmp))
			{
				g.PageUnit = System.Drawing.GraphicsUnit.Point;
				int pages = 0;
				foreach (var sec in d.Sections)
				{
					var ps = sec.PageSetup; double usable = Math.Max(1, ps.PageHeight - ps.PageMargins.Top - ps.PageMargins.Bottom), h = 0;
					foreach (var l in Lines(d).Where(x => x.s == sec))
						using (var font = Font(l.f)) h += g.MeasureString(l.text.Length == 0 ? " " : l.text, font, (int)Math.Max(1, ps.PageWidth - ps.PageMargins.Left - ps.PageMargins.Right)).Height;
					pages += Math.Max(1, (int)Math.Ceiling(h / usable - 1e-9));
				}
				return Math.Max(1, pages);
			}
		}

		/// <summary>The first section's page as an image, text drawn paragraph by paragraph.</summary>
		public static void SaveImage(DocumentModel d, ImageSaveOptions o, Stream stream)
		{
			var sec = d.Sections.FirstOrDefault() ?? new Section(d);
			var ps = sec.PageSetup;
			using (var bmp = new System.Drawing.Bitmap(Math.Max(1, (int)(ps.PageWidth * o.DpiX / 72)), Math.Max(1, (int)(ps.PageHeight * o.DpiY / 72))))
			{
				bmp.SetResolution((float)o.DpiX, (float)o.DpiY);
				using (var g = System.Drawing.Graphics.FromImage(bmp))
				{
					g.PageUnit = System.Drawing.GraphicsUnit.Point;
					g.Clear(ps.PageColor.IsEmpty ? System.Drawing.Color.White : System.Drawing.Color.FromArgb(ps.PageColor.ToArgb()));
					float y = (float)ps.PageMargins.Top;
					foreach (var l in Lines(d).Where(x => x.s == sec))
						using (var font = Font(l.f))
						using (var brush = new System.Drawing.SolidBrush(l.f.FontColor.IsEmpty ? System.Drawing.Color.Black : System.Drawing.Color.FromArgb(l.f.FontColor.ToArgb())))
						{
							var w = (float)Math.Max(1, ps.PageWidth - ps.PageMargins.Left - ps.PageMargins.Right);
							var size = g.MeasureString(l.text.Length == 0 ? " " : l.text, font, (int)w);
							g.DrawString(l.text, font, brush, new System.Drawing.RectangleF((float)ps.PageMargins.Left, y, w, size.Height));
							y += size.Height;
						}
				}
				var fmt = o.Format == ImageSaveFormat.Jpeg ? System.Drawing.Imaging.ImageFormat.Jpeg : o.Format == ImageSaveFormat.Bmp ? System.Drawing.Imaging.ImageFormat.Bmp : System.Drawing.Imaging.ImageFormat.Png;
				bmp.Save(stream, fmt);
			}
		}

		/// <summary>The paragraphs' text as PDF pages, one section after another.</summary>
		public static void SavePdf(DocumentModel d, Stream stream)
		{
			var pdf = new PdfSharp.Pdf.PdfDocument();
			foreach (var sec in d.Sections)
			{
				var ps = sec.PageSetup; PdfSharp.Drawing.XGraphics g = null; double y = 0;
				foreach (var l in Lines(d).Where(x => x.s == sec).DefaultIfEmpty((s: sec, text: "", f: d.DefaultCharacterFormat)))
				{
					SystemFontResolver.Ensure();
					var font = new PdfSharp.Drawing.XFont(l.f.FontName ?? "Arial", l.f.Size, (l.f.Bold ? PdfSharp.Drawing.XFontStyleEx.Bold : 0) | (l.f.Italic ? PdfSharp.Drawing.XFontStyleEx.Italic : 0));
					double h = l.f.Size * 1.2;
					if (g == null || y + h > ps.PageHeight - ps.PageMargins.Bottom)
					{
						g?.Dispose();
						var page = pdf.AddPage(); page.Width = PdfSharp.Drawing.XUnit.FromPoint(ps.PageWidth); page.Height = PdfSharp.Drawing.XUnit.FromPoint(ps.PageHeight);
						g = PdfSharp.Drawing.XGraphics.FromPdfPage(page); y = ps.PageMargins.Top;
					}
					g.DrawString(l.text, font, PdfSharp.Drawing.XBrushes.Black, ps.PageMargins.Left, y + l.f.Size);
					y += h;
				}
				g?.Dispose();
			}
			if (pdf.PageCount == 0) pdf.AddPage();
			pdf.Save(stream, false);
		}
	}
}
