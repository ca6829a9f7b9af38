// Part of the GemBox.Presentation stand-in: pptx reading and writing, handed on to the Open XML SDK's package parts, and
// PDF writing through PDFsharp (each slide a page with its text, pictures and tables placed; shapes' fills and charts are
// not drawn).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using PdfSharp.Drawing;
using Pkg = DocumentFormat.OpenXml.Packaging.PresentationDocument;

namespace GemBox.Presentation
{
	static class PptxFile
	{
		static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main", P = "http://schemas.openxmlformats.org/presentationml/2006/main",
			R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
		const string TableUri = "http://schemas.openxmlformats.org/drawingml/2006/table";

		static long Emu(Length l) => (long)Math.Round(l.To(LengthUnit.Emu));
		static Length Len(XAttribute a) => Length.From(a == null ? 0 : (double)a, LengthUnit.Emu);

		public static PresentationDocument Read(Stream stream)
		{
			var result = new PresentationDocument();
			using (var pkg = Pkg.Open(stream, false))
			{
				var pres = pkg.PresentationPart;
				var root = XDocument.Load(pres.GetStream()).Root;
				var size = root.Element(P + "sldSz");
				if (size != null) { result.SlideSize.Width = Len(size.Attribute("cx")); result.SlideSize.Height = Len(size.Attribute("cy")); }
				foreach (var id in root.Element(P + "sldIdLst")?.Elements(P + "sldId") ?? Enumerable.Empty<XElement>())
				{
					var part = (SlidePart)pres.GetPartById((string)id.Attribute(R + "id"));
					var slide = result.Slides.AddNew();
					// Only top-level shapes, pictures and tables are read, so group shapes,
					// connectors and charts are skipped, whereas GemBox.Presentation loads them as
					// drawings.
					foreach (var e in XDocument.Load(part.GetStream()).Descendants(P + "spTree").First().Elements())
					{
						var off = e.Descendants(A + "off").FirstOrDefault();
						var ext = e.Descendants(A + "ext").FirstOrDefault(x => x.Attribute("cx") != null);
						double[] box = { Len(off?.Attribute("x")).To(LengthUnit.Point), Len(off?.Attribute("y")).To(LengthUnit.Point),
							Len(ext?.Attribute("cx")).To(LengthUnit.Point), Len(ext?.Attribute("cy")).To(LengthUnit.Point) };
						VisualDrawing drawing = null;
						if (e.Name == P + "sp")
						{
							// Every shape is read as a rectangle with only its box, name and text,
							// and its geometry, fill, outline and placeholder are not read,
							// whereas GemBox.Presentation keeps them.
							var shape = slide.Content.AddShape(ShapeGeometryType.Rectangle, box[0], box[1], box[2], box[3]);
							ReadText(e.Element(P + "txBody"), shape.Text);
							drawing = shape;
						}
						else if (e.Name == P + "pic")
						{
							var image = part.GetPartById((string)e.Descendants(A + "blip").First().Attribute(R + "embed"));
							var type = image.ContentType.EndsWith("jpeg") ? PictureContentType.Jpeg : image.ContentType.EndsWith("gif") ? PictureContentType.Gif : PictureContentType.Png;
							using (var s = image.GetStream()) drawing = slide.Content.AddPicture(type, s, box[0], box[1], box[2], box[3]);
						}
						else if (e.Name == P + "graphicFrame" && e.Descendants(A + "tbl").FirstOrDefault() is XElement tbl)
						{
							var table = slide.Content.AddTable(box[0], box[1], box[2], box[3]);
							foreach (var col in tbl.Descendants(A + "gridCol")) table.Columns.AddNew(Len(col.Attribute("w")));
							foreach (var tr in tbl.Elements(A + "tr"))
							{
								var row = table.Rows.AddNew(Len(tr.Attribute("h")));
								foreach (var tc in tr.Elements(A + "tc"))
								{
									var cell = row.Cells.AddNew();
									cell.ColumnSpan = (int?)tc.Attribute("gridSpan") ?? 1;
									cell.RowSpan = (int?)tc.Attribute("rowSpan") ?? 1;
									ReadText(tc.Element(A + "txBody"), cell.Text);
								}
							}
							drawing = table.Frame;
						}
						if (drawing != null) drawing.Name = (string)e.Descendants(P + "cNvPr").FirstOrDefault()?.Attribute("name");
					}
				}
			}
			return result;
		}

