// Stand-in for GemBox.Document (namespace GemBox.Document): a document model of sections, paragraphs and runs.
// Loads HTML and RTF text (Formats.cs); saves RTF, HTML, PNG images (System.Drawing) and PDF (PDFsharp) of the text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GemBox.Document
{
	public static class ComponentInfo
	{
		/// <summary>The key is accepted and ignored.</summary>
		public static void SetLicense(string key) { }
	}

	public enum HorizontalAlignment { Left, Center, Right, Justify }
	public enum VerticalAlignment { Top, Center, Bottom }
	public enum UnderlineType { None, Single, Double }
	public enum BorderStyle { None, Single }
	[Flags] public enum MultipleBorderTypes { None = 0, Top = 1, Bottom = 2, Left = 4, Right = 8, Inside = 16, All = 31 }
	public enum ImageSaveFormat { Png, Jpeg, Bmp }
	public enum ListBulletType { None, Circle, Square }
	public enum ListNumberType { None, Decimal, LowerLetter, LowerRoman }
	public enum FieldType { Unknown, Hyperlink, Page, NumPages }
	public enum HtmlType { Html, HtmlInline }

	public struct Color
	{
		readonly int _argb; readonly bool _set;
		public Color(int argb) { _argb = argb; _set = true; }
		public Color(byte r, byte g, byte b) : this(unchecked((int)0xFF000000) | r << 16 | g << 8 | b) { }
		public static Color Empty => default;
		public bool IsEmpty => !_set;
		public byte R => (byte)(_argb >> 16);
		public byte G => (byte)(_argb >> 8);
		public byte B => (byte)_argb;
		public int ToArgb() => _argb;
	}

	public class CharacterFormat
	{
		public string FontName { get; set; }
		public double Size { get; set; } = 11;
		public bool Bold { get; set; }
		public bool Italic { get; set; }
		public bool Strikethrough { get; set; }
		public UnderlineType UnderlineStyle { get; set; }
		public Color FontColor { get; set; }
		public bool Superscript { get; set; }
		public CharacterFormat Clone() => (CharacterFormat)MemberwiseClone();
	}

	public class ParagraphFormat { public HorizontalAlignment Alignment { get; set; } public double LeftIndentation { get; set; } }

	public abstract class Element
	{
		protected Element(DocumentModel document) { Document = document; }
		public DocumentModel Document { get; internal set; }
		internal virtual IEnumerable<Element> Children => Enumerable.Empty<Element>();
		public IEnumerable<Element> GetChildElements(bool recursive) =>
			Children.SelectMany(c => recursive ? new[] { c }.Concat(c.GetChildElements(true)) : new[] { c });
	}

	public abstract class Inline : Element
	{
		protected Inline(DocumentModel document) : base(document) { }
		public abstract Inline Clone(bool deep);
	}

	public class Run : Inline
	{
		public Run(DocumentModel document, string text = "") : base(document) { Text = text; }
		public string Text { get; set; }
		public CharacterFormat CharacterFormat { get; set; } = new CharacterFormat();
		public override Inline Clone(bool deep) => new Run(Document, Text) { CharacterFormat = CharacterFormat.Clone() };
	}

	public class SpecialCharacter : Inline
	{
		public SpecialCharacter(DocumentModel document) : base(document) { }
		public override Inline Clone(bool deep) => new SpecialCharacter(Document);
	}

	public class Hyperlink : Inline
	{
		public Hyperlink(DocumentModel document, string address) : base(document) { Address = address; }
		public string Address { get; set; }
		public List<Inline> DisplayInlines { get; } = new List<Inline>();
		internal override IEnumerable<Element> Children => DisplayInlines;
		public override Inline Clone(bool deep) { var h = new Hyperlink(Document, Address); h.DisplayInlines.AddRange(DisplayInlines.Select(i => i.Clone(deep))); return h; }
	}

	public class Field : Inline
	{
		public Field(DocumentModel document, FieldType type) : base(document) { FieldType = type; }
		public FieldType FieldType { get; }
		public List<Inline> InstructionInlines { get; } = new List<Inline>();
		public List<Inline> ResultInlines { get; } = new List<Inline>();
		internal override IEnumerable<Element> Children => ResultInlines;
		public override Inline Clone(bool deep) { var f = new Field(Document, FieldType); f.InstructionInlines.AddRange(InstructionInlines.Select(i => i.Clone(deep))); f.ResultInlines.AddRange(ResultInlines.Select(i => i.Clone(deep))); return f; }
	}

	public abstract class Block : Element
	{
		protected Block(DocumentModel document) : base(document) { }
		public abstract Block Clone(bool deep);
	}

	public class Paragraph : Block
	{
		public Paragraph(DocumentModel document, params Inline[] inlines) : base(document) { Inlines.AddRange(inlines); }
		public Paragraph(DocumentModel document, string text) : this(document, new Run(document, text)) { }
		public List<Inline> Inlines { get; } = new List<Inline>();
		public ParagraphFormat ParagraphFormat { get; set; } = new ParagraphFormat();
		internal override IEnumerable<Element> Children => Inlines;
		/// <summary>
		/// The inlines are always copied, whatever deep says. Only the alignment of the paragraph
		/// format is kept, so LeftIndentation falls back to 0. In GemBox.Document a shallow clone
		/// has no content, and the formats are copied whole.
		/// </summary>
		public override Block Clone(bool deep) => new Paragraph(Document, Inlines.Select(i => i.Clone(deep)).ToArray()) { ParagraphFormat = new ParagraphFormat { Alignment = ParagraphFormat.Alignment } };
		internal string Text => string.Concat(Inlines.SelectMany(i => new[] { i }.Concat(i.GetChildElements(true))).OfType<Run>().Select(r => r.Text));
	}

	public class PageMargins { public double Top { get; set; } = 72; public double Bottom { get; set; } = 72; public double Left { get; set; } = 72; public double Right { get; set; } = 72; }

	public class PageSetup
	{
		public double PageWidth { get; set; } = 612;
		public double PageHeight { get; set; } = 792;
		public PageMargins PageMargins { get; } = new PageMargins();
		public Color PageColor { get; set; }
	}

	public class Section : Element
	{
		public Section(DocumentModel document, params Block[] blocks) : base(document) { Blocks.AddRange(blocks); }
		public List<Block> Blocks { get; } = new List<Block>();
		public PageSetup PageSetup { get; private set; } = new PageSetup();
		internal override IEnumerable<Element> Children => Blocks;
		public Section Clone(bool deep)
		{
			var s = new Section(Document, Blocks.Select(b => b.Clone(deep)).ToArray());
			s.PageSetup = new PageSetup { PageWidth = PageSetup.PageWidth, PageHeight = PageSetup.PageHeight, PageColor = PageSetup.PageColor };
			s.PageSetup.PageMargins.Top = PageSetup.PageMargins.Top; s.PageSetup.PageMargins.Bottom = PageSetup.PageMargins.Bottom;
			s.PageSetup.PageMargins.Left = PageSetup.PageMargins.Left; s.PageSetup.PageMargins.Right = PageSetup.PageMargins.Right;
			return s;
		}
	}

	public class DocumentModelPage { }
	public class DocumentModelPaginator { public List<DocumentModelPage> Pages { get; } = new List<DocumentModelPage>(); }

	// ---- options ----
	public abstract class LoadOptions
	{
		public static HtmlLoadOptions HtmlDefault => new HtmlLoadOptions();
		public static RtfLoadOptions RtfDefault => new RtfLoadOptions();
		public static TxtLoadOptions TxtDefault => new TxtLoadOptions();
	}
	public class HtmlLoadOptions : LoadOptions { }
	public class RtfLoadOptions : LoadOptions { }
	public class TxtLoadOptions : LoadOptions { }
	public class PdfLoadOptions : LoadOptions { public bool PreserveUnsupportedFeatures { get; set; } }

	public abstract class SaveOptions
	{
		public static RtfSaveOptions RtfDefault => new RtfSaveOptions();
		public static HtmlSaveOptions HtmlDefault => new HtmlSaveOptions();
		public static TxtSaveOptions TxtDefault => new TxtSaveOptions();
		public static PdfSaveOptions PdfDefault => new PdfSaveOptions();
	}
	public class RtfSaveOptions : SaveOptions { }
	public class TxtSaveOptions : SaveOptions { }
	public class PdfSaveOptions : SaveOptions { }
	public class HtmlSaveOptions : SaveOptions { public bool EmbedImages { get; set; } public HtmlType HtmlType { get; set; } }
	public class ImageSaveOptions : SaveOptions
	{
		public ImageSaveOptions() { }
		public ImageSaveOptions(ImageSaveFormat format) { Format = format; }
		public ImageSaveFormat Format { get; set; }
		public double DpiX { get; set; } = 96;
		public double DpiY { get; set; } = 96;
		public double MetafileScaleFactor { get; set; } = 1;
		public int PageNumber { get; set; }
	}

	public class DocumentModel : Element
	{
		public DocumentModel() : base(null) { Document = this; }
		public List<Section> Sections { get; } = new List<Section>();
		public CharacterFormat DefaultCharacterFormat { get; set; } = new CharacterFormat();
		internal override IEnumerable<Element> Children => Sections;

		/// <summary>A copy of an element of another document, belonging to this one.</summary>
		public T Import<T>(T source, bool deep, bool useDestinationStyles = false) where T : Element
		{
			Element copy = source switch
			{
				Section s => s.Clone(deep),
				Block b => b.Clone(deep),
				Inline i => i.Clone(deep),
				_ => throw new NotSupportedException(),
			};
			foreach (var e in new[] { copy }.Concat(copy.GetChildElements(true))) e.Document = this;
			return (T)copy;
		}

		/// <summary>Pages of the text laid out on each section's page size.</summary>
		public DocumentModelPaginator GetPaginator()
		{
			var p = new DocumentModelPaginator();
			for (int i = 0, n = Layout.PageCount(this); i < n; i++) p.Pages.Add(new DocumentModelPage());
			return p;
		}

		/// <summary>
		/// Any extension other than .rtf, .htm and .html is read as plain text, so a DOCX or PDF
		/// file loads as its bytes decoded as text. GemBox.Document detects and parses those
		/// formats.
		/// </summary>
		public static DocumentModel Load(string path) => Load(path, Path.GetExtension(path).ToLowerInvariant() switch
		{
			".rtf" => LoadOptions.RtfDefault,
			".htm" or ".html" => LoadOptions.HtmlDefault,
			_ => LoadOptions.TxtDefault,
		});
		public static DocumentModel Load(string path, LoadOptions options) { using (var s = File.OpenRead(path)) return Load(s, options); }
		public static DocumentModel Load(Stream stream, LoadOptions options)
		{
			var text = new StreamReader(stream).ReadToEnd();
			return options switch
			{
				HtmlLoadOptions _ => Formats.FromHtml(text),
				RtfLoadOptions _ => Formats.FromRtf(text),
				TxtLoadOptions _ => Formats.FromText(text),
				_ => throw new NotSupportedException("This stand-in reads HTML, RTF and text, not " + options.GetType().Name + "."),
			};
		}

		public void Save(string path, SaveOptions options) { using (var s = File.Create(path)) Save(s, options); }
		public void Save(Stream stream, SaveOptions options)
		{
			switch (options)
			{
				case RtfSaveOptions _: Formats.WriteText(stream, Formats.ToRtf(this)); break;
				case HtmlSaveOptions _: Formats.WriteText(stream, Formats.ToHtml(this)); break;
				case TxtSaveOptions _: Formats.WriteText(stream, string.Join(Environment.NewLine, Formats.Paragraphs(this).Select(p => p.Text))); break;
				// HtmlSaveOptions settings are not read. For images only Format and the DPI are
				// used, so PageNumber and MetafileScaleFactor have no effect and the first
				// section's page is always drawn.
				case ImageSaveOptions i: Layout.SaveImage(this, i, stream); break;
				case PdfSaveOptions _: Layout.SavePdf(this, stream); break;
				default: throw new NotSupportedException(options.GetType().Name);
			}
		}
	}
}
