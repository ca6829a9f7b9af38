using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.Relational;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.View.Tabular;
using Range = TalmeVio.Model.Range;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Worksheet = TalmeVio.Excel.Model.Worksheet;

namespace TalmeVio.Excel.UserInterface.Serialisers
{
	/// <summary>
	/// The Excel side shared by every table serialiser: each Excel*Serialiser forwards its
	/// formatting, clearing and chart updates here, as the web serialisers do to
	/// WebTabularReportFormatter.
	/// </summary>
	public class ExcelTableSerialiserCommon : TableFormatterBase
	{
		private readonly WorkbookSet _wbs;
		private readonly Workbook _book;
		private readonly Worksheet _sheet;
		private readonly Table _tbl;
		private readonly TableSerialiser _serialiser;

		/// <summary>
		/// Registered as TableSerialiser.CreateInstance: picks the serialiser by the table's query type.
		/// An unknown type throws.
		/// </summary>
		public static TableSerialiser CreateExcelTableSerialiser(TalmeVio.Model.Worksheet sheet, Table tbl)
		{
			var wbs = ServiceProvider.Current.GetInstance<WorkbookSet>();
			var xlSheet = (Worksheet)sheet;
			var book = (Workbook)xlSheet.Workbook;
			var de = wbs.DataEngine;
			if (tbl.Query is ODataQuery)
				return new ExcelODataSerialiser(de, book, xlSheet, tbl, wbs);
			if (tbl.Query is RestQuery)
				return new ExcelRestSerialiser(de, book, xlSheet, tbl, wbs);
			if (tbl.Query is Data.ReportDefinition.Report)
				return new ExcelOlapTableSerialiser(de, book, xlSheet, tbl, wbs);
			if (tbl.Query is SqlQuery)
				return new ExcelSQLSerialiser(de, book, xlSheet, tbl, wbs);
			if (tbl.Query is JoinedQuery)
				return new ExcelJoinedQuerySerialiser(de, book, xlSheet, tbl, wbs);
			if (tbl.Query is RangeTable)
				return new ExcelRangeQuerySerialiser(de, book, xlSheet, tbl, wbs);
			if (tbl.Query is QueryStoredInDataSource)
				return new ExcelQueryStoredInDataSourceSerialiser(de, book, xlSheet, tbl, wbs);
			throw new NotImplementedException();
		}

		public ExcelTableSerialiserCommon(WorkbookSet wbs, Workbook book, Worksheet sheet, Table tbl, TableSerialiser serialiser)
		{
			_wbs = wbs;
			_book = book;
			_sheet = sheet;
			_tbl = tbl;
			_serialiser = serialiser;
		}

		/// <summary>Runs the base serialisation with Excel's cell text limit, keeping the user's selection.</summary>
		public void Serialise(Action serialise)
		{
			_serialiser.MaxTextLength = ExcelSerialiserCommon.MaxTextLength;
			using (_book.PreserveSelection())
			{
				serialise();
			}
		}

		/// <summary>
		/// Asks before a fixed-position table writes over cells it did not write itself; a No
		/// cancels, otherwise the old table is cleared.
		/// </summary>
		public void OnBeforeSerialise(Action clearTable, out bool cancelled)
		{
			cancelled = ExcelSerialiserCommon.WillOverwriteOccur(_tbl, _sheet)
				&& TalmeVioMessageBox.Show("The table will overwrite existing cells. Continue?", "TalmeVio", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes;
			if (!cancelled)
			{
				clearTable();
			}
		}

		/// <summary>Calculations written as formulas are calculated once the data is on the sheet.</summary>
		public void RecalculateFormulaClientCalculations()
		{
			if (_tbl.ClientCalculations.Any(c => !string.IsNullOrEmpty(c.Formula)))
			{
				_sheet.RangeFromRectangle(_tbl.DataArea)?.Calculate();
			}
		}

		public void OnFormatRangeBegin()
		{
		}

		public void OnFormatRangeEnd()
		{
		}

		public void FormatRange(Rectangle oRect, Range CellFmtSource)
		{
			_sheet.RangeFromRectangle(oRect)?.Format(CellFmtSource);
		}

		public void FormatRange(Rectangle oRect, CellFormat CellFmt)
		{
			var rng = _sheet.RangeFromRectangle(oRect);
			if (rng != null)
			{
				CellFormat.Apply(CellFmt, rng);
			}
		}

		public void FormatRangeAlternate(Rectangle oRect, Range CellFmtSource, TableDisplayHelper displayHelper, bool even)
		{
			var cellFmt = CellFormat.Get(CellFmtSource);
			foreach (var row in GetAlternateRows(oRect, displayHelper, even))
			{
				FormatRange(new Rectangle(oRect.X, oRect.Y + row, oRect.Width, 1), cellFmt);
			}
		}

		/// <summary>Brings each chart named by the table up to date with the table's new layout.</summary>
		public void UpdateTableCharts()
		{
			if (_tbl == null)
				return;
			foreach (TableChart tblchart in _tbl.Charts)
			{
				var excelChart = _sheet.FindExcelChart(tblchart.ChartName);
				if (excelChart != null)
				{
					new ExcelTableChartBuilder(_book, _sheet, _tbl, tblchart, excelChart).UpdateChart();
				}
			}
		}
	}
}
