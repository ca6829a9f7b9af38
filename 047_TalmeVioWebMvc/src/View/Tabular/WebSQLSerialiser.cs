/*
 * Two serialisers, one over SQLSerialiser and one over TabularReportSerialiser, each build a
 * WebTabularReportFormatter around themselves and pass their serialise, formatting and chart hooks
 * to it, so both share the same web behaviour. The formatter's Serialise wraps the base pass: it
 * sets MetadataOnly on the book's function runtime, runs the base serialisation, adds data-entry
 * picklists, reports microcharts and moves embedded objects, then clears MetadataOnly.
 * UpdateTableCharts pairs each table chart with a web chart and uses WebTableChartBuilder to bring
 * the SpreadsheetGear chart series in line with the builder's named ranges. Both ShiftCells
 * overrides put the table position back after the shift.
 */
using System;
using System.Drawing;
using System.Linq;
using TalmeVio;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Controller;
using TalmeVio.Model;
using TalmeVio.View.Tabular;
using TalmeVio.View;
using TalmeVio.Web.Mvc.Model;
using SpreadsheetGear;
using Action = System.Action;

namespace TalmeVio.Web.Mvc.View.Tabular 
{
	public class WebSQLSerialiser : SQLSerialiser
	{
		/// <summary>
		/// Built with this serialiser, which the formatter reads the workbook, sheet, table and
		/// data engine back from on every access.
		/// </summary>
		protected WebTabularReportFormatter _formatter;

		public WebSQLSerialiser(DataEngine de, Workbook book, Worksheet sheet, Table tbl)
			: base(de, book, sheet, tbl)
		{
			_formatter = new WebTabularReportFormatter(this);
			LocalizeFormulae = true;
		}

		public override void Serialise()
		{
			// The base pass is handed over as a delegate so the formatter can run it inside its
			// MetadataOnly window and follow it with data entry and layout updates.
			_formatter.Serialise(base.Serialise);
		}

		protected override void OnFormatRangeBegin()
		{
			_formatter.OnFormatRangeBegin();
		}

		protected override void OnFormatRangeEnd()
		{
			_formatter.OnFormatRangeEnd();
		}

		protected override void FormatRange(Rectangle oRect, TalmeVio.Model.Range CellFmtSource)
		{
			_formatter.FormatRange(oRect, CellFmtSource);
		}

		protected override void FormatRange(Rectangle oRect, CellFormat CellFmt)
		{
			_formatter.FormatRange(oRect, CellFmt);
		}

		protected override void FormatRangeAlternate(Rectangle oRect, TalmeVio.Model.Range CellFmtSource, TalmeVio.View.Tabular.TableDisplayHelper displayHelper, bool even)
		{
			_formatter.FormatRangeAlternate(oRect, CellFmtSource, displayHelper, even);
		}

		protected override void UpdateTableCharts()
		{
			_formatter.UpdateTableCharts();
		}

		#region Shifting

		protected override void ShiftCells(object[,] vals)
		{
			// Saved here and written back below, so Position leaves this method as it entered,
			// whatever the base shift and CheckRangeMove do to it.
			var originalPosition = _tbl.Position;

			base.ShiftCells(vals);

			// Need to move sparklines around as cells move - just pretend cell contents have changed
			_tbl.CheckRangeMove(true);
			_tbl.Position = originalPosition;
		}

		#endregion
	}

	/// <summary>
	/// Syncs one SpreadsheetGear chart on a web sheet with the series, titles and categories worked
	/// out by the base TableChartBuilder.
	/// </summary>
	class WebTableChartBuilder : TableChartBuilder
	{
		WebSheet _webChartSheet;
		WebChart _webChart;
		SpreadsheetGear.Charts.IChart _ssgchart;

		public WebTableChartBuilder(Workbook book, Worksheet sheet, Table table, TableChart chart, WebSheet webChartSheet, WebChart webChart) :
			base(book, sheet, table, chart)
		{
			_webChartSheet = webChartSheet;
			_webChart = webChart;

			// Matches a shape whose name, after a space, ends the web chart's name: "Report Chart
			// 2" matches "Chart 2" but also a shape named "2". First takes the first match and
			// throws if none is found.
			SpreadsheetGear.Shapes.IShape ssgChartShape = _webChartSheet.Worksheet.Shapes.OfType<SpreadsheetGear.Shapes.IShape>().First(c => _webChart.Name.EndsWith(" " + c.Name));
			// A shape without a chart leaves this null, and UpdateChart then does nothing.
			_ssgchart = ssgChartShape.HasChart ? ssgChartShape?.Chart : null;
		}

