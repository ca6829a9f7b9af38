// Stand-in for GemBox.Pdf (namespace GemBox.Pdf): PDF documents loaded, their pages copied between documents, and
// saved, through PDFsharp. Each page keeps the bytes of the file it came from, so it can be imported anywhere.
using System;
using System.Collections.Generic;
using System.IO;
using PdfSharp.Pdf.IO;

namespace GemBox.Pdf
{
	public static class ComponentInfo
	{
		/// <summary>The key is accepted and ignored.</summary>
		public static void SetLicense(string key) { }
	}

	public class SaveOptions { public static SaveOptions Pdf => new SaveOptions(); }

	public class PdfPage
	{
		internal PdfPage(byte[] file, int index) { File = file; Index = index; }
		internal readonly byte[] File; internal readonly int Index;
		/// <summary>Page content is not parsed by this stand-in: its element list is empty.</summary>
		public Content.PdfContent Content { get; } = new Content.PdfContent();
	}

	public class PdfPageCollection : List<PdfPage>
	{
		public PdfPage AddClone(PdfPage page) { Add(page); return page; }
		public PdfPage InsertClone(int index, PdfPage page) { Insert(index, page); return page; }
	}

	public class PdfDocument : IDisposable
	{
		public PdfPageCollection Pages { get; } = new PdfPageCollection();

		public static PdfDocument Load(string path) => Load(new MemoryStream(System.IO.File.ReadAllBytes(path)));
		public static PdfDocument Load(Stream stream)
		{
			var ms = new MemoryStream(); stream.CopyTo(ms); var bytes = ms.ToArray();
			var doc = new PdfDocument();
			using (var src = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Import))
				for (int i = 0; i < src.PageCount; i++) doc.Pages.Add(new PdfPage(bytes, i));
			return doc;
		}

		public void Save(string path) { using (var s = System.IO.File.Create(path)) Save(s); }
		public void Save(Stream stream, SaveOptions options = null)
		{
			var output = new PdfSharp.Pdf.PdfDocument();
			var sources = new Dictionary<byte[], PdfSharp.Pdf.PdfDocument>();
			foreach (var p in Pages)
			{
				if (!sources.TryGetValue(p.File, out var src)) sources[p.File] = src = PdfReader.Open(new MemoryStream(p.File), PdfDocumentOpenMode.Import);
				output.AddPage(src.Pages[p.Index]);
			}
			if (output.PageCount == 0) output.AddPage();
			output.Save(stream, false);
			foreach (var s in sources.Values) s.Dispose();
		}

		public void Dispose() { }
	}
}