		static void ReadText(XElement body, TextBox text)
		{
			foreach (var p in body?.Elements(A + "p") ?? Enumerable.Empty<XElement>())
			{
				var paragraph = text.AddParagraph();
				switch ((string)p.Element(A + "pPr")?.Attribute("algn")) { case "ctr": paragraph.Format.Alignment = HorizontalAlignment.Center; break; case "r": paragraph.Format.Alignment = HorizontalAlignment.Right; break; }
				// A paragraph keeps only line breaks and runs with their size, bold, italic and
				// RGB colour, so fields and other run formatting are dropped, unlike
				// GemBox.Presentation.
				foreach (var e in p.Elements())
				{
					if (e.Name == A + "br") paragraph.AddLineBreak();
					if (e.Name != A + "r") continue;
					var run = paragraph.AddRun((string)e.Element(A + "t"));
					var rPr = e.Element(A + "rPr");
					if (rPr?.Attribute("sz") != null) run.Format.Size = (int)rPr.Attribute("sz") / 100.0;
					run.Format.Bold = (string)rPr?.Attribute("b") == "1";
					run.Format.Italic = (string)rPr?.Attribute("i") == "1";
					if (rPr?.Descendants(A + "srgbClr").FirstOrDefault() is XElement c) run.Format.Fill.SetSolid(new Color(unchecked((int)0xFF000000) | Convert.ToInt32((string)c.Attribute("val"), 16)));
				}
			}
		}

		public static void Write(PresentationDocument doc, Stream stream)
		{
			var buffer = new MemoryStream();
			using (var pkg = Pkg.Create(buffer, PresentationDocumentType.Presentation))
			{
				var pres = pkg.AddPresentationPart();
				var master = pres.AddNewPart<SlideMasterPart>("rIdMaster");
				var layout = master.AddNewPart<SlideLayoutPart>("rIdLayout");
				layout.AddPart(master, "rIdMaster");
				var theme = master.AddNewPart<ThemePart>("rIdTheme");
				pres.AddPart(theme, "rIdTheme");
				Feed(theme, Theme);
				Feed(master, new XElement(P + "sldMaster", Tree(), new XElement(P + "clrMap", new[] { "bg1:lt1", "tx1:dk1", "bg2:lt2", "tx2:dk2", "accent1", "accent2", "accent3", "accent4", "accent5", "accent6", "hlink", "folHlink" }
						.Select(m => new XAttribute(m.Split(':')[0], m.Split(':').Last()))),
					new XElement(P + "sldLayoutIdLst", new XElement(P + "sldLayoutId", new XAttribute("id", 2147483649u), new XAttribute(R + "id", "rIdLayout")))));
				Feed(layout, new XElement(P + "sldLayout", Tree()));
				var ids = new List<XElement>();
				foreach (var slide in doc.Slides)
				{
					var part = pres.AddNewPart<SlidePart>("rIdSlide" + (ids.Count + 1));
					part.AddPart(layout, "rIdLayout");
					Feed(part, new XElement(P + "sld", Tree(slide.Content.Drawings.OfType<VisualDrawing>().Select((d, i) => Drawing(d, i + 2, part)))));
					ids.Add(new XElement(P + "sldId", new XAttribute("id", 256 + ids.Count), new XAttribute(R + "id", "rIdSlide" + (ids.Count + 1))));
				}
				Feed(pres, new XElement(P + "presentation",
					new XElement(P + "sldMasterIdLst", new XElement(P + "sldMasterId", new XAttribute("id", 2147483648u), new XAttribute(R + "id", "rIdMaster"))),
					ids.Count > 0 ? new XElement(P + "sldIdLst", ids) : null,
					new XElement(P + "sldSz", new XAttribute("cx", Emu(doc.SlideSize.Width)), new XAttribute("cy", Emu(doc.SlideSize.Height))),
					new XElement(P + "notesSz", new XAttribute("cx", 6858000), new XAttribute("cy", 9144000))));
			}
			buffer.Position = 0;
			buffer.CopyTo(stream);
		}

		static void Feed(OpenXmlPart part, XElement root)
		{
			root.Add(new XAttribute(XNamespace.Xmlns + "a", A), new XAttribute(XNamespace.Xmlns + "r", R), new XAttribute(XNamespace.Xmlns + "p", P));
			using (var s = part.GetStream(FileMode.Create)) new XDocument(root).Save(s);
		}

		static XElement Tree(IEnumerable<XElement> drawings = null) => new XElement(P + "cSld", new XElement(P + "spTree",
			new XElement(P + "nvGrpSpPr", new XElement(P + "cNvPr", new XAttribute("id", 1), new XAttribute("name", "")), new XElement(P + "cNvGrpSpPr"), new XElement(P + "nvPr")),
			new XElement(P + "grpSpPr"), drawings));

