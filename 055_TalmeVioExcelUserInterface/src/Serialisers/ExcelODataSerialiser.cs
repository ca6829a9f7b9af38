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
	public class ExcelODataSerialiser : ODataSerialiser
	{
		/// <summary>
		/// Shared helper that all the overrides forward to, as the other query serialisers do.
		/// </summary>
		protected ExcelTableSerialiserCommon _helper;

		public ExcelODataSerialiser(DataEngine de, Workbook book, Worksheet sheet, Table tbl, WorkbookSet wbs)
			: base(de, book, sheet, tbl)
		{
			// this is passed so the helper can call back into the serialiser.
			_helper = new ExcelTableSerialiserCommon(wbs, book, sheet, tbl, this);
		}

		public override void Serialise()
		{
			// The helper wraps the base fill, passed as a delegate, and decides when it runs.
			_helper.Serialise(base.Serialise);
		}

		protected override void OnBeforeSerialise(out bool cancelled)
		{
			// The helper clears the table through base.ClearTable and reports cancelled.
			_helper.OnBeforeSerialise(base.ClearTable, out cancelled);
		}

		protected override void OnAfterData()
		{
			// Formula client calculations are recomputed after the data has been written.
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
