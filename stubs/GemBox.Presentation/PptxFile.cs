// Part of the GemBox.Presentation stand-in: pptx reading and writing (to be done with the Open XML SDK) and PDF
// writing (to be done with PDFsharp). Not written yet: each refuses with NotImplementedException.
using System;
using System.IO;

namespace GemBox.Presentation
{
	static class PptxFile
	{
		public static PresentationDocument Read(Stream stream) => throw new NotImplementedException();
		public static void Write(PresentationDocument doc, Stream stream) => throw new NotImplementedException();
	}
	static class PdfFile
	{
		public static void Write(PresentationDocument doc, Stream stream) => throw new NotImplementedException();
	}
}