		public void UpdateChart()
		{
			if (_ssgchart == null)
			{
				return;
			}

			// Called before SeriesDataNamedRanges, SeriesTitleNamedRanges and CategoriesNamedRange
			// are read below.
			CalculateChartAreas();

			var ssgSeries = _ssgchart.SeriesCollection;

			// Removes surplus series from the end: with 5 series and 3 ranges, indexes 4 then 3
			// are deleted.
			while (ssgSeries.Count > SeriesDataNamedRanges.Count)
			{
				ssgSeries[ssgSeries.Count - 1].Delete();
			}

			for (var i = 0; i < SeriesDataNamedRanges.Count; i++)
			{
                SpreadsheetGear.Charts.ISeries ssgS;
				// After the trim Count never exceeds the range count, so a missing index is always
				// the next one and Add appends exactly there.
				if (i >= ssgSeries.Count)
				{
					// Add new series
					ssgS = ssgSeries.Add();
				}
				else
				{
					// Get existing series
					ssgS = ssgSeries[i];
				}

				//  Title
				var title = _webChartSheet.EvaluateValue(SeriesTitleNamedRanges[i])?.ToString();
				// Each property is written only when its current string form differs, so series
				// that already match stay untouched.
				if (ssgS.Name != title)
				{
					ssgS.Name = title;
				}

				if (ssgS.XValues?.ToString() != CategoriesNamedRange)
				{
					ssgS.XValues = CategoriesNamedRange;
				}

				if (ssgS.Values.ToString() != SeriesDataNamedRanges[i])
				{
					ssgS.Values = SeriesDataNamedRanges[i];
				}
			}
		}
	}

	public class WebTabularReportFormatter : TableFormatterBase
	{
		private TableSerialiser _serialiser;

		public static TableSerialiser CreateWebTableSerialiser(Worksheet sheet, Table tbl)
		{
			return WebRendererWS.GetTableSerialiser(tbl, ServiceProvider.Current.GetInstance<DataEngine>(), (WebBook)sheet.Workbook);
		}

		private Workbook _book {  get { return _serialiser.Workbook; } }
		private Worksheet _sheet { get { return _serialiser.Worksheet; } }
		private Table _tbl {  get { return _serialiser.Table; } }
		private DataEngine _de { get { return _serialiser.DataEngine; } }

		internal WebTabularReportFormatter(TableSerialiser serialiser)
		{
			this._serialiser = serialiser;

			_serialiser.ConfigureTemplateSerialiser(5, 3.75, 21);
		}

		internal void Serialise(Action serialise)
		{
			_serialiser.MaxTextLength = 32766;

			var webBook = (WebBook)_book;
			// Stays true for the whole pass; the finally block clears it even if serialise throws.
			webBook.FuncRuntime.MetadataOnly = true;
			try
			{
				serialise();

				// As we are serialising direct to the sheet this class needs to add the ranges that the serialiser doesn't track itself.
				if (_tbl.EnableDataEntry)
				{
					SetupDataEntry();
				}

				webBook.FuncRuntime.MicrochartsAddedOutsideCalc();

				UpdateOtherObjectLocations();		// Pick up the changes to the layout due to the table rendering
			}
			finally
			{
				webBook.FuncRuntime.MetadataOnly = false;
			}
		}

		private void SetupDataEntry()
		{
			var dec = new TableDataEntryController(_tbl, _de, _sheet);
			var tblRange = _tbl.DataArea;
			// Column i of the data area is mapped, at its top row, to the rowset column it shows.
			for (int i = 0; i < _tbl.SpreadsheetColumnCount; i++)
			{
				var colIx = _tbl.GetColumnIndex(new Point(tblRange.Left + i, tblRange.Top));
				RowsetColumn column = _tbl.SpreadsheetColumns[colIx];

				// Columns with no settings, or with a restriction other than Calculation, get no
				// picklist; if two settings share a name, the first wins.
				var colOptions = _tbl.DataEntryOptions.ColumnSettings.FirstOrDefault(cs => cs.Name == column.FieldName);
				if (colOptions != null && colOptions.RestrictionType == TableDataEntryColumnOptions.TableDataEntryRestrictionType.Calculation)
				{
					// Covers the whole column of the data area, from its top row to its bottom
					// row.
					var range = _sheet.Cells[tblRange.Top, tblRange.Left + i, tblRange.Bottom, tblRange.Left + i];
					dec.SetupPicklist(range);
				}
			}
		}

		private void UpdateOtherObjectLocations()
		{
			var erTracker = new EmbeddedObjectRangeTracker(_book);
			erTracker.UpdateOtherObjectLocations(_sheet, _tbl);
		}

