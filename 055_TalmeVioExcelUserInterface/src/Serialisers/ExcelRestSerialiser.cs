using System;
using System.Drawing;
using TalmeVio.Data;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.View.Tabular;
using Range = TalmeVio.Excel.Model.Range;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Worksheet = TalmeVio.Excel.Model.Worksheet;


namespace TalmeVio.Excel.UserInterface.Serialisers
{
	public class ExcelRestSerialiser : RestSerialiser
	{
		/// <summary>
		/// Shared helper that every override here forwards to, as in the other query serialisers.
		/// </summary>
		protected ExcelTableSerialiserCommon _helper;

		public ExcelRestSerialiser(DataEngine de, Workbook book, Worksheet sheet, Table tbl, WorkbookSet wbs)
			: base(de, book, sheet, tbl)
		{
			// this is handed to the helper so it can call back into the serialiser.
			_helper = new ExcelTableSerialiserCommon(wbs, book, sheet, tbl, this);
		}

		public override void Serialise()
		{
			// The base fill goes in as a delegate, so the helper decides when it runs.
			_helper.Serialise(base.Serialise);
		}

		protected override void OnBeforeSerialise(out bool cancelled)
		{
			// The helper does the clearing with base.ClearTable and sets cancelled.
			_helper.OnBeforeSerialise(base.ClearTable, out cancelled);
		}

		protected override void OnAfterData()
		{
			// Recomputes formula client calculations once data is written.
			_helper.RecalculateFormulaClientCalculations();
		}

		protected override void OnFormatRangeBegin()
		{
			_helper.OnFormatRangeBegin();
		}

		protected override void OnFormatRangeEnd()
		{
			_helper.OnFormatRangeEnd();
		}

		protected override void FormatRange(Rectangle oRect, Range CellFmtSource)
		{
			_helper.FormatRange(oRect, CellFmtSource);
		}

		protected override void FormatRange(Rectangle oRect, CellFormat CellFmt)
		{
			_helper.FormatRange(oRect, CellFmt);
		}

		protected override void FormatRangeAlternate(Rectangle oRect, Range CellFmtSource, TableDisplayHelper displayHelper, bool even)
		{
			_helper.FormatRangeAlternate(oRect, CellFmtSource, displayHelper, even);
		}

		protected override void UpdateTableCharts()
		{
			_helper.UpdateTableCharts();
		}
	}
}
