// Stand-in for GemBox.Pdf page content (namespaces GemBox.Pdf.Content, .Content.Text, .Objects). Content streams are
// not parsed: a page's element list is empty, so text edits through it have nothing to change.
using System.Collections.Generic;

namespace GemBox.Pdf.Content
{
	public enum PdfContentElementType { Group, Text, Path, Image }

	public abstract class PdfContentElement { public abstract PdfContentElementType ElementType { get; } }
	public class PdfContentElementCollection : List<PdfContentElement> { }
	public class PdfContent { public PdfContentElementCollection Elements { get; } = new PdfContentElementCollection(); }
	public class PdfContentGroup : PdfContentElement
	{
		public override PdfContentElementType ElementType => PdfContentElementType.Group;
		public PdfContentElementCollection Elements { get; } = new PdfContentElementCollection();
	}
	public class PdfTextContent : PdfContentElement
	{
		public override PdfContentElementType ElementType => PdfContentElementType.Text;
		public Text.PdfEncodedContentString EncodedText { get; set; }
		public override string ToString() => EncodedText?.ToString() ?? "";
	}
}

namespace GemBox.Pdf.Content.Text
{
	public class PdfEncodedContentString
	{
		readonly string _text;
		PdfEncodedContentString(string text) { _text = text; }
		public static PdfEncodedContentString Create(Objects.PdfString s) => new PdfEncodedContentString(s.Value);
		public override string ToString() => _text;
	}
}

namespace GemBox.Pdf.Objects
{
	public class PdfString
	{
		PdfString(string value) { Value = value; }
		public string Value { get; }
		public static PdfString Create(string value) => new PdfString(value);
	}
}
