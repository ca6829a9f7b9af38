// Stand-in for GemBox.Presentation (namespace GemBox.Presentation): documents, slides, shapes, text.
// The model holds what the product sets; charts keep their values without rendering. Reading and writing pptx/PDF is
// in PptxFile.cs (Open XML SDK and PDFsharp).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GemBox.Presentation
{
	public static class ComponentInfo
	{
		/// <summary>The key is accepted and ignored.</summary>
		public static void SetLicense(string key) { }
	}

	public enum LengthUnit { Point, Centimeter, Millimeter, Inch, Pixel, Emu }

	/// <summary>A length, held in points.</summary>
	public struct Length : IComparable<Length>
	{
		readonly double _points;
		Length(double points) { _points = points; }
		static double PerUnit(LengthUnit unit) => unit switch
		{
			LengthUnit.Centimeter => 72 / 2.54,
			LengthUnit.Millimeter => 72 / 25.4,
			LengthUnit.Inch => 72,
			LengthUnit.Pixel => 0.75,
			LengthUnit.Emu => 1 / 12700d,
			_ => 1,
		};
		public static Length From(double value, LengthUnit unit = LengthUnit.Point) => new Length(value * PerUnit(unit));
		public double To(LengthUnit unit) => _points / PerUnit(unit);
		public static implicit operator Length(double points) => new Length(points);
		public static explicit operator double(Length l) => l._points;
		public static Length operator +(Length a, Length b) => new Length(a._points + b._points);
		public static Length operator -(Length a, Length b) => new Length(a._points - b._points);
		public static bool operator <(Length a, Length b) => a._points < b._points;
		public static bool operator >(Length a, Length b) => a._points > b._points;
		public static bool operator <=(Length a, Length b) => a._points <= b._points;
		public static bool operator >=(Length a, Length b) => a._points >= b._points;
		public static Length operator *(Length a, double f) => new Length(a._points * f);
		public static Length operator /(Length a, double d) => new Length(a._points / d);
		public int CompareTo(Length other) => _points.CompareTo(other._points);
		public override string ToString() => _points + "pt";
	}

	public enum ColorName { Black, White, Red, Green, Blue, Yellow, Transparent }

	public struct Color
	{
		public Color(int argb) { Argb = argb; }
		public int Argb { get; }
		public byte A => (byte)(Argb >> 24);
		public byte R => (byte)(Argb >> 16);
		public byte G => (byte)(Argb >> 8);
		public byte B => (byte)Argb;
		public static Color FromRgb(int r, int g, int b, double transparency = 0) =>
			new Color((int)Math.Round(255 * (1 - transparency)) << 24 | (r & 255) << 16 | (g & 255) << 8 | (b & 255));
		public static Color FromName(ColorName name) => name switch
		{
			ColorName.White => FromRgb(255, 255, 255),
			ColorName.Red => FromRgb(255, 0, 0),
			ColorName.Green => FromRgb(0, 128, 0),
			ColorName.Blue => FromRgb(0, 0, 255),
			ColorName.Yellow => FromRgb(255, 255, 0),
			ColorName.Transparent => FromRgb(0, 0, 0, 1),
			_ => FromRgb(0, 0, 0),
		};
	}

	public enum FillFormatType { None, Solid, Pattern, Picture, Gradient }
	public enum PatternFillType { Percent5, Percent10, Percent20, Percent25, Percent50, Horizontal, Vertical, Cross }
	public enum LineDashType { Solid, Dot, Dash, LongDash, DashDot }
	public enum HorizontalAlignment { Left, Center, Right, Justify, JustifyLow, Distributed, ThaiDistributed }
	public enum VerticalAlignment { Top, Middle, Bottom }
	public enum TextDirection { Horizontal, Rotate90, Rotate270, RotateAllText270, Stacked }
	public enum TextAutoFit { None, ShrinkTextOnOverflow, ResizeShapeToFitText }
	public enum UnderlineStyle { None, Single, DoubleLine }
	public enum StrikethroughType { None, Single, Double }
	public enum ListBulletType { None, Character, Picture }
	public enum ListNumberType { None, ArabicPeriod, ArabicParenRight, AlphaLowerCharacterPeriod, RomanLowerCharacterPeriod }
	public enum Orientation { Landscape, Portrait }
	public enum PictureContentType { Png, Jpeg, Gif, Bmp, Frame }
	public enum ImageSaveFormat { Png, Jpeg, Bmp, Gif, Tiff }
	public enum ChartType { Area, Bar, Column, Doughnut, Line, Pie, Scatter }
	public enum PlaceholderType { Title, Body, Object, Chart, Table, ClipArt, Graph, Picture, SlideNumber, Date, Footer }
	public enum SlideLayoutType { Blank, Title, Object, ObjectOnly, Chart, ContentAndCaption, VerticalText, TitleOnly }
	public enum ShapeGeometryType { Rectangle, Ellipse, Line, Triangle, RoundedRectangle }
	[Flags] public enum DrawingLocks { None = 0, AspectRatio = 1, Position = 2, Size = 4, Rotation = 8, Selection = 16 }

	// ---- fills and lines ----
	public abstract class FillFormat
	{
		internal Action<FillFormat> Replace;
		public abstract FillFormatType FillType { get; }
		internal FillFormat Copy() => (FillFormat)MemberwiseClone();
		public SolidFillFormat SetSolid(Color color) { var f = new SolidFillFormat { Color = color }; Replace?.Invoke(f); return f; }
		public void SetNone() => Replace?.Invoke(new NoFillFormat());
		public PictureFillFormat SetPicture(PictureContentType type, Stream stream)
		{
			var ms = new MemoryStream(); stream.CopyTo(ms);
			var f = new PictureFillFormat { Data = ms.ToArray() }; Replace?.Invoke(f); return f;
		}
	}
	public class NoFillFormat : FillFormat { public override FillFormatType FillType => FillFormatType.None; }
	public class SolidFillFormat : FillFormat { public override FillFormatType FillType => FillFormatType.Solid; public Color Color { get; set; } }
	public class PatternFillFormat : FillFormat
	{
		public override FillFormatType FillType => FillFormatType.Pattern;
		public Color ForegroundColor { get; set; }
		public Color BackgroundColor { get; set; }
		public PatternFillType PatternType { get; set; }
	}
	public class PictureFillFormat : FillFormat { public override FillFormatType FillType => FillFormatType.Picture; public byte[] Data { get; set; } }

	/// <summary>A holder of a replaceable fill (SetSolid/SetNone swap the fill object).</summary>
	public abstract class FillHolder
	{
		FillFormat _fill;
		public FillFormat Fill { get { if (_fill == null) SetFill(new NoFillFormat()); return _fill; } }
		internal void SetFill(FillFormat f) { f.Replace = SetFill; _fill = f; }
	}

	public class LineFormat : FillHolder
	{
		public Length Width { get; set; } = 0.75;
		public LineDashType DashType { get; set; }
	}

	public class ShapeFormat : FillHolder
	{
		public LineFormat Outline { get; } = new LineFormat();
	}

	// ---- text ----
	public class CharacterFormat : FillHolder
	{
		public CharacterFormat() { Fill.SetSolid(Color.FromName(ColorName.Black)); }
		public Length Size { get; set; } = 18;
		public string Font { get; set; }
		public bool Bold { get; set; }
		public bool Italic { get; set; }
		public UnderlineStyle UnderlineStyle { get; set; }
		public StrikethroughType Strikethrough { get; set; }
		/// <summary>Baseline offset as a fraction of the size (1 superscript, -1 subscript).</summary>
		public double Offset { get; set; }
		public Length Spacing { get; set; }
	}

	public class ListFormat
	{
		public ListBulletType BulletType { get; set; }
		public ListNumberType NumberType { get; set; }
		public double RelativeSize { get; set; } = 1;
		public int Level { get; set; } = 1;
	}

	public class ParagraphFormat
	{
		public HorizontalAlignment Alignment { get; set; }
		public Length IndentationBeforeText { get; set; }
		public Length IndentationSpecial { get; set; }
		public ListFormat List { get; } = new ListFormat();
		public CharacterFormat Character { get; } = new CharacterFormat();
	}

	public abstract class TextElement { }
	public class TextLineBreak : TextElement { }
	public class TextRun : TextElement
	{
		public string Text { get; set; }
		public CharacterFormat Format { get; } = new CharacterFormat();
	}

	public class TextParagraph
	{
		public List<TextElement> Elements { get; } = new List<TextElement>();
		public ParagraphFormat Format { get; } = new ParagraphFormat();
		public TextRun AddRun(string text) { var r = new TextRun { Text = text }; Elements.Add(r); return r; }
		public TextLineBreak AddLineBreak() { var b = new TextLineBreak(); Elements.Add(b); return b; }
		internal string PlainText => string.Concat(Elements.Select(e => e is TextRun r ? r.Text : "\n"));
	}

	public class TextFormat
	{
		public VerticalAlignment VerticalAlignment { get; set; }
		public TextDirection TextDirection { get; set; }
		public TextAutoFit AutoFit { get; set; }
		public bool WrapText { get; set; } = true;
		public bool Centered { get; set; }
		public Length InternalMarginLeft { get; set; } = 7.2;
		public Length InternalMarginRight { get; set; } = 7.2;
		public Length InternalMarginTop { get; set; } = 3.6;
		public Length InternalMarginBottom { get; set; } = 3.6;
	}

	public class TextBox
	{
		internal TextBox(Shape shape) { Shape = shape; }
		public Shape Shape { get; }
		public TextFormat Format { get; } = new TextFormat();
		public List<TextParagraph> Paragraphs { get; } = new List<TextParagraph>();
		public TextParagraph AddParagraph() { var p = new TextParagraph(); Paragraphs.Add(p); return p; }
	}

	// ---- drawings ----
	public class AlternativeText { public string Description { get; set; } public string Title { get; set; } }

	public class DrawingLayout
	{
		public Length Left { get; set; }
		public Length Top { get; set; }
		public Length Width { get; set; }
		public Length Height { get; set; }
		public double Rotation { get; set; }
		public bool FlipHorizontal { get; set; }
		public bool FlipVertical { get; set; }
	}

	public abstract class Drawing
	{
		public string Name { get; set; }
		internal virtual Drawing Clone() => (Drawing)MemberwiseClone();
	}

	public abstract class VisualDrawing : Drawing
	{
		public DrawingLayout Layout { get; private set; } = new DrawingLayout();
		public AlternativeText AlternativeText { get; private set; } = new AlternativeText();
		public DrawingLocks Locks { get; set; }
		public GroupShape Parent { get; internal set; }
		internal override Drawing Clone()
		{
			var d = (VisualDrawing)base.Clone();
			d.Layout = new DrawingLayout { Left = Layout.Left, Top = Layout.Top, Width = Layout.Width, Height = Layout.Height, Rotation = Layout.Rotation, FlipHorizontal = Layout.FlipHorizontal, FlipVertical = Layout.FlipVertical };
			d.AlternativeText = new AlternativeText { Description = AlternativeText.Description, Title = AlternativeText.Title };
			return d;
		}
	}

	public abstract class VisualShape : VisualDrawing
	{
		public ShapeFormat Format { get; private set; } = new ShapeFormat();
		/// <summary>A copy gets its own fill and outline.</summary>
		internal override Drawing Clone()
		{
			var s = (VisualShape)base.Clone();
			s.Format = new ShapeFormat();
			s.Format.SetFill(Format.Fill.Copy());
			s.Format.Outline.SetFill(Format.Outline.Fill.Copy());
			s.Format.Outline.Width = Format.Outline.Width;
			s.Format.Outline.DashType = Format.Outline.DashType;
			return s;
		}
	}

	public class Placeholder
	{
		internal Placeholder(Shape owner, PlaceholderType type) { _owner = owner; PlaceholderType = type; }
		readonly Shape _owner;
		public PlaceholderType PlaceholderType { get; }
		/// <summary>Fills the placeholder's shape with the picture.</summary>
		public void SetPicture(PictureContentType type, Stream stream)
		{
			_owner.Format.Fill.SetPicture(type, stream);
		}
	}

	public class Shape : VisualShape
	{
		public Shape() { Text = new TextBox(this); }
		public ShapeGeometryType ShapeType { get; set; }
		public TextBox Text { get; private set; }
		public Placeholder Placeholder { get; internal set; }
		public bool Hidden { get; set; }
		internal override Drawing Clone()
		{
			var d = (Shape)base.Clone();
			d.Text = new TextBox(d);
			d.Text.Paragraphs.AddRange(Text.Paragraphs);
			return d;
		}
	}

	public class Connector : VisualShape { }

	public class Picture : VisualDrawing
	{
		public PictureContentType ContentType { get; set; }
		public byte[] Data { get; set; }
	}

	public class GraphicFrame : VisualDrawing { public Tables.Table Table { get; internal set; } }

	/// <summary>A chart keeps its type and place; nothing renders it.</summary>
	public class ChartDrawing : VisualDrawing
	{
		public ChartType ChartType { get; set; }
		object _excelChart;
		/// <summary>The chart's data and formatting, as a GemBox.Spreadsheet chart.</summary>
		public object ExcelChart => _excelChart ??= GemBox.Spreadsheet.Charts.ExcelChart.Create((GemBox.Spreadsheet.Charts.ChartType)Enum.Parse(typeof(GemBox.Spreadsheet.Charts.ChartType), ChartType.ToString()));
	}

	public class DrawingCollection : List<Drawing>
	{
		internal GroupShape Owner;
		internal T Add<T>(T d, double left, double top, double width, double height, LengthUnit unit) where T : VisualDrawing
		{
			d.Layout.Left = Length.From(left, unit); d.Layout.Top = Length.From(top, unit);
			d.Layout.Width = Length.From(width, unit); d.Layout.Height = Length.From(height, unit);
			d.Parent = Owner;
			Add(d);
			return d;
		}
		public T AddClone<T>(T source) where T : Drawing
		{
			var d = (T)source.Clone();
			if (d is VisualDrawing v) v.Parent = Owner;
			Add(d);
			return d;
		}
	}

	public class GroupShape : VisualDrawing
	{
		public GroupShape() { Drawings = new DrawingCollection { Owner = this }; }
		public DrawingCollection Drawings { get; private set; }
		/// <summary>A copy holds copies of the group's drawings.</summary>
		internal override Drawing Clone()
		{
			var g = (GroupShape)base.Clone();
			g.Drawings = new DrawingCollection { Owner = g };
			foreach (var d in Drawings) g.Drawings.AddClone(d);
			return g;
		}
		public Picture AddPicture(PictureContentType type, Stream stream, double left, double top, double width, double height, LengthUnit unit = LengthUnit.Point)
		{
			var ms = new MemoryStream(); stream.CopyTo(ms);
			return Drawings.Add(new Picture { ContentType = type, Data = ms.ToArray() }, left, top, width, height, unit);
		}
		public TextBox AddTextBox(double left, double top, double width, double height, LengthUnit unit = LengthUnit.Point) =>
			Drawings.Add(new Shape(), left, top, width, height, unit).Text;
	}

	public class SlideContent : GroupShape
	{
		public Shape AddShape(ShapeGeometryType type, double left, double top, double width, double height, LengthUnit unit = LengthUnit.Point) =>
			Drawings.Add(new Shape { ShapeType = type }, left, top, width, height, unit);
		public Tables.Table AddTable(double left, double top, double width, double height, LengthUnit unit = LengthUnit.Point) =>
			Drawings.Add(new GraphicFrame(), left, top, width, height, unit).Let(f => new Tables.Table(f));
		public ChartDrawing AddChart(ChartType type, double left, double top, double width, double height, LengthUnit unit = LengthUnit.Point) =>
			Drawings.Add(new ChartDrawing { ChartType = type }, left, top, width, height, unit);
	}

	static class Ext { public static R Let<T, R>(this T t, Func<T, R> f) => f(t); }

	// ---- slides ----
	public abstract class SlideObject
	{
		public string Name { get; set; }
		public SlideContent Content { get; internal set; } = new SlideContent();
	}

	public class MasterSlide : SlideObject
	{
		public LayoutSlideCollection LayoutSlides { get; }
		public MasterSlide() { LayoutSlides = new LayoutSlideCollection(this); }
	}

	public class LayoutSlide : SlideObject
	{
		public SlideLayoutType LayoutType { get; set; }
		public MasterSlide MasterSlide { get; internal set; }
	}

	public class Slide : SlideObject
	{
		public LayoutSlide Layout { get; internal set; }
	}

	public class LayoutSlideCollection : List<LayoutSlide>
	{
		readonly MasterSlide _master;
		internal LayoutSlideCollection(MasterSlide master) { _master = master; }
		public LayoutSlide AddNew(SlideLayoutType type)
		{
			var l = new LayoutSlide { LayoutType = type, Name = type.ToString(), MasterSlide = _master };
			Add(l);
			return l;
		}
		public LayoutSlide AddClone(LayoutSlide source)
		{
			var l = new LayoutSlide { LayoutType = source.LayoutType, Name = source.Name, MasterSlide = _master };
			foreach (var d in source.Content.Drawings) l.Content.Drawings.AddClone(d);
			Add(l);
			return l;
		}
	}

	public class MasterSlideCollection : List<MasterSlide>
	{
		public MasterSlide AddNew() { var m = new MasterSlide(); Add(m); return m; }
		public MasterSlide AddClone(MasterSlide source)
		{
			var m = AddNew();
			m.Name = source.Name;
			foreach (var d in source.Content.Drawings) m.Content.Drawings.AddClone(d);
			foreach (var l in source.LayoutSlides) m.LayoutSlides.AddClone(l);
			return m;
		}
	}

	public class SlideCollection : List<Slide>
	{
		readonly PresentationDocument _doc;
		internal SlideCollection(PresentationDocument doc) { _doc = doc; }
		public Slide AddNew(SlideLayoutType type = SlideLayoutType.Blank)
		{
			var master = _doc.MasterSlides.FirstOrDefault() ?? _doc.MasterSlides.AddNew();
			var layout = master.LayoutSlides.FirstOrDefault(l => l.LayoutType == type) ?? master.LayoutSlides.AddNew(type);
			return AddNew(layout);
		}
		public Slide AddNew(LayoutSlide layout)
		{
			var s = new Slide { Layout = layout };
			foreach (var d in layout.Content.Drawings.OfType<Shape>().Where(d => d.Placeholder != null)) s.Content.Drawings.AddClone(d);
			Add(s);
			return s;
		}
		public Slide AddClone(Slide source)
		{
			var s = new Slide { Layout = source.Layout, Name = source.Name };
			foreach (var d in source.Content.Drawings) s.Content.Drawings.AddClone(d);
			Add(s);
			return s;
		}
	}

	public class SlideSize
	{
		public Length Width { get; set; } = Length.From(960);
		public Length Height { get; set; } = Length.From(540);
		public Orientation Orientation { get; set; }
	}

	// ---- load and save ----
	public abstract class LoadOptions
	{
		public static PptxLoadOptions Pptx => new PptxLoadOptions();
	}
	public class PptxLoadOptions : LoadOptions { }

	public abstract class SaveOptions
	{
		public static PptxSaveOptions Pptx => new PptxSaveOptions();
		public static PdfSaveOptions Pdf => new PdfSaveOptions();
		public static ImageSaveOptions Image => new ImageSaveOptions();
		public static XpsSaveOptions Xps => new XpsSaveOptions();
	}
	public class PptxSaveOptions : SaveOptions { }
	public class PdfSaveOptions : SaveOptions { }
	public class XpsSaveOptions : SaveOptions { }
	public class ImageSaveOptions : SaveOptions
	{
		public ImageSaveOptions() { }
		public ImageSaveOptions(ImageSaveFormat format) { Format = format; }
		public ImageSaveFormat Format { get; set; }
		public double Width { get; set; }
		public double Height { get; set; }
		public double DpiX { get; set; } = 96;
		public double DpiY { get; set; } = 96;
		public int SlideNumber { get; set; }
	}

	public class PresentationDocument
	{
		public PresentationDocument() { Slides = new SlideCollection(this); }
		public SlideCollection Slides { get; }
		public MasterSlideCollection MasterSlides { get; } = new MasterSlideCollection();
		public SlideSize SlideSize { get; } = new SlideSize();

		public static PresentationDocument Load(string path) { using (var s = File.OpenRead(path)) return Load(s, LoadOptions.Pptx); }
		/// <summary>
		/// The options argument is dropped and the file is read as pptx.
		/// </summary>
		public static PresentationDocument Load(string path, LoadOptions options) => Load(path);
		/// <summary>
		/// The options are not used and every stream is read as pptx, whereas GemBox.Presentation
		/// reads the format the options name.
		/// </summary>
		public static PresentationDocument Load(Stream stream, LoadOptions options) => PptxFile.Read(stream);

		/// <summary>
		/// Only a .pdf extension, in any case, picks PDF, and any other extension is written as
		/// pptx, whereas GemBox.Presentation chooses among more formats by extension.
		/// </summary>
		public void Save(string path) => Save(path, Path.GetExtension(path).ToLowerInvariant() == ".pdf" ? (SaveOptions)SaveOptions.Pdf : SaveOptions.Pptx);
		public void Save(string path, SaveOptions options) { using (var s = File.Create(path)) Save(s, options); }
		public void Save(Stream stream, SaveOptions options)
		{
			switch (options)
			{
				case PptxSaveOptions _: PptxFile.Write(this, stream); break;
				case PdfSaveOptions _: PdfFile.Write(this, stream); break;
				// XPS and image output, which GemBox.Presentation writes, stop here, so the size,
				// DPI and slide number in ImageSaveOptions are never read.
				default: throw new NotSupportedException("This stand-in writes pptx and PDF only, not " + options.GetType().Name + ".");
			}
		}
	}
}

// GemBox.Drawing is imported by the product; nothing in it is called.
namespace GemBox.Drawing { internal static class DrawingNamespace { } }