		static XElement Xfrm(XName name, VisualDrawing d) => new XElement(name,
			new XElement(A + "off", new XAttribute("x", Emu(d.Layout.Left)), new XAttribute("y", Emu(d.Layout.Top))),
			new XElement(A + "ext", new XAttribute("cx", Emu(d.Layout.Width)), new XAttribute("cy", Emu(d.Layout.Height))));

		static XElement NonVisual(string kind, VisualDrawing d, int id) => new XElement(P + ("nv" + kind + "Pr"),
			new XElement(P + "cNvPr", new XAttribute("id", id), new XAttribute("name", d.Name ?? kind + " " + id), new XAttribute("descr", d.AlternativeText.Description ?? "")),
			new XElement(P + ("cNv" + kind + "Pr")), new XElement(P + "nvPr"));

		static XElement Drawing(VisualDrawing d, int id, SlidePart part)
		{
			switch (d)
			{
				case Shape s:
					// Shapes are written with rectangle geometry and without fill or outline,
					// whatever their ShapeType and Format hold, whereas GemBox.Presentation saves
					// them.
					return new XElement(P + "sp", NonVisual("Sp", d, id),
						new XElement(P + "spPr", Xfrm(A + "xfrm", d), new XElement(A + "prstGeom", new XAttribute("prst", "rect"), new XElement(A + "avLst"))),
						Text(P + "txBody", s.Text));
				case Picture pic:
					var image = part.AddImagePart(pic.ContentType == PictureContentType.Jpeg ? ImagePartType.Jpeg : pic.ContentType == PictureContentType.Gif ? ImagePartType.Gif : ImagePartType.Png);
					using (var s = image.GetStream(FileMode.Create)) s.Write(pic.Data, 0, pic.Data.Length);
					return new XElement(P + "pic", NonVisual("Pic", d, id),
						new XElement(P + "blipFill", new XElement(A + "blip", new XAttribute(R + "embed", part.GetIdOfPart(image))), new XElement(A + "stretch", new XElement(A + "fillRect"))),
						new XElement(P + "spPr", Xfrm(A + "xfrm", d), new XElement(A + "prstGeom", new XAttribute("prst", "rect"), new XElement(A + "avLst"))));
				case GraphicFrame f when f.Table != null:
					return new XElement(P + "graphicFrame", NonVisual("GraphicFrame", d, id), Xfrm(P + "xfrm", d),
						new XElement(A + "graphic", new XElement(A + "graphicData", new XAttribute("uri", TableUri), new XElement(A + "tbl", new XElement(A + "tblPr"),
							new XElement(A + "tblGrid", f.Table.Columns.Select(c => new XElement(A + "gridCol", new XAttribute("w", Emu(c.Width))))),
							f.Table.Rows.Select(r => new XElement(A + "tr", new XAttribute("h", Emu(r.Height)), r.Cells.Select(c => new XElement(A + "tc",
								c.ColumnSpan > 1 ? new XAttribute("gridSpan", c.ColumnSpan) : null, c.RowSpan > 1 ? new XAttribute("rowSpan", c.RowSpan) : null,
								Text(A + "txBody", c.Text), new XElement(A + "tcPr")))))))));
				// Charts, connectors and group shapes give null here, which XElement content
				// skips, so they are left out of the saved file.
				default:
					return null;
			}
		}

		static XElement Text(XName name, TextBox text) => new XElement(name, new XElement(A + "bodyPr"), new XElement(A + "lstStyle"),
			text.Paragraphs.Count == 0 ? new XElement(A + "p") : null,
			text.Paragraphs.Select(p => new XElement(A + "p",
				new XElement(A + "pPr", new XAttribute("algn", p.Format.Alignment == HorizontalAlignment.Center ? "ctr" : p.Format.Alignment == HorizontalAlignment.Right ? "r" : "l")),
				p.Elements.Select(e => e is TextRun r ? new XElement(A + "r",
					new XElement(A + "rPr", new XAttribute("lang", "en-GB"), new XAttribute("sz", (int)Math.Round(r.Format.Size.To(LengthUnit.Point) * 100)),
						new XAttribute("b", r.Format.Bold ? 1 : 0), new XAttribute("i", r.Format.Italic ? 1 : 0),
						r.Format.Fill is SolidFillFormat f ? new XElement(A + "solidFill", new XElement(A + "srgbClr", new XAttribute("val", (f.Color.Argb & 0xFFFFFF).ToString("X6")))) : null),
					new XElement(A + "t", r.Text ?? "")) : new XElement(A + "br")))));

