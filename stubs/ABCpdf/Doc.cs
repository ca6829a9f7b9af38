// Stand-in for ABCpdf 7 (WebSupergoo.ABCpdf7), the PDF renderer. The renderer is not here: a Doc keeps its settings,
// and every call that would render, read or write PDF throws PDFException.
using System;

namespace WebSupergoo.ABCpdf7
{
	public enum HtmlBreakMethodType { None = 0, MoveToNextPage = 1, Image = 2 }

	public class XRect
	{
		public string String { get; set; }
		public double Left { get; set; }
		public double Bottom { get; set; }
		public double Width { get; set; }
		public double Height { get; set; }
	}

	public class XTransform
	{
		/// <summary>
		/// Rotate and Translate do nothing here, unlike ABCpdf, where they change the transform
		/// applied to later drawing.
		/// </summary>
		public void Rotate(double angle, double x, double y) { }
		public void Translate(double x, double y) { }
	}

	public class XRendering
	{
		public double DotsPerInch { get; set; }
	}

	public class XHtmlOptions
	{
		public bool HostWebBrowser { get; set; }
		public string LogonName { get; set; }
		public string LogonPassword { get; set; }
		public bool PageCacheEnabled { get; set; }
		public int Timeout { get; set; }
		public int RetryCount { get; set; }
		public HtmlBreakMethodType BreakMethod { get; set; }
		public double BreakZoneSize { get; set; }
		public void PageCacheClear() { }
	}

	public class Doc : IDisposable
	{
		public XRect Rect { get; } = new XRect();
		public XRect MediaBox { get; } = new XRect();
		public XTransform Transform { get; } = new XTransform();
		public XRendering Rendering { get; } = new XRendering();
		public XHtmlOptions HtmlOptions { get; } = new XHtmlOptions();
		public int Page { get; set; }
		public int PageNumber { get; set; }
		/// <summary>
		/// PageCount is fixed at 0 here, whereas ABCpdf counts the pages in the document.
		/// </summary>
		public int PageCount { get { return 0; } }
		public double HPos { get; set; }
		public double VPos { get; set; }

		internal static Exception Unavailable() { return new Internal.PDFException("The ABCpdf renderer is not available here."); }

		/// <summary>
		/// SetInfo stores nothing here, unlike ABCpdf, where it sets a property of an object in the
		/// document.
		/// </summary>
		public void SetInfo(int id, string type, string info) { }
		public int AddPage() { throw Unavailable(); }
		public int AddImageUrl(string url) { throw Unavailable(); }
		public int AddText(string text) { throw Unavailable(); }
		public int AddImageToChain(int id) { throw Unavailable(); }
		public bool Chainable(int id) { throw Unavailable(); }
		public void Flatten() { throw Unavailable(); }
		public void Read(string path) { throw Unavailable(); }
		public void Append(Doc doc) { throw Unavailable(); }
		public byte[] GetData() { throw Unavailable(); }
		public void Clear() { }
		public void Dispose() { }
	}
}

namespace WebSupergoo.ABCpdf7.Internal
{
	public class PDFException : Exception
	{
		public PDFException(string message) : base(message) { }
	}
}

namespace WebSupergoo.ABCpdf7.Operations
{
	public class XpsImportOperation
	{
		public void Import(Doc doc, string path) { throw Doc.Unavailable(); }
	}
}
