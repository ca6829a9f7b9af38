/*
 * Exports a workbook's scheduling ranges as delimited text, one file per range. RenderText
 * prepares the whole book through PrepareReport and checks the output parameters. For each range
 * it runs a query over the range, then writes a header of field names and every data row with
 * CsvHelper. The UTF-8 bytes of each file become one RenderResult. The constructor throws unless
 * the scheduling licence is present.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using TalmeVio.Model.Scheduling;
using TalmeVio.Web.Licensing;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Site.Scheduler;

namespace TalmeVio.Web.Site
{
	public class TextRenderer : FileRendererBase
	{
		private IContext _context;
		public TextRenderer(IContext context)
		{
			this._context = context;
			if (!LicenseCheck.HasScheduling)
				throw new Exception("Text export requires the enterprise version of SolreNix");
		}

		public IEnumerable<SchedulingRenderer.RenderResult> RenderText(DisposableObjectDictionary<MvcWorkbook> openWorkbooks, Guid reportId, string delimiter, string fileExtension, string mustBeTrueParamName, string emailAddressesParamName)
		{	
			var book = openWorkbooks[reportId];
			// Prepared state lasts until the method returns; passwords are not updated when the
			// book uses FastPdf.
			using (PrepareReport(_context, openWorkbooks, book, "book", false, reportId, !book.Book.FastPdf))
			{
				string[] emailAddressesValue;
				// When the gate parameter is false, nothing is rendered and an empty sequence is
				// returned.
				if( FillOutputParameters(book, mustBeTrueParamName, emailAddressesParamName, out emailAddressesValue))
				{
					var renderResults = new List<SchedulingRenderer.RenderResult>();

					foreach (var rr in book.Book.SchedulingRenderRanges)
					{
						var rt = new RangeTable();
						rt.Range = rr.SourceRange;
						using (var ms = new MemoryStream())
						{
							// Both writers are disposed before ms.ToArray runs, which flushes
							// buffered text into the stream; ToArray still works on the closed
							// MemoryStream. Encoding.UTF8 writes a byte order mark at the start of
							// each file.
							using (StreamWriter sr = new StreamWriter(ms, Encoding.UTF8))
							using (var csv = new CsvWriter(sr, new CsvConfiguration(CultureInfo.InvariantCulture) { Delimiter = delimiter }, false))
							{
								var handler = new RowsetReader();
								_context.DataEngine.ExecuteQueryReader(rt, handler);
								var result = handler.Rowset;

								foreach (var column in result.Columns)
								{
									csv.WriteField(column.FieldName);
								}

								csv.NextRecord();
								foreach (var row in result.Data)
								{
									foreach (var dc in row)
									{
										csv.WriteField(dc);
									}
									csv.NextRecord();
								}
							}

							// Every result carries the same email list and is named from the
							// range's OutputName plus the given extension.
							renderResults.Add(new SchedulingRenderer.RenderResult(ms.ToArray(), rr.OutputName.Value, fileExtension, emailAddressesValue));
						}
					}

					return renderResults;
				}
				else
				{
					return Enumerable.Empty<SchedulingRenderer.RenderResult>();
				}
			}
		}
	}
}