		// The plainest theme that the format allows: colour, font and format schemes.
		static XElement Theme => new XElement(A + "theme", new XAttribute("name", "Office"), new XElement(A + "themeElements",
			new XElement(A + "clrScheme", new XAttribute("name", "Office"),
				new[] { "dk1:000000", "lt1:FFFFFF", "dk2:44546A", "lt2:E7E6E6", "accent1:4472C4", "accent2:ED7D31", "accent3:A5A5A5", "accent4:FFC000", "accent5:5B9BD5", "accent6:70AD47", "hlink:0563C1", "folHlink:954F72" }
				.Select(c => new XElement(A + c.Split(':')[0], new XElement(A + "srgbClr", new XAttribute("val", c.Split(':')[1]))))),
			new XElement(A + "fontScheme", new XAttribute("name", "Office"), new[] { "majorFont", "minorFont" }.Select(n => new XElement(A + n,
				new XElement(A + "latin", new XAttribute("typeface", "Calibri")), new XElement(A + "ea", new XAttribute("typeface", "")), new XElement(A + "cs", new XAttribute("typeface", ""))))),
			new XElement(A + "fmtScheme", new XAttribute("name", "Office"),
				new XElement(A + "fillStyleLst", Enumerable.Range(0, 3).Select(i => Solid())),
				new XElement(A + "lnStyleLst", Enumerable.Range(0, 3).Select(i => new XElement(A + "ln", new XAttribute("w", 6350 * (i + 1)), Solid()))),
				new XElement(A + "effectStyleLst", Enumerable.Range(0, 3).Select(i => new XElement(A + "effectStyle", new XElement(A + "effectLst")))),
				new XElement(A + "bgFillStyleLst", Enumerable.Range(0, 3).Select(i => Solid())))));

		static XElement Solid() => new XElement(A + "solidFill", new XElement(A + "schemeClr", new XAttribute("val", "phClr")));
	}

	static class PdfFile
	{
		public static void Write(PresentationDocument doc, Stream stream)
		{
			SystemFontResolver.Ensure();
			var pdf = new PdfSharp.Pdf.PdfDocument();
			foreach (var slide in doc.Slides)
			{
				var page = pdf.AddPage();
				page.Width = XUnit.FromPoint(doc.SlideSize.Width.To(LengthUnit.Point));
				page.Height = XUnit.FromPoint(doc.SlideSize.Height.To(LengthUnit.Point));
				using (var g = XGraphics.FromPdfPage(page))
					foreach (var d in slide.Content.Drawings.OfType<VisualDrawing>())
					{
						double x = d.Layout.Left.To(LengthUnit.Point), y = d.Layout.Top.To(LengthUnit.Point);
						switch (d)
						{
							case Picture pic:
								using (var image = XImage.FromStream(new MemoryStream(pic.Data))) g.DrawImage(image, x, y, d.Layout.Width.To(LengthUnit.Point), d.Layout.Height.To(LengthUnit.Point));
								break;
							case Shape s:
								// Text is drawn from the box's top-left corner without wrapping,
								// margins, alignment or run colour, each paragraph in its first
								// run's font and in black, unlike GemBox.Presentation's PDF
								// output.
								DrawText(g, s.Text, x, y);
								break;
							case GraphicFrame f when f.Table != null:
								foreach (var row in f.Table.Rows)
								{
									double cx = x;
									for (int i = 0; i < row.Cells.Count; i++)
									{
										// Only the cells' text is drawn, with no borders or fills.
										DrawText(g, row.Cells[i].Text, cx, y);
										cx += i < f.Table.Columns.Count ? f.Table.Columns[i].Width.To(LengthUnit.Point) : 0;
									}
									y += row.Height.To(LengthUnit.Point);
								}
								break;
						}
					}
			}
			pdf.Save(stream, false);
		}

		static void DrawText(XGraphics g, TextBox text, double x, double y)
		{
			foreach (var p in text.Paragraphs)
			{
				var first = p.Elements.OfType<TextRun>().FirstOrDefault()?.Format ?? p.Format.Character;
				var size = first.Size.To(LengthUnit.Point);
				var font = new XFont(first.Font ?? "Arial", size, (first.Bold ? XFontStyleEx.Bold : 0) | (first.Italic ? XFontStyleEx.Italic : 0));
				foreach (var line in p.PlainText.Split('\n'))
				{
					y += size * 1.2;
					if (line.Length > 0) g.DrawString(line, font, XBrushes.Black, x, y);
				}
			}
		}
	}
}
