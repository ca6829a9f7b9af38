/*
 * Builds small workbooks with ClosedXML and small presentations with GemBox in memory, wraps them
 * in a test IMergeable, and runs DocumentMerger.MergeDocuments over the list. The list is changed
 * in place: documents that share a MergeKey are expected to collapse into one. The merged bytes
 * are then reopened to check that the later sheets and slides were appended in order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using TalmeVio.Controller;
using Xunit;

namespace TalmeVio.Tests.Controller
{
	public class DocumentMergerTests
	{
		class Doc : DocumentMerger.IMergeable
		{
			public string MergeKey { get; set; }
			public string FileExtension { get; set; }
			public byte[] FileBytes { get; set; }
			public void UpdateFileData(byte[] newBytes) => FileBytes = newBytes;
			/// <summary>
			/// MemberwiseClone copies shallowly, so a clone shares the FileBytes array until
			/// UpdateFileData replaces it.
			/// </summary>
			public DocumentMerger.IMergeable Clone() => (Doc)MemberwiseClone();
		}

		static Doc Workbook(string key, double value)
		{
			using (var wb = new XLWorkbook())
			using (var s = new MemoryStream())
			{
				wb.AddWorksheet("Sales").Cell("A1").Value = value;
				wb.SaveAs(s);
				return new Doc { MergeKey = key, FileExtension = ".xlsx", FileBytes = s.ToArray() };
			}
		}

		static Doc Slides(string key, string text)
		{
			var doc = new GemBox.Presentation.PresentationDocument();
			doc.Slides.AddNew().Content.AddTextBox(10, 10, 200, 50).AddParagraph().AddRun(text);
			using (var s = new MemoryStream())
			{
				doc.Save(s, GemBox.Presentation.SaveOptions.Pptx);
				return new Doc { MergeKey = key, FileExtension = ".pptx", FileBytes = s.ToArray() };
			}
		}

		[Fact]
		public void DocumentsSharingAKeyAreMergedIntoOneFile()
		{
			// Five documents under three keys: xl and ppt have two each and alone has one, so
			// three should remain.
			var docs = new List<Doc> { Workbook("xl", 1), Slides("ppt", "North"), Workbook("xl", 2), Slides("ppt", "South"), Workbook("alone", 3) };

			DocumentMerger.MergeDocuments(docs);

			Assert.Equal(3, docs.Count);
			using (var wb = new XLWorkbook(new MemoryStream(docs.Single(d => d.MergeKey == "xl").FileBytes)))
			{
				// The second workbook's sheet is also named Sales, so it is expected to arrive
				// renamed Sales (2) and still hold its value 2.
				Assert.Equal(new[] { "Sales", "Sales (2)" }, wb.Worksheets.Select(w => w.Name));
				Assert.Equal(2, wb.Worksheet("Sales (2)").Cell("A1").GetDouble());
			}
			using (var pptx = PresentationDocument.Open(new MemoryStream(docs.Single(d => d.MergeKey == "ppt").FileBytes), false))
			{
				// Walking SlideIdList in the Open XML SDK reads the slides in presentation order,
				// so this also checks that North comes before South.
				var slides = pptx.PresentationPart.Presentation.SlideIdList.Elements<DocumentFormat.OpenXml.Presentation.SlideId>()
					.Select(id => ((SlidePart)pptx.PresentationPart.GetPartById(id.RelationshipId)).Slide.InnerText).ToList();
				Assert.Equal(new[] { "North", "South" }, slides);
			}
		}
	}
}