		#region IAlternate

		internal void OnFormatRangeBegin()
		{
		}

		internal void OnFormatRangeEnd()
		{
		}


		internal void FormatRange(Rectangle oRect, TalmeVio.Model.Range CellFmtSource)
		{
			// A rectangle that yields no range is skipped without error.
			var rng = _sheet.RangeFromRectangle(oRect);
			if (rng != null)
			{
				rng.Format(CellFmtSource);
			}
		}

		internal void FormatRange(Rectangle oRect, CellFormat CellFmt)
		{
			var rng = _sheet.RangeFromRectangle(oRect);
			if (rng != null)
			{
				CellFormat.Apply(CellFmt, rng);
			}
		}

		internal void FormatRangeAlternate(Rectangle oRect, TalmeVio.Model.Range CellFmtSource, TableDisplayHelper displayHelper, bool even)
		{
			// Read once and applied to every selected row.
			var cellFmt = CellFormat.Get(CellFmtSource);

			OnFormatRangeBegin();

			foreach (var row in GetAlternateRows(oRect, displayHelper, even))
			{
				// Rows are offsets from oRect.Y: with Y = 10 and row 2, a one-row rectangle at Y =
				// 12 with the same X and width is formatted.
				var rect = new Rectangle(oRect.X, oRect.Y + row, oRect.Width, 1);
				FormatRange(rect, cellFmt);
			}

			OnFormatRangeEnd();
		}

		internal void UpdateTableCharts()
		{
			// With no table there are no charts to update.
			if (_tbl == null)
			{
				return;
			}

			for (var cIx = _tbl.Charts.Count - 1; cIx >= 0; cIx--)
			{
				var tblchart = _tbl.Charts[cIx];

				// Searches the charts on every web sheet and takes the first whose OriginalName
				// equals the table chart's name; if none matches, that table chart is skipped.
				var associatedChart = ((WebBook)_book).WebSheets
					.Cast<WebSheet>()
					.SelectMany(sheet => sheet.Charts, (sheet, chart) => new { sheet, chart })
					.Where(a => a.chart.OriginalName == tblchart.ChartName)
					.Select(a => new { a.sheet, a.chart })
					.FirstOrDefault();

				if (associatedChart != null)
				{
					var tableChartBuilder = new WebTableChartBuilder(_book, _sheet, _tbl, tblchart, associatedChart.sheet, associatedChart.chart);
					tableChartBuilder.UpdateChart();
				}
			}
		}

		#endregion
	}

	/// <summary>
	/// Same web wiring as WebSQLSerialiser, over the TabularReportSerialiser base.
	/// </summary>
	public class WebTabularReportSerialiser : TabularReportSerialiser
	{
		private WebTabularReportFormatter _formatter;

		public WebTabularReportSerialiser(DataEngine de, Workbook book, Worksheet sheet, Table tbl)
			: base(de, book, sheet, tbl)
		{
			// Sets up the shared formatter, which reads its workbook, sheet and table back through
			// this serialiser.
			_formatter = new WebTabularReportFormatter(this);
			LocalizeFormulae = true;
		}

		public override void Serialise()
		{
			_formatter.Serialise(base.Serialise);
		}

		protected override void OnFormatRangeBegin()
		{
			_formatter.OnFormatRangeBegin();
		}

		protected override void OnFormatRangeEnd()
		{
			_formatter.OnFormatRangeEnd();
		}

		protected override void FormatRange(Rectangle oRect, TalmeVio.Model.Range CellFmtSource)
		{
			_formatter.FormatRange(oRect, CellFmtSource);
		}

		protected override void FormatRange(Rectangle oRect, CellFormat CellFmt)
		{
			_formatter.FormatRange(oRect, CellFmt);
		}

		protected override void FormatRangeAlternate(Rectangle oRect, TalmeVio.Model.Range CellFmtSource, TalmeVio.View.Tabular.TableDisplayHelper displayHelper, bool even)
		{
			_formatter.FormatRangeAlternate(oRect, CellFmtSource, displayHelper, even);
		}

		protected override void UpdateTableCharts()
		{
			_formatter.UpdateTableCharts();
		}

		#region Shifting

		protected override void ShiftCells(object[,] vals)
		{
			// Restored after CheckRangeMove so the table keeps its position from before the shift.
			var originalPosition = _tbl.Position;

			base.ShiftCells(vals);

			// Need to move sparklines around as cells move - just pretend cell contents have changed
			_tbl.CheckRangeMove(true);
			_tbl.Position = originalPosition;
		}

		#endregion
	}
}
