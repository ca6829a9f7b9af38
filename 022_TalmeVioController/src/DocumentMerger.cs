/*
 * Combines documents that share a merge key into a single document per key, using the GemBox
 * libraries to join PDF pages, PowerPoint slides or Excel worksheets. MergeDocuments groups the
 * list by MergeKey, picks a merge routine from the first document's extension, clones that
 * document and replaces its bytes with the merged output. A group of one, or a group whose
 * extension is not pdf, pptx, xls or xlsx, passes through unmerged. The caller's list is then
 * rewritten in place with the results.
 */
using TalmeVio.Extensions;

using GemBox.Document;
using GemBox.Pdf;
using GemBox.Presentation;
using GemBox.Spreadsheet;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TalmeVio.Controller
{
	public static class DocumentMerger
	{
		public interface IMergeable
		{
			string MergeKey { get; }
			string FileExtension { get; }
			byte[] FileBytes { get; }
			void UpdateFileData( byte[] newBytes );
			IMergeable Clone();
		}

		public static void MergeDocuments<T>( List<T> documents )
			where T : class, IMergeable
		{
			var docMergeList = new Dictionary<string, List<T>>();

			foreach ( T doc in documents )
			{
				string key = doc.MergeKey;
				if ( docMergeList.ContainsKey( key ) )
				{
					docMergeList[key].Add( doc );
				}
				else
				{
					docMergeList[key] = new List<T>() { doc };
				}
			}

			var merged = new List<T>();
			foreach ( var t in docMergeList )
			{
				var inputDocs = t.Value;

				T item = null;
				if ( t.Value.Count == 1 )
				{
					item = t.Value.First();
				}
				else
				{
					var inputDoc = t.Value.First();
					// The clone of the first member carries the merged bytes, so every other
					// property of the result comes from that first document.
					item = (T) inputDoc.Clone();

					// Only the first document's extension chooses the routine; MergeXls alone
					// reads each input by its own extension.
					switch ( inputDoc.FileExtension.ToLower() )
					{
						case ".pdf":
							item.UpdateFileData( MergePdfs( inputDocs ) );
							break;
						case ".pptx":
							item.UpdateFileData( MergePpts( inputDocs ) );
							break;
						case ".xls":
						case ".xlsx":
							item.UpdateFileData( MergeXls( inputDocs ) );
							break;
						default:
							// Nulling the item stops anything merged being added, so an
							// unsupported group keeps its originals, e.g. three ".docx" files with
							// one key stay three entries.
							item = null;
							merged.AddRange( inputDocs );
							break;
					}
				}

				if ( item != null )
				{
					merged.Add( item );
				}
			}

			// The passed list is cleared and refilled so the caller sees the merged set without a
			// new list being returned.
			documents.Clear();
			documents.AddRange( merged );
		}

		/// <summary>
		/// Every input is read according to its own extension, and the result is always saved
		/// as xlsx.
		/// </summary>
		public static byte[] MergeXls<T>( List<T> documents )
			where T : class, IMergeable
		{
			var result = new ExcelFile();

			foreach ( var workbook in documents )
			{
				using ( var stream = new MemoryStream( workbook.FileBytes ) )
				{
					// ".xls" inputs are loaded without options, while every other extension
					// reaching here is read as xlsx.
					var wb = workbook.FileExtension.ToLower() == ".xls"
						? ExcelFile.Load( stream )
						: ExcelFile.Load( stream, GemBox.Spreadsheet.LoadOptions.XlsxDefault );
					foreach ( var ws in wb.Worksheets )
					{
						// The predicate accepts a name only when no sheet in the result has it
						// yet, so equally named sheets from different workbooks don't clash.
						string name = ws.Name.GetNextUniqueOrdinal( null,
							n => !result.Worksheets.Any( sheet => sheet.Name == n ) );
						result.Worksheets.AddCopy( name, ws );
					}
				}
			}

			using ( var str = new MemoryStream() )
			{
				result.Save( str, GemBox.Spreadsheet.SaveOptions.XlsxDefault );
				str.Flush();
				return str.ToArray();
			}
		}

		public static byte[] MergePpts<T>( List<T> documents )
			where T : class, IMergeable
		{
			var result = new PresentationDocument();
			GemBox.Presentation.LoadOptions loadOptions = GemBox.Presentation.LoadOptions.Pptx;
			GemBox.Presentation.SaveOptions saveOptions = GemBox.Presentation.SaveOptions.Pptx;

			foreach ( var presentation in documents )
			{
				using ( var stream = new MemoryStream( presentation.FileBytes ) )
				{
					var doc = PresentationDocument.Load( stream, loadOptions );
					foreach ( var slide in doc.Slides )
					{
						// Slides are appended in input order, so each presentation's slides follow
						// the previous one's.
						result.Slides.AddClone( slide );
					}
				}
			}

			using ( var str = new MemoryStream() )
			{
				result.Save( str, saveOptions );
				str.Flush();
				return str.ToArray();
			}
		}

		public static byte[] MergePdfs<T>( List<T> documents )
			where T : class, IMergeable
		{
			using ( var result = new PdfDocument() )
			{
				foreach ( var inputDoc in documents )
				{
					using ( var inputDocStream = new MemoryStream( inputDoc.FileBytes ) )
					{
						var pdf = PdfDocument.Load( inputDocStream );
						foreach ( var pdfPage in pdf.Pages )
						{
							result.Pages.AddClone( pdfPage );
						}
					}
				}

				// The bytes are copied out with ToArray before the using block disposes the merged
				// PDF.
				using ( var str = new MemoryStream() )
				{
					result.Save( str );
					str.Flush();
					return str.ToArray();
				}
			}
		}
	}
}
